/*
 * The close button on a toast asks the ToastService held in this host's DataContext to dismiss the
 * toast bound to that button; if either object has another type, nothing happens.
 */
using System.Windows;
using Hts.App.Services;

namespace Hts.App.Controls;

public partial class ToastHost : System.Windows.Controls.UserControl
{
    public ToastHost()
    {
        InitializeComponent();
    }
    private void Close_Click(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.FrameworkElement fe && fe.DataContext is ToastItem item)
        {
            if (DataContext is ToastService service)
            {
                service.Dismiss(item);
            }
        }
    }
}

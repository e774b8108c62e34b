/*
 * Loads this panel's XAML-defined layout; there is no other code-behind logic.
 */
using System.Windows.Controls;

namespace Hts.App.Panels;

public partial class NoticePanel : UserControl
{
    public NoticePanel()
    {
        InitializeComponent();
    }
}

/*
 * Scrolls the chat message view to its end whenever the bound view model raises
 * ScrollToEndRequested. On each data-context change the handler moves from the old view model to
 * the new one.
 */
using Hts.App.Services;
using Hts.App.ViewModels.Panels;
using System.Windows.Controls;

namespace Hts.App.Panels;

public partial class ChatPanel : UserControl
{
    public ChatPanel()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is ChatPanelViewModel oldVm)
            oldVm.ScrollToEndRequested -= ScrollToEnd;
        if (e.NewValue is ChatPanelViewModel newVm)
            newVm.ScrollToEndRequested += ScrollToEnd;
    }

    private void ScrollToEnd() => MessageScroll.ScrollToEnd();
}

/*
 * Centres the order book's scroller on the current-price row while the view model's
 * CenterCurrentPrice is true. Centring runs again when that property changes and when the scroller
 * is resized.
 */
using Hts.App.ViewModels.Panels;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Hts.App.Panels;

public partial class OrderBookPanel : System.Windows.Controls.UserControl
{
    public OrderBookPanel()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is OrderBookPanelViewModel oldVm)
            oldVm.PropertyChanged -= OnViewModelPropertyChanged;
        if (e.NewValue is OrderBookPanelViewModel newVm)
            newVm.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change to CenterCurrentPrice triggers centring, and it is queued on the
        // dispatcher rather than run inline.
        if (e.PropertyName == nameof(OrderBookPanelViewModel.CenterCurrentPrice))
            Dispatcher.BeginInvoke((System.Action)CenterCurrentPriceRow);
    }

    // Centre the OrderBook's own scroller on the current-price row, using the row's
    // offset measured relative to the scrolled content.
    private void BookScroller_SizeChanged(object sender, SizeChangedEventArgs e) => CenterCurrentPriceRow();

    private void CenterCurrentPriceRow()
    {
        // This check also guards the SizeChanged path, which calls in without testing the flag.
        if (DataContext is not OrderBookPanelViewModel { CenterCurrentPrice: true }) return;
        if (BookContent.ActualHeight <= BookScroller.ViewportHeight) return;   // nothing to scroll
        // This is the row's top relative to the content. Example: a row at y=400 with height 20 in
        // a 300-high viewport gives an offset of 400+10-150=260, which puts the row's midpoint at
        // the middle of the viewport.
        var y = CurrentPriceRow.TransformToAncestor(BookContent).Transform(new Point(0, 0)).Y;
        BookScroller.ScrollToVerticalOffset(y + CurrentPriceRow.ActualHeight / 2 - BookScroller.ViewportHeight / 2);
    }
}

// Stand-in for the ScottPlot.WPF control package, which our NuGet registry does not serve.
// It holds only the members the app calls; rendering is done by ScottPlot itself.

using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScottPlot.Interactivity;
using SkiaSharp;

namespace ScottPlot.WPF;

/// <summary>WPF element that renders a ScottPlot <see cref="ScottPlot.Plot"/> into a bitmap.</summary>
public sealed class WpfPlot : FrameworkElement, IPlotControl
{
    private Plot _plot = new();
    private IMultiplot _multiplot;
    private WriteableBitmap? _bitmap;

    public WpfPlot()
    {
        _plot.PlotControl = this;
        DisplayScale = DetectDisplayScale();
        _multiplot = new Multiplot(_plot);
        // Mouse input is not forwarded to this processor; the app disables it anyway.
        UserInputProcessor = new UserInputProcessor(this);
    }

    public Plot Plot => _plot;

    /// <summary>Physical pixels per WPF device-independent unit.</summary>
    public float DisplayScale { get; set; }

    public UserInputProcessor UserInputProcessor { get; }

    /// <summary>Renders the plot at the control's current size and repaints.</summary>
    public void Refresh()
    {
        int width = (int)Math.Round(ActualWidth * DisplayScale);
        int height = (int)Math.Round(ActualHeight * DisplayScale);
        if (width <= 0 || height <= 0)
        {
            return;
        }

        if (_bitmap is null || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
        {
            double dpi = 96.0 * DisplayScale;
            _bitmap = new WriteableBitmap(width, height, dpi, dpi, PixelFormats.Pbgra32, null);
        }

        // Let ScottPlot draw straight into the bitmap's back buffer.
        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        _bitmap.Lock();
        try
        {
            using (var surface = SKSurface.Create(info, _bitmap.BackBuffer, _bitmap.BackBufferStride))
            {
                if (surface is not null)
                {
                    _plot.Render(surface);
                }
            }
            _bitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
        }
        finally
        {
            _bitmap.Unlock();
        }

        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var bounds = new Rect(0, 0, ActualWidth, ActualHeight);
        // Transparent fill keeps the whole area hit-testable for mouse events.
        drawingContext.DrawRectangle(Brushes.Transparent, null, bounds);
        if (_bitmap is not null)
        {
            drawingContext.DrawImage(_bitmap, bounds);
        }
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        Refresh();
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        DisplayScale = (float)newDpi.DpiScaleX;
        Refresh();
    }

    private float DetectDisplayScale()
    {
        double scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        return scale > 0 ? (float)scale : 1f;
    }

    // IPlotControl members the app does not call directly.

    IMultiplot IPlotControl.Multiplot
    {
        get => _multiplot;
        set => _multiplot = value;
    }

    IPlotMenu? IPlotControl.Menu { get; set; }

    GRContext? IPlotControl.GRContext => null;

    float IPlotControl.DetectDisplayScale() => DetectDisplayScale();

    void IPlotControl.Reset() => ((IPlotControl)this).Reset(new Plot());

    void IPlotControl.Reset(Plot plot)
    {
        _plot = plot;
        _plot.PlotControl = this;
        _multiplot = new Multiplot(plot);
        Refresh();
    }

    void IPlotControl.ShowContextMenu(Pixel position)
    {
        if (ContextMenu is null)
        {
            return;
        }

        ContextMenu.PlacementTarget = this;
        ContextMenu.Placement = PlacementMode.Relative;
        ContextMenu.HorizontalOffset = position.X / DisplayScale;
        ContextMenu.VerticalOffset = position.Y / DisplayScale;
        ContextMenu.IsOpen = true;
    }

    void IPlotControl.SetCursor(ScottPlot.Cursor cursor)
    {
        Cursor = cursor switch
        {
            ScottPlot.Cursor.No => Cursors.No,
            ScottPlot.Cursor.Wait => Cursors.Wait,
            ScottPlot.Cursor.Hand => Cursors.Hand,
            ScottPlot.Cursor.Cross => Cursors.Cross,
            ScottPlot.Cursor.SizeAll => Cursors.SizeAll,
            ScottPlot.Cursor.SizeNorthSouth => Cursors.SizeNS,
            ScottPlot.Cursor.SizeWestEast => Cursors.SizeWE,
            _ => Cursors.Arrow,
        };
    }
}

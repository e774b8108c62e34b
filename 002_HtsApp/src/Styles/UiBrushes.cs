/*
 * Holds shared price and connection-state colours as frozen brushes. Freezing makes them
 * read-only, so one instance can be shared across controls and used from any thread.
 */
using System.Windows.Media;

namespace Hts.App.Styles;

public static class UiBrushes
{
    private static Brush Freeze(SolidColorBrush brush)
    {
        brush.Freeze();
        return brush;
    }

    public static readonly Brush Up = Freeze(new SolidColorBrush(Color.FromRgb(0xDC, 0x3A, 0x3A)));
    public static readonly Brush Down = Freeze(new SolidColorBrush(Color.FromRgb(0x1B, 0x5B, 0xD7)));
    public static readonly Brush Neutral = Freeze(new SolidColorBrush(Color.FromRgb(0x1D, 0x29, 0x39)));
    public static readonly Brush Connected = Freeze(new SolidColorBrush(Color.FromRgb(0x12, 0xB7, 0x6A)));
    public static readonly Brush Stale = Freeze(new SolidColorBrush(Color.FromRgb(0x66, 0x70, 0x85)));
}

/*
 * Negates a boolean in both directions of a binding.
 */
using System.Globalization;
using System.Windows.Data;

namespace Hts.App.Converters;

/// <summary>bool 값을 반전한다(참이 아니면 true).</summary>
public sealed class InverseBooleanConverter : IValueConverter
{
    /// <summary>
    /// Anything other than true, including false, null and non-bool values, gives true; ConvertBack
    /// applies the same rule.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => !(value is bool b && b);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => !(value is bool b && b);
}

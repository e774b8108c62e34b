/*
 * Reports whether a bound value's text matches the converter parameter, for one-way use.
 */
using System.Globalization;
using System.Windows.Data;

namespace Hts.App.Converters;

/// <summary>문자열 값이 파라미터와 같으면 true.</summary>
public sealed class StringEqualsConverter : IValueConverter
{
    /// <summary>
    /// Compares the ToString forms ordinally, so the match is case-sensitive; a null value with a
    /// null parameter counts as equal.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => string.Equals(value?.ToString(), parameter?.ToString(), StringComparison.Ordinal);

    /// <summary>
    /// DoNothing leaves the source untouched, so clearing the bound control never writes a value
    /// back.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}

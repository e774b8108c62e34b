/*
 * Turns a UI scale factor into concrete sizes for XAML. The markup extension builds a one-way
 * binding to the shared UiScale instance's Scale property and passes its base pixel value as the
 * converter parameter. The converter multiplies the two, so every scaled value follows Scale as it
 * changes. The product comes back as a GridLength or DataGridLength when the target property asks
 * for one, and as a plain double otherwise.
 */
namespace Hts.App.Converters;

using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using Hts.App.Services;

/// <summary>파라미터: 기준 픽셀(double). 입력값(UiScale.Scale)을 곱해 실제 크기를 만든다 — 글씨 크기/행 높이 등 Double용.</summary>
public sealed class FontScaleSizeConverter : IValueConverter
{
    /// <summary>
    /// The converter keeps no state, so this single instance serves every binding the extension
    /// creates.
    /// </summary>
    public static FontScaleSizeConverter Instance { get; } = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A value that is not a double, such as null before the binding resolves, counts as scale
        // 1.0, so the base size passes through unchanged.
        var scale = value is double d ? d : 1.0;
        // A string parameter from XAML such as "12.5" is parsed with the invariant culture
        // whatever the user's locale is, and an unparsable parameter throws. Example: base 12 at
        // scale 1.25 gives 15.
        var baseSize = parameter is double b ? b : System.Convert.ToDouble(parameter, CultureInfo.InvariantCulture);
        var result = baseSize * scale;

        // 대상 형식이 GridLength·DataGridLength이면 그 형식으로 감싸 반환한다.
        if (targetType == typeof(GridLength))
            return new GridLength(result);
        if (targetType == typeof(DataGridLength))
            return new DataGridLength(result);
        return result;
    }

    /// <summary>
    /// One-way only.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>UiScale.Scale에 바인딩해 기준 픽셀(Base)에 배율을 곱한 크기를 제공한다.</summary>
public sealed class ScaledSizeExtension : MarkupExtension
{
    /// <summary>
    /// Left unset, Base stays 0 and every scaled result is 0.
    /// </summary>
    public double Base { get; set; }

    public ScaledSizeExtension() { }

    /// <summary>
    /// Lets XAML pass the base size positionally instead of naming the Base property.
    /// </summary>
    public ScaledSizeExtension(double basePx) => Base = basePx;

    /// <summary>
    /// Returns the binding's own ProvideValue result, so the target gets a live binding expression
    /// rather than a fixed number; Base is read once, at this moment.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
        => new System.Windows.Data.Binding
        {
            Source = UiScale.Instance,
            Path = new PropertyPath(nameof(UiScale.Scale)),
            Mode = BindingMode.OneWay,
            Converter = FontScaleSizeConverter.Instance,
            ConverterParameter = Base,
        }.ProvideValue(serviceProvider);
}

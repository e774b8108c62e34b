using ScottPlot;

namespace Hts.App.Panels;

// ScottPlot 기본 폰트(Arial 계열)는 OS 별 폴백 글리프가 없어 한글이 네모 상자로 렌더링된다.
// 한글을 지원하는 폰트를 명시적으로 지정한다.
public static class ChartFont
{
    public const string Korean = "Malgun Gothic";

    /// <summary>
    /// The font is registered only if the file exists. Otherwise the name is left to ScottPlot's
    /// own font lookup.
    /// </summary>
    static ChartFont()
    {
        const string malgunFile = @"C:\Windows\Fonts\malgun.ttf";
        if (File.Exists(malgunFile))
        {
            Fonts.AddFontFile(Korean, malgunFile);
        }
    }

    public static void Apply(Plot plot)
    {
        // Tick labels on every axis that may show Korean text are given the Korean-capable font.
        plot.Axes.Bottom.TickLabelStyle.FontName = Korean;
        plot.Axes.Left.TickLabelStyle.FontName = Korean;
        plot.Axes.Right.TickLabelStyle.FontName = Korean;
    }
}

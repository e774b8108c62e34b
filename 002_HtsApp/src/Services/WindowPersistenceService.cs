using System.Text.Json;
using Hts.App.Services;

namespace Hts.App.Services;

/// <summary>윈도우 레이아웃 JSON 직렬화/역직렬화 (설계서 §5.1.2).</summary>
public sealed class PanelLayoutData
{
    public string Key { get; set; } = string.Empty;
    /// <summary>
    /// FX/FY/FW/FH are the panel's layout inside the main window. The nullable Screen* values are
    /// set only when the panel has separate screen bounds, such as a docked-out window.
    /// </summary>
    public double FX { get; set; }
    public double FY { get; set; }
    public double FW { get; set; }
    public double FH { get; set; }
    public int ZIndex { get; set; }
    public bool IsMaximized { get; set; }
    public bool IsClosed { get; set; }
    public bool IsDockedOut { get; set; }
    public double? ScreenX { get; set; }
    public double? ScreenY { get; set; }
    public double? ScreenW { get; set; }
    public double? ScreenH { get; set; }

    /// <summary>동적 창(종목별 차트·현재가·이론체결 등)은 복원 시 재생성이 필요하므로 표시 플래그를 표시한다.</summary>
    public bool IsDynamic { get; set; }
    /// <summary>현재가(BoardWindow) 등 종목 창 식별용 번호.</summary>
    public string? Number { get; set; }
    /// <summary>차트 종목 코드.</summary>
    public string? SymbolCode { get; set; }
    /// <summary>차트 시간단위(Interval) / 종류(ChartKind).</summary>
    public string? Interval { get; set; }
    public string? ChartKind { get; set; }
}

public sealed class LayoutSnapshot
{
    /// <summary>
    /// Records when this snapshot was written.
    /// </summary>
    public DateTime SavedAt { get; set; }
    public List<PanelLayoutData> Panels { get; set; } = new();
}

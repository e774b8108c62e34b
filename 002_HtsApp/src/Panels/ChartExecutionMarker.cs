using System;

namespace Hts.App.Panels;

/// <summary>
/// チャートに重ねて表示する、約定時刻と約定値段。
/// </summary>
public sealed record ChartExecutionMarker(DateTime Time, double Price, bool IsBuy);

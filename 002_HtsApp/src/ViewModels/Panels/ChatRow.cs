/*
 * Read-only display data for one chat list row, which is either a message or a date separator.
 */
namespace Hts.App.ViewModels.Panels;

public sealed class ChatRow
{
    public string HeaderText { get; init; } = string.Empty;
    public string Content { get; init; } = string.Empty;
    public string TimeText { get; init; } = string.Empty;
    public bool IsMine { get; init; }
    public bool IsDateSeparator { get; init; }
    public DateTime? Timestamp { get; init; }
}

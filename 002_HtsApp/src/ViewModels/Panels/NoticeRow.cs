/*
 * Holds one notice row's id, subject and display date text, all required at initialization.
 */
namespace Hts.App.ViewModels.Panels;

/// <summary>공지 행(제목·일자).</summary>
public sealed class NoticeRow
{
    public required int Id { get; init; }
    public required string Subject { get; init; }
    public required string DateText { get; init; }
}

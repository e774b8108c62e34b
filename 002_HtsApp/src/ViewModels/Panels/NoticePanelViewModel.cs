/*
 * Shows a notice list with a detail view for the selected notice. Each refresh, run when the panel
 * opens or by command, reloads the list from the notice source and selects the first row.
 * Selecting a row starts a detail load through the property-change hook. A version counter and a
 * selected-row check drop results that finish after a newer request has replaced them. After a
 * non-empty load, the alert service is marked as seen up to the highest notice Id.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Hts.App.Services;
using Hts.Core.Api;

namespace Hts.App.ViewModels.Panels;

/// <summary>
/// 공지사항 패널 VM — 패널을 열 때마다 목록을 새로 조회하고 첫 항목을 선택한다.
/// 상세는 Row 선택 시 조회한다.
/// </summary>
public partial class NoticePanelViewModel : ObservableObject, IPanelActivationAware
{
    private readonly INoticeSource _source;
    private readonly NoticeAlertService? _alert;
    /// <summary>
    /// Raised by every refresh so that a load which finishes late can tell that a newer load has
    /// started.
    /// </summary>
    private int _loadVersion;

    public ObservableCollection<NoticeRow> Notices { get; } = new();

    [ObservableProperty]
    private NoticeRow? _selectedNotice;

    [ObservableProperty]
    private string _detailSubject = string.Empty;

    [ObservableProperty]
    private string _detailContents = string.Empty;

    [ObservableProperty]
    private bool _hasDetail;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    public NoticePanelViewModel(INoticeSource source, NoticeAlertService? alert = null)
    {
        _source = source;
        _alert = alert;
    }

    /// <summary>
    /// The returned task is discarded, so the panel does not wait for the list to load.
    /// </summary>
    public void OnPanelOpened() => RefreshAsync();

    public void OnPanelClosed()
    {
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // If the panel opens twice quickly, the loads get versions 1 and 2, and if load 1 returns
        // last it sees 1 != 2 and leaves the list alone.
        int version = ++_loadVersion;
        IReadOnlyList<Hts.Core.Models.Notice> raw;
        try
        {
            raw = await _source.GetNoticesAsync();
        }
        catch (Exception e) when (e is ApiException or System.Net.Http.HttpRequestException)
        {
            StatusMessage = $"공지 조회 실패: {e.Message}";
            return;
        }

        if (version != _loadVersion)
            return; // 더 최신 조회가 진행 중

        // The list is cleared before rows are added, so it holds only this response.
        Notices.Clear();
        foreach (var n in raw)
        {
            Notices.Add(new NoticeRow
            {
                Id = n.Id,
                Subject = n.Subject ?? string.Empty,
                DateText = ParseDate(n.AddTime),
            });
        }

        StatusMessage = Notices.Count == 0 ? "등록된 공지사항이 없습니다." : string.Empty;

        // 목록을 새로 받으면 첫 항목을 선택한다.
        SelectedNotice = Notices.FirstOrDefault();

        // 목록 진입 시 알림 기준을 가장 최근 공지로 올린다.
        if (Notices.Count > 0)
            _alert?.MarkAllSeen(Notices.Max(n => n.Id));
    }

    private async Task LoadDetailAsync(NoticeRow row)
    {
        // 상세는 Row 선택 시 조회하고, 원문을 그대로 표시한다.
        try
        {
            var detail = await _source.GetNoticeAsync(row.Id);
            // While the request was awaited the user may have picked another row; this result is
            // then dropped.
            if (!ReferenceEquals(SelectedNotice, row))
                return;
            // If the detail has no subject, the subject from the list row is used.
            DetailSubject = detail.Subject ?? row.Subject;
            DetailContents = detail.Contents ?? string.Empty;
            HasDetail = true;
        }
        catch (Exception e) when (e is ApiException or System.Net.Http.HttpRequestException)
        {
            if (!ReferenceEquals(SelectedNotice, row))
                return;
            DetailSubject = row.Subject;
            DetailContents = string.Empty;
            HasDetail = false;
            StatusMessage = $"공지 상세 조회 실패: {e.Message}";
        }
    }

    /// <summary>
    /// A time with no offset is read as UTC and shown as a local date, so 20:00 read as UTC falls
    /// on the next day at UTC+9; text that cannot be parsed is shown as it is.
    /// </summary>
    private static string ParseDate(string addTime)
    {
        // 파싱 성공 시에만 정규화.
        return DateTime.TryParse(addTime, CultureInfo.InvariantCulture,
                   DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt)
            ? dt.ToLocalTime().ToString("yyyy-MM-dd")
            : addTime ?? string.Empty;
    }

    partial void OnSelectedNoticeChanged(NoticeRow? value)
    {
        if (value == null)
        {
            HasDetail = false;
            DetailSubject = string.Empty;
            DetailContents = string.Empty;
            return;
        }

        // The load is not awaited, so selection changes at once and LoadDetailAsync decides later
        // whether its result still applies.
        _ = LoadDetailAsync(value);
    }
}

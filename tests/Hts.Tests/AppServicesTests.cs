/*
 * Checks three app services without a UI: the notice alert's unread flag across restarts through a
 * file-backed read store, masking of registered values in log messages, and the overnight fee
 * formula. Each test writes under its own fresh temp path, so no file from an earlier run can
 * change its result.
 */
using Hts.App.Services;
using Hts.App.ViewModels.Panels;
using Hts.Core.Models;

// AppLogLevel.cs imports System.Windows.Threading without using it; this declares the namespace
// so the file links without WPF.
namespace System.Windows.Threading
{
    internal static class LinkedWithoutWpf;
}

namespace Hts.Tests
{
    public sealed class AppServicesTests
    {
        /// <summary>
        /// Serves notices with the given ids in the given order; detail lookups return an empty
        /// NoticeDetail.
        /// </summary>
        private sealed class FakeNotices(params int[] ids) : INoticeSource
        {
            public Task<IReadOnlyList<Notice>> GetNoticesAsync(CancellationToken cancellationToken = default) =>
                Task.FromResult<IReadOnlyList<Notice>>(ids.Select(id => new Notice { Id = id, AddTime = "" }).ToList());

            public Task<NoticeDetail> GetNoticeAsync(int id, CancellationToken cancellationToken = default) =>
                Task.FromResult(new NoticeDetail());
        }

        [Fact]
        public async Task Notice_alert_clears_once_seen_and_stays_clear_after_restart()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "notice-read.json");
            // The ids arrive out of order (1, 3, 2), so the alert cannot rely on the last item
            // being the newest one.
            var alert = new NoticeAlertService(new FakeNotices(1, 3, 2), new NoticeReadStore(path));
            await alert.CheckAsync();
            Assert.True(alert.HasUnread);

            // Marking id 3 as seen covers ids 1, 2 and 3, so the flag clears.
            alert.MarkAllSeen(3);
            Assert.False(alert.HasUnread);

            // A new run reads the stored id; only a newer notice raises the alert again.
            var again = new NoticeAlertService(new FakeNotices(1, 2, 3), new NoticeReadStore(path));
            await again.CheckAsync();
            Assert.False(again.HasUnread);
            var newer = new NoticeAlertService(new FakeNotices(4), new NoticeReadStore(path));
            await newer.CheckAsync();
            Assert.True(newer.HasUnread);
        }

        [Fact]
        public void Log_masks_a_registered_value()
        {
            // Registered on the type, not on an instance, before the service is created.
            AppLogService.RegisterSensitiveValue("bridge-7.internal");
            using var log = new AppLogService(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
            log.Warn("소켓", "connect to bridge-7.internal failed");

            var entry = Assert.Single(log.Snapshot());
            Assert.Equal("connect to [숨김] failed", entry.Message);
        }

        [Fact]
        public void Overnight_fee_is_per_contract_when_flat_and_a_percent_of_notional_in_won()
        {
            var rate = new ExchangeRateQuote(1400m, 180m, null);
            var flat = new OvernightOrder { FeeType = "flat", FeeKrw = 3_000m, OrderCount = 2m, OrderPrice = 21380m, PointValue = 20m, Currency = "USD" };
            var percent = new OvernightOrder { FeeType = "percent", FeeRate = 0.01m, OrderCount = 1m, OrderPrice = 2660.5m, PointValue = 100m, Currency = "USD" };

            // A flat fee of 3,000 won for each of 2 contracts gives 6,000.
            Assert.Equal(6_000m, OvernightRow.FeeOf(flat, rate));
            // 2660.5 x 1 x 100 USD x 1400 = 372,470,000 won; 0.01% of it.
            Assert.Equal(37_247m, OvernightRow.FeeOf(percent, rate));
        }
    }
}

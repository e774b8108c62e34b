/*
 * Holds leverage limits and confirmation/notification switches used by order entry. Values start
 * from built-in defaults and are replaced by server values when LoadAsync succeeds. The trade
 * config and the user settings are fetched separately, so when one fetch fails its values stay as
 * they were and the other fetch still runs. Listeners get one Changed event after both attempts,
 * even when both failed. Without an API client, nothing is loaded and no event fires.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Hts.Core.Api;
using Hts.Core.Models;

namespace Hts.App.Services;

/// <summary>
/// 画面上の注文数値入力で使う設定。確認モーダルの表示要否と、数値入力のレバレッジ上限。
/// 変更通知を持つ。
/// </summary>
public sealed class TradeSettingsService
{
    /// <summary>サーバーから読み込めなかった場合の既定値。</summary>
    public const int DefaultMaxLeverage = 10;

    /// <summary>
    /// Fallback margin rate of 10 percent, kept whenever the server reports a rate of zero or less.
    /// </summary>
    public static readonly decimal DefaultMarginRate = 0.10m;

    private readonly HtsApiClient? _apiClient;

    public TradeSettingsService(HtsApiClient? apiClient)
    {
        _apiClient = apiClient;
    }

    /// <summary>設定値が変化したときに発行する。</summary>
    public event EventHandler? Changed;

    public int MaxLeverage { get; private set; } = DefaultMaxLeverage;

    public bool LeverageEnabled { get; private set; } = true;

    public decimal MarginRate { get; private set; } = DefaultMarginRate;

    public bool OrderConfirmBuy { get; private set; } = true;

    public bool OrderConfirmSell { get; private set; } = true;

    public bool OrderConfirmModify { get; private set; } = true;

    public bool OrderConfirmCancel { get; private set; } = true;

    public bool OrderFilledBuy { get; private set; } = true;

    public bool OrderFilledSell { get; private set; } = true;

    public bool OrderRejected { get; private set; } = true;

    public bool DepositWithdrawal { get; private set; } = true;

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        if (_apiClient is null)
            return;

        try
        {
            var config = await _apiClient.GetTradeConfigAsync(cancellationToken);
            LeverageEnabled = config.LeverageEnabled;
            // Server limits are taken only when usable: a maximum below 1, such as 0, leaves the
            // previous limit in place. LeverageEnabled is copied as received.
            if (config.MaxLeverage >= 1)
                MaxLeverage = config.MaxLeverage;
            if (config.MarginRate > 0)
                MarginRate = config.MarginRate;
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            // 取得できなかった間は、これまでの値 (初期値 = 10 倍) をそのまま使う
        }

        try
        {
            var settings = await _apiClient.GetUserSettingsAsync(cancellationToken);
            ApplySettings(settings);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            // 取得できなかった間は、これまでの値 (初期値 = すべて確認する) をそのまま使う
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Copies only the confirmation and notification switches and leaves the leverage values
    /// untouched. This method raises no Changed itself.
    /// </summary>
    public void ApplySettings(UserSettings settings)
    {
        OrderConfirmBuy = settings.OrderConfirmBuy;
        OrderConfirmSell = settings.OrderConfirmSell;
        OrderConfirmModify = settings.OrderConfirmModify;
        OrderConfirmCancel = settings.OrderConfirmCancel;
        OrderFilledBuy = settings.OrderFilledBuy;
        OrderFilledSell = settings.OrderFilledSell;
        OrderRejected = settings.OrderRejected;
        DepositWithdrawal = settings.DepositWithdrawal;
    }
}

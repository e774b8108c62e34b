/*
 * Relays order hotkeys as events: RequestOrder raises OrderRequested with true for buy and false
 * for sell, and RequestAmendCancelTab raises AmendCancelTabRequested.
 */
using System;

namespace Hts.App.Services;

public sealed class OrderHotkeyBus
{
    public event EventHandler<bool>? OrderRequested;
    public event EventHandler? AmendCancelTabRequested;

    public void RequestOrder(bool isBuy) => OrderRequested?.Invoke(this, isBuy);
    public void RequestAmendCancelTab() => AmendCancelTabRequested?.Invoke(this, EventArgs.Empty);
}

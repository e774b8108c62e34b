/*
 * Plays the system asterisk sound as the fill alert.
 */
using System.Media;

namespace Hts.App.Services;

/// <summary>체결·주문 취소 알림음.</summary>
public static class NotificationSound
{
    public static void PlayFill() => SystemSounds.Asterisk.Play();
}

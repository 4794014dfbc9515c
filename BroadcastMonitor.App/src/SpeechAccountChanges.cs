using System;

namespace BroadcastMonitor.App;

/// <summary>Raises a notification when the speech account changes.</summary>
internal static class SpeechAccountChanges
{
    /// <summary>
    /// Subscribers are invoked on whichever thread calls Notify.
    /// </summary>
    internal static event Action? Changed;
    internal static void Notify() => Changed?.Invoke();
}

namespace BroadcastMonitor.Sony;

/// <summary>Effective camera look settings. <c>null</c> means unavailable.</summary>
public sealed record SonyLookSettings(
    string? BaseLook, string? Shooting, string? TargetDisplay,
    IReadOnlyList<string> MonitorLuts);

/// <summary>Group-aware read-back from camera monitoring controls.</summary>
public interface ISonyLookControl
{
    /// <summary>
    /// Each field of the result may be null on its own when that setting is unavailable.
    /// </summary>
    Task<SonyLookSettings?> ReadLookSettingsAsync(CancellationToken cancellationToken = default);
}

namespace BroadcastMonitor.Core.Switching;

/// <summary>
/// Optional switcher capability for changing the device's physical camera-output
/// feed while continuing to publish new shared-memory source ids.
/// </summary>
public interface ISwitcherOutputRouting
{
    /// <summary>
    /// Changes the physical output feed; callers still receive source ids through the normal state
    /// snapshots.
    /// </summary>
    Task SelectOutputSourceAsync(
        SwitcherOutputSelection selection,
        CancellationToken cancellationToken = default);
}

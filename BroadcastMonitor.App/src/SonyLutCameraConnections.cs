/*
 * Holds callbacks that list saved inputs, run Find with a window, and reconnect one input.
 */
using BroadcastMonitor.Core;

namespace BroadcastMonitor.App;

internal sealed record SonyLutCameraConnections(
    Func<IReadOnlyList<VideoInputDescriptor>> Saved,
    Func<System.Windows.Window, Task> Find,
    Func<VideoInputDescriptor, CancellationToken, Task> Reconnect);

using System.Runtime.InteropServices;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.App;

/// <summary>
/// Keeps the display and the system awake while any pane shows a live source. Panes call it on
/// the UI thread, which holds the one execution-state request for all of them.
/// </summary>
internal sealed partial class ScopePowerRequest : IDisposable
{
    private const uint Continuous = 0x80000000, SystemRequired = 0x1, DisplayRequired = 0x2;
    private static int activeRequests;
    private bool active;

    /// <summary>A source counts while the route carries the selected input and keeps delivering frames.</summary>
    internal static bool IsActiveSource(InputRoute? route, VideoInputDescriptor? selected) =>
        route is not null && selected is not null && route.Descriptor.Id == selected.Id && route.Status.KeepsScopeSource;

    internal void SetActive(bool value)
    {
        if (active == value) return;
        active = value;
        int count = value ? ++activeRequests : --activeRequests;
        if (value && count == 1) SetThreadExecutionState(Continuous | SystemRequired | DisplayRequired);
        else if (!value && count == 0) SetThreadExecutionState(Continuous);
    }

    public void Dispose() => SetActive(false);

    [LibraryImport("kernel32.dll")]
    private static partial uint SetThreadExecutionState(uint flags);
}

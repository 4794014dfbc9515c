using System;
using System.Diagnostics;
using System.Threading.Tasks;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.App;

/// <summary>
/// Releases a prior input route that was replaced by an explicit user switch.
///
/// Cleanup failures in the old route are logged as warnings and never
/// propagate to the caller.
/// </summary>
internal static class InputRouteSwitch
{
    internal static async Task ReleaseAsync(InputRoute? route)
    {
        // A null route means no previous input was active, so there is nothing to release.
        if (route is null) return;
        try
        {
            // The continuation does not need the WPF UI thread, so it is not posted back to it.
            await route.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The exception stops here, so the source switch proceeds even when the old input
            // fails to close.
            Trace.TraceWarning($"Previous input cleanup failed while switching sources: {ex}");
        }
    }
}

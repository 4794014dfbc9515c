using System;

namespace BroadcastMonitor.Scopes;

/// <summary>Complete render-policy boundary: draw every source frame, or every second frame up to its 60 Hz ceiling.</summary>
internal static class ScopePerformancePolicy
{
    /// <summary>
    /// Invalid or non-positive rates count as 60; for example 50 fps at half rate gives 0.04 s, and
    /// 120 fps gives 1/60 s.
    /// </summary>
    internal static double FrameInterval(double sourceFps, bool halfRate)
        => (halfRate ? 2.0 : 1.0) / Math.Min(60, double.IsFinite(sourceFps) && sourceFps > 0 ? sourceFps : 60);
}

using BroadcastMonitor.Core;
using System.Runtime.CompilerServices;

namespace BroadcastMonitor.Scopes;

/// <summary>Exact scan-order video report stored once on the decoded frame itself.</summary>
internal sealed record VideoSignalLevels(double MinimumRgb, double MaximumRgb, int CodeExcursion, int WorstCode);

/// <summary>Single owner of the exact whole-frame measurement shared by level and signal publishers.</summary>
internal static class SharedVideoSignalMeasurements
{
    /// <summary>
    /// Entries live only as long as the frame; the table keeps no frame alive.
    /// </summary>
    private static readonly ConditionalWeakTable<VideoFrame, VideoSignalLevels> Results = new();

    internal static bool TryGet(VideoFrame frame, out VideoSignalLevels levels) =>
        Results.TryGetValue(frame, out levels!);

    /// <summary>
    /// The first published value wins; a later caller gets the stored report, not its own.
    /// </summary>
    internal static VideoSignalLevels Publish(VideoFrame frame, VideoSignalLevels levels) =>
        Results.GetValue(frame, _ => levels);
}

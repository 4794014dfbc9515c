/*
 * Defines the per-pixel sample record and the contract for waveform modes, with defaults of one
 * plane per lane, density scale 1, unweighted colour and percent grid labels.
 */
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Lane defaults to 0 and Weight to 1 for modes that write one plain sample.
/// </summary>
public readonly record struct WaveformSample(int Level, int Scale, int Lane = 0, int Weight = 1);

internal static class WaveformGridLabels
{
    internal static readonly IReadOnlyList<string> Percent = Array.AsReadOnly(["100%", "75%", "50%", "25%", "0%"]);
    internal static readonly IReadOnlyList<string> Hue = Array.AsReadOnly(["360", "270", "180", "90", "0"]);
}

public interface IWaveformMode
{
    string Id { get; }
    string DisplayName { get; }
    VideoPixelFormat? RequiredFormat { get; }
    int LaneCount { get; }
    int PlaneCount => LaneCount;
    IReadOnlyList<ScopeTraceColor> TraceColors { get; }
    int DensityScale => 1;
    bool UsesWeightedColor => false;

    /// <summary>
    /// Fills destination starting at index 0 and returns the number of samples written.
    /// </summary>
    int ReadSamples(VideoFrame frame, int x, int y, Span<WaveformSample> destination);

    IReadOnlyList<string> GridLabels => WaveformGridLabels.Percent;
}

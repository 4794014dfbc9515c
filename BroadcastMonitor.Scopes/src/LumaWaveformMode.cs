/*
 * Plots luma as a single white trace, writing one sample per pixel at the level and scale the
 * frame's native luma reader reports.
 */
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

public sealed class LumaWaveformMode : IWaveformMode
{
    public string Id => "luma";
    public string DisplayName => "Y′";
    public VideoPixelFormat? RequiredFormat => null;
    public int LaneCount => 1;
    public override string ToString() => DisplayName;

    public int ReadSamples(VideoFrame frame, int x, int y, Span<WaveformSample> destination)
    {
        // The native scale is passed through unchanged rather than normalised.
        ComponentReader.LumaTraceNative(frame, x, y, out int level, out int scale);
        destination[0] = new(level, scale, 0);
        return 1;
    }

    public IReadOnlyList<ScopeTraceColor> TraceColors { get; } = [ScopeTraceColor.White];
}

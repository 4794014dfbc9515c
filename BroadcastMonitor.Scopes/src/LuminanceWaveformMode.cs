/*
 * Waveform mode drawing one white trace. For each pixel it writes a single lane-0 sample whose
 * level and 32768 scale come from ComponentReader.LinearLuminanceTraceNative, and it reports one
 * sample.
 */
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

public sealed class LuminanceWaveformMode : IWaveformMode
{
    public string Id => "luminance";
    public string DisplayName => "Y";
    public VideoPixelFormat? RequiredFormat => null;

    public int LaneCount => 1;

    public override string ToString() => DisplayName;

    public int ReadSamples(
        VideoFrame frame,
        int x,
        int y,
        Span<WaveformSample> destination)
    {
        ComponentReader.LinearLuminanceTraceNative(frame, x, y, out var level, out var scale);
        destination[0] = new WaveformSample(level, scale, Lane: 0);
        return 1;
    }

    public IReadOnlyList<ScopeTraceColor> TraceColors { get; } =
    [
        ScopeTraceColor.White,
    ];
}

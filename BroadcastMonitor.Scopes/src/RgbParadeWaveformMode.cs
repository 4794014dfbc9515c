/*
 * R′G′B′ parade with three lanes in red, green, blue order. The components are plotted at the
 * reader's native scale without rescaling, so the scale varies by format, for example 255 for
 * Bgra8 and 1023 for a 10-bit source.
 */
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

public sealed class RgbParadeWaveformMode : IWaveformMode
{
    public string Id => "rgb";
    public string DisplayName => "R′G′B′ parade";
    public VideoPixelFormat? RequiredFormat => null;

    public int LaneCount => 3;

    public override string ToString() => DisplayName;

    public int ReadSamples(
        VideoFrame frame,
        int x,
        int y,
        Span<WaveformSample> destination)
    {
        ComponentReader.RgbNative(frame, x, y, out var red, out var green, out var blue,
            out var scale);
        // Each sample carries the reader's own scale, which keeps every lane correct whatever the
        // source format's range.
        destination[0] = new WaveformSample(red, scale, 0);
        destination[1] = new WaveformSample(green, scale, 1);
        destination[2] = new WaveformSample(blue, scale, 2);
        return 3;
    }

    public IReadOnlyList<ScopeTraceColor> TraceColors { get; } =
    [
        ScopeTraceColor.Red,
        ScopeTraceColor.Green,
        ScopeTraceColor.Blue,
    ];
}

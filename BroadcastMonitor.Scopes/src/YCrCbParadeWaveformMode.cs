/*
 * Y′ Cr Cb parade with three lanes in luma, Cr, Cb order, matching the order of the trace colors.
 * Packed YCbCr frames are plotted as native codes at their own scale, and other frames are
 * converted and plotted against 32768.
 */
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

public sealed class YCrCbParadeWaveformMode : IWaveformMode
{
    public string Id => "ycrcb";
    public string DisplayName => "Y′ Cr Cb parade";
    public VideoPixelFormat? RequiredFormat => null;

    public int LaneCount => 3;

    public override string ToString() => DisplayName;

    public int ReadSamples(
        VideoFrame frame,
        int x,
        int y,
        Span<WaveformSample> destination)
    {
        // The scale comes back with the values, so YCbCr and RGB sources can differ in scale from
        // frame to frame.
        ComponentReader.YCrCbTraceNative(frame, x, y, out var luma, out var cr, out var cb, out var scale);
        destination[0] = new WaveformSample(luma, scale, 0);
        destination[1] = new WaveformSample(cr, scale, 1);
        destination[2] = new WaveformSample(cb, scale, 2);
        return 3;
    }

    public IReadOnlyList<ScopeTraceColor> TraceColors { get; } =
    [
        ScopeTraceColor.White,
        ScopeTraceColor.Red,
        ScopeTraceColor.Blue,
    ];
}

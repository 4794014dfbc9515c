/*
 * Turns one pixel into one or two waveform samples: a luma trace sample from the luma reader, and,
 * when the pixel has saturation, a second sample carrying the hue computed from native RGB.
 */
using BroadcastMonitor.Core;
namespace BroadcastMonitor.Scopes;

/// <summary>Applies HSV definitions after zero-copy luma and component-plane reads.</summary>
public sealed class HueWidthWaveformMode : IWaveformMode {
    public string Id => "hue-width";
    public string DisplayName => "Luma/Chroma";
    public VideoPixelFormat? RequiredFormat => null;
    public int LaneCount => 2;
    public int PlaneCount => 2;
    public IReadOnlyList<string> GridLabels => WaveformGridLabels.Hue;
    public IReadOnlyList<ScopeTraceColor> TraceColors { get; } = [ScopeTraceColor.PureGreen, ScopeTraceColor.PureWhite];
    public override string ToString() => DisplayName;

    public int ReadSamples(VideoFrame frame, int x, int y, Span<WaveformSample> destination) {
        ComponentReader.RgbAndLumaNative(frame, x, y, out int r, out int g, out int b, out _, out _);
        ScopeCalculations.Hsv(r, g, b, out int hue, out int saturation);
        ComponentReader.LumaTraceNative(frame, x, y, out int position, out int traceLuma);
        destination[0] = new(position, traceLuma, 1);
        // Zero saturation produces only the luma sample. The return value is the number of
        // destination entries written, at most the two lanes.
        if (saturation == 0) return 1;
        destination[1] = new(hue, 32768, 0);
        return 2;
    }
}

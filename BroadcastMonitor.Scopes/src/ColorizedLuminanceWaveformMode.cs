/*
 * Waveform mode that plots one luminance trace per pixel and colors it from the pixel's own
 * R′G′B′. ReadSamples reads R′G′B′ through ComponentReader and computes a plot level with the
 * frame's LuminanceTransform. It then hands the color, the level, the 32768 scale and the
 * ApplyLumaBrightness flag to ColorizedLumaWaveformMode.WriteSamples and returns that method's
 * sample count.
 */
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

public sealed class ColorizedLuminanceWaveformMode : IWaveformMode, IColorizedWaveformMode
{
    public string Id => "luminance-color";
    public string DisplayName => "Y (Color)";
    public VideoPixelFormat? RequiredFormat => null;

    public int LaneCount => 1;
    public int PlaneCount => 4;
    public bool UsesWeightedColor => true;
    public bool ApplyLumaBrightness { get; set; }

    public override string ToString() => DisplayName;

    public int ReadSamples(
        VideoFrame frame,
        int x,
        int y,
        Span<WaveformSample> destination)
    {
        // The reader's own scale is discarded here, because the level from PlotLuminance is
        // plotted against the fixed 32768 scale below.
        ComponentReader.RgbNative(frame, x, y, out var red, out var green, out var blue, out _);
        var level = LuminanceTransform.For(frame).PlotLuminance(red, green, blue);
        const int scale = 32768;
        return ColorizedLumaWaveformMode.WriteSamples(
            red,
            green,
            blue,
            level,
            scale,
            ApplyLumaBrightness,
            destination);
    }

    public IReadOnlyList<ScopeTraceColor> TraceColors { get; } =
    [
        ScopeTraceColor.PureRed,
        ScopeTraceColor.PureGreen,
        ScopeTraceColor.PureBlue,
    ];
}

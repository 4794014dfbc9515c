/*
 * Waveform mode that plots a per-pixel level on the hue grid and colors each point by the pixel's
 * hue, weighted by saturation. ReadSamples reads native R′G′B′ and takes the level from the first
 * output of ScopeCalculations.Hsv. It writes four samples at that level against 32768: lanes 0–2
 * carry red, green and blue weights, and lane 3 carries none.
 */
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

public class HueWaveformMode : IWaveformMode
{
    public virtual string Id => "hue";
    public virtual string DisplayName => "Hue";
    public VideoPixelFormat? RequiredFormat => null;

    public int LaneCount => 1;
    public int PlaneCount => 4;
    public bool UsesWeightedColor => true;
    public IReadOnlyList<string> GridLabels => WaveformGridLabels.Hue;

    public override string ToString() => DisplayName;

    public int ReadSamples(
        VideoFrame frame,
        int x,
        int y,
        Span<WaveformSample> destination)
    {
        ComponentReader.RgbNative(frame, x, y, out var red, out var green, out var blue,
            out var scale);
        ReadComponents(red, green, blue, scale, out var level, out var hueRed, out var hueGreen,
            out var hueBlue);
        const int gridScale = 32768;
        destination[0] = new WaveformSample(level, gridScale, 0, hueRed);
        destination[1] = new WaveformSample(level, gridScale, 1, hueGreen);
        destination[2] = new WaveformSample(level, gridScale, 2, hueBlue);
        destination[3] = new WaveformSample(level, gridScale, 3);
        return 4;
    }

    internal static void ReadComponents(int red, int green, int blue, int scale, out int level,
        out int hueRed, out int hueGreen, out int hueBlue)
    {
        ComponentReader.HueSaturation(red, green, blue, scale, out var hue,
            out var saturation);
        ComponentReader.HueColor(hue, out hueRed, out hueGreen, out hueBlue);
        ScopeCalculations.Hsv(red, green, blue, out level, out _);
        // The pure hue color (0–255 per component) is scaled by saturation/scale, so gray gives
        // zero weights. Example: hue color (255, 0, 84) with saturation 191 at scale 255 gives
        // (191, 0, 62).
        hueRed = hueRed * saturation / scale;
        hueGreen = hueGreen * saturation / scale;
        hueBlue = hueBlue * saturation / scale;
    }

    public IReadOnlyList<ScopeTraceColor> TraceColors { get; } =
    [
        ScopeTraceColor.PureRed,
        ScopeTraceColor.PureGreen,
        ScopeTraceColor.PureBlue,
    ];
}

/*
 * Waveform mode that plots a per-pixel level, the second output of ScopeCalculations.Hsv, against
 * 32768. Each point is colored by the pixel's hue at full strength. Like the hue mode, it writes
 * four samples at one level, with lanes 0–2 carrying red, green and blue weights and lane 3
 * carrying none. The two colorized subclasses below sample identically and change only Id and
 * DisplayName.
 */
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

public class SaturationWaveformMode : IWaveformMode
{
    public virtual string Id => "saturation";
    public virtual string DisplayName => "HSV Saturation";
    public VideoPixelFormat? RequiredFormat => null;

    public int LaneCount => 1;
    public int PlaneCount => 4;
    public bool UsesWeightedColor => true;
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
        // Gray and black have no hue, so they are drawn with full white weights instead of the red
        // that hue 0 would give.
        if (saturation == 0)
        {
            hueRed = hueGreen = hueBlue = 255;
        }
        else
        {
            // Unlike the hue mode, the hue color is not scaled by saturation, so every tinted
            // pixel is drawn at full color strength.
            ComponentReader.HueColor(hue, out hueRed, out hueGreen, out hueBlue);
        }
        ScopeCalculations.Hsv(red, green, blue, out _, out level);
    }

    public IReadOnlyList<ScopeTraceColor> TraceColors { get; } =
    [
        ScopeTraceColor.PureRed,
        ScopeTraceColor.PureGreen,
        ScopeTraceColor.PureBlue,
    ];
}

/// <summary>
/// Inherits every sampling rule from HueWaveformMode; only the identifiers shown to the user
/// differ.
/// </summary>
public sealed class ColorizedHueWaveformMode : HueWaveformMode
{
    public override string Id => "hue-color";
    public override string DisplayName => "Hue (Color)";
}

public sealed class ColorizedSaturationWaveformMode : SaturationWaveformMode
{
    public override string Id => "saturation-color";
    public override string DisplayName => "HSV Saturation (Color)";
}

/*
 * Turns one pixel into four waveform samples that share a single level. Three lanes carry the
 * pixel's red, green and blue, rescaled so the strongest channel becomes 255, and the fourth
 * carries weight 1. ReadSamples takes luma straight from the frame for Uyvy8 and V210, and
 * otherwise derives it from RGB on a 32 768 scale. WriteSamples builds the samples and can
 * optionally dim the colour by that luma through ApplyBrightness.
 */
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

public sealed class ColorizedLumaWaveformMode : IWaveformMode, IColorizedWaveformMode
{
    private const int BlackLift = 13;

    public string Id => "luma-color";
    public string DisplayName => "Y′ (Color)";
    public VideoPixelFormat? RequiredFormat => null;
    public int LaneCount => 1;
    public int PlaneCount => 4;
    public bool UsesWeightedColor => true;
    public bool ApplyLumaBrightness { get; set; }
    public override string ToString() => DisplayName;

    public int ReadSamples(VideoFrame frame, int x, int y, Span<WaveformSample> destination)
    {
        ComponentReader.RgbAndLumaNative(frame, x, y,
            out int red, out int green, out int blue, out int level, out int levelScale);
        switch (frame.PixelFormat)
        {
            case VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210: break;
            default:
                // DerivedLuma is handed the native scale but answers on a 32 768 scale, so the
                // scale is replaced to match the new level.
                level = ComponentReader.DerivedLuma(red, green, blue, levelScale);
                levelScale = 32_768;
                break;
        }
        return WriteSamples(red, green, blue, level, levelScale, ApplyLumaBrightness, destination);
    }

    internal static int WriteSamples(int red, int green, int blue, int level, int levelScale,
        bool applyLumaBrightness,
        Span<WaveformSample> destination)
    {
        int maximum = Math.Max(red, Math.Max(green, blue));
        int r, g, b;
        // Black has no hue to normalise, so it is drawn white rather than dividing by a zero
        // maximum.
        if (maximum <= 0)
        {
            int neutral = 255;
            r = g = b = neutral;
        }
        else
        {
            // Rounded division against the largest channel: for red 200, green 100, blue 0 the
            // maximum is 200 and the result is 255, 128, 0.
            r = (red * 255 + maximum / 2) / maximum;
            g = (green * 255 + maximum / 2) / maximum;
            b = (blue * 255 + maximum / 2) / maximum;
        }
        if (applyLumaBrightness)
            ApplyBrightness(ref r, ref g, ref b, level, levelScale);
        destination[0] = new(level, levelScale, 0, r);
        destination[1] = new(level, levelScale, 1, g);
        destination[2] = new(level, levelScale, 2, b);
        // Lanes 0 to 2 hold colour weights, while lane 3 always has weight 1 at the same level,
        // which fills the fourth plane.
        destination[3] = new(level, levelScale, 3, 1);
        return 4;
    }

    public static void ApplyBrightness(ref int red, ref int green, ref int blue, int luma, int scale)
    {
        // Brightness runs from BlackLift at zero luma to 255 at full scale, so dark pixels keep a
        // faint tint; at half of 32 768 it is 13 + 121 = 134. Math.Max keeps a zero scale from
        // dividing by zero.
        int brightness = BlackLift + luma * (255 - BlackLift) / Math.Max(1, scale);
        red = (red * brightness + 127) / 255;
        green = (green * brightness + 127) / 255;
        blue = (blue * brightness + 127) / 255;
    }

    public IReadOnlyList<ScopeTraceColor> TraceColors { get; }
        = [ScopeTraceColor.PureRed, ScopeTraceColor.PureGreen, ScopeTraceColor.PureBlue];
}

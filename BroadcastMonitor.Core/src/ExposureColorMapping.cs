/*
 * Maps luma codes to false-colour display colours in B, G, R order. Map subtracts black and
 * multiplies by 200, so comparing against a threshold times range needs no division: full range
 * equals 200, and each threshold unit is half a percent of range. Target and Spectrum handle their
 * own palettes. The remaining palettes test fixed bands in order and fall back to grey, with Shade
 * optionally dimming band colours.
 */
namespace BroadcastMonitor.Core;

/// <summary>Shared coordinates of the standard false-colour stops.</summary>
public static class ExposureColorMapping
{
    /// <summary>
    /// Five evenly spaced stops. Spectrum blends each adjacent pair across a quarter of the range.
    /// </summary>
    private static readonly (byte B, byte G, byte R)[] SpectrumColors =
    [
        (255, 0, 255),
        (255, 0, 0),
        (0, 255, 0),
        (0, 255, 255),
        (0, 0, 255)
    ];

    /// <summary>
    /// Maps a luma level to a false-colour display colour. With
    /// <c>preserveDetail</c>, flagged bands are brightness-modulated by the
    /// level's position within the band.
    /// </summary>
    public static (byte B, byte G, byte R) Map(
        int luma,
        int black,
        int range,
        bool preserveDetail = false,
        ExposurePalette channel = ExposurePalette.A,
        int targetLower = 40,
        int targetUpper = 60,
        VideoColorSpace colorSpace = VideoColorSpace.Rec709)
    {
        // Scaled so that the full range maps to 200 regardless of code width.
        var scaled = (luma - black) * 200;
        if (channel == ExposurePalette.Target)
            return Target(scaled, range, targetLower, targetUpper, colorSpace);
        if (channel == ExposurePalette.C) return Spectrum(scaled, range);

        // Palette B flags highlights earlier: clip at 80% and upper at 95% of range, against 97%
        // and 99% for the others.
        var upper = channel == ExposurePalette.B ? 190 : 198;
        var clip = channel == ExposurePalette.B ? 160 : 194;
        // The tests run in order and the first match wins. Near-black (below 2.5%) comes first,
        // then up to 4%, then the top band before the clip band, so a level at or above upper
        // never shows the clip colour. The -20 lower bound lets sub-black levels still shade.
        if (scaled < 5 * range) return Shade((255, 0, 179), scaled, range, -20, 5, preserveDetail);
        if (scaled <= 8 * range) return Shade((255, 0, 0), scaled, range, 5, 8, preserveDetail);
        if (scaled >= upper * range) return Shade((0, 0, 255), scaled, range, upper, 220, preserveDetail);
        if (scaled >= clip * range) return Shade((0, 255, 255), scaled, range, clip, upper, preserveDetail);
        // Two fixed mid-tone bands: 52–56% and 38–42% of range.
        if (scaled >= 104 * range && scaled <= 112 * range)
            return Shade((179, 179, 255), scaled, range, 104, 112, preserveDetail);
        if (scaled >= 76 * range && scaled <= 84 * range)
            return Shade((0, 255, 0), scaled, range, 76, 84, preserveDetail);
        // Levels in no band become grey, rescaled to 0..255 with rounding. For example, black 64,
        // range 876 and luma 502 give (438*255+438)/876 = 128.
        var grey = (byte)Math.Clamp(((luma - black) * 255 + range / 2) / range, 0, 255);
        return (grey, grey, grey);
    }

    /// <summary>
    /// Grey inside the target band; outside it, a tint whose saturation grows
    /// with the distance from the band.
    /// </summary>
    private static (byte B, byte G, byte R) Target(
        int level, int range, int lower, int upper, VideoColorSpace colorSpace)
    {
        // The 0..200*range level is rescaled to 0..255 with rounding; a level of 100*range gives
        // 128.
        var y = Math.Clamp((int)((level * 255L + 100L * range) / (200 * range)), 0, 255);
        // Target bounds are given in percent, so doubling them matches the 200 scale.
        var min = lower * 2 * range;
        var max = upper * 2 * range;
        var below = level < min;
        if (!below && level <= max) return ((byte)y, (byte)y, (byte)y);
        var distance = below ? min - level : level - max;
        // Span runs from the band edge to the end of the scale on that side. Saturation therefore
        // climbs from 51 at the edge to 255 at black or full range.
        var span = below ? min : 200 * range - max;
        var saturation = span <= 0 ? 255 : 51 + (int)(Math.Clamp(distance, 0, span) * 204L / span);
        // Luma weights of blue (below the band) or red (above), times 10000, for the colour space.
        var luma = colorSpace switch {
            VideoColorSpace.Rec2020 => below ? 593 : 2627,
            VideoColorSpace.Rec601 => below ? 1140 : 2990,
            _ => below ? 722 : 2126
        };
        // This is the largest offset that keeps both the tinted and the untinted channels within
        // 0..255. Raising one channel by (1-k)*m and lowering the other two by k*m keeps weighted
        // luma at y.
        var maximumUnclipped = Math.Min(y * 10000 / luma,
            (255 - y) * 10000 / (10000 - luma)) * saturation / 255;
        var untinted = (byte)(y - (maximumUnclipped * luma + 5000) / 10000);
        var tinted = (byte)(y + (maximumUnclipped * (10000 - luma) + 5000) / 10000);
        // Below the band tints blue, above it tints red.
        return below ? ((byte)tinted, untinted, untinted) : ((byte)untinted, untinted, tinted);
    }

    private static (byte B, byte G, byte R) Spectrum(int level, int range)
    {
        // Index is capped at 3 so the top value uses the last segment with a full remainder,
        // giving the final stop exactly. For example, 125*range gives index 2 and a remainder of
        // 25*range, halfway from green to yellow: (0, 255, 128).
        var value = Math.Clamp(level, 0, 200 * range);
        var width = 50 * range;
        var index = Math.Min(value / width, 3);
        var remainder = value - index * width;
        var first = SpectrumColors[index];
        var second = SpectrumColors[index + 1];
        return ((byte)((first.B * (width - remainder) + second.B * remainder + width / 2) / width),
            (byte)((first.G * (width - remainder) + second.G * remainder + width / 2) / width),
            (byte)((first.R * (width - remainder) + second.R * remainder + width / 2) / width));
    }

    private static (byte B, byte G, byte R) Shade(
        (byte B, byte G, byte R) color,
        int level,
        int range,
        int lower,
        int upper,
        bool preserveDetail)
    {
        // Scale rises from 166 at the band's lower edge to 255 at its upper edge; halfway gives
        // 210.
        if (!preserveDetail) return color;
        var progress = Math.Clamp(level - lower * range, 0, (upper - lower) * range);
        var scale = 166 + progress * 89 / ((upper - lower) * range);
        return ((byte)((color.B * scale + 127) / 255),
            (byte)((color.G * scale + 127) / 255),
            (byte)((color.R * scale + 127) / 255));
    }
}

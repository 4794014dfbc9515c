/*
 * Converts RGB, or video-range Cb and Cr, to a colour showing only hue and saturation. Both inputs
 * reduce to normalised Cb and Cr. These are rebuilt into RGB at a fixed luma of 0.5 using the
 * colour space's Kr and Kb.
 */
using System;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

// RGB or 8/10-bit video-range CbCr to a display colour of the chroma alone,
// at the source's colourimetry. Achromatic input deliberately reports neutral
// rather than synthesising a hue from rounding noise.
internal static class PictureHueSaturation
{
    internal static (byte Blue, byte Green, byte Red) FromRgb(
        int red, int green, int blue, int scale, VideoColorSpace colorSpace)
    {
        // Equal components return mid grey at once, before any division or rounding.
        if (red == green && green == blue)
            return (128, 128, 128);
        var (kr, kb) = Coefficients(colorSpace);
        var kg = 1 - kr - kb;
        double redValue = red / (double)scale;
        double greenValue = green / (double)scale;
        double blueValue = blue / (double)scale;
        var luma = kr * redValue + kg * greenValue + kb * blueValue;
        var cb = (blueValue - luma) / (2 * (1 - kb));
        var cr = (redValue - luma) / (2 * (1 - kr));
        return FromNormalizedChroma(cb, cr, kr, kb);
    }

    internal static (byte Blue, byte Green, byte Red) FromChroma(
        int cb, int cr, int scale, VideoColorSpace colorSpace)
    {
        // Only scale 1023 selects 10-bit levels (neutral 512, span 896); any other scale is read
        // as 8-bit (neutral 128, span 224).
        var neutral = scale == 1023 ? 512 : 128;
        var range = scale == 1023 ? 896 : 224;
        var (kr, kb) = Coefficients(colorSpace);
        return FromNormalizedChroma(
            (cb - neutral) / (double)range, (cr - neutral) / (double)range, kr, kb);
    }

    private static (byte Blue, byte Green, byte Red) FromNormalizedChroma(
        double cb, double cr, double kr, double kb)
    {
        var kg = 1 - kr - kb;
        // Luma is pinned at 0.5, so zero chroma gives red and blue 0.5 and green (0.5 − 0.5·(kr +
        // kb)) / kg = 0.5, which Display rounds to 128.
        var redValue = 0.5 + 2 * (1 - kr) * cr;
        var blueValue = 0.5 + 2 * (1 - kb) * cb;
        var greenValue = (0.5 - kr * redValue - kb * blueValue) / kg;
        // Returned in blue, green, red order; callers rely on this order.
        return (Display(blueValue), Display(greenValue), Display(redValue));
    }

    /// <summary>
    /// Any colour space other than Rec601 and Rec2020 gets the Rec709 pair.
    /// </summary>
    internal static (double Kr, double Kb) Coefficients(VideoColorSpace colorSpace) => colorSpace switch
    {
        VideoColorSpace.Rec601 => (0.299, 0.114),
        VideoColorSpace.Rec2020 => (0.2627, 0.0593),
        _ => (0.2126, 0.0722)
    };

    private static byte Display(double value) =>
        (byte)Math.Round(Math.Clamp(value, 0, 1) * 255, MidpointRounding.AwayFromZero);
}

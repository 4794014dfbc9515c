/*
 * Hue helpers in degrees: wrapping angles into [0, 360), unwrapping them near a reference,
 * building fully saturated RGB for a hue, deriving hue from RGB or from luma and colour-difference
 * values, and testing whether a colour falls in a hue range given in 60-degree sectors.
 */
using BroadcastMonitor.Core;
namespace BroadcastMonitor.Scopes;

internal static class HsvHue
{
    public const double SkinLow = 10, SkinHigh = 45;

    /// <summary>
    /// Double % keeps the dividend's sign, so the result is shifted by 360 and wrapped again: -30
    /// gives 330.
    /// </summary>
    public static double Normalize(double hue) => (hue % 360 + 360) % 360;

    /// <summary>
    /// Returns the same angle within 180 degrees of center: hue 350 near 10 gives -10.
    /// </summary>
    public static double Near(double hue, double center) =>
        center + Normalize(hue - center + 180) - 180;

    public static FaceRange Near(FaceRange hue, double center) => hue is null ? null
        : new FaceRange(Near(hue.Median, center), Near(hue.Low, center), Near(hue.High, center));

    public static FaceRange Normalize(FaceRange hue) => hue is null ? null
        : new FaceRange(Normalize(hue.Median), Normalize(hue.Low), Normalize(hue.High));

    /// <summary>Fully saturated RGB for a hue angle.</summary>
    public static void UnitRgb(double hue, out double red, out double green, out double blue)
    {
        double position = Normalize(hue) / 60;
        // A triangle wave over each pair of sectors: hue 90 gives position 1.5 and rising 0.5, so
        // the colour is (0.5, 1, 0).
        double rising = 1 - Math.Abs(position % 2 - 1);
        (red, green, blue) = position switch
        {
            < 1 => (1.0, rising, 0.0),
            < 2 => (rising, 1.0, 0.0),
            < 3 => (0.0, 1.0, rising),
            < 4 => (0.0, rising, 1.0),
            < 5 => (rising, 0.0, 1.0),
            _ => (1.0, 0.0, rising)
        };
    }

    public static double FromRgb(double red, double green, double blue)
    {
        red = Math.Clamp(red, 0, 1);
        green = Math.Clamp(green, 0, 1);
        blue = Math.Clamp(blue, 0, 1);
        double maximum = Math.Max(red, Math.Max(green, blue));
        double delta = maximum - Math.Min(red, Math.Min(green, blue));
        return delta == 0 ? 0 : FromBoundedRgb(red, green, blue, maximum, delta);
    }

    internal static double FromBoundedRgb(double red, double green, double blue,
            double maximum, double delta)
    {
        double hue = 60 * (maximum == red ? (green - blue) / delta
            : maximum == green ? 2 + (blue - red) / delta : 4 + (red - green) / delta);
        return hue < 0 ? hue + 360 : hue;
    }

    public static double FromSignal(double luma, double cb, double cr,
        VideoColorSpace colorSpace = VideoColorSpace.Rec709)
    {
        (double lumaRed, double lumaBlue, double red, double blue) = VectorscopeReference.Matrix(colorSpace);
        // R and B are rebuilt first, then green is solved from luma = lumaRed*R + (1 - lumaRed -
        // lumaBlue)*G + lumaBlue*B.
        double red2 = luma + red * cr;
        double blue2 = luma + blue * cb;
        return FromRgb(red2, (luma - lumaRed * red2 - lumaBlue * blue2)
            / (1 - lumaRed - lumaBlue), blue2);
    }

    public static bool InRange(double red, double green, double blue,
        double lowSectors, double highSectors)
    {
        red = Math.Clamp(red, 0, 1);
        green = Math.Clamp(green, 0, 1);
        blue = Math.Clamp(blue, 0, 1);
        double maximum = Math.Max(red, Math.Max(green, blue));
        double delta = maximum - Math.Min(red, Math.Min(green, blue));
        if (delta == 0)
        {
            // Grey counts as hue 0, so it is in range only when the range contains sector 0; low
            // above high means a range that wraps through 0.
            return lowSectors > highSectors
                ? lowSectors <= 0 || highSectors >= 0
                : lowSectors <= 0 && highSectors >= 0;
        }
        // raw is hue/60 scaled by delta, so sector bounds are compared as s * delta without
        // dividing.
        double raw = maximum == red ? green - blue
            : maximum == green ? 2 * delta + blue - red : 4 * delta + red - green;
        if (raw < 0) raw += 6 * delta;
        return lowSectors > highSectors
            ? raw >= lowSectors * delta || raw <= highSectors * delta
            : raw >= lowSectors * delta && raw <= highSectors * delta;
    }
}

/*
 * Maps RGB colours to points on the vectorscope plane by HSV hue and saturation, and maps plane
 * points back to display colours.
 */
using System;

namespace BroadcastMonitor.Scopes;

internal static class VectorscopeHsv
{
    /// <summary>
    /// Inputs are clamped to 0..1, with NaN treated as 0, and black or grey lands at the origin.
    /// The angle 90 - hue places hue 0 straight up, at (0, 0.5) when fully saturated, since the
    /// radius is half the saturation.
    /// </summary>
    internal static (double X, double Y) Project(double red, double green, double blue)
    {
        red = Bound(red);
        green = Bound(green);
        blue = Bound(blue);
        double maximum = Math.Max(red, Math.Max(green, blue));
        double chroma = maximum - Math.Min(red, Math.Min(green, blue));
        if (maximum == 0 || chroma == 0)
        {
            return (0, 0);
        }
        double degrees = HsvHue.FromBoundedRgb(red, green, blue, maximum, chroma);
        double angle = (90 - degrees) * Math.PI / 180;
        double radius = 0.5 * chroma / maximum;
        return (Math.Cos(angle) * radius, Math.Sin(angle) * radius);
    }

    private static double Bound(double value) =>
        double.IsNaN(value) ? 0 : Math.Clamp(value, 0, 1);

    /// <summary>
    /// The radius is capped at 1, so any point beyond the unit circle gets the pure hue colour.
    /// </summary>
    internal static (byte Blue, byte Green, byte Red) Color(double x, double y)
    {
        double hue = HsvHue.Normalize(90 - Math.Atan2(y, x) * 180 / Math.PI);
        double radius = Math.Min(1, Math.Sqrt(x * x + y * y));
        HsvHue.UnitRgb(hue, out double red, out double green, out double blue);
        // This blends from white at the centre toward the hue colour. The tuple is returned blue
        // first, in the order the display expects.
        return ((byte)Math.Round((1 - radius + blue * radius) * 255),
            (byte)Math.Round((1 - radius + green * radius) * 255),
            (byte)Math.Round((1 - radius + red * radius) * 255));
    }
}

/*
 * Converts between chroma pairs (u, v) and normalised monitor coordinates for the circular,
 * semicircular, sector and rectangular layouts. Project scales the magnitude by Magnification,
 * optionally compresses it, takes a compass angle or an HSV hue built from Kr and Kb, adds
 * Rotation and applies HueFocus. Unproject undoes these steps in reverse order, and Contains tests
 * a point against the layout's outline.
 */
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Maps chroma axes to monitor geometry and back.
/// </summary>
internal readonly record struct VectorscopeLayoutTransform(
    VectorscopeLayout Layout,
    double Rotation,
    bool Expanded,
    double Magnification,
    bool ChromaHue = false,
    double Kr = 0.2126,
    double Kb = 0.0722,
    double RadialExpansion = 9.0,
    double HueFocus = 0)
{
    /// <summary>
    /// The sector pivots at the lower-left corner and reaches 0.93 on both axes; Rectangular reuses
    /// this span, so x from 0.07 to 0.93 covers hue 0 to 360.
    /// </summary>
    internal const double SectorOriginX = 0.07;
    internal const double SectorOriginY = 0.93;
    internal const double SectorRadius = 0.86;

    internal static double AspectRatio(VectorscopeLayout layout) => layout switch
    {
        VectorscopeLayout.Circular => 1,
        VectorscopeLayout.Sector => 1,
        _ => 2
    };

    /// <summary>
    /// Logarithmic compression that keeps 0 at 0 and 1 at 1; with the default factor 9, log10(1 +
    /// 9r) turns 0.1 into about 0.28. Negative radii clamp to 0.
    /// </summary>
    internal double Expand(double radius)
    {
        if (!Expanded) return radius;
        return RadialExpansion == 9.0
            ? Math.Log10(1 + 9 * Math.Max(0, radius))
            : Math.Log(1 + RadialExpansion * Math.Max(0, radius)) *
                (RadialExpansion == 2.5 ? 0.798235600147928
                    : 1 / Math.Log(1 + RadialExpansion));
    }

    /// <summary>
    /// Inverse of Expand for the same RadialExpansion; it does not clamp, so Unproject clamps the
    /// radius before calling it.
    /// </summary>
    internal double Contract(double radius)
    {
        if (!Expanded) return radius;
        return RadialExpansion == 9.0
            ? (Math.Pow(10, radius) - 1) / 9
            : (Math.Pow(1 + RadialExpansion, radius) - 1) / RadialExpansion;
    }

    /// <summary>
    /// Warps hue by h − f·sin h in degrees, so 0, 180 and 360 stay fixed. For 0 &lt; f &lt; 1, hues
    /// near 180 spread out while hues near 0 squeeze together; f = 0.5 maps 90 to about 61.35.
    /// </summary>
    internal double FocusHue(double hue) =>
        hue - HueFocus * 180 / Math.PI * Math.Sin(hue * Math.PI / 180);

    /// <summary>
    /// Inverts FocusHue with eight Newton steps that start from the target hue and clamp to 0..360;
    /// fixed points, inputs at or beyond 0 and 360, and zero focus are returned unchanged.
    /// </summary>
    double UnfocusHue(double hue)
    {
        if (HueFocus == 0 || hue <= 0 || hue >= 360 || hue == 180) return hue;
        var result = hue;
        for (var step = 0; step < 8; step++)
        {
            var radians = result * Math.PI / 180;
            result = Math.Clamp(result - (result -
                HueFocus * 180 / Math.PI * Math.Sin(radians) - hue) /
                (1 - HueFocus * Math.Cos(radians)),
                0, 360);
        }

        return result;
    }

    /// <summary>
    /// Rebuilds R−Y, B−Y and G−Y from u and v using the zero-luma constraint, then reads the HSV
    /// hue; a neutral vector with zero range returns 0.
    /// </summary>
    double HueAngle(double u, double v)
    {
        var red = 2 * (1 - Kr) * v;
        var blue = 2 * (1 - Kb) * u;
        var green = -(Kr * red + Kb * blue) / (1 - Kr - Kb);
        var maximum = Math.Max(red, Math.Max(green, blue));
        var range = maximum - Math.Min(red, Math.Min(green, blue));
        return range == 0 ? 0 : HsvHue.FromBoundedRgb(red, green, blue, maximum, range);
    }

    internal (double X, double Y) Project(double u, double v)
    {
        var radius = Expand(2 * Math.Sqrt(u * u + v * v) * Magnification);
        var angle = ChromaHue
            ? HueAngle(u, v)
            : 90 - Math.Atan2(v, u) * 180 / Math.PI;
        angle = FocusHue(HsvHue.Normalize(angle + Rotation));
        var theta = angle * Math.PI / 180;
        // Sector divides the angle by 4 to fit a quarter circle, and Semicircular divides it by 2.
        // Rectangular puts a zero radius, whose hue is undefined, in the centre column.
        return Layout switch
        {
            VectorscopeLayout.Rectangular => (radius == 0 ? 0.5 : SectorOriginX + SectorRadius * angle / 360,
                0.9 - .8 * radius),
            VectorscopeLayout.Semicircular => (0.5 - 0.43 * radius * Math.Cos(theta / 2),
                0.9 - .8 * radius * Math.Sin(theta / 2)),
            VectorscopeLayout.Sector => (SectorOriginX + SectorRadius *
                radius * Math.Sin(theta / 4),
                SectorOriginY - SectorRadius * radius * Math.Cos(theta / 4)),
            _ => (0.5 + 0.43 * radius * Math.Sin(theta),
                0.5 - 0.43 * radius * Math.Cos(theta))
        };
    }

    internal (double X, double Y) Unproject(double x, double y)
    {
        double angle;
        double radius;
        if (Layout == VectorscopeLayout.Rectangular)
        {
            angle = (x - SectorOriginX) / SectorRadius * 360;
            radius = (0.9 - y) / .8;
        }
        else if (Layout == VectorscopeLayout.Sector)
        {
            var sectorX = (x - SectorOriginX) / SectorRadius;
            var sectorY = (SectorOriginY - y) / SectorRadius;
            angle = Math.Atan2(sectorX, sectorY) * 720 / Math.PI;
            radius = Math.Sqrt(sectorX * sectorX + sectorY * sectorY);
        }
        else if (Layout == VectorscopeLayout.Semicircular)
        {
            var sectorX = (x - 0.5) / 0.43;
            var sectorY = (0.9 - y) / .8;
            angle = Math.Atan2(sectorY, -sectorX) * 360 / Math.PI;
            radius = Math.Sqrt(sectorX * sectorX + sectorY * sectorY);
        }
        else
        {
            var sectorX = (x - .5) / .43;
            var sectorY = (.5 - y) / .43;
            angle = HsvHue.Normalize(Math.Atan2(sectorX, sectorY) * 180 / Math.PI);
            radius = Math.Sqrt(sectorX * sectorX + sectorY * sectorY);
        }

        // HueFocus is undone before Rotation, reversing Project's order. Only Circular normalises
        // the angle, so Rectangular angles outside 0..360 pass through UnfocusHue unchanged.
        angle = UnfocusHue(angle);
        if (ChromaHue)
        {
            return VectorAtHue(angle - Rotation,
                Contract(Math.Max(0, radius)) / Magnification);
        }

        var azimuth = (90 - angle + Rotation) * Math.PI / 180;
        // Dividing by 2·Magnification inverts Project's scaling, so radius 1 returns a magnitude
        // of 0.5.
        var distance = Contract(Math.Max(0, radius)) / (2 * Magnification);
        return (Math.Cos(azimuth) * distance, Math.Sin(azimuth) * distance);
    }

    /// <summary>
    /// The radius is in Project's units, so the returned vector has length radius / 2. In hue mode,
    /// the unit RGB colour at that hue is converted to Cb and Cr and rescaled to that length.
    /// </summary>
    internal (double U, double V) VectorAtHue(double hue, double radius)
    {
        if (!ChromaHue)
        {
            var azimuth = (90 - hue) * Math.PI / 180;
            return (0.5 * radius * Math.Cos(azimuth),
                0.5 * radius * Math.Sin(azimuth));
        }

        HsvHue.UnitRgb(hue, out var red, out var green, out var blue);
        var luma = Kr * red + (1 - Kr - Kb) * green + Kb * blue;
        var cb = (blue - luma) / (2 * (1 - Kb));
        var cr = (red - luma) / (2 * (1 - Kr));
        var scale = radius / (2 * Math.Sqrt(cb * cb + cr * cr));
        return (cb * scale, cr * scale);
    }

    /// <summary>
    /// Rectangular's right edge of 0.93 equals SectorOriginX + SectorRadius; Semicircular is the
    /// upper half of an ellipse whose base lies at y = 0.9.
    /// </summary>
    internal bool Contains(double x, double y) => Layout switch
    {
        VectorscopeLayout.Rectangular => x >= SectorOriginX &&
            x <= SectorOriginY && y >= .1 && y <= .9,
        VectorscopeLayout.Sector => x >= SectorOriginX && y <= SectorOriginY &&
            Math.Pow((x - SectorOriginX) / SectorRadius, 2) +
            Math.Pow((SectorOriginY - y) / SectorRadius, 2) <= 1,
        VectorscopeLayout.Semicircular => y <= .9 &&
            Math.Pow((x - .5) / .43, 2) + Math.Pow((.9 - y) / .8, 2) <= 1,
        _ => Math.Pow((x - .5) / .43, 2) + Math.Pow((.5 - y) / .43, 2) <= 1
    };
}

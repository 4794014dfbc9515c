using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>Opponent chroma axis values and trace colour.</summary>
internal static class VectorscopeOpponent
{
    /// <summary>Projects normalised RGB onto the opponent chroma axes.</summary>
    internal static (double X, double Y) Project(double red, double green, double blue) =>
        ((green - blue) * Math.Sqrt(3) / 4, (2 * red - green - blue) / 4);

    /// <summary>Projects full-range chroma onto the opponent chroma axes.</summary>
    internal static (double X, double Y) FromChroma(
        double cb,
        double cr,
        VideoColorSpace space)
    {
        // The table's coefficients undo Cb and Cr into B - Y and R - Y for this colour space.
        var (kr, kb, redFactor, blueFactor) = VectorscopeReference.Matrix(space);
        var u = redFactor * cr;
        var v = blueFactor * cb;
        // G - Y is derived from the luma equation, giving a full colour-difference triple for the
        // opponent projection.
        return Project(u, -(kr * u + kb * v) / (1 - kr - kb), v);
    }

    /// <summary>Converts a nominal chroma angle in degrees to its opponent chroma angle.</summary>
    internal static double FromChromaAngle(
        double degrees,
        VideoColorSpace space)
    {
        var radians = degrees * Math.PI / 180;
        var (x, y) = FromChroma(Math.Cos(radians), Math.Sin(radians), space);
        // Sends a unit Cb/Cr vector at this angle through FromChroma and reads the angle of the
        // result.
        return Math.Atan2(y, x) * 180 / Math.PI;
    }

    internal static (byte Blue, byte Green, byte Red) Color(double x, double y)
    {
        // Shifts by 0.5 so that zero chroma gives mid grey, 128, and clamps so saturated points
        // cannot wrap the byte.
        static byte Channel(double value) =>
            (byte)Math.Round(Math.Clamp(0.5 + value, 0, 1) * 255);
        return (Channel(-y / 3 - x / Math.Sqrt(3)),
            Channel(-y / 3 + x / Math.Sqrt(3)),
            Channel(2 * y / 3));
    }
}

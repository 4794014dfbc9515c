/*
 * Maps RGB samples into centred volume coordinates for the colour-space selector, gives each axis
 * its name, scale and offset, and builds the RGB gamut's triangle-and-edge mesh in the same
 * coordinates. Modes 0 and 1 are linear in the encoded RGB, and modes 2 and 5 are hue discs. Modes
 * 3 and 4 first linearise each channel with the transfer table and multiply by the source gamut's
 * RGB-to-XYZ matrix. Build calls the same mapping functions as the samples, so the mesh and the
 * plotted points agree.
 */
using System.Linq;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Converts RGB into the coordinates used by the broadcast colour-space selector. Luma and
/// colour-difference spaces keep their native Y/C axes, polar spaces use swept-disc coordinates,
/// and CIE spaces go through the source gamut's RGB to XYZ matrix.
/// </summary>
internal static class ThreeDimensionalGamut
{
    internal static VolumePoint FromSample(double r, double g, double b, int mode,
        VideoColorSpace color, double[] light)
    {
        if (IsCie(mode))
            return FromLinearRgb(VideoInspectionAnalysis.Linear(r, light),
                VideoInspectionAnalysis.Linear(g, light),
                VideoInspectionAnalysis.Linear(b, light), mode, color);
        var (kr, kb) = Coefficients(color);
        return FromRgb(r, g, b, mode, kr, kb);
    }

    internal static bool IsCie(int mode) => mode is 3 or 4;
    internal static bool IsPolar(int mode) => mode is 2 or 5;

    /// <summary>
    /// Luma weights kr and kb; any colour space other than Rec601 and Rec2020 gets the Rec. 709
    /// weights.
    /// </summary>
    internal static (double Kr, double Kb) Coefficients(VideoColorSpace color) => color switch
    {
        VideoColorSpace.Rec601 => (0.299, 0.114),
        VideoColorSpace.Rec2020 => (0.2627, 0.0593),
        _ => (0.2126, 0.0722),
    };

    internal static VolumePoint FromRgb(double r, double g, double b, int mode, double kr, double kb)
    {
        double y = kr * r + (1 - kr - kb) * g + kb * b;
        if (mode == 0) return new VolumePoint(r - 0.5, g - 0.5, b - 0.5);
        // Colour differences are divided by their largest magnitude so they span -0.5..0.5; Rec.
        // 709 pure red gives y 0.2126 and X = 0.7874 / 1.5748 = 0.5.
        if (mode == 1)
            return new VolumePoint((r - y) / (2 * (1 - kr)), y - 0.5, (b - y) / (2 * (1 - kb)));

        double max = Math.Max(r, Math.Max(g, b));
        double min = Math.Min(r, Math.Min(g, b));
        double chroma = max - min;
        // Hexcone hue in sextants with red at 0. Ties go to red, then green. Red-dominant colours
        // with more blue than green get a negative hue, which cosine and sine treat as the same
        // angle.
        double hue = chroma == 0 ? 0
            : max == r ? (g - b) / chroma
            : max == g ? ((b - r) / chroma) + 2
            : ((r - g) / chroma) + 4;
        // Halving keeps the disc radius within 0.5, and black gets no saturation. Pure red thus
        // lands at X 0.5, Z 0, at height max in mode 5 and luma in mode 2.
        double saturation = max <= 0 ? 0 : chroma / max * 0.5;
        double lightness = mode == 5 ? max : y;
        return new VolumePoint(
            saturation * Math.Cos(hue * Math.PI / 3.0),
            lightness - 0.5,
            saturation * Math.Sin(hue * Math.PI / 3.0));
    }

    internal static VolumePoint FromLinearRgb(double r, double g, double b, int mode,
        VideoColorSpace color)
    {
        var m = ChromaticityReference.Matrix(ChromaticityReference
            .Resolve(ChromaticityGamut.Source, color));
        double x = m[0] * r + m[1] * g + m[2] * b;
        double y = m[3] * r + m[4] * g + m[5] * b;
        double z = m[6] * r + m[7] * g + m[8] * b;
        // XYZ offset by 0.5, with Z compressed by 1.2, a factor that Color and AxisScale undo.
        if (mode == 3) return new VolumePoint(x - 0.5, y - 0.5, (z / 1.2) - 0.5);
        // Reference white is the matrix applied to RGB (1,1,1), i.e. its row sums; L* is divided
        // by 100 and centred, while a* and b* are divided by 320.
        double referenceX = m[0] + m[1] + m[2];
        double referenceY = m[3] + m[4] + m[5];
        double referenceZ = m[6] + m[7] + m[8];
        double fx = LabCurve(x / referenceX), fy = LabCurve(y / referenceY), fz = LabCurve(z / referenceZ);
        return new VolumePoint(500 * (fx - fy) / 320, ((116 * fy) - 16) / 100 - 0.5,
            200 * (fy - fz) / 320);
    }

    /// <summary>
    /// Cube root above the threshold, linear segment below it, the two meeting at the threshold.
    /// </summary>
    private static double LabCurve(double value) =>
        value > 0.008856451679035631
            ? Math.Cbrt(value)
            : ((903.2962962962963 * value) + 16.0) / 116.0;

    /// <summary>
    /// (coordinate + AxisOffset) * AxisScale gives native units, mirroring the factors above; a
    /// mode 4 vertical of 0.2 gives (0.2 + 0.5) * 100 = L* 70.
    /// </summary>
    internal static double AxisScale(int mode, int axis) => mode switch
    {
        4 => axis == 1 ? 100.0 : 320.0,
        3 when axis == 2 => 1.2,
        _ => 1
    };

    internal static double AxisOffset(int mode, int axis) => (mode == 0 || mode == 3 || axis == 1)
        ? 0.5
        : 0;

    internal static string[] AxisNames(int mode) => mode switch
    {
        0 => ["R", "G", "B"],
        1 => ["Cr", "Y", "Cb"],
        3 => ["X", "Y", "Z"],
        4 => ["a*", "L*", "b*"],
        5 => ["Saturation X", "V", "Saturation Z"],
        _ => ["Saturation X", "Y", "Saturation Z"],
    };

    /// <summary>
    /// Builds the surface triangles and outline edges of the RGB gamut in the coordinates of
    /// the selected colour space.
    /// </summary>
    internal static VolumeMesh Build(int mode, VideoColorSpace color)
    {
        var (kr, kb) = Coefficients(color);
        var faces = new List<VolumeTriangle>();
        void quad(VolumePoint a, VolumePoint b, VolumePoint c, VolumePoint d)
        {
            faces.Add(new(a, b, c));
            faces.Add(new(a, c, d));
        }
        var edges = new List<VolumeEdge>();
        // Six faces, each a 24 by 24 grid of quads (1152 triangles), plus 48 outline segments
        // along its v = 0 and v = 1 borders.
        if (mode == 4)
        {
            const int divisions = 24;
            // Every face of the linear RGB cube is subdivided, because L*a*b* bends its edges,
            // and mapped with the same CIE XYZ → L*a*b* function as the samples.
            for (int axis = 0; axis < 3; axis++)
            for (int side = 0; side < 2; side++)
            {
                // Places the fixed side value on the face's own RGB component and u and v on the
                // other two.
                static VolumePoint At(int axis, int side, double u, double v, int mode,
                    VideoColorSpace color) => axis switch
                    {
                        0 => FromLinearRgb(side, u, v, mode, color),
                        1 => FromLinearRgb(v, side, u, mode, color),
                        _ => FromLinearRgb(u, v, side, mode, color),
                    };
                for (int ui = 0; ui < divisions; ui++)
                {
                    double u0 = ui / (double)divisions;
                    double u1 = (ui + 1) / (double)divisions;
                    for (int vi = 0; vi < divisions; vi++)
                    {
                        double v0 = vi / (double)divisions;
                        double v1 = (vi + 1) / (double)divisions;
                        quad(At(axis, side, u0, v0, mode, color), At(axis, side, u1, v0, mode, color),
                            At(axis, side, u1, v1, mode, color), At(axis, side, u0, v1, mode, color));
                    }
                    edges.Add(new(At(axis, side, u0, 0, mode, color), At(axis, side, u1, 0, mode, color)));
                    edges.Add(new(At(axis, side, u0, 1, mode, color), At(axis, side, u1, 1, mode, color)));
                }
            }
        }
        else if (!IsPolar(mode))
        {
            // Corner index bits 0, 1 and 2 select red, green and blue; these modes map the cube
            // linearly, so the faces stay flat and the corners are enough.
            var corners = Enumerable.Range(0, 8)
                .Select(i => mode == 3
                    ? FromLinearRgb(i & 1, (i >> 1) & 1, (i >> 2) & 1, mode, color)
                    : FromRgb(i & 1, (i >> 1) & 1, (i >> 2) & 1, mode, kr, kb)).ToArray();
            // Two opposite faces per RGB component, plus the cube edges along that component.
            for (int axis = 0; axis < 3; axis++)
            {
                int u = (axis + 1) % 3;
                int v = (axis + 2) % 3;
                for (int side = 0; side < 2; side++)
                {
                    // Example for axis 0, side 1: i00 = 1, i10 = 3, i11 = 7 and i01 = 5, all four
                    // with red set.
                    int i00 = side << axis;
                    int i10 = i00 | (1 << u);
                    int i11 = i10 | (1 << v);
                    int i01 = i00 | (1 << v);
                    quad(corners[i00], corners[i10], corners[i11], corners[i01]);
                }
                // Each axis adds the four cube edges parallel to it, twelve in all.
                for (int i = 0; i < 8; i++)
                    if ((i & (1 << axis)) == 0)
                        edges.Add(new(corners[i], corners[i | (1 << axis)]));
            }
        }
        else
        {
            const int angleStep = 72;
            const int radiusStep = 8;
            VolumePoint Boundary(double angle, double saturation)
            {
                // Mode 5 has a flat top at full value; mode 2's top follows YhsBoundary, sinking
                // to each hue's luma at the rim.
                if (mode == 5)
                    return new(saturation * 0.5 * Math.Cos(angle), 0.5,
                        saturation * 0.5 * Math.Sin(angle));
                return YhsBoundary(angle, saturation, kr, kb);
            }
            // Hue/saturation rings from the centre out to the full-saturation rim.
            for (int a = 0; a < angleStep; a++)
            {
                double angle0 = a * Math.PI * 2 / angleStep;
                double angle1 = (a + 1) * Math.PI * 2 / angleStep;
                for (int r = 0; r < radiusStep; r++)
                {
                    double s0 = r / (double)radiusStep;
                    double s1 = (r + 1) / (double)radiusStep;
                    quad(Boundary(angle0, s0), Boundary(angle0, s1), Boundary(angle1, s1),
                        Boundary(angle1, s0));
                }
                var black0 = Boundary(angle0, 1);
                var black1 = Boundary(angle1, 1);
                var center0 = black0; center0.Y = -0.5;
                var center1 = black1; center1.Y = -0.5;
                // Side wall from the rim down to the black level, closed by a bottom cap.
                quad(black0, center0, center1, black1);
                faces.Add(new(new(0, -0.5, 0), center1, center0));
                edges.Add(new(black0, black1));
                edges.Add(new(center0, center1));
                // Every 12th step, every 60 degrees, adds a vertical edge, six in all.
                if (a % 12 == 0) edges.Add(new(black0, center0));
            }
        }
        return new(faces.ToArray(), edges.ToArray());
    }

    /// <summary>
    /// Point of the YHS volume at the given hue angle and saturation: the hue's fully saturated
    /// colour is mixed with white by the saturation, and its luma gives the height.
    /// </summary>
    internal static VolumePoint YhsBoundary(double angle, double saturation, double kr, double kb)
    {
        // At angle 0, hue 0 gives red 1, green 0 and blue 0; at saturation 1 the height is kr -
        // 0.5, and at saturation 0 it is 0.5, white.
        double hue = angle * 3.0 / Math.PI;
        double red = YhsChannel(hue);
        double green = YhsChannel(hue + 4);
        double blue = YhsChannel(hue + 2);
        double lightness = 1.0 - saturation + saturation * (kr * red + (1 - kr - kb) * green + kb * blue);
        return new VolumePoint(0.5 * saturation * Math.Cos(angle), lightness - 0.5,
            0.5 * saturation * Math.Sin(angle));
    }

    /// <summary>
    /// Equals 1 within one sextant either side of hue 0 and falls to 0 over the next; the shifts 4
    /// and 2 centre green and blue at 120 and 240 degrees.
    /// </summary>
    private static double YhsChannel(double hue) =>
        Math.Clamp(Math.Abs(hue % 6 - 3) - 1, 0, 1);
}

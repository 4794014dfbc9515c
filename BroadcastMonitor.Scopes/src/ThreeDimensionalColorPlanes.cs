/*
 * Paints a faint backdrop of the colour volume. For each output pixel, a perspective ray is cast
 * from a rotated eye point into the centred unit cube. The point where the ray leaves the cube is
 * mapped back to RGB by Color for the chosen mode, and that colour, scaled down to at most 48, is
 * stored in a cached BGRA buffer. The buffer is rebuilt only when one of the seven render
 * parameters changes. Every call then merges it into the caller's pixels by a per-channel maximum
 * that leaves the alpha byte alone.
 */
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Casts a ray through the unit volume for every pixel and paints it, dimmed, with the colour
/// that the ray's exit point on the volume boundary stands for in the selected colour space.
/// </summary>
internal sealed class ThreeDimensionalColorPlanes
{
    /// <summary>
    /// Cached backdrop with the same length and BGRA layout as the caller's pixels; only bytes 0 to
    /// 2 of each pixel are ever written, so alpha stays zero.
    /// </summary>
    private byte[] background = [];
    /// <summary>
    /// Parameters of the last render; null until the first call, so the first Composite always
    /// renders.
    /// </summary>
    private (int Size, int Mode, VideoColorSpace Color, VideoTransferFunction Transfer,
        double Yaw, double Pitch, double Zoom)? key;

    internal void Composite(byte[] pixels, int size, int mode, VideoColorSpace color,
        VideoTransferFunction transfer, double yaw, double pitch, double zoom)
    {
        var renderKey = (size, mode, color, transfer, yaw, pitch, zoom);
        if (key != renderKey)
        {
            if (background.Length != pixels.Length) background = new byte[pixels.Length];
            // Cleared on each rebuild because pixels whose ray misses the cube are skipped and
            // must not keep colour from the previous view.
            Array.Clear(background);
            double cy = Math.Cos(yaw), sy = Math.Sin(yaw);
            double cp = Math.Cos(pitch), sp = Math.Sin(pitch);
            // Rotates a view-space vector (horizontal x, vertical z, depth) by pitch and then yaw
            // into volume coordinates. Because it is linear, eye + ray equals Inverse(x, z, 0), so
            // each pixel's ray passes through its point on a plane through the cube centre, seen
            // from 5 units away.
            VolumePoint Inverse(double x, double z, double depth) => new(
                x * cy - (depth * cp - z * sp) * sy,
                z * cp + depth * sp,
                x * sy + (depth * cp - z * sp) * cy);

            var eye = Inverse(0, 0, 5);
            var matrix = ChromaticityReference.Matrix(ChromaticityReference
                .Resolve(ChromaticityGamut.Source, color));
            double[]? light = ThreeDimensionalGamut.IsCie(mode)
                ? VideoInspectionAnalysis.LightTable(transfer)
                : null;

            // Clamps to 0..1. In CIE modes it then turns a linear value into a table position;
            // Array.BinarySearch needs the table sorted ascending. An exact hit gives its index;
            // otherwise the complement gives the first larger entry, capped at the last index. The
            // result is scaled to at most 48, so without a table 0.5 becomes 24.
            byte Level(double value)
            {
                value = Math.Clamp(value, 0, 1);
                if (light != null)
                {
                    int index = Array.BinarySearch(light, value);
                    value = (index >= 0 ? index : Math.Min(~index, light.Length - 1))
                        / (double)(light.Length - 1);
                }
                return (byte)Math.Round(value * 48);
            }

            // Pixels per volume unit on the centre plane: size 512 at zoom 1 gives 245.76, so the
            // cube's half-width of 0.5 spans about 123 pixels each side of the centre.
            double scale = size * 0.48 * zoom;
            for (int row = 0; row < size; row++)
            for (int column = 0; column < size; column++)
            {
                var ray = Inverse((column + 0.5 - size * 0.5) / scale,
                    (size * 0.5 - row - 0.5) / scale, -5);
                if (!Intersect(eye, ray, out var slice)) continue;
                var (red, green, blue) = Color(slice, mode, color, matrix);
                int offset = (row * size + column) * 4;
                // Written blue, green, red to match the BGRA pixel buffer.
                background[offset] = Level(blue);
                background[offset + 1] = Level(green);
                background[offset + 2] = Level(red);
            }
            key = renderKey;
        }

        // The maximum lets brighter scope traces show through the dim backdrop.
        for (int pixel = 0; pixel < pixels.Length; pixel += 4)
            for (int channel = 0; channel < 3; channel++)
                pixels[pixel + channel] = Math.Max(pixels[pixel + channel], background[pixel + channel]);
    }

    /// <summary>Finds where a ray leaves the centred unit cube.</summary>
    internal static bool Intersect(VolumePoint eye, VolumePoint ray, out VolumePoint slice)
    {
        static double Axis(VolumePoint p, int axis) => axis switch
        {
            0 => p.X,
            1 => p.Y,
            _ => p.Z,
        };

        // Slab method: near is the latest entry and far the earliest exit over the three axes;
        // starting near at 0 ignores any hit behind the eye.
        double near = 0;
        double far = double.PositiveInfinity;
        int exitAxis = -1;
        for (int axis = 0; axis < 3; axis++)
        {
            double origin = Axis(eye, axis);
            double direction = Axis(ray, axis);
            if (Math.Abs(direction) < 1e-12)
            {
                if (Math.Abs(origin) > 0.5)
                {
                    slice = default;
                    return false;
                }
                continue;
            }
            // With yaw and pitch 0, the eye is (0,0,5) and the centre ray is (0,0,-5). On Z, enter
            // is 1.1 and leave is 0.9; after the swap, far is 1.1, so the exit point has Z = 5 -
            // 5.5 = -0.5, on the back face.
            double enter = (-0.5 - origin) / direction;
            double leave = (0.5 - origin) / direction;
            if (enter > leave) (enter, leave) = (leave, enter);
            near = Math.Max(near, enter);
            if (leave < far)
            {
                far = leave;
                exitAxis = axis;
            }
        }
        if (near > far || exitAxis < 0)
        {
            slice = default;
            return false;
        }
        slice = new VolumePoint(
            Math.Clamp(eye.X + far * ray.X, -0.5, 0.5),
            Math.Clamp(eye.Y + far * ray.Y, -0.5, 0.5),
            Math.Clamp(eye.Z + far * ray.Z, -0.5, 0.5));
        return true;
    }

    /// <summary>Maps a volume point back to RGB for the given mode.</summary>
    internal static (double Red, double Green, double Blue) Color(VolumePoint p, int mode,
        VideoColorSpace color, double[] m)
    {
        // Inverse of ThreeDimensionalGamut.LabCurve: the break point is the cube root of that
        // curve's threshold, and the linear branch undoes its linear segment.
        static double Curve(double value) => value > 0.20689655172413793
            ? value * value * value
            : (116.0 * value - 16.0) * 27.0 / 24389.0;

        // Each branch inverts the matching branch of ThreeDimensionalGamut.FromRgb or
        // FromLinearRgb, so a point built from a sample maps back to that sample's colour.
        if (mode == 0) return (p.X + 0.5, p.Y + 0.5, p.Z + 0.5);
        var (kr, kb) = ThreeDimensionalGamut.Coefficients(color);
        if (mode == 1)
        {
            double luma = p.Y + 0.5;
            double red = luma + 2 * (1 - kr) * p.X;
            double blue = luma + 2 * (1 - kb) * p.Z;
            return (red, (luma - kr * red - kb * blue) / (1 - kr - kb), blue);
        }
        if (ThreeDimensionalGamut.IsPolar(mode))
        {
            double angle = Math.Atan2(p.Z, p.X);
            if (angle < 0) angle += Math.Tau;
            double saturation = Math.Min(1, 2 * Math.Sqrt(p.X * p.X + p.Z * p.Z));
            double hue = angle * 3 / Math.PI;
            double Channel(double shift) => 1 - saturation
                + saturation * Math.Clamp(Math.Abs((hue + shift) % 6 - 3) - 1, 0, 1);
            double red = Channel(0);
            double green = Channel(4);
            double blue = Channel(2);
            // Mode 5 uses the height directly as value. The other polar mode rescales the hued
            // colour so its luma equals the height, which can push channels above 1; Level clamps
            // them.
            double level = mode == 5
                ? p.Y + 0.5
                : (p.Y + 0.5) / (kr * red + (1 - kr - kb) * green + kb * blue);
            return (red * level, green * level, blue * level);
        }

        double x = p.X + 0.5;
        double y = p.Y + 0.5;
        double z = (p.Z + 0.5) * 1.2;
        if (mode == 4)
        {
            double fy = ((p.Y + 0.5) * 100 + 16) / 116;
            x = Curve(fy + p.X * 320 / 500) * (m[0] + m[1] + m[2]);
            y = Curve(fy) * (m[3] + m[4] + m[5]);
            z = Curve(fy - p.Z * 320 / 200) * (m[6] + m[7] + m[8]);
        }
        // Solves matrix × RGB = XYZ by the adjugate over the determinant, giving linear RGB, which
        // Level re-encodes through the transfer table.
        double determinant = m[0] * (m[4] * m[8] - m[5] * m[7])
            - m[1] * (m[3] * m[8] - m[5] * m[6])
            + m[2] * (m[3] * m[7] - m[4] * m[6]);
        return (
            ((m[4] * m[8] - m[5] * m[7]) * x + (m[2] * m[7] - m[1] * m[8]) * y
                + (m[1] * m[5] - m[2] * m[4]) * z) / determinant,
            ((m[5] * m[6] - m[3] * m[8]) * x + (m[0] * m[8] - m[2] * m[6]) * y
                + (m[2] * m[3] - m[0] * m[5]) * z) / determinant,
            ((m[3] * m[7] - m[4] * m[6]) * x + (m[1] * m[6] - m[0] * m[7]) * y
                + (m[0] * m[4] - m[1] * m[3]) * z) / determinant);
    }
}

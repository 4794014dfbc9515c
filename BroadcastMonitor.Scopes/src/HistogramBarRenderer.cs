using System.Windows;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Draws histogram density as shaded 3D bars, one per lane and depth column, projected with
/// yaw, pitch and zoom.
/// </summary>
internal sealed class HistogramBarRenderer
{
    private const int HeightLevels = 128;
    private const int DepthLevels = 192;

    private readonly int size;
    private readonly int lanes;
    private readonly bool tiled;
    private readonly double cy, sy, cp, sp, scale;
    private readonly (byte Blue, byte Green, byte Red)[] colors;

    internal HistogramBarRenderer(int size, double yaw, double pitch, double zoom, IWaveformMode mode, bool tiled)
    {
        this.size = size;
        this.tiled = tiled;
        // Weighted colour collapses all lanes into one white lane.
        lanes = mode.UsesWeightedColor ? 1 : mode.LaneCount;
        cy = Math.Cos(yaw); sy = Math.Sin(yaw); cp = Math.Cos(pitch); sp = Math.Sin(pitch);
        // At zoom 1, a unit-wide cube spans about 52% of the image.
        scale = size * 0.52 * zoom;
        colors = new (byte Blue, byte Green, byte Red)[lanes];
        for (int lane = 0; lane < lanes; lane++)
        {
            colors[lane] = mode.UsesWeightedColor ? ((byte)255, (byte)255, (byte)255) : mode.TraceColors[lane] switch
            {
                ScopeTraceColor.Red or ScopeTraceColor.PureRed => ((byte)0, (byte)0, (byte)255),
                ScopeTraceColor.Green or ScopeTraceColor.PureGreen => ((byte)0, (byte)255, (byte)0),
                ScopeTraceColor.Blue or ScopeTraceColor.PureBlue => ((byte)255, (byte)0, (byte)0),
                _ => ((byte)255, (byte)255, (byte)255),
            };
        }
    }

    /// <returns>The tallest nonzero row per column per lane, or −1 where the column is empty.</returns>
    internal static int[] Heights(byte[] density)
    {
        // Density is laid out as lane, height, depth, and heights is indexed as lane × DepthLevels
        // + depth.
        int lanes = density.Length / (HeightLevels * DepthLevels);
        var heights = new int[density.Length / HeightLevels];
        Array.Fill(heights, -1);
        for (int lane = 0; lane < lanes; lane++)
        {
            for (int height = 0; height < HeightLevels; height++)
            {
                for (int depth = 0; depth < DepthLevels; depth++)
                {
                    if (density[(lane * HeightLevels + height) * DepthLevels + depth] is not 0)
                    {
                        // Height ascends, so the last write left is the tallest nonzero row.
                        heights[lane * DepthLevels + depth] = height;
                    }
                }
            }
        }
        return heights;
    }

    /// <summary>Paints each nonempty cell's bar in depth order.</summary>
    internal void Draw(byte[] pixels, int[] heights, double low, double high, byte alpha)
    {
        int cells = lanes * DepthLevels;
        for (int painted = 0; painted < cells; painted++)
        {
            // The sign of sin(yaw) reverses the painting order, so nearer bars are drawn over
            // farther ones.
            int cell = sy >= 0 ? cells - 1 - painted : painted;
            int lane = cell / DepthLevels;
            int depth = cell % DepthLevels;
            int height = heights[cell];
            if (height < 0)
            {
                continue;
            }

            double x0 = depth / (double)DepthLevels;
            double x1 = (depth + 1d) / DepthLevels;
            if (tiled)
            {
                // Each lane gets its own tile across the width, with a small gap between tiles.
                x0 = (lane + 0.03 + x0 * 0.94) / lanes;
                x1 = (lane + 0.03 + x1 * 0.94) / lanes;
            }
            x0 -= 0.5;
            x1 -= 0.5;
            // Max(1, …) gives a height-0 bar a one-level sliver so it stays visible; z spans −0.5
            // to 0.5.
            double z = Math.Max(1, height) / (double)(HeightLevels - 1) - 0.5;
            // The sign of cos(yaw) decides which depth edge faces the viewer.
            double back = cy >= 0 ? high : low;
            double near = cy >= 0 ? low : high;
            double left = sy >= 0 ? x0 : x1;
            // When pitch is negative, the cap is drawn at floor level instead of the bar top.
            double top = sp >= 0 ? z : -0.5;

            var (cellBlue, cellGreen, cellRed) = colors[lane];
            // Side: the column footprint extruded from the floor to its height.
            Fill(pixels, Project(left, -0.5, near), Project(left, z, near), Project(left, -0.5, back),
                cellBlue, cellGreen, cellRed, alpha, 0.65);
            // A flat top makes tall bars legible from nearly along the depth axis.
            Fill(pixels, Project(x0, top, low), Project(x1, top, low),
                Project(x0, top, high), cellBlue, cellGreen, cellRed, alpha, 0.85);
            Fill(pixels, Project(x0, -0.5, back), Project(x1, -0.5, back), Project(x0, z, back),
                cellBlue, cellGreen, cellRed, alpha);
        }
    }

    private Point Project(double x, double y, double z)
    {
        double view = x * cy + z * sy;
        double depth = -x * sy + z * cy;
        return new Point(size * 0.5 + view * scale, size * 0.51 - (y * cp - depth * sp) * scale);
    }

    /// <summary>Fills the parallelogram spanned from the origin by the two corners, testing pixel centres
    /// in its half-open 0..1 coordinates so a shared edge is painted by exactly one face.</summary>
    private void Fill(
        byte[] pixels, Point origin, Point uCorner, Point vCorner, byte blue, byte green, byte red, byte alpha, double shade = 1)
    {
        var u = uCorner - origin;
        var v = vCorner - origin;
        double determinant = u.X * v.Y - u.Y * v.X;
        // Degeneracy needs magnitude, not sign: a mirrored quad (opposite winding, -determinant)
        // must still paint, and the sign already cancels in the determinant-normalised cross
        // products below.
        if (Math.Abs(determinant) < 0.00001)
        {
            return;
        }

        var opposite = origin + u + v;
        int left = Math.Max(0, (int)Math.Floor(Math.Min(Math.Min(origin.X, uCorner.X), Math.Min(vCorner.X, opposite.X))));
        int right = Math.Min(size - 1, (int)Math.Ceiling(Math.Max(Math.Max(origin.X, uCorner.X), Math.Max(vCorner.X, opposite.X))));
        int top = Math.Max(0, (int)Math.Floor(Math.Min(Math.Min(origin.Y, uCorner.Y), Math.Min(vCorner.Y, opposite.Y))));
        int bottom = Math.Min(size - 1, (int)Math.Ceiling(Math.Max(Math.Max(origin.Y, uCorner.Y), Math.Max(vCorner.Y, opposite.Y))));
        // Faces are shaded 0.65 for sides, 0.85 for tops and 1 for fronts, which separates them
        // visually.
        blue = (byte)Math.Round(blue * shade);
        green = (byte)Math.Round(green * shade);
        red = (byte)Math.Round(red * shade);
        for (int py = top; py <= bottom; py++)
        {
            for (int px = left; px <= right; px++)
            {
                double dx = px + 0.5 - origin.X;
                double dy = py + 0.5 - origin.Y;
                double cu = (dx * v.Y - dy * v.X) / determinant;
                double cv = (u.X * dy - u.Y * dx) / determinant;
                // Half-open tests give each pixel on a shared edge to only one face, which avoids
                // double blending.
                if (cu >= 0 && cu < 1 && cv >= 0 && cv < 1)
                {
                    // Multi-lane traces add, so overlapping lane colours mix; a single lane
                    // blends.
                    if (lanes > 1)
                    {
                        ThreeDimensionalWaveformView.AddTracePixel(pixels, size, px, py, blue, green, red, alpha);
                    }
                    else
                    {
                        Raster.Blend(pixels, size, size, px, py, blue, green, red, alpha);
                    }
                }
            }
        }
    }
}

/*
 * Draws a faint, cached image of the gamut mesh and merges it into the scope pixels. The mesh from
 * ThreeDimensionalGamut.Build is cached per mode and colour space. The rendered background is
 * cached per size, mode, colour space and view, so changing the view only re-projects through the
 * caller's function. Yaw, pitch and zoom serve only as cache keys here, so project must already
 * reflect them.
 */
using System.Numerics;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Caches the projected gamut mesh as a faint, depth-sorted surface with outline edges and
/// merges it into the scope image with a per-channel maximum.
/// </summary>
internal sealed class ThreeDimensionalGamutRenderer
{
    private VolumeMesh mesh;
    private (int Mode, VideoColorSpace Color)? meshKey;
    private byte[] background = [];
    private (int Size, int Mode, VideoColorSpace Color, double Yaw, double Pitch, double Zoom)? key;

    internal void Composite(byte[] pixels, int size, int mode, VideoColorSpace color,
        double yaw, double pitch, double zoom, Func<VolumePoint, ProjectedVolumePoint> project)
    {
        var renderKey = (size, mode, color, yaw, pitch, zoom);
        // checked makes an overflowing size throw instead of yielding a wrong buffer length.
        int byteCount = checked(size * size * 4);
        if (background.Length != byteCount) background = new byte[byteCount];
        if (key != renderKey)
        {
            Array.Clear(background);
            if (meshKey != (mode, color))
            {
                mesh = ThreeDimensionalGamut.Build(mode, color);
                meshKey = (mode, color);
            }
            // Triangles are blended in ascending order of summed vertex depth.
            var triangles = mesh.Faces.Select(face =>
                (project(face.A), project(face.B), project(face.C))).ToList();
            triangles.Sort((first, second) =>
                (first.Item1.Depth + first.Item2.Depth + first.Item3.Depth).CompareTo(
                    second.Item1.Depth + second.Item2.Depth + second.Item3.Depth));
            foreach (var (p0, p1, p2) in triangles) RasterTriangle(p0, p1, p2, size);
            // Surface shading is composited first, then projected edges are drawn over it, so
            // triangle rasterisation can never erase the outline visible inside a gamut.
            foreach (var edge in mesh.Edges)
            {
                var a = project(edge.A);
                var b = project(edge.B);
                Raster.Line(background, size, size,
                    (int)Math.Round(a.X), (int)Math.Round(a.Y),
                    (int)Math.Round(b.X), (int)Math.Round(b.Y), 150, 135, 110, 35, false);
            }
            // Zero alpha makes the maximum merge leave the scope's own alpha unchanged.
            for (int i = 3; i < byteCount; i += 4) background[i] = 0;
            key = renderKey;
        }

        int length = size * size * 4;
        int vector = 0;
        // pixels must hold at least size*size*4 bytes; whole vectors are merged when hardware
        // allows, then the tail byte by byte.
        if (Vector.IsHardwareAccelerated)
            for (; vector <= length - Vector<byte>.Count; vector += Vector<byte>.Count)
                Vector.Max(new Vector<byte>(pixels, vector), new Vector<byte>(background, vector))
                    .CopyTo(pixels, vector);
        for (; vector < length; vector++)
            pixels[vector] = Math.Max(pixels[vector], background[vector]);
    }


    /// <summary>
    /// Twice the signed area of triangle a, b, (x, y); its sign follows the winding.
    /// </summary>
    private static double Cross(double ax, double ay, double bx, double by,
        double x, double y) => (bx - ax) * (y - ay) - (by - ay) * (x - ax);

    private void RasterTriangle(ProjectedVolumePoint a, ProjectedVolumePoint b,
        ProjectedVolumePoint c, int size)
    {
        double area = Cross(a.X, a.Y, b.X, b.Y, c.X, c.Y);
        // A degenerate triangle would make the barycentric division by area blow up.
        if (Math.Abs(area) < 1e-8) return;
        int minX = (int)Math.Clamp(Math.Floor(Math.Min(a.X, Math.Min(b.X, c.X))), 0, size - 1);
        int maxX = (int)Math.Clamp(Math.Ceiling(Math.Max(a.X, Math.Max(b.X, c.X))), 0, size - 1);
        int minY = (int)Math.Clamp(Math.Floor(Math.Min(a.Y, Math.Min(b.Y, c.Y))), 0, size - 1);
        int maxY = (int)Math.Clamp(Math.Ceiling(Math.Max(a.Y, Math.Max(b.Y, c.Y))), 0, size - 1);
        // Triangles with a positive depth sum get alpha 10; the rest get 6.
        byte alpha = (byte)(a.Depth + b.Depth + c.Depth > 0 ? 10 : 6);
        for (int y = minY; y <= maxY; y++) for (int x = minX; x <= maxX; x++)
        {
            // Barycentric weights of the pixel centre; dividing by the signed area makes the
            // inside test hold for either winding.
            double u = Cross(b.X, b.Y, c.X, c.Y, x + .5, y + .5) / area;
            double v = Cross(c.X, c.Y, a.X, a.Y, x + .5, y + .5) / area;
            if (u < 0 || v < 0 || u + v > 1) continue;
            Raster.Blend(background, size, size, x, y, 150, 135, 110, alpha, false);
        }
    }
}

/*
 * Checks a 478-point face landmark set against a detector box and builds convex polygons from
 * fixed landmark index lists. It then sorts image points into one of three regions or none. Create
 * runs plausibility tests (point count and finiteness, eye spacing, nose agreement, outline size
 * and overlap, eye-to-mouth distance) and returns null on any failure or when no region survives.
 * Region accepts a point only inside the outline, outside every excluded polygon and inside a
 * region polygon; regions 1 and 2 also need it within a band along the eye-to-mouth axis. Only
 * landmark X and Y are used.
 */
using System.Windows;
using System.Windows.Media.Media3D;
using static System.Math;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Face Mesh landmark geometry: the face oval, excluded features, and the overall and
/// cheek skin regions. Cheeks that are small against the other cheek or the face are dropped.
/// </summary>
internal sealed class FaceLandmarkGeometry
{
    public Point3D[] Points { get; }
    private readonly Polygon oval;
    private readonly Polygon[] excluded;
    /// <summary>
    /// Parallel arrays indexed by region; a null entry means that region was dropped and never
    /// matches.
    /// </summary>
    private readonly Polygon?[] seeds, envelopes;
    private readonly Point eye;
    /// <summary>
    /// Unit vector perpendicular to the eye line, pointing toward +Y for a level face.
    /// </summary>
    private readonly Vector down;
    /// <summary>
    /// Signed distance of the mouth-corner midpoint from the eye midpoint, measured along down.
    /// </summary>
    private readonly double mouthHeight;

    private FaceLandmarkGeometry(Point3D[] points)
    {
        Points = points;
        // Builds the hull of the indexed landmarks' X and Y, scaled about its vertex mean by
        // scale.
        Polygon Region(int[] indices, double scale = 1) => new(indices.Select(index => new Point(points[index].X, points[index].Y)), scale);
        Polygon Seed(int[] indices) => Region(indices, 0.7);
        Polygon Envelope(int[] indices) => Region(indices, 0.94);
        oval = Region([10, 338, 297, 332, 284, 251, 389, 356, 454, 323, 361, 288, 397, 365, 379, 378,
            400, 377, 152, 148, 176, 149, 150, 136, 172, 58, 132, 93, 234, 127, 162, 21, 54, 103, 67, 109],
            0.96);
        // Feature polygons are enlarged 1.1 to 1.35 times, so skin tests stay clear of their
        // edges.
        excluded = [Region([33, 7, 163, 144, 145, 153, 154, 155, 133, 173, 157, 158, 159, 160, 161, 246], 1.35),
            Region([263, 249, 390, 373, 374, 380, 381, 382, 362, 398, 384, 385, 386, 387, 388, 466], 1.35),
            Region([70, 63, 105, 66, 107, 55, 65, 52, 53, 46], 1.15), Region([300, 293, 334, 296, 336, 285, 295, 282, 283, 276], 1.15),
            Region([61, 146, 91, 181, 84, 17, 314, 405, 321, 375, 291, 409, 270, 269, 267, 0, 37, 39, 40, 185], 1.25),
            Region([168, 6, 197, 195, 5, 4, 1, 19, 94, 2, 98, 327, 278, 48], 1.1)];
        var cheeks = new[]
        {
            new[] { 67, 109, 10, 338, 297, 336, 9, 107 },
            new[] { 116, 123, 50, 205, 101, 119, 47, 126 },
            new[] { 345, 352, 280, 425, 330, 348, 277, 355 }
        };
        seeds = cheeks.Select(Seed).ToArray();
        envelopes = cheeks.Select(Envelope).ToArray();
        // Only regions 1 and 2 are compared with each other; region 0 is never dropped here.
        // Example: seed areas 100 and 40 give a threshold of 45, so the region with area 40 is
        // dropped.
        var largestCheek = Max(seeds[1].Area, seeds[2].Area);
        for (var index = 1; index < seeds.Length; index++)
            if (seeds[index].Area < largestCheek * 0.45) { seeds[index] = null; envelopes[index] = null; }
        var leftEye = new Point(points[33].X, points[33].Y);
        var rightEye = new Point(points[263].X, points[263].Y);
        eye = new((leftEye.X + rightEye.X) / 2, (leftEye.Y + rightEye.Y) / 2);
        var horizontal = rightEye - leftEye;
        // Flipping keeps the eye vector pointing toward +X whichever landmark is further right, so
        // down keeps a consistent sign.
        if (horizontal.X < 0) horizontal = -horizontal;
        horizontal.Normalize(); down = new(-horizontal.Y, horizontal.X);
        var mouth = new Point((points[61].X + points[291].X) / 2, (points[61].Y + points[291].Y) / 2);
        // Vector.Multiply of two vectors is their dot product, here the projection onto down.
        mouthHeight = Vector.Multiply(mouth - eye, down);
    }

    public static FaceLandmarkGeometry Create(Point3D[] points, FaceDetection face, int width, int height)
    {
        // At least 450 of the 478 points must lie inside the width by height frame.
        if (points.Length != 478 || points.Any(point => !double.IsFinite(point.X) || !double.IsFinite(point.Y) || !double.IsFinite(point.Z)) ||
            points.Count(point => point.X >= 0 && point.X < width && point.Y >= 0 && point.Y < height) < 450)
            return null;
        var scale = Max(face.Bounds.Width, face.Bounds.Height);
        Point a = new(points[33].X, points[33].Y), b = new(points[263].X, points[263].Y);
        // Eye landmarks closer than 8 % of the detector box's larger side are rejected.
        if ((b - a).Length < scale * .08) return null;
        var nose = new Point(points[1].X, points[1].Y);
        // Applies only when the detector reports a nose point; the landmark nose may sit at most
        // 25 % of the box size from it.
        if (face.Nose is { } faceNose && (nose - faceNose).Length > scale * .25)
            return null;
        var geometry = new FaceLandmarkGeometry(points);
        var intersection = Rect.Intersect(geometry.oval.Bounds, face.Bounds);
        var faceArea = face.Bounds.Width * face.Bounds.Height;
        var ovalArea = geometry.oval.Bounds.Width * geometry.oval.Bounds.Height;
        var intersectionArea = intersection.IsEmpty ? 0 : intersection.Width * intersection.Height;
        // The outline's bounding box must cover 35 % to 200 % of the detector box area, with
        // intersection over union of at least 0.35. The mouth must sit 10 % to 65 % of the box
        // size below the eyes, so for a 100 by 100 box that is 10 to 65 units.
        if (ovalArea < faceArea * .35 || ovalArea > faceArea * 2 ||
            intersectionArea / (faceArea + ovalArea - intersectionArea) < .35 ||
            geometry.mouthHeight < scale * .10 || geometry.mouthHeight > scale * .65) return null;
        // Unlike the earlier relative test, this absolute check covers region 0 too: seeds smaller
        // than 0.5 % of the detector box area are dropped.
        for (var index = 0; index < geometry.seeds.Length; index++)
            if (geometry.seeds[index]?.Area is { } area && area < faceArea * .005)
            { geometry.seeds[index] = null; geometry.envelopes[index] = null; }
        return geometry.seeds.All(region => region == null) ? null : geometry;
    }

    /// <param name="growth">When true, test against the 94 % envelopes instead of the
    /// 70 % seeds.</param>
    public FaceSkinRegion Region(double x, double y, bool growth = false)
    {
        Point point = new(x, y);
        // The outline is tested first, then every excluded polygon can veto the point before any
        // region is tried.
        if (!oval.Contains(point)) return FaceSkinRegion.None;
        foreach (var region in excluded) if (region.Contains(point)) return FaceSkinRegion.None;
        var regions = growth ? envelopes : seeds;
        // Regions are tried in index order, and the first match that passes its checks wins.
        for (var index = 0; index < regions.Length; index++)
            if (regions[index]?.Contains(point) == true)
            {
                if (index > 0)
                {
                    var depth = Vector.Multiply(point - eye, down);
                    // A point outside 18 % to 78 % of mouthHeight below the eyes skips this region
                    // but may still match a later one; with mouthHeight 50 the band is 9 to 39.
                    if (depth < mouthHeight * .18 || depth > mouthHeight * .78) continue;
                }
                // Region index 0, 1 or 2 maps to flag value 1, 2 or 4.
                return (FaceSkinRegion)(1 << index);
            }
        return FaceSkinRegion.None;
    }

    /// <summary>
    /// Convex hull of the given vertices, built by the monotone-chain method and scaled about the
    /// mean of its vertices, with bounds and area cached.
    /// </summary>
    private sealed class Polygon
    {
        private readonly Point[] points;
        public double Area { get; }
        public Rect Bounds { get; }
        public Polygon(IEnumerable<Point> vertices, double scale)
        {
            // Sorting by X then Y lets the hull be built in two sweeps; duplicates are removed
            // first.
            var ordered = vertices.Distinct().OrderBy(point => point.X).ThenBy(point => point.Y).ToArray();
            var hull = new List<Point>();
            foreach (var point in ordered)
            {
                while (hull.Count >= 2 && Cross(hull[^2], hull[^1], point) <= 0) hull.RemoveAt(hull.Count - 1);
                hull.Add(point);
            }
            var lower = hull.Count;
            for (var index = ordered.Length - 2; index >= 0; index--)
            {
                while (hull.Count > lower && Cross(hull[^2], hull[^1], ordered[index]) <= 0) hull.RemoveAt(hull.Count - 1);
                hull.Add(ordered[index]);
            }
            // The upper sweep ends back at the first point, so that repeat is removed.
            if (hull.Count > 1) hull.RemoveAt(hull.Count - 1);
            // The scaling centre is the mean of the hull vertices, not the area centroid; 0.7
            // shrinks the hull toward it and 1.35 grows it.
            var center = new Point(hull.Average(point => point.X), hull.Average(point => point.Y));
            points = hull.Select(point => center + (point - center) * scale).ToArray();
            Bounds = new(new Point(points.Min(point => point.X), points.Min(point => point.Y)),
                new Point(points.Max(point => point.X), points.Max(point => point.Y)));
            // Shoelace formula over the scaled vertices; the sum is twice the signed area.
            var twice = 0.0;
            for (var index = 0; index < points.Length; index++)
            {
                var point = points[index]; var next = points[(index + 1) % points.Length];
                twice += point.X * next.Y - point.Y * next.X;
            }
            Area = Abs(twice) / 2;
        }
        public bool Contains(Point point)
        {
            // Fewer than three vertices enclose nothing, and the bounding box gives a cheap early
            // reject.
            if (points.Length < 3 || !Bounds.Contains(point)) return false;
            // The hull winds so that interior points lie left of every edge with a non-negative
            // cross product; the small tolerance keeps points on an edge inside.
            for (var index = 0; index < points.Length; index++)
                if (Cross(points[index], points[(index + 1) % points.Length], point) < -1e-6)
                    return false;
            return true;
        }
        private static double Cross(Point a, Point b, Point c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
    }
}

/*
 * Provides the 3D scope modules and two helpers. ThreeDimensionalLabelLayout takes projected
 * corner points and wraps them in a convex hull. It places text boxes just outside that hull, and
 * each box avoids the boxes placed before it; SelectEdge and AxisNormal add hysteresis so axis
 * labels don't jump between frames. WaveformWaterfallHistory keeps a time-ordered queue of density
 * slices over a rolling 15-second window, with a Revision counter that rises on change. The four
 * modules check EditionPolicy before returning a color-volume view or a temporal view of the
 * matching kind.
 */
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal record struct VolumePoint(double X, double Y, double Z);
internal readonly record struct ProjectedVolumePoint(double X, double Y, double Depth);
internal readonly record struct VolumeTriangle(VolumePoint A, VolumePoint B, VolumePoint C);
internal readonly record struct VolumeEdge(VolumePoint A, VolumePoint B);
internal sealed record VolumeMesh(VolumeTriangle[] Faces, VolumeEdge[] Edges);
/// <summary>
/// The layout is stateful: each Place call records its box, so the order of calls decides which
/// labels keep their first-choice position.
/// </summary>
internal sealed class ThreeDimensionalLabelLayout
{
    private readonly System.Collections.Generic.List<System.Windows.Rect> labels = [];
    private readonly System.Windows.Point[] hull;

    internal ThreeDimensionalLabelLayout(
        System.Collections.Generic.IEnumerable<System.Windows.Point> corners)
    {
        // Monotone-chain hull: the lower chain runs left to right, then the upper chain right to
        // left, and any point that doesn't turn left (cross <= 0) is popped, so collinear points
        // drop out. At least one corner is required; with none, RemoveAt(-1) throws.
        var points = corners.Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToArray();
        var outline = new System.Collections.Generic.List<System.Windows.Point>();
        foreach (var point in points)
        {
            AppendHullPoint(point, 0);
        }
        // lowerCount indexes the rightmost point, which ends the lower chain; the upper pass never
        // pops below it.
        var lowerCount = outline.Count - 1;
        for (var index = points.Length - 2; index >= 0; index--)
        {
            AppendHullPoint(points[index], lowerCount);
        }
        // The upper pass re-adds the leftmost point, which duplicates the first entry. A single
        // distinct corner leaves an empty hull.
        outline.RemoveAt(outline.Count - 1);
        hull = outline.ToArray();

        void AppendHullPoint(System.Windows.Point point, int start)
        {
            while (outline.Count >= start + 2
                && System.Windows.Vector.CrossProduct(
                    outline[outline.Count - 1] - outline[outline.Count - 2],
                    point - outline[outline.Count - 1]) <= 0)
            {
                outline.RemoveAt(outline.Count - 1);
            }
            outline.Add(point);
        }
    }

    /// <summary>
    /// The distance is measured to the nearest hull edge, so a point inside the hull gets its
    /// distance to the outline, not zero.
    /// </summary>
    internal double DistanceSquared(System.Windows.Point point)
    {
        var nearest = Boundary(point).Point;
        return (point - nearest).LengthSquared;
    }

    // Bias at most ~0.5 px toward the earlier edge to break the symmetric
    // ties that would otherwise oscillate, while not chasing a real
    // larger-distance improvement.
    internal static int SelectEdge(
        System.ReadOnlySpan<double> distances,
        int current,
        double margin)
    {
        // `sixth` becomes the minimum distance. For example, with distances [3.2, 3.0, 5.0] and
        // margin 0.5, current 0 is kept (3.2 <= 3.5). Current 2 is not (5.0 > 3.5), and the scan
        // then returns 0, the first edge within 0.5 of the minimum, rather than the true minimum
        // at 1. An empty span returns 0.
        var sixth = double.PositiveInfinity;
        foreach (var distance in distances)
        {
            sixth = Math.Min(sixth, distance);
        }
        if ((uint)current < distances.Length
            && distances[current] <= sixth + margin)
            return current;
        for (var index = 0; index < distances.Length; index++)
            if (distances[index] <= sixth + 0.5)
                return index;
        // Degenerate edges can make every test fail through NaN.
        return 0;
    }

    // Preserve the previous normal only for a degenerate edge; orient a
    // noteworthy one by the side of the projected volume.
    internal static System.Windows.Vector AxisNormal(
        System.Windows.Point start,
        System.Windows.Point end,
        System.Windows.Point midpoint,
        System.Windows.Point center,
        System.Windows.Vector previous)
    {
        var edge = end - start;
        if (edge.LengthSquared < 1)
        {
            return previous;
        }
        // The perpendicular is (edge.Y, -edge.X); for example, edge (10, 0) gives (0, -1) after
        // normalizing.
        var normal = new System.Windows.Vector(edge.Y, -edge.X);
        normal.Normalize();
        // Distinguish a genuinely one-sided midpoint from two nearly equal
        // scalar projections of a centered edge (a wire/plane can project
        // to exactly zero or tiny floating-point noise). For a two-sided
        // edge, preserve the continuity of its previous printed side
        // rather than flipping over a sub-pixel zero.
        var signedSide = System.Windows.Vector.Multiply(midpoint - center, normal);
        // There is a 2 px dead band. For example, with start (0,0), end (10,0), midpoint (5,0) and
        // center (5,20), signedSide is 20, so (0,-1) is kept and points away from the center. A
        // zero previous vector never causes a flip.
        if (Math.Abs(signedSide) < 2)
        {
            if (System.Windows.Vector.Multiply(normal, previous) < 0)
            {
                normal = -normal;
            }
        }
        else if (signedSide < 0)
        {
            normal = -normal;
        }
        return normal;
    }

    internal System.Windows.Rect Place(
        System.Windows.Point anchor,
        double width,
        double height,
        System.Windows.Vector? outward = null)
    {
        var (boundary, normal) = Boundary(anchor);
        if (outward is { } candidate && candidate.LengthSquared > 1e-12)
        {
            normal = candidate;
            normal.Normalize();
            // extreme is the hull's support value along the normal, and boundary slides the anchor
            // along the normal onto that supporting line. This way the label clears the whole hull
            // in that direction even when the anchor's nearest edge faces elsewhere. An empty hull
            // makes Max throw.
            var extreme = hull.Max(point => point.X * normal.X + point.Y * normal.Y);
            boundary = anchor + normal * (extreme - anchor.X * normal.X - anchor.Y * normal.Y);
        }
        // extent is half the box's size along the normal, so the near side of the box sits 8 px
        // past boundary. For example, with normal (1,0) and a 40×12 box, extent is 20 and the
        // center lands 28 px out.
        var extent = (Math.Abs(normal.X) * width + Math.Abs(normal.Y) * height) / 2;
        var center = boundary + normal * (extent + 8);
        var box = new System.Windows.Rect(center.X - width / 2, center.Y - height / 2, width, height);
        // The box moves outward 4 px at a time for at most 64 steps (256 px); after that it is
        // kept even if it still overlaps.
        for (var iteration = 0;
            iteration < 64
            && labels.Any(label => label.IntersectsWith(box));
            iteration++)
            box.Offset(normal * 4);
        labels.Add(box);
        return box;
    }

    /// <summary>
    /// Each edge gets a clamped projection of the point, and the strict &lt; means ties keep the
    /// earlier edge. With the winding built by the constructor, (edge.Y, -edge.X) faces out of the
    /// hull. An empty hull yields the origin and (0,-1).
    /// </summary>
    private (System.Windows.Point Point, System.Windows.Vector Normal) Boundary(System.Windows.Point point)
    {
        var shortest = double.PositiveInfinity;
        var nearest = new System.Windows.Point();
        var normal = new System.Windows.Vector(0, -1);
        for (var index = 0; index < hull.Length; index++)
        {
            var edgeStart = hull[index];
            var edge = hull[(index + 1) % hull.Length] - edgeStart;
            var t = Math.Clamp(System.Windows.Vector.Multiply(point - edgeStart, edge) / edge.LengthSquared, 0, 1);
            var candidate = edgeStart + edge * t;
            var distance = (candidate - point).LengthSquared;
            if (distance < shortest)
            {
                shortest = distance;
                nearest = candidate;
                normal = new System.Windows.Vector(edge.Y, -edge.X);
                normal.Normalize();
            }
        }
        return (nearest, normal);
    }
}
#pragma warning disable CA1852

public sealed class ThreeDimensionalScopeModule : IScopeModule
{
    public string Id => "3d-scope";
    public string DisplayName => "3D Scope";
    public string Description => "Rotatable RGB, YCrCb, YHS, HSV, CIE XYZ, and CIE LAB color volumes";
    /// <summary>
    /// The edition defaults to Professional. AllowsScope is keyed by Id, so changing Id changes
    /// which editions may create the view.
    /// </summary>
    public IScopeView CreateView(ProductEdition edition = ProductEdition.Professional)
    {
        if (!EditionPolicy.AllowsScope(edition, Id))
            throw new InvalidOperationException(
                "3D Scope requires Professional edition.");
        return new ThreeDimensionalScopeView();
    }
    public override string ToString() => DisplayName;
}
internal sealed class WaveformWaterfallHistory
{
    internal const int Columns = 192;
    internal const int Levels = 128;
    internal const int Capacity = 150;
    /// <summary>
    /// The oldest slice is at the front, and Slices enumerates in that order.
    /// </summary>
    private readonly System.Collections.Generic.Queue<Slice> slices = new();

    internal sealed record Slice(
        double Time,
        byte[] Density,
        ulong[] Occupied,
        int[]? Bars = null);

    internal System.Collections.Generic.IReadOnlyCollection<Slice> Slices => slices;
    /// <summary>
    /// Revision rises on every clear, age-out and append. The capacity dequeues in Add don't bump
    /// it on their own, but the enqueue that follows does.
    /// </summary>
    internal long Revision { get; private set; }
    internal void Clear()
    {
        slices.Clear();
        Revision++;
    }

    /// <summary>
    /// Despite its name, this method mutates the queue. A time earlier than the last slice clears
    /// it, and slices 15 or more older than time are dropped. For example, with period 0.1 and the
    /// last slice at 2.00, time 2.05 returns false and 2.10 returns true.
    /// </summary>
    internal bool NeedsSample(double time, double period = 0.1)
    {
        if (slices.Count > 0 && time < slices.Last().Time)
        {
            Clear();
        }
        while (slices.Count > 0 && time - slices.Peek().Time >= 15)
        {
            slices.Dequeue();
            Revision++;
        }
        return slices.Count == 0 || time - slices.Last().Time >= period;
    }

    internal void Add(double time, byte[] density,
        bool weighted = false, double period = 0.1, bool histogram = false)
    {
        if (!NeedsSample(time, period))
        {
            return;
        }
        // Capacity 150 matches 15 seconds at the default 0.1 period; with a shorter period this
        // cap trims slices before age does.
        while (slices.Count >= Capacity)
        {
            slices.Dequeue();
        }
        // The density array is stored as given, so a caller that reuses the buffer would change
        // stored slices. Histogram slices get an empty Occupied and bar heights; other slices get
        // the occupancy index and null Bars.
        slices.Enqueue(new Slice(
            time,
            density,
            histogram ? [] : WaterfallDensityIndex.Build(density, weighted, true),
            histogram ? HistogramBarRenderer.Heights(density) : null));
        Revision++;
    }
}
/// <summary>
/// The three temporal modules share the same edition gate and differ only in the TemporalScopeKind
/// passed to the view.
/// </summary>
public sealed class ThreeDimensionalWaveformModule : IScopeModule
{
    public string Id => "3d-waveform";
    public string DisplayName => "3D Waveform";
    public string Description =>
        "Waveform waterfall over a rolling 15-second window";
    public IScopeView CreateView(
        ProductEdition edition = ProductEdition.Professional)
    {
        if (!EditionPolicy.AllowsScope(edition, Id))
        {
            throw new InvalidOperationException(
                "3D Waveform requires Professional edition.");
        }
        return new ThreeDimensionalWaveformView(
            edition, TemporalScopeKind.Waveform);
    }
    public override string ToString() => DisplayName;
}
public sealed class ThreeDimensionalPictureModule : IScopeModule
{
    public string Id => "3d-picture";
    public string DisplayName => "3D Picture";
    public string Description =>
        "Picture history over a rolling 15-second window";
    public IScopeView CreateView(
        ProductEdition edition = ProductEdition.Professional)
    {
        if (!EditionPolicy.AllowsScope(edition, Id))
        {
            throw new InvalidOperationException(
                "3D Picture requires Professional edition.");
        }
        return new ThreeDimensionalWaveformView(
            edition, TemporalScopeKind.Picture);
    }
    public override string ToString() => DisplayName;
}
public sealed class ThreeDimensionalHistogramModule : IScopeModule
{
    public string Id => "3d-histogram";
    public string DisplayName => "3D Histogram";
    public string Description =>
        "Histogram waterfall over a rolling 15-second window";
    public IScopeView CreateView(
        ProductEdition edition = ProductEdition.Professional)
    {
        if (!EditionPolicy.AllowsScope(edition, Id))
        {
            throw new InvalidOperationException(
                "3D Histogram requires Professional edition.");
        }
        return new ThreeDimensionalWaveformView(
            edition, TemporalScopeKind.Histogram);
    }
    public override string ToString() => DisplayName;
}

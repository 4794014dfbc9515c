/*
 * Holds a 3D colour lookup table as a flat array of size³ output colours over an input domain box,
 * and samples it by trilinear interpolation. Tables come from parsing .cube text or from baking a
 * transform over a regular grid, and Then composes two tables by baking one sample fed into the
 * other. GetInverse builds an approximate 65-point inverse once, under a lock. It seeds each
 * target colour with the nearest sampled output from a k-d tree, then refines with damped Newton
 * steps. The inverse links back to its source through OriginalLut. Cube text is either kept from
 * parsing or produced on first request.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace BroadcastMonitor.Core;

/// <summary>Immutable 3D Cube LUT with trilinear interpolation.</summary>
public sealed class CubeLut
{
    /// <summary>
    /// Output colours indexed as r + Size * (g + Size * b), so red varies fastest, matching both
    /// Bake's loop order and the row order of a .cube table.
    /// </summary>
    private readonly Vector3[] values;
    /// <summary>
    /// Cached divisor for Sample; Parse only accepts domains where every axis of this is positive
    /// and finite.
    /// </summary>
    private readonly Vector3 domainRange;
    /// <summary>
    /// Index distance between consecutive blue slices (Size²), used by SampleCell to step along
    /// blue.
    /// </summary>
    private readonly int sliceStride;
    /// <summary>
    /// Cached result of BuildInverse, written only while inverseSync is held.
    /// </summary>
    private CubeLut? inverse;
    private readonly Lock inverseSync = new();
    /// <summary>
    /// Null for baked tables until CubeText is first read, then filled by Serialize.
    /// </summary>
    private string? cubeText;

    private CubeLut(
        string name,
        string? text,
        int size,
        Vector3 min,
        Vector3 max,
        Vector3[] values)
    {
        Name = name;
        cubeText = text;
        Size = size;
        DomainMin = min;
        DomainMax = max;
        this.values = values;
        domainRange = max - min;
        sliceStride = size * size;
    }

    public string Name { get; }
    public string CubeText => LazyInitializer.EnsureInitialized(ref cubeText, Serialize);
    public int Size { get; }
    public Vector3 DomainMin { get; }
    public Vector3 DomainMax { get; }
    public ReadOnlyMemory<Vector3> Values => values;

    public override string ToString() => Name;

    /// <summary>
    /// Returns the same instance when the name is unchanged; otherwise the new instance shares this
    /// instance's values array and cube text rather than copying the table.
    /// </summary>
    internal CubeLut WithName(string name) =>
        name == Name ? this : new CubeLut(name, CubeText, Size, DomainMin, DomainMax, values);

    /// <summary>
    /// The composite is always baked on the unit cube, whatever this table's domain, so inputs
    /// outside [0,1] are not represented in it.
    /// </summary>
    internal CubeLut Then(CubeLut next, int size, string name) =>
        Bake(name, size, rgb => next.Sample(Sample(rgb)));

    internal static CubeLut Bake(
        string name,
        int size,
        Func<Vector3, Vector3> transform) =>
        Bake(name, size, Vector3.Zero, Vector3.One, transform);

    /// <summary>
    /// Grid point (r, g, b) maps to min + (r, g, b) / (size - 1) * (max - min); for example size 3
    /// on the unit domain samples 0, 0.5 and 1 on each axis. A size of at least 2 keeps the divisor
    /// nonzero.
    /// </summary>
    internal static CubeLut Bake(
        string name,
        int size,
        Vector3 min,
        Vector3 max,
        Func<Vector3, Vector3> transform)
    {
        if (size is < 2 or > 129) throw new ArgumentOutOfRangeException(nameof(size));
        var result = new Vector3[size * size * size];
        var index = 0;
        // Blue outermost and red innermost so index equals r + size * (g + size * b), the layout
        // SampleCell expects.
        for (var b = 0; b < size; b++)
            for (var g = 0; g < size; g++)
                for (var r = 0; r < size; r++)
                    result[index++] = transform(
                        min + new Vector3(r, g, b) / (size - 1) * (max - min));
        return new CubeLut(name, null, size, min, max, result);
    }

    /// <summary>
    /// The "R" format writes floats that parse back to the same values, so Parse can rebuild an
    /// identical table; no TITLE line is emitted.
    /// </summary>
    private string Serialize()
    {
        var builder = new StringBuilder();
        builder.Append(CultureInfo.InvariantCulture,
            $"LUT_3D_SIZE {Size}\n");
        builder.Append(CultureInfo.InvariantCulture,
            $"DOMAIN_MIN {DomainMin.X:R} {DomainMin.Y:R} {DomainMin.Z:R}\n");
        builder.Append(CultureInfo.InvariantCulture,
            $"DOMAIN_MAX {DomainMax.X:R} {DomainMax.Y:R} {DomainMax.Z:R}\n");
        foreach (var value in values)
            builder.Append(CultureInfo.InvariantCulture, $"{value.X:R} {value.Y:R} {value.Z:R}\n");
        return builder.ToString();
    }

    /// <summary>
    /// Text after '#' is dropped and blank lines are skipped. Header keywords must come before any
    /// table row, a missing domain defaults to [0,1] on each axis, and the row count must equal
    /// size³.
    /// </summary>
    public static CubeLut Parse(string text, string name)
    {
        var size = 0;
        var min = Vector3.Zero;
        var max = Vector3.One;
        var values = new List<Vector3>();
        using var reader = new StringReader(text);
        while (reader.ReadLine() is { } raw)
        {
            var line = raw.IndexOf('#') is var comment and >= 0
                ? raw[..comment]
                : raw;
            line = line.Trim();
            if (line.Length == 0) continue;
            // A null separator array splits on any whitespace, so tabs and repeated spaces between
            // numbers are accepted.
            var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            Vector3 Triple()
            {
                // Domain lines carry their keyword as the first token, so their numbers start one
                // token later than on a bare table row.
                var offset = parts[0] is "DOMAIN_MIN" or "DOMAIN_MAX" ? 1 : 0;
                static float Number(string value)
                {
                    if (!float.TryParse(value, NumberStyles.Float,
                            CultureInfo.InvariantCulture, out var output) ||
                        !float.IsFinite(output))
                        throw new InvalidDataException(
                            "Cube component values must be finite numbers.");
                    return output;
                }
                if (parts.Length != offset + 3)
                    throw new InvalidDataException("Expected three Cube component values.");
                return new(Number(parts[offset]), Number(parts[offset + 1]),
                           Number(parts[offset + 2]));
            }
            switch (parts[0])
            {
                // Only TITLE is ignored; any other unrecognised keyword falls to the default
                // branch and fails. For example, "LUT_1D_SIZE 1024" fails there as a row with too
                // few values, or as a row before any size.
                case "TITLE": break;
                case "LUT_3D_SIZE":
                    // Rejects a repeated size, a size after table rows, extra tokens and values
                    // outside 2..129.
                    if (size != 0 || values.Count != 0 ||
                        parts.Length != 2 ||
                        !int.TryParse(parts[1], out size) || size is < 2 or > 129)
                        throw new InvalidDataException(
                            "Cube LUT size must be between 2 and 129 and precede the table.");
                    break;
                case "DOMAIN_MIN":
                    if (values.Count != 0) throw new InvalidDataException("Domain must precede the table.");
                    min = Triple();
                    break;
                case "DOMAIN_MAX":
                    if (values.Count != 0) throw new InvalidDataException("Domain must precede the table.");
                    max = Triple();
                    break;
                default:
                    // A row before LUT_3D_SIZE, or a row beyond size³, is rejected.
                    if (size == 0 || values.Count >= size * size * size)
                        throw new InvalidDataException(
                            "Expected a 3D Cube table with exactly size³ entries; 1D and combined LUTs are unsupported.");
                    values.Add(Triple());
                    break;
            }
        }
        // Requires a complete table and a strictly increasing domain on every axis. The range must
        // also be finite, so Sample's division cannot produce infinities; for example a domain
        // from -3e38 to 3e38 overflows here and is rejected.
        if (size == 0 || values.Count != size * size * size ||
            max.X <= min.X || max.Y <= min.Y || max.Z <= min.Z ||
            !float.IsFinite((max - min).LengthSquared()))
            throw new InvalidDataException(
                "Incomplete Cube table or invalid input domain.");
        // Keeps the source text so CubeText returns it unchanged instead of reserialising.
        return new(name, text, size, min, max, values.ToArray());
    }

    /// <summary>
    /// NaN components fall back to the domain minimum, and other inputs are clamped into the
    /// domain, so out-of-range colours take edge values. Example with Size 33 on the unit domain: r
    /// = 1 gives pos 32, which is capped to cell 31 with t 1. r = 0.5 gives cell 16 with t 0.
    /// </summary>
    public Vector3 Sample(Vector3 rgb)
    {
        if (float.IsNaN(rgb.X)) rgb.X = DomainMin.X;
        if (float.IsNaN(rgb.Y)) rgb.Y = DomainMin.Y;
        if (float.IsNaN(rgb.Z)) rgb.Z = DomainMin.Z;
        var pos = Vector3.Clamp(
            (rgb - DomainMin) / domainRange, Vector3.Zero,
            Vector3.One) * (Size - 1);
        // Capping at Size - 2 keeps the +1 neighbour inside the table when the input sits on the
        // upper edge.
        var x = Math.Min((int)pos.X, Size - 2);
        var y = Math.Min((int)pos.Y, Size - 2);
        var z = Math.Min((int)pos.Z, Size - 2);
        var t = pos - new Vector3(x, y, z);
        return SampleCell(x, y, z, t);
    }

    /// <summary>
    /// Expects x, y and z in 0..Size-2 and t in [0,1]. From corner c000, +1 steps red, +Size steps
    /// green and +sliceStride steps blue. Interpolation runs along red, then green, then blue.
    /// </summary>
    internal Vector3 SampleCell(int x, int y, int z, Vector3 t)
    {
        var c000 = x + Size * (y + Size * z);
        var c100 = c000 + Size;
        var c010 = c000 + sliceStride;
        var c110 = c010 + Size;
        return Vector3.Lerp(
            Vector3.Lerp(Vector3.Lerp(values[c000], values[c000 + 1], t.X),
                         Vector3.Lerp(values[c100], values[c100 + 1], t.X), t.Y),
            Vector3.Lerp(Vector3.Lerp(values[c010], values[c010 + 1], t.X),
                         Vector3.Lerp(values[c110], values[c110 + 1], t.X), t.Y), t.Z);
    }

    /// <summary>
    /// Set only on tables produced by BuildInverse.
    /// </summary>
    public CubeLut? OriginalLut { get; private init; }
    public bool IsInverse => OriginalLut is not null;

    /// <summary>
    /// Inverting an inverse returns its source without locking. Otherwise the inverse is built once
    /// under the lock, concurrent callers wait, and later calls reuse the cached table.
    /// </summary>
    public CubeLut GetInverse()
    {
        if (IsInverse) return OriginalLut!;
        using Lock.Scope inverseSyncScope = inverseSync.EnterScope();
        return inverse ??= BuildInverse();
    }

    /// <summary>
    /// One comparer per output channel, picked by tree depth in BuildSearch.
    /// </summary>
    private static readonly Comparer<Seed>[] AxisComparers =
    [
        Comparer<Seed>.Create((a, b) => a.Output.X.CompareTo(b.Output.X)),
        Comparer<Seed>.Create((a, b) => a.Output.Y.CompareTo(b.Output.Y)),
        Comparer<Seed>.Create((a, b) => a.Output.Z.CompareTo(b.Output.Z))
    ];

    /// <summary>
    /// Pairs a sampled output colour with the input that produced it, so a nearest-output lookup
    /// yields a starting input.
    /// </summary>
    private sealed record Seed(Vector3 Output, Vector3 Input);

    private sealed class SearchNode
    {
        public Seed Seed;
        public int Axis;
        public SearchNode? Left, Right;
    }

    private static float Component(Vector3 value, int axis) =>
        axis == 0 ? value.X : axis == 1 ? value.Y : value.Z;

    /// <summary>
    /// Builds a k-d tree by sorting the range in place on the current axis and taking the median as
    /// the node, with the axis cycling X, Y, Z by depth. The seeds array is reordered as a side
    /// effect.
    /// </summary>
    private static SearchNode? BuildSearch(
        Seed[] seeds,
        int start,
        int count,
        int depth)
    {
        if (count == 0) return null;
        var axis = depth % 3;
        Array.Sort(seeds, start, count, AxisComparers[axis]);
        var mid = start + count / 2;
        return new()
        {
            Seed = seeds[mid],
            Axis = axis,
            Left = BuildSearch(seeds, start, mid - start, depth + 1),
            Right = BuildSearch(seeds, mid + 1, start + count - mid - 1, depth + 1)
        };
    }

    /// <summary>
    /// Branch-and-bound search: it descends first into the side holding the target. It visits the
    /// far side only if the squared distance to the splitting plane does not exceed the best
    /// distance so far, updating best and distance through the refs.
    /// </summary>
    private static void Nearest(
        SearchNode? node,
        Vector3 target,
        ref Seed best,
        ref float distance)
    {
        if (node is null) return;
        var candidate = Vector3.DistanceSquared(node.Seed.Output, target);
        if (candidate < distance)
        {
            distance = candidate;
            best = node.Seed;
        }
        var diff = Component(target - node.Seed.Output, node.Axis);
        Nearest(diff < 0 ? node.Left : node.Right, target, ref best, ref distance);
        if (diff * diff <= distance)
            Nearest(diff < 0 ? node.Right : node.Left, target, ref best, ref distance);
    }

    /// <summary>
    /// Samples this table on a 33³ grid of its domain, clamped to the unit cube, and indexes the
    /// outputs. For each of 65³ target colours it starts from the nearest seed's input. It then
    /// takes up to 20 Newton steps using a finite-difference Jacobian, halving a step up to 8 times
    /// until the output error shrinks.
    /// </summary>
    private CubeLut BuildInverse()
    {
        var min = Vector3.Clamp(DomainMin, Vector3.Zero, Vector3.One);
        var max = Vector3.Clamp(DomainMax, Vector3.Zero, Vector3.One);
        // 32 divisions give 33 points per axis, 35937 seeds before duplicates are removed.
        const int divisions = 32;
        var edge = divisions + 1;
        var seedCache = new Seed[edge * edge * edge];
        for (var i = 0; i < seedCache.Length; i++)
        {
            var grid = new Vector3(i % edge, (i / edge) % edge, i / (edge * edge));
            var target = min + (max - min) * grid / divisions;
            // Outputs are clamped because every inverse target lies in the unit cube.
            var output = Vector3.Clamp(Sample(target), Vector3.Zero, Vector3.One);
            seedCache[i] = new(output, target);
        }
        // Seeds with equal outputs keep only the first, so the tree holds distinct points.
        seedCache = [.. seedCache.DistinctBy(seed => seed.Output)];
        var search = BuildSearch(seedCache, 0, seedCache.Length, 0)!;
        // 65 points per axis, spaced 1/64 apart on the unit cube.
        var table = new Vector3[65 * 65 * 65];
        Parallel.For(0, table.Length, index =>
        {
            var grid = new Vector3(index % 65, (index / 65) % 65, index / 65 / 65) / 64f;
            // Nearest always assigns best here, since the tree is nonempty and the starting
            // distance is infinite.
            Seed best = null!;
            var distance = float.PositiveInfinity;
            Nearest(search, grid, ref best, ref distance);
            var current = best.Input;
            for (var iteration = 0;
                 iteration < 20 && distance > 1e-12f;
                 iteration++)
            {
                var output = Vector3.Clamp(Sample(current), Vector3.Zero, Vector3.One);
                var error = grid - output;
                var rx = Axis(Vector3.UnitX);
                var ry = Axis(Vector3.UnitY);
                var rz = Axis(Vector3.UnitZ);
                // Determinant of the Jacobian whose columns are rx, ry and rz; Cramer's rule below
                // solves J · direction = error.
                var det = Vector3.Dot(rx, Vector3.Cross(ry, rz));
                // When the Jacobian is near singular, falls back to a gradient-style step: Jᵀ ·
                // error divided by the sum of squared column lengths, with a floor of 1e-6 so an
                // all-zero Jacobian does not divide by zero.
                var direction = System.Math.Abs(det) > 1e-8f
                    ? new Vector3(
                        Vector3.Dot(error, Vector3.Cross(ry, rz)),
                        Vector3.Dot(rx, Vector3.Cross(error, rz)),
                        Vector3.Dot(rx, Vector3.Cross(ry, error))) / det
                    : new Vector3(
                        Vector3.Dot(rx, error),
                        Vector3.Dot(ry, error),
                        Vector3.Dot(rz, error))
                      / System.Math.Max(
                        1e-6f,
                        rx.LengthSquared() + ry.LengthSquared() + rz.LengthSquared());
                var accepted = false;
                var step = direction;
                // After 8 halvings the smallest attempted step is 1/128 of the full Newton step;
                // if none reduces the error, refinement stops.
                for (var reduction = 0; reduction < 8; reduction++)
                {
                    // Candidates stay inside the sampled domain box.
                    var candidate = Vector3.Clamp(current + step, min, max);
                    var candidateOutput = Vector3.Clamp(
                        Sample(candidate), Vector3.Zero, Vector3.One);
                    var candidateDistance = Vector3.DistanceSquared(candidateOutput, grid);
                    if (candidateDistance < distance)
                    {
                        current = candidate;
                        distance = candidateDistance;
                        accepted = true;
                        break;
                    }
                    step *= .5f;
                }
                if (!accepted) break;
            }
            // Each index writes only its own slot, so the parallel loop shares no output. The
            // value stored is the best input found even when the error did not reach 1e-12.
            table[index] = current;

            // Central difference over ±0.0005, clamped to the domain and divided by the actual
            // span, so it becomes one-sided at the domain edge. It returns zero when the domain is
            // flat on that axis.
            Vector3 Axis(Vector3 axis)
            {
                var before = Vector3.Clamp(current - axis * .0005f, min, max);
                var after = Vector3.Clamp(current + axis * .0005f, min, max);
                var length = (after - before).Length();
                if (length <= 0) return Vector3.Zero;
                return (Vector3.Clamp(Sample(after), Vector3.Zero, Vector3.One)
                        - Vector3.Clamp(Sample(before), Vector3.Zero, Vector3.One)) / length;
            }
        });
        // The inverse takes the source's name and cube text, and always uses the unit domain.
        return new(Name, CubeText, 65, Vector3.Zero, Vector3.One, table)
        { OriginalLut = this };
    }
}

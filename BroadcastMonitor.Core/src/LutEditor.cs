/*
 * Defines a global grading record and an immutable, editable adjustment curve built from cubic
 * Bézier segments, each running between two stored points. Points are held as offsets in Y, with
 * handle offsets and handle spans that each give a fraction of the segment width. Untrusted input
 * enters through FromPoints, which checks ranges and ordering. Every edit (Insert, Move,
 * MoveHandle, ResetHandle, Remove) copies the point array into a new curve, or returns the same
 * instance when nothing changes. Evaluate and Insert both use Segment to find the enclosing span
 * and ParameterAt to turn a horizontal position into a Bézier parameter.
 */
using System;
using System.Linq;
using System.Numerics;

namespace BroadcastMonitor.Core;

/// <summary>A global colour-grading transform.</summary>
public readonly record struct LutGlobalGrade
{
    /// <summary>
    /// A struct with property initializers needs this explicit constructor, so that new
    /// LutGlobalGrade() sets Contrast, Gamma and Saturation to 1; default(LutGlobalGrade) still
    /// leaves them at zero.
    /// </summary>
    public LutGlobalGrade() { }

    public double Temperature { get; init; }
    public double Tint { get; init; }
    public double Contrast { get; init; } = 1;
    public double Gamma { get; init; } = 1;
    public double BlackKnee { get; init; }
    public double WhiteKnee { get; init; }
    public double Hue { get; init; }
    public double Saturation { get; init; } = 1;
    public Vector2 Shadows { get; init; }
    public Vector2 Midtones { get; init; }
    public Vector2 Highlights { get; init; }
}

/// <summary>A per-channel monotonic cubic-Hermite adjustment curve with independent handle spans.</summary>
public sealed class LutAdjustmentCurve
{
    /// <summary>Minimum horizontal distance between adjacent points.</summary>
    private const double PointSpacing = 1.0 / 1_000_000;

    /// <summary>
    /// Bounds the number of points that FromPoints will read and accept.
    /// </summary>
    private const int MaxPointCount = 4096;

    /// <summary>
    /// This array is never written after construction; each edit builds a fresh array, so Points
    /// can expose it through a read-only wrapper.
    /// </summary>
    private readonly LutCurvePoint[] points;

    public System.Collections.Generic.IReadOnlyList<LutCurvePoint> Points { get; }
    public bool Wraps { get; }
    /// <summary>
    /// When every Y and handle offset is zero, all four Bézier controls of every segment are zero,
    /// so Evaluate returns 0 for any input whatever the spans are.
    /// </summary>
    public bool IsFlat { get; }

    /// <summary>
    /// Two endpoints at Y 0 with zero offsets and 1/3 spans give a flat curve whose x mapping is
    /// linear.
    /// </summary>
    public LutAdjustmentCurve(bool wraps)
        : this(
        [
            new(0, 0, 0, 0, 1.0 / 3, 1.0 / 3),
            new(1, 0, 0, 0, 1.0 / 3, 1.0 / 3)
        ], wraps) { }

    /// <summary>Validates and imports points from an untrusted document.</summary>
    public static LutAdjustmentCurve FromPoints(System.Collections.Generic.IEnumerable<LutCurvePoint> points, bool wraps)
    {
        ArgumentNullException.ThrowIfNull(points, nameof(points));

        // Stop one point beyond the supported maximum. This avoids unbounded materialization
        // of an externally supplied sequence.
        var values = points.Take(MaxPointCount + 1).ToArray();
        var count = values.Length;

        // The first point must sit at X 0 and the last at X 1. A wrapped curve also needs equal
        // endpoint outputs, which Move later preserves.
        if (count is < 2 or > MaxPointCount || values[0].X != 0 || values[^1].X != 1 ||
            wraps && values[0].Y != values[^1].Y)
            throw new ArgumentException("The curve has invalid endpoints or too many points.", nameof(points));

        for (var i = 0; i < values.Length; i++)
        {
            var point = values[i];

            // Range tests also reject NaN, since every comparison with NaN is false. X must rise
            // by about PointSpacing, with a small rounding allowance. The two spans sharing a
            // segment may not sum past 1, which keeps the segment's x controls ordered and its
            // mapping monotonic.
            if (!Between(point.X, 0, 1) || !Between(point.Y, -1, 1) || !Between(point.Incoming, -2, 2) ||
                !Between(point.Outgoing, -2, 2) || !Between(point.IncomingSpan, 0, 1) ||
                !Between(point.OutgoingSpan, 0, 1) || i > 0 && (point.X - values[i - 1].X < 9.99999e-07 ||
                    values[i - 1].OutgoingSpan + point.IncomingSpan > 1 + 1e-12))
                throw new ArgumentException("The curve has invalid or unordered controls.", nameof(points));
        }

        return new(values, wraps);

        static bool Between(double value, double min, double max) => value >= min && value <= max;
    }

    private LutAdjustmentCurve(LutCurvePoint[] points, bool wraps)
    {
        this.points = points;
        // Array.AsReadOnly wraps the same array without copying it, which is sound only because
        // the array is never changed afterwards.
        Points = Array.AsReadOnly(points);
        Wraps = wraps;
        IsFlat = points.All(point => point.Y == 0 && point.Incoming == 0 && point.Outgoing == 0);
    }

    /// <summary>Splits the enclosing span exactly at the requested input.</summary>
    public LutAdjustmentCurve Insert(double x, out int index)
    {
        x = Limit(x, 0, 1);
        index = Segment(x);

        // An input within PointSpacing of an existing point adds nothing; index then reports the
        // nearer existing point, checking the left one first.
        if (x - points[index].X < PointSpacing || points[index + 1].X - x < PointSpacing)
        {
            index = x - points[index].X < PointSpacing ? index : index + 1;
            return this;
        }

        var left = points[index];
        var right = points[index + 1];
        var t = (x - left.X) / (right.X - left.X);
        // The span fractions define the segment's normalized x controls as 0, OutgoingSpan, 1 -
        // IncomingSpan and 1, so t is solved back to the Bézier parameter where the split falls.
        var parameter = ParameterAt(t, left.OutgoingSpan, 1 - right.IncomingSpan);
        // split, firstSpan and lastSpan are the first de Casteljau level of the x controls; the
        // two Lerps below them form the second level.
        var split = parameter * left.OutgoingSpan;
        var firstSpan = Lerp(left.OutgoingSpan, 1 - right.IncomingSpan, parameter);
        var lastSpan = Lerp(1 - right.IncomingSpan, 1, parameter);
        // The Y controls are clamped before subdivision, as in Evaluate, so both halves trace
        // exactly the curve that was evaluated before the split.
        var firstControl = Lerp(left.Y, Math.Clamp(left.Y + left.Outgoing, -1, 1), parameter);
        var middleFirst = Lerp(
            Math.Clamp(left.Y + left.Outgoing, -1, 1),
            Math.Clamp(right.Y + right.Incoming, -1, 1),
            parameter);

        var lastControl = Lerp(
            Math.Clamp(right.Y + right.Incoming, -1, 1),
            right.Y,
            parameter);

        var middleFirstControl = Lerp(firstControl, middleFirst, parameter);
        var middleLastControl = Lerp(middleFirst, lastControl, parameter);
        var curveY = Lerp(middleFirstControl, middleLastControl, parameter);

        // From here on index names the new point; index - 1 is the original left point and index +
        // 1 its right neighbour.
        index++;

        // Rescale the subdivided control abscissae to the widths of the two new segments.
        var leftOutgoingSpan = Math.Clamp(split / t, 0, 1);
        // Worked example: on the default curve at x 0.5, t and the parameter are both 0.5, split
        // is 1/6, firstSpan is 0.5 and lastSpan is 5/6. All four new spans come out as 1/3.
        var newIncomingSpan = Math.Clamp((t - Lerp(split, firstSpan, parameter)) / t, 0, 1 - leftOutgoingSpan);
        var rightIncomingSpan = Math.Clamp((1 - lastSpan) / (1 - t), 0, 1);
        var newOutgoingSpan = Math.Clamp((Lerp(firstSpan, lastSpan, parameter) - t) / (1 - t), 0, 1 - rightIncomingSpan);

        var updated = new System.Collections.Generic.List<LutCurvePoint>();
        updated.AddRange(points[..(index - 1)]);
        var before = left with
        {
            Outgoing = firstControl - left.Y,
            OutgoingSpan = leftOutgoingSpan
        };
        updated.Add(before);
        updated.Add(new(x, curveY, middleFirstControl - curveY, middleLastControl - curveY,
            newIncomingSpan, newOutgoingSpan));
        var after = right with
        {
            Incoming = lastControl - right.Y,
            IncomingSpan = rightIncomingSpan
        };
        updated.Add(after);
        updated.AddRange(points[(index + 1)..]);
        return new(updated.ToArray(), Wraps);
    }

    /// <summary>Moves a point between its neighbours, keeping its handles.</summary>
    public LutAdjustmentCurve Move(int index, double x, double y)
    {
        // For an interior point, Math.Max keeps the lower bound no greater than the upper bound;
        // Math.Clamp throws when min exceeds max, which could happen if neighbours are closer than
        // two spacings.
        var point = points[index];

        // Endpoints intentionally retain their input coordinates. A wrapped curve keeps the
        // outputs of both endpoints equal.
        x = index == 0 || index == points.Length - 1
            ? point.X
            : Limit(x, points[index - 1].X + PointSpacing, Math.Max(points[index - 1].X + PointSpacing, points[index + 1].X - PointSpacing));

        y = Limit(y, -1, 1);

        if (point.X == x && point.Y == y) return this;
        var updated = points.ToArray();
        updated[index] = point with
        {
            X = x,
            Y = y
        };

        // A wrapped curve copies the new Y to the opposite endpoint, keeping the endpoint equality
        // that FromPoints requires.
        if (Wraps && index == 0)
            updated[^1] = updated[^1] with
            {
                Y = y
            };

        if (Wraps && index == updated.Length - 1)
            updated[0] = updated[0] with
            {
                Y = y
            };

        return new(updated, Wraps);
    }

    /// <summary>Returns an absolute editor handle position.</summary>
    public (double X, double Y) HandlePosition(int index, bool incoming)
    {
        var point = points[index];
        // An incoming handle needs index of at least 1, and an outgoing handle needs index no
        // greater than the second-to-last point.
        var neighbor = incoming ? points[index - 1] : points[index + 1];
        var span = incoming ? point.IncomingSpan : point.OutgoingSpan;
        var offset = incoming ? point.Incoming : point.Outgoing;
        return (Lerp(point.X, neighbor.X, span), Math.Clamp(point.Y + offset, -1, 1));
    }

    /// <summary>Dragging a handle changes both its direction and its span.</summary>
    public LutAdjustmentCurve MoveHandle(int index, bool incoming, double x, double y)
    {
        if ((incoming && index == 0) || (!incoming && index == points.Length - 1)) return this;

        var point = points[index];
        var neighbor = incoming ? points[index - 1] : points[index + 1];
        var offset = Limit(y, -1, 1) - point.Y;

        // The drag's distance from the point, divided by the signed width of the segment, gives a
        // positive span for either side. Drags past the point go negative and are limited to 0.
        // The offset stays within -2 to 2.
        return WithHandle(index, incoming, (x - point.X) / (neighbor.X - point.X), offset);
    }
    /// <summary>
    /// Resets the handle to a 1/3 span with zero offset, as in the default curve.
    /// </summary>
    public LutAdjustmentCurve ResetHandle(int index, bool incoming) => WithHandle(index, incoming, 1.0 / 3, 0);

    private LutAdjustmentCurve WithHandle(int index, bool incoming, double span, double offset)
    {
        if ((incoming && index == 0) || (!incoming && index == points.Length - 1)) return this;

        var point = points[index];
        var neighbor = incoming ? points[index - 1] : points[index + 1];
        var otherSpan = incoming ? neighbor.OutgoingSpan : neighbor.IncomingSpan;
        // Capping the span at 1 minus the neighbour's facing span keeps the two handles in one
        // segment from crossing.
        span = Limit(span, 0, 1 - otherSpan);
        point = incoming ? point with { Incoming = offset, IncomingSpan = span } : point with { Outgoing = offset, OutgoingSpan = span };
        // Returning the same instance when nothing changed lets callers detect a no-op by
        // reference.
        if (point == points[index]) return this;
        var updated = points.ToArray();
        updated[index] = point;
        return new(updated, Wraps);
    }

    /// <summary>Removes a non-endpoint point and scales the neighbours' spans by its relative position.</summary>
    public LutAdjustmentCurve Remove(int index)
    {
        if (index <= 0 || index >= points.Length - 1) return this;
        var left = points[index - 1];
        var right = points[index + 1];
        var center = points[index];

        // Spans are fractions of segment width, so scaling by the point's relative position keeps
        // each handle's absolute length. With points at 0, 0.25 and 1 and a left span of 1/3,
        // ratio is 0.25, the new span is 1/12, and its length stays 1/12. The scaled spans still
        // sum to at most 1.
        var ratio = (center.X - left.X) / (right.X - left.X);
        var updated = new System.Collections.Generic.List<LutCurvePoint>();
        updated.AddRange(points[..(index - 1)]);
        updated.Add(left with { OutgoingSpan = left.OutgoingSpan * ratio });
        updated.Add(right with { IncomingSpan = right.IncomingSpan * (1 - ratio) });
        updated.AddRange(points[(index + 2)..]);
        return new(updated.ToArray(), Wraps);
    }

    /// <summary>
    /// Clamps x to 0 to 1, solves the Bézier parameter for it, then evaluates the cubic over Y, the
    /// two clamped handle positions and the next Y.
    /// </summary>
    public double Evaluate(double x)
    {
        x = Limit(x, 0, 1);
        var segment = Segment(x);
        var start = points[segment];
        var end = points[segment + 1];
        var t = ParameterAt((x - start.X) / (end.X - start.X), start.OutgoingSpan, 1 - end.IncomingSpan);
        var inverse = 1 - t;
        var startControl = Math.Clamp(start.Y + start.Outgoing, -1, 1);
        var endControl = Math.Clamp(end.Y + end.Incoming, -1, 1);

        return inverse * inverse * inverse * start.Y +
               3 * inverse * inverse * t * startControl +
               3 * inverse * t * t * endControl +
               t * t * t * end.Y;
    }

    private static double ParameterAt(double x, double first, double second)
    {
        // Spans of 1/3 and 2/3 make x(t) equal t. Both at 0 give t³, and both at 1 give 1 - (1 -
        // t)³, so those cases have closed-form inverses.
        if (x <= 0 || x >= 1 || first == 1.0 / 3 && second == 2.0 / 3) return x;

        if (first == 0 && second == 0) return Math.Cbrt(x);

        if (first == 1 && second == 1) return 1 - Math.Cbrt(1 - x);

        const double StartTangent = 3;
        const double EndTangent = 3;

        // The curve is monotonic, so bisection with a Newton acceleration step converges
        // deterministically even where the derivative vanishes at a segment boundary.
        var low = 0.0;
        var high = 1.0;
        var parameter = x;

        // The low and high bracket shrinks on every pass. A zero derivative yields an infinite or
        // NaN step, which fails the bracket test and falls back to the midpoint. The loop is
        // capped at 52 passes, about the bits in a double's mantissa.
        for (var iteration = 0; iteration < 52; iteration++)
        {
            var inverse = 1 - parameter;
            var value = parameter * (3 * inverse * (inverse * first + parameter * second) + parameter * parameter) - x;
            if (value == 0) break;

            if (value < 0) low = parameter;
            else high = parameter;
            var derivative = StartTangent * inverse * inverse * first +
                             2 * StartTangent * inverse * parameter * (second - first) +
                             EndTangent * parameter * parameter * (1 - second);

            var next = parameter - value / derivative;

            if (Math.Abs(next - parameter) <= 1e-15) break;

            parameter = next > low && next < high ? next : (low + high) * .5;
        }

        return parameter;
    }

    /// <summary>
    /// Binary search for the last point whose X is at most x, always between 0 and Length - 2, so
    /// index + 1 exists; x = 1 lands in the final segment.
    /// </summary>
    private int Segment(double x)
    {
        var low = 0;
        var high = points.Length - 1;

        while (high - low > 1)
        {
            var middle = (low + high) / 2;

            if (x < points[middle].X) high = middle;
            else low = middle;
        }

        return low;
    }

    /// <summary>
    /// NaN becomes 0 clamped into range, so an interior Move given NaN x lands just right of its
    /// left neighbour.
    /// </summary>
    private static double Limit(double value, double min, double max) => double.IsNaN(value) ? Math.Clamp(0, min, max) : Math.Clamp(value, min, max);
    private static double Lerp(double a, double b, double t) => a + ((b - a) * t);
}

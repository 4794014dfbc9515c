/*
 * Maps an RGB triple to a point on a circular hue plot in 16.16 fixed-point units. The angle is
 * ninety degrees minus the hue, so red lies on the positive y axis, and the distance from the
 * centre grows with delta over max. TryProject does this for one pixel in scalar doubles and
 * passes its sine and cosine to TryFinish. TryProjectFour does four lanes at once through
 * ProjectFour, with RefineReciprocal, Newton, Combine and Step as arithmetic helpers. Both paths
 * reduce the angle to within half a quarter turn, evaluate sine and cosine polynomials, rotate by
 * the quadrant and round. A coordinate that lies too close to a rounding boundary is refused.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
namespace BroadcastMonitor.Scopes;

/// <summary>
/// The only state is derived once in the constructor, so one instance can serve any number of
/// projections.
/// </summary>
internal readonly struct NativeHsvPolynomial
{
    /// <summary>
    /// Full-saturation diameter in 16.16 units: a pixel whose delta equals max lands at half of
    /// this, which is radius times magnification times 65536.
    /// </summary>
    private readonly double geometry;
    /// <summary>
    /// False when geometry is NaN, infinite, negative or at least one billion; every projection
    /// method then reports failure without computing.
    /// </summary>
    private readonly bool usable;

    /// <summary>
    /// FMA is not part of this check; the helpers test for it separately and fall back to a plain
    /// multiply and add.
    /// </summary>
    internal static bool IsSimdSupported =>
        Avx.IsSupported &&
        Sse41.IsSupported;

    /// <summary>
    /// Example: radius 100 and magnification 1 give geometry 13,107,200, so a fully saturated
    /// colour lands 6,553,600 units, which is 100 whole units, from the centre.
    /// </summary>
    internal NativeHsvPolynomial(int radius, double magnification)
    {
        geometry = 2 * radius * magnification * 65536;
        usable = double.IsFinite(geometry) && geometry >= 0 && geometry < 1000000000;
    }

    /// <summary>
    /// Returns true with (0, 0) for gray pixels and true with rounded coordinates when rounding is
    /// unambiguous. It returns false with (0, 0) when the instance is unusable or a coordinate sits
    /// within the error margin of a half-unit boundary.
    /// </summary>
    internal bool TryProject(
        int r,
        int g,
        int b,
        out long x,
        out long y)
    {
        x = y = 0;
        if (!usable)
            return false;
        var max = Math.Max(r, Math.Max(g, b));
        var delta = max - Math.Min(r, Math.Min(g, b));
        // Equal components have no hue and map to the centre.
        if (delta == 0)
            return true;
        // Canonical nonnegative hue numerator: Hue/60 equals the historical
        // floating expression for every RGB triple.
        var numerator = max == r
            ? g - b
            : max == g ? 2 * delta + b - r : 4 * delta + r - g;
        // The green branch gives delta to 3 delta and the blue branch 3 delta to 5 delta. Only the
        // red branch goes negative, when b exceeds g, and adding 6 delta lifts it into [5 delta, 6
        // delta). Example: r=255, g=0, b=51 gives -51, then 1479.
        if (numerator < 0)
            numerator += 6 * delta;
        // Odd quadrants measure hue from their nearer primary axis. H_Q is
        // exactly representable, so Cody-Waite reduction is not needed.
        var turn = 1.0 - numerator / (1.5 * delta);
        // turn runs from 1 down to just above -3 in quarter turns, and rounding picks the nearest
        // axis. Example: numerator 1479 with delta 255 gives turn ≈ -2.867, quadrant -3 and a
        // remainder of ≈ 0.133.
        var quadrant = Math.Round(turn);
        // Scaling the remainder by the quarter-turn angle in radians keeps reduced within ±π/4,
        // the range where the fixed polynomials below are evaluated.
        var reduced = (turn - quadrant) * 1.5707963267948966;
        var r2 = reduced * reduced;
        // Both series are nested in r2 and evaluated innermost first; the leading factor reduced
        // gives sine its odd powers.
        var sine = reduced * (1 + r2 * (-0.16666666666666666 + r2 * (0.008333333333333333 + r2 * (-0.0001984126984126984 + r2 * (2.7557319223985893E-06 + r2 * (-2.505210838544172E-08 + r2 * (1.6059043836821613E-10 + r2 * (-7.647163731819816E-13 + r2 / 355687428096000.0))))))));
        var cosine = 1 + r2 * (-0.5 + r2 * (0.041666666666666664 + r2 * (-0.001388888888888889 + r2 * (2.48015873015873E-05 + r2 * (-2.755731922398589E-07 + r2 * (2.08767569878681E-09 + r2 * (-1.1470745597729725E-11 + r2 / 20922789888000.0)))))));
        // Example: r=255, g=0, b=0 gives numerator 0, turn 1, reduced 0, sine 0, cosine 1 and
        // scale geometry/2. TryFinish turns this into (0, geometry/2).
        var scale = delta / (2.0 * max) * geometry;
        return TryFinish(cosine * scale, sine * scale, (int)quadrant, delta, out x, out y);
    }

    /// <summary>
    /// Rotates a (cosine, sine) pair computed for the reduced angle by quadrant quarter turns, then
    /// rounds each coordinate. delta only sizes the error margin, and zero means a gray pixel at
    /// (0, 0).
    /// </summary>
    internal bool TryFinish(
        double cosine,
        double sine,
        int quadrant,
        int delta,
        out long x,
        out long y)
    {
        x = y = 0;
        if (!usable)
            return false;
        if (delta == 0)
            return true;
        // Masking maps negative quadrants onto the same rotation in 0 to 3, e.g. -1 to 3 and -3 to
        // 1.
        quadrant &= 3;
        // Odd quadrants swap the axes; quadrants 1 and 2 negate x and quadrants 2 and 3 negate y.
        // This gives (cos, sin), (-sin, cos), (-cos, -sin) and (sin, -cos) for quadrants 0 to 3.
        var projectedX = (quadrant & 1) == 0 ? cosine : sine;
        var projectedY = (quadrant & 1) == 0 ? sine : cosine;
        if (quadrant == 1 || quadrant == 2)
            projectedX = -projectedX;
        if (quadrant >= 2)
            projectedY = -projectedY;
        // The margin grows with geometry and shrinks with delta. Example: geometry 13,107,200
        // gives about 0.00146 for delta 255 and about 0.0145 for delta 1.
        var margin = geometry * (1E-10 + 1E-9 / delta) + 0.0001;
        // A margin of a quarter unit or more leaves too little of each unit to decide rounding, so
        // the whole projection is refused.
        if (margin >= 0.25)
            return false;
        var nearestX = Math.Round(projectedX);
        var nearestY = Math.Round(projectedY);
        // A value whose fractional part is within margin of one half could round either way under
        // slightly different sine or cosine values, so the call fails rather than pick a side.
        if (0.5 - Math.Abs(projectedX - nearestX) <= margin ||
            0.5 - Math.Abs(projectedY - nearestY) <= margin)
        {
            return false;
        }
        x = (long)nearestX;
        y = (long)nearestY;
        return true;
    }

    /// <summary>
    /// Computes, for four pixels held as doubles, what TryFinish takes: cosine and sine already
    /// multiplied by scale, the quarter-turn counts and integer deltas. compact drops the two
    /// highest terms, estrin evaluates the compact term set in a split grouping whatever compact
    /// is, and chebyshev uses its own five-term coefficients. reciprocal 0 divides directly and
    /// returns zero. Value 1 returns the exact 1/max(delta,1). Values 2 and 3 return an estimate
    /// refined by two or three Newton steps and also use one for the scale.
    /// </summary>
    internal Vector256<double> ProjectFour(
        Vector256<double> r,
        Vector256<double> g,
        Vector256<double> b,
        bool fma,
        out Vector256<double> cosine,
        out Vector256<double> sine,
        out Vector128<int> quadrants,
        out Vector128<int> deltas,
        bool compact = false,
        bool estrin = false,
        int reciprocal = 0,
        bool chebyshev = false)
    {
        var max = Avx.Max(r, Avx.Max(g, b));
        var delta = max - Avx.Min(r, Avx.Min(g, b));
        deltas = Avx.ConvertToVector128Int32(delta);
        // Starting from the blue formula, overriding where max equals g and then where max equals
        // r keeps TryProject's priority, so ties go to red first.
        var numerator = Avx.BlendVariable(delta * Vector256.Create(4.0) + r - g, delta * Vector256.Create(2.0) + b - r, Avx.CompareEqual(max, g));
        numerator = Avx.BlendVariable(numerator, g - b, Avx.CompareEqual(max, r));
        // The compare mask is all ones only where numerator is negative, so the And adds 6 delta
        // just in those lanes.
        numerator += Avx.And(Avx.CompareLessThan(numerator, Vector256<double>.Zero), delta * Vector256.Create(6.0));
        // Clamping to 1 keeps gray lanes, where delta and numerator are 0, from dividing by zero;
        // their turn is 1 and their scale 0.
        var denominator = Avx.Max(delta, Vector256.Create(1.0));
        Vector256<double> quotient;
        if (reciprocal == 1)
            quotient = Vector256.Create(1.0) / denominator;
        else if (reciprocal != 0)
            quotient = RefineReciprocal(denominator, reciprocal == 3);
        else
            quotient = Vector256<double>.Zero;
        // Multiplying by two thirds of the reciprocal equals dividing by 1.5 delta.
        Vector256<double> turn = reciprocal == 0
            ? Vector256.Create(1.0) - numerator / (denominator * Vector256.Create(1.5))
            : Vector256.Create(1.0) - numerator * quotient * Vector256.Create(2.0 / 3.0);
        // RoundToNearestInteger rounds ties to even, as Math.Round does by default in TryProject.
        var roundedTurn = Avx.RoundToNearestInteger(turn);
        quadrants = Avx.ConvertToVector128Int32(roundedTurn);
        var reduced = (turn - roundedTurn) * Vector256.Create(1.5707963267948966);
        var r2 = reduced * reduced;
        Vector256<double> sineSeries, cosineSeries;
        if (chebyshev)
        {
            // Each series is a degree-four polynomial in r2, split into two halves joined by r4.
            var r4 = r2 * r2;
            sineSeries = Combine(Combine(Vector256.Create(
                    2.713531688818716E-06),
                    r4, Combine(
                    Vector256.Create(-0.00019838672804571556),
                    r2,
                    Vector256.Create(0.008333326332860049))), r4, Combine(
                Vector256.Create(-0.16666666589609327), r2, Vector256.Create(0.9999999999762447)));
            cosineSeries = Combine(Combine(Vector256.Create(
                    2.4379880313551E-05),
                    r4, Combine(
                    Vector256.Create(-0.0013886618604994083),
                    r2,
                    Vector256.Create(0.04166661671587432))), r4, Combine(
                Vector256.Create(-0.49999999615145635), r2, Vector256.Create(0.999999999952545)));
        }
        else if (!estrin)
        {
            // The compact start is the coefficient the full form reaches after two extra Horner
            // steps, so compact simply skips the two highest terms.
            sineSeries = Vector256.Create(1.6059043836821613E-10);
            if (!compact)
            {
                sineSeries = Vector256.Create(2.8114572543455206E-15);
                sineSeries = Step(sineSeries, r2,
                    -7.647163731819816E-13, fma);
                sineSeries = Step(sineSeries, r2,
                    1.6059043836821613E-10, fma);
            }
            sineSeries = Step(sineSeries, r2,
                -2.505210838544172E-08, fma);
            sineSeries = Step(sineSeries, r2,
                2.7557319223985893E-06, fma);
            sineSeries = Step(sineSeries, r2,
                -0.0001984126984126984, fma);
            sineSeries = Step(sineSeries, r2,
                0.008333333333333333, fma);
            sineSeries = Step(sineSeries, r2,
                -0.16666666666666666, fma);
            sineSeries = Step(sineSeries, r2, 1.0, fma);
            cosineSeries = Vector256.Create(2.08767569878681E-09);
            if (!compact)
            {
                cosineSeries = Vector256.Create(4.779477332387385E-14);
                cosineSeries = Step(cosineSeries, r2,
                    -1.1470745597729725E-11, fma);
                cosineSeries = Step(cosineSeries, r2,
                    2.08767569878681E-09, fma);
            }
            cosineSeries = Step(cosineSeries, r2,
                -2.755731922398589E-07, fma);
            cosineSeries = Step(cosineSeries, r2,
                2.48015873015873E-05, fma);
            cosineSeries = Step(cosineSeries, r2,
                -0.001388888888888889, fma);
            cosineSeries = Step(cosineSeries, r2,
                0.041666666666666664, fma);
            cosineSeries = Step(cosineSeries, r2, -0.5, fma);
            cosineSeries = Step(cosineSeries, r2, 1.0, fma);
        }
        else
        {
            // Estrin form: the high part and low part are independent, and the result is the high
            // part times r8 plus the low part, each grouped again by r4.
            var r4 = r2 * r2;
            var r8 = r4 * r4;
            sineSeries = Combine(Combine(Vector256.Create(
                    1.6059043836821613E-10),
                r4, Combine(
                    Vector256.Create(-2.505210838544172E-08),
                    r2,
                    Vector256.Create(2.7557319223985893E-06))), r8, Combine(Combine(Vector256.Create(
                    -0.0001984126984126984),
                    r2, Vector256.Create(
                    0.008333333333333333)),
                r4, Combine(
                    Vector256.Create(-0.16666666666666666), r2,
                    Vector256.Create(1.0))));
            cosineSeries = Combine(Combine(Vector256.Create(
                    2.08767569878681E-09),
                r4, Combine(
                    Vector256.Create(-2.755731922398589E-07),
                    r2,
                    Vector256.Create(2.48015873015873E-05))), r8, Combine(Combine(Vector256.Create(
                        -0.001388888888888889),
                    r2, Vector256.Create(
                        0.041666666666666664)),
                    r4, Combine(
                        Vector256.Create(-0.5), r2, Vector256.Create(
                            1.0))));
        }
        // Clamping max the same way makes all-zero lanes give 0 over 2 instead of 0 over 0.
        var geometricDenominator = Avx.Max(max, Vector256.Create(1.0));
        // Modes 0 and 1 divide. Modes 2 and 3 multiply by a refined reciprocal of the clamped max,
        // with the one half folded into the geometry constant.
        Vector256<double> scale = reciprocal < 2
            ? delta / (geometricDenominator * Vector256.Create(2.0)) * Vector256.Create(geometry)
            : delta * RefineReciprocal(geometricDenominator, reciprocal == 3) * Vector256.Create(0.5 * geometry);
        cosine = cosineSeries * scale;
        // Only sine takes the extra factor reduced, matching the scalar sine expression.
        sine = sineSeries * reduced * scale;
        return quotient;
    }

    /// <summary>
    /// Forwards unchanged to TryProjectFour; NoInlining keeps this as one separate callable method
    /// with the projection inlined into its body.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal int TryProjectFourCall(
        Vector256<double> r,
        Vector256<double> g,
        Vector256<double> b,
        out Vector256<double> x,
        out Vector256<double> y,
        bool estrin = false,
        int reciprocal = 0,
        bool chebyshev = false) => TryProjectFour(r, g, b, out x, out y, estrin,
        reciprocal, chebyshev);

    /// <summary>
    /// Projects four pixels and returns a failure mask, bit i for lane i. It is 15 when the
    /// instance is unusable and 0 with zero outputs when every lane is gray; otherwise a bit is set
    /// for each lane whose margin check fails. Failed lanes still hold rounded values, so callers
    /// must consult the mask. compact is passed as true.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal int TryProjectFour(
        Vector256<double> r,
        Vector256<double> g,
        Vector256<double> b,
        out Vector256<double> x,
        out Vector256<double> y,
        bool estrin = false,
        int reciprocal = 0,
        bool chebyshev = false)
    {
        x = y = Vector256<double>.Zero;
        if (!usable)
            return 15;
        // MoveMask collects one sign bit per lane, so 15 means r, g and b are equal in all four
        // lanes.
        if (Avx.MoveMask(Avx.And(Avx.CompareEqual(r, g), Avx.CompareEqual(g, b))) == 15)
            return 0;
        var fma = Fma.IsSupported;
        var cosine = Vector256<double>.Zero;
        var sine = Vector256<double>.Zero;
        var quadrants = Vector128<int>.Zero;
        var deltas = Vector128<int>.Zero;
        var inverseDelta = ProjectFour(r, g, b, fma,
            out cosine, out sine, out quadrants,
            out deltas, true, estrin, reciprocal,
            chebyshev);
        // Same rotation as TryFinish done without branches: the low quadrant bit, converted to
        // double and compared with 1, becomes the blend mask that swaps axes.
        var quadrant = Sse2.And(quadrants, Vector128.Create(3));
        var swap = Avx.CompareEqual(
            Avx.ConvertToVector256Double(Sse2.And(quadrant, Vector128.Create(1))),
            Vector256.Create(1.0));
        var projectedX = Avx.BlendVariable(cosine, sine, swap);
        var projectedY = Avx.BlendVariable(sine, cosine, swap);
        // (quadrant + 1) & 2 equals 2 exactly for quadrants 1 and 2, which negate x; quadrant & 2
        // equals 2 for 2 and 3, which negate y.
        var negativeX = Avx.CompareEqual(
            Avx.ConvertToVector256Double(Sse2.And(Sse2.Add(quadrant, Vector128.Create(1)), Vector128.Create(2))),
            Vector256.Create(2.0));
        var negativeY = Avx.CompareEqual(
            Avx.ConvertToVector256Double(Sse2.And(quadrant, Vector128.Create(2))),
            Vector256.Create(2.0));
        // And with -0.0 keeps only the sign bit in selected lanes, and Xor flips the sign there.
        projectedX = Avx.Xor(projectedX, Avx.And(negativeX, Vector256.Create(-0.0)));
        projectedY = Avx.Xor(projectedY, Avx.And(negativeY, Vector256.Create(-0.0)));
        x = Avx.RoundToNearestInteger(projectedX);
        y = Avx.RoundToNearestInteger(projectedY);
        Vector256<double> margin;
        // Same margin as TryFinish, 1e-9 over delta, taken from ProjectFour's reciprocal when one
        // was computed; clamping delta to 1 keeps gray lanes finite.
        if (reciprocal == 0)
        {
            var safeDelta = Avx.ConvertToVector256Double(deltas);
            margin = Vector256.Create(1E-9) / Avx.Max(safeDelta, Vector256.Create(1.0));
        }
        else
            margin = Vector256.Create(1E-9) * inverseDelta;
        var safeMargin = Vector256.Create(geometry) * (Vector256.Create(1E-10) + margin) + Vector256.Create(0.0001);
        // Every bit but the sign bit, so the And yields absolute values.
        var bits = Vector256.Create(BitConverter.Int64BitsToDouble(long.MaxValue));
        // Testing the larger deviation of the two coordinates refuses a lane if either one is near
        // a half.
        var deviation = Avx.Max(Avx.And(projectedX - x, bits), Avx.And(projectedY - y, bits));
        var outside = Avx.Or(
            Avx.CompareGreaterThanOrEqual(safeMargin, Vector256.Create(0.25)),
            Avx.CompareLessThanOrEqual(Vector256.Create(0.5) - deviation, safeMargin));
        return Avx.MoveMask(outside);
    }

    /// <summary>
    /// The hardware estimate has about 12 correct bits and each Newton step roughly doubles that.
    /// Two steps reach about 48 bits, and third adds one more step up to double precision.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<double> RefineReciprocal(Vector256<double> denominator, bool third)
    {
        // Estimate in single precision, then use Newton steps in double.
        var reciprocal = Avx.ConvertToVector256Double(Sse.Reciprocal(
            Avx.ConvertToVector128Single(denominator)));
        reciprocal = Newton(denominator, reciprocal);
        reciprocal = Newton(denominator, reciprocal);
        return third ? Newton(denominator, reciprocal) : reciprocal;
    }

    /// <summary>
    /// One Newton step toward 1/d, r(2 - dr). The FMA form computes the error 1 - dr with one
    /// rounding and adds r times it back to r, which is equal algebraically.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<double> Newton(Vector256<double> d, Vector256<double> r)
    {
        if (!Fma.IsSupported)
            return r * (Vector256.Create(2.0) - d * r);
        return Fma.MultiplyAdd(
            r, Fma.MultiplyAddNegated(d, r, Vector256.Create(1.0)), r);
    }

    /// <summary>
    /// Returns p*z + c, fused into a single rounding when FMA exists, so low bits can differ
    /// between machines with and without FMA.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<double> Combine(
        Vector256<double> p,
        Vector256<double> z,
        Vector256<double> c)
    {
        if (!Fma.IsSupported)
            return p * z + c;
        return Fma.MultiplyAdd(p, z, c);
    }

    /// <summary>
    /// Like Combine with a scalar coefficient, but the caller's flag decides FMA use. It must be
    /// true only where FMA is supported, as TryProjectFour ensures.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<double> Step(
        Vector256<double> p,
        Vector256<double> z,
        double coefficient,
        bool fma)
    {
        if (!fma)
            return p * z + Vector256.Create(coefficient);
        return Fma.MultiplyAdd(p, z, Vector256.Create(coefficient));
    }
}

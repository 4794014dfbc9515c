/*
 * Projects four pixels at a time to vectorscope coordinates in double precision with AVX, on the
 * same axes and scale as NativeFixedVectorscope's HSV mode. TryProjectFour derives the maximum,
 * delta and hue numerator from r, g and b, and passes them to TryProjectRatios. PrepareEight
 * computes the same three quantities as integers for eight 16-bit pixels. TryProjectRatios folds
 * the hue into a quarter turn and evaluates cosine and sine, either by polynomial or by a short
 * series around an anchor angle. It then rotates them into their quadrant, rounds both axes and
 * returns a four-bit mask of lanes whose rounding is undecided.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace BroadcastMonitor.Scopes;

internal readonly struct NativeHsvFusedProjection
{
    /// <summary>
    /// Holds 1/i for i below 65 536, with entry 0 set to 1; it is pinned so the raw address taken
    /// in the constructor stays valid for the gathers.
    /// </summary>
    private static readonly Lazy<double[]> Reciprocals = new(() =>
    {
        double[] values = GC.AllocateUninitializedArray<double>(1 << 16, pinned: true);
        values[0] = 1d;
        for (int i = 1; i < values.Length; i++) values[i] = 1d / i;
        return values;
    });

    /// <summary>
    /// A pixel's saturation times geometry / 2 is its projected length; baseError is the per-unit
    /// error allowance, ten times smaller in tight mode.
    /// </summary>
    private readonly double geometry, anchor, sineAnchor, cosineAnchor, baseError;
    private readonly bool usable, hasAnchor;
    /// <summary>
    /// Zero selects plain division; nonzero only when lookup was requested, the geometry is usable
    /// and AVX2 is present.
    /// </summary>
    private readonly nint reciprocalAddress;

    internal unsafe NativeHsvFusedProjection(int radius, double magnification, bool lookup,
        double anchor = double.NaN, bool tight = false)
    {
        geometry = 2d * radius * magnification * 65_536d;
        baseError = tight ? 1e-11 : 1e-10;
        this.anchor = anchor;
        hasAnchor = double.IsFinite(anchor);
        (sineAnchor, cosineAnchor) = hasAnchor ? Math.SinCos(anchor) : (0d, 0d);
        usable = double.IsFinite(geometry) && geometry >= 0 && geometry < 1_000_000_000;
        reciprocalAddress = usable && lookup && Avx2.IsSupported
            ? (nint)Unsafe.AsPointer(ref Reciprocals.Value[0]) : 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal int TryProjectFour(Vector256<double> r, Vector256<double> g, Vector256<double> b,
        out Vector256<double> x, out Vector256<double> y)
    {
        x = y = Vector256<double>.Zero;
        // Bit i of the result is set when lane i is refused; an unusable geometry refuses all four
        // lanes, and four gray lanes return 0 at the origin.
        if (!usable) return 0b1111;
        if (Avx.MoveMask(Avx.And(Avx.CompareEqual(r, g), Avx.CompareEqual(g, b))) == 0b1111) return 0;
        Vector256<double> maximum = Avx.Max(r, Avx.Max(g, b)), delta = maximum - Avx.Min(r, Avx.Min(g, b));
        // Blue's 4·delta + r − g is the default, green's 2·delta + b − r applies where green is
        // maximal, and red's g − b overrides both, so ties go to red, then green; negative
        // numerators get 6·delta added.
        Vector256<double> numerator = Avx.BlendVariable(delta * Vector256.Create(4.0) + r - g,
            delta * Vector256.Create(2.0) + b - r, Avx.CompareEqual(maximum, g));
        numerator = Avx.BlendVariable(numerator, g - b, Avx.CompareEqual(maximum, r));
        return TryProjectRatios(maximum, delta, numerator + Avx.And(Avx.CompareLessThan(numerator,
            Vector256<double>.Zero), delta * Vector256.Create(6.0)), out x, out y);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal unsafe int TryProjectRatios(Vector256<double> maximum, Vector256<double> delta,
        Vector256<double> numerator, out Vector256<double> x, out Vector256<double> y)
    {
        x = y = Vector256<double>.Zero;
        if (!usable) return 0b1111;
        if (Avx.MoveMask(Avx.CompareEqual(delta, Vector256<double>.Zero)) == 0b1111) return 0;
        // Lanes with delta 0 divide by 1 instead; their scaledInput is 0, so they land at the
        // origin and are refused only if the tolerance reaches 0.25.
        Vector256<double> safeDelta = Avx.Max(delta, Vector256.Create(1.0));
        Vector256<double> safeMaximum = Avx.Max(maximum, Vector256.Create(1.0));
        Vector256<double> scaledInput, tolerance, hue;
        if (reciprocalAddress == 0)
        {
            scaledInput = delta / (safeMaximum * Vector256.Create(2.0)) * Vector256.Create(geometry);
            tolerance = Vector256.Create(geometry) * (Vector256.Create(baseError)
                + Vector256.Create(1e-9) / safeDelta) + Vector256.Create(1e-4);
            // hue is in quarter turns: 1 − 4·numerator / (6·delta), a quarter turn minus the hue
            // fraction, so it lies in (−3, 1].
            hue = Vector256.Create(1d) - numerator / (safeDelta * Vector256.Create(1.5));
        }
        else
        {
            // The gather indexes the table by the value itself, so maximum and delta must be whole
            // numbers below 65 536 on this path.
            Vector256<double> reciprocalDelta = Avx2.GatherVector256((double*)reciprocalAddress,
                Avx.ConvertToVector128Int32(safeDelta), 8);
            Vector256<double> reciprocalMaximum = Avx2.GatherVector256((double*)reciprocalAddress,
                Avx.ConvertToVector128Int32(safeMaximum), 8);
            scaledInput = delta * reciprocalMaximum * Vector256.Create(0.5 * geometry);
            tolerance = Vector256.Create(geometry) * (Vector256.Create(baseError)
                + Vector256.Create(1e-9) * reciprocalDelta) + Vector256.Create(1e-4);
            hue = Vector256.Create(1d) - numerator * reciprocalDelta
                * Vector256.Create(2d / 3d);
        }
        // Rounding to the nearest quarter turn leaves input within ±π/4; sector & 3 gives the
        // quadrant even for negative sectors, as −3 & 3 = 1. Example: pure red has numerator 0,
        // hue 1, quadrant 1, input 0.
        Vector256<double> sector = Avx.RoundToNearestInteger(hue);
        Vector128<int> sectorIndex = Sse2.And(Avx.ConvertToVector128Int32(sector), Vector128.Create(3));
        Vector256<double> input = (hue - sector) * Vector256.Create(Math.PI / 2d);
        Vector256<double> cosine, sine;
        if (hasAnchor)
        {
            Vector256<double> anchorDifference = input - Vector256.Create(anchor);
            // The series is used only when every lane is within 0.01 rad of the anchor; one far
            // lane sends all four through the full polynomials.
            bool smallAnchor = Avx.MoveMask(Avx.CompareLessThanOrEqual(
                Avx.And(anchorDifference, Vector256.Create(BitConverter.Int64BitsToDouble(long.MaxValue))),
                Vector256.Create(0.01d))) == 0b1111;
            if (smallAnchor)
            {
                // Angle addition around the anchor: even and odd are short series for cos and sin
                // of the offset d, so cosine = cos a·cos d − sin a·sin d and sine = sin a·cos d +
                // cos a·sin d.
                Vector256<double> squared = anchorDifference * anchorDifference;
                Vector256<double> odd = anchorDifference * Combine(Vector256.Create(-1d / 6d),
                    squared, Vector256.Create(1d));
                Vector256<double> even = Combine(Combine(Vector256.Create(1d / 24d), squared,
                    Vector256.Create(-0.5d)), squared, Vector256.Create(1d));
                cosine = (Vector256.Create(cosineAnchor) * even
                    - Vector256.Create(sineAnchor) * odd) * scaledInput;
                sine = (Vector256.Create(sineAnchor) * even
                    + Vector256.Create(cosineAnchor) * odd) * scaledInput;
            }
            else
            {
                // Both polynomials are even in input, evaluated from input², input⁴ and input⁸;
                // sin is multiplied by input afterwards.
                Vector256<double> squared = input * input, p2 = squared * squared,
                    p4 = p2 * p2;
                Vector256<double> sin = Combine(Combine(Vector256.Create(1.6059043836821613e-10), p2,
                    Combine(Vector256.Create(-2.505210838544172e-08), squared,
                    Vector256.Create(2.7557319223985893e-06))), p4, Combine(Combine(
                    Vector256.Create(-0.0001984126984126984), squared,
                    Vector256.Create(0.008333333333333333)), p2, Combine(
                    Vector256.Create(-0.16666666666666666), squared, Vector256.Create(1d))));
                Vector256<double> cos = Combine(Combine(Vector256.Create(2.08767569878681e-09), p2,
                    Combine(Vector256.Create(-2.755731922398589e-07), squared,
                    Vector256.Create(2.48015873015873e-05))), p4, Combine(Combine(
                    Vector256.Create(-0.001388888888888889), squared,
                    Vector256.Create(0.041666666666666664)), p2, Combine(Vector256.Create(-0.5),
                    squared, Vector256.Create(1d))));
                cosine = cos * scaledInput;
                sine = input * sin * scaledInput;
            }
        }
        else
        {
            // The same polynomials as the far-from-anchor branch, used whenever no anchor was
            // given.
            Vector256<double> squared = input * input, p2 = squared * squared,
                p4 = p2 * p2;
            Vector256<double> sin = Combine(Combine(Vector256.Create(1.6059043836821613e-10), p2,
                Combine(Vector256.Create(-2.505210838544172e-08), squared,
                Vector256.Create(2.7557319223985893e-06))), p4, Combine(Combine(
                Vector256.Create(-0.0001984126984126984), squared,
                Vector256.Create(0.008333333333333333)), p2, Combine(
                Vector256.Create(-0.16666666666666666), squared, Vector256.Create(1d))));
            Vector256<double> cos = Combine(Combine(Vector256.Create(2.08767569878681e-09), p2,
                Combine(Vector256.Create(-2.755731922398589e-07), squared,
                Vector256.Create(2.48015873015873e-05))), p4, Combine(Combine(
                Vector256.Create(-0.001388888888888889), squared,
                Vector256.Create(0.041666666666666664)), p2, Combine(Vector256.Create(-0.5),
                squared, Vector256.Create(1d))));
            cosine = cos * scaledInput;
            sine = input * sin * scaledInput;
        }
        // Quadrant k rotates (cos, sin) of the residual: odd k swaps them, the sign bit of x flips
        // for k = 1 or 2 and of y for k = 2 or 3. For pure red, k = 1 gives x = −0 and y =
        // geometry / 2.
        Vector256<double> oddSector = Avx.CompareEqual(Avx.ConvertToVector256Double(
            Sse2.And(sectorIndex, Vector128.Create(1))), Vector256.Create(1d));
        Vector256<double> pendingX = Avx.BlendVariable(cosine, sine, oddSector);
        Vector256<double> pendingY = Avx.BlendVariable(sine, cosine, oddSector);
        pendingX = Avx.Xor(pendingX, Avx.And(Avx.CompareEqual(Avx.ConvertToVector256Double(
            Sse2.And(Sse2.Add(sectorIndex, Vector128.Create(1)), Vector128.Create(2))),
            Vector256.Create(2d)), Vector256.Create(-0.0d)));
        pendingY = Avx.Xor(pendingY, Avx.And(Avx.CompareEqual(Avx.ConvertToVector256Double(
            Sse2.And(sectorIndex, Vector128.Create(2))), Vector256.Create(2d)),
            Vector256.Create(-0.0d)));
        // Rounding is to nearest with ties to even; roundingDistance is the larger absolute
        // residual of the two axes.
        x = Avx.RoundToNearestInteger(pendingX);
        y = Avx.RoundToNearestInteger(pendingY);
        Vector256<double> rounding = Vector256.Create(BitConverter.Int64BitsToDouble(long.MaxValue));
        Vector256<double> roundingDistance = Avx.Max(Avx.And(pendingX - x, rounding),
            Avx.And(pendingY - y, rounding));
        // A lane is refused when its tolerance reaches 0.25 or either axis lies within tolerance
        // of a half-way tie.
        return Avx.MoveMask(Avx.Or(Avx.CompareGreaterThanOrEqual(tolerance, Vector256.Create(.25)),
            Avx.CompareLessThanOrEqual(Vector256.Create(.5) - roundingDistance, tolerance)));
    }

    /// <summary>
    /// Channels are widened to 32 bits, so 4·delta and the sums cannot overflow; the 6·delta wrap
    /// is built from two shifts, and the blend order makes ties go to red, then green.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static void PrepareEight(Vector128<ushort> r, Vector128<ushort> g, Vector128<ushort> b,
        out Vector256<int> maximum, out Vector256<int> delta, out Vector256<int> numerator)
    {
        Vector256<int> red = Avx2.ConvertToVector256Int32(r), green = Avx2.ConvertToVector256Int32(g),
            blue = Avx2.ConvertToVector256Int32(b);
        maximum = Avx2.Max(red, Avx2.Max(green, blue));
        delta = maximum - Avx2.Min(red, Avx2.Min(green, blue));
        numerator = Avx2.BlendVariable(Avx2.ShiftLeftLogical(delta, 2) + red - green,
            Avx2.ShiftLeftLogical(delta, 1) + blue - red, Avx2.CompareEqual(maximum, green));
        numerator = Avx2.BlendVariable(numerator, green - blue, Avx2.CompareEqual(maximum, red));
        numerator += Avx2.And(Avx2.CompareGreaterThan(Vector256<int>.Zero, numerator),
            Avx2.ShiftLeftLogical(delta, 2) + Avx2.ShiftLeftLogical(delta, 1));
    }

    /// <summary>
    /// Uses a fused multiply-add when the CPU has FMA, otherwise a separate multiply and add, so
    /// the last bits of results can differ between machines.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<double> Combine(Vector256<double> product,
        Vector256<double> z, Vector256<double> constant)
        => Fma.IsSupported ? Fma.MultiplyAdd(product, z, constant)
            : product * z + constant;
}

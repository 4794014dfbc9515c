/*
 * Converts eight RGB lanes at once to a fixed-point hue (256 steps per sextant, 1536 per turn) and
 * a rounded saturation, and turns a hue back into fully saturated RGB. Convert and ConvertExtended
 * share Hue, which also returns maximum and chroma for the saturation ratio. Convert divides with
 * the corrected integer Divide, and ConvertExtended divides with doubles.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace BroadcastMonitor.Scopes;

/// <summary>Packed HSV conversion matching the scalar code's truncating ratios and wrapped hue.</summary>
internal static class HsvSimd {
    /// <summary>
    /// Computes n / 255 as (n + 1 + (n &gt;&gt; 8)) &gt;&gt; 8. For example, 65025 gives (65025 + 1
    /// + 254) &gt;&gt; 8 = 255. The shifts are logical, so n must be non-negative.
    /// </summary>
    internal static Vector256<int> DivideBy255(Vector256<int> numerator) => Avx2.ShiftRightLogical(
        numerator + Vector256.Create(1) + Avx2.ShiftRightLogical(numerator, 8), 8);

    /// <summary>Truncating integer ratios, refined to the real quotient without dividing by zero.</summary>
    public static Vector256<int> Divide(Vector256<int> numerator, Vector256<int> denominator) {
        denominator = Avx2.Max(denominator, Vector256.Create(1));
        Vector256<int> estimate = Avx.ConvertToVector256Int32WithTruncation(Avx.Divide(
            Avx.ConvertToVector256Single(numerator), Avx.ConvertToVector256Single(denominator)));
        Vector256<int> remainder = numerator - Avx2.MultiplyLow(estimate, denominator);
        // The float quotient can be one off for large operands. A negative remainder means the
        // estimate is one too large, and adding the all-ones mask (-1) decrements those lanes.
        estimate += Avx2.CompareGreaterThan(Vector256<int>.Zero, remainder);
        remainder = numerator - Avx2.MultiplyLow(estimate, denominator);
        // A remainder at or above the denominator means the estimate is one too small, so
        // subtracting -1 increments it. For example, 7 / 2 stays 3 with remainder 1.
        return estimate - Avx2.CompareGreaterThan(remainder, denominator - Vector256.Create(1));
    }

    /// <summary>Fixed-point sextant hue and rounded saturation scaled by the given factor.</summary>
    public static void Convert(Vector256<int> r, Vector256<int> g, Vector256<int> b, int scale,
            out Vector256<int> hue, out Vector256<int> saturation) {
        hue = Hue(r, g, b, out Vector256<int> maximum, out Vector256<int> chroma);
        // Adding half the maximum rounds to nearest. RGB (200, 100, 50) with scale 255 gives (150
        // * 255 + 100) / 200 = 191.
        saturation = Divide(Avx2.MultiplyLow(chroma, Vector256.Create(scale)) + Avx2.ShiftRightLogical(maximum, 1), maximum);
    }

    /// <summary>Saturation through exact double division for overshoot code values, with negative values clamped.</summary>
    internal static void ConvertExtended(Vector256<int> r, Vector256<int> g, Vector256<int> b, out Vector256<int> hue,
            out Vector256<int> saturation) {
        Vector256<int> zero = Vector256<int>.Zero;
        hue = Hue(Avx2.Max(r, zero), Avx2.Max(g, zero), Avx2.Max(b, zero), out Vector256<int> maximum,
            out Vector256<int> chroma);
        Vector256<int> half = Avx2.ShiftRightLogical(maximum, 1);
        // Half is taken before this clamp, so a black lane computes (0 + 0) / 1 = 0.
        maximum = Avx2.Max(maximum, Vector256.Create(1));
        saturation = Vector256.Create(
            WideSaturation(chroma.GetLower(), half.GetLower(), maximum.GetLower()),
            WideSaturation(chroma.GetUpper(), half.GetUpper(), maximum.GetUpper()));
    }

    /// <summary>
    /// Doubles keep chroma * 32768 exact where 32-bit products of overshoot values would wrap.
    /// Chroma 100 and maximum 200 give (3276800 + 100) / 200, truncated to 16384.
    /// </summary>
    private static Vector128<int> WideSaturation(Vector128<int> chroma, Vector128<int> half, Vector128<int> maximum) =>
        Avx.ConvertToVector128Int32WithTruncation(Avx.Divide(
            Avx.ConvertToVector256Double(chroma) * Vector256.Create(32768.0) +
            Avx.ConvertToVector256Double(half), Avx.ConvertToVector256Double(maximum)));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<int> Hue(Vector256<int> r, Vector256<int> g, Vector256<int> b,
            out Vector256<int> maximum, out Vector256<int> chroma) {
        maximum = Avx2.Max(r, Avx2.Max(g, b));
        Vector256<int> minimum = Avx2.Min(r, Avx2.Min(g, b));
        chroma = maximum - minimum;
        Vector256<int> redMaximum = Avx2.CompareEqual(maximum, r);
        Vector256<int> greenMaximum = Avx2.CompareEqual(maximum, g);
        // Picks the component difference for the maximum channel. On ties, red wins over green and
        // green wins over blue.
        Vector256<int> redHue = Avx2.BlendVariable(r - g, b - r, greenMaximum);
        redHue = Avx2.BlendVariable(redHue, g - b, redMaximum);
        // Sextant offsets are 0 for a red maximum, 512 for green and 1024 for blue; the AndNot
        // zeroes the red lanes.
        Vector256<int> initial = Avx2.BlendVariable(Vector256.Create(2 * 128 * 4),
            Vector256.Create(128 * 4), greenMaximum);
        initial = Avx2.AndNot(redMaximum, initial);
        // Rounds |difference| * 256 / chroma, then Sign restores the difference's sign. RGB (200,
        // 100, 50) gives (12800 + 75) / 150 = 85, while (200, 50, 100) gives -85, which is wrapped
        // below to 1451.
        Vector256<int> segment = Divide(Vector256.AsInt32(
            Avx2.ShiftLeftLogical(Avx2.Abs(redHue), 8)) + Avx2.ShiftRightLogical(chroma, 1), chroma);
        Vector256<int> hue = initial + Avx2.Sign(segment, redHue);
        // Folds results into 0 to 1535, after which zero-chroma lanes become hue 0.
        hue += Avx2.CompareGreaterThan(Vector256<int>.Zero, hue) & Vector256.Create(6 * 256);
        hue -= Avx2.CompareGreaterThan(hue, Vector256.Create(6 * 256 - 1)) & Vector256.Create(6 * 256);
        return Avx2.AndNot(Avx2.CompareEqual(chroma, Vector256<int>.Zero), hue);
    }

    /// <summary>Eight six-sextant fixed-point RGB conversions selected by masks.</summary>
    public static void Color(Vector256<int> hue, out Vector256<int> r, out Vector256<int> g, out Vector256<int> b) {
        Vector256<int> sextant = Avx2.ShiftRightLogical(hue, 8);
        Vector256<int> remainder = hue & Vector256.Create(255);
        Vector256<int> full = Vector256.Create(255);
        Vector256<int> s0 = Avx2.CompareEqual(sextant, Vector256<int>.Zero);
        Vector256<int> s1 = Avx2.CompareEqual(sextant, Vector256.Create(1));
        Vector256<int> s2 = Avx2.CompareEqual(sextant, Vector256.Create(2));
        Vector256<int> s3 = Avx2.CompareEqual(sextant, Vector256.Create(3));
        Vector256<int> s4 = Avx2.CompareEqual(sextant, Vector256.Create(4));
        Vector256<int> s5 = Avx2.CompareEqual(sextant, Vector256.Create(5));
        // Minus binds tighter than &, so s1 & full - remainder selects the falling ramp 255 -
        // remainder. Hue 1451 is sextant 5 with remainder 171, giving (255, 0, 84). A hue outside
        // 0 to 1535 matches no mask and yields black.
        r = (s0 | s5) & full | s1 & full - remainder | s4 & remainder;
        g = (s1 | s2) & full | s0 & remainder | s3 & full - remainder;
        b = (s3 | s4) & full | s2 & remainder | s5 & full - remainder;
    }
}

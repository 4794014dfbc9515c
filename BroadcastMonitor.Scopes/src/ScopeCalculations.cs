/*
 * Shared fixed-point colour maths for the scopes, where 1.0 is stored as Precision. It caches
 * tables per transfer function and input scale that turn integer codes into linear light, converts
 * RGB codes to luma and to Cb/Cr centred on half of Precision, and converts RGB to hue and
 * saturation. Each conversion has a scalar form and AVX vector forms that apply the same formulas
 * lane by lane.
 */
using System.Windows;
using System.Linq;

namespace BroadcastMonitor.Scopes;

internal static class ScopeCalculations
{
    /// <summary>
    /// The fixed-point unit: full scale is stored as 32768 and mid-scale as 16384.
    /// </summary>
    internal const int Precision = 32768;
    /// <summary>
    /// Keys are the transfer function and the input scale, and entries live for the whole process.
    /// The same array is returned to every caller, so writing into one would change results
    /// everywhere.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(BroadcastMonitor.Core.VideoTransferFunction Transfer, int InputScale), float[]> Linear = new();
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(BroadcastMonitor.Core.VideoTransferFunction Transfer, int InputScale), int[]> LinearCodes = new();

    /// <summary>
    /// Entry i holds the decoded value of i / inputScale, so there are inputScale + 1 entries and
    /// both 0 and full scale can be indexed; inputScale 1023 gives 1024 floats.
    /// </summary>
    internal static float[] LinearTable(BroadcastMonitor.Core.VideoTransferFunction transfer, int inputScale) =>
        Linear.GetOrAdd((transfer, inputScale), static key => Enumerable.Range(0, key.InputScale + 1)
            .Select(code => (float)VideoInspectionAnalysis.Decode(code / (double)key.InputScale, key.Transfer))
            .ToArray());
    /// <summary>
    /// Each float entry times Precision, rounded with Math.Round's default to-even midpoint rule,
    /// so a linear value of 0.5 becomes 16384.
    /// </summary>
    internal static int[] LinearCodeTable(BroadcastMonitor.Core.VideoTransferFunction transfer, int inputScale) =>
        LinearCodes.GetOrAdd((transfer, inputScale), static key => LinearTable(key.Transfer, key.InputScale).Select(value => (int)Math.Round(value * Precision)).ToArray());
    /// <summary>
    /// Rounds half up without clamping: 0.5 gives 16384, while negative or above-1 values fall
    /// outside 0..Precision.
    /// </summary>
    internal static int Plot(float value) => (int)MathF.Floor(value * Precision + 0.5f);
    /// <summary>
    /// The three weights sum to 65536, so lumaCode is a weighted average in input code units. Each
    /// difference is divided by inputScale, offset by 0.5, scaled and clamped to 0..Precision. Any
    /// grey gives cb = cr = 16384, and pure blue (b = inputScale, r = g = 0) gives cb 32768.
    /// </summary>
    internal static void Chroma(int r, int g, int b, int inputScale, out int y, out int cr, out int cb)
    {
        y = ComponentReader.DerivedLuma(r, g, b, inputScale);
        var lumaCode = (13933.0 * r + 46871.0 * g + 4732.0 * b) / 65536.0;
        cb = (int)Math.Clamp(Math.Floor((0.5 + (b - lumaCode) * (35318.0 / (65536.0 * inputScale))) * Precision + 0.5), 0, Precision);
        cr = (int)Math.Clamp(Math.Floor((0.5 + (r - lumaCode) * (41615.0 / (65536.0 * inputScale))) * Precision + 0.5), 0, Precision);
    }
    /// <summary>
    /// Eight-pixel form of the scalar overload. It issues Avx instructions directly, so it may only
    /// run where Avx is available.
    /// </summary>
    internal static void Chroma(
        System.Runtime.Intrinsics.Vector256<int> r,
        System.Runtime.Intrinsics.Vector256<int> g,
        System.Runtime.Intrinsics.Vector256<int> b,
        int inputScale,
        out System.Runtime.Intrinsics.Vector256<int> y,
        out System.Runtime.Intrinsics.Vector256<int> cr,
        out System.Runtime.Intrinsics.Vector256<int> cb)
    {
        // Handles four lanes at a time because a 256-bit register holds four doubles. The red flag
        // selects the Cr weight and source, otherwise Cb. Floor, then clamp, then truncate
        // reproduces the scalar rounding.
        System.Runtime.Intrinsics.Vector128<int> Four(
            System.Runtime.Intrinsics.Vector128<int> rc,
            System.Runtime.Intrinsics.Vector128<int> gc,
            System.Runtime.Intrinsics.Vector128<int> bc,
            bool red)
        {
            var rd = System.Runtime.Intrinsics.X86.Avx.ConvertToVector256Double(rc);
            var gd = System.Runtime.Intrinsics.X86.Avx.ConvertToVector256Double(gc);
            var bd = System.Runtime.Intrinsics.X86.Avx.ConvertToVector256Double(bc);
            var lumaCode = (rd * System.Runtime.Intrinsics.Vector256.Create(13933.0) + gd * System.Runtime.Intrinsics.Vector256.Create(46871.0) + bd * System.Runtime.Intrinsics.Vector256.Create(4732.0)) / System.Runtime.Intrinsics.Vector256.Create(65536.0);
            return System.Runtime.Intrinsics.X86.Avx.ConvertToVector128Int32WithTruncation(
                System.Runtime.Intrinsics.X86.Avx.Min(System.Runtime.Intrinsics.X86.Avx.Max(
                    System.Runtime.Intrinsics.X86.Avx.Floor((System.Runtime.Intrinsics.Vector256.Create(0.5) +
                        ((red ? rd : bd) - lumaCode) * System.Runtime.Intrinsics.Vector256.Create((red ? 41615.0 : 35318.0) / (65536.0 * inputScale))) *
                        System.Runtime.Intrinsics.Vector256.Create(32768.0) + System.Runtime.Intrinsics.Vector256.Create(0.5)),
                    System.Runtime.Intrinsics.Vector256<double>.Zero),
                    System.Runtime.Intrinsics.Vector256.Create(32768.0)));
        }
        // The weighted sum reaches 65536 * inputScale, which overflows int at inputScale 32768, so
        // that scale takes the separate path. Otherwise adding inputScale, half the divisor,
        // rounds to nearest if the division truncates: inputScale 1023 with r = g = b = 1023 gives
        // 32768.
        y = inputScale == Precision
            ? ComponentExtendedLevels.Luma(r, g, b)
            : HsvSimd.Divide(r * System.Runtime.Intrinsics.Vector256.Create(13933) + g * System.Runtime.Intrinsics.Vector256.Create(46871) + b * System.Runtime.Intrinsics.Vector256.Create(4732) + System.Runtime.Intrinsics.Vector256.Create(inputScale), System.Runtime.Intrinsics.Vector256.Create(2 * inputScale));
        cr = System.Runtime.Intrinsics.Vector256.Create(
            Four(System.Runtime.Intrinsics.Vector256.GetLower(r), System.Runtime.Intrinsics.Vector256.GetLower(g), System.Runtime.Intrinsics.Vector256.GetLower(b), true),
            Four(System.Runtime.Intrinsics.Vector256.GetUpper(r), System.Runtime.Intrinsics.Vector256.GetUpper(g), System.Runtime.Intrinsics.Vector256.GetUpper(b), true));
        cb = System.Runtime.Intrinsics.Vector256.Create(
            Four(System.Runtime.Intrinsics.Vector256.GetLower(r), System.Runtime.Intrinsics.Vector256.GetLower(g), System.Runtime.Intrinsics.Vector256.GetLower(b), false),
            Four(System.Runtime.Intrinsics.Vector256.GetUpper(r), System.Runtime.Intrinsics.Vector256.GetUpper(g), System.Runtime.Intrinsics.Vector256.GetUpper(b), false));
    }
    /// <summary>
    /// Negative inputs count as 0, and grey or black returns 0 for both outputs. The largest
    /// component picks the sector, red before green before blue on ties, and long arithmetic keeps
    /// numerator * Precision from overflowing. Yellow (1023, 1023, 0) gives hue 5461 and saturation
    /// 32768. Magenta (1023, 0, 1023) has numerator -1023, which wraps up by 6138 to 5115 and gives
    /// hue 27307.
    /// </summary>
    internal static void Hsv(int red, int green, int blue, out int hue, out int saturation)
    {
        red = Math.Max(0, red); green = Math.Max(0, green); blue = Math.Max(0, blue);
        var max = Math.Max(red, Math.Max(green, blue));
        var delta = max - Math.Min(red, Math.Min(green, blue));
        if (delta == 0) { hue = saturation = 0; return; }
        var delta2 = max == red ? green - blue : max == green ? blue - red : red - green;
        var band = max == red ? 0 : max == green ? 2 : 4;
        var denominator = 6L * delta;
        var numerator = band * (long)delta + delta2;
        if (numerator < 0) numerator += denominator;
        // The modulo turns a hue that rounds up to a full turn into 0.
        hue = (int)((numerator * Precision + denominator / 2) / denominator) % Precision;
        saturation = (int)((delta * (long)Precision + max / 2) / max);
    }
    /// <summary>
    /// Passes each four-lane half to the 128-bit overload and rejoins the results in lane order.
    /// </summary>
    internal static void Hsv(
        System.Runtime.Intrinsics.Vector256<int> r,
        System.Runtime.Intrinsics.Vector256<int> g,
        System.Runtime.Intrinsics.Vector256<int> b,
        out System.Runtime.Intrinsics.Vector256<int> hue,
        out System.Runtime.Intrinsics.Vector256<int> saturation)
    {
        Hsv(System.Runtime.Intrinsics.Vector256.GetLower(r), System.Runtime.Intrinsics.Vector256.GetLower(g), System.Runtime.Intrinsics.Vector256.GetLower(b), out var lowerHue, out var lowerSaturation);
        Hsv(System.Runtime.Intrinsics.Vector256.GetUpper(r), System.Runtime.Intrinsics.Vector256.GetUpper(g), System.Runtime.Intrinsics.Vector256.GetUpper(b), out var upperHue, out var upperSaturation);
        hue = System.Runtime.Intrinsics.Vector256.Create(lowerHue, upperHue);
        saturation = System.Runtime.Intrinsics.Vector256.Create(lowerSaturation, upperSaturation);
    }
    /// <summary>
    /// Branch-free form of the scalar overload. Compare masks replace the sector tests, and the red
    /// mask is applied last so that red wins ties as in the scalar code.
    /// </summary>
    internal static void Hsv(
        System.Runtime.Intrinsics.Vector128<int> rc,
        System.Runtime.Intrinsics.Vector128<int> gc,
        System.Runtime.Intrinsics.Vector128<int> bc,
        out System.Runtime.Intrinsics.Vector128<int> hue,
        out System.Runtime.Intrinsics.Vector128<int> saturation)
    {
        var zero = System.Runtime.Intrinsics.Vector256<double>.Zero;
        var one = System.Runtime.Intrinsics.Vector256.Create(1.0);
        var precision = System.Runtime.Intrinsics.Vector256.Create((double)Precision);
        // Normalize unexpected signed code-space.
        var red = System.Runtime.Intrinsics.X86.Avx.Max(System.Runtime.Intrinsics.X86.Avx.ConvertToVector256Double(rc), zero);
        var green = System.Runtime.Intrinsics.X86.Avx.Max(System.Runtime.Intrinsics.X86.Avx.ConvertToVector256Double(gc), zero);
        var blue = System.Runtime.Intrinsics.X86.Avx.Max(System.Runtime.Intrinsics.X86.Avx.ConvertToVector256Double(bc), zero);
        var max = System.Runtime.Intrinsics.X86.Avx.Max(red, System.Runtime.Intrinsics.X86.Avx.Max(green, blue));
        var delta = max - System.Runtime.Intrinsics.X86.Avx.Min(red, System.Runtime.Intrinsics.X86.Avx.Min(green, blue));
        var redWins = System.Runtime.Intrinsics.X86.Avx.CompareEqual(max, red);
        var greenWins = System.Runtime.Intrinsics.X86.Avx.CompareEqual(max, green);
        var delta2 = System.Runtime.Intrinsics.X86.Avx.BlendVariable(red - green, blue - red, greenWins);
        delta2 = System.Runtime.Intrinsics.X86.Avx.BlendVariable(delta2, green - blue, redWins);
        // Band is 4, or 2 where green is largest, and the next line clears it to 0 where red is
        // largest.
        var band = System.Runtime.Intrinsics.X86.Avx.BlendVariable(System.Runtime.Intrinsics.Vector256.Create(4.0), System.Runtime.Intrinsics.Vector256.Create(2.0), greenWins);
        band = System.Runtime.Intrinsics.X86.Avx.AndNot(redWins, band);
        var denominator = delta * System.Runtime.Intrinsics.Vector256.Create(6.0);
        var numerator = band * delta + delta2;
        // The masked denominator wraps negative numerators. Dividing by at least 1 keeps grey
        // lanes, whose delta and numerator are both 0, at hue 0 instead of 0/0.
        var hueValue = System.Runtime.Intrinsics.X86.Avx.Floor(
            ((numerator + System.Runtime.Intrinsics.X86.Avx.And(System.Runtime.Intrinsics.X86.Avx.CompareLessThan(numerator, zero), denominator)) * precision + denominator * System.Runtime.Intrinsics.Vector256.Create(0.5)) /
            System.Runtime.Intrinsics.X86.Avx.Max(denominator, one));
        // Zeroes lanes that rounded to exactly Precision, matching the scalar modulo; the fraction
        // is below 1, so no lane can go higher.
        hueValue = System.Runtime.Intrinsics.X86.Avx.AndNot(System.Runtime.Intrinsics.X86.Avx.CompareEqual(hueValue, precision), hueValue);
        hue = System.Runtime.Intrinsics.X86.Avx.ConvertToVector128Int32WithTruncation(hueValue);
        // Rounds like the scalar saturation, and a divisor of at least 1 makes black give 0.
        saturation = System.Runtime.Intrinsics.X86.Avx.ConvertToVector128Int32WithTruncation(System.Runtime.Intrinsics.X86.Avx.Floor((delta * precision + max * System.Runtime.Intrinsics.Vector256.Create(0.5)) / System.Runtime.Intrinsics.X86.Avx.Max(max, one)));
    }
}

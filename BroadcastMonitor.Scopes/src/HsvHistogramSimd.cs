/*
 * Converts eight pixels of an extended-range float or 16-bit BGRA row into hue, saturation and
 * value levels on 0..65535 with AVX, following HsvHistogramMode's scalar conversion. Channels are
 * read as single floats and split into two halves of four. Each half is widened to double for the
 * HSV arithmetic, as the scalar path also works in double.
 */
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>Exact HSV acquisition for extended-range x86 rasters.</summary>
internal static class HsvHistogramSimd
{
    internal static void ReadExtended(ReadOnlySpan<byte> row, int x,
        VideoPixelFormat format, out Vector256<int> hue, out Vector256<int> saturation,
        out Vector256<int> value)
    {
        Vector256<float> red = default, green = default, blue = default;
        if (format == VideoPixelFormat.BgraFloat)
        {
            PackedRgbSimd.ReadFloatChannels(row, x, out red, out green, out blue);
        }
        else
        {
            Vector256<int> r = default, g = default, b = default;
            PackedRgbSimd.ReadBgra16Codes(row, x, out r, out g, out b);
            // 16-bit codes scale so that 32768 reads as 1.0; larger codes are clamped to 1 later.
            Vector256<float> scale = Vector256.Create(1f / 32768);
            red = Avx.ConvertToVector256Single(r) * scale;
            green = Avx.ConvertToVector256Single(g) * scale;
            blue = Avx.ConvertToVector256Single(b) * scale;
        }

        // The lower half holds pixels x..x+3 and the upper half x+4..x+7, recombined in that
        // order.
        Convert(red.GetLower(), green.GetLower(), blue.GetLower(), out Vector128<int> hue0,
            out Vector128<int> saturation0, out Vector128<int> value0);
        Convert(red.GetUpper(), green.GetUpper(), blue.GetUpper(), out Vector128<int> hue1,
            out Vector128<int> saturation1, out Vector128<int> value1);
        hue = Vector256.Create(hue0, hue1);
        saturation = Vector256.Create(saturation0, saturation1);
        value = Vector256.Create(value0, value1);
    }

    private static void Convert(Vector128<float> r, Vector128<float> g, Vector128<float> b,
        out Vector128<int> hue, out Vector128<int> saturation, out Vector128<int> value)
    {
        Vector256<double> zero = Vector256<double>.Zero;
        Vector256<double> scale = Vector256.Create((double)ushort.MaxValue);
        Vector256<double> red = Bounded(r), green = Bounded(g), blue = Bounded(b);
        Vector256<double> max = Avx.Max(red, Avx.Max(green, blue));
        Vector256<double> delta = max - Avx.Min(red, Avx.Min(green, blue));
        Vector256<double> redIsMax = Avx.CompareEqual(red, max);
        Vector256<double> greenIsMax = Avx.CompareEqual(green, max);
        // Red wins ties over green and green over blue, the same order as HsvHue.FromBoundedRgb;
        // the offsets 0, 2 and 4 then pick the matching sector.
        Vector256<double> raw = Avx.BlendVariable(
            Avx.BlendVariable(red - green, blue - red, greenIsMax),
            green - blue, redIsMax);
        Vector256<double> hueUnit = Avx.BlendVariable(
            Avx.BlendVariable(Vector256.Create(4.0), Vector256.Create(2.0), greenIsMax),
            zero, redIsMax) + Avx.Divide(raw, delta);
        hueUnit = hueUnit * Vector256.Create(60.0);
        Vector256<double> turns = Vector256.Create(360.0);
        hueUnit = Avx.BlendVariable(hueUnit,
            hueUnit + turns, Avx.CompareLessThan(hueUnit, zero));
        // And with a comparison mask keeps lanes where delta is non-zero and turns grey lanes into
        // +0.0, giving hue 0 as the scalar path does; saturation is masked the same way where max
        // is 0.
        hueUnit = Avx.And(hueUnit, Avx.CompareNotEqual(delta, zero));
        Vector256<double> saturationUnit = Avx.And(
            Avx.Divide(delta, max), Avx.CompareNotEqual(max, zero));
        hue = Round((hueUnit / turns) * scale);
        saturation = Round(saturationUnit * scale);
        value = Round(max * scale);
    }

    /// <summary>
    /// Max returns its second operand when either input is NaN, so NaN becomes 0 before the clamp
    /// to 1, like the scalar Bound.
    /// </summary>
    private static Vector256<double> Bounded(Vector128<float> value) =>
        Avx.Min(Avx.Max(Avx.ConvertToVector256Double(value), Vector256<double>.Zero),
            Vector256.Create(1d));
    /// <summary>
    /// RoundToNearestInteger rounds ties to even, like Math.Round's default, so the truncating
    /// conversion only sees whole numbers.
    /// </summary>
    private static Vector128<int> Round(Vector256<double> levels) =>
        Avx.ConvertToVector128Int32WithTruncation(Avx.RoundToNearestInteger(levels));
}

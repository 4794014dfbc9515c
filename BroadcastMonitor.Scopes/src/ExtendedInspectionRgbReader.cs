/*
 * Splits one row of a high-bit-depth RGB frame into separate red, green and blue double arrays,
 * one entry per pixel. It can also map limited-range values to full range with (v * 256 - 16) /
 * 219. Planar Gbrp16 goes pixel by pixel through ExtendedRgbReader. Packed Bgra16 and every other
 * format, read as four floats per pixel, are decoded straight from the row bytes, where an AVX2
 * path converts four pixels per step and a scalar loop finishes the rest. Each channel array must
 * hold at least frame.Width entries.
 */
namespace BroadcastMonitor.Scopes;

using System.Runtime.InteropServices;
using BroadcastMonitor.Core;

internal static class ExtendedInspectionRgbReader
{
    internal static void Read(VideoFrame frame, ReadOnlySpan<byte> row,
        double[] red, double[] green, double[] blue, bool simd, bool useSignalRange = false)
    {
        // The range mapping applies only when the caller asks for signal range and the frame is
        // tagged limited; otherwise values pass through unchanged.
        bool limited = useSignalRange && frame.CodeRange == VideoCodeRange.Limited;
        if (frame.PixelFormat == VideoPixelFormat.Gbrp16)
        {
            for (int x = 0; x < frame.Width; x++)
            {
                ExtendedRgbReader.ReadNormalized(frame, row, x, frame.PixelFormat,
                    out double r, out double g, out double b, out _);
                // Example: r = 16/256 maps to 0, and r = 235/256 maps to (235 - 16) / 219 = 1.
                red[x] = limited ? (r * 256 - 16) / 219 : r;
                green[x] = limited ? (g * 256 - 16) / 219 : g;
                blue[x] = limited ? (b * 256 - 16) / 219 : b;
            }
        }
        else if (frame.PixelFormat == VideoPixelFormat.Bgra16)
            Read16(row[..checked(frame.Width * 8)], red, green, blue, limited, simd);
        else
            ReadFloat(row[..checked(frame.Width * 16)], red, green, blue, limited, simd);
    }

    private static void Read16(ReadOnlySpan<byte> row,
        double[] red, double[] green, double[] blue, bool limited, bool simd)
    {
        // Each pixel is one 64-bit word: blue in bits 0 to 15, green in 16 to 31, red in 32 to 47;
        // the top 16 bits are never read.
        var words = MemoryMarshal.Cast<byte, ulong>(row);
        int x = 0;
        if (simd && System.Runtime.Intrinsics.X86.Avx2.IsSupported)
        {
            // The index vector named r gathers the even 32-bit lanes of four words (blue low,
            // green high); g gathers the odd lanes, whose low 16 bits are red.
            var r = System.Runtime.Intrinsics.Vector256.Create(0, 2, 4, 6, 0, 0, 0, 0);
            var g = System.Runtime.Intrinsics.Vector256.Create(1, 3, 5, 7, 0, 0, 0, 0);
            var mask = System.Runtime.Intrinsics.Vector128.Create(0xffffu);
            // Same divisor as the scalar loop, so both paths agree: 16384 gives 0.5 and 32768
            // gives 1.0.
            var scale = System.Runtime.Intrinsics.Vector256.Create(1.0 / 32768);
            ref ulong w = ref MemoryMarshal.GetReference(words);
            // Each pass loads four words (32 bytes); the loop stops while at least four remain,
            // and the scalar loop below handles the remainder.
            for (; x <= words.Length - 4; x += 4)
            {
                var pair = System.Runtime.Intrinsics.Vector256.LoadUnsafe(ref w, (nuint)x);
                var rw = System.Runtime.Intrinsics.Vector256.GetLower(
                    System.Runtime.Intrinsics.X86.Avx2.PermuteVar8x32(System.Runtime.Intrinsics.Vector256.AsInt32(pair), r));
                var gw = System.Runtime.Intrinsics.Vector256.GetLower(
                    System.Runtime.Intrinsics.X86.Avx2.PermuteVar8x32(System.Runtime.Intrinsics.Vector256.AsInt32(pair), g));
                // Masking to 16 bits keeps the values below 65536, so reading them as signed
                // 32-bit integers for the double conversion cannot go negative.
                var redBits = System.Runtime.Intrinsics.Vector128.AsUInt32(gw) &
                    mask;
                var blueBits = System.Runtime.Intrinsics.Vector128.AsUInt32(rw) &
                    mask;
                Store(System.Runtime.Intrinsics.X86.Avx.ConvertToVector256Double(
                    System.Runtime.Intrinsics.Vector128.AsInt32(redBits)) * scale, red, x, limited);
                Store(System.Runtime.Intrinsics.X86.Avx.ConvertToVector256Double(
                    System.Runtime.Intrinsics.Vector128.AsInt32(System.Runtime.Intrinsics.Vector128.AsUInt32(rw) >> 16)) * scale, green, x, limited);
                Store(System.Runtime.Intrinsics.X86.Avx.ConvertToVector256Double(
                    System.Runtime.Intrinsics.Vector128.AsInt32(blueBits)) * scale, blue, x, limited);
            }
        }
        // This loop picks up the zero to three pixels left by the vector loop, or the whole row
        // when SIMD is off or AVX2 is unavailable.
        for (; x < words.Length; x++)
        {
            ulong word = words[x];
            red[x] = Normalize((ushort)(word >> 32) / 32768.0, limited);
            green[x] = Normalize((ushort)(word >> 16) / 32768.0, limited);
            blue[x] = Normalize((ushort)word / 32768.0, limited);
        }
    }

    private static void ReadFloat(ReadOnlySpan<byte> row,
        double[] red, double[] green, double[] blue, bool limited, bool simd)
    {
        var values = MemoryMarshal.Cast<byte, float>(row);
        // Four floats per pixel in blue, green, red, alpha order; alpha is skipped.
        int x = 0, pixels = values.Length / 4;
        if (simd && System.Runtime.Intrinsics.X86.Avx2.IsSupported)
        {
            ref float source = ref MemoryMarshal.GetReference(values);
            for (; x <= pixels - 4; x += 4)
            {
                nuint i = (nuint)x * 4;
                var f0 = System.Runtime.Intrinsics.Vector128.LoadUnsafe(ref source, i);
                var f1 = System.Runtime.Intrinsics.Vector128.LoadUnsafe(ref source, i + 4);
                var f2 = System.Runtime.Intrinsics.Vector128.LoadUnsafe(ref source, i + 8);
                var f3 = System.Runtime.Intrinsics.Vector128.LoadUnsafe(ref source, i + 12);
                // This transposes four pixels: the low unpacks give blue and green pairs, and the
                // high unpacks give red and alpha pairs.
                var low0 = System.Runtime.Intrinsics.X86.Sse.UnpackLow(f0, f1);
                var low1 = System.Runtime.Intrinsics.X86.Sse.UnpackLow(f2, f3);
                var high0 = System.Runtime.Intrinsics.X86.Sse.UnpackHigh(f0, f1);
                var high1 = System.Runtime.Intrinsics.X86.Sse.UnpackHigh(f2, f3);
                // Shuffle 0x44 takes elements 0 and 1 of each source, giving R0 to R3 from the
                // high pair; below, 0xee takes elements 2 and 3 for G0 to G3, and 0x44 on the low
                // pair gives B0 to B3.
                Store(System.Runtime.Intrinsics.X86.Avx.
                    ConvertToVector256Double(System.Runtime.Intrinsics.X86.Sse.Shuffle(high0, high1, 0x44)),
                    red, x, limited);
                Store(System.Runtime.Intrinsics.X86.Avx.
                    ConvertToVector256Double(System.Runtime.Intrinsics.X86.Sse.Shuffle(low0, low1, 0xee)),
                    green, x, limited);
                Store(System.Runtime.Intrinsics.X86.Avx.
                    ConvertToVector256Double(System.Runtime.Intrinsics.X86.Sse.Shuffle(low0, low1, 0x44)),
                    blue, x, limited);
            }
        }
        for (; x < pixels; x++)
        {
            int index = x * 4;
            red[x] = Normalize(values[index + 2], limited);
            green[x] = Normalize(values[index + 1], limited);
            blue[x] = Normalize(values[index], limited);
        }
    }

    /// <summary>
    /// Applies the same limited-range formula as Normalize to four lanes, then writes them to
    /// channel[x] through channel[x + 3] without bounds checks, so the callers' loop limits must
    /// keep x + 4 within the array.
    /// </summary>
    private static void Store(System.Runtime.Intrinsics.Vector256<double> value,
        double[] channel, int x, bool limited)
    {
        if (limited)
            value = (value * System.Runtime.Intrinsics.Vector256.Create(256.0)
                - System.Runtime.Intrinsics.Vector256.Create(16.0))
                / System.Runtime.Intrinsics.Vector256.Create(219.0);
        System.Runtime.Intrinsics.Vector256.StoreUnsafe(value,
            ref channel[0], (nuint)x);
    }

    /// <summary>
    /// The scalar form of the range mapping in Store; values outside 0 to 1 are not clamped.
    /// </summary>
    private static double Normalize(double value, bool limited) =>
        limited ? (value * 256 - 16) / 219 : value;
}

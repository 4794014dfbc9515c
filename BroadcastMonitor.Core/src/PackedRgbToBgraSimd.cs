/*
 * Converts rows of 12-bit and 10-bit packed RGB to 8-bit BGRA with opaque alpha, eight pixels per
 * step. The 12-bit path decodes through PackedRgbSimd.Read, and the 10-bit path does its own byte
 * swap. Both return how many leading pixels they wrote, a multiple of 8, and leave the rest of the
 * row untouched.
 */
using System.Runtime.CompilerServices;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace BroadcastMonitor.Core;

internal static class PackedRgbToBgraSimd
{
    public static int R12L(ReadOnlySpan<byte> input, Span<byte> output, int width)
    {
        // 36 bits per pixel, rounded up to whole bytes: width 8 needs 36 input bytes and 32 output
        // bytes.
        if (input.Length < (width * 36L + 7) / 8 || output.Length < width * 4L)
            throw new ArgumentException("The conversion row is too small.");
        int x = 0;
        for (; x <= width - 8; x += 8)
        {
            PackedRgbSimd.Read(input, x, VideoPixelFormat.Rgb12,
            out var red, out var green, out var blue);
            var pixels = Scale12(Vector256.AsUInt32(blue)) |
                Avx2.ShiftLeftLogical(Scale12(Vector256.AsUInt32(green)), 8) |
                Avx2.ShiftLeftLogical(Scale12(Vector256.AsUInt32(red)), 16) |
                Vector256.Create(0xFF000000u);
            Vector256.StoreUnsafe(Vector256.AsByte(pixels), ref MemoryMarshal.GetReference(output),
                (nuint)(x * 4));
        }
        // x ends as the largest multiple of 8 not above width, so width 20 converts and returns
        // 16.
        return x;
    }

    /// <remarks>Converts active-range codes to display codes with exact endpoints (255 code extent).</remarks>
    private static Vector256<uint> Scale12(Vector256<uint> code)
    {
        // Computes round(code * 255 / 4095) without division: adding biased >> 12 before the final
        // shift stands in for dividing by 4095. 0 gives 0, 2048 gives 128 and 4095 gives 255.
        var biased = code * Vector256.Create(255u) + Vector256.Create(2047u);
        return Avx2.ShiftRightLogical(biased + Vector256.Create(1u) + Avx2.ShiftRightLogical(biased, 12), 12);
    }

    public static int R210(ReadOnlySpan<byte> input, Span<byte> output, int width)
    {
        if (input.Length < width * 4L || output.Length < width * 4L) throw new ArgumentException("The conversion row is too small.");
        var be = Vector128.Create((byte)3, 2, 1, 0, 7, 6, 5, 4, 11, 10, 9, 8, 15, 14, 13, 12);
        var shuffle = Vector256.Create(be, be);
        var mask = Vector256.Create(1023u);
        int x = 0;
        for (; x <= width - 8; x += 8)
        {
            var v = Vector256.AsUInt32(Avx2.Shuffle(
                Vector256.LoadUnsafe(ref MemoryMarshal.GetReference(input), (nuint)(x * 4)), shuffle));
            // The field in bits 0-9 goes to byte 0 and the one in bits 20-29 to byte 2, the blue
            // and red positions PackedRgbSimd.Read gives them.
            var r = Scale(v & mask);
            var g = Scale(Avx2.ShiftRightLogical(v, 10) & mask);
            var b = Scale(Avx2.ShiftRightLogical(v, 20) & mask);
            var pixel = Vector256.AsByte(r | Avx2.ShiftLeftLogical(g, 8) | Avx2.ShiftLeftLogical(b, 16) |
                Vector256.Create(0xFF000000u));
            Vector256.StoreUnsafe(pixel, ref MemoryMarshal.GetReference(output), (nuint)(x * 4));
        }
        return x;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<uint> Scale(Vector256<uint> code)
    {
        // The same rounding for 10-bit codes, dividing by 1023: 512 gives 128 and 1023 gives 255.
        var biased = code * Vector256.Create(255u) + Vector256.Create(511u);
        return Avx2.ShiftRightLogical(biased + Vector256.Create(1u) + Avx2.ShiftRightLogical(biased, 10), 10);
    }
}

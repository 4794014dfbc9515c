/*
 * Converts one row of packed YUV, either 8-bit UYVY or 10-bit v210, to BGRA with AVX2 at eight or
 * six pixels per pass. Each entry point extracts Y, U and V into 32-bit lanes and hands them to
 * the shared Kernel, which applies caller-supplied fixed-point coefficients. The return value is
 * the number of pixels done, so the caller must convert the remaining tail another way; callers
 * should check IsSupported first.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace BroadcastMonitor.Core;

internal static class YuvToBgraSimd
{
    public static bool IsSupported => Avx2.IsSupported && Ssse3.IsSupported;

    public static int Uyvy(ReadOnlySpan<byte> input, Span<byte> output, int width, int bCb, int gCb, int gCr, int rCr)
    {
        // Sizes are computed as long so large widths cannot overflow; UYVY stores two pixels in
        // four bytes, and an odd last pixel needs three.
        if (input.Length < width / 2 * 4L + (width % 2 == 0 ? 0 : 3) || output.Length < width * 4L)
            throw new ArgumentException("The conversion row is too small.");
        Kernel kernel = new(bCb, gCb, gCr, rCr, false);
        // In U Y V Y order luma sits at the odd bytes, and each U or V byte is repeated for the
        // two pixels that share it; the shuffle packs eight values low and the widening step
        // zero-extends them.
        Vector128<byte> yMask = Vector128.Create((byte)1, 3, 5, 7, 9, 11, 13, 15, 0, 0, 0, 0, 0, 0, 0, 0);
        Vector128<byte> uMask = Vector128.Create((byte)0, 0, 4, 4, 8, 8, 12, 12, 0, 0, 0, 0, 0, 0, 0, 0);
        Vector128<byte> vMask = Vector128.Create((byte)2, 2, 6, 6, 10, 10, 14, 14, 0, 0, 0, 0, 0, 0, 0, 0);
        int x = 0;
        // Each pass reads 16 bytes starting at byte x*2, which stays inside the row while x <=
        // width - 8; a width of 13 returns 8, leaving 5 pixels.
        for (; x <= width - 8; x += 8)
        {
            var packed = Vector128.LoadUnsafe(ref MemoryMarshal.GetReference(input), (nuint)(x * 2));
            var y = Avx2.ConvertToVector256Int32(Ssse3.Shuffle(packed, yMask));
            var u = Avx2.ConvertToVector256Int32(Ssse3.Shuffle(packed, uMask));
            var v = Avx2.ConvertToVector256Int32(Ssse3.Shuffle(packed, vMask));
            Vector256.StoreUnsafe(kernel.Convert(y, u, v).AsByte(), ref MemoryMarshal.GetReference(output), (nuint)(x * 4));
        }
        return x;
    }

    public static int V210(ReadOnlySpan<byte> input, Span<byte> output, int width, int bCb, int gCb, int gCr, int rCr)
    {
        if (input.Length < (width + 5L) / 6 * 16 || output.Length < width * 4L)
            throw new ArgumentException("The conversion row is too small.");
        Kernel kernel = new(bCb, gCb, gCr, rCr, true);
        // A 16-byte v210 block holds six pixels as four 32-bit words of three 10-bit fields; these
        // word indexes and shifts select, for example, Y1 from word 1 bits 0-9 and Cr1 from word 2
        // bits 0-9, with lanes 6 and 7 unused.
        var yIndex = Vector256.Create(0, 1, 1, 2, 3, 3, 0, 0);
        var uIndex = Vector256.Create(0, 0, 1, 1, 2, 2, 0, 0);
        var vIndex = Vector256.Create(0, 0, 2, 2, 3, 3, 0, 0);
        var yShift = Vector256.Create(10u, 0, 20, 10, 0, 20, 0, 0);
        var uShift = Vector256.Create(0u, 0, 10, 10, 20, 20, 0, 0);
        var vShift = Vector256.Create(20u, 20, 0, 0, 10, 10, 0, 0);
        var mask = Vector256.Create(1023u);
        int x = 0;
        for (; x <= width - 6; x += 6)
        {
            // The upper half that ToVector256Unsafe leaves undefined is never read, since every
            // permute index is 0 to 3.
            var packet = Vector128.LoadUnsafe(ref MemoryMarshal.GetReference(input), (nuint)(x / 6 * 16)).AsInt32().ToVector256Unsafe();
            var y = (Avx2.ShiftRightLogicalVariable(Avx2.PermuteVar8x32(packet, yIndex).AsUInt32(), yShift) & mask).AsInt32();
            var u = (Avx2.ShiftRightLogicalVariable(Avx2.PermuteVar8x32(packet, uIndex).AsUInt32(), uShift) & mask).AsInt32();
            var v = (Avx2.ShiftRightLogicalVariable(Avx2.PermuteVar8x32(packet, vIndex).AsUInt32(), vShift) & mask).AsInt32();
            var result = kernel.Convert(y, u, v);
            // Writes 16 plus 8 bytes so that only the six real pixels land in output.
            Vector128.StoreUnsafe(result.GetLower().AsByte(), ref MemoryMarshal.GetReference(output), (nuint)(x * 4));
            Vector64.StoreUnsafe(result.GetUpper().GetLower().AsByte(), ref MemoryMarshal.GetReference(output), (nuint)(x * 4 + 16));
        }
        return x;
    }

    private readonly struct Kernel
    {
        private readonly Vector256<int> blueCb, greenCb, greenCr, redCr, black, center, rounding;
        private readonly bool tenBit;

        public Kernel(int bCb, int gCb, int gCr, int rCr, bool tenBit)
        {
            blueCb = Vector256.Create(bCb);
            greenCb = Vector256.Create(gCb);
            greenCr = Vector256.Create(gCr);
            redCr = Vector256.Create(rCr);
            black = Vector256.Create(tenBit ? 64 : 16);
            center = Vector256.Create(tenBit ? 512 : 128);
            rounding = Vector256.Create(tenBit ? 512 : 128);
            this.tenBit = tenBit;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Vector256<int> Convert(Vector256<int> y, Vector256<int> u, Vector256<int> v)
        {
            // Luma below black clamps to zero before scaling by 298, and the rounding term is half
            // the final divisor; in 8-bit, Y 16 gives 0 and Y 235 gives (219*298+128)>>8 = 255,
            // while 10-bit values shift by 10 to reach the same 0..255 range.
            var yy = Avx2.MultiplyLow(Avx2.Max(y - black, Vector256<int>.Zero), Vector256.Create(298)) + rounding;
            var cb = u - center;
            var cr = v - center;
            var blue = yy + Avx2.MultiplyLow(blueCb, cb);
            var green = yy + Avx2.MultiplyLow(greenCb, cb) + Avx2.MultiplyLow(greenCr, cr);
            var red = yy + Avx2.MultiplyLow(redCr, cr);
            blue = tenBit ? Avx2.ShiftRightArithmetic(blue, 10) : Avx2.ShiftRightArithmetic(blue, 8);
            green = tenBit ? Avx2.ShiftRightArithmetic(green, 10) : Avx2.ShiftRightArithmetic(green, 8);
            red = tenBit ? Avx2.ShiftRightArithmetic(red, 10) : Avx2.ShiftRightArithmetic(red, 8);
            var max = Vector256.Create(255);
            blue = Avx2.Min(Avx2.Max(blue, Vector256<int>.Zero), max);
            green = Avx2.Min(Avx2.Max(green, Vector256<int>.Zero), max);
            red = Avx2.Min(Avx2.Max(red, Vector256<int>.Zero), max);
            // As a little-endian int, the bytes land in memory as B, G, R and an opaque alpha.
            return blue | Avx2.ShiftLeftLogical(green, 8) | Avx2.ShiftLeftLogical(red, 16) | Vector256.Create(unchecked((int)0xff000000));
        }
    }
}

/*
 * Unpacks eight pixels at a time from a row of packed RGB video into three Vector256<int> channel
 * vectors, one 32-bit lane per pixel, using AVX2 permutes and SSSE3/AVX2 byte shuffles. Read
 * handles the 12-bit, 10-bit and 8-bit integer layouts. The BGRA16 and float readers each share
 * one deinterleaving step, then either clamp to the nominal white code of 32768 or keep extended
 * codes. Both float paths go through one rounding helper, so they share a scale of 32768 codes per
 * 1.0. Every reader slices exactly one eight-pixel block from the row, so a block past the row end
 * throws instead of loading beyond it.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace BroadcastMonitor.Core;

internal static class PackedRgbSimd
{
    /// <summary>
    /// The eight pixels starting at x land in lanes 0-7 of each output vector.
    /// </summary>
    public static void Read(ReadOnlySpan<byte> row, int x, VideoPixelFormat format, out Vector256<int> red, out Vector256<int> green, out Vector256<int> blue)
    {
        if (format == VideoPixelFormat.Rgb12)
        {
            // Rgb12 packs two pixels into 9 bytes (72 bits), so a block must start on an even
            // pixel; x = 8 starts at byte 36, and one eight-pixel block spans 36 bytes.
            if ((x & 1) != 0) throw new ArgumentOutOfRangeException(nameof(x));
            var bytes = row.Slice((x / 2) * 9, 36);
            // Each 18-byte half holds four pixels; the lower 128 bits of each result get pixels
            // 0-3 and the upper 128 bits get pixels 4-7.
            TwelveFour(bytes[..18], out var r0, out var g0, out var b0);
            TwelveFour(bytes[18..], out var r1, out var g1, out var b1);
            // Even pixels hold red and blue in the low 12 bits of their gathered byte pair and
            // green from bit 4, and odd pixels the reverse, so the shifts alternate and green's
            // are flipped by XOR with 4. Example: bytes 0x21 0x43 0x65 give red 0x321 and green
            // 0x654.
            var shifts = Vector256.Create(0u, 4, 0, 4, 0, 4, 0, 4);
            var mask = Vector256.Create(4095u);
            red = Vector256.AsInt32(Avx2.ShiftRightLogicalVariable(Vector256.Create(r0, r1), shifts) & mask);
            green = Vector256.AsInt32(Avx2.ShiftRightLogicalVariable(Vector256.Create(g0, g1), shifts ^ Vector256.Create(4u)) & mask);
            blue = Vector256.AsInt32(Avx2.ShiftRightLogicalVariable(Vector256.Create(b0, b1), shifts) & mask);
            return;
        }

        // The other layouts use four bytes per pixel, so one 32-byte load covers the block; it
        // happens before the format check, so an unsupported format on a short row throws from the
        // slice.
        var pixels = Vector256.LoadUnsafe(ref MemoryMarshal.GetReference(row.Slice(x * 4, 32)));
        if (format == VideoPixelFormat.Rgb10)
        {
            // Reverses the bytes of every 32-bit word so each pixel reads as a big-endian word:
            // red in bits 20-29, green in 10-19, blue in 0-9, with bits 30-31 dropped by the mask.
            var be = Vector128.Create((byte)3, 2, 1, 0, 7, 6, 5, 4, 11, 10, 9, 8, 15, 14, 13, 12);
            var bytes = Vector256.AsUInt32(Avx2.Shuffle(pixels, Vector256.Create(be, be)));
            var mask = Vector256.Create(1023u);
            red = Vector256.AsInt32(Avx2.ShiftRightLogical(bytes, 20) & mask);
            green = Vector256.AsInt32(Avx2.ShiftRightLogical(bytes, 10) & mask);
            blue = Vector256.AsInt32(bytes & mask);
            return;
        }
        if (format == VideoPixelFormat.Bgra8)
        {
            // Bgra8 words read little-endian: byte 0 is blue, byte 1 green, byte 2 red, and the
            // alpha byte is masked away.
            var words = Vector256.AsUInt32(pixels);
            var mask = Vector256.Create(255u);
            red = Vector256.AsInt32(Avx2.ShiftRightLogical(words, 16) & mask);
            green = Vector256.AsInt32(Avx2.ShiftRightLogical(words, 8) & mask);
            blue = Vector256.AsInt32(words & mask);
            return;
        }
        throw new NotSupportedException($"Not packed RGB: {format}");
    }

    /// <summary>
    /// Returns BGRA16 channel codes clamped to the nominal white code.
    /// </summary>
    internal static void ReadBgra16Nominal(
        ReadOnlySpan<byte> row,
        int x,
        out Vector256<int> red,
        out Vector256<int> green,
        out Vector256<int> blue)
    {
        // Codes above 32768 are cut to 32768, so 40000 reads as 32768, while 0 to 32768 pass
        // unchanged.
        ReadBgra16Codes(row, x, out red, out green, out blue);
        var nominalMaximum = Vector256.Create(32768);
        red = Avx2.Min(red, nominalMaximum);
        green = Avx2.Min(green, nominalMaximum);
        blue = Avx2.Min(blue, nominalMaximum);
    }

    /// <summary>
    /// Unpacks eight 64-bit B,G,R,A pixels into unclamped 16-bit channel codes.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static void ReadBgra16Codes(
        ReadOnlySpan<byte> row,
        int x,
        out Vector256<int> red,
        out Vector256<int> green,
        out Vector256<int> blue)
    {
        // Each 8-byte pixel is two little-endian words, B | G << 16 and R | A << 16; the 64-byte
        // slice covers pixels x to x+7, the first load pixels 0-3 and the second 4-7.
        ref var rowReference = ref MemoryMarshal.GetReference(MemoryMarshal.Cast<byte, uint>(
            row.Slice(x * 8, 64)));
        var firstWords = Vector256.LoadUnsafe(in rowReference);
        var secondWords = Vector256.LoadUnsafe(in rowReference, 8);
        // Words 0, 2, 4, 6 of a load are the blue-green words and 1, 3, 5, 7 the red-alpha words;
        // joining the lower halves of both loads puts pixels 0-7 in order.
        var evenChannels = Vector256.Create(0, 2, 4, 6, 0, 0, 0, 0);
        var oddChannels = Vector256.Create(1, 3, 5, 7, 0, 0, 0, 0);
        var blueGreen = Vector256.Create(
            Vector256.GetLower(Avx2.PermuteVar8x32(firstWords, Vector256.AsUInt32(evenChannels))),
            Vector256.GetLower(Avx2.PermuteVar8x32(secondWords, Vector256.AsUInt32(evenChannels))));
        var redAlpha = Vector256.Create(
            Vector256.GetLower(Avx2.PermuteVar8x32(firstWords, Vector256.AsUInt32(oddChannels))),
            Vector256.GetLower(Avx2.PermuteVar8x32(secondWords, Vector256.AsUInt32(oddChannels))));
        var mask = Vector256.Create(0xffffu);
        red = Vector256.AsInt32(redAlpha & mask);
        // The shift is logical on unsigned lanes, so green stays in 0-65535; the mask on redAlpha
        // drops alpha.
        green = Vector256.AsInt32(blueGreen >> 16);
        blue = Vector256.AsInt32(blueGreen & mask);
    }

    internal static void ReadFloatNominal(
        ReadOnlySpan<byte> row, int x,
        out Vector256<int> red, out Vector256<int> green, out Vector256<int> blue)
    {
        // Clamps each channel to 0-1 before quantizing, so negative values read as 0 and values
        // above 1 as 32768.
        ReadFloatChannels(row, x, out var r, out var g, out var b);
        red = NominalFloatCodes(r);
        green = NominalFloatCodes(g);
        blue = NominalFloatCodes(b);
    }

    internal static void ReadFloatCodes(
        ReadOnlySpan<byte> row, int x,
        out Vector256<int> red, out Vector256<int> green, out Vector256<int> blue)
    {
        // Keeps the sign and allows magnitudes up to 16, giving codes from -524288 to 524288.
        ReadFloatChannels(row, x, out var r, out var g, out var b);
        red = ExtendedFloatCodes(r);
        green = ExtendedFloatCodes(g);
        blue = ExtendedFloatCodes(b);
    }

    internal static Vector256<int> ReadExtendedChannel(
        ReadOnlySpan<byte> row, int x, VideoPixelFormat format, int channel)
    {
        // Only BgraFloat takes the float path; any other format is read as BGRA16 with unclamped
        // codes 0-65535. Channel 0 picks red, 1 green and any other value blue, though all three
        // channels are decoded either way.
        if (format == VideoPixelFormat.BgraFloat)
        {
            ReadFloatChannels(row, x, out var red, out var green, out var blue);
            var encoded = channel == 0 ? red : channel == 1 ? green : blue;
            return ExtendedFloatCodes(encoded);
        }
        ReadBgra16Codes(row, x, out var r, out var g, out var b);
        return channel == 0 ? r : channel == 1 ? g : b;
    }

    /// <summary>Unpacks eight B,G,R,A float pixels.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static void ReadFloatChannels(
        ReadOnlySpan<byte> row, int x,
        out Vector256<float> red, out Vector256<float> green, out Vector256<float> blue)
    {
        // Each pixel is four floats B, G, R, A (16 bytes), so the four loads take pixels 0-1, 2-3,
        // 4-5 and 6-7.
        ref var p = ref MemoryMarshal.GetReference(MemoryMarshal.Cast<byte, float>(
            row.Slice(x * 16, 128)));
        var v0 = Vector256.LoadUnsafe(in p);
        var v1 = Vector256.LoadUnsafe(in p, 8);
        var v2 = Vector256.LoadUnsafe(in p, 16);
        var v3 = Vector256.LoadUnsafe(in p, 24);
        // The unpacks work inside each 128-bit lane. For example, firstBlueGreen holds B0 B2 G0 G2 |
        // B1 B3 G1 G3, and secondBlueGreen holds the same for pixels 4-7.
        var firstBlueGreen = Avx.UnpackLow(v0, v1);
        var secondBlueGreen = Avx.UnpackLow(v2, v3);
        var firstRedAlpha = Avx.UnpackHigh(v0, v1);
        var secondRedAlpha = Avx.UnpackHigh(v2, v3);
        // Shuffle control 0b0100_0100 keeps elements 0-1 of each lane from both inputs, giving R0
        // R2 R4 R6 | R1 R3 R5 R7, and 0b1110_1110 keeps elements 2-3, the greens; this order
        // vector then interleaves the two lanes back into pixels 0-7.
        var order = Vector256.Create(0, 4, 1, 5, 2, 6, 3, 7);
        red = Avx2.PermuteVar8x32(Avx.Shuffle(firstRedAlpha, secondRedAlpha, 0b0100_0100), order);
        green = Avx2.PermuteVar8x32(Avx.Shuffle(firstBlueGreen, secondBlueGreen, 0b1110_1110), order);
        blue = Avx2.PermuteVar8x32(Avx.Shuffle(firstBlueGreen, secondBlueGreen, 0b0100_0100), order);
    }

    /// <summary>
    /// Quantizes a float channel to integer codes from zero to 32768, clamping at nominal white.
    /// </summary>
    private static Vector256<int> NominalFloatCodes(Vector256<float> encoded) =>
        PositiveFloatCodes(encoded, limit: 1f);

    /// <summary>
    /// Quantizes either float polarity: the magnitude is clamped at 16 and the sign is restored,
    /// so negative values map to negative codes.
    /// </summary>
    private static Vector256<int> ExtendedFloatCodes(Vector256<float> encoded)
    {
        // AndNot with -0.0 clears only the sign bit, giving the absolute value. Sign then negates
        // lanes whose float bits read as a negative int, so -0.25 gives -8192, and -0.0 gives 0.
        var magnitude = PositiveFloatCodes(Avx.AndNot(Vector256.Create(-0.0f), encoded), limit: 16.0f);
        return Avx2.Sign(magnitude, Vector256.AsInt32(encoded));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<int> PositiveFloatCodes(Vector256<float> magnitude, float limit)
    {
        // Clamps to [0, limit] and scales so 1.0 is 32768: 0.5 gives 16384, and with limit 16 the
        // top code is 524288.
        var scaled = Avx.Min(Avx.Max(magnitude, Vector256<float>.Zero), Vector256.Create(limit)) *
            Vector256.Create(32768f);
        // Scaled values stay below 2^24, so the float-int round trip and the fraction are exact.
        var truncated = Avx.ConvertToVector256Int32WithTruncation(scaled);
        var fraction = scaled - Avx.ConvertToVector256Single(truncated);
        // Rounds half up: the compare gives all-ones (-1) where the fraction is at least 0.5, and
        // subtracting it adds 1; 0.000025 scales to 0.8192 and becomes 1.
        return truncated - Vector256.AsInt32(
            Avx.CompareGreaterThanOrEqual(fraction, Vector256.Create(0.5f)));
    }

    private static void TwelveFour(
        ReadOnlySpan<byte> bytes,
        out Vector128<uint> red, out Vector128<uint> green, out Vector128<uint> blue)
    {
        var first = Vector128.LoadUnsafe(ref MemoryMarshal.GetReference(bytes));
        // Starting at byte 2 reaches bytes 16-17 while staying inside the 18-byte span, so shuffle
        // indices into second are byte offsets minus 2.
        var second = Vector128.LoadUnsafe(ref MemoryMarshal.GetReference(bytes), 2);
        // Index 128 has its top bit set, so the shuffle writes zero there, leaving a little-endian
        // byte pair in the low 16 bits of each lane. Red pairs start at bytes 0, 4, 9 and 13,
        // green at 1, 6, 10 and 15, and blue at 3, 7, 12 and 16; Read then shifts and masks each
        // pair to 12 bits.
        red = Vector128.AsUInt32(Ssse3.Shuffle(first,
            Vector128.Create((byte)0, 1, 128, 128, 4, 5, 128, 128, 9, 10, 128, 128, 13, 14, 128, 128)));
        green = Vector128.AsUInt32(Ssse3.Shuffle(first,
            Vector128.Create((byte)1, 2, 128, 128, 6, 7, 128, 128, 10, 11, 128, 128, 128, 128, 128, 128)) |
            Ssse3.Shuffle(second,
                Vector128.Create((byte)128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 128, 13, 14, 128, 128)));
        blue = Vector128.AsUInt32(Ssse3.Shuffle(second,
            Vector128.Create((byte)1, 2, 128, 128, 5, 6, 128, 128, 10, 11, 128, 128, 14, 15, 128, 128)));
    }
}

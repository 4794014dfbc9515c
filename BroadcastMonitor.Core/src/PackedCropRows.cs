/*
 * Copies one row of a horizontally cropped packed image so that the pixel at x starts the output
 * row: 12-bit RGB shifts by nibbles, and V210 shifts by 10-bit components within 32-bit words.
 * Each method realigns when x is off a byte or word boundary and clears bits past width pixels,
 * using AVX2 where enough data remains.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace BroadcastMonitor.Core;

internal static class PackedCropRows
{
    internal static void CopyRgb12Row(ReadOnlySpan<byte> input, Span<byte> output, int x, int width)
    {
        // Every 9 packed bytes hold two 36-bit RGB pixels, so an odd start
        // pixel shifts the row by one nibble.
        input = input[(x * 9 / 2)..];
        // E.g. x=3 starts at byte 13, in its high nibble, and takes the shifted path.
        if ((x & 1) == 0) { input[..output.Length].CopyTo(output); }
        else
        {
            // With an odd width the last output byte holds one nibble, filled from input[complete]
            // alone.
            var source = 0; var complete = output.Length - (width & 1);
            if (Avx2.IsSupported && complete >= 32)
            {
                var evenMask = Vector256.Create((byte)0x0F); var oddMask = Vector256.Create((byte)0xF0);
                for (; source + 32 <= complete; source += 32)
                {
                    // As 16-bit lanes, >>4 puts each byte's high nibble low, and the copy read one
                    // byte later, shifted <<4, supplies the next byte's low nibble above it.
                    var even = MemoryMarshal.Read<Vector256<ushort>>(input[source..]) >> 4;
                    var odd = MemoryMarshal.Read<Vector256<ushort>>(input[(source + 1)..]) << 4;
                    var value = (Vector256.AsByte(even) & evenMask) | (Vector256.AsByte(odd) & oddMask);
                    MemoryMarshal.Write(output[source..], in value);
                }
            }
            for (; source + 8 <= complete; source += 8)
            {
                var even = BinaryPrimitives.ReadUInt64LittleEndian(input[source..]) >> 4;
                var odd = (ulong)input[source + 8] << 60;
                BinaryPrimitives.WriteUInt64LittleEndian(output[source..], even | odd);
            }
            for (; source < complete; source++) output[source] = (byte)((input[source] >> 4) | (input[source + 1] << 4));
            if (complete != output.Length) output[complete] = (byte)(input[complete] >> 4);
        }
        // For an odd width, clears the high nibble of the last byte, where the copy brought in
        // bits past the last pixel.
        if ((width & 1) != 0) output[^1] &= 0x0F;
    }

    internal static void CopyV210Row(ReadOnlySpan<byte> input, Span<byte> output, int x, int width)
    {
        // V210 packs three 10-bit components into each 32-bit word, so the
        // row is shifted across word boundaries when the start sample is not
        // a multiple of three.
        var firstSample = x * 2; var lastSample = width * 2;
        // E.g. x=1, width=4: firstSample 2, start word 0, shift 20, two full words, 20 leftover
        // bits.
        var sourceWords = firstSample / 3; var fullWords = lastSample / 3; var leftoverBits = lastSample % 3 * 10;
        var shift = firstSample % 3 * 10; var carryShift = 30 - shift;
        var source = MemoryMarshal.Cast<byte, uint>(input)[sourceWords..]; var destination = MemoryMarshal.Cast<byte, uint>(output);
        var word = 0;
        // Masking drops each word's top two bits.
        const uint v210Mask = 0x3fffffff;
        if (Avx2.IsSupported && fullWords >= Vector256<uint>.Count)
        {
            var mask = Vector256.Create(v210Mask);
            var destinationVectors = MemoryMarshal.Cast<uint, Vector256<uint>>(destination[..fullWords]);
            var currentVectors = MemoryMarshal.Cast<uint, Vector256<uint>>(source[..fullWords]);
            // Offset by one word so each lane pairs word i with word i+1.
            var carryVectors = shift != 0 ? MemoryMarshal.Cast<uint, Vector256<uint>>(source[1..(fullWords + 1)]) : ReadOnlySpan<Vector256<uint>>.Empty;
            for (var vector = 0; vector < destinationVectors.Length; vector++)
            {
                var value = currentVectors[vector] & mask;
                if (shift != 0) value = Vector256.ShiftRightLogical(value, shift) | (Vector256.ShiftLeft(carryVectors[vector], carryShift) & mask);
                destinationVectors[vector] = value;
            }
            word = destinationVectors.Length * Vector256<uint>.Count;
        }
        if (shift == 0)
        {
            for (; word < fullWords; word++) destination[word] = source[word] & v210Mask;
        }
        else
        {
            for (; word < fullWords; word++) destination[word] = ((source[word] & v210Mask) >> shift) | ((source[word + 1] << carryShift) & v210Mask);
        }
        if (leftoverBits != 0)
        {
            var value = (source[word] & v210Mask) >> shift;
            // Leftover bits beyond carryShift come from the next word, and the mask trims the
            // rest.
            if (leftoverBits > carryShift) value |= source[word + 1] << carryShift;
            destination[word++] = value & (1u << leftoverBits) - 1;
        }
        // Zeroes output words past the row.
        destination[word..].Clear();
    }
}

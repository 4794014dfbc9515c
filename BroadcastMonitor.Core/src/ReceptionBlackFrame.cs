/*
 * Decides whether a video frame is entirely black by testing its active rows, located through
 * RowBytes, against the black level of its pixel format. IsBlack picks a row width, a mask and a
 * black pattern for each format. Most packed formats go through IsBlackPackedRow, which compares
 * 64-bit words, four at a time when 256-bit vectors are accelerated. Leftover v210 pixels and
 * float rows have their own checks, and bytes past each row's active area are not examined.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.Intrinsics;
using System.Runtime.InteropServices;

namespace BroadcastMonitor.Core;

internal static class ReceptionBlackFrame {
    const uint V210SampleBits = (1u << 30) - 1;
    // v210 words alternate Cb/Y/Cr and Y/Cb/Y; black is Y 64 with Cb and Cr at 512.
    const uint V210BlackEvenWord = 512u << 20 | 64u << 10 | 512;
    const uint V210BlackOddWord = 64u << 20 | 512u << 10 | 64;
    const uint UyvyBlackPair = 16u << 24 | 128u << 16 | 16u << 8 | 128;

    internal static bool IsBlack(VideoFrame frame) {
        int width = frame.Width;
        // A frame with no pixels counts as black, while an unlisted format throws at the default
        // case.
        if (width <= 0 || frame.Height <= 0) return true;
        var data = frame.Pixels;
        switch (frame.PixelFormat) {
            case VideoPixelFormat.Gbrp16:
                // The three planes are read as Height*3 rows at RowBytes stride, each holding
                // width 16-bit samples that must all be zero.
                for (int i = 0; i < frame.Height * 3; i++)
                    if (data.Slice(i * frame.RowBytes, width * 2).ContainsAnyExcept((byte)0)) return false;
                return true;
            case VideoPixelFormat.Bgra8: {
                int row = width * 4;
                // The mask keeps the low three bytes of each little-endian 4-byte pixel, so the
                // alpha byte may hold anything.
                static bool rowIsBlack(ReadOnlySpan<byte> pixels) => IsBlackPackedRow(pixels, 0x00FF_FFFF_00FF_FFFF, 0);
                for (int y = 0; y < frame.Height; y++) {
                    if (!rowIsBlack(data.Slice(y * frame.RowBytes, row))) return false;
                }
                return true;
            }
            case VideoPixelFormat.Rgb10: {
                int row = width * 4;
                // The cleared bits, the top two of each pixel's first byte, are ignored, and every
                // other bit must be zero.
                const ulong cells = 0xFFFF_FF3F_FFFF_FF3F;
                for (int y = 0; y < frame.Height; y++)
                    if (!IsBlackPackedRow(data.Slice(y * frame.RowBytes, row), cells, 0)) return false;
                return true;
            }
            case VideoPixelFormat.Bgra16: {
                // Only the low 48 bits of each 8-byte pixel are masked, so its last 16-bit
                // component, alpha, is unchecked.
                int row = width * 8;
                for (int y = 0; y < frame.Height; y++)
                    if (!IsBlackPackedRow(data.Slice(y * frame.RowBytes, row), 0x0000_FFFF_FFFF_FFFF, 0)) return false;
                return true;
            }
            case VideoPixelFormat.Uyvy8: {
                int pairs = width / 2, row = pairs * 4;
                for (int y = 0; y < frame.Height; y++) {
                    var r = data.Slice(y * frame.RowBytes);
                    // Read little-endian, the pattern is the bytes 128, 16, 128, 16: U and V at
                    // 128 and Y at 16.
                    if (!IsBlackPackedRow(r.Slice(0, row), ulong.MaxValue, 0x1080_1080_1080_1080)) return false;
                    // With an odd width, the last pixel's U, Y and V bytes are checked directly.
                    if ((width & 1) != 0 && (r[row] != 128 || r[row + 1] != 16 || r[row + 2] != 128)) return false;
                }
                return true;
            }
            case VideoPixelFormat.V210: {
                // Each 16-byte group of four words carries six pixels.
                int full = width / 6, tail = width % 6, row = full * 16;
                // This is the sample count of the leftover pixels, since each adds a luma sample
                // and each started pair adds Cb and Cr: 3 pixels give 7 samples and 2 give 4.
                int tailAt = 2 * tail + (tail & 1);
                const ulong even = (ulong)V210BlackOddWord << 32 | V210BlackEvenWord;
                for (int y = 0; y < frame.Height; y++) {
                    var r = data.Slice(y * frame.RowBytes);
                    if (!IsBlackPackedRow(r.Slice(0, row),
                            0x3FFF_FFFF_3FFF_FFFF, even)) return false;
                    if (tailAt != 0 && !IsBlackV210Tail(r.Slice(row), tailAt)) return false;
                }
                return true;
            }
            case VideoPixelFormat.Rgb12: {
                // At 36 bits per pixel, width 3 gives 13 whole bytes, and the odd pixel's last 4
                // bits sit in the low nibble of byte 13.
                int bytes = width * 9 / 2; bool odd = (width & 1) != 0;
                for (int y = 0; y < frame.Height; y++) {
                    var r = data.Slice(y * frame.RowBytes);
                    if (r.Slice(0, bytes).IndexOfAnyExcept((byte)0) >= 0 || (odd && (r[bytes] & 0xF) != 0)) return false;
                }
                return true;
            }
            case VideoPixelFormat.BgraFloat: {
                int row = width * 16;
                for (int y = 0; y < frame.Height; y++)
                    if (!IsBlackFloatRow(data.Slice(y * frame.RowBytes, row))) return false;
                return true;
            }
            default:
                throw new NotSupportedException($"Black detection is not supported for {frame.PixelFormat}.");
        }
    }

    /// <summary>
    /// Row length must be a multiple of 4, and the pattern's 32-bit halves must match, because a
    /// trailing 4-byte word is checked against the low half only.
    /// </summary>
    static bool IsBlackPackedRow(ReadOnlySpan<byte> row, ulong mask, ulong black) {
        var words = MemoryMarshal.Cast<byte, ulong>(row);
        int i = 0;
        if (Vector256.IsHardwareAccelerated && words.Length >= Vector256<ulong>.Count) {
            var vm = Vector256.Create(mask);
            var vb = Vector256.Create(black);
            foreach (var chunk in MemoryMarshal.Cast<ulong, Vector256<ulong>>(words))
                if (((chunk ^ vb) & vm) != Vector256<ulong>.Zero) return false;
            // With 7 words, the vector pass covers 4 and the scalar loop resumes at 4.
            i = words.Length / Vector256<ulong>.Count * Vector256<ulong>.Count;
        }
        for (; i < words.Length; i++) if (((words[i] ^ black) & mask) != 0) return false;
        return (row.Length & 4) == 0 ||
            ((BinaryPrimitives.ReadUInt32LittleEndian(row[^4..]) ^ (uint)black) & (uint)mask) == 0;
    }

    /// <summary>
    /// Three 10-bit samples per word, alternating even and odd black words; 4 samples check one
    /// full word, then only the next word's low sample.
    /// </summary>
    static bool IsBlackV210Tail(ReadOnlySpan<byte> tail, int samples) {
        int word = 0;
        for (; samples > 0; samples -= 3) {
            uint mask = (1u << (Math.Min(3, samples) * 10)) - 1;
            uint value = BinaryPrimitives.ReadUInt32LittleEndian(tail.Slice(word * 4));
            uint black = (word & 1) == 0 ? V210BlackEvenWord : V210BlackOddWord;
            if (((value ^ black) & mask) != 0) return false;
            word++;
        }
        return true;
    }

    // Sign bits and the alpha channel are ignored.
    static bool IsBlackFloatRow(ReadOnlySpan<byte> row) {
        // Each pixel spans two ulongs, the second holding one colour float and alpha, so the
        // vector pattern repeats every two lanes and the scalar loop steps by two.
        const ulong pairMask = 0x7FFF_FFFF_7FFF_FFFFUL;
        var words = MemoryMarshal.Cast<byte, ulong>(row);
        int i = 0;
        if (Vector256.IsHardwareAccelerated && words.Length >= Vector256<ulong>.Count) {
            var signs = Vector256.Create(pairMask, uint.MaxValue >> 1, pairMask, uint.MaxValue >> 1);
            foreach (var chunk in MemoryMarshal.Cast<ulong, Vector256<ulong>>(words))
                if ((chunk & signs) != Vector256<ulong>.Zero) return false;
            i = words.Length / Vector256<ulong>.Count * Vector256<ulong>.Count;
        }
        for (; i < words.Length; i += 2)
            if ((words[i] & pairMask) != 0 || (words[i + 1] & (uint.MaxValue >> 1)) != 0) return false;
        return true;
    }
}

/*
 * Converts Bgra16, BgraFloat and Gbrp16 frames into 8-bit BGRA, processing rows in parallel. Each
 * row writes its own Width*4 slice, so the destination must hold Height*Width*4 bytes. Each row
 * converter runs an AVX2 or AVX loop over blocks of pixels, then finishes the rest with a scalar
 * loop using the same rounding, so the output does not depend on vector support. Opaque frames and
 * Gbrp16 get alpha 255; otherwise the stored alpha is converted.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace BroadcastMonitor.Core;

internal static class ExtendedRgbToBgra
{
    internal static void Convert(VideoFrame source, Memory<byte> destination)
    {
        var width = source.Width;
        var outputStride = width * 4;
        var opaque = source.AlphaMode == VideoAlphaMode.Opaque;
        var integer = source.PixelFormat == VideoPixelFormat.Bgra16;
        Parallel.For(0, source.Height, row => {
            var input = source.Pixels.Slice(row * source.RowBytes, source.RowBytes);
            var output = destination.Span.Slice(row * outputStride, outputStride);
            if (source.PixelFormat == VideoPixelFormat.Gbrp16) {
                // Planes follow one another, each RowBytes*Height bytes, in G, B, R order. The
                // checked multiply throws rather than wrapping on huge frames.
                var plane = checked(source.RowBytes * source.Height);
                var offset = row * source.RowBytes;
                Planar16(input,
                    source.Pixels.Slice(plane + offset, source.RowBytes),
                    source.Pixels.Slice(plane * 2 + offset, source.RowBytes),
                    output, width);
                return;
            }
            if (integer) Bgra16(input, output, width, opaque);
            else BgraFloat(input, output, width, opaque);
        });
    }

    private static void Planar16(ReadOnlySpan<byte> green,
        ReadOnlySpan<byte> blue, ReadOnlySpan<byte> red, Span<byte> output, int width)
    {
        // Rows are reinterpreted in place as 16-bit samples, without copying.
        var g = MemoryMarshal.Cast<byte, ushort>(green);
        var b = MemoryMarshal.Cast<byte, ushort>(blue);
        var r = MemoryMarshal.Cast<byte, ushort>(red);
        var pixel = 0;
        if (Avx2.IsSupported)
            for (; pixel <= width - 8; pixel += 8) {
                var red8 = PlanarDisplayCode(Vector256.AsUInt32(
                    Avx2.ConvertToVector256Int32(
                        Vector128.LoadUnsafe(ref MemoryMarshal.GetReference(r), (nuint)pixel))));
                var green8 = PlanarDisplayCode(Vector256.AsUInt32(
                    Avx2.ConvertToVector256Int32(
                        Vector128.LoadUnsafe(ref MemoryMarshal.GetReference(g), (nuint)pixel))));
                var blue8 = PlanarDisplayCode(Vector256.AsUInt32(
                    Avx2.ConvertToVector256Int32(
                        Vector128.LoadUnsafe(ref MemoryMarshal.GetReference(b), (nuint)pixel))));
                Vector256.StoreUnsafe(Vector256.AsByte(
                        blue8 | (Avx2.ShiftLeftLogical(green8, 8) | Avx2.ShiftLeftLogical(red8, 16)) |
                        Vector256.Create(0xff000000u)),
                    ref MemoryMarshal.GetReference(output), (nuint)(pixel * 4));
            }
        for (; pixel < width; pixel++) {
            // Rounds code*255/65535; for example, 32768 gives (8355840+32767)/65535 = 128.
            output[pixel * 4] = (byte)((b[pixel] * 255 + 32767) / 65535);
            output[pixel * 4 + 1] = (byte)((g[pixel] * 255 + 32767) / 65535);
            output[pixel * 4 + 2] = (byte)((r[pixel] * 255 + 32767) / 65535);
            output[pixel * 4 + 3] = 255;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<uint> PlanarDisplayCode(Vector256<uint> code)
    {
        // Divides (code * 255 + 32767) by 65535 without a division, matching
        // the scalar loop.
        var z = Avx2.MultiplyLow(code, Vector256.Create(255u)) + Vector256.Create(32767u);
        return Avx2.ShiftRightLogical(z + Vector256.Create(1u) +
            Avx2.ShiftRightLogical(z, 16), 16);
    }

    private static void Bgra16(ReadOnlySpan<byte> input, Span<byte> output,
        int width, bool opaque)
    {
        var pixel = 0;
        if (Avx2.IsSupported) {
            // Clamping to 32767 keeps the signed 16-bit view non-negative. MultiplyHighRoundScale
            // then gives round(code*255/32768), so 32767 maps to 255, the same as Code16 does for
            // any code of 32767 or more.
            var full = Vector256.Create((ushort)32767);
            var scale = Vector256.Create((short)255);
            var alpha = Vector256.Create(opaque ? 0xff000000u : 0u);
            for (; pixel <= width - 8; pixel += 8) {
                var inputChunk = input.Slice(pixel * 8, 64);
                var first = MemoryMarshal.Read<Vector256<ushort>>(inputChunk);
                var second = MemoryMarshal.Read<Vector256<ushort>>(inputChunk[32..]);
                // Packing to bytes works inside each 128-bit half, leaving pixel pairs in the
                // order 0-1, 4-5, 2-3, 6-7. Permute4x64 with 0xd8 takes 64-bit blocks 0, 2, 1, 3
                // to restore 0-1, 2-3, 4-5, 6-7.
                var merged = Avx2.PackUnsignedSaturate(
                    Avx2.MultiplyHighRoundScale(Vector256.AsInt16(Avx2.Min(first, full)), scale),
                    Avx2.MultiplyHighRoundScale(Vector256.AsInt16(Avx2.Min(second, full)), scale));
                var packed = Vector256.AsUInt32(Avx2.Permute4x64(
                    Vector256.AsUInt64(merged), 0xd8)) | alpha;
                // With opaque false the OR adds nothing and the converted alpha byte stays; with
                // opaque true it forces 255.
                MemoryMarshal.Write(output[(pixel * 4)..], in packed);
            }
        }
        var source = MemoryMarshal.Cast<byte, ushort>(input);
        var destination = MemoryMarshal.Cast<byte, uint>(output);
        for (; pixel < width; pixel++) {
            var offset = pixel * 4;
            destination[pixel] = Code16(source[offset])
                | (Code16(source[offset + 1]) << 8)
                | (Code16(source[offset + 2]) << 16)
                | ((opaque ? 255u : Code16(source[offset + 3])) << 24);
        }
    }

    /// <summary>
    /// Rounds code*255/32768 and caps at 255; for example, 16384 gives (4177920+16384)&gt;&gt;15 =
    /// 128.
    /// </summary>
    private static uint Code16(ushort code) =>
        (uint)Math.Min(255, (code * 255 + 16384) >> 15);

    private static void BgraFloat(ReadOnlySpan<byte> input, Span<byte> output,
        int width, bool opaque)
    {
        var pixel = 0;
        if (Avx.IsSupported) {
            var alpha = Vector128.Create(opaque ? 0xff000000u : 0u);
            // Each step handles four pixels (16 floats). Every half-vector is one pixel, and the
            // two saturating packs narrow to 16 then 8 bits in pixel order. The clamp has already
            // kept values in 0..255.
            for (; pixel <= width - 4; pixel += 4) {
                var inputChunk = input.Slice(pixel * 16, 64);
                var first = MemoryMarshal.Read<Vector256<float>>(inputChunk);
                var second = MemoryMarshal.Read<Vector256<float>>(inputChunk[32..]);
                var firstLow = CodeFloat4(first.GetLower());
                var firstHigh = CodeFloat4(first.GetUpper());
                var firstInt32 = Sse2.PackSignedSaturate(firstLow, firstHigh);
                var secondLow = CodeFloat4(second.GetLower());
                var secondHigh = CodeFloat4(second.GetUpper());
                var secondInt32 = Sse2.PackSignedSaturate(secondLow, secondHigh);
                var merged = Vector128.AsUInt32(
                    Sse2.PackUnsignedSaturate(firstInt32, secondInt32)) | alpha;
                MemoryMarshal.Write(output[(pixel * 4)..], in merged);
            }
        }
        var source = MemoryMarshal.Cast<byte, float>(input);
        var destination = MemoryMarshal.Cast<byte, uint>(output);
        for (; pixel < width; pixel++) {
            var offset = pixel * 4;
            destination[pixel] = (uint)(ExtendedRgbReader.DisplayCode(source[offset])
                | (ExtendedRgbReader.DisplayCode(source[offset + 1]) << 8)
                | (ExtendedRgbReader.DisplayCode(source[offset + 2]) << 16)
                | ((opaque ? 255 : ExtendedRgbReader.DisplayCode(source[offset + 3])) << 24));
        }
    }

    // Matches ExtendedRgbReader.DisplayCode for four values at once.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<int> CodeFloat4(Vector128<float> value)
    {
        // Values are clamped to 0..1, then widened to double before *255 + 0.5 and truncation,
        // mirroring DisplayCode's double arithmetic.
        var clamped = Sse.Min(Sse.Max(value, Vector128<float>.Zero), Vector128.Create(1f));
        return Avx.ConvertToVector128Int32WithTruncation(
            Avx.Add(Avx.Multiply(
                Avx.ConvertToVector256Double(clamped),
                Vector256.Create(255.0)),
                Vector256.Create(0.5)));
    }
}

/*
 * Renders the frame's luma as opaque grey BGRA, one row per parallel task. LuminanceTransform
 * supplies the readers and the level scale. With AVX2, except for Gbrp16, rows are converted in
 * batches of eight pixels, six for V210, through ReadExtended or the transform's batch readers and
 * then Pack. A scalar loop converts the remaining columns through ReadRgb and Luminance with the
 * same rounding.
 */
using System;
using System.Threading.Tasks;
using BroadcastMonitor.Core;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace BroadcastMonitor.Scopes;

// Monochrome is the Y’ of the current source, drawn as grey.
internal static class PictureLuminance
{
    internal static void Render(VideoFrame frame, byte[] output)
    {
        var transform = LuminanceTransform.For(frame);
        var width = frame.Width;
        var scale = transform.Scale;
        var format = frame.PixelFormat;
        var v210 = format == VideoPixelFormat.V210;
        var extended = ExtendedRgbReader.Supports(format);
        var simd = Avx2.IsSupported && format != VideoPixelFormat.Gbrp16;
        var batch = v210 ? 6 : 8;
        // Extended formats take 8 bytes per pixel for Bgra16 and 16 for the float layout, and
        // checked throws on overflow rather than wrapping; for other formats the value is 0, so
        // the length test below always passes.
        var wideRowBytes = extended && simd
            ? checked(width * (format == VideoPixelFormat.Bgra16 ? 8 : 16))
            : 0;
        Parallel.For(0, frame.Height, ScopeParallel.Options, y =>
        {
            var row = frame.Pixels.Slice(y * frame.RowBytes, frame.RowBytes);
            var destination = MemoryMarshal.Cast<byte, uint>(
                output.AsSpan(y * width * 4, width * 4));
            var x = 0;
            // A row shorter than the bytes the extended batch reader would touch skips straight to
            // the scalar loop.
            if (simd && row.Length >= wideRowBytes)
                for (; x <= width - batch; x += batch)
                {
                    var levels = extended
                        ? ReadExtended(row, x, format, transform)
                        : v210
                            ? transform.ReadV210Batch(row, x / 6,
                                out _, out _, out var legalY)
                            : transform.ReadEightBatch(row, x, format,
                                out legalY, out _, out _);
                    var packed = Pack(levels, scale);
                    ref var destinationRef = ref MemoryMarshal.GetReference(destination.Slice(x));
                    // Six V210 pixels are written as four through a 128-bit store and two through
                    // one 64-bit write, so nothing past column x + 5 is touched.
                    if (v210)
                    {
                        Vector128.StoreUnsafe(packed.GetLower(), ref destinationRef);
                        MemoryMarshal.Cast<uint, ulong>(destination.Slice(x + 4, 2))[0] =
                            packed.GetUpper().AsUInt64().GetElement(0);
                    }
                    else
                        Vector256.StoreUnsafe(packed, ref destinationRef);
                }
            for (; x < width; x++)
            {
                transform.ReadRgb(frame, row, x, format, out var red, out var green,
                    out var blue);
                var level = transform.Luminance(red, green, blue);
                // Rounds level × 255 / scale to the nearest integer: at scale 1023, level 512
                // gives (130560 + 511) / 1023 = 128; multiplying by 0x010101 repeats that byte in
                // blue, green and red.
                destination[x] = unchecked(
                    0xFF000000 | ((uint)((level * 255 + scale / 2) / scale) * 0x010101u));
            }
        });
    }

    // Level at the transform's scale to a grey BGRA pixel. The divisions by
    // 1023 and 4095 are rounded with a shift approximation; the multiply by
    // 0x00010101 copies the byte into blue, green and red.
    private static Vector256<uint> Pack(Vector256<int> levels, int scale)
    {
        // Dividing by 32768 is an exact shift: (level × 255 + 16384) >> 15.
        if (scale == 32768)
            levels = (levels * 255 + Vector256.Create(16384)) >> 15;
        else if (scale != 255)
        {
            var shaped = levels * 255 + Vector256.Create(scale / 2);
            // For scale 1023 and level 512, shaped is 131071, shaped >> 10 is 127, and (131071 + 1
            // + 127) >> 10 gives 128, matching the scalar loop; any scale other than 255, 1023 and
            // 32768 takes the 12-bit shift.
            levels = scale == 1023
                ? (shaped + Vector256.Create(1) + (shaped >> 10)) >> 10
                : (shaped + Vector256.Create(1) + (shaped >> 12)) >> 12;
        }
        return Avx2.MultiplyLow(levels, Vector256.Create(0x00010101)).AsUInt32()
            | Vector256.Create(0xFF000000u);
    }

    // Eight pixels of 16-bit integer RGBA or 32-bit float RGBA as luma levels
    // at the transform's scale.
    private static Vector256<int> ReadExtended(ReadOnlySpan<byte> row, int x,
        VideoPixelFormat format, LuminanceTransform transform)
    {
        ref var bytes = ref MemoryMarshal.GetReference(row);
        if (format == VideoPixelFormat.Bgra16)
        {
            // BGRA memory order; codes above 32768 clamp to it.
            var offset = (nuint)(x * 8);
            // Two 32-byte loads hold eight pixels of eight bytes; PermuteVar8x32 gathers words 0,
            // 2, 4, 6 (or 1, 3, 5, 7) of each load into its low half, and Permute2x128 with 0x20
            // joins those halves, so pixels stay in order.
            var first = Vector256.LoadUnsafe(ref bytes, offset).AsInt32();
            var second = Vector256.LoadUnsafe(ref bytes, offset + 32).AsInt32();
            var evenWires = Vector256.Create(0, 2, 4, 6, 0, 0, 0, 0);
            var oddWires = Vector256.Create(1, 3, 5, 7, 0, 0, 0, 0);
            // The even 32-bit words hold B (low 16 bits) and G (high 16 bits); the odd words hold
            // R, and alpha is ignored.
            var evenWords = Avx2.Permute2x128(
                Avx2.PermuteVar8x32(first, evenWires), Avx2.PermuteVar8x32(second, evenWires), 0x20);
            var oddWords = Avx2.Permute2x128(
                Avx2.PermuteVar8x32(first, oddWires), Avx2.PermuteVar8x32(second, oddWires), 0x20);
            var sixteen = Vector256.Create(0xFFFF);
            var encoded = Vector256.Create(0x8000);
            // Arguments go in red, green, blue order, matching the float path's LinearBatch call.
            return transform.LinearBatch(
                Avx2.Min(oddWords & sixteen, encoded),
                Avx2.Min((evenWords.AsUInt32() >> 16).AsInt32(), encoded),
                Avx2.Min(evenWords & sixteen, encoded));
        }
        // Each float pixel takes 16 bytes, so four 32-byte loads cover eight pixels, one per
        // 128-bit half; element 0 is taken as blue, 1 as green and 2 as red.
        var byteOffset = (nuint)(x * 16);
        var fourFloats = Vector256.LoadUnsafe(ref bytes, byteOffset).AsSingle();
        var fourFloats1 = Vector256.LoadUnsafe(ref bytes, byteOffset + 32).AsSingle();
        var fourFloats2 = Vector256.LoadUnsafe(ref bytes, byteOffset + 64).AsSingle();
        var fourFloats3 = Vector256.LoadUnsafe(ref bytes, byteOffset + 96).AsSingle();
        // The in-lane shuffles leave pixels 0, 2, 4, 6 in the low half and 1, 3, 5, 7 in the high
        // half, which the final permute (0, 4, 1, 5, 2, 6, 3, 7) puts back in order 0 to 7.
        var lowPairs = Avx.Shuffle(fourFloats, fourFloats1, 0x44);
        var highPairs = Avx.Shuffle(fourFloats2, fourFloats3, 0x44);
        var blue = Quantize(Avx.Shuffle(lowPairs, highPairs, 0x88));
        var green = Quantize(Avx.Shuffle(lowPairs, highPairs, 0xDD));
        var red = Quantize(Avx.Shuffle(
            Avx.Shuffle(fourFloats, fourFloats1, 0xAA),
            Avx.Shuffle(fourFloats2, fourFloats3, 0xAA), 0x88));
        return Avx2.PermuteVar8x32(transform.LinearBatch(red, green, blue), Vector256.Create(0, 4, 1, 5, 2, 6, 3, 7));
    }

    // Float samples clamp to 0–1, scale to 32768 and round, halves upward.
    private static Vector256<int> Quantize(Vector256<float> value)
    {
        var clamped = Avx.Min(Avx.Max(value, Vector256<float>.Zero), Vector256.Create(1f)) * Vector256.Create(32768f);
        var truncated = Avx.ConvertToVector256Int32WithTruncation(clamped);
        var remainder = clamped - Avx.ConvertToVector256Single(truncated);
        // The comparison yields −1 where the remainder is at least 0.5, so subtracting it adds
        // one: 100.5 truncates to 100 and becomes 101.
        return truncated - Avx.Compare(remainder, Vector256.Create(.5f),
            FloatComparisonMode.OrderedGreaterThanOrEqualNonSignaling).AsInt32();
    }
}

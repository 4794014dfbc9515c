/*
 * Vectorised form of the PictureHueSaturation maths for 8/10-bit packed RGB and YCbCr rows. Render
 * reads batches of eight pixels, six for V210, as 32-bit integer lanes. Convert normalises and
 * rebuilds four lanes at a time in doubles, and the results are packed into BGRA with opaque
 * alpha. Without AVX2, or for extended RGB formats, Render returns 0 and leaves every column to
 * the caller.
 */
using System;
using System.Numerics;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

// 8/10-bit packed RGB and YCbCr rows to the hue/saturation display colour,
// BGRA output. Returns the columns converted; the caller finishes the rest.
internal static class PictureHueSaturationSimd
{
    internal static int Render(ReadOnlySpan<byte> row, Span<byte> output, VideoFrame frame)
    {
        if (!Avx2.IsSupported || ExtendedRgbReader.Supports(frame.PixelFormat))
            return 0;
        var yuv = frame.PixelFormat is VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210;
        // V210 packs six pixels per group, hence a batch of six.
        var batch = frame.PixelFormat == VideoPixelFormat.V210 ? 6 : 8;
        var scale = frame.SampleScale;
        var (kr, kb) = PictureHueSaturation.Coefficients(frame.ColorSpace);
        var x = 0;
        Vector256<int> r = default, g = default, b = default;
        // Stops once less than a whole batch remains; for a V210 width of 1000 the last batch
        // starts at 990 and 996 is returned, leaving columns 996–999 to the caller.
        for (; x <= frame.Width - batch; x += batch)
        {
            if (yuv)
                NativeYuvSimd.Read(row, x, frame.PixelFormat,
                    out r, out g, out b);
            else
                PackedRgbSimd.Read(row, x, frame.PixelFormat,
                    out r, out g, out b);
            // A 256-bit double vector holds four values, so the eight integer lanes are converted
            // in two halves of four.
            Convert(r.GetLower(), g.GetLower(), b.GetLower(), yuv, scale, kr, kb,
                out var redLow, out var greenLow, out var blueLow);
            Convert(r.GetUpper(), g.GetUpper(), b.GetUpper(), yuv, scale, kr, kb,
                out var redHigh, out var greenHigh, out var blueHigh);
            if (batch == 8)
            {
                // Blue goes in the low byte, then green and red, with alpha 0xFF on top, which
                // stores as B, G, R, A in little-endian memory.
                var pixels = Vector256.Create(blueLow, blueHigh)
                    | Avx2.ShiftLeftLogical(Vector256.Create(greenLow, greenHigh), 8)
                    | Avx2.ShiftLeftLogical(Vector256.Create(redLow, redHigh), 16)
                    | Vector256.Create(unchecked((int)0xFF000000));
                PictureNativeSimd.Store(output, x, batch, pixels.AsUInt32());
            }
            else
            {
                // Six pixels do not fill the eight-lane store, so they are written byte by byte:
                // pixels 0–3 from the low half, 4–5 from lanes 0–1 of the high half.
                for (var pixel = 0; pixel < batch; pixel++)
                {
                    var lane = pixel & 3;
                    var offset = (x + pixel) * 4;
                    output[offset] = (byte)(pixel < 4 ? blueLow : blueHigh).GetElement(lane);
                    output[offset + 1] = (byte)(pixel < 4 ? greenLow : greenHigh).GetElement(lane);
                    output[offset + 2] = (byte)(pixel < 4 ? redLow : redHigh).GetElement(lane);
                    output[offset + 3] = 255;
                }
            }
        }
        return x;
    }

    private static void Convert(Vector128<int> r, Vector128<int> g, Vector128<int> b,
        bool yuv, int scale, double kr, double kb,
        out Vector128<int> red, out Vector128<int> green, out Vector128<int> blue)
    {
        Vector256<double> cb;
        Vector256<double> cr;
        // In the YCbCr path g carries Cb and b carries Cr, and r is unused; scale 1023 picks the
        // 10-bit neutral and span, any other scale the 8-bit ones.
        if (yuv)
        {
            var neutral = Vector256.Create(scale == 1023 ? 512d : 128d);
            var range = Vector256.Create(scale == 1023 ? 896d : 224d);
            cb = Avx.Divide(Avx.Subtract(Avx.ConvertToVector256Double(g), neutral), range);
            cr = Avx.Divide(Avx.Subtract(Avx.ConvertToVector256Double(b), neutral), range);
        }
        else
        {
            var divisor = Vector256.Create((double)scale);
            var rv = Avx.Divide(Avx.ConvertToVector256Double(r), divisor);
            var gv = Avx.Divide(Avx.ConvertToVector256Double(g), divisor);
            var bv = Avx.Divide(Avx.ConvertToVector256Double(b), divisor);
            var luma = Avx.Add(Avx.Add(
                Avx.Multiply(rv, Vector256.Create(kr)),
                Avx.Multiply(gv, Vector256.Create(1 - kr - kb))),
                Avx.Multiply(bv, Vector256.Create(kb)));
            cb = Avx.Divide(Avx.Subtract(bv, luma), Vector256.Create(2 * (1 - kb)));
            cr = Avx.Divide(Avx.Subtract(rv, luma), Vector256.Create(2 * (1 - kr)));
        }
        // Same rebuild at a fixed luma of 0.5 as the scalar FromNormalizedChroma.
        var normalizedRed = Avx.Add(Vector256.Create(0.5), Avx.Multiply(cr, Vector256.Create(2 * (1 - kr))));
        var normalizedBlue = Avx.Add(Vector256.Create(0.5), Avx.Multiply(cb, Vector256.Create(2 * (1 - kb))));
        var normalizedGreen = Avx.Divide(
            Avx.Subtract(Avx.Subtract(Vector256.Create(0.5), Avx.Multiply(normalizedRed, Vector256.Create(kr))),
                Avx.Multiply(normalizedBlue, Vector256.Create(kb))),
            Vector256.Create(1 - kr - kb));
        red = Display(normalizedRed);
        green = Display(normalizedGreen);
        blue = Display(normalizedBlue);
        if (!yuv)
        {
            // Matching RGB has neutral chroma; its rounded luma difference is not a hue.
            var neutral = Sse2.And(Sse2.CompareEqual(r, g), Sse2.CompareEqual(g, b));
            var value = Vector128.Create(128);
            // BlendVariable takes 128 in lanes where the mask is all ones, so only pixels with
            // equal R, G and B become mid grey.
            red = Sse41.BlendVariable(red, value, neutral);
            green = Sse41.BlendVariable(green, value, neutral);
            blue = Sse41.BlendVariable(blue, value, neutral);
        }
    }

    /// <summary>
    /// Clamping to 0–1, adding 0.5 and truncating rounds halves upward; as the value is never
    /// negative, this matches the scalar rounding away from zero.
    /// </summary>
    private static Vector128<int> Display(Vector256<double> value) =>
        Avx.ConvertToVector128Int32WithTruncation(
            Avx.Add(Avx.Multiply(Avx.Min(Avx.Max(value, Vector256<double>.Zero),
                Vector256.Create(1d)), Vector256.Create(255d)), Vector256.Create(.5)));
}

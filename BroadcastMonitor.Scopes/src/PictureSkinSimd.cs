/*
 * Tests eight pixels at once for skin tone in single-precision floating point, or hands the row to
 * the fixed-point matcher when the matcher is set to use it. Both branches scale samples to luma
 * near [0, 1] and opponent chroma near ±0.5 before calling MatchMask.
 */
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal static class PictureSkinSimd
{
    internal static Vector256<int> Match(ReadOnlySpan<byte> row, int x, VideoFrame frame,
        in PictureSkinZebra.Matcher matcher)
    {
        if (matcher.UsesFixedPoint) return matcher.FixedPoint.Match(row, x);
        int sampleScale = frame.SampleScale;
        if (frame.PixelFormat is VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210)
        {
            NativeYuvSimd.Read(row, x, frame.PixelFormat, out var yv, out var cbv, out var crv);
            int factor = (sampleScale + 1) / 256;
            // Offsets and spans grow with factor for deeper samples; 10-bit samples use 64, 512,
            // 876 and 896.
            var y = Avx.ConvertToVector256Single(yv - Vector256.Create(16 * factor)) / Vector256.Create(219f * factor);
            var cb = Avx.ConvertToVector256Single(cbv - Vector256.Create(128 * factor)) / Vector256.Create(224f * factor);
            var cr = Avx.ConvertToVector256Single(crv - Vector256.Create(128 * factor)) / Vector256.Create(224f * factor);
            return matcher.MatchMask(y, cb, cr);
        }
        Vector256<int> redv = default, greenv = default, bluev = default;
        PackedRgbSimd.Read(row, x, frame.PixelFormat, out redv, out greenv, out bluev);
        var red = Avx.ConvertToVector256Single(redv) / Vector256.Create((float)sampleScale);
        var green = Avx.ConvertToVector256Single(greenv) / Vector256.Create((float)sampleScale);
        var blue = Avx.ConvertToVector256Single(bluev) / Vector256.Create((float)sampleScale);
        // Rec. 601 and Rec. 2020 weights are chosen explicitly, and any other colour space uses
        // the Rec. 709 weights.
        var (luma, blueLuma) = frame.ColorSpace switch
        {
            VideoColorSpace.Rec601 => (0.299f, 0.114f),
            VideoColorSpace.Rec2020 => (0.2627f, 0.0593f),
            _ => (0.2126f, 0.0722f),
        };
        var ly = red * Vector256.Create(luma) + green * Vector256.Create(1f - luma - blueLuma)
            + blue * Vector256.Create(blueLuma);
        // Uses the same opponent scaling as the YUV branch, so both feed MatchMask values in the
        // same range.
        var lcb = (blue - ly) / Vector256.Create(2f * (1f - blueLuma));
        var lcr = (red - ly) / Vector256.Create(2f * (1f - luma));
        return matcher.MatchMask(ly, lcb, lcr);
    }
}

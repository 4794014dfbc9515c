/*
 * Renders one row of 8-bit BGRA pixels into an opaque BGRA preview of a single channel, using AVX2
 * on 8 pixels per step. It returns how many pixels it produced, and returns 0 when AVX2 or the
 * channel view is not handled, so the caller renders the remaining pixels itself. Luma uses BT.709
 * weights, and Cb and Cr are shown only as grey. Red, green and blue are shown either as grey or
 * in their own colour.
 */
using System.Buffers.Binary;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Runtime.InteropServices;

namespace BroadcastMonitor.Scopes;

internal static class PictureChannelSimd
{
    public static int Render(ReadOnlySpan<byte> input, Span<byte> output, int width, VideoChannelView channel, bool grayscale)
    {
        // Coloured Cb and Cr, hue and saturation are left to other paths.
        if (!Avx2.IsSupported || channel is VideoChannelView.Hue or VideoChannelView.Saturation || (channel is VideoChannelView.Cb or VideoChannelView.Cr && !grayscale))
            return 0;
        if (channel is < VideoChannelView.Luminance or > VideoChannelView.Alpha)
            return 0;
        // The long arithmetic avoids int overflow. The check keeps the unchecked vector loads and
        // stores below inside both rows.
        if (input.Length < width * 4L || output.Length < width * 4L)
            throw new ArgumentException("The picture row is too small.");
        // Despite its name, this vector is 255 in each lane and serves as a one-byte mask.
        Vector256<uint> alpha = Vector256.Create(255u);
        int x = 0;
        for (; x <= width - 8; x += 8)
        {
            var packed = Vector256.AsUInt32(Vector256.LoadUnsafe(ref MemoryMarshal.GetReference(input), (nuint)(x * 4)));
            Vector256<uint> blue = packed & alpha;
            Vector256<uint> green = Avx2.ShiftRightLogical(packed, 8) & alpha;
            Vector256<uint> red = Avx2.ShiftRightLogical(packed, 16) & alpha;
            Vector256<uint> value = channel switch
            {
                VideoChannelView.Red => red,
                VideoChannelView.Green => green,
                VideoChannelView.Blue => blue,
                VideoChannelView.Alpha => Avx2.ShiftRightLogical(packed, 24),
                _ => Avx2.ShiftRightLogical(Avx2.MultiplyLow(red, Vector256.Create(13933u)) + Avx2.MultiplyLow(green, Vector256.Create(46871u))
                    + Avx2.MultiplyLow(blue, Vector256.Create(4732u)) + Vector256.Create(32768u), 16),
            };
            if (channel is VideoChannelView.Cb or VideoChannelView.Cr)
            {
                // The chroma difference is scaled by 35318/65536 for Cb or 41615/65536 for Cr.
                Vector256<int> difference = Avx2.MultiplyLow(Vector256.AsInt32(channel == VideoChannelView.Cb ? blue : red) - Vector256.AsInt32(value),
                    Vector256.Create(channel == VideoChannelView.Cb ? 35318 : 41615));
                // Rounds the magnitude, restores the sign, offsets by 128 and clamps to 0..255. A
                // neutral grey has B equal to Y, so it comes out at 128.
                value = Vector256.AsUInt32(Avx2.Min(Avx2.Max(Avx2.Sign(Vector256.AsInt32(Avx2.ShiftRightLogical(
                    Avx2.Abs(difference) + Vector256.Create(32768u), 16)), difference) + Vector256.Create(128), Vector256<int>.Zero), Vector256.Create(255)));
            }
            // Coloured R, G and B views keep only that channel's byte in place, for example
            // 0xFF0000 for red. Every other view repeats the value into all three bytes.
            Vector256<uint> result = grayscale || channel is not (VideoChannelView.Red or VideoChannelView.Green or VideoChannelView.Blue)
                ? value | Avx2.ShiftLeftLogical(value, 8) | Avx2.ShiftLeftLogical(value, 16)
                : packed & Vector256.Create(channel switch { VideoChannelView.Green => 0x00FF00u, VideoChannelView.Red => 0xFF0000u, _ => 0x0000FFu });
            // Forces alpha to 255 and writes 32 bytes at byte offset x × 4.
            Vector256.StoreUnsafe((result | Vector256.Create(0xFF000000u)).AsByte(), ref MemoryMarshal.GetReference(output), (nuint)(x * 4));
        }
        // The returned count is always a multiple of 8, and at most the width.
        return x;
    }
}

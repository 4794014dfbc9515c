/*
 * Adds a flat colour into a 32-bit BGRA pixel buffer, saturating each channel at 255. The colour
 * covers either a clamped rectangle or, through AddBar, a bar from a top row down to the last row.
 * Each row is filled with AVX2 adds eight pixels at a time, then SSE2 adds four at a time, then a
 * scalar loop for the rest.
 */
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace BroadcastMonitor.Scopes;

internal static class HistogramRasterizer
{
    internal static void AddBar(byte[] pixels, int width, int height, int left, int right, int top, byte blue, byte green, byte red, byte alpha)
    {
        AddRectangle(pixels, width, height, left, right, top, height, blue, green, red, alpha);
    }

    internal static unsafe void AddRectangle(byte[] pixels, int width, int height, int left, int right, int top, int bottom, byte blue, byte green, byte red, byte alpha)
    {
        left = Math.Clamp(left, 0, width);
        right = Math.Clamp(right, 0, width);
        top = Math.Clamp(top, 0, height);
        bottom = Math.Clamp(bottom, 0, height);
        // Premultiplies each channel by alpha with integer division and packs it as B, G, R in the
        // low three bytes; the top byte stays 0, so each pixel's alpha byte is never changed.
        // Example: blue 200 at alpha 128 gives 200*128/255 = 100.
        uint value = (uint)(blue * alpha / 255 | (green * alpha / 255) << 8
            | (red * alpha / 255) << 16);
        // A rectangle that is empty or inverted after clamping, or a colour that premultiplies to
        // black, adds nothing.
        if (left >= right || top >= bottom || value == 0)
        {
            return;
        }

        Vector256<byte> wideValue = Vector256.Create(value).AsByte();
        Vector128<byte> narrowValue = Vector128.Create(value).AsByte();
        fixed (byte* start = pixels)
        {
            for (int row = top; row < bottom; row++)
            {
                // Assumes four bytes per pixel and rows packed at width*4 bytes, so the array must
                // hold at least width*height*4 bytes.
                byte* pixel = start + (row * width + left) * 4;
                int remaining = right - left;
                if (Avx2.IsSupported)
                {
                    while (remaining >= 8)
                    {
                        Avx.Store(pixel, Avx2.AddSaturate(Avx.LoadVector256(pixel), wideValue));
                        remaining -= 8;
                        pixel += 32;
                    }
                }

                if (Sse2.IsSupported)
                {
                    while (remaining >= 4)
                    {
                        Sse2.Store(pixel, Sse2.AddSaturate(Sse2.LoadVector128(pixel), narrowValue));
                        remaining -= 4;
                        pixel += 16;
                    }
                }

                // The scalar tail handles whatever the vector loops left, with the same per-byte
                // saturating add.
                while (remaining-- > 0)
                {
                    *pixel = (byte)Math.Min(255, *pixel + (byte)value);
                    pixel[1] = (byte)Math.Min(255, pixel[1] + (byte)(value >> 8));
                    pixel[2] = (byte)Math.Min(255, pixel[2] + (byte)(value >> 16));
                    pixel += 4;
                }
            }
        }
    }
}

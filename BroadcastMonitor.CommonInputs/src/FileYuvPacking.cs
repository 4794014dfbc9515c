/*
 * Packs planar 16-bit-per-sample 4:2:2 YUV (a full Y plane, then U and V planes at half width)
 * into a V210 frame. Every six pixels become four 32-bit words, each holding three 10-bit
 * components.
 */
using BroadcastMonitor.Core;
using System.Runtime.CompilerServices;

namespace BroadcastMonitor.CommonInputs;

internal static class FileYuvPacking
{
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static unsafe void Pack422(byte[] planar, VideoFrame frame)
    {
        int width = frame.Width, height = frame.Height;
        // The planar buffer needs 2·w·h bytes of Y plus w·h bytes each of U and V, so 4·w·h bytes
        // in total. A row needs ceil(w/6)·16 bytes, for example 48 bytes when w is 14.
        if ((width & 1) != 0 || frame.PixelFormat != VideoPixelFormat.V210 ||
            planar.Length < checked(width * height * 4) || frame.RowBytes < (width + 5) / 6 * 16)
            throw new ArgumentException("Invalid planar 10-bit 4:2:2 raster.");
        fixed (byte* sourceBase = planar)
        fixed (byte* pixels = &frame.WritablePixels.GetPinnableReference())
        {
            ushort* y = (ushort*)sourceBase;
            ushort* u = y + width * height, v = u + width * height / 2;
            for (int row = 0; row < height; row++)
            {
                uint* dst = (uint*)(pixels + row * frame.RowBytes);
                int x = 0;
                for (; x + 6 <= width; x += 6)
                {
                    int pair = x / 2;
                    // Components follow the V210 order Cb0 Y0 Cr0, Y1 Cb1 Y2, Cr1 Y3 Cb2, Y4 Cr2
                    // Y5, from the low bits upward.
                    dst[0] = u[pair] | ((uint)y[x] << 10) | ((uint)v[pair] << 20);
                    dst[1] = y[x + 1] | ((uint)u[pair + 1] << 10) | ((uint)y[x + 2] << 20);
                    dst[2] = v[pair + 1] | ((uint)y[x + 3] << 10) | ((uint)u[pair + 2] << 20);
                    dst[3] = y[x + 4] | ((uint)v[pair + 2] << 10) | ((uint)y[x + 5] << 20);
                    dst += 4;
                }
                // The partial group and the row padding are zeroed, because the tail loop ORs its
                // values in.
                new Span<byte>(dst, frame.RowBytes - x / 6 * 16).Clear();
                for (int i = 0; x < width; x++, i++)
                {
                    // In the tail, the slot for Y_i is 2i+1, Cb is at 2i and Cr at 2i+2. With two
                    // leftover pixels, Y0 goes to word 0 at bit 10, Cb and Cr go to word 0 at bits
                    // 0 and 20, and Y1 goes to word 1 at bit 0.
                    int bit = i * 2 + 1;
                    dst[bit / 3] |= (uint)y[x] << (bit % 3 * 10);
                    if ((i & 1) == 0)
                    {
                        bit = i * 2;
                        dst[bit / 3] |= (uint)u[x / 2] << (bit % 3 * 10);
                        bit += 2;
                        dst[bit / 3] |= (uint)v[x / 2] << (bit % 3 * 10);
                    }
                }
                y += width; u += width / 2; v += width / 2;
            }
        }
    }
}

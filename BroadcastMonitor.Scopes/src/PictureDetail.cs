/*
 * Sharpens or focus-peaks a BGRA frame in place, four bytes per pixel. It first builds a full luma
 * plane in a pooled buffer, then processes rows in parallel. Each pixel's luma is compared with
 * its four neighbours two pixels away, forming a Laplacian. The pixel is either painted with a
 * marker colour or has that response added to its colour bytes, using AVX2 for eight pixels at a
 * time where it is available.
 */
using System;
using System.Buffers;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Threading.Tasks;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal static class PictureDetail
{
    /// <summary>
    /// Pixels must hold at least width * height * 4 bytes; with peaking off, a non-positive
    /// strength returns without touching the frame.
    /// </summary>
    public static void Apply(byte[] pixels, int width, int height, int strength, int threshold, bool peaking = false, int color = 0xFF0000)
    {
        if (!peaking && strength <= 0) return;
        // Checked arithmetic throws OverflowException rather than renting a wrapped size.
        int count = checked(width * height);
        // A rented array may be longer than count; only the first count entries are read.
        byte[] luma = ArrayPool<byte>.Shared.Rent(count);
        try
        {
            int i = 0;
            if (Avx2.IsSupported)
                for (; i <= count - 8; i += 8)
                {
                    Vector256<int> r = default, g = default, b = default;
                    PackedRgbSimd.Read(pixels, i, VideoPixelFormat.Bgra8, out r, out g, out b);
                    Vector256<int> y = PictureNativeSimd.Luma(r, g, b);
                    for (int x = 0; x < 8; x++) luma[i + x] = (byte)Vector256.GetElement(y, x);
                }
            for (; i < count; i++)
            {
                int p = i * 4;
                // The weights sum to 65536, so white gives (65536*255+32768)>>16 = 255; adding
                // 32768 rounds instead of truncating.
                luma[i] = (byte)((13933 * pixels[p + 2] + 46871 * pixels[p + 1] + 4732 * pixels[p] + 32768) >> 16); // BT.709
            }
            // Every neighbour read comes from the luma plane built before writing starts, and each
            // row writes only its own pixels, so parallel rows cannot see each other's changes.
            Parallel.For(0, height, ScopeParallel.Options, y =>
            {
                for (int x = 0; x < width; x++)
                {
                    // Loads span x-2 to x+9, so this range keeps eight-lane reads inside the row;
                    // elsewhere the scalar path clamps.
                    if (Avx2.IsSupported && x >= 2 && x <= width - 10)
                    {
                        Vector256<int> c = Load(luma, y * width + x);
                        Vector256<int> ring = Load(luma, y * width + x - 2) + Load(luma, y * width + x + 2) + Load(luma, Math.Max(0, y - 2) * width + x) + Load(luma, Math.Min(height - 1, y + 2) * width + x);
                        // Four times the centre minus the ring is zero on flat areas and large at
                        // edges.
                        Vector256<int> laplace = Avx2.ShiftLeftLogical(c, 2) - ring;
                        if (peaking)
                        {
                            int p = (y * width + x) * 4;
                            Vector256<uint> source = Vector256.LoadUnsafe(in pixels[p]).AsUInt32();
                            // Lanes whose absolute response exceeds threshold*4 take the colour in
                            // the low 24 bits; alpha is kept.
                            Vector256<uint> mask = Avx2.CompareGreaterThan(Avx2.Abs(laplace).AsInt32(), Vector256.Create(threshold * 4)).AsUInt32();
                            Vector256.StoreUnsafe((((source & Vector256.Create(0xFF000000u)) | Vector256.Create((uint)color)) & mask | source & ~mask).AsByte(), ref pixels[p]);
                            // Adding 7 plus the loop's increment moves on by eight pixels.
                            x += 7; continue;
                        }
                        // Avx2.Sign gives the result the sign of laplace and zeroes lanes where
                        // laplace is zero.
                        Vector256<int> enhancement = Avx2.Sign(HsvSimd.Divide(Avx2.MultiplyLow(Avx2.Max(Avx2.Abs(laplace).AsInt32() - Vector256.Create(threshold * 4), Vector256<int>.Zero), Vector256.Create(strength)), Vector256.Create(200)), laplace);
                        int pp = (y * width + x) * 4;
                        Vector256<uint> v = Vector256.LoadUnsafe(in pixels[pp]).AsUInt32();
                        Vector256<uint> u = Vector256.Create(0xFFu);
                        Vector256<uint> blue = Boost((Avx2.ShiftRightLogical(v, 16) & u).AsInt32(), enhancement);
                        Vector256<uint> green = Boost((Avx2.ShiftRightLogical(v, 8) & u).AsInt32(), enhancement);
                        Vector256.StoreUnsafe((Boost((v & u).AsInt32(), enhancement) | Avx2.ShiftLeftLogical(green, 8) | Avx2.ShiftLeftLogical(blue, 16) | (v & Vector256.Create(0xFF000000u))).AsByte(), ref pixels[pp]);
                        x += 7;
                    }
                    else
                    {
                        int p = y * width + x;
                        int ring = luma[y * width + Math.Max(0, x - 2)] + luma[y * width + Math.Min(width - 1, x + 2)] + luma[Math.Max(0, y - 2) * width + x] + luma[Math.Min(height - 1, y + 2) * width + x];
                        int laplace = 4 * luma[p] - ring;
                        if (peaking)
                        {
                            if (Math.Abs(laplace) > threshold * 4) { pixels[p * 4] = (byte)color; pixels[p * 4 + 1] = (byte)(color >> 8); pixels[p * 4 + 2] = (byte)(color >> 16); }
                            continue;
                        }
                        // Example: laplace 60, threshold 5, strength 100 gives (60-20)*100/200 =
                        // 20, added to bytes 0 to 2.
                        int enhancement = Math.Sign(laplace) * Math.Max(0, Math.Abs(laplace) - threshold * 4) * strength / 200;
                        for (int channel = 0; channel < 3; channel++) pixels[p * 4 + channel] = (byte)Math.Clamp(pixels[p * 4 + channel] + enhancement, 0, 255);
                    }
                }
            });
        }
        finally { ArrayPool<byte>.Shared.Return(luma); }
    }
    /// <summary>
    /// Widens eight luma bytes at offset into eight ints.
    /// </summary>
    private static Vector256<int> Load(byte[] luma, int offset) => Avx2.ConvertToVector256Int32(Vector128.Create(Vector64.LoadUnsafe(in luma[offset]), Vector64<byte>.Zero));
    /// <summary>
    /// Adds boost and clamps each lane to 0..255.
    /// </summary>
    private static Vector256<uint> Boost(Vector256<int> value, Vector256<int> boost) =>
        Avx2.Min(Avx2.Max(value + boost, Vector256<int>.Zero), Vector256.Create(255)).AsUInt32();
}

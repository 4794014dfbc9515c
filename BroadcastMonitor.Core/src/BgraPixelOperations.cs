/*
 * Rewrites 32-bit BGRA pixels in place: swapping the red and blue bytes with optional forced
 * alpha, forcing alpha to 255, or applying per-pixel AND/OR masks. Each method rejects spans that
 * are not a multiple of four bytes, runs a wide vector pass where available, and finishes the
 * leftover bytes with scalar code.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace BroadcastMonitor.Core;

public static class BgraPixelOperations
{
    internal static void SwapRedBlue(Span<byte> pixels, bool opaque)
    {
        if ((pixels.Length & 3) != 0)
            throw new ArgumentException("BGRA data must contain complete pixels.", nameof(pixels));
        // ORed into every pixel; 0xFF000000 sets byte 3 (alpha) to 255, while zero leaves alpha as
        // it was.
        var fill = opaque ? 0xFF00_0000U : 0U;
        if (Avx2.IsSupported)
        {
            // For each 4-byte pixel, indices 2,1,0,3 swap bytes 0 and 2 and keep bytes 1 and 3;
            // the pattern is repeated in both 128-bit lanes because the shuffle works within each
            // lane.
            var shuffle = Vector128.Create(
                (byte)2, 1, 0, 3, 6, 5, 4, 7, 10, 9, 8, 11, 14, 13, 12, 15);
            var wideShuffle = Vector256.Create(shuffle, shuffle);
            var wideFill = Vector256.AsByte(Vector256.Create(fill));
            var vectors = MemoryMarshal.Cast<byte, Vector256<byte>>(pixels);
            foreach (ref var vector in vectors)
                // VPSHUFB is fixed-latency and keeps both 128-bit halves busy.
                vector = Avx2.Shuffle(vector, wideShuffle) | wideFill;
            // Only a tail shorter than 32 bytes is left for the scalar loop.
            pixels = pixels.Slice(vectors.Length * Vector256<byte>.Count);
        }
        var remaining = MemoryMarshal.Cast<byte, uint>(pixels);
        foreach (ref var pixel in remaining)
            pixel = pixel & 0xFF00_FF00U | ((pixel & 0xFFU) << 16) | ((pixel >> 16) & 0xFFU) | fill;
    }

    public static void SetOpaqueAlpha(Span<byte> pixels)
    {
        if ((pixels.Length & 3) != 0)
            throw new ArgumentException("BGRA data must contain complete pixels.", nameof(pixels));
        if (Vector256.IsHardwareAccelerated && pixels.Length >= Vector256<byte>.Count)
        {
            var vectors = MemoryMarshal.Cast<byte, Vector256<uint>>(pixels);
            var alpha = Vector256.Create(0xFF00_0000U);
            foreach (ref var vector in vectors) vector |= alpha;
            pixels = pixels.Slice(vectors.Length * Vector256<byte>.Count);
        }
        // The all-ones AND leaves colours untouched; this call covers whatever tail the vector
        // pass left.
        ApplyMask(pixels, 0xFFFFFFFFU, 0xFF00_0000U);
    }

    public static void ApplyMask(Span<byte> pixels, uint andMask, uint orMask = 0)
    {
        if (pixels.Length % 4 != 0)
            throw new ArgumentException("BGRA data must contain complete pixels.", nameof(pixels));
        var longs = MemoryMarshal.Cast<byte, ulong>(pixels);
        // Both masks are duplicated into 64 bits so each ulong step handles two pixels.
        var and = andMask | ((ulong)andMask << 32);
        var or = orMask | ((ulong)orMask << 32);
        for (var i = 0; i < longs.Length; i++) longs[i] = (longs[i] & and) | or;
        // True when the pixel count is odd: 12 bytes are one ulong (bytes 0–7) plus this last
        // pixel at bytes 8–11.
        if ((pixels.Length & 4) != 0)
        {
            var pixel = MemoryMarshal.Cast<byte, uint>(pixels[^4..]);
            pixel[0] = (pixel[0] & andMask) | orMask;
        }
    }
}

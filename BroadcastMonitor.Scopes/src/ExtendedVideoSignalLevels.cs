/*
 * Finds the lowest and highest colour sample over a band of frame rows, reading the first three of
 * every four channels per pixel and skipping the fourth. Read picks a 16-bit integer path or a
 * 32-bit float path by pixel format. Each path keeps running minima and maxima in vector
 * accumulators and in scalars across all rows, then folds the vector lanes into the scalars once
 * at the end. The float path maps floats to unsigned keys so vector unsigned min/max can order
 * them, and masks NaN out while infinities still count.
 */
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using BroadcastMonitor.Core;
using static System.Math;
using static System.Runtime.Intrinsics.Vector256;
using static System.Runtime.Intrinsics.X86.Avx2;

namespace BroadcastMonitor.Scopes;

internal static class ExtendedVideoSignalLevels
{
    internal static (double First, double Last) Read(VideoFrame frame, int first, int last, bool simd)
    {
        // An empty or inverted row range, or a frame with no width, yields the inverted pair (+∞,
        // −∞), so callers can tell that no sample was read.
        if (first >= last || frame.Width <= 0)
            return (double.PositiveInfinity, double.NegativeInfinity);
        return frame.PixelFormat == VideoPixelFormat.Bgra16
            ? Read16(frame, first, last, simd) : ReadFloat(frame, first, last, simd);
    }
    private static (double First, double Last) Read16(VideoFrame frame, int first, int last, bool simd)
    {
        const ushort Half = 32768; ushort low = ushort.MaxValue, high = 0;
        var lows = Create(ushort.MaxValue); var highs = Vector256<ushort>.Zero;
        for (var row = first; row < last; row++)
        {
            // Only Width*8 bytes of each row are read, four 16-bit channels per pixel, so any
            // bytes past them up to RowBytes are ignored.
            var source = frame.Pixels.Slice(row * frame.RowBytes, frame.Width * 8);
            var offset = 0;
            if (simd)
            {
                var vectors = MemoryMarshal.Cast<byte, Vector256<ushort>>(source);
                foreach (var value in vectors)
                { lows = Min(lows, value); highs = Max(highs, value); }
                // A vector holds 16 values, exactly four pixels, so lane index mod 4 equals
                // channel index, and the scalar loop resumes at the first leftover pixel. Example:
                // width 10 gives 80 bytes, two vectors and offset 32, so pixels 8 and 9 are read
                // one by one.
                offset = vectors.Length * 16;
            }
            var scalars = MemoryMarshal.Cast<byte, ushort>(source);
            for (; offset < scalars.Length; offset += 4)
            { low = Min(low, Min(scalars[offset], Min(scalars[offset + 1], scalars[offset + 2]))); high = Max(high, Max(scalars[offset], Max(scalars[offset + 1], scalars[offset + 2]))); }
        }
        if (simd)
            for (var lane = 0; lane < 16; lane++)
                if ((lane & 3) != 3)
                { low = Min(low, Vector256.GetElement(lows, lane)); high = Max(high, Vector256.GetElement(highs, lane)); }
        // Values are scaled so 32768 reads as 1.0; 65535 gives about 2.0.
        return (low / (double)Half, high / (double)Half);
    }
    private static (double First, double Last) ReadFloat(VideoFrame frame, int first, int last, bool simd)
    {
        var low = float.PositiveInfinity; var high = float.NegativeInfinity;
        var lows = Create(uint.MaxValue);
        var highs = Vector256<uint>.Zero;
        var signMask = Create(0x80000000u);
        var magnitudeMask = Create(0x7fffffffu);
        var exponentLimit = Create(0x7f800000);
        for (var row = first; row < last; row++)
        {
            var source = frame.Pixels.Slice(row * frame.RowBytes, frame.Width * 16);
            var offset = 0;
            if (simd)
            {
                var vectors = MemoryMarshal.Cast<byte, Vector256<uint>>(source);
                foreach (var raw in vectors)
                {
                    // The mask is all ones only where the magnitude bits exceed the infinity
                    // pattern 0x7f800000, which is NaN; ±∞ equal that pattern and stay included.
                    var finite = Vector256.AsUInt32(CompareGreaterThan(Vector256.AsInt32(raw & magnitudeMask), exponentLimit));
                    // Positive floats get the sign bit set and negative floats get every bit
                    // flipped, so unsigned order matches float order: 1.0f (0x3F800000) becomes
                    // 0xBF800000, and −1.0f (0xBF800000) becomes 0x407FFFFF.
                    var key = raw ^ (Vector256.AsUInt32(ShiftRightArithmetic(Vector256.AsInt32(raw), 31)) | signMask);
                    // NaN lanes are forced to uint.MaxValue for the minimum and to 0 for the
                    // maximum, so they never win either comparison.
                    lows = Min(lows, key | finite); highs = Max(highs, key & ~finite);
                }
                offset = vectors.Length * 8;
            }
            var scalars = MemoryMarshal.Cast<byte, float>(source);
            for (; offset < scalars.Length; offset += 4)
            {
                Include(scalars[offset]); Include(scalars[offset + 1]); Include(scalars[offset + 2]);
            }
        }
        if (simd)
            for (var lane = 0; lane < 8; lane++)
                if ((lane & 3) != 3)
                {
                    var lowKey = Vector256.GetElement(lows, lane);
                    var highKey = Vector256.GetElement(highs, lane);
                    // NaN lanes leave the infinite sentinel untouched.
                    if (lowKey != uint.MaxValue) low = MathF.Min(low, Decode(lowKey));
                    if (highKey != 0) high = MathF.Max(high, Decode(highKey));
                }
        return (low, high);
        void Include(float value)
        {
            // MathF.Min and Max return NaN when given one, so NaN samples are dropped before they
            // reach the running limits.
            if (float.IsNaN(value)) return;
            low = MathF.Min(low, value); high = MathF.Max(high, value);
        }
        // Reverses the key mapping: a set top bit marks a positive source, so clearing it restores
        // the bits; otherwise every bit was flipped and is flipped back.
        static float Decode(uint key) => BitConverter.UInt32BitsToSingle((key & 0x80000000u) != 0
            ? key ^ 0x80000000u : ~key);
    }
}

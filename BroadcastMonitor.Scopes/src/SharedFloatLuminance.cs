/*
 * Builds a 16-bit luminance level per pixel for a float BGRA frame and stores it as a resource on
 * the frame, so several readers share one decode. TryAcquire admits only frames between 921,600
 * and 8,294,400 pixels on AVX2 hardware, reserving two bytes per pixel. Build splits the rows
 * among parallel workers; each worker converts eight pixels at a time with SIMD and handles the
 * leftover pixels of a row one by one. The level buffer is rented from the shared array pool and
 * returned on Dispose.
 */
using BroadcastMonitor.Core;
using System.Buffers;
using System.Numerics;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace BroadcastMonitor.Scopes;

/// <summary>One complete CPU luminance field for a captured float frame, released when its last reader finishes.</summary>
internal sealed class SharedFloatLuminance : IDisposable
{
    // Levels are stored as 16-bit values, so a 4K frame costs 15.8 MiB.
    private const string Key = "scope.float-luminance.v2";
    private readonly ushort[] levels;
    private readonly int width;

    private SharedFloatLuminance(int width, int height)
    {
        this.width = width;
        // A rented array can be longer than width*height, so Row slices by width instead of
        // exposing the array.
        levels = ArrayPool<ushort>.Shared.Rent(width * height);
    }

    /// <summary>One finished luminance row in original pixel order.</summary>
    internal ReadOnlySpan<ushort> Row(int y) => levels.AsSpan(y * width, width);
    public void Dispose() => ArrayPool<ushort>.Shared.Return(levels);

    internal static FrameResourceLease<SharedFloatLuminance>? TryAcquire(VideoFrame frame)
    {
        long pixels = (long)frame.Width * frame.Height;
        // Only the AVX2 decoder of 720p to 4K float frames is served here.
        if (!Avx2.IsSupported
            || frame.PixelFormat != VideoPixelFormat.BgraFloat
            || pixels is < 921_600 or > 8_294_400)
            return null;
        // The size hint equals the buffer bytes: pixels times two for ushort levels.
        return frame.AcquireResource(Key, pixels * 2, Build);
    }

    private static SharedFloatLuminance Build(VideoFrame frame)
    {
        SharedFloatLuminance result = new(frame.Width, frame.Height);
        try
        {
            LuminanceTransform transform = LuminanceTransform.For(frame, false);
            ReadOnlyMemory<byte> source = frame.PixelMemory;
            // Never more workers than rows, so each worker has at least one row.
            int workers = Math.Min(frame.Height, ScopeParallel.MaxDegree);
            if (workers == 1)
                DecodeRows(frame, source, transform, result, workers, 0);
            else
                Parallel.For(0, workers, ScopeParallel.Options, worker =>
                    DecodeRows(frame, source, transform, result, workers, worker));
            return result;
        }
        catch
        {
            // Returns the rented buffer when decoding throws, then rethrows so no half-filled
            // field is shared.
            result.Dispose();
            throw;
        }
    }

    private static void DecodeRows(VideoFrame frame, ReadOnlyMemory<byte> source,
        LuminanceTransform transform, SharedFloatLuminance result, int workers, int worker)
    {
        // Integer division splits rows evenly: Height 1080 with 8 workers gives worker 0 rows
        // 0..134 and worker 1 rows 135..269.
        int begin = frame.Height * worker / workers;
        int end = frame.Height * (worker + 1) / workers;
        for (int y = begin; y < end; y++)
        {
            ReadOnlySpan<byte> row = source.Span.Slice(y * frame.RowBytes, frame.RowBytes);
            int destination = y * frame.Width;
            int x = 0;
            for (; x <= frame.Width - 8; x += 8)
            {
                Vector256<int> values = ReadEight(row, x, transform);
                // Saturating pack clamps the eight int32 levels into 0..65535 before they are
                // stored as eight ushorts.
                Sse41.PackUnsignedSaturate(values.GetLower(), values.GetUpper())
                    .StoreUnsafe(ref result.levels[destination + x]);
            }
            // Covers the last Width mod 8 pixels, which are too few for a full vector.
            for (; x < frame.Width; x++)
            {
                transform.ReadRgb(frame, row, x, frame.PixelFormat, out int red, out int green, out int blue);
                result.levels[destination + x] = (ushort)transform.PlotLuminance(red, green, blue);
            }
        }
    }

    internal static Vector256<int> ReadEight(ReadOnlySpan<byte> row, int x, LuminanceTransform transform)
    {
        PackedRgbSimd.ReadFloatNominal(row, x, out Vector256<int> redBits, out Vector256<int> greenBits, out Vector256<int> blueBits);
        return transform.PlotLinearBatch(redBits, greenBits, blueBits);
    }
}

/*
 * Accumulates vectorscope samples into a grid of long counts and smooths it. Each sample comes as
 * 16.16 fixed-point coordinates and is split bilinearly over the four surrounding cells so that
 * together they receive Weight. Several entry points do this same split: with bounds checks,
 * without them, in adjacent pairs, or four points at once. Filter then blurs the grid with a
 * separable Gaussian whose integer taps also sum to Weight. Strength turns a filtered count into a
 * display byte through a logarithmic curve.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Threading.Tasks;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal static class VectorscopeDensity
{
    /// <summary>
    /// Total weight of one sample: 256 fractional steps in x times 256 in y.
    /// </summary>
    public const int Weight = 65536;

    public static void Add(long[] density, int size, long x16, long y16) =>
        Add(density, size, size, x16, y16);

    /// <summary>
    /// A point whose 2x2 block lies fully inside the grid goes to AddInterior. Elsewhere each
    /// corner is added only if it is on the grid, so weight falling outside is dropped. The
    /// arithmetic shift floors negative coordinates, and the low 16 bits still give the fraction
    /// above that floor.
    /// </summary>
    public static void Add(long[] density, int width, int height, long x16, long y16)
    {
        void Deposit(int px, int py, int weight)
        {
            if ((uint)px < (uint)width && (uint)py < (uint)height)
            {
                density[py * width + px] += weight;
            }
        }
        int x = (int)(x16 >> 16), y = (int)(y16 >> 16);
        if (x >= 0 && x < width - 1 && y >= 0 && y < height - 1)
        {
            AddInterior(density, width, x16, y16);
            return;
        }
        // Only the top 8 fraction bits are used. For x16 = 0x18000 (1.5) and y16 = 0x20000 (2.0),
        // fx = 128 and fy = 0, so cells (1,2) and (2,2) each get 128 * 256 = 32768.
        int fx = (int)(x16 & 0xFFFF) >> 8, fy = (int)(y16 & 0xFFFF) >> 8;
        Deposit(x, y, (256 - fx) * (256 - fy));
        Deposit(x + 1, y, fx * (256 - fy));
        Deposit(x, y + 1, (256 - fx) * fy);
        Deposit(x + 1, y + 1, fx * fy);
    }

    /// <summary>
    /// The caller must keep x in 0..width-2 and the row below y inside the array. The corner
    /// weights are the expanded bilinear products, for example (256-fx)(256-fy) = 65536 - 256fx -
    /// 256fy + fx*fy, so the four always sum to Weight. A point exactly on a grid node touches only
    /// one cell.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static void AddInterior(long[] density, int width, long x16, long y16)
    {
        int x = (int)(x16 >> 16), y = (int)(y16 >> 16), fx = (int)(x16 >> 8) & 0xFF, fy = (int)(y16 >> 8) & 0xFF;
        int index = y * width + x;
        if ((fx | fy) == 0)
        {
            density[index] += Weight;
            return;
        }
        int next = index + width, product = fx * fy;
        int first = fx << 8, second = fy << 8;
        density[index] += Weight - first - second + product;
        density[index + 1] += first - product;
        density[next] += second - product;
        density[next + 1] += product;
    }

    /// <summary>
    /// Same split as AddInterior, but through a raw reference with no array bounds checks, so it
    /// must only receive interior points.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static void AddInteriorUnchecked(long[] density, int width, long x16, long y16)
    {
        int index = (int)(y16 >> 16) * width + (int)(x16 >> 16), fx = (int)(x16 >> 8) & 0xFF, fy = (int)(y16 >> 8) & 0xFF;
        ref long reference = ref MemoryMarshal.GetArrayDataReference(density);
        if ((fx | fy) == 0)
        {
            Unsafe.Add(ref reference, index) += Weight;
            return;
        }
        int product = fx * fy;
        int first = fx << 8, second = fy << 8;
        Unsafe.Add(ref reference, index) += Weight - first - second + product;
        Unsafe.Add(ref reference, index + 1) += first - product;
        Unsafe.Add(ref reference, index + width) += second - product;
        Unsafe.Add(ref reference, index + width + 1) += product;
    }

    /// <summary>
    /// Each pair of target cells is adjacent in memory, so the top two and the bottom two are each
    /// updated with one 128-bit load, add and store. The interior precondition applies.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static void AddInteriorPairs(long[] density, int width, long x16, long y16)
    {
        int index = (int)(y16 >> 16) * width + (int)(x16 >> 16), fx = (int)(x16 >> 8) & 0xFF, fy = (int)(y16 >> 8) & 0xFF;
        ref long reference = ref MemoryMarshal.GetArrayDataReference(density);
        if ((fx | fy) == 0)
        {
            Unsafe.Add(ref reference, index) += Weight;
            return;
        }
        int product = fx * fy;
        int first = fx << 8, second = fy << 8;
        var top = Vector128.LoadUnsafe(in reference, (uint)index) + Vector128.Create((long)(Weight - first - second + product), (long)(first - product));
        var bottom = Vector128.LoadUnsafe(in reference, (uint)(index + width)) + Vector128.Create((long)(second - product), (long)product);
        top.StoreUnsafe(ref reference, (uint)index);
        bottom.StoreUnsafe(ref reference, (uint)(index + width));
    }

    /// <summary>
    /// Splits four points at once. px and py hold 16.16 values read as unsigned 32-bit, so the
    /// integer part is the top 16 bits. Weights and indices are computed in lanes, using SSE4.1
    /// MultiplyLow, and the lanes are then applied one at a time, so points sharing cells all
    /// count. All four points must be interior.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static void AddFourInterior(long[] density, int width, Vector128<int> px, Vector128<int> py)
    {
        var frac = Vector128.Create(255);
        var fx = Sse2.And(Vector128.AsInt32(Sse2.ShiftRightLogical(Vector128.AsUInt32(px), 8)), frac);
        var fy = Sse2.And(Vector128.AsInt32(Sse2.ShiftRightLogical(Vector128.AsUInt32(py), 8)), frac);
        var top = Sse41.MultiplyLow(Vector128.AsInt32(Sse2.ShiftRightLogical(Vector128.AsUInt32(py), 16)), Vector128.Create(width)) + Vector128.AsInt32(Sse2.ShiftRightLogical(Vector128.AsUInt32(px), 16));
        var diagonal = Sse41.MultiplyLow(fx, fy);
        var first = Sse2.ShiftLeftLogical(fx, 8);
        var second = Sse2.ShiftLeftLogical(fy, 8);
        var a = Vector128.Create(Weight) - first - second + diagonal;
        var b = first - diagonal;
        var c = second - diagonal;
        ref long reference = ref MemoryMarshal.GetArrayDataReference(density);
        for (int lane = 0; lane < 4; lane++)
        {
            int index = Vector128.GetElement(top, lane);
            Unsafe.Add(ref reference, index) += Vector128.GetElement(a, lane);
            Unsafe.Add(ref reference, index + 1) += Vector128.GetElement(b, lane);
            Unsafe.Add(ref reference, index + width) += Vector128.GetElement(c, lane);
            Unsafe.Add(ref reference, index + width + 1) += Vector128.GetElement(diagonal, lane);
        }
    }

    /// <summary>
    /// Adds count identical samples in one call on a square grid, using the edge-checked split.
    /// Each weight is widened to long before multiplying by count.
    /// </summary>
    internal static void AddRepeated(long[] density, int size, long x16, long y16, int count)
    {
        void Deposit(int px, int py, int weight)
        {
            if ((uint)px < (uint)size && (uint)py < (uint)size)
            {
                density[py * size + px] += (long)weight * count;
            }
        }
        int x = (int)(x16 >> 16), y = (int)(y16 >> 16), fx = (int)(x16 >> 8) & 0xFF, fy = (int)(y16 >> 8) & 0xFF;
        Deposit(x, y, (256 - fx) * (256 - fy));
        Deposit(x + 1, y, fx * (256 - fy));
        Deposit(x, y + 1, (256 - fx) * fy);
        Deposit(x + 1, y + 1, fx * fy);
    }

    /// <summary>
    /// Divides by Weight to get samples, scales by sampleGain/256, and compresses with 22*log2(1+w)
    /// scaled by intensity as a percentage. For example, 255*65536 with gain 256 and intensity 100
    /// gives w = 255, then 22 * 8 = 176 before the tone curve.
    /// </summary>
    public static int Strength(long density, int sampleGain, int intensity, int contrast = 0)
    {
        double weighted = density / 65536d * sampleGain / 256.0;
        return TraceToneCurve.Byte(22 * Math.Log2(1 + weighted) * intensity / 100.0, contrast);
    }

    /// <summary>
    /// Caches the kernel for the last sigma, so any codeSpacing that yields the same sigma reuses
    /// both arrays.
    /// </summary>
    internal sealed class Kernel
    {
        private double cachedSigma = double.NaN;
        private double[] weights = Array.Empty<double>();
        private int[] fixedWeights = Array.Empty<int>();

        internal double[] Get(double codeSpacing)
        {
            // For codeSpacing 2, the value 1.2 rises to the floor of 1.4, so radius = ceil(4.2) =
            // 5, giving 11 taps.
            double desired = Math.Max(1.4, codeSpacing * 0.6);
            if (cachedSigma == desired)
            {
                return weights;
            }
            double sigma = desired;
            int radius = (int)Math.Ceiling(3 * sigma);
            var next = new double[2 * radius + 1];
            double sum = 0;
            for (int i = -radius; i <= radius; i++)
            {
                double value = Math.Exp(-0.5 * i * i / (sigma * sigma));
                next[i + radius] = value;
                sum += value;
            }
            for (int i = 0; i < next.Length; i++)
            {
                next[i] /= sum;
            }
            fixedWeights = next.Select(value => (int)Math.Round(value * VectorscopeDensity.Weight)).ToArray();
            // Rounding can leave the taps a few units off; the remainder goes to the centre tap so
            // they sum exactly to Weight.
            fixedWeights[radius] += VectorscopeDensity.Weight - fixedWeights.Sum();
            weights = next;
            cachedSigma = sigma;
            return weights;
        }

        internal int[] GetFixed(double codeSpacing)
        {
            Get(codeSpacing);
            return fixedWeights;
        }
    }

    /// <summary>
    /// Runs a horizontal pass from source into scratch, then a vertical pass into output. Adding
    /// 32768 and shifting by 16 divides by Weight with rounding. Taps beyond the border are skipped
    /// rather than renormalised, so weight near the edges shrinks. The AVX2 path needs a size of at
    /// least 32 and arrays holding size*size values.
    /// </summary>
    public static void Filter(long[] source, long[] scratch, long[] output, int size, double codeSpacing, Kernel? kernelCache = null)
    {
        int[] kernel = (kernelCache ?? new()).GetFixed(codeSpacing);
        int radius = kernel.Length / 2;
        long pixels = (long)size * size;
        if (Avx2.IsSupported && size >= 32 && pixels <= source.Length && pixels <= scratch.Length && pixels <= output.Length)
        {
            FilterBatches(source, scratch, output, size, kernel, radius);
            return;
        }
        Parallel.For(0, size, ScopeParallel.Options, y =>
        {
            int row = y * size;
            for (int x = 0; x < size; x++)
            {
                long sum = 0;
                int first = Math.Max(-radius, -x), last = Math.Min(radius, size - 1 - x);
                for (int i = first; i <= last; i++)
                {
                    sum += source[row + x + i] * kernel[i + radius];
                }
                scratch[row + x] = (sum + 32768) >> 16;
            }
        });
        // This pass reads scratch rows from neighbouring y values, so it must start only after the
        // first Parallel.For has returned.
        Parallel.For(0, size, ScopeParallel.Options, y =>
        {
            for (int x = 0; x < size; x++)
            {
                long sum = 0;
                int first = Math.Max(-radius, -y), last = Math.Min(radius, size - 1 - y);
                for (int i = first; i <= last; i++)
                {
                    sum += scratch[(y + i) * size + x] * kernel[i + radius];
                }
                output[y * size + x] = (sum + 32768) >> 16;
            }
        });
    }

    /// <summary>
    /// Performs the same two passes with four longs per vector. Horizontal vectors run only where
    /// every tap lies inside the row; Horizontal handles the first radius columns and the tail. The
    /// vertical tap range depends only on y, so only the last size mod 4 columns are handled one at
    /// a time.
    /// </summary>
    private static void FilterBatches(long[] source, long[] scratch, long[] output, int size, int[] kernel, int radius)
    {
        var rounding = Vector256.Create(32768L);
        Parallel.For(0, size, ScopeParallel.Options, y =>
        {
            ref long input = ref source[0];
            ref long temporary = ref scratch[0];
            int row = y * size;
            int x = 0;
            for (; x < Math.Min(radius, size); x++) Horizontal(row, x);
            // Continues while x + radius + 4 <= size, which keeps the last lane's rightmost tap
            // inside the row.
            for (; x <= size - radius - Vector256<long>.Count; x += Vector256<long>.Count)
            {
                var sum = rounding;
                int offset = row + x - radius;
                for (int tap = 0; tap < kernel.Length; tap++)
                {
                    sum += Weighted(Vector256.LoadUnsafe(in input, (uint)(offset + tap)), (uint)kernel[tap]);
                }
                // The unsigned shift matches the scalar rounding only for nonnegative sums.
                Vector256.AsInt64(Vector256.AsUInt64(sum) >> 16).StoreUnsafe(ref temporary, (uint)(row + x));
            }
            for (; x < size; x++) Horizontal(row, x);
        });
        Parallel.For(0, size, ScopeParallel.Options, y =>
        {
            ref long temporary = ref scratch[0];
            ref long filtered = ref output[0];
            int first = Math.Max(-radius, -y), last = Math.Min(radius, size - 1 - y);
            int row = y * size;
            int x = 0;
            for (; x <= size - Vector256<long>.Count; x += Vector256<long>.Count)
            {
                var sum = rounding;
                int offset = (y + first) * size + x;
                for (int vertical = first; vertical <= last; vertical++)
                {
                    sum += Weighted(Vector256.LoadUnsafe(in temporary, (uint)offset), (uint)kernel[vertical + radius]);
                    offset += size;
                }
                Vector256.AsInt64(Vector256.AsUInt64(sum) >> 16).StoreUnsafe(ref filtered, (uint)(row + x));
            }
            for (; x < size; x++)
            {
                long sum = 0;
                for (int vertical = first; vertical <= last; vertical++)
                {
                    sum += scratch[(y + vertical) * size + x] * kernel[vertical + radius];
                }
                output[row + x] = (sum + 32768) >> 16;
            }
        });
        void Horizontal(int row, int edge)
        {
            long sum = 0;
            int first = Math.Max(-radius, -edge), last = Math.Min(radius, size - 1 - edge);
            for (int tap = first; tap <= last; tap++)
            {
                sum += source[row + edge + tap] * kernel[tap + radius];
            }
            scratch[row + edge] = (sum + 32768) >> 16;
        }
    }

    /// <summary>
    /// AVX2 has no 64-bit multiply, so the low and high 32-bit halves of each count are each
    /// multiplied by the weight, and the high product is shifted up 32 before adding; this gives
    /// count * weight modulo 2^64.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<long> Weighted(Vector256<long> counts, uint weight)
    {
        var weights = Vector256.Create(weight);
        var low = Avx2.Multiply(Vector256.AsUInt32(counts), weights);
        var high = Avx2.Multiply(Vector256.AsUInt32(Vector256.AsUInt64(counts) >> 32), weights);
        return Vector256.AsInt64(low + (high << 32));
    }
}

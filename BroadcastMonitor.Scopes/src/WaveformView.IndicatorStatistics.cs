/*
 * Reduces per-channel indicator levels to a minimum, maximum, average and count, each normalized
 * to 0..1 by dividing by the format's full-scale code. Single-channel levels go into a pooled
 * ushort buffer that is handed to MeasureRecordedLevels. RGB pixels are either packed per pixel
 * into a pooled array and decoded afterwards through a cached normalization table, or, at the
 * 32768 scale, summed into per-partition reductions that are merged at the end. Callers record,
 * complete partitions, measure, then dispose to return pooled buffers.
 */
using System.Buffers;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal sealed partial class WaveformView : RealtimeScopeView, IScopeControls, IChannelInspection
{
    private sealed partial record LayoutOption;
    internal readonly record struct ValueStatistics(double Minimum, double Maximum, double Average, long Count);
    private static class IndicatorLevels
    {
        /// <summary>
        /// Entry i holds i/scale, so a table has scale+1 entries and maps code 0 to 0.0 and code
        /// scale to 1.0; for scale 1023, code 512 maps to about 0.5005.
        /// </summary>
        private static double[] Build(int scale)
        {
            double[] result = new double[scale + 1];
            for (int level = 0; level <= scale; level++)
                result[level] = level / (double)scale;
            return result;
        }
        private static readonly double[] EightBit = Build(255), TenBit = Build(1023), Hue = Build(1535), TwelveBit = Build(4095), Extended = Build(32768), Unsigned16 = Build(65535);
        /// <summary>
        /// Any unlisted scale, including 32768 itself, uses the table built for 32768.
        /// </summary>
        internal static double[] For(int scale) => scale switch { 255 => EightBit, 1023 => TenBit, 1535 => Hue, 4095 => TwelveBit, 65535 => Unsigned16, _ => Extended };
    }
    private struct IndicatorReduction
    {
        private int minimum, maximum;
        private double sum;
        private long count;
        /// <summary>
        /// Minimum starts at int.MaxValue so the first Add replaces it, which needs new() rather
        /// than default; maximum can start at zero because levels are array indices and so
        /// non-negative.
        /// </summary>
        public IndicatorReduction() { minimum = int.MaxValue; }
        internal void Add(int level, double[] normalized)
        { minimum = Math.Min(minimum, level); maximum = Math.Max(maximum, level); sum += normalized[level]; count++; }
        /// <summary>
        /// An empty reduction yields all zeros; otherwise the extremes are converted through the
        /// table, while the average divides the already normalized running sum.
        /// </summary>
        internal ValueStatistics Finish(double[] normalized) => count == 0 ? default : new(normalized[minimum], normalized[maximum], sum / count, count);
    }
    private readonly struct IndicatorLevelCapture(int count) : IDisposable
    {
        /// <summary>
        /// Rented arrays may be longer than count, which is why Measure slices to the first count
        /// entries; a zero count rents nothing and Measure returns null.
        /// </summary>
        internal readonly ushort[]? Buffer = count > 0 ? ArrayPool<ushort>.Shared.Rent(count) : null;
        internal ValueStatistics[]? Measure(int scale) => Buffer is null ? null : MeasureRecordedLevels(Buffer.AsSpan(0, count), scale);
        public void Dispose() { if (Buffer is not null) ArrayPool<ushort>.Shared.Return(Buffer); }
    }
    private struct RgbCodeSum
    {
        /// <summary>
        /// The minimum is kept as the largest value of 32768 minus code, so the all-zero default is
        /// a valid empty state and merging needs only Math.Max and addition.
        /// </summary>
        private int maximum, inverseMinimum;
        private long sum;
        internal void Add(int code)
        { code = Math.Clamp(code, 0, 32768); maximum = Math.Max(maximum, code); inverseMinimum = Math.Max(inverseMinimum, 32768 - code); sum += code; }
        internal void AddVector(System.Runtime.Intrinsics.Vector512<int> codes)
        { for (int lane = 0; lane < System.Runtime.Intrinsics.Vector512<int>.Count; lane++) Add(codes[lane]); }
        internal void Merge(RgbCodeSum other)
        { maximum = Math.Max(maximum, other.maximum); inverseMinimum = Math.Max(inverseMinimum, other.inverseMinimum); sum += other.sum; }
        /// <summary>
        /// Folds in a block's precomputed extremes and sum using the same inverted-minimum encoding
        /// as Add, without clamping.
        /// </summary>
        internal void AddNominalTotals(int minimum, int maximum, int sum)
        { this.maximum = Math.Max(this.maximum, maximum); inverseMinimum = Math.Max(inverseMinimum, 32768 - minimum); this.sum += sum; }
        /// <summary>
        /// Count is the total number of samples across all merged sums, so the average is the raw
        /// sum divided by 32768 and by that total.
        /// </summary>
        internal ValueStatistics Finish(int count) => new((32768 - inverseMinimum) / 32768.0, maximum / 32768.0, sum / 32768.0 / count, count);
    }
    private readonly record struct RgbExtrema(int RedMin, int GreenMin, int BlueMin, int RedMax, int GreenMax, int BlueMax);
    private sealed class RgbIndicatorCapture : IDisposable
    {
        private readonly int count, scale;
        private readonly uint[]? packed;
        private readonly ulong[]? wide;
        private readonly RgbCodeReduction[]? reductions;
        public RgbIndicatorCapture(int count, int scale, int partitions)
        {
            this.count = count;
            this.scale = scale;
            // Up to scale 1023, three 10-bit fields are packed into a uint; 4095 and 65535 pack
            // into a ulong; 32768 keeps only per-partition running sums instead of per-pixel
            // codes.
            packed = this.scale <= 1023 ? ArrayPool<uint>.Shared.Rent(this.count) : null;
            wide = this.scale is 4095 or 65535 ? ArrayPool<ulong>.Shared.Rent(this.count) : null;
            reductions = this.scale == 32768 ? new RgbCodeReduction[partitions] : null;
        }
        /// <summary>
        /// Components are combined with OR and no masking, so each must lie within 0..scale.
        /// Example at 10 bits: red 5, green 3, blue 1 packs to 5 | 3072 | 1048576.
        /// </summary>
        internal void Record(ref RgbCodeReduction reduction, int pixel, int red, int green, int blue)
        {
            if (packed is not null) packed[pixel] = (uint)(red | green << 10 | blue << 20);
            else if (wide is not null) wide[pixel] = scale == 65535
                ? (uint)red | ((ulong)(uint)green << 16) | ((ulong)(uint)blue << 32)
                : (uint)(red | green << 12) | ((ulong)(uint)blue << 24);
            else { reduction.Red.Add(red); reduction.Green.Add(green); reduction.Blue.Add(blue); }
        }
        /// <summary>
        /// The partition's reduction is copied into its slot, so each partition must pass its final
        /// reduction here after its last Record and before Measure.
        /// </summary>
        internal void Complete(int partition, RgbCodeReduction reduction) { if (reductions is not null) reductions[partition] = reduction; }
        internal ValueStatistics[] Measure()
        {
            if (reductions is not null)
            {
                // A default total is a valid starting point because RgbCodeSum treats its zero
                // state as empty.
                RgbCodeReduction total = default;
                foreach (RgbCodeReduction reduction in reductions) { total.Red.Merge(reduction.Red); total.Green.Merge(reduction.Green); total.Blue.Merge(reduction.Blue); }
                return [total.Red.Finish(count), total.Green.Finish(count), total.Blue.Finish(count)];
            }
            double[] normalized = IndicatorLevels.For(scale);
            IndicatorReduction R = new(), G = new(), B = new();
            if (packed is not null)
            {
                foreach (uint code in packed.AsSpan(0, count))
                {
                    R.Add((int)code & 1023, normalized);
                    G.Add((int)(code >>> 10) & 1023, normalized);
                    // Blue occupies the top field, so the shift alone isolates it.
                    B.Add((int)(code >>> 20), normalized);
                }
            }
            else
            {
                foreach (ulong code in wide.AsSpan(0, count))
                {
                    // The 16-bit layout uses 16-bit masks with shifts of 16 and 32; the 12-bit
                    // layout uses 12-bit masks with shifts of 12 and 24.
                    R.Add((int)(code & (scale == 65535 ? 65535UL : 4095UL)), normalized);
                    G.Add((int)((code >> (scale == 65535 ? 16 : 12)) & (scale == 65535 ? 65535UL : 4095UL)), normalized);
                    B.Add((int)(code >> (scale == 65535 ? 32 : 24)), normalized);
                }
            }
            return [
                R.Finish(normalized), G.Finish(normalized), B.Finish(normalized)
            ];
        }
        public void Dispose()
        {
            // The reductions array is not pooled, so only the two pooled buffers are returned.
            if (packed is not null) ArrayPool<uint>.Shared.Return(packed);
            if (wide is not null) ArrayPool<ulong>.Shared.Return(wide);
        }
    }
}

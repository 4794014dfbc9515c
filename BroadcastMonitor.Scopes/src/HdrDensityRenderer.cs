/*
 * Builds an HDR luminance density plot: each frame row is read and analysed, every pixel's light
 * value is mapped to a plot row, and a count is added at that row in the raster column for its
 * source column. Magnitude statistics (peak, out-of-range count, pixels with a component at or
 * above 1) are gathered in the same pass. With one worker the counts go straight into the output
 * pixels; with more, horizontal bands of frame rows are scanned in parallel into separate count
 * rasters that are summed afterwards. Only after all counts are complete does
 * HdrPlotDensity.Resolve turn them into colours.
 */
using System.Numerics;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Runtime.InteropServices;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Maps each column independently across HDR values and accumulates order-independent integers.
/// Worker rasters merge exactly because addition is associative and commutative.
/// </summary>
internal sealed class HdrDensityRenderer
{
    /// <summary>A HDR frame's magnitude statistics, computed alongside rasterization.</summary>
    internal readonly record struct Statistics(double Maximum, long Over, long Rails);

    /// <summary>Per-worker scratch buffers and results, held across frames so rendering allocates nothing.</summary>
    private sealed class Band
    {
        internal Statistics Results;
        internal readonly VideoInspectionRow Row = new();
        internal uint[] Density = Array.Empty<uint>();
    }

    /// <summary>
    /// Band for worker 0 and for the single-worker path; its counts always go directly into the
    /// output pixels.
    /// </summary>
    private readonly Band first = new();
    /// <summary>
    /// Only ever grows, so buffers from earlier frames with more workers are kept and reused.
    /// </summary>
    private Band[] extra = Array.Empty<Band>();

    /// <param name="columns">The raster column for each source pixel column.</param>
    internal Statistics Render(
        VideoFrame frame,
        byte[] pixels,
        int width,
        int height,
        int[] columns,
        VideoInspectionKernel kernel,
        HdrPlotAxis axis,
        HlgPlotLuminance? hlg,
        double limit,
        bool simd,
        int workers)
    {
        int cells = width * height;
        // The graph's bottom boundary sits 42 rows above the raster's height and is passed to the
        // axis as the row for zero nits.
        int bottom = height - 42;
        var raster = MemoryMarshal.Cast<byte, uint>(pixels.AsSpan(0, cells * 4));

        // Each band counts into a private raster, so no atomics are needed; the bands
        // merge exactly afterward, and addition in any order gives the same integers.
        Statistics Scan(Band worker, Span<uint> counts, int start, int end)
        {
            bool use = simd && Avx.IsSupported;
            double maximum = 0;
            var peak = new HlgPlotLuminance.PeakState();
            long over = 0, rails = 0;
            for (int y = start; y < end; y++)
            {
                worker.Row.ReadHdr(frame, frame.Pixels.Slice(y * frame.RowBytes, frame.RowBytes), simd);
                kernel.Analyze(worker.Row, frame.Width, true, 0, null, null, 0, hlg is { });
                var red = worker.Row.Red;
                var green = worker.Row.Green;
                var blue = worker.Row.Blue;
                var light = worker.Row.Light;
                if (use)
                {
                    // Vector path counts the whole row at once; otherwise the scalar test below
                    // runs per pixel.
                    rails += CountRails(red, green, blue, frame.Width);
                }
                for (int x = 0; x < frame.Width; x++)
                {
                    double value = light[x];
                    int row;
                    bool outside;
                    if (hlg is { })
                    {
                        row = hlg.Evaluate(value, ref peak, out outside);
                    }
                    else
                    {
                        maximum = Math.Max(maximum, value);
                        outside = value > limit;
                        row = axis.Row(value, bottom);
                    }
                    over += outside ? 1 : 0;
                    if (!use)
                    {
                        rails += Math.Max(red[x], Math.Max(green[x], blue[x])) >= 1 ? 1 : 0;
                    }
                    // The unsigned cast rejects negative rows and rows at or beyond the height in
                    // one comparison.
                    if ((uint)row < (uint)height)
                    {
                        counts[row * width + columns[x]]++;
                    }
                }
            }
            // For HLG the peak comes from the state updated by Evaluate, since the local maximum
            // is never set in that branch.
            return new Statistics(hlg is { } ? peak.Maximum : maximum, over, rails);
        }

        if (workers == 1)
        {
            var single = Scan(first, raster, 0, frame.Height);
            HdrPlotDensity.Resolve(raster);
            return single;
        }

        if (extra.Length < workers - 1)
        {
            // Old length, so only the newly added slots get new bands.
            int first = extra.Length;
            Array.Resize(ref extra, workers - 1);
            for (int worker = first; worker < extra.Length; worker++)
            {
                extra[worker] = new Band();
            }
        }
        Parallel.For(0, workers, ScopeParallel.Options, worker =>
        {
            var band = worker == 0 ? first : extra[worker - 1];
            Span<uint> counts;
            if (worker == 0)
            {
                // Worker 0's counts land in the output itself, which is also the merge
                // destination, so it needs no separate buffer.
                counts = MemoryMarshal.Cast<byte, uint>(pixels.AsSpan(0, cells * 4));
            }
            else
            {
                // Reallocate only when the raster size changed; otherwise clear, because last
                // frame's counts are still there.
                if (band.Density.Length != cells)
                {
                    band.Density = new uint[cells];
                }
                else
                {
                    Array.Clear(band.Density);
                }
                counts = band.Density;
            }
            // Integer division splits rows evenly with no gaps: height 1080 and 4 workers gives
            // 0–270, 270–540, 540–810, 810–1080.
            band.Results = Scan(band, counts, frame.Height * worker / workers, frame.Height * (worker + 1) / workers);
        });
        // Combining runs sequentially after Parallel.For returns, so every band's results and
        // counts are final.
        var overall = first.Results;
        for (int worker = 0; worker < workers - 1; worker++)
        {
            var band = extra[worker];
            var statistics = band.Results;
            overall = new Statistics(
                Math.Max(overall.Maximum, statistics.Maximum),
                overall.Over + statistics.Over,
                overall.Rails + statistics.Rails);
            HdrPlotDensity.Merge(raster, band.Density);
        }
        HdrPlotDensity.Resolve(raster);
        return overall;
    }

    /// <summary>Counts pixels whose largest component reaches 1, matching the scalar predicate:
    /// a pixel with a NaN component never counts.</summary>
    private static int CountRails(double[] red, double[] green, double[] blue, int width)
    {
        int x = 0;
        int count = 0;
        var one = Vector256.Create(1d);
        for (; x <= width - Vector256<double>.Count; x += Vector256<double>.Count)
        {
            var r = Vector256.LoadUnsafe(in red[0], (nuint)x);
            var g = Vector256.LoadUnsafe(in green[0], (nuint)x);
            var b = Vector256.LoadUnsafe(in blue[0], (nuint)x);
            // An ordered comparison is true only when neither operand is NaN, so this mask drops
            // any lane where a component is NaN; Avx.Max does not propagate NaN the way Math.Max
            // does.
            var numeric = Avx.Compare(r, g, FloatComparisonMode.OrderedNonSignaling) & Avx.Compare(b, b, FloatComparisonMode.OrderedNonSignaling);
            var ge = Avx.CompareGreaterThanOrEqual(Avx.Max(r, Avx.Max(g, b)), one);
            // MoveMask yields one bit per double lane, four bits here, and the popcount adds the
            // lanes that pass.
            count += BitOperations.PopCount((uint)Avx.MoveMask(ge & numeric));
        }
        // Handles leftover columns: width 1923 runs the vector loop over 0–1919 and this loop over
        // 1920–1922.
        for (; x < width; x++)
        {
            double m = Math.Max(red[x], Math.Max(green[x], blue[x]));
            count += m >= 1 ? 1 : 0;
        }
        return count;
    }
}

/*
 * Collects per-worker counts of samples inside a crop region, merges them into one plane, can
 * filter that plane, and tints output pixels toward yellow by each pixel's selected share. The
 * calls go in this order: Reset, filling Workers (one plane per worker), Merge, an optional
 * Filter, then Mix.
 */
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal sealed class AnalysisTraceHighlight
{
    internal long[][] Workers { get; private set; } = [];
    internal long[] Selected { get; private set; } = [];
    internal CropRectangle Bounds { get; private set; }
    private long[] scratch = [];
    private long[] filtered = [];

    internal void Reset(CropRectangle bounds, int length, int workers)
    {
        Bounds = bounds;
        // New planes are allocated only when the worker count or length changes. Otherwise the
        // worker planes are zeroed, and Selected is not cleared here.
        if (Workers.Length != workers || Selected.Length != length)
        {
            Workers = [.. Enumerable.Range(0, workers).Select(_ => new long[length])];
            Selected = new long[length];
            return;
        }
        foreach (var plane in Workers)
            Array.Clear(plane);
    }
    internal bool Includes(int x, int y) => Bounds.ContainsSample(x, y);
    internal void Merge() => DensityPlaneMerge.Merge(Workers, Selected);
    internal void Filter(int size, double spacing, VectorscopeDensity.Kernel kernel)
    {
        if (scratch.Length != Selected.Length) (scratch, filtered) = (new long[Selected.Length], new long[Selected.Length]);
        // The result lands in filtered, and the swap then makes it Selected while the old plane
        // becomes the next output buffer.
        VectorscopeDensity.Filter(Selected, scratch, filtered, size, spacing, kernel);
        (Selected, filtered) = (filtered, Selected);
    }
    internal void Mix(int index, long total, ref byte blue, ref byte green, ref byte red)
        => Mix(Selected[index], total, ref blue, ref green, ref red);
    internal static void Mix(long selected, long total, ref byte blue, ref byte green, ref byte red)
    {
        if (total <= 0 || selected <= 0) return;
        // Clamping keeps both weights non-negative. With total 4 and selected 1, blue 200 becomes
        // 150 and green 100 becomes (300+255)/4 = 138.
        selected = Math.Min(selected, total);
        blue = (byte)((long)blue * (total - selected) / total);
        green = (byte)(((long)green * (total - selected) + 255 * selected) / total);
        red = (byte)(((long)red * (total - selected) + 255 * selected) / total);
    }
}

/*
 * Turns per-pixel hit counts into phosphor brightness on the curve 22·log2(1+hits), capped at 255,
 * with lookup tables for the first 4096 counts. Counts can be divided by a density scale, boosted
 * by a sample gain when only part of a frame was sampled, and scaled by an intensity percentage.
 * BoxBlur is a separable running-sum blur that runs first over rows, then over columns.
 */
using System.Runtime.CompilerServices;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal static class DensityRaster
{
    public const int UnitySampleGain = 256;
    /// <summary>
    /// Rounded and capped curve: 1 hit gives 22, 3 give 44 and 1023 give 220, and entries stop at
    /// 255.
    /// </summary>
    private static readonly byte[] StrengthLookup = [.. Enumerable.Range(0, 4096).Select(static hits =>
        hits == 0 ? (byte)0 : (byte)Math.Min(255, (int)Math.Round(22d * Math.Log2(1d + hits))))];
    /// <summary>
    /// Same curve without rounding or cap, read by the contrast path.
    /// </summary>
    private static readonly double[] RawStrengthLookup =
        [.. Enumerable.Range(0, 4096).Select(static hits => 22d * Math.Log2(1d + hits))];

    /// <summary>
    /// Scratch holds horizontal window sums, not averages, and only the vertical pass divides by
    /// the full square area. Windows clipped at the edges are still divided by that area, so edge
    /// pixels come out dimmer.
    /// </summary>
    public static void BoxBlur(int[] source, int[] scratch, int[] destination, int width, int height, int radius)
    {
        if (radius <= 0)
        {
            Array.Copy(source, destination, source.Length);
            return;
        }

        Parallel.For(0, height, ScopeParallel.Options, y =>
        {
            var row = y * width;
            var sum = 0;
            // Seeds the window for x = 0, which covers indexes 0 to radius, clipped to the row.
            for (var x = 0; x <= Math.Min(radius, width - 1); x++)
            {
                sum += source[row + x];
            }

            for (var x = 0; x < width; x++)
            {
                scratch[row + x] = sum;
                var left = x - radius;
                var right = x + radius + 1;
                if (left >= 0) sum -= source[row + left];
                if (right < width) sum += source[row + right];
            }
        });

        var kernelArea = (radius * 2 + 1) * (radius * 2 + 1);
        Parallel.For(0, width, ScopeParallel.Options, x =>
        {
            var sum = 0;
            for (var y = 0; y <= Math.Min(radius, height - 1); y++)
            {
                sum += scratch[y * width + x];
            }

            for (var y = 0; y < height; y++)
            {
                // Ceiling division makes any non-zero sum give at least 1. With radius 1 the area
                // is 9, so a sum of 1 gives 1.
                destination[y * width + x] = (sum + kernelArea - 1) / kernelArea;
                var top = y - radius;
                var bottom = y + radius + 1;
                if (top >= 0) sum -= scratch[top * width + x];
                if (bottom < height) sum += scratch[bottom * width + x];
            }
        });
    }

    /// <summary>
    /// Counts past the table give 255.
    /// </summary>
    public static int PhosphorStrength(int hits)
        => (uint)hits < (uint)StrengthLookup.Length ? StrengthLookup[hits] : 255;

    public static int PhosphorStrength(int hits, int densityScale)
        => densityScale == 1 ? PhosphorStrength(hits)
            : hits > 0 ? Math.Min(255, (int)Math.Round(22d * Math.Log2(1d + hits / (double)densityScale))) : 0;

    /// <summary>
    /// Gain in 1/256 units: full 1000 with actual 250 gives (256000+125)/250 = 1024, which is 4x.
    /// Otherwise it returns unity.
    /// </summary>
    public static int SampleGain(long fullSampleCount, long actualSampleCount)
        => fullSampleCount <= 0 || actualSampleCount <= 0 || actualSampleCount >= fullSampleCount
            ? UnitySampleGain
            : (int)Math.Min(int.MaxValue, (fullSampleCount * UnitySampleGain + actualSampleCount / 2) / actualSampleCount);

    public static int PhosphorStrength(int hits, int densityScale, int sampleGain, int intensityPercent)
        => PhosphorStrength(hits, densityScale, sampleGain, intensityPercent, 0);

    public static int PhosphorStrength(int hits, int densityScale, int sampleGain, int intensityPercent, int contrast)
    {
        if (hits <= 0 || intensityPercent <= 0) return 0;
        var scale = Math.Max(1, densityScale) * (long)UnitySampleGain;
        // Rounded hits·gain/(scale·256). Hits 10, scale 2 and gain 512 give (5120+256)/512 = 10. A
        // gain below unity is raised to unity.
        var sample = ((long)hits * Math.Max(UnitySampleGain, sampleGain) + scale / 2) / scale;
        if (contrast > 0)
            return TraceToneCurve.Byte((sample < RawStrengthLookup.Length ? RawStrengthLookup[sample]
                : 22d * Math.Log2(1d + sample)) * intensityPercent / 100d, contrast);
        var baseStrength = PhosphorStrength((int)Math.Min(int.MaxValue, sample));
        // Rounded percentage: base 100 at 50% gives (5000+50)/100 = 50.
        return Math.Min(255, (baseStrength * intensityPercent + 50) / 100);
    }

}

/*
 * Maps RGB code values to scope pixels without floating point at run time. Per-channel tables of
 * fixed-point XYZ contributions are built once for each gamut, transfer and scale, then shared by
 * every instance. The constructor also turns size, zoom and pan into 16.16 step and origin values
 * that follow the same geometry as ChromaticityReference.Pixel. Project clamps the codes, and
 * ProjectNominal sums the table entries, divides to get x and y, and offsets them into pixels.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Projects normalized code levels through a fixed-point primary weighting
/// and pan-centred zoom transform.
/// </summary>
/// <param name="scale">Code-value scale represented by the projection tables.</param>
/// <param name="size">Scope image dimension.</param>
/// <param name="zoom">Magnification around the pan centre.</param>
sealed class ChromaticityFixedProjection
{
    static readonly ConcurrentDictionary<(ChromaticityGamut Gamut, VideoTransferFunction Transfer, int Scale), Contribution[][]> Tables =
        new();

    readonly Contribution[] red, green, blue;
    readonly long stepX, stepY, originX, originY;
    readonly (int X, int Y) black;

    /// <param name="transfer">Source transfer function defining the code-to-light table.</param>
    internal ChromaticityFixedProjection(
        ChromaticityGamut gamut,
        VideoTransferFunction transfer,
        int scale,
        int size,
        double zoom,
        double panX,
        double panY)
    {
        // GetOrAdd can run the factory more than once under contention, but only one table set is
        // stored and returned to every caller.
        var tables = Tables.GetOrAdd((gamut, transfer, scale), key =>
        {
            var linear = ScopeCalculations.LinearTable(key.Transfer, key.Scale);
            var matrix = ChromaticityReference.Matrix(key.Gamut);
            var tableSet = new Contribution[3][];
            // Scale the rounded code weights to 2^39 so the summed weights
            // still fit in 64 bits after the 24-bit shift.
            const double WeightScale = 549755813888.0;
            for (var component = 0; component < 3; component++)
            {
                var table = new Contribution[key.Scale + 1];
                for (var value = 0; value <= key.Scale; value++)
                {
                    var x = (long)Math.Round(matrix[component] * linear[value] * WeightScale);
                    var y = (long)Math.Round(matrix[component + 3] * linear[value] * WeightScale);
                    var z = (long)Math.Round(matrix[component + 6] * linear[value] * WeightScale);
                    // Sum holds X+Y+Z, so ProjectNominal can divide by it to get the x and y
                    // shares.
                    table[value] = new Contribution(x, y, x + y + z);
                }
                tableSet[component] = table;
            }
            return tableSet;
        });
        red = tables[0];
        green = tables[1];
        blue = tables[2];
        // Step and origin are held as 16.16 fixed point, so one final shift by 16 gives whole
        // pixels.
        const double Shift = 1 << 16;
        stepX = (long)Math.Round(size * 0.84 / ChromaticityReference.XMaximum * zoom * Shift);
        stepY = (long)Math.Round(size * 0.9 / ChromaticityReference.YMaximum * zoom * Shift);
        originX = (long)Math.Round(size * (0.08 + 0.84 * (0.5 - (0.5 + panX) * zoom)) * Shift);
        originY = (long)Math.Round(size * (0.95 - 0.9 * (0.5 - (0.5 + panY) * zoom)) * Shift);
        black = ChromaticityReference.Pixel(0.3127, 0.329, size, size, zoom, panX, panY);
    }

    /// <summary>
    /// Clamping keeps each index within 0..scale. ProjectNominal does no bounds handling of its
    /// own.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal (int X, int Y) Project(int r, int g, int b) =>
        ProjectNominal(Math.Clamp(r, 0, red.Length - 1), Math.Clamp(g, 0, green.Length - 1), Math.Clamp(b, 0, blue.Length - 1));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal (int X, int Y) ProjectNominal(int r, int g, int b)
    {
        var rc = red[r]; var gc = green[g]; var bc = blue[b];
        ulong total = (ulong)(rc.Sum + gc.Sum + bc.Sum);
        // All-zero light has no chromaticity, so it maps to the same fallback point that
        // ChromaticityReference.Project uses.
        if (total == 0) return black;
        var tx = (long)(((ulong)(rc.X + gc.X + bc.X) << 24) / total);
        var ty = (long)(((ulong)(rc.Y + gc.Y + bc.Y) << 24) / total);
        // Worked example: with size 512, zoom 1, pan 0 and x=0.4, originX is 40.96 and the step
        // term is 215.04 (both in 16.16). The result is pixel 256, matching Pixel's floor of 256.
        return ((int)(originX + ((tx * stepX) >> 24) >> 16), (int)(originY - ((ty * stepY) >> 24) >> 16));
    }

    /// <param name="Y">Normalized luminance contribution.</param>
    readonly record struct Contribution(long X, long Y, long Sum);
}

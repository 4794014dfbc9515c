using System.Runtime.CompilerServices;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Maps luminance in nits to plot rows on a logarithmic axis. Rows are cached per key of 1 + nits
/// (its exponent and top mantissa bits) wherever the key's whole range rounds to one row.
/// </summary>
internal sealed class HdrPlotAxis
{
    private const double MaximumNits = 10000;

    /// <summary>Bits dropped below the key, which keeps the exponent and the top 12 mantissa bits.</summary>
    private const int KeyShift = 40;

    /// <summary>Key of 1, the lowest coordinate.</summary>
    private static readonly int First = Key(1);

    /// <summary>Key of 10001, the highest coordinate.</summary>
    private static readonly int Last = Key(10001);

    private static readonly double LogMaximum = Math.Log10(MaximumNits + 1);

    /// <summary>Row distance per key, or −1 where the key's range straddles a rounding boundary.</summary>
    private readonly short[] distances = new short[Last - First + 1];

    internal int Height { get; }

    internal HdrPlotAxis(int height)
    {
        Height = height;
        double previous = 0;
        for (int exponent = First; exponent <= Last; exponent++)
        {
            // This is where the key's range ends, at the first double of the next key, capped at
            // 10001.
            double end = Scale(Math.Min(BitConverter.Int64BitsToDouble((long)(exponent + 1) << KeyShift), MaximumNits + 1), height);
            int distance = (int)Math.Round(previous);
            // A distance is cached only if the whole range from the previous end to this one
            // rounds to it, with a 1e-10 margin; −1 forces the direct logarithm.
            distances[exponent - First] = (uint)distance <= short.MaxValue && previous > distance - 0.5 + 1e-10 && end < distance + 0.5 - 1e-10
                ? (short)distance
                : (short)-1;
            previous = end;
        }
    }

    /// <summary>Top is 0 and the graph's bottom boundary is <paramref name="bottom"/> (Height − 42).</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal int Row(double nits, int bottom)
    {
        // Zero, negatives and NaN all land here; only NaN goes to ReferenceRow.
        if (!(nits > 0))
        {
            return !double.IsNaN(nits) ? bottom : ReferenceRow(nits, bottom, Height);
        }
        if (nits >= MaximumNits)
        {
            return bottom - Height;
        }
        // For nits in (0, 10000), 1 + nits lies in [1, 10001), so the key stays within
        // First..Last.
        double exponent = 1 + nits;
        int distance = distances[Key(exponent) - First];
        return bottom - (distance >= 0 ? distance : (int)Math.Round(Scale(exponent, Height)));
    }

    /// <summary>Computes the row directly from the logarithm, without the table.</summary>
    internal static int ReferenceRow(double nits, int bottom, int height)
    {
        double normalized = Math.Log10(1 + Math.Clamp(nits, 0.0, MaximumNits)) / LogMaximum;
        return bottom - (int)Math.Round(normalized * height);
    }

    /// <summary>
    /// The shift of 40 leaves the sign, exponent and 12 mantissa bits, so each key spans a 1/4096
    /// slice of its octave.
    /// </summary>
    private static int Key(double coordinate) => (int)(BitConverter.DoubleToUInt64Bits(coordinate) >> KeyShift);

    private static double Scale(double coordinate, int height) => Math.Log10(coordinate) / LogMaximum * height;
}

/*
 * Converts linear HLG values into a row on an HDR plot axis plus an above-limit flag, using a
 * table built for one axis, bottom, peak and limit. The constructor evaluates peak * linear^gamma
 * at the edge of each float64 bin up to 1.0. It stores a packed row where a whole bin lands on one
 * row and one side of the limit, and otherwise splits the bin into 16 refined parts. Evaluate
 * answers from the table when it can and falls back to the exact power, while tracking the peak
 * luminance in a PeakState owned by the caller.
 */
using BroadcastMonitor.Core;
namespace BroadcastMonitor.Scopes;

/// <summary>
/// Maps linear HLG light onto rows of an HDR plot axis using a table of
/// positive float64 bins below 1.0. Inputs outside the table, or bins whose
/// range does not land on a single row, fall back to the exact evaluation.
/// </summary>
internal sealed class HlgPlotLuminance
{
    // Positive float64 bit patterns are ordered by value, so their top bits
    // form ordered bins. A bin whose whole range maps to one row is stored
    // directly; otherwise it is split into Subdivisions refined parts.
    private const int KeyShift = 41;
    private const int Subdivisions = 16;
    private const ulong OneBits = 0x3FF0000000000000UL;
    /// <summary>
    /// Keys below this value's key, including zero and subnormals, all share offset 0.
    /// </summary>
    private static readonly int FirstKey = Key(5.9604644775390625e-08);
    /// <summary>
    /// A shift of 41 keeps the sign, the 11 exponent bits and the top 11 mantissa bits, so each
    /// power of two holds 2048 keys; 0.5 sits 2048 keys below 1.0.
    /// </summary>
    private static readonly int BinCount = Key(1.0) - FirstKey + 1;
    private static readonly double FullInput = VideoInspectionAnalysis.Decode(1.0, VideoTransferFunction.Hlg);
    private readonly int[] bins;
    /// <summary>
    /// Exact luminance at each bin's upper edge plus Margin; it rises with the input while gamma is
    /// positive, so it bounds the bin and can be binary-searched.
    /// </summary>
    private readonly double[] upperNits;
    private readonly int[] refinedBins;
    private readonly Refinement[] refinements;

    /// <summary>
    /// Running peak of the evaluated luminance, kept by each caller.
    /// </summary>
    internal struct PeakState
    {
        internal double Maximum;
        internal double Input;
        /// <summary>
        /// First bin whose upperNits reaches Maximum; table hits below it cannot raise the peak, so
        /// they skip the exact evaluation.
        /// </summary>
        internal int FirstPossibleBin;
    }
    private readonly HdrPlotAxis axis;
    private readonly int bottom;
    private readonly double peak;
    private readonly double limit;
    private readonly double gamma;
    private readonly double fullNits;
    private readonly int fullRow;
    private readonly bool fullAboveLimit;

    internal HlgPlotLuminance(HdrPlotAxis axis, int bottom, double peak, double limit)
    {
        this.axis = axis;
        this.bottom = bottom;
        this.peak = peak;
        this.limit = limit;
        // HLG system gamma for the display peak: 1000 nits gives 1.2, and higher peaks raise it.
        gamma = 1.2 + 0.42 * Math.Log10(peak / 1000);
        fullNits = Exact(FullInput);
        fullRow = axis.Row(fullNits, bottom);
        fullAboveLimit = fullNits > limit;
        bins = new int[BinCount];
        upperNits = new double[BinCount];
        List<int> refinedBins = [];
        List<Refinement> refinements = [];
        double previous = 0, previousNits = 0;
        for (int offset = 0; offset < bins.Length; offset++)
        {
            // The lowest double with this key; the entry at offset spans previous up to input, so
            // Evaluate's key - FirstKey + 1 finds the entry whose upper edge starts the next key.
            double input = BitConverter.Int64BitsToDouble((long)(FirstKey + offset) * (1L << KeyShift));
            double nits = Exact(input);
            upperNits[offset] = nits + Margin(nits);
            int value = Uniform(previousNits, nits);
            if (value < 0)
            {
                double scale = (input - previous) / Subdivisions;
                // The bitwise complement marks a refinement index (~0 is -1, ~1 is -2), which
                // stays apart from packed non-negative rows.
                value = ~refinements.Count;
                refinements.Add(new Refinement(previous, 1 / scale, refinedBins.Count));
                double lower = previousNits;
                for (int part = 1; part <= Subdivisions; part++)
                {
                    // The last part reuses the bin's top nits, so parts meet the next bin without
                    // a gap.
                    double upper = part == Subdivisions ? nits : Exact(previous + scale * part);
                    refinedBins.Add(Uniform(lower, upper));
                    lower = upper;
                }
            }
            bins[offset] = value;
            previous = input;
            previousNits = nits;
        }

        this.refinedBins = [.. refinedBins];
        this.refinements = [.. refinements];
    }

    /// <summary>
    /// The axis is compared by reference, so a new axis instance with equal settings needs a new
    /// table.
    /// </summary>
    internal bool Matches(HdrPlotAxis axis, int bottom, double peak, double limit) =>
        ReferenceEquals(this.axis, axis) && this.bottom == bottom
        && this.peak == peak && this.limit == limit;

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    internal int Evaluate(double linear, ref PeakState state, out bool aboveLimit)
    {
        ulong bits = BitConverter.DoubleToUInt64Bits(linear);
        if (bits < OneBits)
        {
            // Keys below FirstKey clamp to offset 0, whose entry spans 0 up to the first key's
            // edge.
            int offset = Math.Max(0, (int)(bits >> KeyShift) - FirstKey + 1);
            int key = bins[offset];
            if (key < 0)
            {
                Refinement segment = refinements[~key];
                // Min keeps an input at the very top of the bin in the last part if the product
                // reaches 16.
                int part = Math.Min(Subdivisions - 1,
                    (int)((linear - segment.Lower) * segment.Scale));
                key = refinedBins[segment.Offset + part];
            }
            // A refined part that is itself mixed stays negative and falls through to the exact
            // path.
            if (key >= 0)
            {
                // The exact power is only computed when this bin could exceed the recorded peak
                // and the input differs from the one that set it.
                if (offset >= state.FirstPossibleBin && linear != state.Input
                    && upperNits[offset] > state.Maximum)
                {
                    UpdatePeak(linear, Exact(linear), ref state);
                }

                aboveLimit = (key & 1) != 0;
                return key >> 1;
            }
        }

        if (linear == FullInput)
        {
            if (fullNits > state.Maximum)
            {
                UpdatePeak(linear, fullNits, ref state);
            }

            aboveLimit = fullAboveLimit;
            return fullRow;
        }

        // Table misses, 1.0 and above, negatives and NaN are all evaluated directly.
        double nits = Exact(linear);
        UpdatePeak(linear, nits, ref state);
        aboveLimit = nits > limit;
        return axis.Row(nits, bottom);
    }

    private void UpdatePeak(double linear, double nits, ref PeakState state)
    {
        // A NaN forces an update: Math.Max makes Maximum NaN and FirstPossibleBin points past the
        // table, so no later hit triggers a recheck.
        if (nits > state.Maximum || double.IsNaN(nits))
        {
            state.Maximum = Math.Max(state.Maximum, nits);
            int possible = Array.BinarySearch(upperNits, state.Maximum);
            state.FirstPossibleBin = double.IsNaN(state.Maximum) ? upperNits.Length
                : possible < 0 ? ~possible : possible;
        }

        // NaN never equals itself, so Input keeps its last value once Maximum is NaN.
        if (nits == state.Maximum)
        {
            state.Input = linear;
        }
    }

    private double Exact(double linear) => peak * Math.Pow(linear, gamma);

    /// <summary>
    /// Absolute floor of 1e-13 near zero and relative 1e-13 above it, widening intervals against
    /// rounding in Math.Pow.
    /// </summary>
    private static double Margin(double nits) => Math.Max(1e-13, nits * 1e-13);
    private static int Key(double value) => (int)(BitConverter.DoubleToUInt64Bits(value) >> KeyShift);
    private int Uniform(double lower, double upper)
    {
        double fence = Math.Max(0, lower - Margin(lower));
        double high = upper + Margin(upper);
        int row = HdrPlotAxis.ReferenceRow(fence, bottom, axis.Height);
        bool clips = fence > limit;
        // Packed as row << 1 with the low bit set when above the limit: row 37 above the limit
        // becomes 75.
        return row == HdrPlotAxis.ReferenceRow(high, bottom, axis.Height)
            && clips == high > limit ? row << 1 | (clips ? 1 : 0) : -1;
    }

    private readonly record struct Refinement(double Lower, double Scale, int Offset);
}

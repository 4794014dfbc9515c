/*
 * Maps a sample level on a given full scale linearly onto the configured bin count. Configure sets
 * the count and prebuilds tables for four fixed scales, PrepareScale adds tables for 32768 and
 * 65535 on request, and GetBin reads a table or computes directly for any other scale.
 */
namespace BroadcastMonitor.Scopes;

/// <summary>
/// Clamped display bin cache for a fixed frame-local histogram width.
/// </summary>
internal sealed class HistogramBinLookup
{
    private int[] eightBit = Array.Empty<int>();
    private int[] tenBit = Array.Empty<int>();
    private int[] twelveBit = Array.Empty<int>();
    private int[] hue = Array.Empty<int>();
    private int[] components = Array.Empty<int>();
    private int[] unsigned16 = Array.Empty<int>();
    private int bins;

    /// <summary>
    /// Builds each table once per Configure; other scales are ignored and keep being computed per
    /// call.
    /// </summary>
    internal void PrepareScale(int scale)
    {
        if (scale == 32768 && components.Length == 0)
            components = Build(scale);
        if (scale == 65535 && unsigned16.Length == 0)
            unsigned16 = Build(scale);
    }

    internal int[] Unsigned16Bins => unsigned16;

    public void Configure(int newBins)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(newBins, 1);
        if (bins == newBins)
            return;
        bins = newBins;
        eightBit = Build(255);
        tenBit = Build(1023);
        twelveBit = Build(4095);
        hue = Build(1535);
        // These tables hold bins for the old count, so they are dropped until prepared again.
        components = Array.Empty<int>();
        unsigned16 = Array.Empty<int>();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public int GetBin(int level, int scale)
    {
        int[]? table = scale switch
        {
            255 => eightBit,
            1023 => tenBit,
            4095 => twelveBit,
            1535 => hue,
            65535 when unsigned16.Length != 0 => unsigned16,
            32768 when components.Length != 0 => components,
            _ => null
        };
        // The table path clamps the level to 0..scale, while the computed path clamps the result
        // instead.
        return table is null ? Calculate(level, scale) : table[Math.Clamp(level, 0, scale)];
    }

    private int[] Build(int scale)
    {
        var values = new int[scale + 1];
        for (var level = 0; level <= scale; level++)
            values[level] = Calculate(level, scale);
        return values;
    }

    /// <summary>
    /// Long arithmetic keeps level times bins from overflowing; e.g. bins 256, scale 1023, level
    /// 512 gives 130560/1023, truncated to 127.
    /// </summary>
    private int Calculate(int level, int scale)
        => (int)Math.Clamp(level * (long)(bins - 1) / Math.Max(1, scale), 0L, bins - 1);
}

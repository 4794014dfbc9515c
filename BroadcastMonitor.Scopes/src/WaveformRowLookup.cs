/*
 * Maps a sample level to a plot row through table lookups instead of recomputing the zoom math for
 * every sample. ConfigureZoom rebuilds the 255, 1023, 4095 and 1535 scale tables whenever height,
 * logarithmic mode, magnification or pan change. It also drops the 32 768 and 65 535 tables, which
 * PrepareScale builds only on request. GetRow falls back to direct calculation for any other
 * scale, or for a large table that has not been prepared yet.
 */
using System.Runtime.CompilerServices;

namespace BroadcastMonitor.Scopes;

/// <summary>Caches the waveform row for every level of the common sample scales.</summary>
internal sealed class WaveformRowLookup
{
    private int height;
    private bool logarithmic;
    private double magnification;
    private double verticalPan;
    private int[] eightBit = [];
    private int[] tenBit = [];
    private int[] twelveBit = [];
    private int[] hue = [];
    private int[] components = [];
    private int[] unsigned16 = [];

    /// <summary>
    /// Builds the two large tables lazily, once per configuration; until it is called,
    /// NominalRgbRows and Unsigned16Rows are empty arrays.
    /// </summary>
    internal void PrepareScale(int scale)
    {
        if (scale == 32_768 && components.Length == 0) components = Build(scale);
        if (scale == 65_535 && unsigned16.Length == 0) unsigned16 = Build(scale);
    }

    internal int[] Unsigned16Rows => unsigned16;
    internal int[] NominalRgbRows => components;
    /// <summary>
    /// Any scale other than 1023 gets the 8-bit table.
    /// </summary>
    internal int[] NativeYuvRows(int scale) => scale == 1023 ? tenBit : eightBit;

    public void Configure(int newHeight, bool newLogarithmic) => ConfigureZoom(newHeight, newLogarithmic, 1);

    public void ConfigureZoom(int newHeight, bool newLogarithmic, double newMagnification, double newVerticalPan = 0)
    {
        // Unchanged settings keep the existing tables and skip a rebuild.
        if (height == newHeight && logarithmic == newLogarithmic
            && magnification == newMagnification && verticalPan == newVerticalPan)
            return;

        height = newHeight;
        logarithmic = newLogarithmic;
        magnification = newMagnification;
        verticalPan = newVerticalPan;
        eightBit = Build(255);
        tenBit = Build(1023);
        twelveBit = Build(4095);
        hue = Build(1535);
        components = [];
        unsigned16 = [];
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int GetRow(int level, int scale)
    {
        int[]? table = scale switch
        {
            255 => eightBit, 1023 => tenBit, 4095 => twelveBit, 1535 => hue,
            65_535 when unsigned16.Length > 0 => unsigned16,
            32_768 when components.Length > 0 => components,
            _ => null
        };
        // Levels outside 0..scale are clamped before indexing, so a table lookup cannot run past
        // its scale+1 entries.
        return table is null ? Calculate(level, scale) : table[Math.Clamp(level, 0, scale)];
    }

    private int[] Build(int scale)
    {
        var rows = new int[scale + 1];
        for (int level = 0; level <= scale; ++level)
            rows[level] = Calculate(level, scale);
        return rows;
    }

    private int Calculate(int level, int scale)
    {
        int row = WaveformView.ZoomedPlotRow(level, scale, height, logarithmic, magnification, verticalPan);
        // The unsigned compare also catches negative rows, so any row off the plot becomes height;
        // with height 512, both row −3 and row 600 give 512.
        return (uint)row < (uint)height ? row : height;
    }
}

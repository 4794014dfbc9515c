using System.Numerics;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Order-independent counts and the final premultiplied cell colour. Counts are integers and merge
/// exactly, so parallel accumulations are identical to serial ones.
/// </summary>
internal static class HdrPlotDensity
{
    /// <returns>Zero for empty cells, followed by the colour for each count until blending no longer changes it.</returns>
    private static uint[] BuildColors()
    {
        // Index 0 is the empty cell, so count n maps to the colour after n blends.
        var colors = new List<uint>(1) { 0 };
        var pixel = new byte[4];
        while (true)
        {
            // Each pass blends once more onto a one-pixel buffer and stops when the colour
            // saturates, which keeps the table finite.
            Raster.Blend(pixel, 1, 1, 0, 0, Blue, Green, Red, Alpha);
            uint color = BitConverter.ToUInt32(pixel);
            if (color == colors[^1])
            {
                return colors.ToArray();
            }
            colors.Add(color);
        }
    }

    // Counts beyond the table clamp to its last colour.
    private static readonly uint[] Colors = BuildColors();

    /// <summary>
    /// These are constants, so BuildColors can read them during static initialisation whatever the
    /// field order.
    /// </summary>
    internal const byte Blue = 100;
    internal const byte Green = 230;
    internal const byte Red = 140;
    internal const byte Alpha = 32;

    /// <summary>Adds one raster's counts into another.</summary>
    /// <remarks>Addition wraps on overflow.</remarks>
    internal static void Merge(Span<uint> destination, ReadOnlySpan<uint> source)
    {
        int index = 0;
        if (Vector.IsHardwareAccelerated)
        {
            // This is the vector body, with the scalar loop finishing the remainder; source must
            // be at least as long as destination.
            for (; index <= destination.Length - Vector<uint>.Count; index += Vector<uint>.Count)
            {
                (new Vector<uint>(destination[index..]) + new Vector<uint>(source[index..])).CopyTo(destination[index..]);
            }
        }
        for (; index < destination.Length; index++)
        {
            destination[index] += source[index];
        }
    }

    /// <summary>Replaces each raw count with the final premultiplied cell colour; zero stays transparent.</summary>
    internal static void Resolve(Span<uint> raster)
    {
        // Counts past the table saturate at the last colour.
        uint clamp = (uint)(Colors.Length - 1);
        foreach (ref uint count in raster)
        {
            if (count != 0)
            {
                count = Colors[Math.Min(count, clamp)];
            }
        }
    }
}

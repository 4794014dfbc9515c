/*
 * Composites two frames of packed 32-bit pixels a whole vector at a time and writes the result
 * over the first frame in place. CompositePrefix picks one per-mode formula (white trace, mix,
 * channel keep, palette tint or channel split) and leaves both the tail shorter than one vector
 * and the unsupported modes to the caller. Blend does its palette weighting.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace BroadcastMonitor.Scopes;

static class ComparisonRasterSimd
{
    internal static int CompositePrefix(Span<byte> first, ReadOnlySpan<byte> second,
        int count, ComparisonDisplay display, bool whiteTrace)
    {
        // Returns how many leading pixels were composited, always a multiple of the vector width;
        // the caller finishes the rest. The unsigned subtraction matches Difference,
        // SideBySide and the enum value right after each, so those modes get 0.
        if (!Vector.IsHardwareAccelerated
            || count < Vector<uint>.Count
            || (uint)display - (uint)ComparisonDisplay.Difference <= 1
            || (uint)display - (uint)ComparisonDisplay.SideBySide <= 1)
        {
            return 0;
        }
        // Each pixel is four bytes, so count pixels span count * 4 bytes; blue sits in the low
        // byte, then green, then red, with alpha on top.
        var firstPixels = MemoryMarshal.Cast<byte, uint>(first[..(count * sizeof(uint))]);
        // An empty second frame is read as all-zero pixels, so every formula composites against
        // black.
        var secondPixels = second.IsEmpty
            ? ReadOnlySpan<uint>.Empty
            : MemoryMarshal.Cast<byte, uint>(second[..(count * sizeof(uint))]);
        var channelMask = new Vector<uint>(0xFFU);
        var alpha = new Vector<uint>(0xFF000000U);
        var color = new Vector<uint>(0xFFFFFFU);
        // The palette is read only by the two palette modes; the default stays unused otherwise.
        var palette = display is ComparisonDisplay.AmberBlue or ComparisonDisplay.RoseTeal
            ? ComparisonRaster.Palette(display).Primary
            : default;
        int index = 0;
        for (; index <= count - Vector<uint>.Count; index += Vector<uint>.Count)
        {
            var left = new Vector<uint>(firstPixels[index..]);
            var right = secondPixels.IsEmpty
                ? Vector<uint>.Zero
                : new Vector<uint>(secondPixels[index..]);
            Vector<uint> composited;
            if (whiteTrace)
            {
                // Any nonzero colour bit in either frame gives opaque white; a pixel black in both
                // stays black, since alpha is then ORed in.
                composited = ~Vector.Equals((left | right) & color, Vector<uint>.Zero) | alpha;
            }
            else if (display == ComparisonDisplay.Mix)
            {
                // Rounds-up per-byte average without carries: the 0xFE mask stops bits crossing
                // bytes on the shift, e.g. 10 and 21 give 31 - 15 = 16.
                composited = (left | right) - (((left ^ right) & new Vector<uint>(0xFEFEFEFEU)) >> 1) | alpha;
            }
            else if (ComparisonRaster.SourceChannels(display))
            {
                uint keptByte = display switch
                {
                    ComparisonDisplay.BlueYellowChannels => 0xFFU,
                    ComparisonDisplay.GreenMagentaChannels => 0xFF00U,
                    _ => 0xFF0000U
                };
                var kept = new Vector<uint>(keptByte);
                // The chosen channel comes from the first frame and the other two from the second.
                composited = (left & kept) | (right & (color ^ kept)) | alpha;
            }
            else
            {
                // Brightness here is the largest of the three colour channels.
                var firstLuma = Vector.Max(left & channelMask,
                    Vector.Max((left >> 8) & channelMask, (left >> 16) & channelMask));
                var secondLuma = Vector.Max(right & channelMask,
                    Vector.Max((right >> 8) & channelMask, (right >> 16) & channelMask));
                if (display is ComparisonDisplay.AmberBlue or ComparisonDisplay.RoseTeal)
                {
                    composited = Blend(firstLuma, secondLuma, palette.B)
                        | (Blend(firstLuma, secondLuma, palette.G) << 8)
                        | (Blend(firstLuma, secondLuma, palette.R) << 16)
                        | alpha;
                }
                else
                {
                    // The channel named by the display shows the first frame's brightness; the
                    // other two channels show the second's.
                    var nonBlueYellow = display == ComparisonDisplay.BlueYellow
                        ? firstLuma : secondLuma;
                    var nonGreenMagenta = display == ComparisonDisplay.GreenMagenta
                        ? firstLuma : secondLuma;
                    var nonRedCyan = display == ComparisonDisplay.RedCyan
                        ? firstLuma : secondLuma;
                    composited = nonBlueYellow
                        | (nonGreenMagenta << 8)
                        | (nonRedCyan << 16)
                        | alpha;
                }
            }
            // Results overwrite the first frame, so it is both input and output.
            composited.CopyTo(firstPixels[index..]);
        }
        return index;
    }

    /// <summary>
    /// Computes (first*w + second*(255-w)) / 255 with rounding by shifts. For first=255, second=0,
    /// w=255: 65025+127=65152, (65152+1+254)&gt;&gt;8 = 255.
    /// </summary>
    static Vector<uint> Blend(Vector<uint> first, Vector<uint> second, byte weight)
    {
        var weightedFirst = first * new Vector<uint>(weight);
        var weightedSecond = second * new Vector<uint>(255U - weight);
        var rounded = weightedFirst + weightedSecond + new Vector<uint>(0x7FU);
        return (rounded + Vector<uint>.One + (rounded >> 8)) >> 8;
    }
}

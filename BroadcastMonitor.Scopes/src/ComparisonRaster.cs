/*
 * Builds the two-source comparison picture in a BGRA byte buffer. Composite works in place on the
 * first source's pixels and, by display mode, does one of several things: passes one source
 * through, reduces both sources to a white trace, takes their difference, averages them, swaps
 * colour channels between them, or tints each source by its brightest channel. A SIMD routine may
 * write a leading run of pixels first, and the scalar loops start at the pixel count it returns.
 * The helpers map the channel-pair modes to their base mode and back, and derive the primary and
 * complementary colours used for the chromatic tints and their brushes.
 */
using System;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace BroadcastMonitor.Scopes;

internal static class ComparisonRaster
{
    /// <summary>
    /// True only for the three channel-pair modes, which take whole colour channels from each
    /// source instead of a single brightness level.
    /// </summary>
    internal static bool SourceChannels(ComparisonDisplay display) => display == ComparisonDisplay.GreenMagentaChannels || display == ComparisonDisplay.BlueYellowChannels || display == ComparisonDisplay.RedCyanChannels;

    /// <summary>
    /// Maps each channel-pair mode to the tint mode with the same colour pair. ChannelDisplay below
    /// is its inverse, and both pass every other mode through unchanged.
    /// </summary>
    internal static ComparisonDisplay BaseDisplay(ComparisonDisplay display) => display switch
    {
        ComparisonDisplay.GreenMagentaChannels => ComparisonDisplay.GreenMagenta,
        ComparisonDisplay.BlueYellowChannels => ComparisonDisplay.BlueYellow,
        ComparisonDisplay.RedCyanChannels => ComparisonDisplay.RedCyan,
        _ => display
    };

    internal static ComparisonDisplay ChannelDisplay(ComparisonDisplay display) => display switch
    {
        ComparisonDisplay.GreenMagenta => ComparisonDisplay.GreenMagentaChannels,
        ComparisonDisplay.BlueYellow => ComparisonDisplay.BlueYellowChannels,
        ComparisonDisplay.RedCyan => ComparisonDisplay.RedCyanChannels,
        _ => display
    };

    /// <summary>
    /// Writes the colour bytes of one BGRA pixel at byte offset at and leaves alpha alone. For
    /// GreenMagenta the first source supplies green and the second supplies blue and red, so where
    /// the sources match the pixel keeps its own colour, and a difference pulls it toward green or
    /// magenta.
    /// </summary>
    internal static void Channels(byte[] pixels, int at, byte firstB, byte firstG, byte firstR, byte secondB, byte secondG, byte secondR, ComparisonDisplay display)
    {
        display = BaseDisplay(display);
        pixels[at] = display == ComparisonDisplay.BlueYellow ? firstB : secondB;
        pixels[at + 1] = display == ComparisonDisplay.GreenMagenta ? firstG : secondG;
        pixels[at + 2] = display == ComparisonDisplay.RedCyan ? firstR : secondR;
    }

    /// <summary>
    /// AmberBlue uses the amber primary and every other mode uses the rose one. The complement
    /// inverts each channel, so amber (255, 101, 0) pairs with (0, 154, 255) and rose (240, 93,
    /// 120) pairs with (15, 162, 135).
    /// </summary>
    internal static (Color Primary, Color Complement) Palette(ComparisonDisplay display)
    {
        Color primary = display == ComparisonDisplay.AmberBlue
            ? Color.FromRgb(255, 101, 0)
            : Color.FromRgb(240, 93, 120);
        return (primary, Color.FromRgb((byte)(255 - primary.R), (byte)(255 - primary.G), (byte)(255 - primary.B)));
    }

    internal static (Brush Primary, Brush Complement) PaletteBrushes(ComparisonDisplay display)
    {
        (Color primaryColor, Color complementColor) = Palette(display);
        SolidColorBrush primary = new(primaryColor), complement = new(complementColor);
        // Frozen brushes are immutable and can be used from threads other than the one that
        // created them.
        primary.Freeze();
        complement.Freeze();
        return (primary, complement);
    }

    // `second` borrows the transient second-source span; `first` is the writable
    // destination. SIMD accelerates a prefix of the picture; the scalar loops
    // below finish the tail.
    internal static void Composite(byte[] first, ReadOnlyMemory<byte> second, int count, ComparisonDisplay display = ComparisonDisplay.GreenMagenta, bool whiteTrace = false, bool useSimd = true)
    {
        // Most branches below treat an empty second buffer as a black source.
        ReadOnlySpan<byte> secondSpan = second.Span;
        // i is how many whole pixels the SIMD prefix has already written, so the scalar loops
        // start at byte i * 4. With useSimd false, every pixel is done by the loops here.
        int i = useSimd ? ComparisonRasterSimd.CompositePrefix(first, secondSpan, count, display, whiteTrace) : 0;
        // Split ends after the prefix; the caller lays the separately rendered second frame over
        // this one with ComparisonComposition.Split.
        if (display == ComparisonDisplay.Split) return;
        if (display is ComparisonDisplay.Source1 or ComparisonDisplay.Source2)
        {
            // Source1 and Source2 are pass-throughs.
            if (display == ComparisonDisplay.Source2)
            {
                // Source2 replaces the whole buffer, prefix included, and an empty second source
                // clears it to zero.
                if (secondSpan.IsEmpty) first.AsSpan(0, count * 4).Clear();
                else secondSpan[..(count * 4)].CopyTo(first);
            }
            // Sets opaque alpha on the scalar part of the buffer.
            for (int p = i * 4; p < count * 4; p += 4) first[p + 3] = 255;
            return;
        }
        if (whiteTrace && display != ComparisonDisplay.Difference)
        {
            for (int p = i * 4; p < count * 4; p += 4)
            {
                // ORing the colour bytes of both sources makes any non-zero channel count. A pixel
                // (0, 0, 1) in either source turns white, and only a pixel that is black in both
                // stays black.
                int level = first[p] | first[p + 1] | first[p + 2];
                if (!secondSpan.IsEmpty) level |= secondSpan[p] | secondSpan[p + 1] | secondSpan[p + 2];
                first[p] = first[p + 1] = first[p + 2] = level == 0 ? (byte)0 : (byte)255;
                first[p + 3] = 255;
            }
            return;
        }
        if (display == ComparisonDisplay.Difference)
        {
            // Difference hands the whole first buffer, not just the scalar tail, to
            // ComparisonComposition.
            ComparisonComposition.Difference(first.AsSpan(0, count * 4), secondSpan);
            return;
        }
        if (display == ComparisonDisplay.Mix)
        {
            for (int p = i * 4; p < count * 4; p += 4)
            {
                for (int channel = 0; channel < 3; channel++)
                    first[p + channel] = (byte)(((int)first[p + channel] + (secondSpan.IsEmpty ? 0 : secondSpan[p + channel]) + 1) / 2);
                first[p + 3] = 255;
            }
            return;
        }
        if (SourceChannels(display))
        {
            for (int p = i * 4; p < count * 4; p += 4)
            {
                // Passes the pixel's own first-source bytes in, so Channels overwrites them in
                // place.
                Channels(first, p, first[p], first[p + 1], first[p + 2],
                    secondSpan.IsEmpty ? (byte)0 : secondSpan[p], secondSpan.IsEmpty ? (byte)0 : secondSpan[p + 1], secondSpan.IsEmpty ? (byte)0 : secondSpan[p + 2], display);
                first[p + 3] = 255;
            }
            return;
        }
        // The remaining tints key on each source's strongest channel.
        CompositeTint(first, second, count, display, i);
    }

    private static void CompositeTint(byte[] first, ReadOnlyMemory<byte> second, int count, ComparisonDisplay display, int prefix)
    {
        ReadOnlySpan<byte> secondSpan = second.Span;
        for (int p = prefix * 4; p < count * 4; p += 4)
        {
            // A pixel's level is its largest colour channel, so pure red 200 and grey 200 both
            // give 200.
            byte firstLevel = Math.Max(first[p], Math.Max(first[p + 1], first[p + 2]));
            byte secondLevel = secondSpan.IsEmpty ? (byte)0 : Math.Max(secondSpan[p], Math.Max(secondSpan[p + 1], secondSpan[p + 2]));
            if (display == ComparisonDisplay.Mix)
                for (int channel = 0; channel < 3; channel++)
                    first[p + channel] = (byte)(((int)first[p + channel] + (secondSpan.IsEmpty ? 0 : secondSpan[p + channel]) + 1) / 2);
            else Tint(first, p, firstLevel, secondLevel, display);
            first[p + 3] = 255;
        }
    }

    /// <summary>
    /// Writes one pixel from two brightness levels rather than two full colours; channel-pair modes
    /// are folded to their base mode first.
    /// </summary>
    internal static void Tint(byte[] pixels, int at, byte first, byte second, ComparisonDisplay display)
    {
        display = BaseDisplay(display);
        if (display == ComparisonDisplay.Difference)
        {
            pixels[at] = pixels[at + 1] = pixels[at + 2] = ComparisonComposition.SignedDifference(first, second);
            return;
        }
        if (display is ComparisonDisplay.AmberBlue or ComparisonDisplay.RoseTeal)
        {
            Color color = Palette(display).Primary;
            // A chromatic tint: the first level takes the primary colour, the second its complement.
            pixels[at] = (byte)((first * color.B + second * (255 - color.B) + 127) / 255);
            pixels[at + 1] = (byte)((first * color.G + second * (255 - color.G) + 127) / 255);
            pixels[at + 2] = (byte)((first * color.R + second * (255 - color.R) + 127) / 255);
            return;
        }
        // The remaining tints put the first level in one channel and the second level in the other
        // two. RedCyan with first 200 and second 50 gives B 50, G 50, R 200.
        pixels[at] = display == ComparisonDisplay.BlueYellow ? first : second;
        pixels[at + 1] = display == ComparisonDisplay.GreenMagenta ? first : second;
        pixels[at + 2] = display == ComparisonDisplay.RedCyan ? first : second;
    }
}

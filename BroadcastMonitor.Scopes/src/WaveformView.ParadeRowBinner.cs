/*
 * Bins sampled pixels into per-channel waveform density planes for an RGB parade, one tile of 16
 * plot columns at a time. Process maps the tile to a source column range and walks every stepY-th
 * row starting at stepY/2. It reads pixels in blocks of eight chosen by a bit mask, with AVX2
 * reads for in-range blocks and per-pixel reads otherwise. Each selected pixel goes through Plot,
 * which bumps red, green and blue density cells and, inside the highlight, the view's highlight
 * planes. Instantiated with RgbCodeReduction, Process also totals channel levels into the tile's
 * slot of @partial.
 */
using System.Buffers;
using System.Numerics;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Windows;
using System.Windows.Controls;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal sealed partial class WaveformView : RealtimeScopeView, IScopeControls, IChannelInspection
{
    private sealed partial class ParadeRowBinner
    {
        /// <summary>
        /// T only selects behaviour: RgbCodeReduction turns on level totals, and any other struct
        /// only plots.
        /// </summary>
        internal void Process<T>(int tile) where T : struct
        {
            var reduce = typeof(T) == typeof(RgbCodeReduction);
            // Plot columns map to source columns proportionally: with Width 1920 and plotWidth
            // 480, tile 2 covers source columns 128 up to 192, exclusive.
            int begin = tile * 16 * frame.Width / plotWidth;
            int end = Math.Min(plotWidth, (tile + 1) * 16) * frame.Width / plotWidth;
            // span is the row distance between flushes of the vector sums: 120 source columns give
            // 32768/120 = 273, so flushes follow the sampled rows at or past 272, 545 and so on.
            int span = reduce ? 32768 / (end - begin) : 0;
            int limit = span - 1;
            var totals = new RgbCodeReduction();
            RgbVectorSum redStats = new(), greenStats = new(), blueStats = new();
            // limit is compared against y itself, so a flush happens when a sampled row reaches or
            // passes limit; any remainder is flushed after the loop.
            for (int y = stepY / 2; y < frame.Height; y += stepY)
            {
                var row = memory.Span.Slice(y * frame.RowBytes, frame.RowBytes);
                SelectedRgbBlocks selected = mask == null ? default
                    : new SelectedRgbBlocks(mask, y, begin, end, sampledColumns!);
                int next = begin;
                while (true)
                {
                    int x0;
                    uint bits;
                    if (mask == null)
                    {
                        if (next >= end) break;
                        x0 = next;
                        // Without a mask, a block is eight consecutive columns, with bits trimmed
                        // where the range ends: five columns left give 0b11111.
                        bits = (1u << Math.Min(8, end - x0)) - 1u;
                        next += 8;
                    }
                    else if (!selected.MoveNext(out x0, out bits))
                    {
                        break;
                    }

                    // A vector read fills eight lanes from x0, so blocks closer than eight columns
                    // to the right frame edge, or with a single selected pixel, use per-pixel
                    // reads.
                    if (x0 > frame.Width - 8 || BitOperations.IsPow2(bits))
                    {
                        while (bits != 0)
                        {
                            // Each pass takes the lowest set bit: bits 0b1010 plots x0+1, then
                            // x0+3 once bits &= bits - 1 has cleared bit 1.
                            int x = x0 + BitOperations.TrailingZeroCount(bits);
                            int red, green, blue;
                            if (yCrCb)
                            {
                                ComponentReader.YCrCbTraceNative(frame, x, y, out red, out green, out blue, out _);
                                red = Math.Clamp(red, 0, 32768);
                            }
                            else
                            {
                                ExtendedRgbReader.ReadLevels(frame, row, x, frame.PixelFormat, out red,
                                    out green, out blue);
                                red = Math.Clamp(red, 0, 32768);
                                green = Math.Clamp(green, 0, 32768);
                                blue = Math.Clamp(blue, 0, 32768);
                            }

                            Plot(x, y, red, green, blue);
                            if (reduce)
                            {
                                // The per-pixel path adds straight into totals, while the vector
                                // path accumulates in RgbVectorSum and reaches totals only through
                                // Store.
                                totals.Red.Add(red);
                                totals.Green.Add(green);
                                totals.Blue.Add(blue);
                            }

                            bits &= bits - 1;
                        }

                        continue;
                    }

                    Vector256<int> red4 = default, green4 = default, blue4 = default;
                    if (yCrCb)
                    {
                        ScopeSampleVectors.ReadExtendedYCrCb(row, x0, frame.PixelFormat,
                            out red4, out green4, out blue4);
                        red4 = Avx2.Min(Avx2.Max(red4, Vector256<int>.Zero), Vector256.Create(32768));
                    }
                    else if (isFloat)
                    {
                        PackedRgbSimd.ReadFloatNominal(row, x0, out red4, out green4, out blue4);
                    }
                    else
                    {
                        PackedRgbSimd.ReadBgra16Nominal(row, x0, out red4, out green4, out blue4);
                    }

                    if (reduce)
                    {
                        // A full block adds all eight lanes; otherwise laneMask is all ones in
                        // each lane whose RgbLaneBits pattern is wholly set in bits, and only
                        // those lanes are added.
                        if (bits == 0xff)
                        {
                            redStats.Add(red4); greenStats.Add(green4); blueStats.Add(blue4);
                        }
                        else
                        {
                            var laneMask = Avx2.CompareEqual(Vector256.Create((int)bits) & RgbLaneBits, RgbLaneBits);
                            redStats.AddSelected(red4, laneMask);
                            greenStats.AddSelected(green4, laneMask);
                            blueStats.AddSelected(blue4, laneMask);
                        }
                    }

                    // Every selected lane is plotted, whether or not reduce is on.
                    while (bits != 0)
                    {
                        int lane = BitOperations.TrailingZeroCount(bits);
                        Plot(x0 + lane, y, red4.GetElement(lane), green4.GetElement(lane),
                            blue4.GetElement(lane));
                        bits &= bits - 1;
                    }
                }
                if (reduce && y >= limit)
                {
                    // Store moves the vector sums into totals, and the new RgbVectorSum values
                    // restart from zero.
                    Store();
                    redStats = new(); greenStats = new(); blueStats = new();
                    limit += span;
                }
            }
            // A last Store picks up rows after the final flush; each tile writes only its own slot
            // of @partial.
            if (reduce)
            {
                Store();
                @partial[tile] = totals;
            }

            void Store()
            {
                redStats.Flush(ref totals.Red);
                greenStats.Flush(ref totals.Green);
                blueStats.Flush(ref totals.Blue);
            }
        }

        /// <summary>
        /// rows turns a level into a plot row and columns turns a source x into a plot column.
        /// Green and blue add fixed offsets, so all three channels share the same width-wide planes
        /// side by side. A pixel inside the highlight also counts in the view's three highlight
        /// planes at the same indices.
        /// </summary>
        internal void Plot(int x, int y, int red, int green, int blue)
        {
            int redColumn = columns[x];
            int index = rows[red] * width + redColumn;
            int greenIndex = rows[green] * width + greenOffset + redColumn;
            int blueIndex = rows[blue] * width + blueOffset + redColumn;
            redDensity[index]++; greenDensity[greenIndex]++; blueDensity[blueIndex]++;
            if (InHighlight(highlight, x, y))
            {
                view.highlightWaveformDensity[0][index]++;
                view.highlightWaveformDensity[1][greenIndex]++;
                view.highlightWaveformDensity[2][blueIndex]++;
            }
        }
    }

    private enum IndicatorLevel
    {
        None = 0,
        Luma = 1,
        Luminance = 2,
        Hue = 3,
        Saturation = 4,
        Component = 5,
    }

    /// <summary>
    /// Holds one RgbCodeSum per channel and serves both as the reduction marker type for Process
    /// and as the per-tile totals.
    /// </summary>
    private struct RgbCodeReduction
    {
        internal RgbCodeSum Red;
        internal RgbCodeSum Green;
        internal RgbCodeSum Blue;
    }
}

/*
 * Builds a scrolling multi-channel spectrum waterfall and rasterises it. Submit gathers each
 * channel's spectrum under a sequence number. Flush moves every sequence with a full set of
 * channels into a 900-row ring and bumps a revision. Reading captures count, head and revision
 * together with the shared ring and lock, and readers index rows back from the newest. The bitmap
 * class redraws only when the revision or size changes, blending channel colours through
 * Composite.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal sealed class AudioChannelWaterfallAnalysis
{
    /// <summary>
    /// Channel-major layout: channel c's 512 bins start at c * FrequencyBins. Received counts
    /// Submit calls, and Flush treats the row as full when that count equals the channel count.
    /// </summary>
    private sealed class PendingRow(int channels)
    {
        public int Received;
        public Half[] Values { get; } = new Half[channels * FrequencyBins];
    }

    /// <summary>
    /// Colour weights in 0..1 for channels 0..63; Composite maps any higher channel onto the last
    /// entry.
    /// </summary>
    private static readonly (double Red, double Green, double Blue)[] ChannelWeights = Enumerable.Range(0, 64).Select(channel =>
    {
        Color color = AudioChannelColors.Color(channel);
        return (color.R / 255.0, color.G / 255.0, color.B / 255.0);
    }).ToArray();

    private readonly int channels;
    private readonly int sampleRate;
    internal const int FrequencyBins = 512;
    private readonly Lock sync = new();
    /// <summary>
    /// A stored array is never written after Flush places it, so SnapshotRows can hand out the
    /// arrays directly.
    /// </summary>
    private readonly Half[][] rows = new Half[900][];
    /// <summary>
    /// Sorted by sequence, so Flush commits the oldest first and Submit evicts the lowest sequence
    /// once 900 rows are waiting.
    /// </summary>
    private readonly SortedDictionary<long, PendingRow> pending = [];
    private readonly int[] bins;
    private int head, count;
    private long revision;

    public AudioChannelWaterfallAnalysis(int channels, int rate, int fftSize, bool bass)
    {
        this.channels = channels; sampleRate = rate;
        bins = CreateBins(sampleRate, fftSize, bass);
    }

    /// <summary>
    /// Spaces the 512 bins logarithmically from 20 Hz up to the lower of 20 kHz and Nyquist; at 48
    /// kHz, index 0 is 20 Hz, 255 is about 630 Hz and 511 is 20 kHz. The reading is built only for
    /// its BinForFrequency mapping.
    /// </summary>
    private static int[] CreateBins(int rate, int size, bool bass)
    {
        AudioSpectrumReading reading = new(rate, size, [], [], 0, 0, 0, new Lock(), -1, bass);
        return Enumerable.Range(0, FrequencyBins).Select(index =>
            reading.BinForFrequency(20 * Math.Pow(Math.Min(20000, rate / 2.0) / 20, index / 511.0))).ToArray();
    }

    internal void Submit(int channel, float[] magnitudes, long sequence)
    {
        using Lock.Scope scope = sync.EnterScope();
        if (!pending.TryGetValue(sequence, out var row))
        {
            // The dropped sequence is removed even if it is still incomplete.
            if (pending.Count == rows.Length) pending.Remove(pending.First().Key);
            pending.Add(sequence, row = new(channels));
        }
        for (int frequency = 0; frequency < FrequencyBins; frequency++)
            row.Values[channel * FrequencyBins + frequency] = (Half)magnitudes[bins[frequency]];
        row.Received++;
    }

    /// <summary>
    /// Each committed row advances head, caps count at 900 and increments revision. Incomplete rows
    /// are discarded by the Clear, not held over for the next flush.
    /// </summary>
    internal void Flush()
    {
        using Lock.Scope scope = sync.EnterScope();
        foreach (PendingRow row in pending.Values)
        {
            if (row.Received != channels) continue;
            rows[head] = row.Values;
            head = (head + 1) % rows.Length; count = Math.Min(count + 1, rows.Length); revision++;
        }
        pending.Clear();
    }

    internal AudioChannelWaterfallReading Reading()
    {
        using Lock.Scope scope = sync.EnterScope();
        return new(channels, sampleRate, count, head, revision, rows, sync);
    }

    /// <summary>
    /// Each level maps linearly from -85..0 dB to amplitude 0..1 and is squared, so -42.5 dB gives
    /// a quarter of full weight; each channel adds half its colour times that power. Silence on
    /// every channel yields the background RGB 11,16,20.
    /// </summary>
    internal static Color Composite(ReadOnlySpan<double> db)
    {
        double red = 0, green = 0, blue = 0;
        for (int channel = 0; channel < db.Length; channel++)
        {
            double amplitude = Math.Clamp((db[channel] + 85) / 85, 0, 1);
            double power = amplitude * amplitude; if (power <= 0) continue;
            var weight = ChannelWeights[Math.Clamp(channel, 0, 63)];
            red += weight.Red * power * 0.5; green += weight.Green * power * 0.5; blue += weight.Blue * power * 0.5;
        }
        double maximum = Math.Max(red, Math.Max(green, blue));
        if (maximum == 0) return Color.FromRgb(11, 16, 20);
        // Exponential rather than a linear renormalize, so summing many
        // channels' colours does not saturate every bin to white.
        double gain = (1 - Math.Exp(-6.0 * maximum)) / maximum;
        // The brightest component ends at 1 - e^(-6·max); a white-weighted channel at 0 dB gives
        // max 0.5, gain about 1.9 and red 11 + 244 × 0.95 ≈ 243.
        return Color.FromRgb(
            (byte)Math.Round(11 + 244 * red * gain),
            (byte)Math.Round(16 + 239 * green * gain),
            (byte)Math.Round(20 + 235 * blue * gain));
    }
}

/// <summary>
/// Offsets count back from the newest row, so offset 0 is slot Head - 1 modulo 900, with Head as
/// captured by Reading; each accessor takes the shared lock.
/// </summary>
internal readonly record struct AudioChannelWaterfallReading(int Channels, int SampleRate, int Count, int Head, long Revision, Half[][] Rows, Lock Sync)
{
    internal Half[][] SnapshotRows()
    {
        using Lock.Scope scope = Sync.EnterScope();
        var values = new Half[Count][];
        for (int offset = 0; offset < values.Length; offset++)
            values[offset] = Rows[(Head + 900 - 1 - offset) % 900];
        return values;
    }

    /// <summary>
    /// Gathers one frequency bin across all channels of a row.
    /// </summary>
    internal void CopyColumnTo(int offset, int column, Span<Half> destination)
    {
        if ((uint)offset >= (uint)Count) throw new ArgumentOutOfRangeException(nameof(offset));
        if ((uint)column >= (uint)AudioChannelWaterfallAnalysis.FrequencyBins) throw new ArgumentOutOfRangeException(nameof(column));
        if (destination.Length < Channels) throw new ArgumentException("Destination must hold every channel.", nameof(destination));
        using Lock.Scope scope = Sync.EnterScope();
        Half[] values = Rows[(Head + 900 - 1 - offset) % 900];
        for (int channel = 0; channel < Channels; channel++) destination[channel] = values[channel * AudioChannelWaterfallAnalysis.FrequencyBins + column];
    }

    internal void CopyRowTo(int offset, Span<Half> destination)
    {
        if ((uint)offset >= (uint)Count) throw new ArgumentOutOfRangeException(nameof(offset));
        using Lock.Scope scope = Sync.EnterScope();
        Rows[(Head + 900 - 1 - offset) % 900].AsSpan().CopyTo(destination);
    }

    internal Half[] RowFromNewest(int offset)
    {
        if ((uint)offset >= (uint)Count) throw new ArgumentOutOfRangeException(nameof(offset));
        using Lock.Scope scope = Sync.EnterScope();
        return Rows[(Head + 900 - 1 - offset) % 900].ToArray();
    }
}

internal sealed class AudioChannelWaterfallBitmap
{
    /// <summary>
    /// Maps every 16-bit Half pattern to 10^(value/10), turning stored dB into linear power by
    /// lookup.
    /// </summary>
    private static readonly double[] PowerTable = CreatePowerTable();
    private byte[] pixelBuffer = [];
    private int[] binLookup = [];

    private static double[] CreatePowerTable()
    {
        var values = new double[65536];
        for (int bits = 0; bits < values.Length; bits++) values[bits] = Math.Pow(10, (float)BitConverter.UInt16BitsToHalf((ushort)bits) / 10.0);
        return values;
    }
    private BitmapSource? image;
    private long revision = -1;
    private int width, height;
    private double logicalHeight;

    /// <summary>
    /// Returns null when there are no rows, and returns the cached frozen image while revision,
    /// size and target height are unchanged.
    /// </summary>
    internal BitmapSource? Prepare(AudioChannelWaterfallReading reading, int requestedWidth, int requestedHeight, double targetHeight)
    {
        OperationPerformanceCollector.Sample cost = OperationPerformanceCollector.Shared.IsEnabled
            ? OperationPerformanceCollector.Shared.Begin(new("Audio channel waterfall CPU raster", "CPU", requestedWidth, requestedHeight, "BGRA", "", 0, 0, reading.SampleRate))
            : default;
        try
        {
            if (reading.Count == 0) return null;
            if (revision == reading.Revision && width == requestedWidth && height == requestedHeight && logicalHeight == targetHeight) return image;
            width = Math.Max(1, requestedWidth); height = Math.Max(1, requestedHeight); logicalHeight = targetHeight;
            Half[][] rows = reading.SnapshotRows();
            if (pixelBuffer.Length != width * height * 4) pixelBuffer = new byte[width * height * 4];
            // Columns spread linearly over the log-spaced bins; at width 1024, x 1023 maps to bin
            // 511.
            if (binLookup.Length != width)
            {
                binLookup = new int[width];
                for (int x = 0; x < width; x++)
                    binLookup[x] = (int)Math.Round(x / Math.Max(1.0, width - 1) * 511);
            }
            byte[] pixels = pixelBuffer;
            int[] bins = binLookup;
            // From 16384 pixels up, the rows split into contiguous strips, one per worker, capped
            // by the parallel limit and by the height.
            int workers = width * height >= 16_384 ? Math.Min(ScopeParallel.MaxDegree, height) : 1;
            Parallel.For(0, workers, ScopeParallel.Options, worker =>
            {
                Span<double> sums = stackalloc double[reading.Channels];
                Span<double> overlaps = stackalloc double[900];
                for (int y = worker * height / workers; y < (worker + 1) * height / workers; y++)
                {
                    double startRow = AudioWaterfallTimeScale.RowAtPixel(y, targetHeight);
                    double endRow = Math.Min(reading.Count, AudioWaterfallTimeScale.RowAtPixel(y + 1, targetHeight));
                    int firstRow = (int)Math.Floor(startRow), lastRow = (int)Math.Ceiling(endRow);
                    // Past the oldest row, the line is filled with bytes 20,16,11,255 on
                    // little-endian memory, which is Composite's background in BGRA.
                    if (endRow <= startRow) { MemoryMarshal.Cast<byte, uint>(pixels.AsSpan(y * width * 4, width * 4)).Fill(0xFF0B1014); continue; }
                    // Each row is weighted by the part of it inside the span; for 2.5..4, row 2
                    // gets 0.5 and row 3 gets 1.
                    for (int row = firstRow; row < lastRow; row++)
                        overlaps[row] = Math.Max(0, Math.Min(endRow, row + 1) - Math.Max(startRow, row));
                    for (int x = 0; x < width; x++)
                    {
                        int column = bins[x];
                        for (int channel = 0; channel < reading.Channels; channel++)
                        {
                            double sum = 0;
                            for (int row = firstRow; row < lastRow; row++)
                                sum += overlaps[row] * Power(rows[row][channel * AudioChannelWaterfallAnalysis.FrequencyBins + column]);
                            // Linear power is averaged over the span, dividing by 1.5 in that
                            // case, then converted back to dB with a floor of -120 dB.
                            sums[channel] = 10 * Math.Log10(Math.Max(0.000000000001, sum / (endRow - startRow)));
                        }
                        Color color = AudioChannelWaterfallAnalysis.Composite(sums);
                        int offset = (y * width + x) * 4;
                        pixels[offset] = color.B; pixels[offset + 1] = color.G; pixels[offset + 2] = color.R; pixels[offset + 3] = 255;
                    }
                }
            });
            image = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
            image.Freeze(); revision = reading.Revision; return image;
        }
        catch
        {
            // Resets the sample so the finally block completes a default one rather than the one
            // begun.
            cost = default;
            throw;
        }
        finally
        {
            cost.Complete();
        }
    }
    internal static double Power(Half db) => PowerTable[BitConverter.HalfToUInt16Bits(db)];
}

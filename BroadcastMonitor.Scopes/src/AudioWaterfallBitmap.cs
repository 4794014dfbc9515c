/*
 * Keeps a ring of up to 900 spectrum rows, stored as linear power resampled onto a logarithmic
 * frequency axis, and renders them to a BGRA bitmap through a logarithmic time axis. Prepare
 * copies the rows added to the reading since the last revision it saw. It rebuilds its state when
 * the width, sample rate, FFT size or frequency range changes. Image rasterises only when the
 * revision or target height has changed, and Draw places that bitmap clipped to its target.
 * AudioWaterfallTimeScale supplies the pixel-to-row mapping.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>Owning, retention-free waterfall that persists across view changes.</summary>
internal sealed class AudioWaterfallBitmap
{
    /// <summary>
    /// Entries are packed as 0xAARRGGBB, which in little-endian memory is the B, G, R, A byte order
    /// of Bgra32. Index 0 is black, and successive quarters raise blue, then green, then red while
    /// blue falls, then lower green to pure red at 255.
    /// </summary>
    private static uint[] BuildPalette()
    {
        uint[] result = new uint[256];
        for (int i = 0; i < result.Length; i++)
        {
            // The calibration's complete blue-cyan-green-orange-red lookup table spans -100...0 dB.
            double position = i / 255.0;
            byte red, green, blue;
            if (position < .25) { red = 0; green = 0; blue = (byte)Math.Round(position * 4 * 180); }
            else if (position < .5) { red = 0; green = (byte)Math.Round((position - .25) * 4 * 220); blue = 180; }
            else if (position < .75) { red = (byte)Math.Round((position - .5) * 4 * 245); green = 220; blue = (byte)Math.Round((.75 - position) * 4 * 180); }
            else { red = 255; green = (byte)Math.Round((1 - position) * 4 * 220); blue = 0; }
            result[i] = blue | ((uint)green << 8) | ((uint)red << 16) | 0xFF00_0000u;
        }
        return result;
    }

    private readonly uint[] palette = BuildPalette();
    private BitmapSource? bitmap;
    private float[][] powers = [];
    private float[] spectrumScratch = [];
    private double[] rowSums = [];
    private int[] bins = [];

    internal long PaintedRows { get; private set; }
    private byte[] pixels = [];
    private long revision = -1;
    private long drawnRevision = -1;
    private int width;
    private int height;
    private int rate;
    private int fftSize;
    private int head;
    private int filled;
    private double maximumFrequency;
    private double drawnHeight;

    /// <summary>
    /// Returns the spectrum bin under a pixel column, clamping x to the axis; it returns 0 before
    /// Prepare has built the axis.
    /// </summary>
    public int BinForX(int x) => bins.Length == 0 ? 0 : bins[Math.Clamp(x, 0, bins.Length - 1)];

    public void Reset()
    {
        bitmap = null;
        powers = [];
        spectrumScratch = [];
        rowSums = [];
        bins = [];
        pixels = [];
        width = height = rate = fftSize = head = filled = 0;
        maximumFrequency = drawnHeight = 0;
        revision = drawnRevision = -1;
    }

    public void Prepare(AudioSpectrumReading reading, int requestedWidth, int requestedHeight, double requestedMaximumFrequency)
    {
        // A measurement is begun only when the shared collector is enabled.
        OperationPerformanceCollector.Sample measurement = OperationPerformanceCollector.Shared.IsEnabled
            ? OperationPerformanceCollector.Shared.Begin(new PerformanceWorkload(
                "Audio waterfall CPU raster", "CPU", requestedWidth, requestedHeight, "BGRA", "", 0, 0, reading.SampleRate))
            : default;
        try
        {
            requestedWidth = Math.Max(1, requestedWidth);
            requestedHeight = Math.Max(1, requestedHeight);
            // A revision lower than the last one seen means the reading restarted, so everything
            // is rebuilt just as for a geometry change.
            if (width != requestedWidth || rate != reading.SampleRate || fftSize != reading.FftSize
                || maximumFrequency != requestedMaximumFrequency || reading.WaterfallRevision < revision)
            {
                Reset();
                width = requestedWidth;
                rate = reading.SampleRate;
                fftSize = reading.FftSize;
                maximumFrequency = requestedMaximumFrequency;
                bins = new int[width];
                rowSums = new double[width];
                powers = new float[900][];
                for (int x = 0; x < width; x++)
                {
                    // Column frequencies rise geometrically from 20 Hz at x = 0 to the maximum at
                    // the last column; for example, width 3 and a 20 kHz maximum give 20 Hz, about
                    // 632 Hz and 20 kHz.
                    double frequency = 20 * Math.Pow(maximumFrequency / 20, x / (double)Math.Max(1, width - 1));
                    bins[x] = reading.BinForFrequency(frequency);
                }
            }
            if (pixels.Length != width * requestedHeight * 4 || height != requestedHeight)
            {
                height = requestedHeight;
                bitmap = null;
                pixels = new byte[width * height * 4];
                drawnRevision = -1;
            }
            long newRows = reading.WaterfallRevision - revision;
            // On first use, or when more rows arrived than the reading still holds, the ring
            // restarts from every row the reading has.
            if (revision < 0 || newRows > reading.WaterfallCount)
            {
                filled = head = 0;
                newRows = reading.WaterfallCount;
                drawnRevision = -1;
            }
            // Persist each row's fully integrated linear power instead of its display decibels. A later
            // time resample then averages the represented durations; decibel or FFT-bin interpolation
            // would bias the mean and thereby the very contour the analyzer is meant to expose.
            if (spectrumScratch.Length != reading.Magnitudes.Length)
            {
                spectrumScratch = new float[reading.Magnitudes.Length];
            }
            // Rows are copied oldest first while head steps backwards. Reading row 0 therefore
            // ends up at head, and the ring runs from newest to oldest starting at head; past 900
            // rows the oldest are overwritten.
            for (int i = (int)newRows - 1; i >= 0; i--)
            {
                reading.CopyWaterfallRowTo(i, spectrumScratch);
                head = (head + 900 - 1) % 900;
                float[] row = powers[head] ??= new float[width];
                // Converts decibels to linear power; for example, −30 dB becomes 0.001.
                for (int x = 0; x < width; x++) row[x] = MathF.Pow(10, spectrumScratch[bins[x]] / 10);
                filled = Math.Min(filled + 1, 900);
                PaintedRows++;
            }
            revision = reading.WaterfallRevision;
        }
        catch
        {
            // On failure the started measurement is replaced by the default value before the
            // exception is rethrown.
            measurement = default;
            throw;
        }
        finally
        {
            measurement.Complete();
        }
    }

    internal BitmapSource? Image(double targetHeight)
    {
        if (pixels.Length == 0) return null;
        // Skips rasterisation when neither the row data nor the target height has changed since
        // the last image.
        if (drawnRevision != revision || drawnHeight != targetHeight)
        {
            Array.Clear(pixels);
            Span<uint> raster = MemoryMarshal.Cast<byte, uint>(pixels.AsSpan());
            for (int y = 0; y < height; y++)
            {
                // Pixel row y covers the fractional row span [start, end), cut off at the rows
                // actually filled. Pixel rows with no data stay transparent because of the clear
                // above.
                double start = AudioWaterfallTimeScale.RowAtPixel(y, targetHeight);
                double end = Math.Min(filled, AudioWaterfallTimeScale.RowAtPixel(y + 1, targetHeight));
                if (end <= start) continue;
                Array.Clear(rowSums);
                for (int row = (int)Math.Floor(start); row < (int)Math.Ceiling(end); row++)
                {
                    // Each stored row is weighted by its overlap with the span. A span from 2.4 to
                    // 3.1 weights row 2 by 0.6 and row 3 by 0.1, and the sum is divided by 0.7.
                    double duration = Math.Max(0, Math.Min(end, row + 1) - Math.Max(start, row));
                    float[] history = powers[(head + row) % 900];
                    for (int x = 0; x < width; x++) rowSums[x] += duration * history[x];
                }
                for (int x = 0; x < width; x++)
                {
                    double meanPower = rowSums[x] / (end - start);
                    double displayed = 10 * Math.Log10(Math.Max(1e-12, meanPower));
                    // Maps −100 dB to palette index 0 and 0 dB to 255, clamping values outside
                    // that range; the 1e-12 floor is −120 dB and so lands at index 0.
                    uint color = palette[Math.Clamp((int)Math.Round((displayed + 100) * 2.55), 0, 255)];
                    raster[y * width + x] = color | 0xFF00_0000u;
                }
            }
            bitmap = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, width * 4);
            bitmap.Freeze();
            drawnRevision = revision;
            drawnHeight = targetHeight;
        }
        return bitmap;
    }

    public void Draw(DrawingContext context, Rect target)
    {
        BitmapSource? image = Image(target.Height);
        if (image is null) return;
        context.PushClip(new RectangleGeometry(target));
        // The bitmap is drawn at its own pixel height, and the clip trims it to the target.
        context.DrawImage(image, new Rect(target.TopLeft, new Size(target.Width, height)));
        context.Pop();
    }
}

/// <summary>
/// Shared logarithmic vertical mapping between pixels and waterfall rows, 15×(61^(pixel/height)−1),
/// spanning rows 0 to 900.
/// </summary>
internal static class AudioWaterfallTimeScale
{
    private const double Rows = 900;
    private static readonly double LogRange = Math.Log(61);

    /// <summary>
    /// Maps a pixel to a row as 15·(61^t − 1), where t is pixel/height clamped to [0, 1]. t = 0
    /// gives row 0, t = 1 gives row 900, and mid-height gives about row 102, so the newest rows
    /// take most of the height.
    /// </summary>
    public static double RowAtPixel(double pixel, double height)
        => 15 * (Math.Exp(Math.Clamp(pixel / Math.Max(1, height), 0, 1) * LogRange) - 1);

    /// <summary>
    /// Inverse of RowAtPixel, with the row clamped to [0, 900].
    /// </summary>
    public static double PixelForRow(double row, double height)
        => Math.Max(1, height) * Math.Log(1 + Math.Clamp(row, 0, Rows) / 15) / LogRange;
}

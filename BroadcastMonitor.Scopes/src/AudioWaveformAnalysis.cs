/*
 * Keeps the most recent 20 ms of each channel's audio in per-channel rings and renders those
 * snapshots as a colour-tinted, persistence-blended amplitude trace. AudioWaveformAnalysis.Process
 * writes each packet's frames into the rings, converting 32-bit PCM to [−1, 1) and replacing
 * non-finite float samples with zero. Reading returns a fresh, time-ordered copy of the rings.
 * AudioWaveformTrace.Prepare takes such a copy, accumulates each channel's line into a density
 * raster, then tints and tone-maps it. It blends the result with the faded previous frame into a
 * premultiplied BGRA bitmap.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>Preallocated per-channel ring retaining the latest waveform window.</summary>
internal sealed class AudioWaveformAnalysis
{
    /// <summary>
    /// One equal-length array per channel. write is the shared next index, and count is the number
    /// of valid samples, at most the capacity.
    /// </summary>
    private double[][] ring = [];
    private int write;
    private int count;
    private int rate;
    private uint mask;

    public void Reset()
    {
        ring = [];
        write = count = rate = 0;
        mask = 0;
    }

    public void Process(AudioPacket packet)
    {
        OperationPerformanceCollector.Sample measurement = OperationPerformanceCollector.Shared.IsEnabled
            ? OperationPerformanceCollector.Shared.Begin(new PerformanceWorkload(
                "Audio waveform", "CPU", packet.FrameCount, packet.Channels,
                packet.IsPcm32 ? "Pcm32" : "Float64", "", 0, 0, packet.SampleRate))
            : default;
        try
        {
            // Any change in rate, channel count or channel mask discards the ring, because the old
            // samples no longer match the layout.
            if (packet.SampleRate != rate || packet.Channels != ring.Length || packet.ChannelMask != mask)
            {
                rate = packet.SampleRate;
                mask = packet.ChannelMask;
                // Capacity is the rate times 20 ms; for example, 960 samples at 48 kHz.
                ring = Enumerable.Range(0, packet.Channels).Select(_ => new double[rate * WindowMilliseconds / 1_000]).ToArray();
                write = count = 0;
            }
            int frames = packet.FrameCount;
            int first = 0;
            int capacity = ring[0].Length;
            // A packet at least as long as the ring replaces it outright, so only the packet's
            // last capacity frames are written.
            if (frames >= capacity)
            {
                first = frames - capacity;
                write = count = 0;
            }
            if (packet.IsPcm32)
            {
                ReadOnlySpan<int> pcm = packet.Pcm32Samples;
                for (int frame = first; frame < frames; frame++)
                {
                    for (int channel = 0; channel < ring.Length; channel++)
                        ring[channel][write] = pcm[frame * packet.Channels + channel] / 2_147_483_648d;
                    Advance();
                }
            }
            else
            {
                ReadOnlySpan<double> floats = packet.Samples;
                for (int frame = first; frame < frames; frame++)
                {
                    for (int channel = 0; channel < ring.Length; channel++)
                    {
                        double sample = floats[frame * packet.Channels + channel];
                        // Non-finite float samples are stored as zero; integer PCM needs no such
                        // check.
                        ring[channel][write] = double.IsFinite(sample) ? sample : 0;
                    }
                    Advance();
                }
            }
        }
        catch
        {
            measurement = default;
            throw;
        }
        finally
        {
            measurement.Complete();
        }
    }

    /// <summary>
    /// Advances the shared write index once per frame, after every channel of that frame has been
    /// written.
    /// </summary>
    private void Advance()
    {
        if (++write == ring[0].Length) write = 0;
        count = Math.Min(count + 1, ring[0].Length);
    }

    /// <summary>Time-ordered snapshot, short only immediately after a start or stream switch.</summary>
    public double[][] Reading()
    {
        // Returns an empty array before any packet has arrived; otherwise every returned array has
        // the full capacity.
        if (count == 0) return [];
        double[][] result = new double[ring.Length][];
        // start is the index of the oldest sample still held.
        int start = (write - count + ring[0].Length) % ring[0].Length;
        for (int channel = 0; channel < ring.Length; channel++)
        {
            result[channel] = new double[ring[channel].Length];
            int beforeWrap = Math.Min(count, ring[channel].Length - start);
            // While the ring is not yet full the samples are right-aligned and the leading part
            // stays zero, so the newest sample is always last.
            int destination = result[channel].Length - count;
            ring[channel].AsSpan(start, beforeWrap).CopyTo(result[channel].AsSpan(destination));
            // The second copy takes the part that wrapped to the ring's start. With capacity 960,
            // write 100 and count 960, start is 100, giving 860 samples and then 100.
            ring[channel].AsSpan(0, count - beforeWrap).CopyTo(result[channel].AsSpan(destination + beforeWrap));
        }
        return result;
    }

    internal const int WindowMilliseconds = 20;
}

/// <summary>Retention-free one-dimensional amplitude versus time trace: time is horizontal and up is ±1.</summary>
internal sealed class AudioWaveformTrace
{
    private BitmapSource? bitmap;
    private AudioPhasePoint[] points = [];
    private float[] density = [], combined = [], history = [];
    private byte[] pixels = [];
    private double[][]? previous;
    private int lastIntensity;
    private int lastPersistence;
    private int lastContrast;
    private long renderedAt;
    private ulong lastSelectedChannels;
    private double lastWidth;
    private bool lastWhite;

    /// <summary>
    /// Clearing history drops all persisted brightness, and renderedAt = 0 makes the next frame
    /// start with no retention.
    /// </summary>
    public void Reset() { previous = null; renderedAt = 0; Array.Clear(history); }

    public BitmapSource Prepare(double[][] samples, int width, int height, int intensity, int persistence,
        ulong selectedChannels = 0, double traceWidth = 1, bool white = false, int contrast = 0)
    {
        OperationPerformanceCollector.Sample measurement = OperationPerformanceCollector.Shared.IsEnabled
            ? OperationPerformanceCollector.Shared.Begin(new PerformanceWorkload(
                "Audio waveform CPU raster", "CPU", width, height, "BGRA", "", 0, 0, 0))
            : default;
        try
        {
            // White mode forces full intensity and unit trace width, so those settings do not
            // affect its output.
            if (white)
            {
                intensity = 100;
                traceWidth = 1;
            }

            // The raster is capped at 384 × 384 pixels.
            width = Math.Clamp(width, 1, 384);
            height = Math.Clamp(height, 1, 384);
            if (pixels.Length != width * height * 4 || (bitmap is not null && (bitmap.PixelWidth != width || bitmap.PixelHeight != height)))
            {
                bitmap = null;
                density = new float[width * height];
                pixels = new byte[density.Length * 4];
                combined = new float[pixels.Length];
                history = new float[pixels.Length];
                Reset();
            }
            // Any change in appearance settings, channel count or window length restarts
            // persistence, so frames drawn another way are not blended in.
            if (contrast != lastContrast || white != lastWhite || traceWidth != lastWidth
                || selectedChannels != lastSelectedChannels || intensity != lastIntensity
                || persistence != lastPersistence || previous?.Length != samples.Length
                || samples.Length > 0 && previous?.Length > 0 && previous[0].Length != samples[0].Length)
                Reset();
            // The same array instance as last time means no new data, so the cached bitmap is
            // returned; Reading allocates new arrays on every call.
            if (ReferenceEquals(samples, previous)) return bitmap!;

            Array.Clear(combined);
            int count = samples.Length == 0 ? 0 : samples[0].Length;
            if (points.Length != count)
            {
                // X positions run evenly from −1 at the first sample to +1 at the last; only Y is
                // replaced for each channel.
                points = new AudioPhasePoint[count];
                for (int index = 0; index < points.Length; index++)
                    points[index] = new AudioPhasePoint(-1 + 2.0 * index / Math.Max(1, points.Length - 1), 0);
            }
            for (int channel = 0; channel < samples.Length; channel++)
            {
                for (int index = 0; index < points.Length; index++)
                    points[index] = new AudioPhasePoint(points[index].X, samples[channel][index]);
                // Selected channels are drawn one unit wider than the base width (traceWidth + 1)
                // / 2.
                AudioPhaseTrace.AccumulateDensity(points, width, height, 1, density, false,
                    (traceWidth + 1) / 2 + ((selectedChannels & (1ul << channel)) != 0 ? 1 : 0), white);
                if (white)
                {
                    // In white mode only the total density is kept, in the alpha slot.
                    for (int i = 0; i < density.Length; i++) combined[i * 4 + 3] += density[i];
                    continue;
                }
                // Tint each channel's density with its channel colour.
                System.Windows.Media.Color colour = AudioChannelColors.Color(channel);
                for (int i = 0; i < density.Length; i++)
                {
                    // combined holds four floats per pixel in B, G, R, A order. Each colour slot
                    // gets the density weighted by the channel colour's component scaled to [0,
                    // 1], and the alpha slot gets the raw density.
                    combined[i * 4 + 0] += density[i] * colour.B / 255f;
                    combined[i * 4 + 1] += density[i] * colour.G / 255f;
                    combined[i * 4 + 2] += density[i] * colour.R / 255f;
                    combined[i * 4 + 3] += density[i];
                }
            }
            long now = Stopwatch.GetTimestamp();
            // Retention is zero on the first frame after a reset or when there are no samples, so
            // nothing from earlier frames shows.
            float retained = renderedAt == 0 || samples.Length == 0 ? 0 : PhasePersistence.Retention(persistence, Stopwatch.GetElapsedTime(renderedAt, now).TotalSeconds);
            const double calibratedBrightness = 22;
            for (int pixel = 0; pixel < density.Length; pixel++)
            {
                float shared = combined[pixel * 4 + 3];
                // Brightness grows with log2 of the density: at intensity 100, density 1 gives 22
                // and density 3 gives 44, clamped to 255. With contrast set, the same value
                // divided by 255 × 100 goes through the tone curve and is multiplied back by 255.
                float brightness = white ? 0 : (float)(contrast == 0 ? Math.Clamp(calibratedBrightness * Math.Log2(1 + shared) * intensity / 100, 0, 255)
                    : 255 * TraceToneCurve.Map(calibratedBrightness * Math.Log2(1 + shared) * intensity / 25_500, contrast));
                for (int channel = 0; channel < 4; channel++)
                {
                    int index = pixel * 4 + channel;
                    // Alpha is the brightness, and each colour is the brightness times that
                    // colour's share of the density. That share is at most 1, so colour never
                    // exceeds alpha, as premultiplied Pbgra32 requires. White mode sets every slot
                    // to 255 wherever any density fell.
                    float current = white ? shared > 0 ? 255 : 0 : channel == 3 ? brightness : shared > 0 ? brightness * combined[index] / shared : 0;
                    // Each slot adds the faded previous value and saturates at 255; the conversion
                    // to byte truncates.
                    history[index] = Math.Min(255, current + history[index] * retained);
                    pixels[index] = (byte)history[index];
                }
            }
            bitmap = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32,
                null, pixels, width * 4);
            bitmap.Freeze();
            // Settings are recorded only after a successful render, so the next call compares
            // against what was last drawn.
            lastWhite = white;
            lastWidth = traceWidth;
            lastSelectedChannels = selectedChannels;
            lastContrast = contrast;
            previous = samples;
            lastIntensity = intensity;
            lastPersistence = persistence;
            renderedAt = now;
            return bitmap;
        }
        catch
        {
            measurement = default;
            throw;
        }
        finally
        {
            measurement.Complete();
        }
    }
}

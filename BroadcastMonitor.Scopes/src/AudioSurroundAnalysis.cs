/*
 * Measures the level of each channel and the correlation between channel pairs of multichannel
 * audio in 200 ms windows. Process adds sums, sums of squares and cross-products for a block of up
 * to 16 × 16 channel pairs. It rebuilds the pair tables whenever the channel count, rate or block
 * origin changes. When a window fills, Publish turns the sums into RMS levels in dB and Pearson
 * correlations, replaces the published reading and clears the sums for the next window.
 */
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Holds one level per channel. Correlations[a][b] is NaN outside the selected block and for quiet
/// channels.
/// </summary>
internal sealed record AudioSurroundReading(double[] Levels, double[][] Correlations)
{
    public static AudioSurroundReading Empty { get; } = new([], []);
}

internal sealed class AudioSurroundAnalysis
{
    private double[] sums = [], powers = [], products = [];
    private Vector128<int>[] pairFirst = [], pairSecond = [];
    private readonly bool simd;
    /// <summary>
    /// frames counts frames in the current window, and count is the number of four-pair groups.
    /// </summary>
    private long frames, count;
    private int rate, selectedRow, selectedColumn;
    private (int A, int B)[] pairs = [];
    private AudioSurroundReading reading = AudioSurroundReading.Empty;

    public AudioSurroundAnalysis(bool useSimd = true) =>
        simd = useSimd && Avx2.IsSupported;
    public AudioSurroundReading Reading => reading;

    /// <summary>
    /// Accumulates 200 ms windows of channel RMS and the zero-lag correlation of the 16 × 16
    /// channel block starting at the selected row and column; another layout, rate or block
    /// starts a new window.
    /// </summary>
    public unsafe void Process(AudioPacket packet, int rowStart, int columnStart)
    {
        int channels = packet.Channels;
        if (channels != sums.Length || rate != packet.SampleRate || rowStart != selectedRow || columnStart != selectedColumn)
        {
            rate = packet.SampleRate; selectedRow = rowStart; selectedColumn = columnStart;
            sums = new double[channels]; powers = new double[channels];
            // Rows start at rowStart and columns at columnStart, each limited to 16 and to the
            // channels available. For example, 8 channels with rows from 4 and columns from 0 give
            // 4 × 8 = 32 pairs, while a start at or past the channel count gives no pairs.
            pairs = [.. from a in Enumerable.Range(rowStart, Math.Clamp(channels - rowStart, 0, 16))
                from b in Enumerable.Range(columnStart, Math.Clamp(channels - columnStart, 0, 16)) select (a, b)];
            // The vector path gathers four pairs at a time; padding pairs read channel 0 and are
            // never published.
            count = (pairs.Length + 3) / 4;
            products = new double[count * 4];
            pairFirst = new Vector128<int>[count]; pairSecond = new Vector128<int>[count];
            for (int group = 0; group < count; group++)
            {
                int Pick(int lane, bool first) => group * 4 + lane < pairs.Length ? (first ? pairs[group * 4 + lane].A : pairs[group * 4 + lane].B) : 0;
                pairFirst[group] = Vector128.Create(Pick(0, true), Pick(1, true), Pick(2, true), Pick(3, true));
                pairSecond[group] = Vector128.Create(Pick(0, false), Pick(1, false), Pick(2, false), Pick(3, false));
            }
            frames = 0; reading = AudioSurroundReading.Empty;
        }
        ReadOnlySpan<double> samples = packet.Samples;
        // 200 ms of frames, for example 9600 at 48000 Hz.
        int window = Math.Max(1, rate / 5);
        for (int frame = 0; frame < packet.FrameCount; frame++)
        {
            ReadOnlySpan<double> row = samples.Slice(frame * channels, channels);
            for (int channel = 0; channel < channels; channel++) { sums[channel] += row[channel]; powers[channel] += row[channel] * row[channel]; }
            // AVX2 gathers both channels of four pairs from the frame at once, with a scale of 8
            // bytes per double, and adds their products into four product slots.
            if (simd)
                fixed (double* values = row, total = products)
                    for (int group = 0; group < count; group++)
                        Avx.Store(total + group * 4, Avx.Add(Avx.LoadVector256(total + group * 4), Avx.Multiply(
                            Avx2.GatherVector256(values, pairFirst[group], 8), Avx2.GatherVector256(values, pairSecond[group], 8))));
            else
                for (int pair = 0; pair < pairs.Length; pair++) products[pair] += row[pairs[pair].A] * row[pairs[pair].B];
            if (++frames == window) Publish();
        }
    }

    private void Publish()
    {
        int channels = sums.Length;
        double[] levels = new double[channels], variance = new double[channels];
        double[][] correlations = new double[channels][];
        for (int channel = 0; channel < channels; channel++)
        {
            double mean = sums[channel] / frames;
            // The variance removes DC, while the level below uses the mean square including DC.
            variance[channel] = Math.Max(0, powers[channel] / frames - mean * mean);
            levels[channel] = AudioMeterAnalysis.Decibels(Math.Sqrt(powers[channel] / frames));
            correlations[channel] = new double[channels];
            Array.Fill(correlations[channel], double.NaN);
        }
        foreach (var (pair, index) in pairs.Select((pair, index) => (pair, index)))
        {
            // Correlation is DC-independent; a channel below −60 dBFS AC RMS has none.
            double covariance = products[index] / frames - sums[pair.A] / frames * (sums[pair.B] / frames);
            // Pearson correlation, clamped to ±1. Identical channels have a covariance equal to
            // their variance and read exactly 1.
            correlations[pair.A][pair.B] = variance[pair.A] > 1e-6 && variance[pair.B] > 1e-6
                ? Math.Clamp(covariance / Math.Sqrt(variance[pair.A] * variance[pair.B]), -1, 1) : double.NaN;
        }
        reading = new(levels, correlations);
        // Process compares frames to the window length, so frames is reset along with the sums to
        // start the next window from zero.
        Array.Clear(sums); Array.Clear(powers); Array.Clear(products);
        frames = 0;
    }
}

/*
 * Splits each packet into per-channel double arrays plus their sum. Each channel feeds its own
 * AudioSpectrumAnalysis, and the sum optionally feeds a caller-supplied analyser. Analysers,
 * buffers and the optional waterfall are rebuilt whenever channel count, FFT size, bass mode,
 * history or sample rate change. With eight or more channels and a free helper slot, the upper
 * half runs on a pool task while the caller handles the lower half.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Owns one AudioSpectrumAnalysis per source channel and steals at most two
/// pool workers for the current batch. The submitting worker is reserved,
/// so deep per-source history and averaging do not wait for other decoders,
/// analysis or plotting tasks; busy helpers leave work inline.
/// </summary>
internal sealed class AudioChannelSpectrumAnalysis
{
    /// <summary>
    /// Two processors are reserved, then one helper is allowed per four remaining, capped at two: 8
    /// processors give 1, 10 or more give 2, and 5 or fewer give none.
    /// </summary>
    private static readonly int HelperLimit = Math.Clamp((Environment.ProcessorCount - 2) / 4, 0, 2);
    /// <summary>
    /// Static, so the helper count is a process-wide limit shared by every instance.
    /// </summary>
    private static readonly SemaphoreSlim Helpers = new(HelperLimit, Math.Max(1, HelperLimit));
    private const int BatchFrames = 4096;
    internal static int MaximumHelpers => HelperLimit;

    private readonly bool parallel;
    private AudioSpectrumAnalysis[] channels = [];
    private AudioSpectrumReading[] readings = [];
    private double[][] input = [];
    private double[] summedInput = new double[BatchFrames];
    private int fftSize;
    private int sampleRate;
    private bool historyEnabled;
    private AudioChannelWaterfallAnalysis? waterfall;
    private bool enhancedBass;

    public AudioChannelSpectrumAnalysis(bool parallel = true) => this.parallel = parallel;

    public void Reset()
    {
        channels = [];
        readings = [];
        input = [];
        waterfall = null;
    }

    public void Process(AudioPacket packet, int size, bool bass, AudioSpectrumAnalysis? sum = null, bool history = false)
    {
        var performance = OperationPerformanceCollector.Shared.IsEnabled
            ? OperationPerformanceCollector.Shared.Begin(new PerformanceWorkload(
                "Audio channel spectra", "CPU", packet.FrameCount, packet.Channels,
                packet.IsPcm32 ? "Pcm32" : "Float64", size.ToString(), SampleRate: packet.SampleRate))
            : default;
        try
        {
        if (channels.Length != packet.Channels || fftSize != size || enhancedBass != bass ||
            historyEnabled != history || sampleRate != packet.SampleRate)
        {
            fftSize = size;
            enhancedBass = bass;
            sampleRate = packet.SampleRate;
            historyEnabled = history;
            waterfall = history ? new AudioChannelWaterfallAnalysis(packet.Channels, packet.SampleRate, size, bass) : null;
            channels = new AudioSpectrumAnalysis[packet.Channels];
            input = new double[packet.Channels][];
            for (int i = 0; i < channels.Length; i++)
            {
                // A per-iteration copy, so each callback submits rows under its own channel index
                // rather than the loop's final value.
                int index = i;
                channels[i] = new AudioSpectrumAnalysis(true, size, bass, 30, false,
                    history ? (row, sequence) => waterfall!.Submit(index, row, sequence) : null);
                input[i] = new double[BatchFrames];
            }

            // Emptying the cache forces Reading to rebuild from the new analysers.
            readings = [];
        }

        int frames = packet.FrameCount;
        // Buffers only grow, so a packet longer than BatchFrames enlarges them once and later
        // smaller packets reuse them.
        if (summedInput.Length < frames) summedInput = new double[frames];
        for (int c = 0; c < input.Length; c++) if (input[c].Length < frames) input[c] = new double[frames];
        var samples = packet.Samples;
        for (int f = 0; f < frames; f++)
        {
            double total = 0;
            for (int c = 0; c < channels.Length; c++)
            {
                double value = samples[f * channels.Length + c];
                // Non-finite samples become 0 in both the channel input and the sum.
                value = double.IsFinite(value) ? value : 0;
                input[c][f] = value;
                total += value;
            }

            summedInput[f] = total;
        }

        void Process(int first, int last)
        {
            for (int i = first; i < last; i++)
                channels[i].ProcessMono(input[i].AsSpan(0, frames), packet.SampleRate, 1);
        }

        if (!parallel || channels.Length < 8 || HelperLimit == 0 ||
            (!bass && !channels[0].TransformDue(frames, packet.SampleRate)) || !Helpers.Wait(0))
        {
            Process(0, channels.Length);
            sum?.ProcessMono(summedInput.AsSpan(0, frames), packet.SampleRate, packet.Channels);
            waterfall?.Flush();
            return;
        }

        int middle = channels.Length / 2;
        Task task;
        // The task releases its slot when it finishes; if Task.Run itself throws, the catch
        // releases it instead so the slot is not lost.
        try { task = Task.Run(() => { try { Process(middle, channels.Length); } finally { Helpers.Release(); } }); }
        catch { Helpers.Release(); throw; }

        try
        {
            // The calling ThreadPool worker is reserved and the upper half
            // runs on another. OS preemption both of those helpers fairly
            // therefore cannot roll up the shared decoder/meter backlog or
            // stop uncapped per-source history from running concurrently.
            Process(0, middle);
            sum?.ProcessMono(summedInput.AsSpan(0, frames), packet.SampleRate, packet.Channels);
        }
        finally { task.GetAwaiter().GetResult(); }
        waterfall?.Flush();
        }
        catch { performance = default; throw; }
        finally { performance.Complete(); }
    }

    internal AudioChannelWaterfallReading WaterfallReading() => waterfall?.Reading() ?? default;

    public AudioSpectrumReading[] Reading()
    {
        bool changed = readings.Length != channels.Length;
        // Stops at the first revision mismatch; when none differ, the same array instance is
        // returned again.
        for (int i = 0; !changed && i < channels.Length; i++) changed = channels[i].Revision != readings[i].Revision;
        if (!changed) return readings;
        readings = new AudioSpectrumReading[channels.Length];
        for (int i = 0; i < channels.Length; i++) readings[i] = channels[i].Reading();
        return readings;
    }
}

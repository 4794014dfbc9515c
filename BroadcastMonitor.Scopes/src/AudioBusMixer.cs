/*
 * Folds a multichannel AudioPacket into a two-channel A/B monitor signal. Each output frame's left
 * sample is the sum of the source channels listed for bus A, and its right sample is the sum for
 * bus B. MixForListening fills in default selections and adds any front-left and front-right
 * speakers to both buses, then calls the allocating Mix, which returns a new packet or null. The
 * other Mix writes into a reusable AudioBusBuffer and returns false after clearing it. Both read
 * either 32-bit PCM, scaled to doubles, or double samples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Reusable interleaved stereo destination for the non-allocating Mix; its array only grows, so
/// Samples exposes just the first FrameCount * 2 values.
/// </summary>
internal sealed class AudioBusBuffer
{
    private double[] samples = Array.Empty<double>();

    public int FrameCount { get; private set; }
    public int SampleRate { get; private set; }
    public ReadOnlySpan<double> Samples => samples.AsSpan(0, FrameCount * 2);

    internal Span<double> Prepare(int frameCount, int sampleRate)
    {
        // checked throws OverflowException instead of wrapping when frameCount exceeds half of
        // int.MaxValue.
        int length = checked(frameCount * 2);
        if (samples.Length < length) samples = new double[length];
        FrameCount = frameCount;
        SampleRate = sampleRate;
        return samples.AsSpan(0, length);
    }

    /// <summary>
    /// Zeroing FrameCount makes Samples empty but keeps the array for later Prepare calls.
    /// </summary>
    internal void Clear()
    {
        FrameCount = 0;
        SampleRate = 0;
    }
}

/// <summary>
/// Computes deterministic A/B monitor buses independently of rendering. Stereo
/// inputs feed both buses, so A-only and B-only presets are audible on stereo.
/// Invalid selections are ignored; no mapping yields silence, not the source.
/// </summary>
internal static class AudioBusMixer
{
    // Defaults resolve to channel 0 for A and channel 1/0 for B.
    private static readonly int[] First = [0];
    private static readonly int[] Second = [1];

    public static AudioPacket? MixForListening(AudioPacket source,
        IReadOnlyCollection<int>? busOne = null, IReadOnlyCollection<int>? busTwo = null)
    {
        // Without explicit selections, a mono source sends channel 0 to both buses, while wider
        // sources default to channel 0 on A and channel 1 on B.
        busOne ??= First;
        busTwo ??= source.Channels == 1 ? First : Second;
        int left = source.FindChannel(AudioSpeaker.FrontLeft);
        int right = source.FindChannel(AudioSpeaker.FrontRight);
        if (left < 0 && right < 0) return Mix(source, busOne, busTwo);
        // Union drops duplicates: with front left at channel 0 and front right at 1, bus A [0]
        // becomes [0, 1] and bus B [1] becomes [1, 0].
        int[] standard = new[] { left, right }.Where(channel => channel >= 0).ToArray();
        return Mix(source, busOne.Union(standard).ToArray(), busTwo.Union(standard).ToArray());
    }

    public static AudioPacket? Mix(AudioPacket source,
        IReadOnlyCollection<int> busOne, IReadOnlyCollection<int> busTwo)
    {
        // Returns null only when neither bus names an in-range channel; a bus that names none
        // still produces zeros on its side while the other carries signal.
        if (!HasValidChannel(busOne, source.Channels) && !HasValidChannel(busTwo, source.Channels))
            return null;
        double[] output = new double[source.FrameCount * 2];
        if (source.IsPcm32)
        {
            ReadOnlySpan<int> samples = source.Pcm32Samples;
            for (int frame = 0; frame < source.FrameCount; frame++)
            {
                // Samples are interleaved, so frame f starts at f * Channels; output frame f
                // occupies indices 2f and 2f + 1.
                int offset = frame * source.Channels;
                output[frame * 2] = Sum(samples, offset, busOne, source.Channels);
                output[frame * 2 + 1] = Sum(samples, offset, busTwo, source.Channels);
            }
        }
        else
        {
            ReadOnlySpan<double> samples = source.Samples;
            for (int frame = 0; frame < source.FrameCount; frame++)
            {
                int offset = frame * source.Channels;
                output[frame * 2] = Sum(samples, offset, busOne, source.Channels);
                output[frame * 2 + 1] = Sum(samples, offset, busTwo, source.Channels);
            }
        }
        return new AudioPacket(output, 2, source.SampleRate);
    }

    public static bool Mix(AudioPacket source, int[] busOne, int[] busTwo, AudioBusBuffer destination)
    {
        var performance = OperationPerformanceCollector.Shared.IsEnabled
            ? OperationPerformanceCollector.Shared.Begin(new PerformanceWorkload("Audio bus mix", "CPU",
                source.FrameCount, source.Channels, source.IsPcm32 ? "Pcm32" : "Float64", SampleRate: source.SampleRate))
            : default;
        // On an exception the handle is reset to default before finally runs, so finally completes
        // the default value rather than the measurement begun above.
        try
        {
            if (!HasValidChannel(busOne.AsSpan(), source.Channels) &&
                !HasValidChannel(busTwo.AsSpan(), source.Channels))
            {
                destination.Clear();
                return false;
            }
            Span<double> output = destination.Prepare(source.FrameCount, source.SampleRate);
            if (source.IsPcm32)
            {
                ReadOnlySpan<int> samples = source.Pcm32Samples;
                for (int frame = 0; frame < source.FrameCount; frame++)
                {
                    int offset = frame * source.Channels;
                    output[frame * 2] = Sum(samples, offset, busOne.AsSpan(), source.Channels);
                    output[frame * 2 + 1] = Sum(samples, offset, busTwo.AsSpan(), source.Channels);
                }
            }
            else
            {
                ReadOnlySpan<double> samples = source.Samples;
                for (int frame = 0; frame < source.FrameCount; frame++)
                {
                    int offset = frame * source.Channels;
                    output[frame * 2] = Sum(samples, offset, busOne.AsSpan(), source.Channels);
                    output[frame * 2 + 1] = Sum(samples, offset, busTwo.AsSpan(), source.Channels);
                }
            }
            return true;
        }
        catch { performance = default; throw; }
        finally { performance.Complete(); }
    }

    /// <summary>
    /// Both overloads report whether at least one index lies in [0, channelCount); negative or
    /// too-large indices are ignored.
    /// </summary>
    private static bool HasValidChannel(IEnumerable<int> channels, int channelCount)
        => channels.Any(channel => channel >= 0 && channel < channelCount);

    private static bool HasValidChannel(ReadOnlySpan<int> channels, int channelCount)
    {
        foreach (int channel in channels)
            if (channel >= 0 && channel < channelCount) return true;
        return false;
    }

    private static double Sum(ReadOnlySpan<double> samples, int offset, IEnumerable<int> channels, int channelCount)
    {
        double sum = 0;
        foreach (int channel in channels)
        {
            if (channel < 0 || channel >= channelCount) continue;
            double value = samples[offset + channel];
            // NaN and infinite samples are skipped, so one bad channel does not corrupt the bus
            // sum.
            if (double.IsFinite(value)) sum += value;
        }
        return sum;
    }

    private static double Sum(ReadOnlySpan<double> samples, int offset, ReadOnlySpan<int> channels, int channelCount)
    {
        double sum = 0;
        foreach (int channel in channels)
        {
            if (channel < 0 || channel >= channelCount) continue;
            double value = samples[offset + channel];
            if (double.IsFinite(value)) sum += value;
        }
        return sum;
    }

    private static double Sum(ReadOnlySpan<int> samples, int offset, IEnumerable<int> channels, int channelCount)
    {
        // A long accumulator avoids int overflow when full-scale channels add; dividing by 2^31
        // maps full scale to about ±1, so two channels at int.MaxValue give just under 2.0.
        long sum = 0;
        foreach (int channel in channels)
            if (channel >= 0 && channel < channelCount) sum += samples[offset + channel];
        return sum / 2147483648.0;
    }

    private static double Sum(ReadOnlySpan<int> samples, int offset, ReadOnlySpan<int> channels, int channelCount)
    {
        long sum = 0;
        foreach (int channel in channels)
            if (channel >= 0 && channel < channelCount) sum += samples[offset + channel];
        return sum / 2147483648.0;
    }
}

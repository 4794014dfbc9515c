using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// A source's audio as Whisper reads it: 16 kHz mono 16-bit little-endian PCM, taken from the
/// source's audio hub as it arrives. The selected channel is read while it carries sound; with
/// channel -1, or when the selected channel is silent, the loudest channel is read instead, and
/// ReadChannel says which. A restart, seek or sample-rate change starts a new timeline.
/// </summary>
internal sealed class SpeechAudioStream : IAsyncDisposable
{
    internal const int SampleRate = 16_000;
    private const double SilentRms = 0.001;
    private const int MaximumPending = SampleRate * 30;
    private readonly AudioFrameHub audio;
    private readonly int channel;
    private readonly CancellationTokenSource closed = new();
    private readonly Queue<short> pending = new();
    private long cursor;
    private int sourceRate, currentChannel;
    private long? restartVersion, seekVersion;
    private double phase;
    private double? lastSample;
    private TimeSpan pendingStart, sourceTime;
    private bool disposed;

    internal SpeechAudioStream(AudioFrameHub audio, int channel)
    {
        this.audio = audio;
        this.channel = channel;
        currentChannel = Math.Max(0, channel);
        // Transcription starts from the next packet, not the audio already held by the hub.
        cursor = audio.ReadAfter(0).LastOrDefault()?.Sequence ?? 0;
    }

    /// <summary>The Whisper run's hold on the stream: disposing it ends reading, as disposing the stream does.</summary>
    internal IAsyncDisposable Whisper => this;
    internal long ReadTimelineVersion { get; private set; }
    internal TimeSpan ReadSourceTime { get; private set; }
    internal int ReadChannel { get; private set; }

    /// <summary>Waits for audio and copies up to count bytes of PCM; 0 once the stream is closed.</summary>
    internal int Read(byte[] buffer, int offset, int count)
    {
        while (!closed.IsCancellationRequested)
        {
            Pull();
            if (pending.Count > 0)
            {
                int samples = Math.Min(count / sizeof(short), pending.Count);
                ReadSourceTime = pendingStart;
                ReadChannel = currentChannel;
                for (int i = 0; i < samples; i++)
                {
                    short value = pending.Dequeue();
                    buffer[offset + i * 2] = (byte)value;
                    buffer[offset + i * 2 + 1] = (byte)(value >> 8);
                }
                pendingStart += TimeSpan.FromSeconds(samples / (double)SampleRate);
                return samples * sizeof(short);
            }
            closed.Token.WaitHandle.WaitOne(20);
        }
        return 0;
    }

    private void Pull()
    {
        foreach (var read in audio.ReadAfter(cursor))
        {
            cursor = read.Sequence;
            var packet = read.Packet;
            if (packet.Channels <= 0 || packet.SampleRate <= 0 || packet.FrameCount == 0) continue;
            if (packet.SampleRate != sourceRate || packet.PlaybackRestartVersion != restartVersion
                || packet.PlaybackSeekVersion != seekVersion)
            {
                // A new timeline: what was not read yet belongs to the old one and is dropped.
                if (sourceRate != 0) ReadTimelineVersion++;
                sourceRate = packet.SampleRate;
                restartVersion = packet.PlaybackRestartVersion;
                seekVersion = packet.PlaybackSeekVersion;
                pending.Clear();
                lastSample = null;
                phase = 0;
                sourceTime = packet.SynchronizationTimestamp ?? sourceTime;
                pendingStart = sourceTime;
            }
            if (pending.Count == 0) pendingStart = packet.SynchronizationTimestamp ?? sourceTime;
            currentChannel = ChooseChannel(packet);
            Resample(packet.Samples, packet.Channels, currentChannel, packet.FrameCount);
            sourceTime = (packet.SynchronizationTimestamp ?? sourceTime) + TimeSpan.FromSeconds(packet.FrameCount / (double)packet.SampleRate);
            while (pending.Count > MaximumPending)
            {
                pending.Dequeue();
                pendingStart += TimeSpan.FromSeconds(1.0 / SampleRate);
            }
        }
    }

    private int ChooseChannel(AudioPacket packet)
    {
        var samples = packet.Samples;
        int frames = packet.FrameCount, channels = packet.Channels, loudest = 0;
        double loudestRms = -1, selectedRms = 0;
        for (int c = 0; c < channels; c++)
        {
            double energy = 0;
            for (int frame = 0; frame < frames; frame++)
            {
                double value = samples[frame * channels + c];
                energy += value * value;
            }
            double rms = Math.Sqrt(energy / frames);
            if (c == channel) selectedRms = rms;
            if (rms > loudestRms) { loudestRms = rms; loudest = c; }
        }
        if (channel >= 0 && channel < channels && (selectedRms >= SilentRms || loudestRms < SilentRms)) return channel;
        return loudestRms >= SilentRms ? loudest : Math.Clamp(currentChannel, 0, channels - 1);
    }

    /// <summary>Linear interpolation to 16 kHz, carrying the phase and last sample across packets.</summary>
    private void Resample(ReadOnlySpan<double> samples, int channels, int selected, int frames)
    {
        double step = sourceRate / (double)SampleRate;
        double position = lastSample is null ? 0 : phase;
        while (position < frames - 1)
        {
            int index = (int)Math.Floor(position);
            double fraction = position - index;
            double a = index < 0 ? lastSample!.Value : samples[index * channels + selected];
            double b = samples[(index + 1) * channels + selected];
            pending.Enqueue((short)Math.Clamp(Math.Round((a + (b - a) * fraction) * 32767), short.MinValue, short.MaxValue));
            position += step;
        }
        phase = position - frames;
        lastSample = samples[(frames - 1) * channels + selected];
    }

    public ValueTask DisposeAsync()
    {
        if (disposed) return ValueTask.CompletedTask;
        disposed = true;
        closed.Cancel();
        return ValueTask.CompletedTask;
    }
}

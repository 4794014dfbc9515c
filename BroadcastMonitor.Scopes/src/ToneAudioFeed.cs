/*
 * Tracks one tone generator pane's running or stopped status together with a generation counter,
 * and forwards published samples as audio packets to at most one attached channel writer. Begin,
 * Stop and Close change the status; each real change bumps the generation and raises Changed, so
 * samples tagged with an older generation are discarded by Publish and Accepts. The state and
 * listener fields are accessed through Volatile and Interlocked.
 */
using System.Threading.Channels;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal sealed class ToneAudioFeed
{
    private State state = new(0, new VideoInputStatus(
        VideoInputState.Stopped, "Press Play in Tone Generator."));
    private ChannelWriter<Delivery>? listener;

    internal VideoInputStatus Status =>
        Volatile.Read(ref state).Status;

    internal event Action<VideoInputStatus>? Changed;

    internal long Begin() =>
        SetStatus(VideoInputState.Running, "Generated audio");

    internal void Stop() =>
        SetStatus(VideoInputState.Stopped, "Press Play in Tone Generator.");

    internal void Close() =>
        SetStatus(VideoInputState.Stopped, "Tone Generator was closed.");

    private long SetStatus(VideoInputState kind, string message)
    {
        var previous = Volatile.Read(ref state);
        // Repeating the current state returns the current generation with no event and keeps the
        // old message, so Close after Stop still reports the Stop message.
        if (previous.Status.State == kind)
            return previous.Generation;
        var next = new State(previous.Generation + 1,
            new VideoInputStatus(kind, message));
        Volatile.Write(ref state, next);
        Changed?.Invoke(next.Status);
        return next.Generation;
    }

    internal void Attach(ChannelWriter<Delivery> writer) =>
        Volatile.Write(ref listener, writer);

    /// <summary>
    /// Clears the listener only if it is still this writer, so a later Attach is not undone.
    /// </summary>
    internal void Detach(ChannelWriter<Delivery> writer) =>
        Interlocked.CompareExchange(ref listener, null, writer);

    internal bool Accepts(long generation) =>
        Volatile.Read(ref state).Generation == generation;

    internal void Publish(long generation, ReadOnlySpan<float> samples)
    {
        var target = Volatile.Read(ref listener);
        if (target is null || !Accepts(generation))
            return;
        while (!samples.IsEmpty)
        {
            // Chunks hold at most 96,000 floats, one second of stereo at 48 kHz; 200,000 samples
            // become 96,000, 96,000 and 8,000.
            var count = Math.Min(samples.Length, 48_000 * 2);
            // The span cannot be kept, so each chunk is copied into a fresh array handed to the
            // packet.
            var owned = new double[count];
            for (var index = 0; index < count; index++)
                owned[index] = samples[index];
            target.TryWrite(new Delivery(generation,
                AudioPacket.FromOwnedSamples(
                    owned, channels: 2, sampleRate: 48_000)));
            samples = samples[count..];
        }
    }

    internal readonly record struct Delivery(long Generation, AudioPacket Packet);
    private sealed record State(long Generation, VideoInputStatus Status);
}

/*
 * Caches one peak, sample-peak, clip and invalid measurement per audio packet, but only while at
 * least one subscriber holds a subscription. Each entry remembers the packet that preceded it, and
 * TryGet accepts it only when the caller passes that same previous instance and both packets hold
 * at least WarmupFrames frames. Entries are keyed weakly on the packet, so they go away together
 * with it.
 */
using System.Runtime.CompilerServices;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>Immutable whole-packet measurement owned by the immutable frame it describes.</summary>
internal sealed class AudioSignalMeasurement
{
    /// <summary>
    /// Weak so that a cached entry does not keep the preceding packet alive; once that packet is
    /// collected, Matches fails.
    /// </summary>
    private readonly WeakReference<AudioPacket> previous;
    internal readonly double[] Peaks;
    internal readonly double[] SamplePeaks;
    internal readonly bool[] Clipped;
    internal readonly bool[] Invalid;

    public AudioSignalMeasurement(AudioPacket previous, double[] peaks, double[] samplePeaks, bool[] clipped, bool[] invalid)
    {
        this.previous = new WeakReference<AudioPacket>(previous);
        // Copies are taken so that later writes to the caller's buffers cannot change a published
        // measurement.
        Peaks = (double[])peaks.Clone();
        SamplePeaks = (double[])samplePeaks.Clone();
        Clipped = (bool[])clipped.Clone();
        Invalid = (bool[])invalid.Clone();
    }

    internal bool Matches(AudioPacket packet) => previous.TryGetTarget(out AudioPacket? retained)
        && ReferenceEquals(retained, packet);
}

/// <summary>Whole-packet measurements shared while at least one subscriber requests them.</summary>
internal static class SharedAudioSignalMeasurements
{
    private static readonly ConditionalWeakTable<AudioPacket, AudioSignalMeasurement> Results = new();
    private static int subscribers;
    internal const int WarmupFrames = 64;

    internal static bool Requested => Volatile.Read(in subscribers) > 0;

    internal static IDisposable Subscribe()
    {
        Interlocked.Increment(ref subscribers);
        return new Subscription();
    }

    private sealed class Subscription : IDisposable
    {
        private int disposed;

        public void Dispose()
        {
            // Exchange makes Dispose idempotent: only the first call decrements, so disposing
            // twice cannot drive the count below the number of live subscriptions.
            if (Interlocked.Exchange(ref disposed, 1) == 0)
                Interlocked.Decrement(ref subscribers);
        }
    }

    internal static bool TryGet(AudioPacket packet, AudioPacket? previous, out AudioSignalMeasurement? measurement)
    {
        measurement = null;
        // Both packets must hold at least the warmup frame count, and the stored measurement must
        // have been taken after the same previous packet.
        return previous is not null && previous.FrameCount >= WarmupFrames
            && packet.FrameCount >= WarmupFrames
            && Results.TryGetValue(packet, out measurement) && measurement!.Matches(previous);
    }

    internal static void Publish(AudioPacket packet, AudioPacket? previous, double[] peaks,
        double[] samplePeaks, bool[] clipped, bool[] invalid)
    {
        // The first measurement stored for a packet wins; a later one is dropped even when its
        // previous packet differs.
        if ((!Requested) || previous is null || previous.FrameCount < WarmupFrames || packet.FrameCount < WarmupFrames
            || Results.TryGetValue(packet, out _))
            return;
        AudioSignalMeasurement measurement = new(previous, peaks, samplePeaks, clipped, invalid);
        // GetValue rather than Add, so if two threads publish for one packet at once, one value is
        // kept without throwing.
        Results.GetValue(packet, _ => measurement);
    }
}

/*
 * Routes timing samples for playback stages to at most one registered observer. Observe installs
 * it, Start stamps a stage's beginning, and Record sends the stage with its end time and thread
 * id, doing nothing while no observer is set.
 */
namespace BroadcastMonitor.Core;

using System.Threading;

internal readonly record struct PlaybackStageSample(string Stage, long Start, long End, long Sequence, long MediaTicks,
    long Value, long Auxiliary, long Thread, string? Details = null);

internal static class PlaybackDiagnostics
{
    private static Action<PlaybackStageSample>? observer;
    internal static bool Enabled => Volatile.Read(ref observer) is not null;
    /// <summary>
    /// Returns 0 when disabled, which Record treats as no sample to send.
    /// </summary>
    internal static long Start() => Enabled ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
    internal static IDisposable Observe(Action<PlaybackStageSample> receiver)
    {
        if (Interlocked.CompareExchange(ref observer, receiver, null) is not null)
            throw new InvalidOperationException("Playback profiling is already active.");
        return new Observation(receiver);
    }

    internal static void Record(string stage, long started, long sequence = 0, long mediaTicks = 0, long value = 0, long auxiliary = 0)
    {
        if (started == 0) return;
        Volatile.Read(ref observer)?.Invoke(new(stage, started, System.Diagnostics.Stopwatch.GetTimestamp(), sequence, mediaTicks, value, auxiliary, Environment.CurrentManagedThreadId));
    }

    private sealed class Observation(Action<PlaybackStageSample> receiver) : IDisposable
    {
        private Action<PlaybackStageSample>? owned = receiver;

        public void Dispose()
        {
            var current = Interlocked.Exchange(ref owned, null);
            // Disposing twice does nothing, and the observer is cleared only if it is still this
            // receiver.
            if (current is not null) Interlocked.CompareExchange(ref observer, null, current);
        }
    }
}

/*
 * Caches FFmpeg encoder and muxer discovery per executable, with separate video and audio entries
 * so that concurrent callers share one running task. An entry goes stale after five minutes, after
 * a failed run, or when abandoned. Each GetAsync removes executables whose two entries are both
 * stale. Callers are counted as waiters, and when the last one leaves before the run finishes, the
 * run is cancelled and marked abandoned so the next call starts over. Video runs are serialized by
 * a semaphore.
 */
using System.Diagnostics;

namespace BroadcastMonitor.Scopes;

internal sealed class RecorderCodecDiscovery
{
    internal static RecorderCodecDiscovery Shared { get; } = new(RecorderEncoding.DiscoverAsync);
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);
    private readonly Func<string, CancellationToken, bool, Task<(RecorderCodec[] Encoders, string[] Muxers)>> discover;
    private readonly Lock sync = new();
    private readonly SemaphoreSlim hardware = new(1);
    private readonly Dictionary<string, (Entry Video, Entry Audio)> inventories = new(StringComparer.OrdinalIgnoreCase);

    public RecorderCodecDiscovery(Func<string, CancellationToken, bool, Task<(RecorderCodec[] Encoders, string[] Muxers)>> discover) => this.discover = discover;

    internal Task<(RecorderCodec[] Encoders, string[] Muxers)> GetAsync(string executable, CancellationToken token,
        bool includeVideo, bool refresh)
    {
        token.ThrowIfCancellationRequested();
        Entry entry;
        Entry? newerAudio = null;
        lock (sync)
        {
            var now = Stopwatch.GetTimestamp();
            // An executable is removed only when both its video and audio entries are stale.
            foreach (var key in inventories.Where(pair => Stale(pair.Value.Video, now) && Stale(pair.Value.Audio, now))
                .Select(pair => pair.Key).ToArray()) inventories.Remove(key);
            var (video, audio) = inventories.GetValueOrDefault(executable);
            // The entry can be null here; Stale treats null as stale, so a new run replaces it.
            entry = includeVideo ? video! : audio!;
            // Refresh replaces only a finished run, so a refresh during a pending run joins that
            // run.
            if (Stale(entry, now) || (refresh && entry.Result.IsCompleted))
            {
                var cancellation = new CancellationTokenSource();
                entry = new Entry(cancellation, RunAsync(executable, includeVideo, cancellation), now);
                inventories[executable] = includeVideo ? (entry, audio!) : (video!, entry);
            }

            // The count is raised under the same lock that picked the entry, so a leaving waiter
            // cannot mark it abandoned in between.
            entry.Waiters++;
            // A video result takes its muxers from an audio entry that succeeded later and is
            // still fresh.
            if (includeVideo && audio is { Result: { IsCompletedSuccessfully: true } } && audio.Created > entry.Created && !Stale(audio, now))
                newerAudio = audio;
        }

        return WaitAsync(entry, newerAudio, token);
    }

    private async Task<(RecorderCodec[] Encoders, string[] Muxers)> WaitAsync(Entry entry,
        Entry? newerAudio, CancellationToken token)
    {
        try
        {
            var result = await entry.Result.WaitAsync(token).ConfigureAwait(false);
            if (newerAudio is not null)
                result = (result.Encoders, (await newerAudio.Result.ConfigureAwait(false)).Muxers);
            return result;
        }
        finally
        {
            var abandon = false;
            // With two waiters that both cancel, the first leaves one waiter, and the second
            // brings the count to zero while the run is unfinished, so the run is cancelled.
            lock (sync) abandon = entry.Abandoned = --entry.Waiters == 0 && !entry.Result.IsCompleted;
            // RunAsync disposes the source once it ends, so cancelling can meet a disposed source.
            if (abandon) try { await entry.Cancellation.CancelAsync().ConfigureAwait(false); } catch (ObjectDisposedException) { }
        }
    }

    private static bool Stale(Entry? entry, long now) =>
        entry is null || entry.Abandoned ||
        (entry.Result.IsCompleted && (!entry.Result.IsCompletedSuccessfully ||
                                     Stopwatch.GetElapsedTime(entry.Created, now) >= Lifetime));

    private async Task<(RecorderCodec[] Encoders, string[] Muxers)> RunAsync(string executable,
        bool includeVideo, CancellationTokenSource cancellation)
    {
        using (cancellation)
        {
            // Only one video discovery runs at a time across all executables.
            if (includeVideo) await hardware.WaitAsync(cancellation.Token).ConfigureAwait(false);
            try { return await discover(executable, cancellation.Token, includeVideo).ConfigureAwait(false); }
            finally { if (includeVideo) hardware.Release(); }
        }
    }

    private sealed class Entry(CancellationTokenSource cancellation, Task<(RecorderCodec[] Encoders, string[] Muxers)> result, long created)
    {
        internal CancellationTokenSource Cancellation { get; } = cancellation;
        internal Task<(RecorderCodec[] Encoders, string[] Muxers)> Result { get; } = result;
        /// <summary>
        /// Waiters and Abandoned are read and written only under the sync lock.
        /// </summary>
        internal int Waiters;
        internal bool Abandoned;
        internal long Created { get; } = created;
    }
}

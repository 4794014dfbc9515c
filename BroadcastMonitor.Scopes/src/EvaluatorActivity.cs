/*
 * Counts evaluator events and face-image cache activity for one activity window at a time, held in
 * a static slot. Begin installs a new instance as Current atomically and throws if one is already
 * installed; Dispose clears Current only while it still points to that instance. Record, Built and
 * Acquired increment flat counter arrays under one lock. Snapshot takes the same lock, so it
 * copies a consistent set of counters into per-consumer and per-resource records.
 */
using System.Linq;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal sealed class EvaluatorActivity : IDisposable
{
    private static EvaluatorActivity? current;
    /// <summary>
    /// Eight event counters per consumer, indexed (int)consumer * 8 + (int)kind, so kind values
    /// must stay below 8 and consumer values below 3 to fit the 24 slots.
    /// </summary>
    private readonly long[] events = new long[24];
    // Detection and enriched image resources, six counters each.
    private readonly long[] cache = new long[12];
    private readonly Lock sync = new();

    internal static EvaluatorActivity? Current =>
        Volatile.Read(ref current);

    internal static EvaluatorActivity Begin()
    {
        var activity = new EvaluatorActivity();
        if (Interlocked.CompareExchange(ref current, activity, null) is not null)
            throw new InvalidOperationException("An evaluator activity window is already active.");
        return activity;
    }

    internal void Record(EvaluatorConsumer consumer, EvaluatorEvent kind)
    {
        using var _ = sync.EnterScope();
        // Example: a consumer with value 1 and a kind with value 3 increment slot 1 * 8 + 3 = 11.
        events[(int)consumer * 8 + (int)kind]++;
    }

    internal void Built(bool enriched)
    {
        using var _ = sync.EnterScope();
        // Slot 1 of a six-counter block is the build count: slot 1 for detection, slot 7 for
        // enriched.
        cache[(enriched ? 6 : 0) + 1]++;
    }

    internal void Acquired(
        bool enriched,
        FrameResourceCacheAccess access,
        bool crossConsumer)
    {
        using var _ = sync.EnterScope();
        int i = enriched ? 6 : 0;
        // Slot 0 counts every acquisition; slots 2, 3 and 4 split it by access kind, matching the
        // FaceCacheCounts order (ReadyReuses, PendingReuses, Uncached).
        cache[i]++;
        if (access == FrameResourceCacheAccess.ExistingReady)
            cache[i + 2]++;
        if (access == FrameResourceCacheAccess.ExistingPending)
            cache[i + 3]++;
        if (access == FrameResourceCacheAccess.Uncached)
            cache[i + 4]++;
        // Cross-consumer reuse (slot 5) is counted only when an existing entry, ready or pending,
        // was reused; an uncached access never counts as a reuse.
        if (crossConsumer
            && (access == FrameResourceCacheAccess.ExistingReady
                || access == FrameResourceCacheAccess.ExistingPending))
            cache[i + 5]++;
    }

    internal EvaluatorActivitySnapshot Snapshot()
    {
        using var _ = sync.EnterScope();
        EvaluatorCounts[] evaluators =
            new[] { EvaluatorConsumer.Faces, EvaluatorConsumer.Shot }
                .Select(consumer =>
                {
                    // Offsets 0 to 7 within the consumer's block are passed positionally, so the
                    // EvaluatorCounts parameter order must match the EvaluatorEvent values.
                    int i = (int)consumer * 8;
                    return new EvaluatorCounts(consumer.ToString(),
                        events[i], events[i + 1], events[i + 2], events[i + 3],
                        events[i + 4], events[i + 5], events[i + 6], events[i + 7]);
                })
                .ToArray();
        FaceCacheCounts[] faceCache =
            Enumerable.Range(0, 2).Select(index =>
            {
                // Index 0 reads slots 0 to 5 as "Detection" and index 1 reads slots 6 to 11 as
                // "Enriched", the same blocks that Built and Acquired select with their enriched
                // flag.
                int i = index * 6;
                return new FaceCacheCounts(
                    index == 0 ? "Detection" : "Enriched",
                    cache[i], cache[i + 1], cache[i + 2], cache[i + 3], cache[i + 4],
                    cache[i + 5]);
            }).ToArray();
        return new EvaluatorActivitySnapshot(evaluators, faceCache);
    }

    /// <summary>
    /// The compare-and-swap lets a stale activity be disposed without clearing a newer activity
    /// that Begin has installed since.
    /// </summary>
    public void Dispose() =>
        Interlocked.CompareExchange(ref current, null, this);
}

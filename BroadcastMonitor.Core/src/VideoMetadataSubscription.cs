/*
 * Queues metadata samples for one consumer and can merge in a second native subscription's
 * samples, ordered by a process-wide delivery counter. An optional enrich function rewrites each
 * sample before it is queued. A transcription request object is created on demand through a
 * factory, held while enabled, and disposed when it is turned off or the subscription is disposed.
 * Overflowing the 256-sample queue discards the whole backlog and flags the next Drain as
 * interrupted.
 */
namespace BroadcastMonitor.Core;

public sealed record VideoMetadataSample(long Sequence, TimeSpan Timestamp, bool HasSignal,
    VideoAncillaryData AncillaryData)
{
    private static long nextOrder;

    /// <summary>
    /// Each construction takes the next value of a shared counter, which gives samples from
    /// different subscriptions one common order for Drain to merge by.
    /// </summary>
    internal long DeliveryOrder { get; init; } = Interlocked.Increment(ref nextOrder);

    public bool IsDerived { get; init; }

    public DateTimeOffset ReceivedAt { get; init; } = DateTimeOffset.UtcNow;
}

public sealed class VideoMetadataSubscription : IDisposable
{
    private readonly Lock sync = new();
    private readonly Queue<VideoMetadataSample> samples = [];
    private readonly Lock requestSync = new();
    private readonly Action removed;
    private readonly VideoMetadataSubscription? native;
    private readonly Func<VideoMetadataSample, VideoMetadataSample>? enrich;
    private IDisposable? request;
    private readonly Func<IDisposable?>? requestFactory;
    private bool transcriptionRequested;
    private bool discontinuity;

    internal bool IsDisposed { get; private set; }

    internal VideoMetadataSubscription(Action removed, VideoMetadataSubscription? native = null,
        Func<VideoMetadataSample, VideoMetadataSample>? enrich = null,
        Func<IDisposable?>? requestFactory = null)
    {
        this.removed = removed;
        this.native = native;
        this.enrich = enrich;
        this.requestFactory = requestFactory;
    }

    public void SetTranscriptionRequested(bool enabled)
    {
        // requestSync serialises toggles so that two callers cannot both create or both release a
        // request. sync is held only briefly, so the factory runs without it.
        using var _ = requestSync.EnterScope();
        lock (sync)
            ObjectDisposedException.ThrowIf(IsDisposed, this);
        if (transcriptionRequested == enabled)
            return;
        if (enabled)
        {
            // If Dispose has already run, AttachRequest disposes the newly created request
            // straight away.
            AttachRequest(requestFactory?.Invoke());
            transcriptionRequested = true;
        }
        else
        {
            transcriptionRequested = false;
            IDisposable? current;
            lock (sync)
            {
                current = request;
                request = null;
            }
            current?.Dispose();
        }
    }

    internal void AttachRequest(IDisposable? value)
    {
        bool disposedBeforeAttach;
        lock (sync)
        {
            disposedBeforeAttach = IsDisposed;
            if (!disposedBeforeAttach)
                request = value;
        }
        if (disposedBeforeAttach)
            value?.Dispose();
    }

    internal void Enqueue(VideoMetadataSample sample)
    {
        // Enrichment runs before the lock, so it runs even for a sample that a disposed
        // subscription then drops.
        if (enrich is not null)
            sample = enrich(sample);
        lock (sync)
        {
            if (IsDisposed)
                return;
            // At 256 queued samples the whole backlog is cleared, not only the oldest sample.
            if (samples.Count == 256)
            {
                samples.Clear();
                discontinuity = true;
            }
            samples.Enqueue(sample);
        }
    }

    public VideoMetadataSample[] Drain(out bool interrupted)
    {
        lock (sync)
        {
            interrupted = discontinuity;
            discontinuity = false;
            var pending = samples.ToArray();
            samples.Clear();
            if (native is null)
                return pending;

            // The native subscription is drained under this lock, and its interruption flag is
            // ORed in.
            var captured = native.Drain(out var nativeInterrupted);
            interrupted |= nativeInterrupted;
            if (pending.Length == 0)
                return captured;
            if (captured.Length == 0)
                return pending;
            // When both sides have samples they are sorted by DeliveryOrder: captured 5 and 7 with
            // pending 6 return 5, 6, 7.
            return [.. captured.Concat(pending).OrderBy(sample => sample.DeliveryOrder)];
        }
    }

    public void Dispose()
    {
        IDisposable? current;
        lock (sync)
        {
            if (IsDisposed)
                return;
            IsDisposed = true;
            samples.Clear();
            current = request;
            request = null;
        }
        // These disposals and the callback run outside the lock, and only on the first Dispose.
        native?.Dispose();
        current?.Dispose();
        removed();
    }
}

using System.Diagnostics;

namespace BroadcastMonitor.Core;

/// <summary>
/// Keeps the latest private frame and shares that frame reference-counted
/// without copying it for every reader.
/// </summary>
public sealed class VideoFrameHub : IDisposable
{
    private readonly Lock sync = new();
    private readonly List<VideoFrameSubscription> frameSubscriptions = new(); private readonly List<VideoMetadataSubscription> metadataSubscriptions = [];
    private VideoFrame? latest; private DateTimeOffset latestReceivedAt; private bool disposed;

    /// <summary>
    /// Creates a subscription that receives each newly published frame.
    /// </summary>
    public VideoFrameSubscription SubscribeFrames()
    {
        // Disposing a subscription calls back into this hub and removes every disposed entry under
        // the same lock, so the lists never keep closed subscribers.
        using var _ = sync.EnterScope(); ObjectDisposedException.ThrowIf(disposed, this);
        var result = new VideoFrameSubscription(() => { lock(sync) frameSubscriptions.RemoveAll(item => item.IsDisposed); });
        frameSubscriptions.Add(result); return result;
    }

    /// <summary>
    /// Creates a lightweight no-pixel metadata subscription whose first sample is immediately available when a frame is published.
    /// </summary>
    public VideoMetadataSubscription SubscribeMetadata(Func<VideoMetadataSample, VideoMetadataSample>? enrich = null)
    {
        using var _ = sync.EnterScope(); ObjectDisposedException.ThrowIf(disposed, this);
        var result = new VideoMetadataSubscription(() => { lock(sync) metadataSubscriptions.RemoveAll(item => item.IsDisposed); }, enrich: enrich);
        // A new metadata subscriber gets the current frame's sample before it is added, so it can
        // read a sample without waiting for the next publish.
        if(latest is not null) result.Enqueue(new VideoMetadataSample(latest.Sequence, latest.Timestamp, latest.HasSignal, latest.AncillaryData) { ReceivedAt = latestReceivedAt });
        metadataSubscriptions.Add(result); return result;
    }

    /// <summary>
    /// Keeps one new reference to the frame and releases the previous one.
    /// </summary>
    public void Publish(VideoFrame frame)
    {
        // The previous frame is disposed in the finally block after the lock is left, so releasing
        // its pixels never runs while other threads wait on the lock.
        VideoFrame? previous = null;
        try
        {
            using var _ = sync.EnterScope();
            // After disposal the hub still takes ownership of the frame and releases it at once,
            // so callers never dispose a published frame themselves.
            if(disposed) { frame.Dispose(); return; }
            previous = latest; latest = frame; latestReceivedAt = DateTimeOffset.UtcNow;
            var receivedAt = Stopwatch.GetTimestamp();
            // Every subscriber gets the same frame instance; no pixels are copied.
            foreach(var subscription in frameSubscriptions) subscription.Enqueue(frame, receivedAt);
            if(metadataSubscriptions.Count > 0)
            {
                var analysis = new VideoMetadataSample(frame.Sequence, frame.Timestamp, frame.HasSignal, frame.AncillaryData) { ReceivedAt = latestReceivedAt };
                foreach(var subscription in metadataSubscriptions) subscription.Enqueue(analysis);
            }
        }
        finally { previous?.Dispose(); }
    }

    /// <summary>
    /// Returns a caller-owned reference to the latest frame, or null when
    /// there is none.
    /// </summary>
    public VideoFrame? AcquireLatest() { using var _ = sync.EnterScope(); return disposed ? null : latest?.Acquire(); }

    /// <summary>
    /// Closes all subscriptions and the latest frame. Frame disposal continues
    /// even when disposing a subscriber fails.
    /// </summary>
    public void Dispose()
    {
        VideoFrame? current;
        VideoFrameSubscription[] frameItems; VideoMetadataSubscription[] metadataItems;
        // Lists are copied and cleared under the lock, then disposed outside it, so a
        // subscription's removal callback cannot re-enter a held lock.
        using(var _ = sync.EnterScope()) { disposed = true; current = latest; latest = null; frameItems = frameSubscriptions.ToArray(); metadataItems = metadataSubscriptions.ToArray(); frameSubscriptions.Clear(); metadataSubscriptions.Clear(); }
        List<Exception>? failures = null;
        foreach(var subscription in frameItems) try { subscription.Dispose(); } catch(Exception error) { (failures ??= []).Add(error); }
        foreach(var subscription in metadataItems) try { subscription.Dispose(); } catch(Exception error) { (failures ??= []).Add(error); }
        // The latest frame is still disposed when a subscriber throws; all failures are reported
        // together.
        try { current?.Dispose(); } catch(Exception error) { (failures ??= []).Add(error); }
        if(failures is not null) throw new AggregateException("Frame hub cleanup failed.", failures);
    }
}

/*
 * Buffers frames for one consumer in a queue of at most four entries, each holding its own
 * acquired frame reference and receive time. When the queue overflows, the oldest frame is dropped
 * and the next Drain reports a discontinuity. Drain hands over ownership of the returned frames.
 * Dispose releases anything still queued and runs the removal callback once.
 */
namespace BroadcastMonitor.Core;

public sealed class TimedVideoFrame : IDisposable
{
    private VideoFrame? owned;
    public TimedVideoFrame(VideoFrame frame, long receivedAt) { owned = frame; ReceivedAt = receivedAt; }
    public VideoFrame Frame => Volatile.Read(ref owned) ?? throw new ObjectDisposedException(nameof(TimedVideoFrame));
    public long ReceivedAt { get; }
    /// <summary>
    /// Swapping in null releases the frame at most once, even when Dispose is called repeatedly or
    /// concurrently.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref owned, null)?.Dispose();
}

public sealed class VideoFrameSubscription : IDisposable
{
    private readonly Lock sync = new();
    private readonly Queue<TimedVideoFrame> frames = [];
    private readonly Action removed;
    private bool interrupted;
    private bool disposed;

    internal bool IsDisposed => Volatile.Read(ref disposed);

    internal VideoFrameSubscription(Action removed) => this.removed = removed;

    internal void Enqueue(VideoFrame frame, long receivedAt)
    {
        lock (sync)
        {
            if (disposed)
                return;
            if (frames.Count == 4)
            {
                frames.Dequeue().Dispose();
                interrupted = true;
            }
            // The queue takes its own reference, so the caller still owns and must release the
            // frame it passed in.
            frames.Enqueue(new TimedVideoFrame(frame.Acquire(), receivedAt));
        }
    }

    public TimedVideoFrame[] Drain(out bool discontinuity)
    {
        lock (sync)
        {
            discontinuity = interrupted;
            interrupted = false;
            var result = frames.ToArray();
            frames.Clear();
            return result;
        }
    }

    public void Dispose()
    {
        lock (sync)
        {
            if (disposed)
                return;
            Volatile.Write(ref disposed, true);
            while (frames.TryDequeue(out var frame))
                frame.Dispose();
        }
        // This runs outside the lock, and only on the first Dispose.
        removed();
    }
}

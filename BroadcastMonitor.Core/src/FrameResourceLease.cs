namespace BroadcastMonitor.Core;

/// <summary>
/// Owns a frame together with a resource that depends on it, optionally
/// owning that resource too. The frame is disposed last.
/// </summary>
public sealed class FrameResourceLease<T> : IDisposable where T : class, IDisposable
{
    private VideoFrame? owner;
    private readonly bool ownsValue;
    private readonly T value;

    internal FrameResourceLease(VideoFrame owner, T value, bool ownsValue)
    {
        this.owner = owner;
        this.value = value;
        this.ownsValue = ownsValue;
    }

    public T Value
    {
        get {
            // Once disposed, Value throws even though the resource object is still referenced.
            if (Volatile.Read(ref owner) is null)
                throw new ObjectDisposedException(nameof(FrameResourceLease<T>));
            return value;
        }
    }

    public void Dispose()
    {
        // Exchange makes Dispose run its body once even with concurrent or repeated calls.
        var frame = Interlocked.Exchange(ref owner, null);
        if (frame is null) return;
        try {
            // The resource is disposed before the frame it depends on; the finally still releases
            // the frame if that throws.
            if (ownsValue) value.Dispose();
        } finally {
            frame.Dispose();
        }
    }
}

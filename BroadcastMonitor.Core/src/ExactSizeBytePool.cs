/*
 * Hands out byte arrays of one fixed length. Returned arrays are kept on a lock-guarded stack and
 * reused, and fresh uninitialized arrays are allocated when the stack is empty. The number of
 * arrays kept is fixed at construction from a byte budget. After Dispose, Rent throws and Return
 * drops the array, leaving it to the garbage collector.
 */
using System.Buffers;

namespace BroadcastMonitor.Core;

/// <summary>
/// Exact-size pool whose disposal releases rather than retains buffers.
/// </summary>
internal sealed class ExactSizeBytePool : ArrayPool<byte>, IDisposable
{
    private readonly Lock sync = new();
    private readonly Stack<byte[]> available = new();
    private readonly int length;
    private readonly int maximumRetained;
    private bool disposed;

    internal ExactSizeBytePool(int length, long maximumRetainedBytes)
    {
        if (length <= 0) throw new ArgumentOutOfRangeException(nameof(length));
        if (maximumRetainedBytes < 0L) throw new ArgumentOutOfRangeException(nameof(maximumRetainedBytes));
        this.length = length;
        // The budget divided by the buffer length gives the count of arrays kept. For example,
        // 10,000,000 bytes with 1,000,000-byte buffers keeps at most 10, and a budget below one
        // buffer keeps none.
        maximumRetained = (int)Math.Min(int.MaxValue, maximumRetainedBytes / length);
    }

    internal long RetainedBytes
    {
        get {
            lock (sync) return available.Count * (long)length;
        }
    }

    public override byte[] Rent(int minimumLength)
    {
        if (minimumLength < 0 || minimumLength > length)
            throw new ArgumentOutOfRangeException(nameof(minimumLength));
        lock (sync) {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (available.TryPop(out var array)) return array;
        }
        // Allocation happens outside the lock. Neither new nor reused arrays are zeroed unless
        // they were cleared on return.
        return GC.AllocateUninitializedArray<byte>(length);
    }

    public override void Return(byte[] array, bool clearArray = false)
    {
        ArgumentNullException.ThrowIfNull(array);
        if (array.Length != length)
            throw new ArgumentException("Unexpected pool buffer length.", nameof(array));
        if (clearArray) Array.Clear(array);
        lock (sync) {
            // Arrays beyond the cap, or returned after disposal, are simply not kept.
            if (!disposed && available.Count < maximumRetained) available.Push(array);
        }
    }

    public void Dispose()
    {
        lock (sync) {
            disposed = true;
            available.Clear();
        }
    }
}

/*
 * Counting gate that limits concurrent renders, with two FIFO queues in which high-priority
 * waiters are served first. A freed slot passes straight to the next waiter, so a newcomer cannot
 * overtake anyone queued, and each lease gives its slot back once when disposed.
 */
namespace BroadcastMonitor.Scopes;

internal sealed class FairRenderGate
{
    private readonly Lock sync = new();
    private readonly Queue<TaskCompletionSource<IDisposable>> waiters = new();
    private readonly Queue<TaskCompletionSource<IDisposable>> priorityWaiters = new();
    private int available;

    public FairRenderGate(int capacity)
    {
        if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
        available = capacity;
    }
    internal bool HasPriorityWaiters { get { using var scope = sync.EnterScope(); return priorityWaiters.Count != 0; } }
    internal IDisposable? TryEnter()
    {
        using var scope = sync.EnterScope();
        // Refuses while anyone is queued, even with a slot free, to keep FIFO order.
        if (available == 0 || waiters.Count != 0 || priorityWaiters.Count != 0) return null;
        available--; return new Lease(this);
    }
    public Task<IDisposable> EnterAsync(bool highPriority = false)
    {
        using var scope = sync.EnterScope();
        if (available > 0 && waiters.Count == 0 && priorityWaiters.Count == 0)
        { available--; return Task.FromResult<IDisposable>(new Lease(this)); }
        // Asynchronous continuations stop SetResult in Release from running the waiter's code on
        // the releasing thread.
        var waiter = new TaskCompletionSource<IDisposable>(TaskCreationOptions.RunContinuationsAsynchronously);
        (highPriority ? priorityWaiters : waiters).Enqueue(waiter); return waiter.Task;
    }
    private void Release()
    {
        TaskCompletionSource<IDisposable>? waiter = null;
        using (var scope = sync.EnterScope())
        {
            // The slot goes to a waiter without touching available, and available grows only when
            // nobody waits.
            if (priorityWaiters.Count > 0) waiter = priorityWaiters.Dequeue();
            else if (waiters.Count > 0) waiter = waiters.Dequeue();
            else available++;
        }
        // Completed outside the lock so that continuations never run while it is held.
        waiter?.SetResult(new Lease(this));
    }

    private sealed class Lease(FairRenderGate owner) : IDisposable
    {
        /// <summary>
        /// Exchange makes Dispose idempotent, because a second call sees null and releases nothing.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref owner, null!)?.Release();
    }
}

/*
 * Runs a dedicated background STA thread with a dispatcher loop at below-normal priority and
 * marshals work onto it. The constructor starts the thread, which publishes its dispatcher through
 * ready. RunAsync awaits that dispatcher, then queues one action at a time. Dispose asks the loop
 * to shut down once, and Completion settles when the loop exits or faults.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace BroadcastMonitor.Scopes;

internal sealed class AnalysisWorkerThread : IDisposable
{
    private readonly TaskCompletionSource<Dispatcher> ready =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource stopped =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// Runs one shot evaluation at a time and rejects reentrant requests.
    private int pending;
    private int disposed;

    internal Task Completion => stopped.Task;

    internal AnalysisWorkerThread()
    {
        var thread = new Thread(() =>
        {
            try
            {
                // The dispatcher is published before Run starts pumping, so work queued by early
                // callers runs as soon as the loop begins.
                ready.TrySetResult(Dispatcher.CurrentDispatcher);
                Dispatcher.Run();
                stopped.TrySetResult();
            }
            catch (Exception exn)
            {
                // Both tasks fault, so pending RunAsync and StopAsync awaits see the error; TrySet
                // ignores ready if it was already set.
                ready.TrySetException(exn);
                stopped.TrySetException(exn);
            }
        })
        {
            // A background thread will not keep the process alive if Dispose is never called.
            IsBackground = true,
            Priority = ThreadPriority.BelowNormal,
            Name = "Shot evaluator"
        };
        // Apartment state must be set before Start; it cannot be changed once the thread is
        // running.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    internal async Task RunAsync(Action work)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        // Atomically flips pending from 0 to 1, so a concurrent second call fails instead of
        // queueing.
        if (Interlocked.CompareExchange(ref pending, 1, 0) != 0)
        {
            throw new InvalidOperationException("Shot evaluation is already pending.");
        }
        try
        {
            var dispatcher = await ready.Task.ConfigureAwait(false);
            // This is checked again because Dispose may have run while the dispatcher was being
            // awaited.
            ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
            await dispatcher
                .InvokeAsync(work, DispatcherPriority.Background)
                .Task
                .ConfigureAwait(false);
        }
        finally
        {
            // The flag resets even when work throws or the disposal check fails.
            Volatile.Write(ref pending, 0);
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) == 0)
        {
            // Shutdown is not awaited here; its failures surface through Completion.
            _ = StopAsync();
        }
    }

    private async Task StopAsync()
    {
        try
        {
            var dispatcher = await ready.Task.ConfigureAwait(false);
            if (!dispatcher.HasShutdownStarted)
            {
                // ContextIdle ranks below Background, so already queued work drains before the
                // loop exits.
                dispatcher.BeginInvokeShutdown(DispatcherPriority.ContextIdle);
            }
        }
        catch (Exception exn)
        {
            stopped.TrySetException(exn);
        }
    }
}

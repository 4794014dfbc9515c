using System.Collections.Concurrent;

namespace BroadcastMonitor.App;

/// <summary>
/// One background STA thread that builds source thumbnails in turn, so decoding never competes
/// with the UI thread or floods the thread pool. Stop ends it at exit; later requests fail.
/// </summary>
internal static class ThumbnailWorker
{
    private static readonly BlockingCollection<Action> Queue = new();
    private static readonly Lazy<Thread> Worker = new(() =>
    {
        var thread = new Thread(() => { foreach (var work in Queue.GetConsumingEnumerable()) work(); })
        { IsBackground = true, Name = "Thumbnail worker" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return thread;
    });

    internal static Task<T> RunAsync<T>(Func<T> create)
    {
        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _ = Worker.Value;
        try
        {
            Queue.Add(() =>
            {
                try { result.SetResult(create()); }
                catch (Exception ex) { result.SetException(ex); }
            });
        }
        catch (InvalidOperationException) { result.SetException(new InvalidOperationException("Thumbnails are no longer prepared.")); }
        return result.Task;
    }

    internal static void Stop() => Queue.CompleteAdding();
}

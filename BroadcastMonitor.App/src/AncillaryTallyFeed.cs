/*
 * Runs a background loop that, while permitted and no switcher is connected, acquires an input
 * route for the tally service's ancillary source, subscribes to its frame metadata and passes
 * decoded embedded tally to the service. Every 500 ms the loop compares the desired source with
 * the active one, releasing and reacquiring when they differ. The service's Changed event cancels
 * an in-flight acquisition whose target no longer matches. Disposal unsubscribes, cancels the loop
 * and awaits it, so the route is released before it returns.
 */
using BroadcastMonitor.Core;
using BroadcastMonitor.Core.Switching;

namespace BroadcastMonitor.App;

internal sealed class AncillaryTallyFeed : IAsyncDisposable
{
    private readonly SourceTallyService service;
    private readonly Func<bool> allowed;
    private readonly Func<string, CancellationToken, Task<InputRoute>> acquire;
    private readonly TimeSpan freshness;
    private readonly CancellationTokenSource stopping = new();
    private readonly object acquisitionGate = new();
    private CancellationTokenSource? acquisition;
    private string? acquiringSource;
    private readonly Task worker;
    private int disposed;

    internal AncillaryTallyFeed(SourceTallyService service, Func<bool> allowed,
        Func<string, CancellationToken, Task<InputRoute>> acquire, TimeSpan? freshness = null)
    {
        this.service = service;
        this.allowed = allowed;
        this.acquire = acquire;
        this.freshness = freshness ?? TimeSpan.FromSeconds(2);
        service.Changed += Changed;
        worker = Task.Run(RunAsync);
    }

    private string? DesiredSource()
    {
        // Null means no feed is wanted: the feed is disposed, allowed() returned false, or a
        // switcher is connected.
        if (Volatile.Read(ref disposed) != 0 || !allowed() || service.HasConnectedSwitcher) return null;
        return service.AncillarySourceId;
    }

    private void Changed(object? sender, EventArgs e)
    {
        // The worker also sets and clears acquisition under this lock, so Cancel is never called
        // on a source the worker has already disposed.
        lock (acquisitionGate)
            if (acquisition != null && acquiringSource != DesiredSource()) acquisition.Cancel();
    }

    private async Task RunAsync()
    {
        string? active = null;
        InputRoute? route = null;
        VideoMetadataSubscription? metadata = null;
        DateTimeOffset lastPacket = DateTimeOffset.MinValue;

        async Task ReleaseAsync()
        {
            // State is reset before the route is awaited, so a failing dispose, which is only
            // logged, still leaves the loop ready to acquire again.
            metadata?.Dispose();
            metadata = null;
            if (active != null) service.UpdateAncillary(active, null);
            var removed = route;
            route = null;
            active = null;
            lastPacket = DateTimeOffset.MinValue;
            if (removed != null)
            {
                try { await removed.DisposeAsync().ConfigureAwait(false); }
                catch (Exception ex) { DiagnosticLog.Write("Tally", "Release ancillary tally feed", ex); }
            }
        }

        // Staleness is checked only on ticks, so with the 2 s default a tally is cleared between 2
        // and 2.5 s after the last sample.
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(500));
        try
        {
            while (await timer.WaitForNextTickAsync(stopping.Token).ConfigureAwait(false))
            {
                var desired = DesiredSource();
                if (desired == null) { await ReleaseAsync().ConfigureAwait(false); continue; }
                if (desired != active)
                {
                    await ReleaseAsync().ConfigureAwait(false);
                    CancellationTokenSource attempt;
                    // The linked source lets both disposal and a Changed event cancel this
                    // attempt.
                    lock (acquisitionGate) acquisition = attempt = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token);
                    try
                    {
                        acquiringSource = desired;
                        try { route = await acquire(desired, attempt.Token).ConfigureAwait(false); }
                        catch (OperationCanceledException) when (!stopping.IsCancellationRequested) { continue; }
                        catch (Exception ex)
                        {
                            DiagnosticLog.Write("Tally", $"Acquire ancillary tally feed {desired}", ex);
                            continue;
                        }
                        finally { lock (acquisitionGate) { if (ReferenceEquals(acquisition, attempt)) { acquisition = null; acquiringSource = null; } } attempt.Dispose(); }
                        // The source or permission may have changed while acquire was awaited; the
                        // route just obtained is then released and the next tick retries.
                        if (Volatile.Read(ref disposed) != 0 || DesiredSource() != desired) { await ReleaseAsync().ConfigureAwait(false); continue; }
                        active = desired;
                        metadata = route.Frames.SubscribeMetadata();
                    }
                    catch (Exception ex)
                    {
                        // active is already set here, so ReleaseAsync also clears the tally
                        // reported for it.
                        DiagnosticLog.Write("Tally", $"Subscribe ancillary tally metadata {desired}", ex);
                        await ReleaseAsync().ConfigureAwait(false);
                        continue;
                    }
                }
                // The newest metadata sample since the last tick carries the current tally; a frame
                // without a tally packet clears it.
                if (active != null && metadata?.Drain(out _) is [.., var video])
                {
                    // Any sample refreshes the timestamp, even one whose tally decode fails and
                    // clears the tally.
                    lastPacket = DateTimeOffset.UtcNow;
                    service.UpdateAncillary(active, BlackmagicEmbeddedTally.TryDecode(video.AncillaryData, out var tally) ? tally : null);
                }
                if (active != null && lastPacket != DateTimeOffset.MinValue && DateTimeOffset.UtcNow - lastPacket > freshness)
                {
                    service.UpdateAncillary(active, null);
                    // Resetting the timestamp makes the stale-clear happen once, not on every
                    // later tick.
                    lastPacket = DateTimeOffset.MinValue;
                }
            }
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested) { }
        finally { await ReleaseAsync().ConfigureAwait(false); }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call unsubscribes and cancels; later calls just await the worker.
        if (Interlocked.Exchange(ref disposed, 1) == 0)
        {
            service.Changed -= Changed;
            stopping.Cancel();
        }
        await worker.ConfigureAwait(false);
    }
}

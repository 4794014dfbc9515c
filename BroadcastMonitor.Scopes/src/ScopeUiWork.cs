/*
 * Times UI work and dispatcher delays and reports them to subscribers and diagnostics sinks.
 * ScopeUiWork.Start returns a timestamp only when some consumer is active, and End reports only
 * for a non-zero start, so callers bracket an operation with the two. ScopeDispatcherProbe hooks a
 * Dispatcher's operation events and times each operation twice. It measures from posting, or the
 * last priority change, to start, and from start to completion, and feeds both through End.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal static class ScopeUiWork
{
    /// <summary>Hook fired once per measured operation (same gate as the diagnostics log).</summary>
    internal static event Action<string, double>? Measured;

    /// <summary>
    /// Returning 0 when nothing would consume a measurement makes the matching End a no-op.
    /// </summary>
    internal static long Start() => Measured is null && !SignalPathTrace.Enabled && !PlaybackDiagnostics.Enabled
        ? 0 : Stopwatch.GetTimestamp();
    internal static void End(string operation, long started)
    {
        if (started == 0) return;
        double elapsedMs = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        Measured?.Invoke(operation, elapsedMs);
        // The three sinks have rising thresholds. A 3 ms operation reaches Measured and Record but
        // not Write, a 6 ms one reaches all three, and Measured fires for every duration.
        if (elapsedMs >= 2.0) PlaybackDiagnostics.Record(operation, started, 0, 0, 0, 0);
        if (elapsedMs >= 5.0)
            SignalPathTrace.Write("ui-work", $"thread={Environment.CurrentManagedThreadId} operation={operation} durationMs={elapsedMs:F2}");
    }
}

internal sealed class ScopeDispatcherProbe : IDisposable
{
    /// <summary>
    /// Kept so Dispose unsubscribes from the same hooks object.
    /// </summary>
    private readonly DispatcherHooks hooks;
    /// <summary>
    /// One dictionary maps running operations to their start times and the other maps queued
    /// operations to their post times. Both are guarded by sync because hook events can be raised
    /// on different threads.
    /// </summary>
    private readonly Dictionary<DispatcherOperation, long> starts = [];
    private readonly Lock sync = new();
    private readonly Dictionary<DispatcherOperation, long> posted = [];

    internal ScopeDispatcherProbe(Dispatcher dispatcher)
    {
        hooks = dispatcher.Hooks;
        hooks.OperationPosted += Posted;
        hooks.OperationPriorityChanged += PriorityChanged;
        hooks.OperationStarted += Started;
        hooks.OperationCompleted += Completed;
        hooks.OperationAborted += Aborted;
    }

    private void Posted(object? sender, DispatcherHookEventArgs args)
    {
        lock (sync)
        {
            // Inactive or no-longer-pending operations are not timed, and any stale entry for them
            // is dropped.
            if (args.Operation.Status == DispatcherOperationStatus.Pending && args.Operation.Priority != DispatcherPriority.Inactive)
                posted[args.Operation] = Stopwatch.GetTimestamp();
            else
            {
                posted.Remove(args.Operation);
            }
        }
    }

    private void PriorityChanged(object? sender, DispatcherHookEventArgs args)
    {
        lock (sync)
        {
            // Restarts the wait clock, so for an operation moved from Inactive the wait is
            // measured from its promotion.
            if (args.Operation.Status == DispatcherOperationStatus.Pending)
                posted[args.Operation] = Stopwatch.GetTimestamp();
        }
    }

    private void Started(object? sender, DispatcherHookEventArgs args)
    {
        long postedAt;
        lock (sync)
        {
            // The start time is recorded even when the posting was never seen.
            starts[args.Operation] = Stopwatch.GetTimestamp();
            posted.Remove(args.Operation, out postedAt);
        }
        // An operation that was never tracked leaves postedAt at 0 and is skipped. Labels carry
        // the priority, e.g. dispatcher-wait-Background.
        if (postedAt != 0) ScopeUiWork.End($"dispatcher-wait-{args.Operation.Priority}", postedAt);
    }

    private void Completed(object? sender, DispatcherHookEventArgs args)
    {
        long started;
        lock (sync)
        {
            // Operations that started before the probe subscribed are ignored.
            if (!starts.Remove(args.Operation, out started)) return;
        }
        ScopeUiWork.End($"dispatcher-{args.Operation.Priority}", started);
    }

    private void Aborted(object? sender, DispatcherHookEventArgs args)
    {
        lock (sync)
        {
            // Aborted operations never complete, so both entries are dropped here to keep the
            // dictionaries from growing.
            starts.Remove(args.Operation);
            posted.Remove(args.Operation);
        }
    }

    public void Dispose()
    {
        hooks.OperationPosted -= Posted;
        hooks.OperationPriorityChanged -= PriorityChanged;
        hooks.OperationStarted -= Started;
        hooks.OperationCompleted -= Completed;
        hooks.OperationAborted -= Aborted;
        lock (sync)
        {
            starts.Clear();
            posted.Clear();
        }
    }
}

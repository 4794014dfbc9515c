/*
 * Runs one process-wide rolling diagnostic log. Start creates it once, Write forwards events while
 * it is running, WriteThrottled limits repeats per category, and StopAsync detaches and disposes
 * it. The current log is published under the lock and read with Volatile, so writers see either
 * the live log or null.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace BroadcastMonitor.Core;

/// <summary>Process-wide structured diagnostics. Disabled instances allocate no payload objects.</summary>
public static class DiagnosticLog
{
    private static readonly Lock sync = new();
    /// <summary>
    /// Per category: when the current 30-second window began and how many events it dropped.
    /// </summary>
    private static readonly Dictionary<string, (long FirstTicks, long Suppressed)> repeated = [];
    private static RollingDiagnosticLog? current;
    public static bool Enabled => Volatile.Read(ref current) is not null;

    public static void Start(string directory)
    {
        lock (sync)
        {
            // A second Start while running is ignored, including its directory.
            if (current is not null) return;
            repeated.Clear();
            current = new(directory);
        }
    }

    /// <summary>
    /// Does nothing after StopAsync; the level defaults to Error when an exception is given,
    /// otherwise Info.
    /// </summary>
    public static void Write(string category, string message, Exception? error = null,
        string? level = null)
        => Volatile.Read(ref current)?.Write(
            level ?? (error is null ? "Info" : "Error"),
            category, message, error);

    /// <summary>At most one event per category per 30 seconds, carrying the suppressed count when it resumes.</summary>
    public static void WriteThrottled(string category, string message, Exception? error = null)
    {
        if (!Enabled) return;
        lock (sync)
        {
            var now = Stopwatch.GetTimestamp();
            // Example: events at 0 s, 10 s, 20 s and 31 s. The first is written and the next two
            // are counted. The one at 31 s is written with "; 2 repeated events suppressed" and
            // opens a new window.
            if (repeated.TryGetValue(category, out var window) &&
                Stopwatch.GetElapsedTime(window.FirstTicks, now).TotalSeconds < 30)
            {
                repeated[category] = (window.FirstTicks, window.Suppressed + 1);
                return;
            }
            // Bounds the dictionary at 128 categories; clearing discards any pending suppressed
            // counts.
            if (repeated.Count >= 128) repeated.Clear();
            repeated[category] = (now, 0);
            // When the category was absent, window is default with a count of zero, so no suffix
            // is added.
            Write(category, message + (window.Suppressed == 0
                ? "" : $"; {window.Suppressed} repeated events suppressed"), error);
        }
    }

    public static async Task StopAsync()
    {
        RollingDiagnosticLog? log;
        lock (sync)
        {
            // Detaches the log under the lock so later writes become no-ops, then reports each
            // category's unreported suppressed count as a warning before disposal.
            log = Interlocked.Exchange(ref current, null);
            if (log is not null)
                foreach (var window in repeated)
                    if (window.Value.Suppressed > 0)
                        log.Write("Warning", window.Key,
                            $"{window.Value.Suppressed} repeated events suppressed before shutdown.");
            repeated.Clear();
        }
        // Disposal is awaited after leaving the lock, because await is not allowed inside a lock
        // block.
        if (log is not null) await log.DisposeAsync().ConfigureAwait(false);
    }
}

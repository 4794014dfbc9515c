using System.Diagnostics;

namespace BroadcastMonitor.Scopes;

/// <summary>One observed second of shared-image publication on a drawing surface.</summary>
internal readonly record struct ScopePublicationWindow(
    double Seconds,
    long Drawn,
    long Published,
    long LockMisses,
    long ContendedFrames,
    double MaximumLatencyMilliseconds);

/// <summary>
/// Watches shared-image publication in one-second windows and tells the surface when it cannot
/// keep up: three windows in a row in which fewer than half of at least ten drawn frames reached
/// the compositor.
/// </summary>
internal sealed class ScopePublicationPolicy
{
    private const double WindowSeconds = 1;
    private const int MinimumDrawn = 10;
    private const int FailingWindowLimit = 3;
    private long windowStart, revisionStart, publishedStart, missesStart;
    private long oldestUnpublished, maximumLatency, contendedRevision = -1, contendedFrames;
    private int failingWindows;

    internal event Action<ScopePublicationWindow>? Observed;

    internal void Reset(long timestamp, long outputRevision, long publishedFrames, long lockMisses)
    {
        windowStart = timestamp;
        revisionStart = outputRevision;
        publishedStart = publishedFrames;
        missesStart = lockMisses;
        oldestUnpublished = maximumLatency = contendedFrames = 0;
        contendedRevision = -1;
        failingWindows = 0;
    }

    /// <summary>A frame was drawn; latency runs from the oldest frame not yet published.</summary>
    internal void Drawn(long timestamp)
    {
        if (oldestUnpublished == 0) oldestUnpublished = timestamp;
    }

    internal void Published(long timestamp)
    {
        if (oldestUnpublished == 0) return;
        maximumLatency = Math.Max(maximumLatency, timestamp - oldestUnpublished);
        oldestUnpublished = 0;
    }

    /// <summary>The compositor held the image; each revision is counted once however often it retries.</summary>
    internal void Contended(long outputRevision)
    {
        if (outputRevision == contendedRevision) return;
        contendedRevision = outputRevision;
        contendedFrames++;
    }

    /// <summary>Closes a window once a second has passed; true when shared publication should be given up.</summary>
    internal bool Observe(long timestamp, long outputRevision, long publishedFrames, long lockMisses)
    {
        double seconds = (timestamp - windowStart) / (double)Stopwatch.Frequency;
        if (seconds < WindowSeconds) return false;
        var window = new ScopePublicationWindow(seconds, outputRevision - revisionStart,
            publishedFrames - publishedStart, lockMisses - missesStart, contendedFrames,
            maximumLatency * 1000.0 / Stopwatch.Frequency);
        Observed?.Invoke(window);
        bool failing = window.Drawn >= MinimumDrawn && window.Published * 2 < window.Drawn;
        failingWindows = failing ? failingWindows + 1 : 0;
        windowStart = timestamp;
        revisionStart = outputRevision;
        publishedStart = publishedFrames;
        missesStart = lockMisses;
        maximumLatency = contendedFrames = 0;
        return failingWindows >= FailingWindowLimit;
    }
}

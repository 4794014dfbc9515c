using System.Diagnostics;
using System.Threading;

namespace BroadcastMonitor.Scopes;

// The baseline slot of a paused comparison scope: a single latest-wins
// frame, kept for a short time together with the context it was
// captured under. Acquire returns a borrow the caller disposes; the hold
// keeps its own copy. Remember takes a copy of the value and releases
// whatever it replaces. Every Clear bumps a generation counter so that
// a save observed before the clear is rejected.
sealed class ComparisonScopeHold
{
    internal static readonly TimeSpan Duration = TimeSpan.FromMilliseconds(3000);

    readonly Lock sync = new();
    ScopeFrame? frame;
    ComparisonScopeHoldKey key;
    long captured;
    long generation;

    internal long Generation { get { using var _ = sync.EnterScope(); return generation; } }

    // Callers must present a Stopwatch timestamp.
    internal bool IsAvailable(long now)
    {
        using var _ = sync.EnterScope();
        // A frame older than Duration counts as absent even though it is still held.
        return frame is not null && Stopwatch.GetElapsedTime(captured, now) < Duration;
    }

    internal void Clear()
    {
        using var _ = sync.EnterScope();
        // Incremented before disposal so that any Remember that read the old generation is
        // refused.
        generation++;
        frame?.Dispose();
        frame = null;
    }

    internal void Remember(ScopeFrame value, ComparisonScopeHoldKey context,
        long expectedGeneration, long now)
    {
        using var _ = sync.EnterScope();
        if (generation != expectedGeneration)
        {
            // A clear happened after the caller observed the generation;
            // do not repopulate the hold with a stale frame.
            return;
        }
        var previous = frame;
        // The hold takes its own acquisition, and the previous frame is disposed only after the
        // swap, under the lock.
        frame = value.Acquire();
        key = context;
        captured = now;
        previous?.Dispose();
    }

    internal ScopeFrame? Acquire(ComparisonScopeHoldKey context, long now)
    {
        using var _ = sync.EnterScope();
        if (frame is null)
        {
            return null;
        }
        if (key == context
            && Stopwatch.GetElapsedTime(captured, now) < Duration)
        {
            return frame.Acquire();
        }
        // A frame with a different context or an expired frame is dropped here rather than kept
        // until the next Clear.
        frame.Dispose();
        frame = null;
        return null;
    }
}

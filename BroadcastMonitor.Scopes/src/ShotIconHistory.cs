namespace BroadcastMonitor.Scopes;

/// <summary>
/// Holds the last firm verdict: while detection has been inconclusive for less
/// than 30 s, reports that verdict's icon.
/// </summary>
internal sealed class ShotIconHistory
{
    private ShotResult previous;
    private double? inconclusiveSince;

    internal string Resolve(ShotResult result, double seconds)
    {
        if (!result.Unknown)
        {
            previous = result;
            inconclusiveSince = null;
            return result.Icon;
        }
        // Only the first inconclusive frame sets the start, so the 30 s window runs from when
        // detection first failed. Example: unknown from 100 s keeps the previous icon until 130 s.
        inconclusiveSince ??= seconds;
        // With no earlier firm verdict the inconclusive icon is shown at once.
        return previous != null && seconds - inconclusiveSince.Value < 30
            ? previous.Icon : result.Icon;
    }
}

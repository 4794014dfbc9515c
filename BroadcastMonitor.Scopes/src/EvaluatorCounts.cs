namespace BroadcastMonitor.Scopes;

/// <summary>
/// Per-evaluator tallies, one field per <see cref="EvaluatorEvent"/> in declaration order.
/// </summary>
internal sealed record EvaluatorCounts(
    string Evaluator,
    long Requests,
    long BusySkips,
    long Starts,
    long ProcessedFrames,
    long PublishedUpdates,
    long FullEvaluations,
    long TemporalUpdates,
    long Failures);

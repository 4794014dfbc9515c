/*
 * Holds one image resource's six cache counters, in EvaluatorActivity's slot order.
 */
namespace BroadcastMonitor.Scopes;

internal sealed record FaceCacheCounts(
    string Resource,
    long Acquisitions,
    long Builds,
    long ReadyReuses,
    long PendingReuses,
    long Uncached,
    long CrossConsumerReuses);

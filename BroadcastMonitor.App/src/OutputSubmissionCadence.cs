/*
 * Immutable record of a sample count, counts over 40 and 50 ms, and the largest gap since start.
 */
namespace BroadcastMonitor.App;

internal sealed record OutputSubmissionCadence(
    long Samples,
    long Over40Ms,
    long Over50Ms,
    double MaximumGapSinceStartMs);

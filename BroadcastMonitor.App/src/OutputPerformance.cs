/*
 * Immutable record of output frame counters, stage timings in milliseconds and compose allocation
 * bytes; ReusesSourceImages is false unless given.
 */
namespace BroadcastMonitor.App;

internal sealed record OutputPerformance(
    long ComposedFrames,
    long SentFrames,
    long FreshFrames,
    double ComposeMilliseconds,
    double CaptureMilliseconds,
    long ComposeAllocatedBytes,
    double SendMilliseconds,
    bool ReusesSourceImages = false);

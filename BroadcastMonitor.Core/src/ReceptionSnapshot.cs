/*
 * Immutable record of reception frame counts and accumulated signal, silence, clipping and audio
 * durations.
 */
namespace BroadcastMonitor.Core;

public sealed record ReceptionSnapshot(
    long ReceivedFrames,
    long AnalyzedFrames,
    long BlackFrames,
    long IdenticalFrames,
    long MalformedFrames,
    long SequenceGaps,
    long SkippedFrames,
    TimeSpan NoSignal,
    TimeSpan Silence,
    TimeSpan Clipping,
    TimeSpan AudioObserved);

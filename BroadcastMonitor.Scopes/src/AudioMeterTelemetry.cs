/*
 * Immutable records hold a meter snapshot and a routing snapshot; their generated equality
 * compares the array members by reference, not by contents.
 */
namespace BroadcastMonitor.Scopes;

internal sealed record AudioMeterTelemetry(
    bool Live,
    double?[] RmsDbfs,
    double?[] PeakDbfs,
    double?[] TruePeakDbtp,
    double?[] HeldPeakDbfs,
    double?[] HeldTruePeakDbtp,
    double? Momentary,
    double? ShortTerm,
    double? Integrated);

internal sealed record AudioRoutingControlState(
    int ChannelCount,
    int[] ProgramLeft,
    int[] ProgramRight,
    int[] PhaseOne,
    int[] PhaseTwo,
    int? SoloChannel);

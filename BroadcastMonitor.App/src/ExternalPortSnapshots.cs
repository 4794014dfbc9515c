namespace BroadcastMonitor.App;

/// <summary>
/// One slot of an external input: its current input, the input ids assigned
/// to it, its state (unassigned by default) and optional playback state.
/// </summary>
internal sealed record ExternalInputSlot(
    string Id,
    ExternalInput Current,
    IReadOnlyList<string> InputIds,
    string State = "unassigned",
    ExternalPlayback? Playback = null);

/// <summary>Transport state of an external media input.</summary>
internal sealed record ExternalPlayback(
    bool Playing,
    bool Looping,
    double PositionSeconds,
    double DurationSeconds,
    double? SeekTargetSeconds);

/// <summary>
/// One external output port: identity, output type, availability and
/// lifecycle flags, format, input, workspace and scope fields, status
/// texts, and send counters.
/// </summary>
internal sealed record ExternalOutput(
    string Id,
    string Name,
    string Type,
    bool Available,
    bool Busy,
    bool Running,
    bool Configured,
    string? FormatId,
    string? VideoInputId,
    string? AudioInputId,
    int? WorkspaceIndex,
    string? ScopePaneId,
    string? State = null,
    string? Message = null,
    string? LastError = null,
    string? SourceState = null,
    long SentFrames = 0,
    int ActiveSubscribers = 0);

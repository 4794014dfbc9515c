namespace BroadcastMonitor.Core.Switching;

/// <summary>A hardware output offered as an independent source.</summary>
public sealed record OutputSourceButton(
    long Id,
    string Name,
    string Description,
    bool Program,
    bool Preview,
    bool Selected);

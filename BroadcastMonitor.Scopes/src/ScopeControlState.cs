namespace BroadcastMonitor.Scopes;

/// <summary>One semantic control exposed by a scope view.</summary>
internal sealed record ScopeControlState(
    string Id,
    string Label,
    string Kind,
    bool Available,
    object? Value = null,
    double? Minimum = null,
    double? Maximum = null,
    double? Step = null,
    string? Unit = null,
    IReadOnlyList<ScopeControlChoice>? Choices = null,
    bool WholeNumber = false);

/// <summary>One selectable value of a choice control: the key sent back to Execute, and its label.</summary>
internal sealed record ScopeControlChoice(string Id, string Label);

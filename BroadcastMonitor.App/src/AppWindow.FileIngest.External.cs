namespace BroadcastMonitor.App;

/// <summary>
/// A curated snapshot of Monitor's public-facing state for the external-app
/// API. It holds only these 8 scalar fields.
/// </summary>
internal sealed record ExternalAppState(
    string Edition,
    string WorkspaceName,
    int WorkspaceCount,
    bool OutputRunning,
    bool SingleRowScopeTitleBars,
    bool ShareOutputScopeRasters,
    bool LoopFilesByDefault,
    bool ComplianceChecksEnabled);

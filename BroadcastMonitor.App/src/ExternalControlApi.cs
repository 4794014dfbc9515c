/*
 * Defines two positional records for monitor state exposed to external control: a snapshot with
 * overall status, scope types and a list of per-scope states, each holding flags, controls and
 * inspection settings.
 */
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

/// <summary>
/// Trailing members default to null or false, so construction needs only the leading positional
/// values, and absent sections stay null.
/// </summary>
internal sealed record ExternalScopeState(
    string Id,
    string ScopeType,
    string Label,
    int? WorkspaceIndex,
    bool Minimized,
    bool Focused,
    bool Frozen,
    bool Paused,
    IReadOnlyList<ScopeControlState> Controls,
    ExternalInspectionCapabilities InspectionCapabilities,
    ExternalInspectionOptions ActiveInspection,
    string? Caption = null,
    bool Maximized = false,
    AudioMeterTelemetry? Audio = null,
    IReadOnlyList<ExternalInputSlot>? InputSlots = null,
    RecorderControlState? Recorder = null,
    AudioRoutingControlState? AudioRouting = null,
    ToneGeneratorControlState? ToneGenerator = null);
/// <summary>
/// Status, WorkspaceIndex, ScopeTypes and Scopes must be given; WorkspaceIndex may still be null,
/// and the remaining members default to null.
/// </summary>
internal sealed record ExternalControlSnapshot(
    string Status,
    int? WorkspaceIndex,
    IReadOnlyList<ExternalScopeType> ScopeTypes,
    IReadOnlyList<ExternalScopeState> Scopes,
    string? SelectedPaneId = null,
    ExternalAppState? App = null,
    IReadOnlyList<ExternalInput>? Inputs = null,
    IReadOnlyList<ExternalOutput>? Outputs = null,
    IReadOnlyList<string>? Workspaces = null);

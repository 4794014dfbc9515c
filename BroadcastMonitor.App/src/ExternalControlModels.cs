/*
 * Immutable records shape data exchanged with external controllers: input summaries built from
 * core descriptors, scope type entries, command requests and their results.
 */
using System;
using System.Collections.Generic;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.App;

internal sealed record ExternalInput(
    string Id,
    string Name,
    string Type,
    bool HasVideo,
    bool HasAudio)
{
    /// <summary>
    /// Returns null for a null descriptor; otherwise copies its fields, filling Type from the
    /// descriptor's ProviderId.
    /// </summary>
    internal static ExternalInput? From(VideoInputDescriptor? input) =>
        input is null
            ? null
            : new ExternalInput(
                input.Id,
                input.DisplayName,
                input.ProviderId,
                input.HasVideo,
                input.HasAudio);
}

internal sealed record ExternalScopeType(
    string Id,
    string Label,
    bool CanOpen);

/// <summary>
/// Only Command is required; every other field defaults to null, false or an empty Guid, so a
/// request can carry just the fields it sets.
/// </summary>
internal sealed record ExternalControlRequest(
    string Command,
    string? PaneId = null,
    string? ScopeType = null,
    bool? Frozen = null,
    string? ControlId = null,
    object? Value = null,
    string? ExpectedScopeType = null,
    Guid InspectionId = default,
    ExternalInspectionOptions? Inspection = null,
    string? PaneCaption = null,
    bool Selected = false,
    string? InputSlot = null,
    string? InputId = null,
    string? OutputId = null,
    string? WorkspaceName = null,
    int? WorkspaceIndex = null,
    int? AudioChannel = null);

/// <summary>
/// Scope and Outputs stay null unless the result supplies them.
/// </summary>
internal sealed record ExternalControlResult(
    string Status,
    ExternalScopeState? Scope = null,
    IReadOnlyList<ExternalOutput>? Outputs = null);

/*
 * Small helpers for the scope pane: a shared no-audio input placeholder, handlers that clear
 * window references on close, status and toolbar toggles, and filters that pick other scope
 * modules and other visible panes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

public partial class ScopePane : UserControl, IAsyncDisposable
{
    private static readonly VideoInputDescriptor NoAudio = new(
            "none", "audio", "No audio", [])
    { HasVideo = false };

    private void ResetCompliance()
    {
        // The display is refreshed right after the reset so it shows the reset state.
        compliance.Reset(true);
        UpdateCompliance();
    }
    private void ComplianceWindowClosed(object? sender, EventArgs e) => complianceWindow = null;
    /// <summary>
    /// A module qualifies only if it is not this pane's own module and the edition policy permits
    /// it.
    /// </summary>
    private bool OtherScopeModuleAllowed(IScopeModule module) =>
            module.Id != ModuleId && EditionPolicy.AllowsScope(edition, module.Id);
    private void ReplaceScope(object sender, RoutedEventArgs e) => PlacementRequested?.Invoke(this);
    private void ToggleStatusPane(object sender, RoutedEventArgs e) => SetStatusPaneVisible(!statusPaneVisible);
    private void ToggleSettingsToolbar(object sender, RoutedEventArgs e)
    {
        ToggleLocalMinimalUi();
    }
    private void InfoWindowClosed(object sender, EventArgs e)
    {
        infoWindow = null;
    }
    /// <summary>
    /// A pane counts only if it is a different pane, visible and not minimized.
    /// </summary>
    private bool IsVisibleOtherPane(ScopePane pane) =>
            pane != this && pane.Visibility == Visibility.Visible && !pane.IsMinimized;

    private sealed record AudioOutputOption(string Id, string Name)
    {
        /// <summary>
        /// Returning Name makes list controls without a template show the readable name.
        /// </summary>
        public override string ToString() => Name;
    }
    private sealed record RememberedZenvarex(string Id, string Name, bool Waiting);
}

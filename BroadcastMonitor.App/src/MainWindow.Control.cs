using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

/// <summary>
/// The loopback control API over the workspace: its state and commands run on the window's
/// thread against the panes, workspace tabs and outputs.
/// </summary>
public partial class MainWindow
{
    private ExternalControlHost? controlHost;
    private ScopePane? selectedPane;

    /// <summary>Starts the control API with the saved access token; a null token leaves it off.</summary>
    private async Task StartExternalControlAsync(string? token, bool showErrors)
    {
        if (controlHost is not null || token is null) return;
        var host = new ExternalControlHost(
            _ => Dispatcher.InvokeAsync(CaptureControlSnapshot).Task,
            (request, _, session) => Dispatcher.InvokeAsync(() => ExecuteControlAsync(request, session)).Task.Unwrap(),
            session => Dispatcher.InvokeAsync(() => { foreach (var pane in panes) pane.EndExternalInspection(session); }).Task,
            token,
            (request, source, _) => Dispatcher.InvokeAsync(() => ControlThumbnailAsync(request, source)).Task.Unwrap());
        try
        {
            await host.StartAsync();
            controlHost = host;
        }
        catch (Exception ex) when (ex is System.IO.IOException or InvalidOperationException)
        {
            await host.DisposeAsync();
            if (showErrors) throw;
            StatusText.Text = "External control could not start: " + ex.Message;
        }
    }

    private ExternalControlSnapshot CaptureControlSnapshot()
    {
        var edition = AppLicensing.Edition;
        var inputIds = catalog.Inputs.Select(input => input.Id).ToHashSet();
        return new ExternalControlSnapshot("ok", selectedWorkspace,
            [.. BuiltInScopes.Selectable.Select(module => new ExternalScopeType(module.Id, module.DisplayName, EditionPolicy.AllowsScope(edition, module.Id)))],
            [.. panes.Select(pane => ScopeState(pane, inputIds))],
            selectedPane?.OutputPaneId,
            new ExternalAppState(AppLicensing.EditionDisplayName, workspaceNames[selectedWorkspace], workspaceNames.Count, outputs.Count > 0,
                settings.SingleRowScopeTitleBars, settings.ShareOutputScopeRasters, settings.LoopFilesByDefault, settings.ComplianceChecksEnabled),
            [.. catalog.Inputs.Select(ExternalInput.From).OfType<ExternalInput>()],
            ExternalOutputs(),
            [.. workspaceNames]);
    }

    private ExternalScopeState ScopeState(ScopePane pane, IReadOnlySet<string> inputIds) => new(
        pane.OutputPaneId!, pane.ModuleId, pane.CaptionForControl, pane.IsDetached ? null : paneWorkspace.GetValueOrDefault(pane),
        pane.IsMinimized, pane == selectedPane, pane.OutputFrozen, pane.IsPausedForControl,
        [.. pane.ExternalControls().Select(control => control.Read())], pane.ExternalInspectionCapabilities,
        pane.ActiveExternalInspection ?? new ExternalInspectionOptions(), pane.CaptionForControl, maximizedFrom.ContainsKey(pane),
        (pane.OutputView as AudioScopeView)?.ReadMeterTelemetry(), pane.ReadExternalInputSlots(inputIds),
        (pane.OutputView as RecorderView)?.ReadRecorderControl(), (pane.OutputView as AudioScopeView)?.ReadRoutingControl());

    /// <summary>The pane a command names: by id, else by caption, else the selected pane.</summary>
    private ScopePane? FindControlPane(ExternalControlRequest request) =>
        request.PaneId is { } id ? panes.FirstOrDefault(pane => pane.OutputPaneId == id)
        : request.PaneCaption is { } caption ? panes.FirstOrDefault(pane => string.Equals(pane.CaptionForControl, caption, StringComparison.OrdinalIgnoreCase))
        : request.Selected ? selectedPane : null;

    private async Task<ExternalControlResult> ExecuteControlAsync(ExternalControlRequest request, ExternalInspectionSession? session)
    {
        var inputIds = catalog.Inputs.Select(input => input.Id).ToHashSet();
        var edition = AppLicensing.Edition;
        var entry = request.OutputId is { } outputId ? outputConfiguration.Outputs.FirstOrDefault(output => OutputId(output) == outputId) : null;
        switch (request.Command)
        {
            case "scope.open":
                if (request.ScopeType is not { } type || BuiltInScopes.Selectable.All(module => module.Id != type)) return new("invalid-arguments");
                if (!EditionPolicy.AllowsScope(edition, type)) return new("unavailable");
                if (request.InputId is { } input && !inputIds.Contains(input)) return new("input-unavailable");
                var workspace = request.WorkspaceIndex ?? selectedWorkspace;
                if (workspace < 0 || workspace >= workspaceNames.Count) return new("invalid-arguments");
                var opened = AddPane(type, request.InputId ?? VisiblePanes().FirstOrDefault()?.InputId, null, workspace, null);
                selectedPane = opened;
                return new("ok", ScopeState(opened, inputIds));
            case "workspace.select":
                var index = request.WorkspaceIndex ?? (request.WorkspaceName is { } name ? workspaceNames.IndexOf(name) : -1);
                if (index < 0 || index >= workspaceNames.Count) return new("not-found");
                SelectWorkspace(index);
                return new("ok");
            case "workspace.select.next":
            case "workspace.select.previous":
                SelectWorkspace((selectedWorkspace + (request.Command.EndsWith("next", StringComparison.Ordinal) ? 1 : workspaceNames.Count - 1)) % workspaceNames.Count);
                return new("ok");
            case "output.discover":
                return new("ok", Outputs: ExternalOutputs());
            case "output.start" or "output.stop" or "output.input.set" or "output.workspace.set" or "output.scope.set":
                if (entry is null) return new("not-found");
                if (!AppLicensing.CanOutput) return new("unavailable");
                try
                {
                    switch (request.Command)
                    {
                        case "output.start": await StartOutputAsync(entry); break;
                        case "output.stop": await StopOutputAsync(entry); break;
                        case "output.input.set":
                            if (request.InputId is not { } source || !inputIds.Contains(source)) return new("input-unavailable");
                            await RerouteOutputAsync(entry, entry.WorkspaceIndex, "", source);
                            break;
                        case "output.workspace.set":
                            if (request.WorkspaceIndex is not (>= 0 and var target) || target >= workspaceNames.Count) return new("invalid-arguments");
                            await RerouteOutputAsync(entry, target, "", "");
                            break;
                        default:
                            if (FindControlPane(request) is not { } shown) return new("not-found");
                            await RerouteOutputAsync(entry, entry.WorkspaceIndex, shown.OutputPaneId!, "");
                            break;
                    }
                }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or NotSupportedException or AggregateException)
                {
                    outputErrors[entry] = ex.Message;
                    return new("output-failed", Outputs: ExternalOutputs());
                }
                return new("ok", Outputs: ExternalOutputs());
        }
        if (request.PaneId is null && request.PaneCaption is null && !request.Selected && !request.Command.StartsWith("scope.select.", StringComparison.Ordinal))
            return new("invalid-arguments");
        var pane = FindControlPane(request);
        if (request.Command is "scope.select.next" or "scope.select.previous")
        {
            var shown = VisiblePanes().ToList();
            if (shown.Count == 0) return new("not-found");
            var step = request.Command.EndsWith("next", StringComparison.Ordinal) ? 1 : shown.Count - 1;
            pane = shown[((pane is null ? -step : shown.IndexOf(pane)) + step + shown.Count) % shown.Count];
            FocusPane(pane);
            return new("ok", ScopeState(pane, inputIds));
        }
        if (pane is null) return new("not-found");
        if (request.ExpectedScopeType is { } expected && expected != pane.ModuleId) return new("scope-changed");
        ScopeControl? Control() => request.ControlId is { } id ? pane.ExternalControls().FirstOrDefault(control => control.Read().Id == id) : null;
        var status = request.Command switch
        {
            "scope.focus" or "scope.select" => FocusPane(pane),
            "scope.maximize" => maximizedFrom.ContainsKey(pane) ? "ok" : Run(() => ToggleMaximized(pane)),
            "scope.minimize" => pane.IsMinimized ? "ok" : Run(() => Minimize(pane)),
            "scope.restore" => Run(() =>
            {
                if (pane.IsMinimized) { pane.IsMinimized = false; ShowWorkspacePane(pane); RefreshMinimizedPanes(); }
                if (maximizedFrom.ContainsKey(pane)) ToggleMaximized(pane);
            }),
            "scope.freeze.set" => request.Frozen is { } frozen ? Run(() => pane.SetFrozenForControl(frozen)) : "invalid-arguments",
            "scope.setting.set" => Control()?.Execute(false, request.Value) ?? "not-found",
            "scope.setting.toggle" => Control()?.ToggleBoolean() ?? "not-found",
            "scope.action.invoke" => Control()?.Execute(true, null) ?? "not-found",
            "scope.setting.adjust" => Control()?.Adjust(request.Value) ?? "not-found",
            "scope.input.set" => request.InputId is { } input ? pane.SetExternalInput(request.InputSlot ?? "video", input, inputIds) : "invalid-arguments",
            "scope.playback.control" => request.ControlId is { } command ? pane.ExecuteExternalPlayback(request.InputSlot ?? "video", command, request.Value) : "invalid-arguments",
            "scope.record.control" => pane.OutputView is RecorderView recorder
                ? recorder.ExecuteRecorderControl(request.ControlId ?? "") == "ok" ? "ok" : "unavailable" : "unavailable",
            "scope.tone.preset.save" => pane.OutputView is ToneGeneratorView tone ? SaveTonePreset(tone, request.ControlId) : "unavailable",
            "scope.audio.route" => pane.OutputView is AudioScopeView audio && request.AudioChannel is { } channel
                ? audio.SetExternalAudioRoute(request.ControlId ?? "", channel, request.Value as bool?) : "invalid-arguments",
            "scope.inspection.begin" => session is null ? "session-required" : request.Inspection is null ? "invalid-arguments"
                : pane.BeginExternalInspection(session, request.InspectionId, request.Inspection),
            "scope.inspection.end" => session is null ? "session-required"
                : Run(() => pane.EndExternalInspection(session, request.InspectionId == Guid.Empty ? null : request.InspectionId)),
            _ => "unknown-command"
        };
        return new(status, status == "unknown-command" ? null : ScopeState(pane, inputIds));

        static string Run(Action action) { action(); return "ok"; }
    }

    private static string SaveTonePreset(ToneGeneratorView tone, string? name)
    {
        try
        {
            return TonePresetLibrary.SaveLocal(string.IsNullOrWhiteSpace(name) ? $"Tone {DateTime.Now:yyyy-MM-dd HH.mm.ss}" : name.Trim(), tone.CaptureSettings(), false)
                ? "ok" : "preset-save-failed";
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or ArgumentException) { return "preset-save-failed"; }
    }

    /// <summary>Shows a pane (its tab, restored if minimized) and gives it the keyboard.</summary>
    private string FocusPane(ScopePane pane)
    {
        if (!pane.IsDetached && paneWorkspace.GetValueOrDefault(pane) != selectedWorkspace) SelectWorkspace(paneWorkspace[pane]);
        if (pane.IsMinimized) { pane.IsMinimized = false; ShowWorkspacePane(pane); RefreshMinimizedPanes(); }
        pane.BringToFront();
        pane.Focus();
        selectedPane = pane;
        return "ok";
    }

    /// <summary>A PNG of a pane's source (its live sample) or of the scope as drawn.</summary>
    private async Task<(string Status, byte[] Png)> ControlThumbnailAsync(ExternalControlRequest request, bool source)
    {
        if (FindControlPane(request) is not { } pane) return ("not-found", null!);
        if (source)
        {
            var input = catalog.Inputs.FirstOrDefault(candidate => candidate.Id == pane.ThumbnailInputId(request.InputSlot == "second"));
            return input is not null && thumbnails.GetOpenPreview(input).Preview is { } preview
                ? ("ok", ScopeImageExport.EncodePng(preview)) : ("ok", null!);
        }
        return ("ok", ScopeImageExport.EncodePng(await ScopeSnapshot.CaptureAsync(pane.OutputView)));
    }

    /// <summary>Turns local controllers on or off and shows the address and access token they need.</summary>
    internal void ShowExternalControlSetup(Window owner)
    {
        var enabled = new CheckBox { Content = "Enable local controllers (Bitfocus Companion, Stream Deck)", IsChecked = controlHost is not null };
        var address = new TextBox { IsReadOnly = true };
        var token = new TextBox { IsReadOnly = true };
        var copy = new Button { Content = "Copy token", Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        var content = new StackPanel { Margin = new Thickness(20) };
        content.Children.Add(enabled);
        ConfigurationLayout.Field(content, "Address", address);
        ConfigurationLayout.Field(content, "Access token", token);
        content.Children.Add(copy);
        content.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0),
            Text = "Controllers on this computer connect to the address with the access token. Anyone holding the token can control Broadcast Monitor." });
        content.Children.Add(status);
        var close = new Button { Content = "Close", IsCancel = true, MinWidth = 80, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        content.Children.Add(close);
        var dialog = new Window
        {
            Title = "External control", Owner = owner, Width = 560, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false, Content = content
        };
        dialog.SetResourceReference(StyleProperty, typeof(Window));
        dialog.SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(dialog);
        void Refresh()
        {
            address.Text = controlHost?.Address?.ToString() ?? "Off";
            token.Text = controlHost?.Token ?? "";
            copy.IsEnabled = controlHost is not null;
        }
        copy.Click += (_, _) => Clipboard.SetText(token.Text);
        enabled.Click += async (_, _) =>
        {
            enabled.IsEnabled = false;
            try
            {
                if (enabled.IsChecked == true)
                {
                    // A new token each time control is turned on; it lasts until control is turned off.
                    var created = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
                    await StartExternalControlAsync(created, showErrors: true);
                    ExternalControlToken.Save(created);
                }
                else if (controlHost is { } host)
                {
                    controlHost = null;
                    await host.DisposeAsync();
                    ExternalControlToken.Delete();
                }
                status.Text = "";
            }
            catch (Exception ex) when (ex is System.IO.IOException or InvalidOperationException or Win32Exception)
            {
                status.Text = ex.Message;
                enabled.IsChecked = controlHost is not null;
            }
            finally { enabled.IsEnabled = true; Refresh(); }
        };
        close.Click += (_, _) => dialog.Close();
        Refresh();
        dialog.ShowDialog();
    }

    /// <summary>Opens the hardware profile: measured devices per local model, and the device Auto uses.</summary>
    internal void ShowHardwareProfile(Window owner)
    {
        hardwareProfiles.Scan(null);
        new HardwareProfileWindow(hardwareProfiles, () => outputs.Count > 0 || panes.Any(pane => pane.ModuleId is "faces" or "shot-evaluator"),
            RestartAsync) { Owner = owner }.ShowDialog();
    }

    /// <summary>Closes the program and starts it again, so profiled devices apply from the first model load.</summary>
    private Task RestartAsync()
    {
        if (Environment.ProcessPath is { } executable)
        {
            // The new copy starts once this process has let go of the single-instance lock.
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(executable) { UseShellExecute = false });
            Close();
        }
        return Task.CompletedTask;
    }
}

/// <summary>The control API's access token, kept in the Windows Credential Manager while control is on.</summary>
internal static class ExternalControlToken
{
    private const string Target = "BroadcastMonitor/ExternalControl";

    internal static string? Load()
    {
        try { return WindowsCredential.Load(Target); }
        catch (Win32Exception) { return null; }
    }

    internal static void Save(string token) => WindowsCredential.Save(Target, "token", token);

    internal static void Delete() => WindowsCredential.Delete(Target);
}

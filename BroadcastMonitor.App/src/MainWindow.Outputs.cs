using System.IO;
using System.Windows;
using System.Windows.Controls;
using BroadcastMonitor.Core;
using BroadcastMonitor.Core.Switching;
using BroadcastMonitor.Transport;

namespace BroadcastMonitor.App;

/// <summary>The configured outputs (NDI, OMT, ZENVAREX, AJA, DeckLink): started, stopped and re-routed over the workspace.</summary>
public partial class MainWindow
{
    private OutputConfiguration outputConfiguration = new();
    /// <summary>Running outputs and the configured entry each one sends.</summary>
    private readonly Dictionary<OutputSession, OutputConfiguration> outputs = [];
    private readonly Dictionary<OutputConfiguration, string> outputErrors = [];

    private OutputConfiguration LoadOutputConfiguration()
    {
        // An isolated session keeps its outputs to itself.
        if (isolated) return new() { StoragePath = Path.Combine(dataDirectory, "Output.isolated.json") };
        try { return OutputConfiguration.Load(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException)
        {
            StatusText.Text = "The output configuration could not be read. " + ex.Message;
            return new() { StoragePath = OutputConfiguration.FilePath };
        }
    }

    private static string OutputId(OutputConfiguration entry) => entry.DestinationId + "/" + entry.SourceName;

    private IEnumerable<(string, string)> ZenvarexOutputs() => outputConfiguration.Outputs
        .Where(entry => entry.DestinationId.StartsWith("zenvarex:", StringComparison.Ordinal) && Guid.TryParse(entry.DestinationId[9..], out _))
        .Select(entry => (entry.DestinationId, entry.ZenvarexName));

    /// <summary>The inputs an output can send directly, as the output setup lists them.</summary>
    internal IReadOnlyList<VideoInputDescriptor> OutputInputs => catalog.Inputs;

    private OutputSession? RunningOutput(OutputConfiguration entry) => outputs.FirstOrDefault(pair => pair.Value == entry).Key;

    /// <summary>The panes an output entry composes: one pane, none for a direct input, else its workspace tab.</summary>
    private IReadOnlyList<ScopePane> OutputPanes(OutputConfiguration entry) =>
        !string.IsNullOrEmpty(entry.VideoInputId) ? []
        : !string.IsNullOrEmpty(entry.ScopePaneId) ? [.. panes.Where(pane => pane.OutputPaneId == entry.ScopePaneId)]
        : OutputScopes(entry.WorkspaceIndex);

    private Func<OutputWorkspaceSnapshot>? OutputSnapshot(OutputConfiguration entry)
    {
        if (!string.IsNullOrEmpty(entry.VideoInputId)) return null;
        if (string.IsNullOrEmpty(entry.ScopePaneId)) return () => WorkspaceSnapshot(entry.WorkspaceIndex);
        return () =>
        {
            var shown = OutputPanes(entry);
            var size = shown.Count > 0 ? PaneSize(shown[0]) : new Size(1, 1);
            return new(size.Width, size.Height, shown, [.. shown.Select(pane => new OutputTile(pane.ModuleId, pane.InputId ?? "", 0, 0, PaneSize(pane).Width, PaneSize(pane).Height, 0))]);
        };
    }

    private async Task<InputRoute?> AcquireOutputInputAsync(string inputId)
    {
        if (string.IsNullOrEmpty(inputId)) return null;
        var input = catalog.Inputs.FirstOrDefault(candidate => candidate.Id == inputId)
            ?? throw new InvalidOperationException($"The output's input {inputId} is not available.");
        return await sessions.AcquireAsync(input);
    }

    /// <summary>Starts one configured output; OutputSession refuses it without output rights.</summary>
    private async Task<OutputSession> StartOutputAsync(OutputConfiguration entry)
    {
        if (providers is null) throw new InvalidOperationException("Outputs run from the program's workspace.");
        if (RunningOutput(entry) is { } running) return running;
        if (entry.DestinationId.StartsWith("zenvarex:", StringComparison.Ordinal) && !Guid.TryParse(entry.DestinationId[9..], out _))
        {
            // A new ZENVAREX output gets its own lasting identity, so receivers find it again.
            entry.DestinationId = "zenvarex:" + Guid.NewGuid().ToString("N");
            outputConfiguration.Save();
        }
        var provider = providers.OutputFor(entry.DestinationId, ZenvarexOutputs);
        var destination = entry.DestinationId.StartsWith("zenvarex:", StringComparison.Ordinal)
            ? ZenvarexOutputProvider.Describe(entry.DestinationId, entry.ZenvarexName)
            : provider.Discover().FirstOrDefault(candidate => candidate.Id == entry.DestinationId)
              ?? throw new InvalidOperationException($"The output {entry.DestinationName} is not available on this computer.");
        var mode = OutputConfiguration.Mode(destination.Modes, entry.FormatId)
            ?? throw new InvalidOperationException($"The output {entry.DestinationName} does not support {entry.FormatId}.");
        InputRoute? video = null, audio = null;
        try
        {
            video = await AcquireOutputInputAsync(entry.VideoInputId);
            audio = await AcquireOutputInputAsync(entry.AudioInputId);
            var shown = OutputPanes(entry);
            ZenvarexRouting.Validate(entry.DestinationId, shown.SelectMany(pane => pane.RoutedInputIds).Append(entry.VideoInputId).Append(entry.AudioInputId));
            var snapshot = OutputSnapshot(entry);
            entry.Layout = snapshot is null ? [] : [.. snapshot().Layout];
            var session = new OutputSession(entry, mode, shown, audio, snapshot, null, () => settings.ShareOutputScopeRasters, video);
            video = audio = null;
            outputs[session] = entry;
            outputErrors.Remove(entry);
            try { await session.StartAsync(provider, destination); }
            catch
            {
                outputs.Remove(session);
                await session.StopAsync();
                throw;
            }
            _ = WatchOutputAsync(session, entry);
            return session;
        }
        finally
        {
            if (video is not null) await video.DisposeAsync();
            if (audio is not null) await audio.DisposeAsync();
        }
    }

    private async Task WatchOutputAsync(OutputSession session, OutputConfiguration entry)
    {
        try { await session.Completion; } catch (Exception) { }
        if (!outputs.Remove(session)) return;
        if (session.Error is { } error) { outputErrors[entry] = error; StatusText.Text = $"Output {entry.DestinationName} stopped: {error}"; }
        try { await session.StopAsync(); }
        catch (Exception ex) { DiagnosticLog.Write("Output", "Releasing a stopped output", ex); }
    }

    private async Task StopOutputAsync(OutputConfiguration entry)
    {
        if (RunningOutput(entry) is not { } session) return;
        outputs.Remove(session);
        await session.StopAsync();
    }

    private async Task StopOutputsAsync()
    {
        foreach (var session in outputs.Keys.ToArray())
        {
            outputs.Remove(session);
            try { await session.StopAsync(); }
            catch (Exception ex) { DiagnosticLog.Write("Output", "Stopping an output", ex); }
        }
    }

    /// <summary>Moves a running output to another workspace tab, pane or input without stopping it; a stopped one is only reconfigured.</summary>
    private async Task RerouteOutputAsync(OutputConfiguration entry, int workspaceIndex, string scopePaneId, string videoInputId)
    {
        var selection = new OutputConfiguration
        {
            DestinationId = entry.DestinationId, WorkspaceIndex = workspaceIndex, ScopePaneId = scopePaneId, VideoInputId = videoInputId,
            FormatId = entry.FormatId, NdiName = entry.NdiName, OmtName = entry.OmtName, ZenvarexName = entry.ZenvarexName
        };
        if (RunningOutput(entry) is { } session)
        {
            var snapshot = OutputSnapshot(selection);
            selection.Layout = snapshot is null ? [] : [.. snapshot().Layout];
            var video = await AcquireOutputInputAsync(videoInputId);
            var shown = OutputPanes(selection);
            await session.SwitchVideoSourceAsync(selection, shown, snapshot ?? (() => new(1, 1, [], [])), video,
                () => ZenvarexRouting.Validate(entry.DestinationId, shown.SelectMany(pane => pane.RoutedInputIds).Append(videoInputId)));
        }
        else (entry.WorkspaceIndex, entry.ScopePaneId, entry.VideoInputId) = (workspaceIndex, scopePaneId, videoInputId);
        outputConfiguration.Save();
    }

    private void SynchronizeOutputs()
    {
        foreach (var session in outputs.Keys) session.SynchronizeLayout();
    }

    /// <summary>A source a running output or a cropped source depends on keeps its switcher routing.</summary>
    private string? OutputRoutingReason(string sourceId) => providers is null ? null
        : OutputRoutingProtection.FindReason(sourceId, tally.Assignments, providers.Cropped.Registrations,
            outputs.SelectMany(pair => pair.Key.RoutedInputIds.OfType<string>()
                .Select(id => new ProtectedSourceUse(id, $"the output {pair.Value.DestinationName} sends it."))));

    /// <summary>Refuses an input that would feed a running ZENVAREX output back into itself.</summary>
    private void ValidateOutputRoute(string inputId)
    {
        foreach (var (session, entry) in outputs)
            ZenvarexRouting.Validate(entry.DestinationId, session.RoutedInputIds.OfType<string>().Append(inputId));
    }

    private void OutputsMenu_Opened(object sender, RoutedEventArgs e)
    {
        OutputsMenu.Items.Clear();
        var configure = new MenuItem { Header = "Configure outputs…", IsEnabled = AppLicensing.CanOutput && providers is not null };
        configure.Click += (_, _) =>
        {
            if (new OutputSetupDialog(this, outputConfiguration, providers!.OutputCards()).ShowDialog() == true) StatusText.Text = "Outputs saved.";
        };
        OutputsMenu.Items.Add(configure);
        if (outputConfiguration.Outputs.Count > 0) OutputsMenu.Items.Add(new Separator());
        foreach (var entry in outputConfiguration.Outputs)
        {
            var running = RunningOutput(entry) is not null;
            var item = new MenuItem
            {
                Header = entry.DestinationName.Length > 0 ? entry.DestinationName : entry.SourceName, IsCheckable = true, IsChecked = running,
                ToolTip = outputErrors.GetValueOrDefault(entry) ?? (running ? "Running: click to stop." : "Click to start."),
                IsEnabled = AppLicensing.CanOutput
            };
            item.Click += async (_, _) =>
            {
                try
                {
                    if (running) await StopOutputAsync(entry);
                    else await StartOutputAsync(entry);
                }
                catch (Exception ex)
                {
                    outputErrors[entry] = ex.Message;
                    MessageBox.Show(this, ex.Message, "Output", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };
            OutputsMenu.Items.Add(item);
        }
    }

    /// <summary>Every configured output as the control API reports it.</summary>
    private IReadOnlyList<ExternalOutput> ExternalOutputs() => [.. outputConfiguration.Outputs.Select(entry =>
    {
        var session = RunningOutput(entry);
        return new ExternalOutput(OutputId(entry), entry.DestinationName, entry.DestinationId.Split(':')[0], AppLicensing.CanOutput,
            false, session is not null, true, entry.FormatId, NullIfEmpty(entry.VideoInputId), NullIfEmpty(entry.AudioInputId),
            string.IsNullOrEmpty(entry.VideoInputId) && string.IsNullOrEmpty(entry.ScopePaneId) ? entry.WorkspaceIndex : null,
            NullIfEmpty(entry.ScopePaneId), session is null ? "stopped" : "running", null, outputErrors.GetValueOrDefault(entry),
            session?.VideoSourceState, session?.SentFrames ?? 0, session?.ActiveVideoSubscriptions ?? 0);
    })];

    private static string? NullIfEmpty(string value) => string.IsNullOrEmpty(value) ? null : value;
}

using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BroadcastMonitor.Core;
using BroadcastMonitor.Transport;

namespace BroadcastMonitor.App;

/// <summary>
/// The command-line test modes App starts after the first render. Each runs over the restored
/// workspace, writes a JSON report where one is asked for, and ends the program with exit code 0
/// when its checks held and 1 when one failed.
/// </summary>
public partial class MainWindow
{
    private static readonly JsonSerializerOptions ReportJson = new() { WriteIndented = true };
    private int? testExitCode;

    private async void RunTestMode(string name, string? reportPath, Func<Task<object>> run)
    {
        object report;
        int code;
        try
        {
            await workspaceReady.Task;
            report = await run();
            code = 0;
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write("Test", $"{name} failed", ex);
            report = new { mode = name, failed = ex.Message };
            code = 1;
        }
        if (reportPath is not null)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(reportPath))!);
                await File.WriteAllTextAsync(reportPath, JsonSerializer.Serialize(report, ReportJson));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { code = 1; }
        }
        testExitCode = code;
        Close();
    }

    private static async Task WaitForAsync(Func<bool> condition, TimeSpan timeout, string failure)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed > timeout) throw new TimeoutException(failure);
            await Task.Delay(50);
        }
    }

    /// <summary>Throws an exception nothing handles, so the crash capture records it and the process ends in failure.</summary>
    internal void RunUnhandledExceptionTestAsync() =>
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => throw new InvalidOperationException("Unhandled exception test (--test-unhandled-exception).")));

    /// <summary>
    /// Shows the input in the focused picture pane for the given number of presented frames and
    /// writes each frame's sequence and time to focus-trace.json beside the signal log.
    /// </summary>
    internal void RunFocusTraceAsync(string directory, string input, int frames) =>
        RunTestMode("focus-trace", Path.Combine(directory, "focus-trace.json"), async () =>
        {
            var pane = VisiblePanes().FirstOrDefault(candidate => candidate.ModuleId == "video")
                ?? AddPane("video", input, null, selectedWorkspace, null);
            await SelectTestInputAsync(pane, input);
            FocusPane(pane);
            var presented = new List<object>();
            var clock = Stopwatch.StartNew();
            var last = pane.LastDrawnSequence;
            await WaitForAsync(() =>
            {
                if (pane.LastDrawnSequence != last)
                {
                    last = pane.LastDrawnSequence;
                    presented.Add(new { sequence = last, milliseconds = clock.Elapsed.TotalMilliseconds });
                }
                return presented.Count >= Math.Max(1, frames);
            }, TimeSpan.FromSeconds(30 + frames), $"The pane presented {presented.Count} of {frames} frames of {input}.");
            return new { mode = "focus-trace", input, frames = presented };
        });

    /// <summary>Traces a file through the panes: it is shown on every pane and the signal trace stops after the given frames.</summary>
    internal async void StartFileTraceAsync(string input, int frames, bool transparentQuadrant)
    {
        await workspaceReady.Task;
        try
        {
            var inputId = input.Contains(':') && catalog.Inputs.Any(candidate => candidate.Id == input) ? input : await RegisterFileAsync(input);
            if (transparentQuadrant && EditionPolicy.AllowsScope(AppLicensing.Edition, "quad-balance"))
                AddPane("quad-balance", inputId, null, selectedWorkspace, null);
            foreach (var pane in VisiblePanes()) pane.SelectInput(inputId);
            if (frames <= 0 || VisiblePanes().FirstOrDefault() is not { } first) return;
            var start = first.LastDrawnSequence;
            await WaitForAsync(() => first.LastDrawnSequence - start >= frames, TimeSpan.FromMinutes(10), "The traced file stopped before the frame count.");
        }
        catch (Exception ex) { StatusText.Text = "File trace: " + ex.Message; }
        finally { if (frames > 0) SignalPathTrace.Stop(); }
    }

    private async Task<string> RegisterFileAsync(string path)
    {
        if (providers is null || !AppLicensing.CanUseLocation(path))
            throw new InvalidOperationException($"Playing files is not included in the {AppLicensing.EditionDisplayName} edition.");
        var inputId = "media:" + providers.Media.Register(path).Id;
        await catalog.RefreshProviderAsync(providers.Media.Id);
        RefreshInputs();
        return inputId;
    }

    private async Task SelectTestInputAsync(ScopePane pane, string input)
    {
        var inputId = catalog.Inputs.Any(candidate => candidate.Id == input) ? input : await RegisterFileAsync(input);
        pane.SelectInput(inputId);
        await WaitForAsync(() => pane.InputId == inputId, TimeSpan.FromSeconds(10), $"The pane did not select {input}.");
    }

    /// <summary>Runs an output over the workspace for a while and reports what it sent.</summary>
    private async Task<object> TrialOutputAsync(OutputConfiguration entry, TimeSpan length)
    {
        var session = await StartOutputAsync(entry);
        try
        {
            await Task.Delay(length);
            if (session.Error is { } error) throw new InvalidOperationException($"{entry.DestinationName}: {error}");
            if (session.SentFrames == 0) throw new InvalidOperationException($"{entry.DestinationName} sent no frames.");
            return Trial(entry, session);
        }
        finally { await StopOutputAsync(entry); }
    }

    private static object Trial(OutputConfiguration entry, OutputSession session) => new
    {
        output = entry.DestinationName, entry.FormatId, sentFrames = session.SentFrames, performance = session.Performance,
        cadence = session.SubmissionCadence, readback = session.ReadbackStatistics, session.UsesPipelinedReadback
    };

    private static OutputConfiguration TestOutput(string destination, string name, string format = "1920x1080:30000/1001") => new()
    {
        DestinationId = destination, DestinationName = name, FormatId = format, NdiName = name, OmtName = name, ZenvarexName = name
    };

    /// <summary>Sends the workspace over OMT and receives it back through the OMT input.</summary>
    internal void RunOmtSmokeAsync(string output) => RunTestMode("omt-smoke", Path.Combine(output, "omt-smoke.json"), async () =>
    {
        var name = "Broadcast Monitor OMT smoke " + Environment.ProcessId;
        var entry = TestOutput("omt:sender", name);
        var session = await StartOutputAsync(entry);
        try
        {
            VideoInputDescriptor? received = null;
            await WaitForAsync(() =>
            {
                _ = catalog.RefreshProviderAsync(providers!.Omt.Id);
                received = catalog.Inputs.FirstOrDefault(input => input.ProviderId == "omt" && input.DisplayName.Contains(name, StringComparison.Ordinal));
                return received is not null;
            }, TimeSpan.FromSeconds(20), "The OMT sender was not discovered by the OMT input.");
            return new { mode = "omt-smoke", sent = Trial(entry, session), received = await ReceiveAsync(received!) };
        }
        finally { await StopOutputAsync(entry); }
    });

    /// <summary>Opens an input and counts the frames with signal it delivers in three seconds.</summary>
    private async Task<object> ReceiveAsync(VideoInputDescriptor input)
    {
        await using var route = await sessions.AcquireAsync(input);
        using var metadata = route.Frames.SubscribeMetadata();
        var frames = 0;
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed < TimeSpan.FromSeconds(3))
        {
            await Task.Delay(100);
            if (metadata.Drain(out _) is { } samples) frames += samples.Count(sample => sample.HasSignal);
        }
        if (frames == 0) throw new InvalidOperationException($"{input.DisplayName} delivered no picture.");
        return new { input = input.Id, frames, state = route.Status.State.ToString() };
    }

    /// <summary>An output of one pane, switched to a direct input and back while it keeps sending.</summary>
    internal void RunOutputSourceSmokeAsync(string output) => RunTestMode("output-source-smoke", Path.Combine(output, "output-source-smoke.json"), async () =>
    {
        var pane = VisiblePanes().FirstOrDefault() ?? throw new InvalidOperationException("The workspace has no scope to send.");
        var entry = TestOutput("ndi:sender", "Broadcast Monitor source smoke " + Environment.ProcessId);
        entry.ScopePaneId = pane.OutputPaneId!;
        var session = await StartOutputAsync(entry);
        try
        {
            var steps = new List<object>();
            foreach (var (workspace, paneId, input) in new[] { (0, pane.OutputPaneId!, ""), (0, "", DefaultInput), (selectedWorkspace, "", "") })
            {
                if (steps.Count > 0) await RerouteOutputAsync(entry, workspace, paneId, input);
                var before = session.SentFrames;
                await Task.Delay(TimeSpan.FromSeconds(2));
                if (session.SentFrames <= before) throw new InvalidOperationException($"The output stopped sending after switching to {paneId}{input}.");
                steps.Add(new { paneId, input, workspace, sent = session.SentFrames - before, source = session.VideoSourceState });
            }
            return new { mode = "output-source-smoke", steps };
        }
        finally { await StopOutputAsync(entry); }
    });

    /// <summary>An output keeps its own cadence while the window's thread is busy.</summary>
    internal void RunOutputThreadSmokeAsync(string output) => RunTestMode("output-thread-smoke", Path.Combine(output, "output-thread-smoke.json"), async () =>
    {
        var entry = TestOutput("ndi:sender", "Broadcast Monitor thread smoke " + Environment.ProcessId);
        var session = await StartOutputAsync(entry);
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(2));
            var before = session.SentFrames;
            // The window's thread is held for a second; the output thread must go on sending.
            Thread.Sleep(TimeSpan.FromSeconds(1));
            var during = session.SentFrames - before;
            if (during < 10) throw new InvalidOperationException($"The output sent {during} frames while the window's thread was busy.");
            await Task.Delay(TimeSpan.FromSeconds(1));
            return new { mode = "output-thread-smoke", sentWhileBusy = during, trial = Trial(entry, session) };
        }
        finally { await StopOutputAsync(entry); }
    });

    /// <summary>Two outputs at once: the workspace on one, a direct input on the other, each sending its own frames.</summary>
    internal void RunSeparateSourcesSmokeAsync(string output) => RunTestMode("separate-sources-smoke", Path.Combine(output, "separate-sources-smoke.json"), async () =>
    {
        var workspace = TestOutput("ndi:sender", "Broadcast Monitor workspace smoke " + Environment.ProcessId);
        var direct = TestOutput("omt:sender", "Broadcast Monitor input smoke " + Environment.ProcessId);
        direct.VideoInputId = DefaultInput;
        var first = await StartOutputAsync(workspace);
        try
        {
            var second = await StartOutputAsync(direct);
            await Task.Delay(TimeSpan.FromSeconds(3));
            if (first.SentFrames == 0 || second.SentFrames == 0) throw new InvalidOperationException("One of the two outputs sent no frames.");
            return new { mode = "separate-sources-smoke", workspace = Trial(workspace, first), input = Trial(direct, second) };
        }
        finally
        {
            await StopOutputAsync(direct);
            await StopOutputAsync(workspace);
        }
    });

    /// <summary>Drives the LUT Builder through its own checks; screenshots go to the folder.</summary>
    internal void RunLutBuilderSmokeAsync(string output) => RunTestMode("lut-builder-smoke", Path.Combine(output, "lut-builder-smoke.json"), async () =>
    {
        if (!EditionPolicy.AllowsLut(AppLicensing.Edition)) throw new InvalidOperationException("The LUT Builder needs an edition with LUTs.");
        var builder = NewLutBuilder();
        builder.Show();
        try { await builder.RunSmokeTestAsync(output, catalog.Inputs); }
        finally { await builder.CloseAfterDocumentationAsync(); }
        return new { mode = "lut-builder-smoke", screenshots = output };
    });

    /// <summary>Publishes the workspace as a ZENVAREX Transport source and receives it through the ZENVAREX input.</summary>
    internal void RunZenvarexTransportSmokeAsync(string output) => RunTestMode("zenvarex-transport-smoke", Path.Combine(output, "zenvarex-transport-smoke.json"), async () =>
    {
        var id = Guid.NewGuid();
        var entry = TestOutput("zenvarex:" + id.ToString("N"), "Broadcast Monitor ZENVAREX smoke " + Environment.ProcessId);
        var session = await StartOutputAsync(entry);
        try
        {
            VideoInputDescriptor? received = null;
            await WaitForAsync(() =>
            {
                _ = catalog.RefreshProviderAsync(providers!.Zenvarex.Id);
                received = catalog.Inputs.FirstOrDefault(input => ZenvarexRouting.SourceIds([input.Id]).Contains(id));
                return received is not null;
            }, TimeSpan.FromSeconds(20), "The ZENVAREX source was not discovered by the ZENVAREX input.");
            return new { mode = "zenvarex-transport-smoke", sent = Trial(entry, session), received = await ReceiveAsync(received!) };
        }
        finally { await StopOutputAsync(entry); }
    });

    /// <summary>Measures output cost per format, over NDI or the first DeckLink output.</summary>
    internal void RunOutputBenchmarkAsync(string directory, bool decklink) => RunTestMode("output-benchmark", Path.Combine(directory, "output-benchmark.json"), async () =>
    {
        var destination = decklink
            ? new BroadcastMonitor.DeckLink.DeckLinkOutputProvider().Discover().FirstOrDefault()?.Id ?? throw new InvalidOperationException("No DeckLink output was found.")
            : "ndi:sender";
        List<object> trials = [];
        foreach (var format in new[] { "1920x1080:30000/1001", "3840x2160:30000/1001" })
            trials.Add(await TrialOutputAsync(TestOutput(destination, "Broadcast Monitor benchmark " + Environment.ProcessId, format), TimeSpan.FromSeconds(10)));
        return new { mode = "output-benchmark", destination, performance = CapturePerformanceSnapshot(), trials };
    });

    /// <summary>Sends the workspace over NDI for five seconds and saves a picture of what was sent.</summary>
    internal void RunOutputSmokeAsync(string directory) => RunTestMode("output-smoke", Path.Combine(directory, "output-smoke.json"), async () =>
    {
        var entry = TestOutput("ndi:sender", "Broadcast Monitor smoke " + Environment.ProcessId);
        var session = await StartOutputAsync(entry);
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(5));
            if (session.SentFrames == 0) throw new InvalidOperationException(session.Error ?? "The output sent no frames.");
            Directory.CreateDirectory(directory);
            await File.WriteAllBytesAsync(Path.Combine(directory, "output-smoke.png"), await session.CapturePreviewAsync());
            return new { mode = "output-smoke", trial = Trial(entry, session) };
        }
        finally { await StopOutputAsync(entry); }
    });

    /// <summary>Shows the first capture device (card, camera or webcam) on every pane, for the performance benchmark.</summary>
    internal void UseFirstHardwareInputForAllPanes()
    {
        var input = catalog.Inputs.FirstOrDefault(candidate => candidate.HasVideo && candidate.IsCompatible &&
            SourceSelector.Category(candidate) is "Capture devices" or "Webcams");
        if (input is null) return;
        foreach (var pane in panes) pane.SelectInput(input.Id);
    }

    /// <summary>What the panes, outputs and measured operations are doing now.</summary>
    internal object CapturePerformanceSnapshot() => new
    {
        panes = panes.Select(pane => new { pane.ModuleId, pane.InputId, performance = pane.PerformanceText, presented = pane.LastDrawnSequence }).ToArray(),
        outputs = outputs.Select(pair => Trial(pair.Value, pair.Key)).ToArray(),
        operations = OperationPerformanceCollector.Shared.Snapshot()
    };
}

/*
 * Starts and stops the WPF application. OnStartup works through the command-line switches in a
 * fixed order: a website-capture run exits early, then come diagnostic options, the AJA inventory
 * dump, trace files, the single-instance handoff, crash hooks, licensing and settings. The main
 * window is built next, and after its first render the startup object-selection model loads and
 * any test or benchmark switch is handed to the window. Launch URLs that arrive before MainWindow
 * is set are queued and replayed later. objectSegmenter and startupObjectSelection are shared by
 * the startup loader, ActivateObjectSelection and OnExit, which disposes the model and stops the
 * process-wide services.
 */
using BroadcastMonitor.CommonInputs;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;
using System.Windows.Threading;
using BroadcastMonitor.Aja;
using BroadcastMonitor.Atem;
using BroadcastMonitor.Segmentation;
using ErrorReporting;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Windows;

namespace BroadcastMonitor.App;

/// <summary>
/// Composition root: owns startup order (single-instance handoff → crash capture
/// → diagnostics/licensing → window), the app-level inference/log/transport
/// singletons, NDI runtime deployment, and test-mode switches. Diagnostics
/// launches skip licensing, diagnostics-daily writes, and the speech catalog.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Indented output, used here only when the performance benchmark writes its JSON result.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };
    /// <summary>
    /// Holds launch URLs received through the single-instance callback before MainWindow is
    /// assigned; OnStartup replays them in arrival order after the crash-report prompt.
    /// </summary>
    private readonly List<string> deferredLaunchUrls = [];
    private SpeechCatalogRefresh? speechCatalogRefresh;
    private ProcessResourceJournal? resourceJournal;
    private BackgroundPerformanceCollection? performanceCollection;
    private MobileSamSegmenter? objectSegmenter;
    /// <summary>
    /// Set only while LoadStartupObjectSelectionAsync runs. ActivateObjectSelection and OnExit
    /// cancel it, so a model published later from elsewhere is never overwritten by the startup
    /// load.
    /// </summary>
    private CancellationTokenSource? startupObjectSelection;

    private void StartSpeechCatalogRefresh(AiSpeechService service)
    {
        // The ??= means a repeated call keeps the existing refresh instead of starting a second
        // one.
        speechCatalogRefresh ??= new SpeechCatalogRefresh(service);
    }

    private void StopSpeechCatalogRefresh()
    {
        speechCatalogRefresh?.Dispose();
        speechCatalogRefresh = null;
    }

    internal bool ObjectSelectionModelPending
    {
        get
        {
            // Reads the field once, so the null test and the cancellation test see the same
            // instance even if the loader clears the field in between.
            var cancellation = startupObjectSelection;
            return cancellation is not null && !cancellation.IsCancellationRequested;
        }
    }

    /// <summary>
    /// True for test-harness sessions or when the command line names a model directory.
    /// </summary>
    internal bool ObjectSelectionLaunchOverride { get; private set; }

    internal bool HasObjectSelectionModel => objectSegmenter is not null;

    /// <summary>
    /// Because this is async void, each await hands the dispatcher back, so the window can render
    /// while the rest of startup continues.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        // This check comes before any other startup work, so a capture run never touches settings
        // or the single-instance handoff; it runs as the licensed edition, once licensing's first
        // check is done.
        if (e.Args.Contains("--website-screenshots"))
        {
            // A website-capture run can crash the renderer or close a windows;
            // never let that tear the process down mid-shutdown, which has left
            // the runner's shutdown wait hanging.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // The capture run waits for licensing's first check, and the runner's result becomes
            // the process exit code.
            AppLicensing.Start();
            await AppLicensing.InitialCheck;
            performanceCollection = new();
            Shutdown(await WebsiteCaptureRunner.RunAsync(e.Args));
            return;
        }
        StartupTiming.Mark("Application startup entered");

        var speech = new AiSpeechService(new AiCredentialStore(), AiChatClient.SharedHttp, catalogCache: SpeechVoiceCatalogCache.Default);
        TextToSpeechServices.Cloud = speech;
        // Warms the voice catalog on the thread pool so the UI thread is not blocked by the
        // provider call.
        _ = Task.Run(() =>
        {
            try { speech.GetVoices(); }
            catch (Exception) { } // Provider ids stay available and refreshes retry later.
        });
        // Text to speech's default-voice option resolves the saved default from
        // the same catalog the pane and the settings view save to.
        TextToSpeechServices.LoadSavedDefaults = () => ScopeDefaultsFile.LoadSpeechDefaults(null);
        DiagnosticLaunchOptions diagnostics;
        try
        {
            // An ArgumentException from either Parse or Apply shows the message and exits with
            // code 1 before any instance handoff.
            diagnostics = DiagnosticLaunchOptions.Parse(e.Args);
            diagnostics.Apply();
        }
        catch (ArgumentException ex)
        {
            MessageBox.Show(ex.Message, "Diagnostic options", MessageBoxButton.OK, MessageBoxImage.Warning);
            Shutdown(1);
            return;
        }

        // For example, "--aja-diagnostics out.json" writes to out.json, while a bare
        // "--aja-diagnostics" writes BroadcastMonitor-AJA.json on the desktop. Either way the
        // process exits without showing a window.
        var ajaInventoryIndex = Array.IndexOf(e.Args, "--aja-diagnostics");
        if (ajaInventoryIndex >= 0)
        {
            try
            {
                await File.WriteAllTextAsync(
                    ajaInventoryIndex + 1 < e.Args.Length
                        ? e.Args[ajaInventoryIndex + 1]
                        : Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                            "BroadcastMonitor-AJA.json"),
                    BroadcastMonitor.Aja.AjaDiagnostics.InventoryJson());
                Shutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not save AJA diagnostics: " + ex.Message, "AJA diagnostics");
                Shutdown(1);
            }
            return;
        }
        var traceArgumentIndex = Array.IndexOf(e.Args, "--trace-file");
        var focusTraceArgumentIndex = Array.IndexOf(e.Args, "--focus-trace");
        if (focusTraceArgumentIndex < 0)
            focusTraceArgumentIndex = Array.IndexOf(e.Args, "--focus-trace-lite");
        // Needs at least two values after the switch. The signal log goes to signal.log inside the
        // first value, and "--focus-trace-lite" suppresses it.
        if (focusTraceArgumentIndex >= 0
            && focusTraceArgumentIndex + 2 < e.Args.Length
            && !e.Args.Contains("--focus-trace-lite"))
            SignalPathTrace.Start(Path.Combine(e.Args[focusTraceArgumentIndex + 1], "signal.log"));
        // With "--trace-file clip.mov trace.log", the signal trace is written to trace.log;
        // clip.mov and an optional frame count are used later by StartFileTraceAsync.
        if (traceArgumentIndex >= 0 && traceArgumentIndex + 2 < e.Args.Length)
            SignalPathTrace.Start(e.Args[traceArgumentIndex + 2]);
        var diagnosticSessionIsolated = diagnostics.IsTestHarness;
        ObjectSelectionLaunchOverride = diagnosticSessionIsolated
            || diagnostics.ObjectSelectionModelDirectory is not null;
        try
        {
            // The ".Diagnostic" suffix keeps test-harness sessions apart from a normal running
            // instance. Forwarded URLs are marshalled onto the UI thread, and a false result ends
            // this process with exit code 0.
            if (!AppProtocol.Start(e.Args,
                    value => Dispatcher.BeginInvoke(new Action(() => ReceiveLaunchUrl(value))),
                    diagnosticSessionIsolated ? ".Diagnostic" : ""))
            {
                Shutdown(); return;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Could not contact the running Broadcast Monitor instance. " + ex.Message,
                "Broadcast Monitor",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            Shutdown(1);
            return;
        }
        StartupTiming.Mark("Single instance ready");
        // Crash capture: an exception nothing handled is kept as a pending report, offered at the
        // next start, and the process still ends as a failure.
        if (!diagnosticSessionIsolated)
        {
            DispatcherUnhandledException += (_, args) => CaptureCrash(args.Exception);
            // ExceptionObject can be something other than an Exception; the cast then yields null
            // and CaptureCrash ignores it.
            AppDomain.CurrentDomain.UnhandledException += (_, args) => CaptureCrash(args.ExceptionObject as Exception);
        }

        if (!diagnosticSessionIsolated)
            SupportDiagnostics.Start();
        // Created for every launch that gets this far, including diagnostic sessions.
        performanceCollection = new();
        if (diagnostics.ResourceLog)
            resourceJournal = ProcessResourceJournal.StartDefault();
        if (diagnostics.SignalTracePath is not null)
        {
            // Only file and access failures are turned into a warning; startup then continues
            // without the trace.
            try { SignalPathTrace.Start(diagnostics.SignalTracePath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                MessageBox.Show(
                    "Could not start the requested signal trace.\n" + ex.Message,
                    "Signal trace",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        StartupTiming.Mark("Licensing initialization starting");
        AppLicensing.Start();
        StartupTiming.Mark("Licensing initialization returned");
        // Resolved with the startup settings load below: the same settings
        // drive object selection and face-backend selection.
        (string Directory, int Model, bool Required)? objectSelection = null;
        try
        {
            var startupSettings = new AppSettings();
            // Isolated sessions keep default settings, and a settings file that fails to load also
            // falls back to defaults silently.
            if (!diagnosticSessionIsolated)
                try { startupSettings = AppSettings.Load(AppSettings.FilePath); } catch { }
            StartupTiming.Mark("Startup settings loaded");
            ObjectSelectionServices.PauseOnSelection = startupSettings.ObjectSelection.PauseOnSelection;
            BroadcastMonitor.Scopes.FacesDetector.Backend = BackendCalibration.ResolveManual(
                startupSettings.FaceBackend, startupSettings.PreferIntelNpuForFaces);
            objectSelection = ObjectSelectionSettings.ResolveStartup(diagnostics, startupSettings);
        }
        catch (Exception ex)
        {
            // A model directory given on the command line makes the failure fatal; otherwise the
            // app continues without the model.
            var required = diagnostics.ObjectSelectionModelDirectory is not null;
            MessageBox.Show("Could not load the local object-selection model.\n"
                + ex.Message
                + (required ? "" : "\nThe app will continue without object selection. Repair or disable it in App settings."),
                "Object selection",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            if (required) { Shutdown(1); return; }
        }
        if (!diagnosticSessionIsolated)
        {
            AutoSelectPausedModel.Restore();
            ShotPoseModel.Restore();
        }
        StartupTiming.Mark("Optional model configuration resolved");
        // The base call runs only after object-selection and face-backend configuration is
        // settled, so the window is constructed with those services already configured.
        base.OnStartup(e);
        StartupTiming.Mark("Main window construction starting");
        var window = new MainWindow(diagnosticSessionIsolated);
        StartupTiming.Mark("Main window constructed");
        MainWindow = window;
        window.Show();
        StartupTiming.Mark("Main window show returned");
        await window.FirstRender;
        StartupTiming.Mark("Main window first render returned");
        // Stops here if the user closed the window or shutdown began during the first render.
        if (Dispatcher.HasShutdownStarted || !window.IsVisible) return;
        if (!diagnosticSessionIsolated)
            StartSpeechCatalogRefresh(speech);
        // The model loads after the window is on screen: object and face
        // selection then behave exactly as they do from the panes, and a
        // failure here is a warning rather than a startup fault.
        if (objectSelection is { } selection)
        {
            // A required model is awaited before any test switch runs. An optional one loads in
            // the background, and the loader reports its own errors.
            var loading = LoadStartupObjectSelectionAsync(window, selection);
            if (selection.Required)
                await loading;
            if (Dispatcher.HasShutdownStarted || !window.IsVisible) return;
        }
        string? protocolRegistrationFailure = null;
        if (!diagnosticSessionIsolated)
        {
            // Registration runs on the thread pool. A failure is only recorded here and shown
            // after the crash prompt and any launch URLs.
            try { await Task.Run(AppProtocol.Register); }
            catch (Exception ex) { protocolRegistrationFailure = ex.Message; }
        }
        // Each test switch below hands control to the window and returns. That skips updates, the
        // crash-report prompt, launch URLs and the protocol registration warning.
        if (e.Args.Contains("--test-unhandled-exception"))
        {
            window.RunUnhandledExceptionTestAsync();
            return;
        }
        var focusTraceIndex = Array.IndexOf(e.Args, "--focus-trace");
        if (focusTraceIndex >= 0 && focusTraceIndex + 2 < e.Args.Length)
        {
            // With "--focus-trace dir name 120" it traces 120 frames; a missing or non-numeric
            // fourth value gives 90.
            window.RunFocusTraceAsync(
                e.Args[focusTraceIndex + 1], e.Args[focusTraceIndex + 2],
                focusTraceIndex + 3 < e.Args.Length
                    && int.TryParse(e.Args[focusTraceIndex + 3], out var focusFrames)
                    ? focusFrames : 90);
            return;
        }
        var sourceSmokeTestIndex = Array.IndexOf(e.Args, "--output-source-smoke-test");
        var omtSmokeTestIndex = Array.IndexOf(e.Args, "--omt-smoke-test");
        // Checked before the output-source switch, so if both are given only the OMT smoke test
        // runs.
        if (omtSmokeTestIndex >= 0 && omtSmokeTestIndex + 1 < e.Args.Length)
        {
            window.RunOmtSmokeAsync(e.Args[omtSmokeTestIndex + 1]);
            return;
        }
        if (sourceSmokeTestIndex >= 0 && sourceSmokeTestIndex + 1 < e.Args.Length)
        {
            window.RunOutputSourceSmokeAsync(e.Args[sourceSmokeTestIndex + 1]);
            return;
        }
        var outputThreadSmokeTestIndex = Array.IndexOf(e.Args, "--output-thread-smoke-test");
        if (outputThreadSmokeTestIndex >= 0 && outputThreadSmokeTestIndex + 1 < e.Args.Length)
        {
            window.RunOutputThreadSmokeAsync(e.Args[outputThreadSmokeTestIndex + 1]);
            return;
        }
        var separateSourcesSmokeTestIndex = Array.IndexOf(e.Args, "--separate-sources-smoke-test");
        if (separateSourcesSmokeTestIndex >= 0 && separateSourcesSmokeTestIndex + 1 < e.Args.Length)
        {
            window.RunSeparateSourcesSmokeAsync(e.Args[separateSourcesSmokeTestIndex + 1]);
            return;
        }
        var lutBuilderSmokeTestIndex = Array.IndexOf(e.Args, "--lut-builder-smoke-test");
        if (lutBuilderSmokeTestIndex >= 0 && lutBuilderSmokeTestIndex + 1 < e.Args.Length)
        {
            window.RunLutBuilderSmokeAsync(e.Args[lutBuilderSmokeTestIndex + 1]);
            return;
        }
        var zenvarexTransportSmokeTestIndex = Array.IndexOf(e.Args, "--zenvarex-transport-smoke-test");
        if (zenvarexTransportSmokeTestIndex >= 0 && zenvarexTransportSmokeTestIndex + 1 < e.Args.Length)
        {
            window.RunZenvarexTransportSmokeAsync(e.Args[zenvarexTransportSmokeTestIndex + 1]);
            return;
        }
        var traceTransparentQuadrant = e.Args.Contains("--trace-quad-balance");
        if (traceArgumentIndex >= 0 && traceArgumentIndex + 2 < e.Args.Length)
        {
            // Unlike the smoke tests, this does not return, so normal startup continues alongside
            // the trace. A missing or non-numeric frame count passes 0.
            window.StartFileTraceAsync(
                e.Args[traceArgumentIndex + 1],
                traceArgumentIndex + 3 < e.Args.Length
                    && int.TryParse(e.Args[traceArgumentIndex + 3], out var traceFrames)
                    ? traceFrames : 0,
                traceTransparentQuadrant);
        }
        if (!diagnosticSessionIsolated)
        {
            window.StartUpdates();
            try
            {
                // Delete removes the pending report, and any other choice keeps it. Review
                // additionally opens the bug report window. A report that fails to parse as JSON
                // is skipped silently.
                if (CrashStore.ReadPending() is { } crashReport)
                {
                    var reminder = new CrashReportReminderDialog { Owner = window };
                    reminder.ShowDialog();
                    if (reminder.Choice == CrashReportChoice.Delete)
                        CrashStore.Delete(crashReport);
                    else
                        CrashStore.Keep(crashReport);
                    if (reminder.Choice == CrashReportChoice.Review)
                        new BugReportWindow(crashReport, dailyDiagnostics: false,
                            AppLicensing.ReportContact) { Owner = window }.ShowDialog();
                }
            }
            catch (IOException ex)
            {
                MessageBox.Show(window,
                    "The saved crash report could not be read or updated. It may be offered again on the next launch.\n"
                    + ex.Message,
                    "Saved crash report",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (UnauthorizedAccessException ex)
            {
                MessageBox.Show(window,
                    "The saved crash report could not be read or updated. Check access to its local folder.\n"
                    + ex.Message,
                    "Saved crash report",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (JsonException) { }
        }
        // MainWindow is already set at this point, so the value goes straight to the window.
        // Queued values follow, in the order they arrived.
        ReceiveLaunchUrl(LaunchUrl.FromArguments(e.Args));
        foreach (var value in deferredLaunchUrls)
            window.ReceiveLaunchUrl(value);
        deferredLaunchUrls.Clear();
        if (protocolRegistrationFailure is not null)
        {
            MessageBox.Show(window,
                "Could not register djpmonitor:// links for this Windows user. " + protocolRegistrationFailure,
                "Broadcast Monitor",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        var benchmarkIndex = Array.IndexOf(e.Args, "--output-benchmark");
        var decklink = e.Args.Contains("--output-benchmark-decklink");
        // The DeckLink switch wins if both are present, and it is passed on as the decklink flag.
        if (decklink) benchmarkIndex = Array.IndexOf(e.Args, "--output-benchmark-decklink");
        if (benchmarkIndex >= 0)
        {
            // A bare switch writes to an "output-benchmark" folder next to the executable.
            var output = benchmarkIndex + 1 < e.Args.Length ? e.Args[benchmarkIndex + 1] : Path.Combine(AppContext.BaseDirectory, "output-benchmark");
            window.RunOutputBenchmarkAsync(output, decklink); return;
        }
        var smokeIndex = Array.IndexOf(e.Args, "--output-smoke-test");
        if (smokeIndex >= 0)
        {
            var output = smokeIndex + 1 < e.Args.Length ? e.Args[smokeIndex + 1] : Path.Combine(AppContext.BaseDirectory, "output-smoke");
            window.RunOutputSmokeAsync(output); return;
        }
        // Matched case-insensitively, unlike most switches above. The run is not awaited, so
        // OnStartup returns while it waits for the workspace.
        var performanceBenchmarkIndex = Array.FindIndex(e.Args,
            value => value.Equals("--performance-benchmark", StringComparison.OrdinalIgnoreCase));
        if (performanceBenchmarkIndex >= 0)
        {
            var output = performanceBenchmarkIndex + 1 < e.Args.Length
                ? e.Args[performanceBenchmarkIndex + 1]
                : Path.Combine(AppContext.BaseDirectory, "performance-benchmark.json");
            _ = RunPerformanceBenchmarkAsync(window, output);
            return;
        }
        if (e.Args.Contains("--smoke-test", StringComparer.OrdinalIgnoreCase))
        {
            // The smoke test closes the window after 3 seconds.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            timer.Tick += (_, _) => { timer.Stop(); window.Close(); };
            timer.Start();
        }
    }

    private static void CaptureCrash(Exception? exception)
    {
        // A null value, from a non-Exception crash object, is ignored.
        if (exception is null) return;
        try
        {
            // Stores the innermost exception's message as a summary alongside the full ToString.
            // Only file and access failures are swallowed; any other failure while saving
            // propagates out of the handler.
            CrashStore.Save(new CrashReport(Guid.NewGuid().ToString("N"), DateTimeOffset.Now, ProductVersion.Current,
                exception.GetBaseException().Message, exception.ToString()));
            DiagnosticLog.Write("Session", "Unhandled exception", exception);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private void ReceiveLaunchUrl(string value)
    {
        // When no window exists yet, blank values are dropped instead of queued.
        if (MainWindow is MainWindow window) window.ReceiveLaunchUrl(value);
        else if (!string.IsNullOrWhiteSpace(value)) deferredLaunchUrls.Add(value);
    }

    private async Task LoadStartupObjectSelectionAsync(MainWindow window,
        (string Directory, int Model, bool Required) selection)
    {
        // The using scope disposes this source only after the finally block has cleared the field.
        using var cancellation = new CancellationTokenSource();
        startupObjectSelection = cancellation;
        MobileSamSegmenter? loaded = null;
        StartupTiming.Mark("Object selection model loading");
        try
        {
            // The value -2 takes the profiled load path. That path first waits for the window's
            // calibration preparation and picks the inference device from the encoder file in the
            // model directory.
            if (selection.Model == -2)
            {
                await window.CalibrationPreparation;
                cancellation.Token.ThrowIfCancellationRequested();
                loaded = await ProfiledMobileSam.LoadAsync(selection.Directory,
                    InferenceDevices.Selected(Path.Combine(selection.Directory, "mobile_sam_image_encoder.onnx")),
                    cancellation.Token);
            }
            else
                loaded = await MobileSamSegmenter.LoadAsync(selection.Directory, selection.Model, cancellation.Token);
            // If the load was cancelled or the window closed, the result is not published, and the
            // finally block disposes it.
            if (cancellation.IsCancellationRequested || Dispatcher.HasShutdownStarted || !window.IsVisible) return;
            // Clearing loaded hands ownership to ActivateObjectSelection, so the finally block
            // does not dispose a published model. Activation also cancels this method's own token,
            // which makes ObjectSelectionModelPending report false from here on.
            var next = loaded;
            loaded = null;
            ActivateObjectSelection(next);
            StartupTiming.Mark("Object selection model ready");
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Errors after cancellation or window close are dropped without a dialog.
            if (cancellation.IsCancellationRequested || Dispatcher.HasShutdownStarted || !window.IsVisible) return;
            MessageBox.Show(window,
                "Could not load the local object-selection model.\n"
                + ex.Message
                + (selection.Required
                    ? ""
                    : "\nThe app will continue without object selection. Repair or disable it in App settings."),
                "Object selection",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            if (selection.Required)
                Shutdown(1);
        }
        finally
        {
            // Clears the field only if it still points at this load's source.
            if (ReferenceEquals(startupObjectSelection, cancellation))
                startupObjectSelection = null;
            if (loaded is not null)
                await DisposeObjectSelectionAsync(loaded);
        }
    }

    /// <summary>
    /// Cancels any startup load first, so a late startup result cannot replace this one. Passing
    /// null turns object selection off.
    /// </summary>
    internal void ActivateObjectSelection(MobileSamSegmenter? next)
    {
        startupObjectSelection?.Cancel();
        var previous = objectSegmenter;
        // A new configuration is usable before old native sessions close.
        objectSegmenter = next;
        ObjectSelectionServices.Segmenter = next;
        // The old model is disposed without awaiting, so the caller does not wait for its native
        // sessions to close.
        if (previous is not null)
            _ = DisposeObjectSelectionAsync(previous);
    }

    internal static async Task DisposeObjectSelectionAsync(MobileSamSegmenter model)
    {
        // Padded-out-edge calibration can hold the encoder session for shutdown.
        try { await Task.Run(async () => await model.DisposeAsync()).ConfigureAwait(false); }
        // One stale native session must not terminate a running workspace.
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceError("Could not dispose object selection model: {0}", ex);
        }
    }

    /// <summary>
    /// Order matters here. The startup load is cancelled and the segmenter unpublished before the
    /// model is disposed. The diagnostic log stops last, so the exit-code line is still written.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        StopSpeechCatalogRefresh();
        startupObjectSelection?.Cancel();
        ObjectSelectionServices.Segmenter = null;
        var model = objectSegmenter;
        if (model is null)
        {
            // Startup loading owns and disposes an unpublished model.
        }
        else
        {
            // Disposal is synchronous, so the model is closed before the services below stop.
            try { model.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
            // Exit must remain clean after an already-captured model fault;
            // every other disposal fault propagates.
            catch (InvalidOperationException)
            when (model.ReusabilityDrainPendingException is not null) { }
        }
        performanceCollection?.Dispose();
        resourceJournal?.Dispose();
        ThumbnailWorker.Stop();
        LutFrameProcessor.Shutdown();
        SignalPathTrace.Stop();
        AppProtocol.Stop();
        // Blocks until licensing has stopped.
        AppLicensing.StopAsync().GetAwaiter().GetResult();
        DiagnosticLog.Write("Session", $"Exited with code {e.ApplicationExitCode}");
        DiagnosticLog.StopAsync().GetAwaiter().GetResult();
        base.OnExit(e);
    }

    /// <summary>
    /// Polls every 100 ms until the workspace is ready, switches every pane to the first hardware
    /// input, and lets things settle for 5 seconds. It then samples CPU over 10 seconds.
    /// </summary>
    private static async Task RunPerformanceBenchmarkAsync(MainWindow window, string outputPath)
    {
        while (!window.IsWorkspaceReady) await Task.Delay(100);
        window.UseFirstHardwareInputForAllPanes();
        await Task.Delay(TimeSpan.FromSeconds(5));
        using var process = Process.GetCurrentProcess();
        var cpuStart = process.TotalProcessorTime;
        var started = Stopwatch.GetTimestamp();
        await Task.Delay(TimeSpan.FromSeconds(10));
        var elapsed = Stopwatch.GetElapsedTime(started).TotalSeconds;
        var cpu = (process.TotalProcessorTime - cpuStart).TotalSeconds;
        // CPU is a share of all cores: 4 s of processor time over 10 s on 8 cores gives 4 / (10 ×
        // 8) × 100 = 5 %.
        var result = new { durationSeconds = elapsed, cpuPercentOfMachine = cpu / (elapsed * Environment.ProcessorCount) * 100, processorCount = Environment.ProcessorCount, workingSetBytes = process.WorkingSet64, performance = window.CapturePerformanceSnapshot() };
        // Creates the output folder if needed, writes the result, then closes the window.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        await File.WriteAllTextAsync(outputPath, JsonSerializer.Serialize(result, SerializerOptions));
        window.Close();
    }
}

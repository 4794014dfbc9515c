using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using BroadcastMonitor.CommonInputs;
using BroadcastMonitor.Core;
using BroadcastMonitor.Core.Switching;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

/// <summary>
/// The workspace window and the program's composition: it builds the input catalog from every
/// provider, the shared input sessions over it, the workspace of scope panes, the outputs, the
/// switcher tally, the control API and the updater, and opens the program's other windows.
/// </summary>
public partial class MainWindow
{
    private readonly bool isolated;
    /// <summary>A documentation workspace: given catalog and sessions, nothing read from or saved to the user's files.</summary>
    private readonly bool documentation;
    private readonly string dataDirectory;
    private readonly ProgramProviders? providers;
    private readonly InputCatalog catalog;
    private readonly InputSessionCoordinator sessions;
    private readonly SonyCredentialStore sonyCredentials = new();
    private readonly SourceTallyService tally = new();
    private readonly SourceThumbnails thumbnails = new();
    private readonly ColorInspectorTargets colorTargets = new();
    private readonly TaskCompletionSource firstRender = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource workspaceReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly DispatcherTimer statusTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly HardwareProfiles hardwareProfiles;
    private CalibrationProfiles? calibration;
    private AppSettings settings = new();
    private AppUpdateService? updates;
    private AtemConfigurationConnection? atem;
    private AncillaryTallyFeed? ancillaryTally;
    private LicenseWindow? licenseWindow;
    private bool closingStarted, closingDone;
    private int thumbnailRefresh, statusTicks;

    /// <summary>The program's workspace window; an isolated (test-harness) one reads and saves no user files.</summary>
    public MainWindow(bool isolated)
    {
        this.isolated = isolated;
        dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BroadcastMonitor");
        InitializeComponent();
        if (!isolated)
        {
            try { settings = AppSettings.Load(AppSettings.FilePath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException or ArgumentException)
            { StatusText.Text = "App settings could not be read; defaults are used. " + ex.Message; }
        }
        providers = new ProgramProviders(() => AppLicensing.Edition, settings.SonyCameras, sonyCredentials.Load,
            ProgramProviders.OptionalAdapters);
        var media = providers.Media;
        media.LoopFilesByDefault = settings.LoopFilesByDefault;
        FfmpegRuntime.PreferredExecutable = media.FfmpegExecutable = settings.FfmpegExecutable;
        media.RestoreCameraFormats(settings.CameraFormats);
        media.CameraFormatChanged += (id, format) => Dispatcher.BeginInvoke(() => { settings.CameraFormats[id] = format; SaveSettings(); });
        // Recent files and streams come back only where the edition still allows them.
        settings.RestoreRecentMediaSources(media, source => AppLicensing.CanUseLocation(source.Location, source.ReceiveRtmp));
        catalog = new InputCatalog(providers.Inputs);
        SourceDefaultsFile defaults = new();
        if (!isolated)
        {
            try { defaults = SourceDefaultsFile.Load(SourceDefaultsFile.FilePath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException)
            { StatusText.Text = "Saved input defaults could not be read. " + ex.Message; }
        }
        sessions = new InputSessionCoordinator(catalog, source => new SourceTranscription(source), null,
            defaults.Inputs.ToDictionary(pair => pair.Key, pair => (IReadOnlyDictionary<string, string>)pair.Value));
        sourceDefaults = defaults;
        providers.Cropped.Catalog = catalog;
        providers.Cropped.Sessions = sessions;
        hardwareProfiles = CreateHardwareProfiles(Path.Combine(dataDirectory, "HardwareProfile.json"));
        // Models open on their profiled devices from the first load on, so the profile is read
        // before App loads the object-selection model.
        CalibrationPreparation = Task.Run(PrepareCalibrationAsync);
        Initialize();
    }

    /// <summary>A documentation workspace over the capture run's own catalog and sessions; its files stay in <paramref name="directory"/>.</summary>
    internal MainWindow(InputCatalog catalog, InputSessionCoordinator sessions, string directory)
    {
        documentation = isolated = true;
        dataDirectory = directory;
        this.catalog = catalog;
        this.sessions = sessions;
        InitializeComponent();
        hardwareProfiles = CreateHardwareProfiles(Path.Combine(directory, "HardwareProfile.json"));
        Initialize();
        workspaceReady.TrySetResult();
        IsWorkspaceReady = true;
    }

    /// <summary>Completes when the window has rendered its first frame.</summary>
    internal Task FirstRender => firstRender.Task;

    /// <summary>Completes when the hardware profile is installed and new backend calibrations have run.</summary>
    internal Task CalibrationPreparation { get; } = Task.CompletedTask;

    /// <summary>True once the saved workspace is restored and its sources are listed.</summary>
    internal bool IsWorkspaceReady { get; private set; }

    private void Initialize()
    {
        SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);
        ContentRendered += (_, _) => firstRender.TrySetResult();
        Closing += Window_Closing;
        catalog.Changed += CatalogChanged;
        BuildScopesMenu();
        ScopesMenu.SubmenuOpened += (_, _) => RefreshScopesMenu();
        ModelSetup.Open = owner => AiModelsWindow.ShowFor(owner);
        AiModelsWindow.SettingsPath = SettingsPath;
        // The recorder runs the FFmpeg chosen in FFmpeg setup, else the one found on the PATH.
        RecorderEncoding.FindExecutable = () => FfmpegRuntime.PreferredExecutable;
        AiModelsWindow.ObjectSelectionApplied += applied => settings.ObjectSelection = applied.Copy();
        if (providers is not null)
        {
            FfmpegSetupWindow.ExecutableApplied += executable =>
            {
                providers.Media.FfmpegExecutable = settings.FfmpegExecutable = executable;
                SaveSettings();
            };
            ReferenceFramesWindow.CollectionChanged += ReferenceFramesChanged;
            ReferenceFramesChanged();
            if (providers.OptionalFailures.Count > 0)
                StatusText.Text = "Optional inputs not loaded: " + string.Join("; ", providers.OptionalFailures);
        }
        var shortcuts = new ScopeShortcutToolTip();
        shortcuts.Refresh = () => shortcuts.Present("Broadcast Monitor", ScopeShortcutToolTip.ApplicationShortcuts(AppLicensing.Edition),
            "Keys for one scope: hover over the i of its pane.");
        ScopeShortcutToolTip.Attach(ShortcutsButton, shortcuts);
        statusTimer.Tick += (_, _) => RefreshStatus();
        statusTimer.Start();
        RefreshWorkspaceTabs();
        if (!documentation) Loaded += async (_, _) => await StartAsync();
    }

    private void CatalogChanged() => Dispatcher.BeginInvoke(RefreshInputs);

    /// <summary>Lists the sources, restores the workspace, then starts tally, control and thumbnails.</summary>
    private async Task StartAsync()
    {
        outputConfiguration = LoadOutputConfiguration();
        try
        {
            StartupTiming.Mark("Input discovery starting");
            await catalog.RefreshAsync();
            StartupTiming.Mark("Input discovery finished");
            await RestoreStartupWorkspaceAsync();
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write("Workspace", "Restoring the workspace", ex);
            StatusText.Text = "The workspace could not be restored: " + ex.Message;
        }
        IsWorkspaceReady = true;
        workspaceReady.TrySetResult();
        StartupTiming.Mark("Workspace restored");
        // The other scope displays are prepared in the background, so a scope added later opens at once.
        _ = ScopeShaderPreparation.PrepareAsync();
        atem = new AtemConfigurationConnection(() => EditionPolicy.AllowsAtem(AppLicensing.Edition));
        atem.Changed += (_, _) => tally.Update(atem.State.Switcher);
        try { await atem.StartAsync(settings.Atem); }
        catch (Exception ex) { StatusText.Text = "The switcher did not connect: " + ex.Message; }
        ancillaryTally = new AncillaryTallyFeed(tally, TallyAllowed, AcquireAncillaryTallyAsync);
        if (!isolated) await StartExternalControlAsync(ExternalControlToken.Load(), showErrors: false);
    }

    private bool TallyAllowed() => EditionPolicy.AllowsAtem(AppLicensing.Edition);

    private async Task<InputRoute> AcquireAncillaryTallyAsync(string inputId, CancellationToken token)
    {
        var input = catalog.Inputs.FirstOrDefault(candidate => candidate.Id == inputId)
            ?? throw new InvalidOperationException($"The ancillary tally source {inputId} is not available.");
        return await sessions.AcquireAsync(input, token);
    }

    private static HardwareProfiles CreateHardwareProfiles(string path) => new(path, InferenceDevices.Discover, null, null,
        InstalledModels, null);

    /// <summary>The local models the program ships under its Models folder, and those it downloads.</summary>
    private static IReadOnlyList<HardwareProfileModel> InstalledModels()
    {
        var models = Path.Combine(AppContext.BaseDirectory, "Models");
        string At(string file) => Path.Combine(models, file);
        var encoder = Path.Combine(ObjectSelectionModelDownload.DefaultRoot, ObjectSelectionModelDownload.Profile, "mobile_sam_image_encoder.onnx");
        string Pose(string file) => Path.Combine(ShotPoseModel.Folder, file);
        var sapiens = AutoSelectPausedModel.ProfileGraph;
        return
        [
            new("YuNet face detection", At("face_detection_yunet_2023mar.onnx"), HardwareModelKind.YuNet, [At("face_detection_yunet_2023mar.onnx")]),
            new("Face landmarks", At("face_landmarker_Nx3x256x256.onnx"), HardwareModelKind.Landmarks, [At("face_landmarker_Nx3x256x256.onnx")]),
            new("SFace recognition", At("face_recognition_sface_2021dec.onnx"), HardwareModelKind.SFace, [At("face_recognition_sface_2021dec.onnx")]),
            new("MobileSAM encoder", encoder, HardwareModelKind.MobileSam, [encoder]),
            new("RTMPose Small", Pose(ShotPoseInference.PoseFile), HardwareModelKind.RtmPoseSmall, [Pose(ShotPoseInference.PoseFile)]),
            new("YOLOX Tiny person detector", Pose(ShotPoseInference.DetectorFile), HardwareModelKind.ShotPersonDetector, [Pose(ShotPoseInference.DetectorFile)]),
            new("Sapiens2", sapiens, HardwareModelKind.Sapiens2, [sapiens, Path.Combine(AutoSelectPausedModel.Folder, PicturePausedSapiens.WeightsFile)])
        ];
    }

    private async Task PrepareCalibrationAsync()
    {
        try
        {
            hardwareProfiles.Scan(null);
            if (isolated) return;
            // Backends that were never measured on this hardware are measured once, each in its
            // own --backend-calibration worker; a failed run is skipped until the assets change.
            var profiles = new CalibrationProfiles(Path.Combine(dataDirectory, "Calibration.json"));
            profiles.Scan();
            await CalibrateAsync(profiles, profiles.Candidates.Where(candidate => profiles.Find(candidate) is null && !profiles.IsSkipped(candidate)));
            calibration = profiles;
            BackendCalibration.Calibrated = profiles.UseIntelNpu;
        }
        catch (Exception ex) { DiagnosticLog.Write("Calibration", "Calibration preparation failed", ex); }
    }

    private static async Task CalibrateAsync(CalibrationProfiles profiles, IEnumerable<CalibrationProfiles.Candidate> candidates)
    {
        foreach (var candidate in candidates.ToArray())
        {
            try { profiles.Remember(candidate, await CalibrationProfiles.MeasureAsync(candidate.Workload, new Progress<string>(), CancellationToken.None)); }
            catch (IOException ex)
            {
                DiagnosticLog.Write("Calibration", $"Calibration of {candidate.Workload} failed", ex);
                profiles.Skip([candidate]);
            }
        }
    }

    /// <summary>Each calibrated workload's backend and timings, as the performance summary shows them.</summary>
    private static string CalibrationSummary(CalibrationProfiles profiles) => string.Join(Environment.NewLine, profiles.Candidates.Select(candidate =>
        $"{candidate.Workload} backend calibration: " + (profiles.Find(candidate) is { } result
            ? $"{(result.UseNpu ? "Intel NPU" : "CPU")} (median CPU {Median(result.Cpu)}, Intel NPU {Median(result.Npu)}){(result.Reason is null ? "" : "; " + result.Reason)}"
            : profiles.IsSkipped(candidate) ? "failed; not tried again until the models or drivers change" : "not measured yet")));

    private static string Median(CalibrationTiming? timing) => timing is null ? "—" : $"{timing.MedianMs:0.#} ms";

    /// <summary>Shows the calibration and, if asked, measures every workload again in its own worker.</summary>
    private async Task ReviewCalibrationAsync(CalibrationProfiles profiles, PerformanceSummaryWindow summary)
    {
        if (MessageBox.Show(summary, CalibrationSummary(profiles) + "\n\nMeasure the backends again now? Each workload runs in its own worker for up to a few minutes.",
            "Backend calibration", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        summary.SetCalibrationSummary("Measuring the backends…");
        await CalibrateAsync(profiles, profiles.Candidates);
        summary.SetCalibrationSummary(CalibrationSummary(profiles));
    }

    /// <summary>Starts the update check; the Help menu offers the update once it is downloaded.</summary>
    internal void StartUpdates()
    {
        if (updates is not null || isolated) return;
        updates = new AppUpdateService(new VelopackUpdateBackend());
        updates.Changed += () => Dispatcher.BeginInvoke(() =>
        {
            UpdateItem.IsEnabled = updates.State == AppUpdateState.Ready;
            UpdateItem.Header = updates.State == AppUpdateState.Ready ? $"Install update {updates.Version}…" : "Install _update…";
            if (updates.State == AppUpdateState.Failed) StatusText.Text = "Update check failed: " + updates.Error;
        });
        _ = updates.CheckAsync();
    }

    /// <summary>Brings the window back; a djpmonitor://register link completes the licence registration in the licence window.</summary>
    internal void ReceiveLaunchUrl(string value)
    {
        if (WindowState == WindowState.Minimized) SystemCommands.RestoreWindow(this);
        Activate();
        if (string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value, UriKind.Absolute, out var uri) || !LaunchUrl.IsRegistration(uri)) return;
        ShowLicenseWindow().ReceiveCallback(uri);
    }

    private LicenseWindow ShowLicenseWindow()
    {
        if (licenseWindow is null)
        {
            licenseWindow = new LicenseWindow { Owner = this };
            licenseWindow.Closed += (_, _) => { licenseWindow = null; AfterEditionChange(); };
        }
        licenseWindow.Show();
        licenseWindow.Activate();
        return licenseWindow;
    }

    /// <summary>After the licence window: the licence is checked again and the windows follow the edition it resolves.</summary>
    private async void AfterEditionChange()
    {
        try { await AppLicensing.RefreshAsync(); }
        catch (Exception ex) { StatusText.Text = AppLicensing.FriendlyError(ex); }
        ReferenceFramesWindow.UpdateEditionAccess();
        _ = atem?.RevalidateAsync();
        _ = catalog.RefreshAsync();
        BuildScopesMenu();
    }

    private void ReferenceFramesChanged()
    {
        providers?.References.SetFrames(ReferenceFramesWindow.LoadedFrames);
        _ = catalog.RefreshProviderAsync("reference");
    }

    private void RefreshStatus()
    {
        var visible = VisiblePanes().ToArray();
        PerformanceStatus.Text = string.Join("  ·  ", visible.Take(6).Select(pane => $"{pane.CaptionForControl} {pane.PerformanceText}"))
            + (outputs.Count > 0 ? $"  ·  {outputs.Count} output(s) running" : "");
        // Open sources are sampled for the source menus every five seconds, one refresh at a time.
        if (++statusTicks % 5 == 0 && Interlocked.Exchange(ref thumbnailRefresh, 1) == 0)
            _ = thumbnails.RefreshOpenAsync(sessions).ContinueWith(_ => Volatile.Write(ref thumbnailRefresh, 0), TaskScheduler.Default);
        // Sources that come and go by themselves are looked for as often, once the workspace is restored.
        if (statusTicks % 5 == 0 && IsWorkspaceReady && discovery.IsCompleted) discovery = Task.Run(RefreshDiscoveredSourcesAsync);
    }

    private void SaveSettings()
    {
        if (isolated) return;
        try { settings.Save(AppSettings.FilePath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { StatusText.Text = "Could not save app settings: " + ex.Message; }
    }

    private async void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (closingDone) return;
        e.Cancel = true;
        if (closingStarted) return;
        closingStarted = true;
        try
        {
            // Before the restore has finished, the saved workspace is still the user's.
            if (!isolated && IsWorkspaceReady) await SaveStartupWorkspaceAsync();
            await StopOutputsAsync();
            if (controlHost is not null) await controlHost.DisposeAsync();
            updates?.Stop();
            if (licenseWindow is not null) await licenseWindow.StopAsync();
            if (ancillaryTally is not null) await ancillaryTally.DisposeAsync();
            if (atem is not null) await atem.DisposeAsync();
            ReferenceFramesWindow.CollectionChanged -= ReferenceFramesChanged;
            catalog.Changed -= CatalogChanged;
            statusTimer.Stop();
            if (!documentation)
            {
                await DisposePanesAsync([.. panes]);
                await sessions.DisposeAsync();
            }
        }
        catch (Exception ex) { DiagnosticLog.Write("Session", "Closing the workspace", ex); }
        closingDone = true;
        // A test mode ends the program with its own exit code.
        if (testExitCode is { } code) Application.Current.Shutdown(code);
        else await Dispatcher.InvokeAsync(Close);
    }
}

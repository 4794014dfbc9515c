/*
 * Puts app windows into fixed, documented states so they can be captured as screenshots, chosen by
 * the recipe's scene id. RenderAsync gets a window from the fixed cases or from CreateSceneAsync,
 * CreateExtraSceneAsync or CreateRecorderSceneAsync. It wraps the window's content in a host
 * panel, shows it without activation, and drives it into place through ConfigureSceneAsync and
 * ConfigureExtraSceneAsync. It then waits until the host is ready, captures the image with
 * per-pane metadata, and tears the window down. sceneOwners links dialogs to the workspace windows
 * behind them. completedRecorder keeps a finished recorder window alive between the recorder
 * scenes, or until ReleaseRetainedRecorderAsync runs.
 */
using System.IO;
using System.Net.Http;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace BroadcastMonitor.App;

internal static class WebsiteCaptureScenes
{
    /// <summary>
    /// Maps a dialog scene to the MainWindow created behind it (outputs, omt-output, performance).
    /// CreateSceneAsync adds the entry, the outputs configuration step reads it, and RenderAsync's
    /// finally block removes it and disposes the owner. Lookup is by window reference.
    /// </summary>
    private static readonly Dictionary<Window, MainWindow> sceneOwners = [];
    internal static ReferenceFrameInputProvider? ReferenceFixtures { get; set; }
    /// <summary>
    /// Reads a non-public instance field by name from the runtime type, so a private field declared
    /// only on a base class is not found. A missing field or a null value throws
    /// InvalidOperationException; a value of the wrong type throws InvalidCastException from the
    /// cast.
    /// </summary>
    internal static T Field<T>(object owner, string name)
        => owner.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(owner) is { } value ? (T)value
            : throw new InvalidOperationException($"Documentation adapter field changed: {owner.GetType().Name}.{name}");
    /// <summary>
    /// Returns the captured image plus an anonymous metadata object. Each recipe gets its own
    /// folder under output/fixtures, and scenes write their generated files there.
    /// </summary>
    internal static async Task<WebsiteCaptureSceneImage> RenderAsync(WebsiteCaptureRecipe recipe, InputCatalog catalog, InputSessionCoordinator sessions, string output, CancellationToken token)
    {
        var directory = Path.Combine(output, "fixtures", recipe.Id); Directory.CreateDirectory(directory);
        // The web scene skips all window handling and returns its own capture.
        if (recipe.Scene == "web") return await WebsiteWebCapture.CaptureAsync(directory, token);
        // These three windows are built directly from constant data; every other id goes through
        // CreateSceneAsync, which may throw for an unknown id.
        Window scene = recipe.Scene switch
        {
            "support" => new AboutWindow(),
            "models" => new AiModelsWindow(new AppSettings()),
            "updates" => new UpdateNotesWindow("0.9.22", "0.9.23", RetainedNotes()),
            _ => await CreateSceneAsync(recipe, catalog, sessions, directory, token)
        };
        try
        {
        // Implicit styles keyed by typeof(Window) do not reach derived window classes, so the base
        // window style is bound explicitly by resource reference.
        scene.SetResourceReference(FrameworkElement.StyleProperty, typeof(Window));
        // The window is shown without taking focus. An owner that was already set is kept, such as
        // the workload behind the performance summary.
        scene.ShowActivated = false; scene.ShowInTaskbar = false; scene.UseLayoutRounding = true; scene.Owner ??= Application.Current.MainWindow;
        // The content is detached before it is reparented, because an element can have only one
        // parent. The host then paints the app's window brush behind it, and that host is what
        // gets captured.
        var content = (FrameworkElement)scene.Content!; scene.Content = null;
        var host = new DockPanel { Background = (System.Windows.Media.Brush)Application.Current.FindResource("WindowBrush") };
        // Hit testing is turned off so stray mouse input cannot change the scene. The layout pass
        // after Show gives elements real sizes before configuration looks them up.
        host.Children.Add(content); scene.Content = host; scene.IsHitTestVisible = false; scene.Show(); host.UpdateLayout();
        // The settle delay is never under one second: SettleSeconds 0 or -3 waits 1 s, and 5 waits
        // 5 s.
        await ConfigureSceneAsync(recipe, scene, catalog, sessions, directory, token); await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, recipe.SettleSeconds)), token);
        while (!ScopeVisualSnapshot.IsReady(host)) await Task.Delay(40, token);
        // The sources and omt scenes have menus opened during configuration, so they use the menu
        // capture. Other scenes snapshot the host at its rounded size (1899.6 becomes 1900) and
        // composite any popups on top.
        host.UpdateLayout(); var image = recipe.Scene is "sources" or "omt" ? WebsiteCapturePopups.CaptureMenus(host) : WebsiteCapturePopups.Composite(ScopeVisualSnapshot.Capture(host, (int)Math.Round(host.ActualWidth), (int)Math.Round(host.ActualHeight)), host);
        if (recipe.Scene == "recorder-running")
        {
            // The image is taken while recording is live. The recording is then run out to its
            // minimum length and finished, so the pane metadata below reflects the finalized
            // recorder.
            await CompleteDocumentationRecordingAsync(scene, token);
        }
        // Records, for each scope pane, its ids, settings and presented metadata. It also records
        // a SHA-256 hash of the pixels of a frame acquired for viewing, which `using` disposes at
        // the end of each pass. Output is null when the pane has no source or acquisition yields
        // no frame.
        var panes = new List<object>(); foreach (var pane in WebsiteCaptureActions.Elements(host).OfType<ScopePane>())
        { using var frame = pane.OutputSource?.AcquireForViewing(); var metadata = ScopeSnapshot.GetPresentedMetadata(pane.OutputView); panes.Add(new { pane.ModuleId, pane.InputId, Settings = pane.OutputView.CaptureSettings(), Sequence = metadata?.Sequence, HasSignal = metadata?.HasSignal, Output = frame == null ? null : new { frame.Width, frame.Height, PixelFormat = frame.PixelFormat.ToString(), Hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(frame.Pixels)) } }); }
        // Camera is filled only for camera-controls, whose Tag is set by ConfigureExtraSceneAsync.
        // Directory is relative to output, for example fixtures followed by the recipe id.
        return new WebsiteCaptureSceneImage(image, new { Camera = recipe.Scene == "camera-controls" ? scene.Tag : null, Panes = panes, scene.GetType().FullName, Directory = Path.GetRelativePath(output, directory), Elements = WebsiteCaptureActions.Elements(host).Count() });
        }
        finally
        {
            // The running recorder is hidden rather than closed. It stays in completedRecorder for
            // the recorder-result scene or for ReleaseRetainedRecorderAsync.
            if (recipe.Scene == "recorder-running")
            {
                completedRecorder = scene;
                scene.Hide();
            }
            else if (scene is CaptureSceneWindow captureScene) { await captureScene.DisposePanesAsync(); scene.Close(); }
            else if (scene is MainWindow main) { await main.DisposeDocumentationPanesAsync(); main.Close(); }
            else if (scene is LutBuilderWindow lut) await lut.CloseAfterDocumentationAsync();
            else
            {
                scene.Close();
            }
            // Remove returns false for scenes without an owner. When it succeeds, the hidden
            // workspace behind a dialog is disposed and closed after the dialog.
            if (sceneOwners.Remove(scene, out var owner)) { await owner.DisposeDocumentationPanesAsync(); owner.Close(); }
        }
    }
    /// <summary>
    /// Walks the tree depth-first in pre-order, expanding each item as it is yielded. Expansion is
    /// lazy, so only the items that get enumerated are expanded. Items supplied as data objects
    /// rather than TreeViewItem instances are skipped.
    /// </summary>
    internal static IEnumerable<TreeViewItem> ExpandedItems(ItemsControl parent) { foreach (var item in parent.Items.OfType<TreeViewItem>()) { item.IsExpanded = true; yield return item; foreach (var nested in ExpandedItems(item)) yield return nested; } }
    internal static string RetainedNotes()
    {
        // The resource is read from this assembly by name. If it is absent, the null stream makes
        // the StreamReader constructor throw ArgumentNullException.
        using var stream = typeof(WebsiteCaptureScenes).Assembly.GetManifestResourceStream("WebsiteRetainedNotes.md")!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
    /// <summary>
    /// Builds scene windows for the workspace, reference, LUT, hardware and performance ids and
    /// passes any other id on to CreateExtraSceneAsync. Scenes that need a workspace behind a
    /// dialog register the pair in sceneOwners.
    /// </summary>
    private static async Task<Window> CreateSceneAsync(WebsiteCaptureRecipe recipe, InputCatalog catalog, InputSessionCoordinator sessions, string directory, CancellationToken token)
    {
        if (recipe.Scene is "workspace-layout" or "workspace-transfer" or "sources" or "outputs" or "omt-output" or "omt")
        {
            var workspace = new MainWindow(catalog, sessions, directory);
            // Only the omt scene feeds the video pane from the loopback fixture. The waveform and
            // vectorscope panes always show the neutral test input.
            workspace.AddDocumentationPane("video", recipe.Scene == "omt" ? "fixture-omt:loopback" : "test:scene-practice-neutral", 10, 10, 900, 850);
            workspace.AddDocumentationPane("waveform", "test:scene-practice-neutral", 930, 10, 900, 410);
            workspace.AddDocumentationPane("vectorscope", "test:scene-practice-neutral", 930, 440, 900, 420);
            if (recipe.Scene is "outputs" or "omt-output")
            {
                // The workspace is shown before its dialog is returned, so it is live behind the
                // dialog. The sceneOwners pairing makes RenderAsync close both.
                workspace.Show();
                // The output configuration is stored in the fixture folder, with one output that
                // uses the bars test input for both video and audio.
                var configuration = new OutputConfiguration { StoragePath = Path.Combine(directory, "Output.json") };
                configuration.Outputs.Add(new() { DestinationId = "omt:sender", DestinationName = "Website SDR output", FormatId = "1920x1080:30/1", VideoInputId = "test:bars-hd", AudioInputId = "test:bars-hd", OmtName = "Website SDR" });
                var dialog = new OutputSetupDialog(workspace, configuration);
                sceneOwners.Add(dialog, workspace); return dialog;
            }
            return workspace;
        }
        // Uses the first local text-to-speech voice; First throws when no local voice exists.
        if (recipe.Scene == "shot-speech") return new ShotSpeechWindow(new() { Enabled = true, Prefix = "Camera A", Voice = new() { ["voice"] = TextToSpeechServices.LocalVoices().First().Id } }, "Example announcements · stopped");
        if (recipe.Scene is "reference-import" or "references")
        {
            // Builds a parent folder with a Camera A child. Both captured test frames go into the
            // child, so the configuration step finds two items there.
            var collection = new ReferenceFrameCollection { Name = "Website demo references" };
            var folders = new ReferenceFrameFolder { Name = "Briefing event" };
            var folder = new ReferenceFrameFolder { Name = "Camera A", ParentId = folders.Id };
            collection.Folders.AddRange([folders, folder]);
            foreach (var identifier in (IReadOnlyList<string>)["scene-practice-neutral", "scene-practice-warm"])
            {
                // Each preview provider is disposed once its frame has been captured.
                using var temporary = TestPatternInputProvider.CreatePreview(identifier, 1920, 1080);
                var frame = ReferenceFrame.Capture(temporary, identifier.Contains("warm") ? "Warm comparison" : "Neutral baseline", "video", new Dictionary<string, string>()); frame.FolderId = folder.Id; collection.Frames.Add(frame);
            }
            var path = Path.Combine(directory, "WebsiteReferences.bmrefs"); ReferenceFrameFile.Save(path, [collection]);
            if (recipe.Scene == "reference-import")
            {
                // Round-trips the saved file. Single throws unless the file holds exactly one
                // collection, and the import result is saved to a second file that the window then
                // restores.
                var imported = new ReferenceFrameCollection { Name = "Imported website references" }; imported.Import(ReferenceFrameFile.Load(path).Single(), Guid.Empty);
                path = Path.Combine(directory, "ImportedReferences.bmrefs"); ReferenceFrameFile.Save(path, [imported]);
            }
            // The collection is restored from whichever path was written last, so reference-import
            // shows the imported copy.
            ReferenceFramesWindow.RestoreCollection(path); return new ReferenceFramesWindow { Width = 1050, Height = 850 };
        }
        if (recipe.Scene is "lut-edit" or "lut-after")
        {
            var builder = new LutBuilderWindow(sessions, AppLicensing.Edition, null); builder.Viewer.RestoreConfiguration("test:scene-practice-neutral", null); builder.Viewer.SetInputs(catalog.Inputs, null, false);
            return builder;
        }
        if (recipe.Scene is "lut-fit" or "lut-fit-result")
        {
            // The warm correction is parsed as a cube LUT and written to the fixture folder. The
            // fit dialog gets a factory that creates the warm test pattern on demand.
            var transform = WebsiteCaptureTransforms.WarmCorrection(false);
            var cube = CubeLut.Parse(transform.CubeText, "WebsiteWarm");
            await File.WriteAllTextAsync(Path.Combine(directory, "WebsiteWarm.cube"), cube.CubeText, token);
            return new LutGradeFitDialog(cube, [], null, () => TestPatternInputProvider.CreatePreview("scene-practice-warm", 1920, 1080));
        }
        if (recipe.Scene == "file-conversion") return new FileConversionWindow();
        if (recipe.Scene == "hardware-profile")
        {
            var modelPath = Path.Combine(AppContext.BaseDirectory, "Models", "face_detection_yunet_2023mar.onnx");
            // The profile store writes into the fixture folder and sees only the CPU device and
            // one model. Scan must run before Entries holds that single entry.
            var profiles = new HardwareProfiles(Path.Combine(directory, "HardwareProfile.json"), () => [InferenceDevice.Cpu], null, null, () => [new HardwareProfileModel("YuNet face detection", modelPath, default, [modelPath])], null);
            profiles.Scan(null);
            var entry = profiles.Entries.Single();
            var trials = await HardwareProfiles.MeasureAsync(entry, profiles.Devices, new Progress<string>(), token, Environment.ProcessPath, null, null);
            // Any unreliable trial aborts the scene, and the error text joins every trial's error.
            // Only successful measurements are remembered, so the window shows measured results.
            if (trials.Any(trial => !trial.Reliable)) throw new InvalidOperationException("Documentation CPU profile failed: " + string.Join("; ", trials.Select(trial => trial.Error)));
            profiles.Remember(entry, trials);
            return new HardwareProfileWindow(profiles, () => false, () => Task.CompletedTask);
        }
        if (recipe.Scene == "performance")
        {
            var workload = new MainWindow(catalog, sessions, directory);
            workload.AddDocumentationPane("video", "fixture-file:street-motion", 10, 10, 900, 850);
            workload.AddDocumentationPane("waveform", "fixture-file:street-motion", 930, 10, 900, 410);
            workload.AddDocumentationPane("vectorscope", "fixture-file:street-motion", 930, 440, 900, 420);
            workload.Show();
            // The workload runs with live file playback for six seconds so the summary has session
            // data to list.
            await Task.Delay(TimeSpan.FromSeconds(6), token);
            var summary = new PerformanceSummaryWindow(null, () => new PerformanceSessionHistory([], 0)) { Owner = workload };
            sceneOwners.Add(summary, workload); return summary;
        }
        return await CreateExtraSceneAsync(recipe, catalog, sessions, directory, token);
    }
    /// <summary>
    /// Runs after the window is shown and laid out, and brings it to the state the screenshot
    /// needs. Each wait loop polls with Task.Delay, so only the cancellation token can end a wait
    /// whose condition never becomes true.
    /// </summary>
    private static async Task ConfigureSceneAsync(WebsiteCaptureRecipe recipe, Window window, InputCatalog catalog, InputSessionCoordinator sessions, string directory, CancellationToken token)
    {
        switch (recipe.Scene)
        {
            case "models":
                window.Height = 1060; window.UpdateLayout();
                // Sets the height and runs layout first, so the check box exists at its final
                // position before it is scrolled into view. First throws if it is missing.
                WebsiteCaptureActions.Elements((FrameworkElement)window.Content!).First(item => item is CheckBox box && (box.Content?.ToString()?.StartsWith("Fast Sapiens2") ?? false)).BringIntoView();
                break;
            case "outputs":
                window.Width = 1900; window.Height = 800; window.UpdateLayout();
                // Reaches the workspace behind this dialog through sceneOwners and opens the
                // source menu down to that workspace's first output workspace.
                WebsiteCaptureActions.Elements((FrameworkElement)window.Content!).OfType<SourceSelector>().First().OpenDocumentationMenu(["Workspaces", sceneOwners[window].OutputWorkspaces[0]]);
                break;
            case "omt":
                // Waits for the first presented frame so the menu opens over live video.
                var omtPane = ((MainWindow)window).OutputScopes(0).First();
                while (ScopeSnapshot.GetPresentedMetadata(omtPane.OutputView) == null) await Task.Delay(50, token);
                omtPane.InputSelector.OpenDocumentationMenu(["Network & streaming"]);
                break;
            case "sources":
                ((MainWindow)window).OutputScopes(0).First().InputSelector.OpenDocumentationMenu(["Generated", "Scope practice"]);
                break;
            case "workspace-transfer":
                // Writes the workspace file into the fixture folder.
                await ((MainWindow)window).SaveDocumentationWorkspaceAsync(Path.Combine(directory, "WebsiteDemo.bmworkspace"));
                break;
            case "lut-edit":
            case "lut-after":
                // The grade is applied only after the viewer has shown a frame. lut-after asks for
                // the graded state.
                var builder = (LutBuilderWindow)window;
                while (ScopeSnapshot.GetPresentedMetadata(builder.Viewer.OutputView) == null) await Task.Delay(50, token);
                await builder.SetDocumentationGradeAsync(recipe.Scene == "lut-after", token);
                break;
            case "lut-fit":
            case "lut-fit-result":
                var fit = (LutGradeFitDialog)window;
                await fit.FitAsync();
                // A null fit result fails the scene and reports the dialog's private status text.
                if (fit.Result == null) throw new InvalidOperationException("Documentation LUT fit failed: " + Field<TextBlock>(fit, "status").Text);
                if (recipe.Scene == "lut-fit-result")
                {
                    var selector = Field<ComboBox>(fit, "reviewSelector");
                    // Selects the review entry by its display string; Single throws unless exactly
                    // one item matches.
                    selector.SelectedItem = selector.Items.Cast<object>().Single(item => item.ToString() == "Outdoor produce market");
                }
                break;
            case "references":
            case "reference-import":
                // Single enumerates the whole tree, so every folder gets expanded while the one
                // named Camera A is found and selected.
                ExpandedItems(Field<TreeView>(window, "folders")).Single(item => Equals(item.Header, "Camera A")).IsSelected = true;
                while (Field<Dictionary<ReferenceFrame, BitmapSource>>(window, "thumbnails").Count < ReferenceFramesWindow.LoadedFrames.Count) await Task.Delay(50, token);
                // Continues only once a thumbnail exists for every loaded frame. The list must
                // then hold the two frames written during scene creation.
                var list = Field<ListBox>(window, "list");
                if (list.Items.Count < 2) throw new InvalidOperationException("The imported reference folder is empty.");
                list.SelectedIndex = 0;
                break;
            case "performance":
                var summary = (PerformanceSummaryWindow)window;
                // The filter is applied first, then the scene waits until filtered rows appear
                // before selecting the first one.
                summary.Search.Text = "Waveform";
                while (summary.Table.Items.Count == 0) await Task.Delay(100, token);
                summary.Table.SelectedIndex = 0;
                break;
            default:
                await ConfigureExtraSceneAsync(recipe, window, catalog, sessions, directory, token);
                break;
        }
    }
    /// <summary>
    /// Each scene id runs at most one of the blocks below. The scope pane loop at the end then runs
    /// for every scene that reaches this method.
    /// </summary>
    private static async Task ConfigureExtraSceneAsync(WebsiteCaptureRecipe recipe, Window window, InputCatalog catalog, InputSessionCoordinator sessions, string directory, CancellationToken token)
    {
        if (recipe.Scene == "camera-controls")
        {
            // RenderAsync has already wrapped the content in a DockPanel host, so the camera pane
            // is that host's first child.
            var pane = (ScopePane)((DockPanel)window.Content!).Children[0];
            while (ScopeSnapshot.GetPresentedMetadata(pane.OutputView) == null) await Task.Delay(50, token);
            var route = Field<InputRoute>(pane, "route");
            var values = await route.CameraControl.ReadParametersAsync(token);
            if (values.Count == 0) throw new InvalidOperationException("The connected camera supplied no control values.");
            // The camera readout is stored on Tag, where RenderAsync picks it up as Camera
            // metadata.
            window.Tag = new { route.Descriptor.DisplayName, Values = values, Connected = true };
        }
        if (recipe.Scene == "speech-export")
        {
            // Tag holds the speech view set by CreateExtraSceneAsync. The first phrase is
            // selected, exported as a WAV file in the fixture folder, and the file is checked to
            // exist.
            var view = (TextToSpeechView)window.Tag!; Field<ListBox>(view, "phrases").SelectedIndex = 0;
            var file = Path.Combine(directory, "BriefingWelcome.wav"); await view.ExportAsync(file);
            if (!File.Exists(file)) throw new InvalidOperationException("The app's speech export did not create a WAV file.");
        }
        if (recipe.Scene == "recorder-running")
            await StartDocumentationRecorderAsync(window, token);
        if (recipe.Scene == "recorder-ready")
            await ((RecordingScene)window.Tag!).Recorder.RefreshFfmpegAsync();
        if (recipe.Scene == "file-conversion")
        {
            // Makes sure the history media exists under the run output and loads it into the
            // conversion window.
            var history = await new WebsiteCaptureMediaProvider(RunOutput(directory)).EnsureAsync("history", token);
            await ((FileConversionWindow)window).ConfigureDocumentationFileAsync(history, token);
        }
        // Selects the second entry of the speech provider combo box and scrolls the first scroll
        // viewer to its end.
        if (recipe.Scene == "speech-setup")
        { WebsiteCaptureActions.Elements((FrameworkElement)window.Content!).OfType<ComboBox>().Single(item => AutomationProperties.GetName(item) == "Speech account provider").SelectedIndex = 1;
          WebsiteCaptureActions.Elements((FrameworkElement)window.Content!).OfType<ScrollViewer>().First().ScrollToEnd(); }
        if (recipe.Scene == "ai-review")
        {
            // Expands the details section and fills in the question. Nothing in this method sends
            // it.
            foreach (var expander in WebsiteCaptureActions.Elements((FrameworkElement)window.Content!).OfType<Expander>()) if (Equals(expander.Header, "Captured images and details")) expander.IsExpanded = true;
            WebsiteCaptureActions.Elements((FrameworkElement)window.Content!).OfType<TextBox>().Single(item => AutomationProperties.GetName(item) == "Question for AI").Text = "Review the exposure and colour balance of the generated studio example using the attached picture and waveform. Explain the evidence and its limits.";
        }
        // The list is copied with ToArray because the loop body can reparent panes while the tree
        // is being walked. Only realtime views wait for a first frame.
        foreach (var pane in WebsiteCaptureActions.Elements((FrameworkElement)window.Content!).OfType<ScopePane>().ToArray())
        { while (pane.OutputView is RealtimeScopeView && ScopeSnapshot.GetPresentedMetadata(pane.OutputView) == null) await Task.Delay(40, token);
          // For the conversion and recorder result scenes, the scene waits until playback reports
          // at least 18 seconds, or until no playback is attached. The video pane is then swapped
          // into a DockPanel with a transport bar at the bottom, keeping its index, grid column
          // and grid row.
          if (recipe.Scene is "conversion-result" or "recorder-result" && pane.ModuleId == "video") { var route = Field<InputRoute>(pane, "route"); while (route.Playback is { } convertedPlayback && convertedPlayback.PlaybackState.Duration.TotalSeconds < 18) await Task.Delay(40, token); var parent = (Panel)pane.Parent!; var i = parent.Children.IndexOf(pane); var column = Grid.GetColumn(pane); var row = Grid.GetRow(pane); parent.Children.Remove(pane);
              var transport = new DockPanel(); var control = new FileTransportControl(recipe.Scene == "conversion-result" ? "ScopeHistory720.mkv" : "WebsiteRecording.mkv", route, false, false, true); DockPanel.SetDock(control, Dock.Bottom); transport.Children.Add(control); transport.Children.Add(pane); Grid.SetColumn(transport, column); Grid.SetRow(transport, row); parent.Children.Insert(i, transport); }
        }
    }
    /// <summary>
    /// Goes two folders up from output/fixtures/id back to the run output; for example
    /// out/fixtures/models becomes out as a full path.
    /// </summary>
    private static string RunOutput(string directory) => Directory.GetParent(directory)!.Parent!.FullName;
    private static async Task<Window> CreateExtraSceneAsync(WebsiteCaptureRecipe recipe, InputCatalog catalog, InputSessionCoordinator sessions, string directory, CancellationToken token)
    {
        // The three recorder scenes share one recording destination and are built together.
        if (recipe.Scene is "recorder-ready" or "recorder-running" or "recorder-result") return await CreateRecorderSceneAsync(recipe.Scene, catalog, sessions, directory, token);
        if (recipe.Scene == "camera-controls")
        {
            // Single throws unless exactly one catalog input has this provider id. The pane docks
            // its camera controls vertically on the right.
            var input = catalog.Inputs.Single(input => input.ProviderId == "sony");
            var pane = new ScopePane(sessions, BuiltInScopes.All, "video", AppLicensing.Edition, LutPaneMode.None);
            pane.RestoreConfiguration(input.Id, new Dictionary<string, string> { ["paneCameraControls"] = "primary", ["paneCameraControlsDock"] = nameof(Dock.Right), ["paneCameraControlsOrientation"] = nameof(Orientation.Vertical) }); pane.SetInputs(catalog.Inputs);
            // Passing the pane to the window lets RenderAsync dispose it through
            // DisposePanesAsync.
            return new CaptureSceneWindow(pane) { Title = "Sony camera controls", Content = pane, Width = 1600, Height = 960 };
        }
        if (recipe.Scene == "speech-export")
        {
            // Saves a one-phrase library and restores the view with that phrase and the first
            // local voice. The view is kept on Tag for the export step.
            var library = new SpeechPhraseLibrary(Path.Combine(directory, "Phrases.json")); library.Save(["Welcome to the production briefing. Please take your seats."]);
            var view = new TextToSpeechView(library, new(Path.Combine(directory, "speech-cache"), 256 * 1024 * 1024), false);
            view.RestoreSettings(new Dictionary<string, string> { ["text"] = library.Items[0], ["voice"] = TextToSpeechServices.LocalVoices().First().Id });
            return new CaptureSceneWindow { Content = view.Element, Tag = view, Width = 1200, Height = 760 };
        }
        // Every collaborator is a local stub: credentials load as null, and the model catalog's
        // handler throws on any send.
        if (recipe.Scene == "speech-setup") return new AiSetupWindow(new(), _ => { }, new FixtureCredentials(), new AiModelCatalog(new(new NoNetwork())), new FixtureAccounts());
        if (recipe.Scene == "ai-review")
        {
            // A temporary non-activated window hosts a waveform pane only long enough to capture
            // the scope image and one source frame for the chat attachment.
            var waveform = new ScopePane(sessions, BuiltInScopes.All, "waveform", AppLicensing.Edition, LutPaneMode.None) { Width = 1200, Height = 700 };
            waveform.RestoreConfiguration("test:scene-practice-neutral", new Dictionary<string, string>()); waveform.SetInputs(catalog.Inputs);
            var preview = new CaptureSceneWindow(waveform) { Content = waveform, Width = 1250, Height = 760, ShowActivated = false, IsHitTestVisible = false };
            preview.Show();
            AiCapture attachment;
            try
            {
                while (ScopeSnapshot.GetPresentedMetadata(waveform.OutputView) == null) await Task.Delay(40, token);
                using var frame = waveform.OutputSource!.AcquireForViewing();
                attachment = new("Generated studio sample; no AI request sent", ScopeSnapshot.Capture(waveform.OutputView), [("Studio picture", AiCapture.SourceImage(frame))]) { SourceLabel = "Generated studio example", NativeFrame = ReferenceFrame.Capture(frame, "Studio", "video", new Dictionary<string, string>()) };
            }
            finally { await preview.DisposePanesAsync(); preview.Close(); }
            return new AiChatWindow(attachment, () => new(), () => { }, new FixtureCredentials());
        }
        if (recipe.Scene == "conversion-result")
        {
            // The converted file is ensured before the pane opens the converted fixture input.
            await new WebsiteCaptureMediaProvider(RunOutput(directory)).EnsureAsync("converted", token);
            var pane = new ScopePane(sessions, BuiltInScopes.All, "video", AppLicensing.Edition, LutPaneMode.None); pane.RestoreConfiguration("fixture-file:converted", new Dictionary<string, string>()); pane.SetInputs(catalog.Inputs);
            return new CaptureSceneWindow(pane) { Content = pane, Width = 1600, Height = 960, Title = "Converted file verification" };
        }
        throw new InvalidOperationException($"Scene adapter not implemented: {recipe.Scene}");
    }
    /// <summary>
    /// Loading yields no key; saving or deleting throws.
    /// </summary>
    private sealed class FixtureCredentials : IAiCredentialStore { public string? Load(AiProvider provider) => null; public void Save(AiProvider provider, string key) => throw new InvalidOperationException("Documentation captures never save credentials."); public void Delete(AiProvider provider) => throw new InvalidOperationException("Documentation captures never delete credentials."); }
    /// <summary>
    /// Loading yields a fixed account whose region is set only for the Azure Speech provider;
    /// saving or deleting throws.
    /// </summary>
    private sealed class FixtureAccounts : ISpeechAccountStore { public SpeechAccount Load(SpeechProvider provider) => new("documentation-placeholder-not-a-key", provider == SpeechProvider.AzureSpeech ? "westus2" : ""); public void Save(SpeechProvider provider, SpeechAccount account) => throw new InvalidOperationException("Documentation captures never save credentials."); public void Delete(SpeechProvider provider) => throw new InvalidOperationException("Documentation captures never delete credentials."); }
    /// <summary>
    /// Any HTTP send made through this handler throws instead of reaching the network.
    /// </summary>
    private sealed class NoNetwork : HttpMessageHandler { protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) => throw new InvalidOperationException("Documentation capture has no network account."); }
    /// <summary>
    /// A hidden, finished recorder window kept between scenes. It is set by RenderAsync and
    /// CreateRecorderSceneAsync and cleared by whichever consumes it.
    /// </summary>
    private static Window? completedRecorder;
    internal static async Task ReleaseRetainedRecorderAsync()
    {
        // The field is cleared before disposal, so a second call finds null and does nothing.
        var window = completedRecorder;
        completedRecorder = null;
        if (window is CaptureSceneWindow captureScene) await captureScene.DisposePanesAsync();
        window?.Close();
    }
    /// <summary>
    /// Tag payload for recorder windows. Clock starts only once the recorder reports recording, and
    /// it sets the minimum recording length.
    /// </summary>
    private sealed record RecordingScene(ScopePane Pane, RecorderView Recorder, string Destination, System.Diagnostics.Stopwatch Clock);
    /// <summary>
    /// recorder-result needs a finished recording. If none exists, it records one now and keeps
    /// that window retained. It then probes the file, takes the retained recorder window and moves
    /// its pane next to a playback pane. The other two ids return a fresh recorder window.
    /// </summary>
    private static async Task<Window> CreateRecorderSceneAsync(string scene, InputCatalog catalog, InputSessionCoordinator sessions, string directory, CancellationToken token)
    {
        var provider = new WebsiteCaptureMediaProvider(RunOutput(directory));
        var input = await provider.EnsureAsync("history", token);
        var destination = Path.Combine(provider.DirectoryPath, "WebsiteRecording.mkv");
        if (scene == "recorder-result" && !File.Exists(destination))
        {
            // Recursion with recorder-running builds the recorder window; the recording then runs
            // start to finish while the window is shown without activation.
            var running = await CreateRecorderSceneAsync("recorder-running", catalog, sessions, directory, token);
            running.ShowActivated = false; running.IsHitTestVisible = false; running.Show();
            try
            {
                await StartDocumentationRecorderAsync(running, token);
                await CompleteDocumentationRecordingAsync(running, token);
            }
            finally { completedRecorder = running; running.Hide(); }
        }
        if (scene == "recorder-result")
        {
            var finalized = await BroadcastMonitor.CommonInputs.FileConversion.ProbeAsync(BroadcastMonitor.CommonInputs.FfmpegRuntime.FindExecutable(null), destination, token);
            // Rejects a file that is not 1920×1080 or whose probed duration is below 18.
            if (finalized.Video.Width != 1920 || finalized.Video.Height != 1080 || finalized.Duration < 18) throw new InvalidOperationException("Completed documentation recording has unexpected dimensions or duration.");
            var playback = new ScopePane(sessions, BuiltInScopes.All, "video", AppLicensing.Edition, LutPaneMode.None);
            playback.RestoreConfiguration("fixture-file:recorded", new Dictionary<string, string>()); playback.SetInputs(catalog.Inputs);
            // Uses the retained recorder, whether recorded just above or by an earlier
            // recorder-running scene. When the file already exists but nothing is retained, this
            // throws.
            if (completedRecorder is not { } finalizedWindow) throw new InvalidOperationException("Capture Recorder running before its finalized verification scene.");
            completedRecorder = null;
            var recording = (RecordingScene)finalizedWindow.Tag!;
            if (recording.Recorder.ReadRecorderControl().State != "saved") throw new InvalidOperationException("Recorder did not preserve its finalized state.");
            // The pane is detached and the old window emptied before Close, so the same live pane
            // can join the new grid. The new window receives both panes for later disposal.
            if (recording.Pane.Parent is Panel originalParent) originalParent.Children.Remove(recording.Pane);
            finalizedWindow.Content = null; finalizedWindow.Close();
            // Two star columns split the width 2:1, giving the recorder pane two thirds and
            // playback one third.
            var outputGrid = new Grid { ColumnDefinitions = { new() { Width = new(2, GridUnitType.Star) }, new() { Width = new(1, GridUnitType.Star) } } };
            outputGrid.Children.Add(recording.Pane);
            Grid.SetColumn(playback, 1); outputGrid.Children.Add(playback);
            return new CaptureSceneWindow(recording.Pane, playback) { Content = outputGrid, Width = 1900, Height = 1000, Title = "Finalized recording and playback" };
        }
        var recorderPane = new ScopePane(sessions, BuiltInScopes.All, "recorder", AppLicensing.Edition, LutPaneMode.None);
        // Records the history fixture as FFV1 video in Matroska, with no audio and no scaling,
        // straight to the shared destination.
        recorderPane.RestoreConfiguration("fixture-file:history", new Dictionary<string, string> { ["videoCodec"] = "ffv1", ["container"] = "matroska", ["audioCodec"] = "None", ["filename"] = destination, ["scale"] = "False" });
        recorderPane.SetInputs(catalog.Inputs);
        var recorder = (RecorderView)recorderPane.OutputView;
        return new CaptureSceneWindow(recorderPane) { Content = recorderPane, Width = 1700, Height = 760, Title = "Recorder documentation", Tag = new RecordingScene(recorderPane, recorder, destination, new()) };
    }
    private static async Task StartDocumentationRecorderAsync(Window window, CancellationToken token)
    {
        // Refreshes the FFmpeg state, then polls until the recorder allows starting.
        var recording = (RecordingScene)window.Tag!; await recording.Recorder.RefreshFfmpegAsync();
        while (!recording.Recorder.ReadRecorderControl().CanStart) await Task.Delay(50, token);
        // An existing file stops the run here, before any recording could overwrite it.
        if (File.Exists(recording.Destination)) throw new IOException("The documentation recording destination already exists.");
        if (recording.Recorder.ExecuteRecorderControl("start") != "ok") throw new InvalidOperationException("Documentation recording could not start.");
        // Polls until the state becomes recording and throws with the recorder's message if it
        // faults. The clock starts only after recording is confirmed.
        while (recording.Recorder.ReadRecorderControl().State != "recording")
        {
            if (recording.Recorder.ReadRecorderControl().State == "faulted") throw new InvalidOperationException(recording.Recorder.ReadRecorderControl().Message);
            await Task.Delay(30, token);
        }
        recording.Clock.Start();
    }
    private static async Task CompleteDocumentationRecordingAsync(Window window, CancellationToken token)
    {
        var recording = (RecordingScene)window.Tag!;
        // Keeps every recording at least 20 seconds from the confirmed start: after 7.5 s it waits
        // 12.5 s more, and after 23 s it finishes at once.
        var remaining = TimeSpan.FromSeconds(20) - recording.Clock.Elapsed;
        if (remaining > TimeSpan.Zero) await Task.Delay(remaining, token);
        await recording.Recorder.FinishDocumentationRecordingAsync();
    }
}

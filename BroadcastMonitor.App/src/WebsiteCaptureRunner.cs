/*
 * Builds a set of documentation screenshots from an embedded JSON recipe plan and returns a
 * process exit code. RunAsync checks the arguments, hashes the plan and three loaded assemblies,
 * builds an input catalog from several providers, and opens a window whose Canvas hosts ScopePane
 * controls. For each selected recipe it either renders a scene or lays out panes, waits for them
 * to settle, checks that the requested inputs, settings and corrections really took effect, and
 * captures the canvas to PNG. A JSON manifest in the output folder is rewritten through a
 * temporary file after each recipe, so an interrupted run still leaves a readable record.
 */
using System.IO;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

/// <summary>
/// Keeps no per-run state in fields except IsRunning; everything else lives in RunAsync's locals,
/// apart from the static WebsiteCaptureScenes.ReferenceFixtures assigned during setup.
/// </summary>
internal static class WebsiteCaptureRunner
{
    /// <summary>
    /// RunAsync rejects any call whose first argument is not exactly this value.
    /// </summary>
    internal const string Argument = "--website-screenshots";
    /// <summary>
    /// True from the first line of RunAsync until its finally block, including while a failure is
    /// being handled.
    /// </summary>
    internal static bool IsRunning { get; private set; }

    /// <summary>
    /// Returns 0 when every selected recipe was captured, 1 when any recipe or the setup failed,
    /// and 2 when at least one recipe was skipped for a prerequisite and nothing failed; a later
    /// failure turns 2 into 1, and a later prerequisite skip never lowers 1.
    /// </summary>
    internal static async Task<int> RunAsync(string[] args)
    {
        IsRunning = true;
        // These locals are declared before the try so the catch and finally can still write a
        // manifest and close the window, whichever stage threw.
        string? output = null;
        Window? window = null;
        List<object> results = [];
        var renderExitCode = 0;
        // Set only after the folder is confirmed empty, so a failure never writes a manifest into
        // a folder that already held other files.
        var outputPrepared = false;
        // Stays false in every intermediate manifest and becomes true only after all recipes and
        // fixture hashes are done.
        var complete = false;
        var supportingFiles = new List<object>();
        var started = DateTimeOffset.UtcNow;
        string? planHash = null;
        var assemblyHashes = new Dictionary<string, string>();
        var selectedCount = 0;
        using var lifetime = new CancellationTokenSource();
        // Closing the capture window cancels lifetime, which stops the recipe loop and, through
        // the linked per-recipe timeouts, any step being awaited; the handler is attached once the
        // window is shown.
        EventHandler closed = (_, _) => lifetime.Cancel();
        try
        {
            // Accepts exactly two arguments, or four with a capture-ID option; for example,
            // "--website-screenshots --capture-id x" is rejected because the folder argument
            // starts with "--".
            if (args.Length < 2 || args[0] != Argument || args[1].StartsWith("--", StringComparison.Ordinal))
                throw new ArgumentException("Use --website-screenshots <output folder> [--capture-id <id>].");
            output = Path.GetFullPath(args[1]);
            // The ID argument may list several IDs separated by commas; any other four-argument
            // form, or any count other than 2 or 4, fails the check below.
            var selectedIds = args.Length == 4 && args[2] == "--capture-id" ? args[3] : null;
            if (args.Length != 2 && selectedIds is null)
                throw new ArgumentException("Unknown website capture option.");
            using var recipeStream = typeof(WebsiteCaptureRunner).Assembly.GetManifestResourceStream("WebsiteCaptureRecipes.json") ??
                throw new InvalidOperationException("Missing embedded capture recipes.");
            using var recipeReader = new StreamReader(recipeStream);
            var definitionText = await recipeReader.ReadToEndAsync();
            // The hash is taken over the decoded text re-encoded as UTF-8 before parsing, and goes
            // into every manifest as captureDefinitionSha256.
            planHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(definitionText)));
            // Keys are file names, so if two of these types live in one assembly the same entry is
            // simply written twice.
            foreach (var assembly in new[] { typeof(WebsiteCaptureRunner).Assembly, typeof(ScopeVisualSnapshot).Assembly, typeof(WebsiteCapturePlan).Assembly })
                using (var stream = File.OpenRead(assembly.Location))
                    assemblyHashes[Path.GetFileName(assembly.Location)] = Convert.ToHexString(SHA256.HashData(stream));
            var plan = WebsiteCapturePlan.Parse(definitionText);
            // Duplicate IDs collapse in the set, and an unknown ID throws here before the output
            // folder is created, so no manifest is written for that mistake.
            var requested = selectedIds?.Split(',').ToHashSet(StringComparer.Ordinal);
            if (requested is not null && requested.Any(id => plan.Recipes.All(recipe => recipe.Id != id)))
                throw new ArgumentException($"Unknown capture ID in {selectedIds}");
            // Selected recipes keep the plan's order, not the order the IDs were given in.
            var selected = requested is null ? plan.Recipes : plan.Recipes.Where(recipe => requested.Contains(recipe.Id)).ToList();
            selectedCount = selected.Count;
            // CreateDirectory leaves an existing folder alone; the emptiness check then refuses
            // it, and because outputPrepared is still false the catch writes nothing into it.
            Directory.CreateDirectory(output);
            if (Directory.EnumerateFileSystemEntries(output).Any())
                throw new IOException("Choose a new empty output folder for each capture run.");
            outputPrepared = true;
            Directory.CreateDirectory(Path.Combine(output, "clean"));
            Directory.CreateDirectory(Path.Combine(output, "annotated"));
            Directory.CreateDirectory(Path.Combine(output, "fixtures"));
            // Read once for the scope checks and pane construction, while the reference-frame and
            // cropped-source providers re-read AppLicensing.Edition through their lambdas each
            // time.
            var edition = AppLicensing.Edition;
            using var moduleCatalog = new WebsiteCaptureServices(output);
            // Object selection is prepared only when some selected recipe contains an
            // "object-select" action.
            if (selected.Any(recipe => recipe.Actions.Any(action => action.Kind == "object-select")))
                await moduleCatalog.PrepareSelectionAsync(lifetime.Token);
            // The pose model is needed only when a shot-evaluator pane's meaningfulOverlays
            // setting, split on '|', contains "Body framing".
            if (selected.SelectMany(recipe => recipe.Panes).Any(pane => pane.Scope == "shot-evaluator" &&
                pane.Settings.GetValueOrDefault("meaningfulOverlays", "").Split('|').Contains("Body framing")))
            {
                if (!ShotPoseModel.Installed)
                    throw new InvalidOperationException("Install RTMPose Small before capturing body-framing evidence.");
                ShotPoseInference.Configure(ShotPoseModel.Folder);
                // Waits at most 90 seconds for preparation, then requires a readiness text
                // starting with "Ready"; any other text becomes the error message.
                await ShotPoseInference.Preparation.WaitAsync(TimeSpan.FromSeconds(90), lifetime.Token);
                if (!ShotPoseInference.Readiness.StartsWith("Ready", StringComparison.Ordinal))
                    throw new InvalidOperationException(ShotPoseInference.Readiness);
            }
            await using var sonyRuntime = new WebsiteCaptureSonyProvider();
            // The camera provider is prepared only when a camera-controls recipe is selected and
            // the environment variable is set to something non-blank; without a matching input
            // such recipes are later recorded as prerequisites.
            if (selected.Any(recipe => recipe.Scene == "camera-controls") &&
                !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("BROADCASTMONITOR_CAPTURE_SONY_CAMERA")))
                sonyRuntime.Prepare();
            var mediaRuntime = new WebsiteCaptureMediaProvider(output);
            await using var omtRuntime = new WebsiteCaptureOmtProvider();
            var documentationFixtures = new ReferenceFrameInputProvider(() => EditionPolicy.AllowsReferenceFrames(AppLicensing.Edition));
            // The same reference-frame provider is exposed statically so scene rendering can reach
            // the catalog's documentation fixtures.
            WebsiteCaptureScenes.ReferenceFixtures = documentationFixtures;
            var correctedRuntime = new CroppedInputProvider(() => EditionPolicy.AllowsCroppedSources(AppLicensing.Edition));
            var toneRuntime = new ToneGeneratorInputProvider();
            var catalog = new InputCatalog([new CapturePatternProvider(), new WebsiteCaptureFixtureProvider(),
                mediaRuntime, omtRuntime, toneRuntime, correctedRuntime, documentationFixtures, sonyRuntime]);
            // Registers four cells of a 2×2 grid over the multiview fixture with 1-based columns
            // and rows: region 0 becomes website-a at column 1, row 1; region 1 website-b at
            // column 2, row 1; region 2 website-c at column 1, row 2; region 3 website-d at column
            // 2, row 2.
            for (var region = 0; region < 4; region++)
                correctedRuntime.Register(new CroppedSourceRegistration
                {
                    Id = $"website-{(char)('a' + region)}", DisplayName = $"Documentation cell {(char)('A' + region)}",
                    InputId = "fixture-file:multiview", Columns = 2, Rows = 2, Column = region % 2 + 1, Row = region / 2 + 1
                });
            await catalog.RefreshAsync();
            // Every plan sample must be discoverable after the refresh, except tone-generator
            // samples, which only appear once a tone pane publishes its feed during a recipe.
            foreach (var sample in plan.Samples.Values)
                if (!sample.InputId.StartsWith("tone-generator:", StringComparison.Ordinal) && !catalog.Inputs.Any(input => input.Id == sample.InputId))
                    throw new InvalidOperationException($"Bundled capture sample disappeared: {sample.InputId}");
            var captureTranscript = false;
            // The factory reads captureTranscript when it is invoked, so transcription is attached
            // only to sources created while the "transcription" recipe is the current one.
            await using var sessions = new InputSessionCoordinator(catalog,
                source => captureTranscript ? new SourceTranscription(source) : null, null, null);
            // The cropped provider gets the catalog and sessions only after both exist, because
            // the catalog already holds the provider and the coordinator is built from the
            // catalog.
            correctedRuntime.Catalog = catalog;
            correctedRuntime.Sessions = sessions;
            WebsiteCaptureDpi.Initialize();
            // The canvas is exactly the plan's size, clipped and excluded from hit testing, and is
            // aligned top-left inside a window 32 and 64 DIPs larger.
            var canvas = new Canvas { Width = plan.Width, Height = plan.Height, Background = (Brush)Application.Current.FindResource("WindowBrush"), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false, ClipToBounds = true };
            window = new Window { Title = "Broadcast Monitor · Website capture", Content = canvas, Width = plan.Width + 32, Height = plan.Height + 64, WindowStartupLocation = WindowStartupLocation.CenterScreen, ShowActivated = false, UseLayoutRounding = true };
            Application.Current.MainWindow = window;
            window.Show(); window.Closed += closed;
            // Waiting at ContextIdle lets the first layout and render pass finish before the DPI
            // is read from the canvas.
            await window.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
            var capturedDpi = VisualTreeHelper.GetDpi(canvas);
            // Both scale factors must be 1 within 0.001; a 125% display reports 1.25 and stops the
            // run before any recipe is captured.
            if (Math.Abs(capturedDpi.DpiScaleX - 1) > .001 || Math.Abs(capturedDpi.DpiScaleY - 1) > .001)
                throw new InvalidOperationException("Use a 100% / 96-DPI display for website capture. Display settings were not changed.");
            foreach (var recipe in selected)
            {
                // A cancellation here, caused by the window being closed, skips the remaining
                // recipes and reaches the outer catch with exit code 1.
                lifetime.Token.ThrowIfCancellationRequested();
                captureTranscript = recipe.Id == "transcription";
                // Recipes that are not automated, and camera-controls recipes when the catalog has
                // no input from that provider, are recorded as prerequisites instead of being
                // captured.
                if (recipe.Automated && (recipe.Scene != "camera-controls" || catalog.Inputs.Any(input => input.ProviderId == "sony")))
                {
                    List<ScopePane> panes = [];
                    try
                    {
                        try
                        {
                            // Each recipe gets its own 180-second budget, linked to lifetime so
                            // that closing the window also cancels it.
                            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                            timeout.CancelAfter(TimeSpan.FromSeconds(180));
                            // Attaching an empty LUT set first clears any corrections left by the
                            // previous recipe.
                            await sessions.RestoreLutsAsync(new Dictionary<string, CubeLut>(), LutFrameProcessor.Apply, true);
                            // Scene recipes are rendered elsewhere and produce only a clean image;
                            // the continue still runs the finally below but skips the manifest
                            // write after it, which is why the manifest is written here.
                            if (recipe.Scene is not null)
                            {
                                var result = await WebsiteCaptureScenes.RenderAsync(recipe, catalog, sessions, output, timeout.Token);
                                var cleanBytes = ScopeImageExport.EncodePng(result.Image);
                                await File.WriteAllBytesAsync(Path.Combine(output, "clean", recipe.Filename), cleanBytes, timeout.Token);
                                results.Add(new { recipe.Id, recipe.Filename, recipe.Scene, recipe.DocumentationFixture, status = "captured-review-required", result.Image.PixelWidth, result.Image.PixelHeight, dpi = plan.Dpi, sha256 = Convert.ToHexString(SHA256.HashData(cleanBytes)), result.Evidence });
                                await WriteManifestAsync(output, complete, started, selectedCount, planHash, assemblyHashes, supportingFiles, results);
                                continue;
                            }
                            Dictionary<string, CubeLut> correctionFixtures = [];
                            // Panes with a source transform get a warm correction ("warm-half"
                            // selects the half strength), keyed by the second sample's input when
                            // there is one, otherwise by the main sample's input, and saved as a
                            // .cube file named after the correction.
                            foreach (var pane in recipe.Panes.Where(pane => pane.SourceTransform is not null))
                            {
                                var correction = WebsiteCaptureTransforms.WarmCorrection(pane.SourceTransform == "warm-half");
                                correctionFixtures[plan.Samples[pane.SecondSample ?? pane.Sample].InputId] = correction;
                                Directory.CreateDirectory(Path.Combine(output, "fixtures"));
                                await File.WriteAllTextAsync(Path.Combine(output, "fixtures", correction.Name + ".cube"), correction.CubeText, timeout.Token);
                            }
                            // This loop runs after the warm corrections, so an identity transform
                            // on the same input replaces a warm one in the dictionary.
                            foreach (var pane in recipe.Panes.Where(pane => pane.FirstSourceTransform == "identity"))
                            {
                                var identity = WebsiteCaptureTransforms.Identity();
                                correctionFixtures[plan.Samples[pane.Sample].InputId] = identity;
                                await File.WriteAllTextAsync(Path.Combine(output, "fixtures", identity.Name + ".cube"), identity.CubeText, timeout.Token);
                            }
                            await sessions.RestoreLutsAsync(correctionFixtures, LutFrameProcessor.Apply, true);
                            foreach (var pane in recipe.Panes)
                            {
                                // One pane whose scope the edition does not allow fails the whole
                                // recipe.
                                if (!EditionPolicy.AllowsScope(edition, pane.Scope)) throw new InvalidOperationException($"The capture edition does not include {pane.Scope}");
                                var scopePane = new ScopePane(sessions, moduleCatalog.Modules, pane.Scope, edition, LutPaneMode.None) { Width = pane.Width, Height = pane.Height };
                                panes.Add(scopePane);
                                Canvas.SetLeft(scopePane, pane.X); Canvas.SetTop(scopePane, pane.Y); canvas.Children.Add(scopePane);
                                // "@local-voice" is replaced by the first local text-to-speech
                                // voice, and the extra input IDs below are added before
                                // RestoreConfiguration so they are applied together with the
                                // plan's own settings.
                                var settings = pane.Settings.ToDictionary(pair => pair.Key, pair => ResolveSetting(pair.Value));
                                if (pane.AudioSample is not null) settings["audioInputId"] = plan.Samples[pane.AudioSample].InputId;
                                if (pane.SecondSample is not null) settings["secondInputId"] = plan.Samples[pane.SecondSample].InputId;
                                scopePane.RestoreConfiguration(plan.Samples[pane.Sample].InputId, settings);
                                scopePane.SetInputs(catalog.Inputs, null, false);
                                // Each tone pane replaces the tone provider's single entry with
                                // its own audio feed and refreshes that provider, so the tone
                                // sample becomes a catalog input.
                                if (scopePane.OutputView is ToneGeneratorView tone)
                                {
                                    toneRuntime.SetPanes([("website-tone", "Internal tone generator", tone.AudioFeed)]);
                                    await catalog.RefreshProviderAsync(toneRuntime.Id);
                                }
                            }
                            // Only this recipe saves a skin target with the given values and hands
                            // it to every pane whose view is a color inspector.
                            if (recipe.Id == "color-inspector-03")
                            {
                                var targets = new ColorInspectorTargets();
                                targets.Save(new ColorInspectorTarget("website-skin", "Skin study 25", 25, 20, 40));
                                foreach (var pane in panes)
                                    if (pane.OutputView is IColorInspectorScope inspector)
                                        inspector.SetColorTargets(targets);
                            }
                            // Video panes find their shot evaluator among this recipe's panes
                            // only, taking the first one present, and then redraw their guides.
                            foreach (var pane in panes.Where(pane => pane.ModuleId == "video"))
                            {
                                pane.ResolveShotEvaluator = selected => panes.Select(pane => pane.OutputView).OfType<ShotEvaluatorView>().FirstOrDefault();
                                pane.RefreshShotGuides();
                            }
                            // Layout is forced before the before-ready actions so they see the
                            // panes' final sizes.
                            canvas.UpdateLayout();
                            foreach (var action in recipe.Actions.Where(action => action.BeforeReady)) await WebsiteCaptureActions.ApplyAsync(action, panes);
                            while (panes.Any(pane => !WebsiteCaptureRunner.Ready(pane)) || !ScopeVisualSnapshot.IsReady(canvas)) await Task.Delay(40, timeout.Token);
                            // Records each pane's presented frame sequence (0 when none), then
                            // waits until every realtime pane has presented 30 more frames, for
                            // example from 12 to at least 42; a pane with no metadata compares as
                            // null, which is false, so it does not hold the loop.
                            var initialSequences = panes.Select(pane => ScopeSnapshot.GetPresentedMetadata(pane.OutputView)?.Sequence ?? 0).ToArray();
                            while (panes.Where((pane, index) => pane.OutputView is RealtimeScopeView &&
                                    ScopeSnapshot.GetPresentedMetadata(pane.OutputView)?.Sequence < initialSequences[index] + 30).Any()
                                || !ScopeVisualSnapshot.IsReady(canvas)) await Task.Delay(40, timeout.Token);
                            // Actions run in four phases: before-ready (above), plain ones here,
                            // then the optional settle delay, then after-settle ones.
                            foreach (var action in recipe.Actions.Where(action => !action.AfterSettle && !action.BeforeReady)) await WebsiteCaptureActions.ApplyAsync(action, panes);
                            if (recipe.SettleSeconds > 0) await Task.Delay(TimeSpan.FromSeconds(recipe.SettleSeconds), timeout.Token);
                            foreach (var action in recipe.Actions.Where(action => action.AfterSettle)) await WebsiteCaptureActions.ApplyAsync(action, panes);
                            // These three recipes also wait for at least one face ellipse, one
                            // plain line and one arrow or trail line; Single throws unless the
                            // recipe has exactly one evaluator.
                            if (recipe.Id is "shot-evaluator-01" or "shot-evaluator-02" or "shot-evaluator-03")
                            {
                                var evaluator = panes.Select(pane => pane.OutputView).OfType<ShotEvaluatorView>().Single();
                                while (evaluator.HighlightFaceEllipses.Count + evaluator.PositiveFaceEllipses.Count == 0 ||
                                    !evaluator.HighlightLines.Any(line => !line.Arrow && !line.Trail) ||
                                    !evaluator.HighlightLines.Any(line => line.Arrow || line.Trail)) await Task.Delay(100, timeout.Token);
                            }
                            // The transcription recipe waits on the audio source of its one pane;
                            // Single throws if that recipe has any other number of panes.
                            object? transcription = recipe.Id == "transcription"
                                ? await WebsiteCaptureTranscription.WaitAsync(panes.Single().OutputAudioSource!, timeout.Token) : null;
                            // A short pause and a ContextIdle dispatch let the last frames and
                            // layout reach the screen before anything is checked or captured.
                            await Task.Delay(200, timeout.Token);
                            await canvas.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle, timeout.Token);
                            List<object> sourceEvidence = [];
                            // panes were added in recipe.Panes order, so the same index refers to
                            // the created pane and to its request.
                            for (var paneIndex = 0; paneIndex < panes.Count; paneIndex++)
                            {
                                var pane = panes[paneIndex];
                                var request = recipe.Panes[paneIndex];
                                if (pane.OutputSource is not null && pane.InputId != plan.Samples[request.Sample].InputId)
                                    throw new InvalidOperationException("The source selector fell back to another input.");
                                var actualSettings = pane.OutputView.CaptureSettings();
                                // Each requested setting must read back equal under SameSetting,
                                // which allows case differences and tiny numeric drift.
                                foreach (var (key, expected) in request.Settings)
                                    if (!actualSettings.TryGetValue(key, out var actual) || !SameSetting(ResolveSetting(expected), actual))
                                        throw new InvalidOperationException($"Setting {request.Scope}.{key} did not apply: requested {expected}, actual {actual}.");
                                var secondInputId = (pane.SecondInputSelector.SelectedItem as VideoInputDescriptor)?.Id;
                                if (request.SecondSample is not null && secondInputId != plan.Samples[request.SecondSample].InputId)
                                    throw new InvalidOperationException("The second source selector fell back to another input.");
                                // Both acquired frames are released at the end of each iteration.
                                using var source = pane.OutputSource?.AcquireForViewing();
                                using var second = request.SecondSample is null ? null : pane.OutputSecondSource?.AcquireForViewing();
                                // Read as (a realtime view without a source) or (a requested
                                // second sample without a second source).
                                if (pane.OutputView is RealtimeScopeView && source is null || request.SecondSample is not null && second is null)
                                    throw new InvalidOperationException("A requested native source is unavailable.");
                                var sourceSha = source is null ? null : Convert.ToHexString(SHA256.HashData(source.Pixels));
                                var secondSha = second is null ? null : Convert.ToHexString(SHA256.HashData(second.Pixels));
                                // Two different samples in a comparison pane must hash to
                                // different native pixels, otherwise the recipe fails.
                                if (request.Scope == "comparison" && request.Sample != request.SecondSample && sourceSha == secondSha)
                                    throw new InvalidOperationException("The two distinct comparison fixtures produced identical native pixels.");
                                // Uses the same key as the correction setup: the second input when
                                // the pane has a second sample, otherwise the pane's own input;
                                // identity-only panes are not checked here.
                                var correctionInputId = (request.SecondSample is null ? null : secondInputId) ?? pane.InputId;
                                var appliedCorrection = sessions.SourceLuts.GetValueOrDefault(correctionInputId ?? "");
                                if (request.SourceTransform is not null && appliedCorrection?.Name != correctionFixtures[correctionInputId!].Name)
                                    throw new InvalidOperationException("The requested source correction was not attached.");
                                // The presented frame is described in the evidence when the view
                                // has one; otherwise that entry is null.
                                using var presentedFrame = ScopeSnapshot.AcquirePresentedFrame(pane.OutputView);
                                sourceEvidence.Add(new
                                {
                                    scope = request.Scope,
                                    sample = request.Sample,
                                    secondSample = request.SecondSample,
                                    sourceTransform = request.SourceTransform,
                                    firstSourceTransform = request.FirstSourceTransform,
                                    inputId = pane.InputId,
                                    secondInputId = request.SecondSample is null ? null : secondInputId,
                                    settings = actualSettings,
                                    videoCallouts = request.Scope == "video" ? WebsiteCaptureCallouts.Measure(source!,
                                        recipe.Callouts.Where(item => item.Pane == paneIndex).ToArray()) : null,
                                    objectSelection = request.Scope == "video" && recipe.Actions.Any(action => action.Kind == "object-select")
                                        ? moduleCatalog.SelectionEvidence : null,
                                    shotEvaluation = pane.OutputView is ShotEvaluatorView evaluation ? new
                                    {
                                        faces = evaluation.HighlightFaceEllipses.Count + evaluation.PositiveFaceEllipses.Count,
                                        lines = evaluation.HighlightLines.Count(line => !line.Arrow && !line.Trail),
                                        trails = evaluation.HighlightLines.Count(line => line.Arrow || line.Trail),
                                        pose = ShotPoseInference.Readiness
                                    } : null,
                                    hashes = new
                                    {
                                        sourceSha256 = sourceSha,
                                        secondSourceSha256 = secondSha,
                                        lutName = sessions.SourceLuts.GetValueOrDefault(pane.InputId ?? "")?.Name,
                                        appliedCorrection = appliedCorrection?.Name,
                                        appliedCorrectionCubeSha256 = appliedCorrection is null ? null :
                                            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(appliedCorrection.CubeText)))
                                    },
                                    layout = new { x = Canvas.GetLeft(pane), y = Canvas.GetTop(pane), width = pane.ActualWidth, height = pane.ActualHeight },
                                    retainedReplacementFrame = presentedFrame is null ? null : new
                                    {
                                        width = presentedFrame.Width,
                                        height = presentedFrame.Height,
                                        pixelFormat = presentedFrame.PixelFormat.ToString(),
                                        colorSpace = presentedFrame.ColorSpace.ToString(),
                                        transferFunction = presentedFrame.TransferFunction.ToString(),
                                        codeRange = presentedFrame.CodeRange.ToString(),
                                        pixelsSha256 = Convert.ToHexString(SHA256.HashData(presentedFrame.Pixels))
                                    }
                                });
                            }
                            // The full plan-sized canvas is captured with popups composited on
                            // top, then cropped to the recipe's region in native pixels.
                            var composite = WebsiteCapturePopups.Composite(ScopeVisualSnapshot.Capture(canvas, plan.Width, plan.Height), canvas);
                            var crop = WebsiteCaptureRegionResolver.Resolve(canvas, panes, recipe.Crop);
                            // Freezing the cropped bitmap lets it be encoded on a thread-pool
                            // thread below.
                            var clean = new CroppedBitmap(composite, crop); clean.Freeze();
                            // An annotated copy is made only when the recipe has callouts.
                            var annotated = recipe.Callouts.Count == 0 ? null : WebsiteCaptureCallouts.Render(clean, canvas, panes, recipe.Callouts, crop);
                            var cleanData = await Task.Run(() => ScopeImageExport.EncodePng(clean), timeout.Token);
                            var annotatedData = annotated is null ? null : await Task.Run(() => ScopeImageExport.EncodePng(annotated), timeout.Token);
                            await File.WriteAllBytesAsync(Path.Combine(output, "clean", recipe.Filename), cleanData, timeout.Token);
                            if (annotatedData is not null) await File.WriteAllBytesAsync(Path.Combine(output, "annotated", recipe.Filename), annotatedData, timeout.Token);
                            results.Add(new { recipe.Id, recipe.Filename, status = "captured-review-required", width = clean.PixelWidth, height = clean.PixelHeight, dpi = plan.Dpi,
                                canvasWidth = plan.Width, canvasHeight = plan.Height,
                                selectedRegion = new { x = crop.X, y = crop.Y, width = crop.Width, height = crop.Height },
                                cleanSha256 = Convert.ToHexString(SHA256.HashData(cleanData)), annotatedSha256 = annotatedData is null ? null : Convert.ToHexString(SHA256.HashData(annotatedData)), transcription, sourceEvidence, recipe.Callouts,
                                recipe.Scene, recipe.DocumentationFixture, actions = recipe.Actions, recipe.SettleSeconds });
                        }
                        catch (Exception exception)
                        {
                            // A recipe failure records its message and full exception text and
                            // sets exit code 1, but the loop goes on with the next recipe.
                            results.Add(new { recipe.Id, recipe.Filename, status = "failed", error = exception.Message, technicalDetails = exception.ToString() });
                            renderExitCode = 1;
                        }
                    }
                    finally
                    {
                        // Runs after success, failure and scene recipes alike, so each recipe
                        // starts with an empty canvas and no live panes.
                        canvas.Children.Clear();
                        foreach (var pane in panes) await pane.DisposeAsync();
                    }
                    // Rewriting the manifest after every pane-based recipe keeps the on-disk
                    // record current if a later recipe hangs or the process ends.
                    await WriteManifestAsync(output, complete, started, selectedCount, planHash, assemblyHashes, supportingFiles, results);
                }
                else
                {
                    // Prerequisite entries carry only the recipe's stated prerequisite; the exit
                    // code becomes 2 unless a failure already set 1.
                    results.Add(new { recipe.Id, recipe.Filename, status = "prerequisite", recipe.Prerequisite });
                    if (renderExitCode == 0) renderExitCode = 2;
                }
            }
            // Lists every file under fixtures, skipping browser-profile folders at any depth, with
            // its size and hash relative to the output folder.
            foreach (var file in FixtureFiles(Path.Combine(output, "fixtures")))
            {
                await using var stream = File.OpenRead(file);
                supportingFiles.Add(new
                {
                    relativePath = Path.GetRelativePath(output, file),
                    bytes = stream.Length,
                    sha256 = Convert.ToHexString(await SHA256.HashDataAsync(stream))
                });
            }
            complete = true;
            await WriteManifestAsync(output, complete, started, selectedCount, planHash, assemblyHashes, supportingFiles, results);
        }
        catch (Exception exception)
        {
            // Setup or cancellation failures land here; the manifest is written only if the empty
            // output folder was already claimed, and the message always goes to standard error.
            renderExitCode = 1;
            if (outputPrepared)
            {
                results.Add(new { status = "failed", error = exception.Message });
                await WriteManifestAsync(output, complete, started, selectedCount, planHash, assemblyHashes, supportingFiles, results);
            }
            Console.Error.WriteLine(exception.Message);
        }
        finally
        {
            // Closing the window also fires the Closed handler, which cancels lifetime before the
            // using declaration disposes it at method exit.
            await WebsiteCaptureScenes.ReleaseRetainedRecorderAsync();
            window?.Close();
            IsRunning = false;
        }
        return renderExitCode;
    }

    /// <summary>
    /// Wraps the test-pattern provider and switches each created source to the "1080p2997" format;
    /// if that cast or the settings call fails, the source is disposed before the exception is
    /// rethrown.
    /// </summary>
    private sealed class CapturePatternProvider : IVideoInputProvider
    {
        private readonly TestPatternInputProvider provider = new();
        public string Id => provider.Id;
        public string DisplayName => provider.DisplayName;
        public Task<IReadOnlyList<VideoInputDescriptor>> DiscoverAsync(CancellationToken cancellationToken = default) =>
            provider.DiscoverAsync(cancellationToken);
        public async Task<IVideoInputSource> CreateAsync(VideoInputDescriptor descriptor, CancellationToken cancellationToken = default)
        {
            var source = await provider.CreateAsync(descriptor, cancellationToken);
            try
            {
                // Put the patterns on the same exact HD format used for publication.
                await ((IVideoInputConfiguration)source).ApplySettingsAsync(new Dictionary<string, string> { ["format"] = "1080p2997" });
                return source;
            }
            catch { await source.DisposeAsync(); throw; }
        }
    }
    /// <summary>
    /// Lazily yields the directory's own files first, then recurses depth-first into each
    /// subdirectory except those named browser-profile.
    /// </summary>
    private static IEnumerable<string> FixtureFiles(string directory)
    {
        foreach (var file in Directory.EnumerateFiles(directory)) yield return file;
        foreach (var sub in Directory.EnumerateDirectories(directory).Where(path => Path.GetFileName(path) != "browser-profile"))
            foreach (var file in FixtureFiles(sub)) yield return file;
    }
    /// <summary>
    /// First throws when no local voice is installed, which fails the recipe that asked for one.
    /// </summary>
    private static string ResolveSetting(string value) => value == "@local-voice" ? TextToSpeechServices.LocalVoices().First().Id : value;
    /// <summary>
    /// Matches when the strings are equal ignoring case, or when both parse as finite
    /// invariant-culture numbers less than 1e-9 apart; "0.50" and "0.5" match, as do "1e3" and
    /// "1000".
    /// </summary>
    private static bool SameSetting(string requested, string actual) => string.Equals(requested, actual, StringComparison.OrdinalIgnoreCase)
        || double.TryParse(requested, NumberStyles.Float, CultureInfo.InvariantCulture, out var expected)
        && double.TryParse(actual, NumberStyles.Float, CultureInfo.InvariantCulture, out var observed)
        && double.IsFinite(expected) && double.IsFinite(observed) && Math.Abs(expected - observed) < .000000001;
    /// <summary>
    /// A pane is ready once its view is loaded, its output is available (tone and speech panes are
    /// exempt from that check), and any realtime view has presented at least one frame.
    /// </summary>
    private static bool Ready(ScopePane pane) => pane.OutputView.Element.IsLoaded &&
        (pane.ModuleId is "tone-generator" or "text-to-speech" || pane.OutputAvailable) &&
        (pane.OutputView is not RealtimeScopeView || ScopeSnapshot.GetPresentedMetadata(pane.OutputView) is not null);

    /// <summary>
    /// Serializes the whole run state each time it is called, so every call writes a complete
    /// manifest and not an increment.
    /// </summary>
    private static async Task WriteManifestAsync(string? output, bool complete, DateTimeOffset started, int selectedCount,
        string? planHash, Dictionary<string, string> assemblyHashes, List<object> supportingFiles, List<object> results)
    {
        // output is null only when the arguments were rejected before the folder path was known.
        if (output is null) return;
        var manifest = JsonSerializer.Serialize(new
        {
            schemaVersion = 1,
            appVersion = typeof(WebsiteCaptureRunner).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion,
            startedUtc = started,
            finishedUtc = DateTimeOffset.UtcNow,
            complete,
            selectedRecipeCount = selectedCount,
            captureDefinitionSha256 = planHash,
            assemblySha256 = assemblyHashes,
            presentationContract = "Native WPF controls and GPU viewports; cursor excluded; 1920x1080 canvas at 96 DPI; optional native-pixel crop",
            supportingFiles,
            results
        }, WebsiteCapturePlan.JsonOptions);
        // Writing to a temporary file and moving it over the old manifest means a reader sees
        // either the previous or the new complete file, never a half-written one.
        var temporary = Path.Combine(output, "capture-manifest.json.tmp");
        await File.WriteAllTextAsync(temporary, manifest);
        File.Move(temporary, Path.Combine(output, "capture-manifest.json"), overwrite: true);
    }
}

/*
 * Handles three kinds of input on the picture. Dragging draws or moves an analysis region in
 * source pixel coordinates. The listen toggle plays picture audio through a background polling
 * loop. Auto-Select detects regions in frames off the UI thread, then publishes them back to the
 * source as a selection, as an overlay, or both. Source changes, load and unload, and toggle
 * changes stop and restart these pieces in a fixed order. Each restart bumps a revision counter so
 * that results from an earlier run are thrown away.
 */
using BroadcastMonitor.Core;
using BroadcastMonitor.Segmentation;
using NAudio.Wave;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Metrics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BroadcastMonitor.Scopes;

internal sealed partial class VideoPreviewView : RealtimeScopeView, IScopeControls, IPictureWhiteBalanceTarget,
    IScopeWhiteBalanceRequest, IDisposable, ISeparateAudioScope, IPictureInspection,
    IAudioPlaybackScope, IPlaybackScope, IScopeResumeRequest, IScopeToolbarActions, IPictureTools
{
    /// <summary>
    /// Only unmodified clicks start a region. The drag stays active only if the presenter actually
    /// captures the mouse.
    /// </summary>
    private void RegionMouseDown(object sender, MouseButtonEventArgs args)
    {
        if (Keyboard.Modifiers != ModifierKeys.None ||
            !BeginAnalysisRegion(args.GetPosition(presenter))) return;
        regionDragging = presenter.CaptureMouse();
        args.Handled = true;
    }

    /// <summary>
    /// Returns true when a draw or move has begun. It caches the frame size and column step that
    /// DragAnalysisRegion uses for every later move, and records regionSource so that a source
    /// change mid-drag can be detected.
    /// </summary>
    internal bool BeginAnalysisRegion(Point pointer)
    {
        if (!RegionToolAvailable || source == null) return false;
        // Start only inside the visible source; black letterboxing cannot anchor a region.
        Rect image = PictureImageBounds();
        if (image.Width <= 0 || image.Height <= 0 || !image.Contains(pointer)) { ClearOwnedAnalysisRegion(); return false; }
        using VideoFrame frame = source.AcquireForViewing();
        // The frame is disposed when the method returns, so only its dimensions and pixel format
        // are kept.
        if (frame == null || !frame.HasSignal || frame.Width < 2) return false;
        regionWidth = frame.Width;
        regionHeight = frame.Height;
        // Packed 4:2:2 formats share chroma between horizontal pixel pairs, so rectangle columns
        // snap to even values there. Other shapes and formats use single-pixel steps.
        regionXStep = analysisRegionShape == AnalysisRegionShape.Rectangle &&
                      frame.PixelFormat is VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210
            ? 2
            : 1;
        regionPointerStart = pointer;
        regionStart = RegionPixelPosition(pointer);
        CropRectangle existing = source.AnalysisRegion?.Bounds;
        // Pressing inside the current region moves it. Pressing anywhere else clears the source's
        // region and starts a new one.
        movingRegion = existing != null && existing.Contains(regionStart.X, regionStart.Y) ? existing : null;
        if (movingRegion == null)
        {
            source.SetAnalysisRegion(null);
            ownedRegion = null;
        }
        regionSource = source;
        regionDragging = true;
        return true;
    }

    private void RegionMouseMove(object sender, MouseEventArgs args)
    {
        // The cursor is refreshed on every move, even when no drag is in progress, so hovering
        // over a region shows the move cursor.
        if (RegionToolAvailable) presenter.Cursor = AnalysisRegionCursor(args.GetPosition(presenter));
        if (!regionDragging) return;
        if (!RegionToolAvailable || regionSource != source) { ClearOwnedAnalysisRegion(); return; }
        // If the button was released without a MouseUp reaching this view, the drag is ended here.
        if (args.LeftButton != MouseButtonState.Pressed) { EndRegionDrag(); return; }
        DragAnalysisRegion(args.GetPosition(presenter));
        args.Handled = true;
    }

    /// <summary>
    /// Maps the pointer through the viewport crop, which is normalized to 0..1, into source pixels.
    /// For example, with the image at x=100 and 800 wide, crop X 0.25 and width 0.5, and a source
    /// 1920 wide, a pointer at 500 maps to (0.25 + 400/800 × 0.5) × 1920 = 960.
    /// </summary>
    private Cursor AnalysisRegionCursor(Point pointer)
    {
        if (regionDragging) return movingRegion == null ? Cursors.Cross : Cursors.SizeAll;
        AnalysisRegion region = source?.AnalysisRegion;
        Rect image = PictureImageBounds();
        Rect crop = PresentationViewport.Crop;
        if (region == null || image.Width <= 0 || image.Height <= 0 || !image.Contains(pointer)) return Cursors.Cross;
        Point p = new((crop.X + (pointer.X - image.X) / image.Width * crop.Width) * region.SourceWidth,
                      (crop.Y + (pointer.Y - image.Y) / image.Height * crop.Height) * region.SourceHeight);
        return region.Bounds.Contains(p.X, p.Y) ? Cursors.SizeAll : Cursors.Cross;
    }

    internal void DragAnalysisRegion(Point pointer)
    {
        if (!regionDragging || !RegionToolAvailable || regionSource != source) return;
        Point current = RegionPixelPosition(pointer);
        // A new region waits until the pointer has moved 4 units from the press, so a plain click
        // does not create a tiny region.
        if (movingRegion == null && (pointer - regionPointerStart).Length < 4) return;
        CropRectangle candidate;
        if (movingRegion != null)
        {
            // A moved region keeps its size. Its origin shifts by the pixel delta and is clamped
            // so the whole region stays inside the frame.
            int x = Math.Clamp(movingRegion.X + (int)Math.Round(current.X - regionStart.X), 0, regionWidth - movingRegion.Width);
            int y = Math.Clamp(movingRegion.Y + (int)Math.Round(current.Y - regionStart.Y), 0, regionHeight - movingRegion.Height);
            candidate = movingRegion with { X = x / regionXStep * regionXStep, Y = y };
        }
        else
        {
            // Floor and ceiling enclose both endpoints, and the clamps guarantee at least one
            // column step and one row. With step 2, a start at 11.3 and a current position at 15.6
            // give minX 11 → 10 and maxX 16, so the width is 6.
            int minX = Math.Clamp((int)Math.Floor(Math.Min(current.X, regionStart.X)), 0, regionWidth - regionXStep);
            minX = minX / regionXStep * regionXStep;
            int maxX = Math.Clamp((int)Math.Ceiling(Math.Max(current.X, regionStart.X)), minX + regionXStep, regionWidth);
            maxX = maxX / regionXStep * regionXStep;
            int minY = Math.Clamp((int)Math.Floor(Math.Min(current.Y, regionStart.Y)), 0, regionHeight - 1);
            int maxY = Math.Clamp((int)Math.Ceiling(Math.Max(current.Y, regionStart.Y)), minY + 1, regionHeight);
            candidate = new CropRectangle(minX, minY, maxX - minX, maxY - minY);
        }
        candidate = candidate with { Shape = analysisRegionShape };
        AnalysisRegion analysis = new(candidate, regionWidth, regionHeight, analysisRegionDisplayMode);
        // Skips republishing and redrawing when the computed region matches the one already set.
        if (source.AnalysisRegion == analysis) return;
        // ownedRegion records that this view created the source's region, which
        // ClearOwnedAnalysisRegion relies on.
        ownedRegion = analysis;
        source.SetAnalysisRegion(analysis);
        regionSurface.InvalidateVisual();
    }

    /// <summary>
    /// The audio selector is shown while listening, or while captions come from audio
    /// transcription.
    /// </summary>
    public bool ShowAudioSelector => listen.IsChecked == true ||
        (captionToggle.IsChecked == true && (string)captionChannelSelector.SelectedItem == "Audio transcription");

    public event Action AudioSelectorVisibilityChanged;
    string IAudioPlaybackScope.AudioOutputDevice { get => audioOutputDevice; set => SetAudioOutputDevice(value); }

    private void SetAudioOutputDevice(string id)
    {
        // A null device id is stored as an empty string. It is applied at once to any live output,
        // and it is also used by each new output.
        audioOutputDevice = id ?? "";
        audioOutput?.SetDevice(audioOutputDevice);
    }

    private void InitializeListening()
    {
        listen.SetResourceReference(StyleProperty, "ToolbarToggleButtonStyle");
        listen.ToolTip = "Listen to channels 1/2; Center, LFE and mono feed both outputs";
        AutomationProperties.SetName(listen, "Listen to picture audio");
        listen.Checked += (_, _) =>
        {
            listen.ToolTip = "Stop listening to picture audio";
            StartListening();
            AudioSelectorVisibilityChanged?.Invoke();
        };
        listen.Unchecked += (_, _) =>
        {
            listen.ToolTip = "Listen to channels 1/2; Center, LFE and mono feed both outputs";
            StopListening();
            AudioSelectorVisibilityChanged?.Invoke();
        };
        toolbarControls.Children.Add(channelSelector);
        toolbarControls.Children.Add(listen);
        // Load and unload start and stop playback. StartListening still does nothing unless the
        // toggle is checked.
        Loaded += (_, _) => StartListening();
        Unloaded += (_, _) => StopListening();
    }

    /// <summary>
    /// The old source's LUT event is detached and source-bound features are torn down before the
    /// base swaps the source. Auto-Select and the LUT are then re-attached to the new one. After
    /// Dispose, the base and LUT receive null.
    /// </summary>
    public override void SetSource(SharedFrameSource source)
    {
        if (this.source != null) this.source.CameraBaseLutChanged -= OnCameraBaseChanged;
        ResetCurveHighlightMask();
        StopAutoRoute();
        CancelWhiteBalancePick();
        ResetObjectSelectionSource(source);
        ClearOwnedAnalysisRegion();
        SetShotEvaluator(null);
        ResetFaceZoomSource();
        base.SetSource(disposed ? null : source);
        UpdateScopeHighlightSource();
        if (this.source != null) this.source.CameraBaseLutChanged += OnCameraBaseChanged;
        StartAutoRoute();
        SetLutSource(disposed ? null : source);
        // Audio follows the picture source only until SetAudioSource is first called; from then on
        // separateAudio stays true.
        if (!separateAudio) ChangeAudioSource(source);
        SetCaptionSource(CaptionSource);
    }

    public void SetAudioSource(SharedFrameSource value)
    {
        separateAudio = true;
        ChangeAudioSource(value);
        SetCaptionSource(CaptionSource);
    }
    /// <summary>
    /// Stopping first ensures a loop never keeps reading the previous audio source.
    /// </summary>
    private void ChangeAudioSource(SharedFrameSource value)
    {
        StopListening();
        audioSource = disposed ? null : value;
        StartListening();
    }

    /// <summary>
    /// At most one loop runs at a time, and audioCancellation marks it as live. The loop captures
    /// its own token, output and source, so StopListening can clear the fields without racing it.
    /// </summary>
    private void StartListening()
    {
        if (disposed || !IsLoaded || listen.IsChecked != true || audioSource == null || audioCancellation != null) return;
        CancellationTokenSource cancellation = new();
        AudioMonitorOutput output = new();
        audioCancellation = cancellation;
        audioOutput = output;
        SharedFrameSource source = audioSource;
        output.SetDevice(audioOutputDevice);
        output.SetEnabled(true);
        // Starts from the newest block already buffered, so older buffered audio is not played
        // when listening begins.
        long cursor = source.Audio.ReadAfter(0).LastOrDefault()?.Sequence ?? 0;
        _ = Task.Run(async () =>
        {
            while (!cancellation.IsCancellationRequested)
            {
                try
                {
                    bool read = false;
                    foreach (AudioRead block in source.Audio.ReadAfter(cursor))
                    {
                        read = true;
                        cursor = block.Sequence;
                        // Once audioSource has changed, blocks are still consumed to advance the
                        // cursor but are no longer played.
                        if (ReferenceEquals(audioSource, source)) output.ProcessListening(block.Packet);
                    }
                    // Polls every 2 ms after a read and every 4 ms when idle. Cancelling the token
                    // during the delay ends the loop.
                    await Task.Delay(read ? 2 : 4, cancellation.Token);
                }
                catch (OperationCanceledException) { break; }
                catch
                {
                    // Any other error backs off for 50 ms and then retries.
                    try { await Task.Delay(50, cancellation.Token); }
                    catch (OperationCanceledException) { break; }
                }
            }
        }).ContinueWith(_ => output.Dispose(), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
                        TaskScheduler.Default);
    }
    /// <summary>
    /// Clears the fields before cancelling, so a following StartListening can start a fresh loop.
    /// The output is disposed here and also by the loop's continuation once the loop exits.
    /// </summary>
    private void StopListening()
    {
        CancellationTokenSource cancellation = audioCancellation;
        audioCancellation = null;
        AudioMonitorOutput output = audioOutput;
        audioOutput = null;
        if (cancellation == null) return;
        try { cancellation.Cancel(); }
        catch (ObjectDisposedException) { }
        output.Dispose();
    }

    /// <summary>
    /// disposed is set before the sources are cleared, so SetAudioSource and SetSource pass null
    /// on. Unchecking listen runs the Unchecked handler, which stops playback.
    /// </summary>
    public void Dispose()
    {
        StopObjectSelection();
        SetShotEvaluator(null);
        disposed = true;
        captionTranscriptionOptions.Dispose();
        listen.IsChecked = false;
        SetAudioSource(null);
        SetSource(null);
    }

    /// <summary>
    /// Ready means either a custom model is in the current options or the built-in detector is
    /// prepared.
    /// </summary>
    private bool AutoModelReady => autoSelect.Model != null || PictureExposedSkin.IsReady;
    internal Action OpenAutoSelectModelSetup { get; set; }

    public void SetAutoSelectPlayback(bool steady)
    {
        if (steadyAutoSelectPlayback == steady) return;
        steadyAutoSelectPlayback = steady;
        // StartAutoRoute decides from this flag whether the timer runs, so an enabled route is
        // restarted when the flag changes.
        if (autoSelect.Enabled) { StopAutoRoute(); StartAutoRoute(); }
        InvalidateRender();
    }

    /// <summary>
    /// Only editions that allow the faces scope get the Auto-Select section, surface and timer.
    /// Without them, autoSurface stays null and UpdateAutoSettings and RestoreAutoSelectSettings do
    /// nothing.
    /// </summary>
    private void InitializeAutoSelect()
    {
        if (!EditionPolicy.AllowsScope(edition, "faces")) return;
        StackPanel group = ScopeOptionsLayout.Section("Auto-Select", []);
        ScopeSettingsGroup.SetToggle(group, autoToggle);
        ScopeSettingsGroup.SetRevealOnEnable(group, () => !AutoModelReady);
        group.Children.Add(autoNote);
        group.Children.Add(autoModelSetup);
        group.Children.Add(autoCategories);
        RebuildAutoCategories(AutoSelectExperiment.Active);
        foreach (UIElement child in new UIElement[] { autoFilter, autoColor, autoRefineEdges, autoSubjectDetail, autoStabilize })
            group.Children.Add(child);
        autoModelSetup.Click += (_, _) => OpenAutoSelectModelSetup?.Invoke();
        UpdateAutoModelNote();
        options.Children.Add(group);
        autoSurface = new AutoSelectSurface(this) { IsHitTestVisible = false };
        Children.Add(autoSurface);
        autoSelectionTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background, Dispatcher)
        { Interval = TimeSpan.FromMilliseconds(20) };
        // Every 20 ms, at background priority, the timer first re-presents the shown overlay in
        // steady playback if a seek is pending or the seek version differs from the one the
        // overlay was made for. It then tries a new detection pass.
        autoSelectionTimer.Tick += (_, _) =>
        {
            if (steadyAutoSelectPlayback && !localPicturePause &&
                displayedAutoSelection?.Freshness is { } freshness &&
                (autoSelectPlayback?.PlaybackState.SeekTarget.HasValue == true ||
                 autoSelectPlayback?.PlaybackState.SeekVersion != freshness.SeekVersion))
                PresentAutoSelectOverlay(true);
            UpdateAutoRouteAsync();
        };
        InitializePausedAccessory();
        foreach (CheckBox check in new[] { autoToggle, autoFilter, autoColor, autoRefineEdges, autoSubjectDetail, autoStabilize })
        { check.Checked += (_, _) => UpdateAutoSettings(); check.Unchecked += (_, _) => UpdateAutoSettings(); }
        Loaded += (_, _) => { PictureExposedSkin.ModelChanged += OnAutoModelChanged; OnAutoModelChanged(); };
        Unloaded += (_, _) => { PictureExposedSkin.ModelChanged -= OnAutoModelChanged; StopAutoRoute(); };
        SizeChanged += (_, _) => autoSurface.InvalidateVisual();
    }

    /// <summary>
    /// Custom models are keyed by their upper-cased SHA-256, and the built-in detector is keyed by
    /// "mediapipe".
    /// </summary>
    private static string AutoModelId(AutoSelectExperiment model) => model?.Profile.Sha256.ToUpperInvariant() ?? "mediapipe";
    private ulong SavedAutoCategories(AutoSelectExperiment model)
    {
        if (autoModelSelections.TryGetValue(AutoModelId(model), out ulong value)) return value;
        // The built-in default is bits 2 and 3 (3 << 2 = 12).
        if (model == null) return 3UL << 2;
        if (model.Profile.SkinBits != 0) return model.Profile.SkinBits;
        int count = model.Profile.Labels.Length;
        // 1UL << 64 wraps to 1 in C#, so 64 labels are handled separately. For 5 labels with
        // background label 0, all is 31 and the result is 30.
        ulong all = count == 64 ? ulong.MaxValue : (1UL << count) - 1;
        return model.Profile.Background is { } background ? all & ~(1UL << background) : all;
    }

    private void RebuildAutoCategories(AutoSelectExperiment model)
    {
        autoModel = model;
        autoCategories.Children.Clear();
        autoCategoryToggles.Clear();
        ulong saved = SavedAutoCategories(model);
        // Checkbox i maps to bit i of the category mask, for either the model's labels or the
        // built-in categories.
        int count = model?.Profile.Labels.Length ?? PictureAutoSelect.Categories.Length;
        for (int i = 0; i < count; i++)
        {
            string label = model?.Profile.Labels[i] ?? PictureAutoSelect.Categories[i].Name;
            uint rgb = model?.Palette[i] ?? PictureAutoSelect.Categories[i].Argb;
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(new Border { Width = GradeGuideHitWidth, Height = GradeGuideHitWidth,
                Margin = new Thickness(0, 0, 6, 0), Background = new SolidColorBrush(PictureAutoSelect.Tint(rgb)) });
            content.Children.Add(new TextBlock { Text = label });
            CheckBox check = new() { Content = content, IsChecked = (saved & (1UL << i)) != 0, Margin = new Thickness(3) };
            // The built-in detector marks bit 5 (32) as a category that gets extra detail around
            // faces on a paused frame.
            if ((((model?.Profile.AccessoryBits ?? 32UL) & (1UL << i)) != 0))
                check.ToolTip = "A paused frame can get extra detail around detected faces.";
            AutomationProperties.SetName(check, label);
            check.Checked += (_, _) => UpdateAutoSettings();
            check.Unchecked += (_, _) => UpdateAutoSettings();
            autoCategoryToggles.Add(check);
            autoCategories.Children.Add(check);
        }
        autoSubjectDetail.Visibility = autoStabilize.Visibility = model == null ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateAutoModelNote()
    {
        autoModelSetup.Content = AutoModelReady ? "Choose model…" : "Set up model…";
        autoNote.Text = AutoModelReady
            ? (autoModel == null ? autoSelect.PausedSapiens ? "MediaPipe · Sapiens2 on pause" : "MediaPipe" : autoModel.Profile.Name + " (" + autoModel.Profile.Device + ")") + " · Auto-Select pauses only while an object is selected; clearing it restores Auto-Select on the held frame."
            : PictureExposedSkin.SetupError ?? (PictureExposedSkin.IsInstalled ? "The model will be checked when Auto-Select is enabled." : "Set up the model to use Auto-Select.");
    }

    private void OnAutoModelChanged()
    {
        if (disposed) return;
        // The categories are rebuilt when the active model differs from the shown one or from the
        // one the options use. With the built-in model unchanged, only a change of the paused
        // Sapiens setting refreshes the options.
        if (autoModel != AutoSelectExperiment.Active || autoSelect.Model != autoModel)
        {
            RebuildAutoCategories(AutoSelectExperiment.Active);
            UpdateAutoSettings();
        }
        else if (autoSelect.Model == null && autoSelect.PausedSapiens
                 != PicturePausedSapiens.Enabled)
            UpdateAutoSettings();
        UpdateAutoModelNote();
        StartAutoRoute();
        InvalidateRender();
    }

    /// <summary>
    /// Calls are ignored while settings are being restored, so the restore applies them in one
    /// batch, and also before the Auto-Select section exists. A new options object is always
    /// created, and UpdateAutoRouteAsync compares by reference to detect a stale run.
    /// </summary>
    private void UpdateAutoSettings()
    {
        if (autoRestoring || autoSurface == null) return;
        ulong categories = 0;
        for (int i = 0; i < autoCategoryToggles.Count; i++)
            if (autoCategoryToggles[i].IsChecked == true) categories |= 1UL << i;
        autoModelSelections[AutoModelId(autoModel)] = categories;
        autoSelect = new(autoToggle.IsChecked == true, categories, autoFilter.IsChecked == true,
                         autoColor.IsChecked == true, autoRefineEdges.IsChecked == true,
                         autoSubjectDetail.IsChecked == true, autoStabilize.IsChecked == true,
                         autoModel, autoModel == null && PicturePausedSapiens.Enabled);
        StopAutoRoute();
        StartAutoRoute();
        InvalidateRender();
    }

    private Dictionary<string, string> CaptureAutoSelectSettings()
    {
        Dictionary<string, string> result = new()
        {
            ["autoSelect"] = autoSelect.Enabled.ToString(),
            ["autoSelectCategories"] = SavedAutoCategories(null).ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["autoSelectFilter"] = autoSelect.Filter.ToString(),
            ["autoSelectColors"] = autoSelect.Color.ToString(),
            ["autoSelectRefineEdges"] = autoSelect.RefineEdges.ToString(),
            ["autoSelectSubjectDetail"] = autoSelect.SubjectDetail.ToString(),
            ["autoSelectStabilize"] = autoSelect.Stabilize.ToString()
        };
        foreach (var (id, categories) in autoModelSelections) if (id != "mediapipe")
            result["autoSelectCategories." + id] = categories.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return result;
    }

    private void RestoreAutoSelectSettings(IReadOnlyDictionary<string, string> settings)
    {
        if (autoSurface == null) return;
        // autoRestoring keeps each checkbox change from restarting the route. A single
        // UpdateAutoSettings runs after the finally block.
        autoRestoring = true;
        try
        {
            if (settings.TryGetValue("autoSelect", out string enabled) && bool.TryParse(enabled, out bool value))
                autoToggle.IsChecked = value;
            // NumberStyles.None accepts digits only, so signs, spaces and separators make the
            // value be ignored.
            if (settings.TryGetValue("autoSelectCategories", out string categories) &&
                ulong.TryParse(categories, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out ulong mask))
                autoModelSelections["mediapipe"] = mask;
            // [21..] strips the 21-character "autoSelectCategories." prefix. Only valid hashes are
            // kept, and they are stored upper-cased to match AutoModelId. Existing entries for
            // other models are left in place.
            foreach (var setting in settings)
                if (setting.Key.StartsWith("autoSelectCategories.", StringComparison.Ordinal) &&
                    AutoSelectModelProfile.ValidHash(setting.Key[21..]) &&
                    ulong.TryParse(setting.Value, System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out ulong additionalCategories))
                    autoModelSelections[setting.Key[21..].ToUpperInvariant()] = additionalCategories;
            // Rebuilt after the masks are loaded so the checkboxes show the restored categories
            // before the toggles are set.
            RebuildAutoCategories(AutoSelectExperiment.Active);
            if (settings.TryGetValue("autoSelectFilter", out string filter) && bool.TryParse(filter, out value)) autoFilter.IsChecked = value;
            if (settings.TryGetValue("autoSelectColors", out string color) && bool.TryParse(color, out value)) autoColor.IsChecked = value;
            if (settings.TryGetValue("autoSelectRefineEdges", out string refine) && bool.TryParse(refine, out value)) autoRefineEdges.IsChecked = value;
            if (settings.TryGetValue("autoSelectSubjectDetail", out string subject) && bool.TryParse(subject, out value)) autoSubjectDetail.IsChecked = value;
            if (settings.TryGetValue("autoSelectStabilize", out string stabilize) && bool.TryParse(stabilize, out value)) autoStabilize.IsChecked = value;
        }
        finally { autoRestoring = false; }
        UpdateAutoSettings();
    }

    private void StartAutoRoute()
    {
        if (disposed || !IsLoaded || !autoSelect.Enabled || source == null ||
            OffscreenScopeRenderer.IsOffscreen(this)) return;
        // Without a ready model, nothing routes. An installed model with no recorded error is
        // checked in the background, and that check calls back into OnAutoModelChanged.
        if (!AutoModelReady)
        {
            UpdateAutoModelNote();
            if (PictureExposedSkin.IsInstalled && PictureExposedSkin.SetupError == null) CheckAutoModelAsync();
            return;
        }
        UpdateAutoModelNote();
        RefreshPausedAccessoryTimer();
        // The source is claimed only when Filter or Color needs it to apply the selection.
        // BeginAutoSelection may refuse, and then no owner is kept.
        if ((autoSelect.Filter || autoSelect.Color) && autoRouteOwner == null)
        {
            object owner = new();
            if (source.BeginAutoSelection(owner, autoSelect.ColorOnly))
            {
                autoRouteOwner = owner;
                autoRoutedSource = source;
            }
        }
        // The timer runs only when there is something to do: a claimed route or a steady-playback
        // overlay.
        if (!steadyAutoSelectPlayback && autoRouteOwner == null) return;
        autoSelectionTimer.Start();
        UpdateAutoRouteAsync();
    }

    /// <summary>
    /// Reads the newest source frame's regions off the UI thread. While routing is claimed they
    /// are published as the source's auto selection; in steady playback they also become the
    /// prepared overlay, with freshness so it can carry over to the following frames.
    /// </summary>
    private async void UpdateAutoRouteAsync()
    {
        // Fields are snapshotted before any await, so the result can be checked against them
        // later.
        var current = source; var options = autoSelect; var owner = autoRouteOwner; int revision = autoRouteRevision;
        if (autoBusy || disposed || current == null || !options.Enabled || !AutoModelReady ||
            (owner == null && !steadyAutoSelectPlayback)) return;
        using var held = current.AcquireUnprocessed();
        // Skips frames with no signal, frozen analysis, or the same identity as the last processed
        // frame.
        if (held?.HasSignal != true || held.IsAnalysisFrozen || held.Identity == autoLastIdentity) return;
        // autoBusy keeps timer ticks from starting overlapping passes.
        autoBusy = true;
        try
        {
            using var slot = await AutoColorSlots.EnterAsync();
            using var input = held.AcquireAnalysisInput();
            // Detection runs on the camera-base developed image when the source provides one, and
            // otherwise on a plain acquisition of the input.
            using var developed = current.AcquireCameraBaseOf(input) ?? input.Acquire();
            var analysis = autoAnalysis;
            long? seekVersion = autoSelectPlayback?.PlaybackState.SeekVersion;
            bool steady = steadyAutoSelectPlayback;
            var (regions, colors, freshness) = await Task.Run(() =>
            {
                var read = ReadAutoRegions(developed, options, analysis);
                return (read, PictureAutoSelect.Colors(developed, read, options.Categories, options.Color, options.Model),
                    steady ? new PictureAutoSelectFreshness(input, seekVersion) : null);
            });
            // Results are dropped if StopAutoRoute ran in the meantime (revision changed), the
            // options were replaced, or the view was disposed.
            if (disposed || revision != autoRouteRevision || !ReferenceEquals(options, autoSelect)) return;
            autoLastIdentity = held.Identity;
            if (owner != null && colors != null)
                current.TryPublishAutoSelection(owner, held, PictureAutoSelect.Mask(held, colors), colors);
            if (!steady) return;
            preparedAutoSelection = new(input.Identity, options, PictureAutoSelect.Overlay(regions, options.Categories, options.Model)!, regions, freshness);
            PresentAutoSelectOverlay(true);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { autoNote.Text = "Auto-Select failed • " + exception.Message; }
        finally { autoBusy = false; }
    }

    private async void CheckAutoModelAsync()
    {
        // The revision check drops the callback if the route was stopped or restarted while the
        // model was being prepared.
        int revision = autoRouteRevision;
        autoNote.Text = "Checking the model and DirectML…";
        await PictureExposedSkin.PrepareAsync(false);
        if (revision == autoRouteRevision && IsLoaded) OnAutoModelChanged();
    }

    private void StopAutoRoute()
    {
        // Bumping the revision invalidates any detection pass or model check still in flight.
        autoRouteRevision++;
        pausedAccessoryTimer?.Stop();
        ClearPausedAccessory();
        autoSelectionTimer?.Stop();
        // The claim is released on the source it was made on, which may no longer be the current
        // source.
        if (autoRouteOwner != null) autoRoutedSource.EndAutoSelection(autoRouteOwner);
        autoRouteOwner = null;
        autoRoutedSource = null;
        // -1 lets the next frame be processed even if its identity matches the last processed one.
        autoLastIdentity = -1L;
        ResetAutoAnalysis();
        preparedAutoSelection = null;
        displayedAutoSelection = null;
        autoSurface?.InvalidateVisual();
    }

    /// <summary>
    /// Returns true when the overlay must be computed during rendering. That happens when
    /// Auto-Select is ready, the source has no analysis mask, and the frame has signal, in one of
    /// two cases. Either the frame is frozen, or playback is not steady and the selection is not
    /// colour-only, no route is claimed, or the frame has a sample mask that was not auto-selected.
    /// </summary>
    private bool NeedsInlineAutoSelectOverlay(VideoFrame frame, AutoSelectOptions options) =>
        options.Enabled && source?.HasAnalysisMask != true && (options.Model != null || PictureExposedSkin.IsReady) &&
        frame.HasSignal && (frame.IsAnalysisFrozen ||
                            (!steadyAutoSelectPlayback &&
                             (!options.ColorOnly || autoRouteOwner == null ||
                              frame.SampleMask != null && !frame.IsAutoSelected)));
}

/*
 * Builds three parts of the preview view: a per-source 3D LUT picker with an Invert option, a
 * timer-driven pass that re-reads auto-selection regions on a paused frame, and picture tools
 * (inspector pane, scope highlight overlay, object selection controls). LUT applies and paused
 * passes both reject stale results. A LUT apply compares the lutRequest counter and the current
 * source after its await. A paused pass records a request in pausedAccessoryAttempt and rechecks
 * it before and after its background read. The updatingLut flag silences the LUT control handlers
 * while RefreshLutSelection rewrites those controls from the source. Highlight participation
 * registers this view in a shared per-source state table and clears that state once no picture
 * remains.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal sealed partial class VideoPreviewView : RealtimeScopeView,
    IScopeControls, IPictureWhiteBalanceTarget, IScopeWhiteBalanceRequest, IDisposable, ISeparateAudioScope,
    IPictureInspection, IAudioPlaybackScope, IPlaybackScope, IScopeResumeRequest, IScopeToolbarActions,
    IPictureTools
{
    // Source-owned LUT selector. New requests bump a generation before their
    // awaits, so a slower file read cannot resurrect an older choice.
    private void InitializeLutOptions()
    {
        // Without LUT permission for the edition no LUT controls are created, and a null
        // lutSelector makes SetLutSource and RefreshLutSelection skip their control work.
        if (!EditionPolicy.AllowsLut(edition)) return;
        // Starts disabled; RefreshLutSelection enables it only while a source is connected.
        lutSelector = new ComboBox{MinWidth = 180, IsEnabled = false,
            DisplayMemberPath = ""};
        AutomationProperties.SetName(lutSelector, "Source 3D LUT");
        lutStatus = new TextBlock{TextWrapping = TextWrapping.Wrap, MaxWidth = 300,
            Visibility = Visibility.Collapsed};
        lutInvert = new CheckBox{Content = "Invert", ToolTip =
            "Approximate original colors. Clipped or ambiguous colors cannot be fully recovered."};
        AutomationProperties.SetName(lutInvert, "Source 3D LUT invert");
        // Invert is docked right and added first, so the selector, as the last child, fills the
        // remaining width.
        var dock = new DockPanel();
        lutInvert.Margin = new Thickness(8, 0, 0, 0);
        lutInvert.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(lutInvert, Dock.Right);
        dock.Children.Add(lutInvert);
        dock.Children.Add(lutSelector);
        options.Children.Add(CollapsibleOptions("Source 3D LUT", ScopeOptionsLayout.Section("Source 3D LUT", dock,
            lutStatus)));
        InitializeLutComparisonOptions();
        // Both toggle handlers reapply the source's current LUT under the new invert state;
        // ApplyLutSelectionAsync goes back to OriginalLut first, so toggling never inverts an
        // already inverted table.
        lutInvert.Checked += async (_, _) =>
        {
            if (!updatingLut) await ApplyLutSelectionAsync(lutSource?.Lut);
        };
        lutInvert.Unchecked += async (_, _) =>
        {
            if (!updatingLut) await ApplyLutSelectionAsync(lutSource?.Lut);
        };
        // Fills the list once now; the DropDownOpened hook rebuilds it from LutLibrary.Loaded each
        // time the list opens.
        RefreshLutSelection();
        lutSelector.DropDownOpened += (_, _) => RefreshLutSelection();
        lutSelector.SelectionChanged += async (_, _) =>
        {
            // Skips changes made by RefreshLutSelection itself and any selection while no source
            // is connected.
            if (updatingLut || lutSource == null) return;
            var selected = lutSelector.SelectedItem;
            if (selected is string loadSelection && loadSelection == LoadLut)
            {
                // Captures the source before the modal dialog so a LUT imported after the user
                // switched sources is not applied to the new one; only a status message is shown
                // then.
                var source = lutSource;
                var dialog = new OpenFileDialog
                {
                    Title = "Load 3D Cube LUT",
                    Filter = "Cube LUT (*.cube)|*.cube",
                    CheckFileExists = true
                };
                try
                {
                    if (dialog.ShowDialog(Window.GetWindow(this)) == true)
                    {
                        var lut = LutLibrary.Import(dialog.FileName);
                        if (lutSource == source)
                                await ApplyLutSelectionAsync(lut);
                        else SetLutStatus("LUT loaded. Select a connected source to apply it.");
                    }
                }
                catch (Exception error) when (error is IOException or InvalidDataException
                    or UnauthorizedAccessException or ArgumentException)
                {
                    SetLutStatus("Could not load LUT: " + error.Message);
                }
                // Runs after success, cancel or failure alike, so the selector falls back to the
                // source's actual LUT and the Load entry never stays selected.
                RefreshLutSelection();
                return;
            }
            // Only a CubeLut item or the NoLut entry applies anything; NoLut becomes null through
            // the as cast, which removes the source's LUT.
            if (selected is not CubeLut && !(selected is string name && name == NoLut)) return;
            await ApplyLutSelectionAsync(selected as CubeLut);
        };
    }
    /// <summary>
    /// Applies a library LUT, or its inverse when Invert is on, to the source. The inverse is built
    /// off the UI thread; a newer request or another source drops the result.
    /// </summary>
    private async Task ApplyLutSelectionAsync(CubeLut? lut, bool? invert = null)
    {
        // Bumped before any await; later calls, SetLutSource and OnSourceLutChanged bump it too,
        // marking this request stale.
        int request = Interlocked.Increment(ref lutRequest);
        var source = lutSource;
        if (source == null) return;
        // A stored LUT may be an inverse carrying its OriginalLut; starting from the base table
        // means the inverse is always computed from the original, never from an inverse.
        var original = lut?.OriginalLut ?? lut;
        bool inverse = invert ?? lutInvert?.IsChecked == true;
        try
        {
            // The inverse is built on the thread pool because it may be slow; a non-inverted LUT
            // is used as is.
            var effective = original is null ? null : inverse ? await Task.Run(original.GetInverse) : original;
            // Drops the result when a newer request started or the source changed during the
            // await.
            if (request != Volatile.Read(ref lutRequest) || lutSource != source) return;
            source.SetLut(effective, LutFrameProcessor.Apply, deferPixels: true);
            // An empty message collapses the status text, so success hides any earlier error.
            SetLutStatus("");
        }
        catch (Exception error) when (error is InvalidOperationException or ArgumentException or InvalidDataException)
        {
            SetLutStatus("Could not apply LUT: " + error.Message);
        }
    }
    private void SetLutStatus(string message)
    {
        // Called only on paths that exist once the LUT controls were created.
        lutStatus!.Text = message;
        lutStatus.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
    }
    private void SetLutSource(SharedFrameSource? source)
    {
        // Invalidates any apply still running for the previous source.
        Interlocked.Increment(ref lutRequest);
        // Unhooks the old source so its LUT changes no longer refresh this view.
        if (lutSource != null) lutSource.LutChanged -= OnSourceLutChanged;
        lutSource = source;
        // Without LUT controls the source is only recorded; no handler is attached.
        if (lutSelector == null) return;
        if (lutSource != null) lutSource.LutChanged += OnSourceLutChanged;
        RefreshLutSelection();
    }
    private void OnSourceLutChanged()
    {
        // A LUT change from the source outranks pending applies; the event may arrive off the UI
        // thread, so the refresh is marshalled.
        Interlocked.Increment(ref lutRequest);
        if (Dispatcher.CheckAccess()) RefreshLutSelection();
        else Dispatcher.BeginInvoke(new Action(RefreshLutSelection));
    }
    private void RefreshLutSelection()
    {
        if (lutSelector == null) return;
        RefreshLutComparisonAvailability();
        // Raised while ItemsSource, SelectedItem and IsChecked are rewritten so the handlers do
        // not treat them as user choices; the finally resets it even if a step throws.
        updatingLut = true;
        try
        {
            var lut = lutSource?.Lut;
            // Records the source's effective LUT, inverted or not, in LastSourceLuts, creating the
            // entry on first use.
            if (lut != null) LastSourceLuts.GetValue(lutSource!, _ => new()).Effective = lut;
            var paired = lut?.OriginalLut ?? lut;
            // The selector shows the base table; the value LutLibrary.Add returns replaces paired
            // and is what gets selected.
            if (paired != null) paired = LutLibrary.Add(paired);
            // Rebuilt each time: NoLut first, then loaded LUTs, then LoadLut last.
            lutSelector.ItemsSource = new object[] { NoLut }.Concat(LutLibrary.Loaded).Append(LoadLut).ToArray();
            lutSelector.SelectedItem = (object?)paired ?? NoLut;
            lutSelector.IsEnabled = lutSource != null;
            // Invert mirrors whether the current LUT is an inverse, and it is enabled only when a
            // base LUT is selected.
            lutInvert!.IsChecked = lut?.IsInverse == true;
            lutInvert.IsEnabled = paired != null;
        }
        finally { updatingLut = false; }
    }
    private void InitializePausedAccessory()
    {
        // Ticks every 100 ms at background priority, only while RefreshPausedAccessoryTimer keeps
        // it started.
        pausedAccessoryTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };
        pausedAccessoryTimer.Tick += (_, _) => UpdatePausedAccessory();
    }
    public void SetPlayback(IVideoPlayback? playback)
    {
        // Ignores a repeat of the same playback; otherwise drops paused work and re-evaluates the
        // timer.
        if (autoSelectPlayback == playback) return;
        autoSelectPlayback = playback; ClearPausedAccessory(); RefreshPausedAccessoryTimer();
    }
    internal void SetLocalPicturePause(bool paused)
    {
        if (localPicturePause == paused) return;
        localPicturePause = paused; ClearPausedAccessory(); RefreshPausedAccessoryTimer();
        // Pausing runs a pass at once instead of waiting for a tick; unpausing re-presents the
        // overlay when the frame has signal.
        if (paused) UpdatePausedAccessory(); else if (PresentedMetadata?.HasSignal == true)
            PresentAutoSelectOverlay(true);
    }
    private bool TransportPause(out VideoPlaybackState? state)
    {
        state = autoSelectPlayback?.PlaybackState;
        // True only for a non-null state that is not playing and has no pending seek; a null
        // playback or state yields false.
        return state is { IsPlaying: false, SeekTarget: null };
    }
    private void RefreshPausedAccessoryTimer()
    {
        if (pausedAccessoryTimer == null) return;
        // Stops when disposed, unloaded, without a source, with auto-select off, with the model
        // not ready, when offscreen, or with neither a local pause nor a playback. It also stops
        // when neither paused sapiens, accessory refinement, nor steady playback under a local
        // pause applies.
        if (disposed || !IsLoaded || source == null || !autoSelect.Enabled
            || (!autoSelect.PausedSapiens && !WantsPausedAccessories(autoSelect)
                && (!steadyAutoSelectPlayback || !localPicturePause))
            || !AutoModelReady
            || (!localPicturePause && autoSelectPlayback == null)
            || OffscreenScopeRenderer.IsOffscreen(this))
            pausedAccessoryTimer.Stop();
        else pausedAccessoryTimer.Start();
    }
    /// <summary>
    /// Needs a category bit shared with the model's accessory bits and nonzero face bits; with no
    /// model, Categories 32 gives 32 &amp; (1 &lt;&lt; 5) = 32, and the null FaceBits compares
    /// unequal to 0, so the result is true.
    /// </summary>
    private static bool WantsPausedAccessories(AutoSelectOptions options)
        => (options.Categories & (options.Model?.Profile.AccessoryBits ?? 1 << 5)) != 0
            && options.Model?.Profile.FaceBits != 0;
    private void ClearPausedAccessory()
    {
        // Clearing the attempt lets the next tick start again even for the same frame.
        pausedAccessoryWork?.Cancel();
        pausedAccessoryAttempt = null;
        pausedAccessoryPresentation = null;
    }
    private async void UpdatePausedAccessory()
    {
        // Fields are read once so every check and the request use one consistent set.
        var current = source; var options = autoSelect; var local = localPicturePause;
        var refine = WantsPausedAccessories(options);
        var sapiens = options.PausedSapiens && options.Categories != 0;
        // Repeats the timer's gates and adds visibility and the absence of an analysis snapshot;
        // failing any discards pending state.
        if (disposed || !IsLoaded || !IsVisible || current == null || current.HasAnalysisSnapshot
            || !options.Enabled || (!sapiens && !refine && !(steadyAutoSelectPlayback && local))
            || !AutoModelReady || OffscreenScopeRenderer.IsOffscreen(this))
        {
            ClearPausedAccessory();
            return;
        }
        long transportVersion = 0;
        // App-authored transport state supersedes the current frame. A stale
        // still cannot request a paused sapiens pass while the transport resumes.
        if (!local)
        {
            // Playing, seeking or buffering drops an earlier paused attempt and restores the
            // normal overlay.
            if (!TransportPause(out var transport) || current.IsBuffering)
            {
                if (pausedAccessoryAttempt != null)
                {
                    ClearPausedAccessory();
                    if (PresentedMetadata?.HasSignal == true) PresentAutoSelectOverlay(true);
                }
                return;
            }
            // The non-null state from TransportPause supplies the seek version, so StillCurrent
            // can reject a result after a seek.
            transportVersion = transport!.SeekVersion;
            // While autoBusy is set the tick returns; a later tick retries.
            if (autoBusy) return;
        }
        // A local pause reads the presented frame; a transport pause reads the source's
        // unprocessed frame.
        using var held = local ? AcquirePresentedFrame() : current.AcquireUnprocessed();
        if (held?.HasSignal != true || held.IsAnalysisFrozen) return;
        using var input = held.AcquireAnalysisInput();
        using var developed = local ? held.AcquireDevelopedAnalysisInput()
            : current.AcquireCameraBaseOf(input);
        // A tick whose request equals the current attempt does nothing, so one frame is processed
        // once.
        var request = new PausedAccessoryRequest(current, options, autoSelectPlayback, local,
            local ? input.Identity : held.Identity, transportVersion);
        if (pausedAccessoryAttempt == request) return;
        // Work for a different request is cancelled and this tick returns; the finally then frees
        // pausedAccessoryWork so a later tick starts the new request.
        if (pausedAccessoryWork != null) { pausedAccessoryWork.Cancel(); return; }
        pausedAccessoryAttempt = request;
        // Regions already shown for the same frame identity and options serve as the baseline and
        // skip a fresh ReadAutoRegions.
        var displayed = local ? displayedAutoSelection : preparedAutoSelection;
        var baseline = displayed?.Identity == input.Identity && displayed.Options == options
            ? displayed.Regions : null;
        // Steady playback under a local pause with no baseline still needs a pass to compute the
        // exact tint, even with sapiens and refinement off.
        bool needsExactTint = steadyAutoSelectPlayback && local && baseline == null;
        if (!sapiens && !refine && !needsExactTint) return;
        var work = new CancellationTokenSource();
        pausedAccessoryWork = work;
        var cancellation = work.Token;
        // Cancellation from this token and any other exception both end the pass without a
        // message; the finally frees pausedAccessoryWork, while pausedAccessoryAttempt stays set,
        // so an equal request is not retried until it is cleared.
        try
        {
            using var idle = await PausedAccessorySlots.EnterAsync();
            // Checked after waiting for a slot and again after the background read: the attempt is
            // unchanged, the presented sequence still matches the held frame, and a transport
            // pause keeps the same playback, seek version and a stopped state.
            bool StillCurrent()
            {
                var latestState = autoSelectPlayback?.PlaybackState;
                var seek = local ? null : latestState;
                bool sameTarget = autoSelectPlayback == request.Playback
                    && seek?.SeekVersion == request.SeekVersion;
                return !disposed && pausedAccessoryAttempt == request
                    && PresentedMetadata?.Sequence == held.Sequence
                    && (local || sameTarget)
                    // VideoRenderer may already advance Position while playback
                    // remains intentionally paused, so do not reject the same
                    // manual/loop target merely because the wall clock moved.
                    && (local || latestState?.IsPlaying == false);
            }
            if (!StillCurrent()) return;
            var produced = await Task.Run(() =>
            {
                cancellation.ThrowIfCancellationRequested();
                // Sapiens2 reads the held frame guided by the MediaPipe labels; otherwise the
                // accessories around detected faces are classified again at a larger size.
                var regions = baseline ?? ReadAutoRegions(developed, options, null);
                // Sapiens wins over refinement; a null reader result keeps the previous regions.
                if (sapiens) regions = PicturePausedSapiens.TryRead(developed, regions, cancellation) ?? regions;
                else if (refine) regions = options.Model?.RefineAccessories(developed, regions, cancellation)
                    ?? PictureExposedSkin.RefinePausedAccessories(developed, regions, cancellation);
                cancellation.ThrowIfCancellationRequested();
                // Null colors give no tint; no labels give no presentation, and then the whole
                // result, colors included, is dropped below.
                VideoSampleColors? colors = PictureAutoSelect.Colors(developed, regions, options.Categories, options.Color, options.Model);
                VideoSampleMask? tint = colors is null ? null : PictureAutoSelect.Mask(developed, colors);
                AutoSelectPresentation? presentation = regions.Labels.Length == 0 ? null : new AutoSelectPresentation(input.Identity, options,
                    PictureAutoSelect.Overlay(regions, options.Categories, options.Model)!, regions);
                return (presentation, tint, colors);
            }, cancellation);
            if (produced.presentation == null || !StillCurrent()) return;
            if (produced.colors != null) {
                // The tint is published only while this view owns the route for the current
                // source; on success autoLastIdentity records the frame.
                var owner = autoRouteOwner;
                if (owner != null && autoRoutedSource == current &&
                    current.TryPublishAutoSelection(owner, held, produced.tint,
                        produced.colors)) autoLastIdentity = held.Identity;
            }
            pausedAccessoryPresentation = produced.presentation;
            if (PresentedMetadata?.HasSignal == true) PresentAutoSelectOverlay(true);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception) { }
        finally { pausedAccessoryWork = null; work.Dispose(); }
    }
    /// <summary>
    /// Falls back to 1 when no inspector exists.
    /// </summary>
    private int inspectorSampleSize => pixelInformation?.SampleSize ?? 1;
    protected override int InspectorSampleSize => inspectorSampleSize;
    protected override bool IsInspectorSamplingControl(DependencyObject target)
        => pixelInformation?.IsSamplingControl(target) == true;
    private void InitializeInspectorPane()
    {
        pixelInformation = new(null);
        pixelInformation.SampleSizeChanged += RefreshPointInspectorReadout;
        inspectorPane = pixelInformation.Pane;
        // The inspector takes a new auto-width column at index 2; OnPointInspectorModeChanged then
        // sets its first visibility.
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(inspectorPane, 2);
        Children.Add(inspectorPane);
        OnPointInspectorModeChanged();
    }
    private void SetInspectorSampleSize(int size) => pixelInformation?.SetSampleSize(size);
    protected override void OnPointInspectorModeChanged()
    {
        this.UpdateAnalysisRegionTool();
        if (inspectorPane != null)
            inspectorPane.Visibility = PointInspectorEnabled ? Visibility.Visible : Visibility.Collapsed;
        UpdateTimecodeOverlay();
        UpdateCaptionOverlay();
    }
    protected override void OnPointInspectorReset() => pixelInformation?.Reset();
    protected override void OnPointInspectorSample(VideoFrame frame, int x, int y) => pixelInformation?.Update(frame, x, y);
    internal BitmapSource? ScopeHighlightMask => scopeHighlightSurface?.Mask;
    internal void RefreshZebraHighlights()
    { scopeHighlightSurface?.RefreshPhase(); curveHighlightSurface?.RefreshPhase(); }
    private void InitializeScopeHighlight(bool available)
    {
        scopeHighlight.Content = ScopeToolbarIcons.CreateHighlightIcon(scopeHighlight);
        scopeHighlight.SetResourceReference(StyleProperty, "ToolbarToggleButtonStyle");
        AutomationProperties.SetName(scopeHighlight, "Highlight");
        scopeHighlight.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
        // Both toggle states re-evaluate whether this view takes part in the source's highlight.
        scopeHighlight.Checked += (_, _) => UpdateScopeHighlightSource();
        scopeHighlight.Unchecked += (_, _) => UpdateScopeHighlightSource();
        // Visual participation follows the actual tree, not merely whether the
        // optional pane was populated by callers. Hidden/inactive Highlight
        // must not retain the app's only read/apply overlay source.
        Loaded += (_, _) => UpdateScopeHighlightSource();
        // Loaded, Unloaded and visibility changes also re-evaluate, so a hidden or unloaded view
        // releases its place.
        Unloaded += (_, _) => UpdateScopeHighlightSource();
        IsVisibleChanged += (_, _) => UpdateScopeHighlightSource();
    }
    private void UpdateScopeHighlightSource()
    {
        // The source counts only while the view is live, onscreen and the Highlight toggle is
        // visible and checked; otherwise next is null.
        var next = !disposed
            && IsLoaded && IsVisible
            && !OffscreenScopeRenderer.IsOffscreen(this)
            && scopeHighlight.Visibility == Visibility.Visible
            && scopeHighlight.IsChecked == true
            ? source : null;
        if (highlightSource == next) return;

        // Leaving a source removes this view from its pictures; as owner it also drops the region
        // and bumps PictureVersion, and the last picture to leave clears the state.
        if (highlightSource != null
            && RealtimeScopeView.scopeHighlights.TryGetValue(highlightSource, out var priorState))
        {
            // The retained mask belongs to this view until some other live
            // picture republishes it or its sole controller closes.
            priorState.Pictures.Remove(this);
            if (ReferenceEquals(priorState.PictureOwner, this))
            {
                priorState.PictureOwner = null;
                priorState.PictureRegion = null;
                priorState.PictureVersion++;
            }
            if (priorState.Pictures.Count == 0) priorState.Clear();
        }
        highlightSource = next;
        // The old mask is cleared first; a new source then registers this view and shows its
        // retained mask.
        ShowScopeHighlight(null);
        if (next != null)
        {
            var nextState = RealtimeScopeView.scopeHighlights.GetOrCreateValue(next);
            nextState.Pictures.Add(this);
            ShowScopeHighlight(nextState.Mask);
        }
    }
    internal void ShowScopeHighlight(BitmapSource? mask)
    {
        // A null mask always passes through to clear; a real mask is dropped unless the view is
        // live, checked and showing the highlight source.
        if (mask != null && (disposed || !IsLoaded || !IsVisible
            || scopeHighlight.IsChecked != true || source != highlightSource))
            mask = null;
        // Created only when a mask first needs showing, placed just above the presenter in its
        // column so it draws over the picture without taking clicks.
        if (scopeHighlightSurface == null && mask != null)
        {
            scopeHighlightSurface = new CurveHighlightSurface(this) { IsHitTestVisible = false };
            Grid.SetColumn(scopeHighlightSurface, Grid.GetColumn(presenter));
            Children.Insert(Children.IndexOf(presenter) + 1, scopeHighlightSurface);
        }
        scopeHighlightSurface?.SetMask(mask);
    }
    // Picture's compact quick-toggle cluster.
    IEnumerable<ButtonBase> IScopeToolbarActions.ToolbarActions
        => [scopeHighlight, objectClearToolbar];
    /// <summary>
    /// When subscribed, Resume invokes this instead of its own release.
    /// </summary>
    public event Action? ResumeLiveRequested;
    private void AddObjectSelectionControls(StackPanel parent)
    {
        parent.Children.Add(new TextBlock { Text = "Experimental object selection • input-wide masks",
            Margin = new Thickness(3, 7, 3, 3), TextWrapping = TextWrapping.Wrap });
        objectMode = new ComboBox { ItemsSource = new[] { "Object clicks", "Brush correction" },
            SelectedIndex = 0, Margin = new Thickness(3) };
        // Radius snaps to whole pixels from 1 to 128; 12 matches the label's starting text.
        objectRadius = new Slider { Minimum = 1, Maximum = 128, Value = 12,
            TickFrequency = 1, IsSnapToTickEnabled = true, Width = 120,
            ToolTip = "Brush radius in native source pixels" };
        parent.Children.Add(objectMode);
        var radiusLabel = new TextBlock { Text = "Brush radius 12 px",
            Margin = new Thickness(3), VerticalAlignment = VerticalAlignment.Center, Width = 118 };
        objectRadius.ValueChanged += (_, _) => radiusLabel.Text =
            $"Brush radius {(int)objectRadius!.Value} px";
        var radiusRow = new StackPanel { Orientation = Orientation.Horizontal };
        radiusRow.Children.Add(radiusLabel);
        radiusRow.Children.Add(objectRadius);
        parent.Children.Add(radiusRow);
        var actions = new WrapPanel();
        // Publishes only when this view owns the selection and the controller undid something; the
        // refresh always runs.
        objectUndo = Action("Undo", () =>
        { if (OwnsObjectSelection && objectController.Undo()) PublishObjectSelection(); RefreshObjectSelection(); });
        objectClear = Action("Clear", ClearObjectSelection);
        // A toolbar duplicate of Clear, collapsed initially.
        objectClearToolbar = ScopeToolbarIcons.CreateSelectionAction(
            "Clear object selection", "Clear object selection • keep the current live or paused image",
            "M 2,7 V 2 H 7 M 13,2 H 18 V 7 M 18,13 V 18 H 13 M 7,18 H 2 V 13 M 7,7 L 13,13 M 13,7 L 7,13");
        objectClearToolbar.Visibility = Visibility.Collapsed;
        objectClearToolbar.Click += (_, _) => ClearObjectSelection();
        // Uses the subscriber when present; otherwise releases an owned selection or drops the
        // source's analysis snapshot, then refreshes.
        objectResume = Action("Resume", () => { (ResumeLiveRequested ??
            (OwnsObjectSelection ? ReleaseObjectSelection :
                () => source?.SetAnalysisSnapshot(null)))(); RefreshObjectSelection(); });
        foreach (var button in new[] { objectUndo, objectClear, objectResume })
            actions.Children.Add(button);
        parent.Children.Add(actions);
        parent.Children.Add(objectStatus);
        parent.Children.Add(objectOverlayToggle);
        objectOverlayToggle.Checked += (_, _) => objectSurface?.InvalidateVisual();
        objectOverlayToggle.Unchecked += (_, _) => objectSurface?.InvalidateVisual();
        Button Action(string label, Action action)
        {
            var name = "Object selection " + label;
            // Any label other than Undo or Clear gets the Resume tooltip and icon.
            var (tip, path) = label switch { "Undo" =>
                ("Undo object selection edit",
                "M 2,2 V 8 H 8 M 2,8 C 5,-1 18,1 18,10 C 18,17 10,20 5,16"),
                "Clear" => ("Clear object selection • keep the current live or paused image", "M 2,7 V 2 H 7 M 13,2 H 18 V 7 M 18,13 V 18 H 13 M 7,18 H 2 V 13 M 7,7 L 13,13 M 13,7 L 7,13"),
                _ => ("Resume live video and clear object selection", "M 5,2 L 17,10 L 5,18 Z") };
            var button = ScopeToolbarIcons.CreateSelectionAction(name, tip, path);
            button.Click += (_, _) => action();
            return button;
        }
        parent.Children.Add(new TextBlock
        {
            Text = "Click selects • click outside clears • click again selects anew. " +
                "Ctrl adds • Alt removes. Shift/Ctrl do not change the Picture display while " +
                "this tool is active. Brush paints; Alt-brush erases. Automatic pause follows " +
                "App settings (on by default). With pause off, the mask stays fixed over live video " +
                "without tracking. Clear removes the mask; Resume clears selection and releases its " +
                "pause. Audio and recording continue.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(3), FontSize = 11,
        });
    }
    private void ClearObjectSelection()
    {
        // Any stroke in progress ends first; clearing and publishing happen only when this view
        // owns the selection.
        EndObjectStroke(false);
        if (OwnsObjectSelection) { objectController.Clear(); PublishObjectSelection(); }
        RefreshObjectSelection();
    }
    /// <summary>
    /// Owned only when objectSource exists and reports objectOwner as its selection owner.
    /// </summary>
    private bool OwnsObjectSelection
        => objectSource != null && objectSource.IsAnalysisSelectionOwnedBy(objectOwner);
}

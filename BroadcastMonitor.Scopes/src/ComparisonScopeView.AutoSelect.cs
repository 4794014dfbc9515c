/*
 * Handles source inspection, frame freezing, CPU rendering of category-coloured pairs and the
 * region auto-select tool of the comparison view. Freezing holds one presented frame per slot, and
 * both slots share a single frame when they show the same source. The auto-select hold goes
 * further: it pauses playing transports and holds the other sources, then
 * AdvanceComparisonAutoSelect segments the chosen reference source on a worker thread. Category
 * toggles and region clicks feed RequestComparisonAutoPublication, which projects the chosen
 * regions through the alignment onto both held frames and publishes them as the analysed pair.
 * Version and selection-epoch counters let work that finishes after a reset, a resume or a newer
 * request discard its result and release its frame leases.
 */
using BroadcastMonitor.Core;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace BroadcastMonitor.Scopes;

internal sealed partial class ComparisonScopeView : RealtimeScopeView, IComparisonScope, IPlaybackScope, IScopeResumeRequest, IScopeSelectionPause, IScopeControls
{
    private enum AlignmentDrag { Source, DrawArea, MoveArea, ResizeArea }
    /// <summary>Source inspection by index: both sources, or one of them shown on its own.</summary>
    private static class SourceInspection { internal const int Both = 0, FirstOnly = 1, SecondOnly = 2; }

    protected override VideoPixelFormat? RequestedFormat => null;
    public override FrameworkElement? OptionsElement => options;
    /// <summary>
    /// Combined puts a 16:9 waveform beside the square vectorscope; side-by-side doubles the width.
    /// </summary>
    public override double DisplayAspectRatio =>
        (combined ? 25d / 9 : picture ? pictureAspectRatio > 0 ? pictureAspectRatio : 16d / 9
            : currentRenderer?.First?.DisplayAspectRatio ?? 16d / 9) * (SideBySideActive ? 2 : 1);
    public event Action<Brush, Brush>? InputColorsChanged;
    /// <summary>Freeze both is the auto-select hold while that tool is on.</summary>
    internal bool AutoSelectFreezeMode => comparisonAutoToolActive;
    /// <summary>
    /// Side-by-side doubles the aspect ratio and renders each source into half the width.
    /// </summary>
    private bool SideBySideActive => comparisonDisplay == ComparisonDisplay.SideBySide;
    /// <summary>
    /// Split is chosen with its toggles rather than as a display mode; inspecting one source shows
    /// that source alone.
    /// </summary>
    private ComparisonDisplay EffectiveDisplay => sourceInspection == SourceInspection.Both
        && (splitSettings.Horizontal || splitSettings.Vertical) ? ComparisonDisplay.Split : InspectionDisplay(comparisonDisplay);
    /// <summary>
    /// Inspecting one source overrides any display mode with that source's pass-through, as
    /// Composite handles Source1 and Source2.
    /// </summary>
    private ComparisonDisplay InspectionDisplay(ComparisonDisplay display) => sourceInspection switch
    {
        SourceInspection.FirstOnly => ComparisonDisplay.Source1,
        SourceInspection.SecondOnly => ComparisonDisplay.Source2,
        _ => display
    };
    /// <summary>In the combined view the vectorscope takes the right 9/25 of the picture.</summary>
    private bool CombinedVectorPointer
    {
        get
        {
            if (!combined) return false;
            Rect bounds = PictureImageBounds();
            // The vectorscope takes the right 9/25 = 0.36 of the picture, so the pointer is over
            // it from 1 - 0.36 = 0.64 of the width onward. An empty picture width counts as not
            // over it.
            return bounds.Width > 0 && (Mouse.GetPosition(presenter).X - bounds.X) / bounds.Width >= 0.64;
        }
    }

    /// <summary>
    /// source is one of the SourceInspection values. InspectionDisplay treats any value other than
    /// 1 or 2 as both sources, but Split is only chosen for exactly 0.
    /// </summary>
    public void SetSourceInspection(int source)
    {
        sourceInspection = source;
        HideSideBySidePointer();
        UpdateAlignmentPreviewLayout();
        alignmentPreview.Refresh();
        InvalidateRender();
    }

    /// <summary>
    /// Stores the transport that the auto-select hold pauses and steps for the first source;
    /// SetSecondPlayback does the same for the second.
    /// </summary>
    public void SetPlayback(IVideoPlayback? playback) => firstAutoPlayback = playback;
    internal void SetSecondPlayback(IVideoPlayback? playback) => secondAutoPlayback = playback;

    /// <summary>An automatic selection carries its category colours on the frame.</summary>
    private static bool HasComparisonAutoDisplay(VideoFrame frame) => frame.IsAutoSelected && frame.SampleColors is not null;

    /// <summary>
    /// The render path learns each source's aspect; the alignment overlays follow it.
    /// </summary>
    private void PublishAlignmentGeometry(ComparisonAlignment state)
    {
        // Returns early when neither aspect changed, so overlays are redrawn only on a real
        // change; the with expression keeps every other alignment field.
        if (alignment.FirstAspect == state.FirstAspect && alignment.SecondAspect == state.SecondAspect) return;
        alignment = alignment with { FirstAspect = state.FirstAspect, SecondAspect = state.SecondAspect };
        DrawAlignmentOverlays();
    }

    /// <summary>
    /// Both is handled as a pair freeze; a single toggle brings each slot's held frame in line with
    /// its own toggle, sharing the first frame when both slots show one source.
    /// </summary>
    private void SetFrozen(bool both, bool enabled)
    {
        // updatingFreezeControls is set while this method writes freezeBoth below, so a call made
        // during that write returns here at once.
        if (updatingFreezeControls) return;
        if (both) { SetComparisonPairFreeze(enabled); return; }
        // The held frames are swapped under freezeSync, so code that takes the same lock sees each
        // slot either before or after the swap.
        using (freezeSync.EnterScope())
        {
            // Acts only when a checkbox and the held frame disagree. The old frame is disposed
            // before a new one is acquired or the slot is cleared.
            if ((freezeFirst.IsChecked == true) != frozenFirst is not null)
            {
                frozenFirst?.Dispose();
                frozenFirst = freezeFirst.IsChecked == true ? firstSource?.AcquireForPresentation() : null;
            }
            if ((freezeSecond.IsChecked == true) != frozenSecond is not null)
            {
                frozenSecond?.Dispose();
                // When both slots show the same source and the first is held, the second takes
                // another reference to that frame, so the two slots show the identical frame.
                frozenSecond = freezeSecond.IsChecked != true ? null
                    : ReferenceEquals(firstSource, secondSource) && frozenFirst is not null ? frozenFirst.Acquire() : secondSource?.AcquireForPresentation();
            }
            updatingFreezeControls = true;
            // The finally clears the flag even if setting the checkbox throws, so later toggles
            // are not ignored.
            try { freezeBoth.IsChecked = frozenFirst is not null && frozenSecond is not null; }
            finally { updatingFreezeControls = false; }
        }
        // The preview and the render are refreshed after the lock is released.
        alignmentPreview.Refresh();
        InvalidateRender();
    }

    /// <summary>
    /// Renders a category-coloured pair on the CPU: the second slot first, then the first slot
    /// composited against it, or the two halves side by side.
    /// </summary>
    private ScopeFrame RenderComparisonCategoriesCpu(ComparisonRenderer renderer, VideoFrame frame, VideoFrame? second,
        int targetWidth, int targetHeight, ComparisonCanvas canvas, ComparisonCanvas otherCanvas, ComparisonDisplay display)
    {
        // Both renderers are configured the same way before either one renders.
        renderer.First.ConfigureComparisonRender(false, false, comparisonEpoch, TraceDpiScale);
        renderer.Second.ConfigureComparisonRender(false, false, comparisonEpoch, TraceDpiScale);
        if (SideBySideActive)
        {
            // Each half is at least one pixel wide; a target width of 1 gives 1 / 2 = 0, which is
            // raised to 1.
            int halfWidth = Math.Max(1, targetWidth / 2);
            using ScopeFrame firstHalf = renderer.Render(true, frame, halfWidth, targetHeight, null, true, canvas, ComparisonDisplay.Split);
            using ScopeFrame secondHalf = second is null ? EmptySideBySideHalf(firstHalf)
                : renderer.Render(false, second, halfWidth, targetHeight, null, true, otherCanvas, ComparisonDisplay.Split);
            // Inspecting one source shows that source's half on both sides: SecondOnly uses the
            // second half twice and FirstOnly the first half twice.
            return JoinSideBySide(sourceInspection == SourceInspection.SecondOnly ? secondHalf : firstHalf,
                sourceInspection == SourceInspection.FirstOnly ? firstHalf : secondHalf);
        }
        using ScopeFrame? secondFrame = second is null ? null
            : renderer.Render(false, second, targetWidth, targetHeight, null, display == ComparisonDisplay.Split, otherCanvas, display);
        // The first slot is rendered last, with the second slot's frame passed as the other source
        // for compositing.
        ScopeFrame output = renderer.Render(true, frame, targetWidth, targetHeight, secondFrame, true, canvas, display);
        // The Split composite inside the renderer returns without mixing, so the split is laid
        // over the output here, and only when there is a second frame.
        if (display == ComparisonDisplay.Split && secondFrame is not null)
            ComparisonComposition.Split(output.WritableBuffer, secondFrame.Pixels.Span, output.Width, output.Height, splitSettings);
        output.SplitSettings = splitSettings;
        return output;
    }

    /// <summary>
    /// Object selection needs a segmenter; region auto-selection needs the edition; each tool's
    /// controls show only while it is on.
    /// </summary>
    private void RefreshComparisonToolVisibility()
    {
        // The object tool shows only when a segmenter exists, and the auto tool shows only when
        // the edition allows it.
        selectObjects.Visibility = comparisonSegmenter is null ? Visibility.Collapsed : Visibility.Visible;
        autoSelectTool.Visibility = comparisonAutoAllowed ? Visibility.Visible : Visibility.Collapsed;
        // Object selection options show only while that tool is on and auto-select is off, because
        // the two tools share the selection settings panel.
        if (comparisonSelectionControls is not null)
            comparisonSelectionControls.Visibility = selectObjects.IsChecked == true && comparisonSegmenter is not null
                && !comparisonAutoToolActive ? Visibility.Visible : Visibility.Collapsed;
        if (autoSelectControls is not null)
            autoSelectControls.Visibility = comparisonAutoToolActive ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Region auto-selection: the tool, its options beside the object selection options, one
    /// toggle per body category, the region overlay on the reference source and its click to flip
    /// a region.
    /// </summary>
    private void InitializeAutoSelect()
    {
        // Adds the auto-select toggle to the selection toolbar with its icon, tooltip text and
        // clear toolbar.
        AddComparisonSelectionTool(autoSelectTool, "Comparison Auto-Select", "tool-select-magic-wand-small",
            "Auto-Select: freeze both sources, then choose body categories or click regions on the reference source.",
            comparisonClearToolbar);
        var categories = new WrapPanel { Width = 200 };
        for (int category = 0; category < PicturePausedSapiens.Labels.Length; category++)
        {
            // The loop variable is copied because a for loop's variable is shared by all
            // iterations; without the copy, every toggle would capture the final count.
            int index = category;
            var toggle = new CheckBox { Content = PicturePausedSapiens.Labels[category], Foreground = Brushes.WhiteSmoke, Margin = new Thickness(3) };
            toggle.Checked += (_, _) => SetAutoSelectCategory(index, true);
            toggle.Unchecked += (_, _) => SetAutoSelectCategory(index, false);
            categories.Children.Add(toggle);
        }
        // Source picker, colour and filter options, clear button, status text and the category
        // toggles are stacked in this order.
        var panel = new StackPanel { Margin = new Thickness(4), Children = { autoSelectSource, autoSelectColor, autoSelectFilter, autoSelectClear, autoSelectStatus, categories } };
        autoSelectControls = new ScrollViewer { Content = panel, Width = 210, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Visibility = Visibility.Collapsed };
        selectionSettings.Children.Add(autoSelectControls);
        // The region overlay is drawn on the alignment overlay, over the reference source's cell.
        alignmentOverlay.Children.Add(autoSelectOverlay);
        // Any change to the colour or filter option republishes the held pair.
        autoSelectColor.Checked += (_, _) => RequestComparisonAutoPublication();
        autoSelectColor.Unchecked += (_, _) => RequestComparisonAutoPublication();
        autoSelectFilter.Checked += (_, _) => RequestComparisonAutoPublication();
        autoSelectFilter.Unchecked += (_, _) => RequestComparisonAutoPublication();
        autoSelectClear.Click += (_, _) =>
        {
            // Unchecking each category toggle runs SetAutoSelectCategory, so the category bits are
            // cleared before the final publication.
            autoSelectFlipped.Clear();
            foreach (CheckBox toggle in categories.Children) toggle.IsChecked = false;
            RequestComparisonAutoPublication();
        };
        // Another reference source needs its own segmentation.
        autoSelectSource.SelectionChanged += (_, _) =>
        {
            // Drops the labels and any pending segmentation, and ends the session so the next held
            // pair is segmented again.
            ResetComparisonAutoLabels();
            comparisonAutoSession = false;
            alignmentPreview.Refresh();
        };
        autoSelectTool.Checked += (_, _) =>
        {
            // Turning auto-select on turns off object selection and face matching, so only one
            // selection tool is active at a time.
            selectObjects.IsChecked = false; matchFaces.IsChecked = false;
            comparisonAutoToolActive = true;
            ObserveComparisonSelectionSources();
            ShowComparisonAutoFreezePrompt();
            RefreshComparisonToolVisibility();
        };
        autoSelectTool.Unchecked += (_, _) =>
        {
            // The hold is resumed before the tool flag clears and the labels are reset.
            ResumeSelection();
            comparisonAutoToolActive = false;
            ResetComparisonAutoLabels();
            ObserveComparisonSelectionSources();
            RefreshComparisonToolVisibility();
            DrawComparisonAutoOverlay();
        };
        alignmentOverlay.PreviewMouseLeftButtonDown += (_, args) =>
        {
            // Only plain left clicks on regions are taken; clicks with a modifier key, or while
            // the tool or its regions are absent, pass on unhandled.
            if (!comparisonAutoToolActive || autoSelectRegions is null || Keyboard.Modifiers != ModifierKeys.None) return;
            var point = args.GetPosition(alignmentOverlay);
            // The click is normalised to 0–1 of the overlay; Math.Max(1, …) avoids dividing by
            // zero before layout gives the overlay a size.
            int region = autoSelectRegions.RegionAt(new Point(point.X / Math.Max(1, alignmentOverlay.ActualWidth),
                point.Y / Math.Max(1, alignmentOverlay.ActualHeight)), autoSelectDrawnBounds);
            if (region < 0) return;
            // Toggles the region: Remove returns false when it was not flipped, and then it is
            // added.
            if (!autoSelectFlipped.Remove(region)) autoSelectFlipped.Add(region);
            RequestComparisonAutoPublication();
            // Marks the click handled so it is not also taken as an alignment drag.
            args.Handled = true;
        };
        // A paused transport that steps to another frame starts a new selection on that frame.
        autoSelectTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(250) };
        autoSelectTimer.Tick += (_, _) =>
        {
            // Checks only during a held auto-select session that has a retained pair.
            if (!comparisonAutoFrozen || !comparisonAutoSession || comparisonInferenceImages is null) return;
            using VideoFrame? first = AcquirePausedFrame(firstSource, firstAutoPlayback, 0, selectionFirstWasFrozen, out _);
            using VideoFrame? second = AcquirePausedFrame(secondSource, secondAutoPlayback, 1, selectionSecondWasFrozen, out _);
            // A frame from either paused source ends the session, so the preview presents and
            // segments a fresh pair.
            if (first is null && second is null) return;
            comparisonAutoSession = false;
            alignmentPreview.Refresh();
        };
        RefreshComparisonToolVisibility();
    }

    private void ShowComparisonAutoFreezePrompt() =>
        autoSelectStatus.Text = PicturePausedSapiens.Enabled
            ? "Freeze both sources to auto-select regions; playing files pause and can be stepped."
            : "Auto-Select needs the Sapiens segmentation model: enable it in Auto-Select setup.";

    /// <summary>
    /// While the tool is on, Freeze both is its hold: playing transports pause, other sources are
    /// frozen, and the next presented pair is segmented. Returns false for an ordinary freeze.
    /// </summary>
    private bool TrySetAutoSelectFreeze(bool enabled)
    {
        // Returns false so the caller falls back to an ordinary freeze when the tool is off.
        if (!comparisonAutoToolActive) return false;
        if (!enabled)
        {
            // Releasing when no auto hold is active is also left to the ordinary freeze path.
            if (!comparisonAutoFrozen) return false;
            ResumeSelection();
            return true;
        }
        // A second request while already held changes nothing.
        if (comparisonAutoFrozen) return true;
        // Remembers which slots the user had already frozen, so releasing the hold disposes only
        // the frames it took itself.
        selectionFirstWasFrozen = frozenFirst is not null;
        selectionSecondWasFrozen = frozenSecond is not null;
        PauseForComparison(firstAutoPlayback, firstSource, selectionFirstWasFrozen);
        PauseForComparison(secondAutoPlayback, secondSource, selectionSecondWasFrozen);
        using (freezeSync.EnterScope())
        {
            // Sources without a transport are held as frames.
            if (frozenFirst is null && (firstAutoPlayback is null || !autoPausedTransports.Contains(firstAutoPlayback)))
                frozenFirst = firstSource?.AcquireForPresentation();
            if (frozenSecond is null && (secondAutoPlayback is null || !autoPausedTransports.Contains(secondAutoPlayback)))
                frozenSecond = ReferenceEquals(firstSource, secondSource) && frozenFirst is not null ? frozenFirst.Acquire() : secondSource?.AcquireForPresentation();
        }
        autoSelectOwnsHold = true;
        // The reference source picker's index 1 means the second slot; every other index means the
        // first.
        autoSelectSourceFreezeSlot = autoSelectSource.SelectedIndex == 1 ? 1 : 0;
        comparisonAutoFrozen = comparisonAutoPause = true;
        // The session starts only once AdvanceComparisonAutoSelect has a presented pair, so the
        // status waits until then.
        comparisonAutoSession = false;
        UpdateObjectFreezeControls(true);
        // Starts polling for transport steps while the hold lasts.
        autoSelectTimer.Start();
        autoSelectStatus.Text = "Waiting for the held pair…";
        alignmentPreview.Refresh();
        InvalidateRender();
        SelectionPauseChanged?.Invoke();
        return true;
    }

    /// <summary>Resumes the transports and releases the frames the auto-select hold took.</summary>
    private void ReleaseComparisonAutoPlayback()
    {
        // Restarts every transport that the hold paused, then forgets them.
        foreach (IVideoPlayback playback in autoPausedTransports) playback.Play();
        autoPausedTransports.Clear();
        if (autoSelectOwnsHold)
            using (freezeSync.EnterScope())
            {
                // Frames the user froze before the hold are kept; only frames the hold took are
                // disposed.
                if (!selectionFirstWasFrozen) { frozenFirst?.Dispose(); frozenFirst = null; }
                if (!selectionSecondWasFrozen) { frozenSecond?.Dispose(); frozenSecond = null; }
            }
        autoSelectOwnsHold = false;
        autoSelectSourceFreezeSlot = null;
    }

    private void ResetComparisonAutoLabels()
    {
        // Cancels segmentation in flight, and the version bump makes any pending publication
        // discard its frames.
        autoSelectWork?.Cancel();
        autoSelectWork = null;
        autoSelectVersion++;
        autoSelectRegions = null;
        autoSelectFailed = false;
        autoSelectFlipped.Clear();
        autoSelectOverlay.Source = null;
        DrawComparisonAutoOverlay();
        // The freeze prompt comes back only while the tool is on.
        if (comparisonAutoToolActive) ShowComparisonAutoFreezePrompt();
    }

    /// <summary>
    /// Segments the reference source of the presented pair off the UI thread and publishes the
    /// chosen regions; a resume or a newer session drops the result.
    /// </summary>
    private async void AdvanceComparisonAutoSelect()
    {
        // Takes its own reference to the presented pair, which is disposed on every path out of
        // this method.
        PresentedComparisonPair? pair = alignmentPreview.AcquireSelectionPresentation();
        if (pair is null || !PicturePausedSapiens.Enabled)
        {
            pair?.Dispose();
            if (!PicturePausedSapiens.Enabled) ShowComparisonAutoFreezePrompt();
            return;
        }
        comparisonAutoSession = true;
        // The previous images are read before RetainComparisonSelectionPair and released only
        // after it.
        VideoFrame[]? previous = comparisonInferenceImages;
        RetainComparisonSelectionPair(pair);
        if (previous is not null) ReleaseComparisonLeases(previous);
        // The reference frame gets its own reference, released by the using block on the worker
        // thread, so the pair can be disposed at once.
        VideoFrame reference = (autoSelectSource.SelectedIndex == 1 ? pair.NativeSecond : pair.NativeFirst).Acquire();
        pair.Dispose();
        // Cancels any earlier segmentation, so only the newest run publishes.
        autoSelectWork?.Cancel();
        var work = autoSelectWork = new CancellationTokenSource();
        // The epoch is captured before the await; a change by the time the worker finishes means
        // the selection moved on.
        int epoch = comparisonSelectionEpoch;
        autoSelectStatus.Text = "Segmenting the reference source…";
        try
        {
            ComparisonAutoRegions? regions = await Task.Run(() =>
            {
                using (reference)
                    return PicturePausedSapiens.TryReadNativeCached(reference, work.Token) is { } read
                        ? new ComparisonAutoRegions(read, work.Token) : null;
            }, work.Token);
            // Results from a cancelled run or an older epoch are dropped without touching the
            // state.
            if (epoch != comparisonSelectionEpoch || work.IsCancellationRequested) return;
            autoSelectRegions = regions;
            // A null result marks the session as failed, and clicks are ignored because there are
            // no regions.
            autoSelectFailed = regions is null;
            autoSelectFlipped.Clear();
            autoSelectStatus.Text = regions is null ? "No regions found in the reference source."
                : "Choose categories, or click a region to add or remove it.";
            // Publishes at once with the current categories and no flipped regions.
            RequestComparisonAutoPublication();
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            autoSelectFailed = true;
            autoSelectStatus.Text = "Auto-Select failed • " + exception.Message;
        }
        finally
        {
            // Clears the field only if no newer run has replaced it; the token source is disposed
            // either way.
            if (ReferenceEquals(autoSelectWork, work)) autoSelectWork = null;
            work.Dispose();
        }
    }

    /// <summary>
    /// Encodes the chosen categories and flipped regions, shows them over the reference source and
    /// projects them through the alignment onto both held frames, which become the analysed pair.
    /// </summary>
    private async void RequestComparisonAutoPublication()
    {
        // Drawn first, so hiding the overlay also happens when the guard below returns early.
        DrawComparisonAutoOverlay();
        if (autoSelectRegions is not { } regions || comparisonInferenceImages is not { } images || !comparisonAutoFrozen) return;
        // Encodes the chosen categories and flipped regions, and this encoding drives both the
        // overlay image and the projection.
        byte[] encoded = regions.Encode(autoSelectCategories, autoSelectFlipped);
        autoSelectOverlay.Source = regions.Overlay(encoded);
        DrawComparisonAutoOverlay();
        // The version and epoch stamps let a newer request or a selection change discard this
        // result.
        int version = ++autoSelectVersion, epoch = comparisonSelectionEpoch;
        // UI state and the alignment are read on the UI thread before the work moves off it.
        bool referenceFirst = autoSelectSource.SelectedIndex != 1, colorize = autoSelectColor.IsChecked == true, filter = autoSelectFilter.IsChecked == true;
        ComparisonAlignment state = alignment;
        // Each held frame gets its own lease for the worker, released in the finally block there.
        VideoFrame[] sources = [images[0].Acquire(), images[1].Acquire()];
        // Local revisions begin at long.MinValue + 1 and rise by one with each publication;
        // Interlocked keeps concurrent increments distinct.
        long revision = long.MinValue + Interlocked.Increment(ref nextLocalSelectionRevision);
        VideoFrame[] next = await Task.Run(() =>
        {
            var frames = new VideoFrame[2];
            try
            {
                for (int slot = 0; slot < 2; slot++)
                {
                    // Maps the regions from the reference source's image bounds onto this slot's
                    // image bounds in the alignment.
                    VideoSampleColors colors = regions.Project(sources[slot], encoded, state.ImageBounds(referenceFirst),
                        state.ImageBounds(slot == 0), colorize, CancellationToken.None);
                    // With the filter on, the frame also carries a mask built from the projected
                    // colours; without it, the mask argument is null.
                    frames[slot] = VideoFrame.RetainForAutoSelection(sources[slot],
                        filter ? VideoSampleMask.FromColors(sources[slot].Width, sources[slot].Height, colors) : null!, colors, revision, true);
                }
                return frames;
            }
            catch { ReleaseComparisonLeases(frames); throw; }
            finally { ReleaseComparisonLeases(sources); }
        });
        // A stale or released hold releases the new frames instead of publishing them.
        if (version != autoSelectVersion || epoch != comparisonSelectionEpoch || !comparisonAutoFrozen)
        {
            ReleaseComparisonLeases(next);
            return;
        }
        autoSelectPublishedVersion = version;
        PublishComparisonFrames(next);
    }

    /// <summary>Places the region overlay over the reference source in the source preview.</summary>
    private void DrawComparisonAutoOverlay()
    {
        // Returns when called before the overlay controls exist.
        if (alignmentOverlay is null || autoSelectOverlay is null) return;
        bool shown = comparisonAutoToolActive && autoSelectOverlay.Source is not null;
        autoSelectOverlay.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        if (!shown) return;
        bool first = autoSelectSource.SelectedIndex != 1;
        // The bounds are normalised to the overlay, then scaled to its size for placement.
        autoSelectDrawnBounds = AlignmentPreviewBounds(alignment.ImageBounds(first), first);
        autoSelectOverlay.Width = Math.Max(0, autoSelectDrawnBounds.Width * alignmentOverlay.ActualWidth);
        autoSelectOverlay.Height = Math.Max(0, autoSelectDrawnBounds.Height * alignmentOverlay.ActualHeight);
        Canvas.SetLeft(autoSelectOverlay, autoSelectDrawnBounds.X * alignmentOverlay.ActualWidth);
        Canvas.SetTop(autoSelectOverlay, autoSelectDrawnBounds.Y * alignmentOverlay.ActualHeight);
        // Clips the overlay to the reference source's cell in the preview.
        autoSelectOverlay.Clip = AlignmentCellClip(autoSelectDrawnBounds, first, autoSelectOverlay.Width, autoSelectOverlay.Height);
    }
    private delegate ScopeFrame RenderComparisonSource(bool primary, VideoFrame frame, int width, int height, ScopeFrame other, bool guides, ComparisonCanvas canvas, ComparisonDisplay display);

    /// <summary>
    /// Indexes 0 to 4 set horizontal, vertical, swap horizontal, swap vertical and flip horizontal;
    /// every other index sets flip vertical.
    /// </summary>
    private void ApplySplitToggle(ToggleButton button, int index)
    {
        bool on = button.IsChecked.GetValueOrDefault();
        // The settings are read into a local, changed and written back as a whole.
        ComparisonSplit split = splitSettings;
        switch (index)
        {
            case 0: split.Horizontal = on; break;
            case 1: split.Vertical = on; break;
            case 2: split.SwapHorizontal = on; break;
            case 3: split.SwapVertical = on; break;
            case 4: split.FlipHorizontal = on; break;
            default: split.FlipVertical = on; break;
        }
        splitSettings = split;
        UpdateSplitLayout?.Invoke();
        InvalidateRender();
    }

    private void SetAutoSelectCategory(int category, bool enabled)
    {
        // Each category has one bit in the mask; category 3 is 1 << 3 = 8.
        uint bit = 1u << category;
        autoSelectCategories = enabled ? autoSelectCategories | bit : autoSelectCategories & ~bit;
        if (autoSelectRegions != null)
            autoSelectFlipped.RemoveWhere(region => autoSelectRegions.CategoryOf(region) == category);
        RequestComparisonAutoPublication();
    }
}

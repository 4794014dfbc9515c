/*
 * Renders one comparison scope frame from two video sources and builds the pane's object-selection
 * tools. Render picks one of four outputs: a blank or held frame, the picture view, two joined
 * scope graphs, or a single scope graph. RenderScopeComparison sets up the per-source views
 * (sample masks, analysis regions, trace colors, GPU and density mode, shared epoch) before
 * rendering them, and falls back to CPU category rendering when GPU traces cannot carry computed
 * colors. The preview and selection frame getters run under freezeSync and try saved selection
 * frames first, then frozen frames, then live frames. InitializeObjectComparison wires the
 * selection controls, mouse brushing, a refresh timer and load/unload hooks.
 */
using BroadcastMonitor.Core;
using BroadcastMonitor.Segmentation;
using Microsoft.ML.OnnxRuntime.Tensors;
using System.Collections;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WpfPoint = System.Windows.Point;

namespace BroadcastMonitor.Scopes;

internal sealed partial class ComparisonScopeView :
    RealtimeScopeView,
    IComparisonScope,
    IPlaybackScope,
    IScopeResumeRequest,
    IScopeSelectionPause,
    IScopeControls
{
    protected override ScopeFrame Render(VideoFrame input, int targetWidth, int targetHeight)
    {
        // Read before any rendering work so that Remember, at the end, receives the generation
        // that was current when this render started, not one set while it ran.
        long subjectGeneration = subjectScopeHold.Generation;
        // A held frame is looked up and stored under this key of renderer, effective display and
        // split settings, so changing any of them stops an older held frame from matching.
        ComparisonScopeHoldKey subjectKey = new(currentRenderer, EffectiveDisplay, splitSettings);
        using VideoFrame? second = AcquireSecondFrame(input);
        // The alignment is resolved against this frame pair's geometry; every later area, canvas
        // and bounds value comes from this copy, not from the field.
        ComparisonAlignment analysisAlignment = alignment.WithGeometry(input, second);
        bool subjects = subjectsEnabled;
        SubjectPair? pair = subjects ? CurrentSubjectPair(input, second) : null;
        Rect analysisArea = analysisAlignment.AnalysisArea;
        // Blank output covers three cases: no analysis area, overlap-only alignment with no second
        // frame, or subject mode in a scope view with no subject pair yet.
        if (analysisArea.IsEmpty || analysisAlignment.OverlapOnly && second is null
            || subjects && !picture && pair is null)
        {
            // In subject mode outside the picture view, a frame remembered earlier under the same
            // key is preferred over a blank one.
            if (subjects && !picture)
            {
                ScopeFrame? held = subjectScopeHold.Acquire(
                    subjectKey, System.Diagnostics.Stopwatch.GetTimestamp());
                if (held is not null) return held;
            }
            // Math.Max keeps the frame at least 1x1 even when the target size is zero or negative.
            ScopeFrame blank = ScopeFrame.Rent(
                Math.Max(1, targetWidth),
                Math.Max(1, targetHeight),
                DisplayAspectRatio,
                input.Sequence,
                input.Timestamp,
                input.HasSignal);
            // Clears exactly 4 bytes per pixel, e.g. 8 bytes for a 2x1 frame, so any rented buffer
            // content is wiped to transparent black.
            blank.WritableBuffer.AsSpan(0, blank.Width * blank.Height * 4).Clear();
            return blank;
        }
        // Preserve one live selection population between paired object-selection
        // prompts. Copy in separable mode so its alignment switch remains active.
        VideoFrame? firstAnalysisSource = subjects
            ? input.Acquire()
            : SampleAlignment(input, second, analysisAlignment, true);
        using VideoFrame? firstAnalysis = firstAnalysisSource;
        // In subject mode the second frame is only re-acquired, so this is null when there is no
        // second source; the null case is handled by every later use.
        VideoFrame? secondAnalysisSource = subjects
            ? second?.Acquire()
            : SampleAlignment(input, second, analysisAlignment, false);
        using VideoFrame? secondAnalysis = secondAnalysisSource;
        // Reconcile Match Color Channels with computed intensity-category colors
        // when both source and Comparison dimming are requested. Split and single sources keep
        // their fixed directional layouts.
        ComparisonDisplay renderDisplay = EffectiveDisplay;
        // When both colorize flags are set, every display except Split, Source1 and Source2 is
        // forced to Mix for this render only; EffectiveDisplay itself is not changed.
        if (firstAnalysis.SampleColors is { Colorize: true,
            ColorizeUnselected: true } &&
            renderDisplay is not (ComparisonDisplay.Split
                or ComparisonDisplay.Source1 or ComparisonDisplay.Source2))
            renderDisplay = ComparisonDisplay.Mix;
        (int, int, int, int) nextGeometry = (
            firstAnalysis.Width, firstAnalysis.Height,
            secondAnalysis?.Width ?? 0, secondAnalysis?.Height ?? 0);
        // The epoch advances when the parent epoch changes or when any of the four sizes change,
        // e.g. the second source vanishing turns its width and height into 0 and 0.
        if (lastParentEpoch != PersistenceEpoch || geometry != nextGeometry)
            comparisonEpoch++;
        // Both values are stored for the next call's comparison, so the epoch advances only once
        // per change.
        lastParentEpoch = PersistenceEpoch;
        geometry = nextGeometry;
        // Picture geometry must remain compatible during an active selection pair.
        ComparisonCanvas firstCanvas = subjects
            ? AlignmentPreview.Canvas(
                firstAnalysis, analysisAlignment.ImageBounds(true),
                1920, 1080)
            : analysisAlignment.ScopeCanvas(input, firstAnalysis, true);
        // Without a second analysis frame the first canvas is reused, so the renderers always
        // receive two canvases.
        ComparisonCanvas secondCanvas = secondAnalysis is null ? firstCanvas
            : subjects
            ? AlignmentPreview.Canvas(
                secondAnalysis, analysisAlignment.ImageBounds(false),
                1920, 1080)
            : analysisAlignment.ScopeCanvas(second!, secondAnalysis, false);
        // The picture view returns early and never reaches the scope or hold steps below.
        if (picture)
        {
            // Taken from the first canvas, e.g. a 1920x1080 canvas gives about 1.78.
            pictureAspectRatio = firstCanvas.Width / (double)firstCanvas.Height;
            // This can change targetWidth and targetHeight by ref; the side-by-side halves below
            // use the updated size.
            ExpandPictureRenderSize(firstCanvas, ref targetWidth, ref targetHeight);
            // The left half shows Source2 only when SecondOnly is set, and the right half shows
            // Source1 only when FirstOnly is set. So SecondOnly shows source 2 in both halves, and
            // FirstOnly shows source 1 in both.
            if (SideBySideActive)
            {
                using ScopeFrame left = ComparisonPicture.Render(
                    firstAnalysis, secondAnalysis,
                    firstCanvas, Math.Max(1, targetWidth / 2), targetHeight, secondCanvas,
                    sourceInspection == SourceInspection.SecondOnly ? ComparisonDisplay.Source2 : ComparisonDisplay.Source1,
                    pictureChannel, default(ComparisonSplit), HasComparisonAutoDisplay(firstAnalysis));
                using ScopeFrame right = ComparisonPicture.Render(
                    firstAnalysis, secondAnalysis,
                    firstCanvas, Math.Max(1, targetWidth / 2), targetHeight, secondCanvas,
                    sourceInspection == SourceInspection.FirstOnly ? ComparisonDisplay.Source1 : ComparisonDisplay.Source2,
                    pictureChannel, default(ComparisonSplit), HasComparisonAutoDisplay(firstAnalysis));
                // The two half frames are disposed on return by their using declarations, after
                // JoinSideBySide has built the result.
                return JoinSideBySide(left, right);
            }
            return ComparisonPicture.Render(
                firstAnalysis, secondAnalysis, firstCanvas,
                targetWidth, targetHeight, secondCanvas, renderDisplay,
                pictureChannel, splitSettings, HasComparisonAutoDisplay(firstAnalysis));
        }
        ScopeFrame output;
        // The combined view uses renderer index 1 (Waveform) on top and index 2 (Vectorscope)
        // below, as set by InitializeComparisonRenderers.
        if (combined)
        {
            // Render each complete shared-area scope at its own exact target
            // and join the finished bitmaps. Cropping a larger render is wrong
            // because RGB insets use fixed pixel margins, not relative layout.
            int combinedHeight = Math.Max(1, Math.Min(targetHeight, (int)(targetWidth / DisplayAspectRatio)));
            int halfWidth = Math.Max(1, (int)Math.Round(combinedHeight * 16.0 / 9.0))
                * (SideBySideActive ? 2 : 1);
            using ScopeFrame top = RenderScopeComparison(
                comparisonRenderers[1], firstAnalysis, secondAnalysis,
                halfWidth, combinedHeight, pair, analysisAlignment,
                firstCanvas, secondCanvas, renderDisplay, true);
            using ScopeFrame bottom = RenderScopeComparison(
                comparisonRenderers[2], firstAnalysis, secondAnalysis,
                SideBySideActive ? combinedHeight * 2 : combinedHeight, combinedHeight,
                pair, analysisAlignment, firstCanvas, secondCanvas, renderDisplay, true);
            // Joins the two finished graphs at the display aspect ratio; both inputs are disposed
            // by their using declarations afterwards.
            output = JoinScopeGraphs(top, bottom, DisplayAspectRatio);
        }
        else
        {
            output = RenderScopeComparison(
                currentRenderer, firstAnalysis, secondAnalysis,
                targetWidth, targetHeight, pair, analysisAlignment,
                firstCanvas, secondCanvas, renderDisplay, true);
        }
        // Only subject-mode output is remembered, which is what the held-frame path near the top
        // reads back.
        if (subjects)
            subjectScopeHold.Remember(
                output, subjectKey, subjectGeneration, System.Diagnostics.Stopwatch.GetTimestamp());
        return output;
    }

    /// <summary>
    /// Sets up both per-source views of the renderer for this call, then renders them either side
    /// by side or with the second frame passed into the first render. Any path that loses a GPU
    /// trace while category colors are on is re-rendered through RenderComparisonCategoriesCpu.
    /// </summary>
    private ScopeFrame RenderScopeComparison(
        ComparisonRenderer renderer,
        VideoFrame frame,
        VideoFrame? second,
        int targetWidth,
        int targetHeight,
        SubjectPair? pair,
        ComparisonAlignment state,
        ComparisonCanvas canvas,
        ComparisonCanvas otherCanvas,
        ComparisonDisplay display,
        bool allowGpu)
    {
        bool subjects = subjectsEnabled;
        // GPU tracing needs the caller to allow it, subject mode to be off, a second frame, and
        // GPU support for both frames.
        bool gpu = allowGpu && !subjects
                 && second is not null && GpuTraceProcessor.Supports(frame)
                 && GpuTraceProcessor.Supports(second);
        RealtimeScopeView first = renderer.First;
        RealtimeScopeView secondView = renderer.Second;
        // Masks are reassigned on every call, so a null pair clears masks left over from an
        // earlier subject render.
        first.SampleMask = pair?.First.Includes;
        secondView.SampleMask = pair?.Second.Includes;
        // Density mode is only possible on the GPU path and needs both frames to support it.
        bool density = gpu && GpuDensityAvailable
            && GpuTraceProcessor.SupportsDensity(frame)
            && GpuTraceProcessor.SupportsDensity(second!);
        if (density && quadBalance)
        {
            // Quad density is checked at a square resolution of the smaller target side, clamped
            // to 1..16384, e.g. an 800x600 target checks 600x600.
            int resolution = Math.Max(1, Math.Min(Math.Min(targetWidth,
                targetHeight), 16384));
            bool inputSampling = firstQuadBalance.FullInputSampling;
            density = GpuTraceProcessor.SupportsQuadDensity(
                          frame, inputSampling, resolution, resolution)
                      && GpuTraceProcessor.SupportsQuadDensity(
                          second!, inputSampling, resolution, resolution);
        }
        // The source analysis region applies only when subject mode, UseArea and OverlapOnly are
        // all off; otherwise alignment or masks already limit the samples.
        first.RenderAnalysisRegion = subjects || state.UseArea || state.OverlapOnly
            ? null : source?.AnalysisRegion;
        secondView.RenderAnalysisRegion = subjects || state.UseArea || state.OverlapOnly
            ? null : secondSource?.AnalysisRegion;
        // Other categories keep their natural trace colors. Computed colors also
        // override White Trace on selected categories so the scope keeps the same
        // signed inversion, channel, and dynamic-gain identity as the image.
        bool categoryColors = frame.SampleColors is { Colorize: true, ColorizeUnselected: true };
        first.SetScopeColors(false, false, WhiteTrace && !categoryColors);
        secondView.SetScopeColors(false, false, WhiteTrace && !categoryColors);
        // Keep both live comparison scopes on one paired epoch. Parent changes,
        // selection changes, density support, and trace depth therefore affect
        // the current source pair without letting GPU and CPU traces mix.
        first.ConfigureComparisonRender(
            gpu && GpuTraceAvailable, density, comparisonEpoch, TraceDpiScale);
        secondView.ConfigureComparisonRender(
            gpu && GpuTraceAvailable, density, comparisonEpoch, TraceDpiScale);
        // By operator precedence the CPU path is taken when category colors are on and either GPU
        // is off, or density is off with no GPU trace or a channel plot, or the renderer is a
        // waveform without category GPU support.
        if (categoryColors && (!gpu || (!density
            && (!GpuTraceAvailable || renderer.First is ChannelPlotView)
            || renderer.First is WaveformView
            {
                SupportsComparisonCategoryGpu: false
            })))
        {
            // Density and non-accent renderers can reuse byte-only opacity and
            // hue encoding without retaining a CPU overlay's mapping pixels.
            return RenderComparisonCategoriesCpu(
                renderer, frame, second, targetWidth, targetHeight,
                canvas, otherCanvas, display);
        }
        // Side by side, each source renders at half the width in Split display with no other
        // frame, and the halves are joined afterwards.
        if (SideBySideActive)
        {
            int halfWidth = Math.Max(1, targetWidth / 2);
            // Both halves execute the independent slot callbacks above. Every
            // captured control value is read-only; both renderers create owned
            // frames whose complete publication boundary is submitted below.
            using ScopeFrame firstHalf = renderer.Render(
                true, frame, halfWidth, targetHeight, null,
                true, canvas, ComparisonDisplay.Split);
            using ScopeFrame secondHalf = second is null
                ? EmptySideBySideHalf(firstHalf)
                : renderer.Render(
                    false, second, halfWidth, targetHeight, null,
                    true, otherCanvas, ComparisonDisplay.Split);
            // If category colors are on but either half has no GPU trace source, the whole
            // comparison is redone on the CPU; both halves are disposed by their using
            // declarations.
            if (categoryColors && (firstHalf.TraceSource is null
                || secondHalf.TraceSource is null))
                return RenderComparisonCategoriesCpu(
                    renderer, frame, second, targetWidth, targetHeight,
                    canvas, otherCanvas, display);
            // Same source-inspection rule as the picture view: SecondOnly puts source 2 on both
            // sides, FirstOnly puts source 1 on both.
            return JoinSideBySide(
                sourceInspection == SourceInspection.SecondOnly ? secondHalf : firstHalf,
                sourceInspection == SourceInspection.FirstOnly ? firstHalf : secondHalf);
        }
        using ScopeFrame? secondFrame = second is null ? null : renderer.Render(
            false, second, targetWidth, targetHeight, null,
            display == ComparisonDisplay.Split, otherCanvas, display);
        ScopeFrame output = renderer.Render(
            true, frame, targetWidth, targetHeight, secondFrame, true,
            canvas, display);
        // The first render is not returned on this path, so it is disposed here before the CPU
        // fallback; the second frame is disposed by its using declaration.
        if (categoryColors && (output.TraceSource is null
            || secondFrame?.TraceSource is null))
        {
            output.Dispose();
            return RenderComparisonCategoriesCpu(
                renderer, frame, second, targetWidth, targetHeight,
                canvas, otherCanvas, display);
        }
        // Keep the GPU-composited traces in one paired epoch. A split backdrop is
        // applied when a trace has no GPU source (for example CPU rendering).
        if (output.TraceSource is not null && secondFrame?.TraceSource is not null)
            output.SetComparisonTrace(secondFrame, display);
        // Split compositing on the CPU writes the second frame's pixels into the output buffer,
        // and only when the output has no GPU trace to carry the split itself.
        if (display == ComparisonDisplay.Split && secondFrame is not null
            && output.TraceSource is null)
            ComparisonComposition.Split(
                output.WritableBuffer, secondFrame.Pixels.Span,
                output.Width, output.Height, splitSettings);
        // The split settings are attached to every output from this path, whichever composition
        // step ran.
        output.SplitSettings = splitSettings;
        return output;
    }

    /// <summary>
    /// List order is significant: Render reads indexes 1 and 2 for the combined view. Index 0
    /// (combined) and index 3 (Picture) have no render callback, and Picture has no views. Only the
    /// waveform callback passes the canvas; the others ignore it.
    /// </summary>
    private void InitializeComparisonRenderers()
    {
        comparisonRenderers.Add(new("Waveform + Vectorscope",
            firstWaveform, secondWaveform, null));
        comparisonRenderers.Add(new("Waveform", firstWaveform, secondWaveform,
            (primary, frame, width, height, other, guides, canvas, display) =>
                (primary ? firstWaveform : secondWaveform)
                .RenderComparison(frame, width, height, other, guides, canvas, display)));
        comparisonRenderers.Add(new("Vectorscope", firstVector, secondVector,
            (primary, frame, width, height, other, guides, canvas, display) =>
                (primary ? firstVector : secondVector)
                .RenderComparison(frame, width, height, other, guides, display)));
        comparisonRenderers.Add(new("Picture", null, null, null));
        comparisonRenderers.Add(new("Color Balance Plot", firstChannelPlot, secondChannelPlot,
            (primary, frame, width, height, other, guides, canvas, display) =>
                (primary ? firstChannelPlot : secondChannelPlot)
                .RenderComparison(frame, width, height, other, guides, display)));
        comparisonRenderers.Add(new("Quad Balance", firstQuadBalance, secondQuadBalance,
            (primary, frame, width, height, other, guides, canvas, display) =>
                (primary ? firstQuadBalance : secondQuadBalance)
                .RenderComparison(frame, width, height, other, guides, display)));
        // The selector shows the names in list order, so selector index and renderer index match;
        // the default of 1 selects Waveform.
        typeSelector.ItemsSource = comparisonRenderers.Select(renderer => renderer.Name).ToArray();
        typeSelector.SelectedIndex = 1;
    }

    /// <summary>
    /// Read under freezeSync so the check sees the same state that the selection frame getters use.
    /// </summary>
    private bool HasComparisonSelection
    {
        get
        {
            using (freezeSync.EnterScope())
                return comparisonSelectionFrames is not null;
        }
    }

    /// <summary>
    /// Paused means auto-frozen, or selection frames exist while auto pause is on; &amp;&amp; binds
    /// before ||.
    /// </summary>
    public bool SelectionPaused
    {
        get
        {
            using (freezeSync.EnterScope())
                return comparisonAutoFrozen || comparisonSelectionFrames is not null
                                            && comparisonAutoPause;
        }
    }
    /// <summary>
    /// comparisonAutoFrozen is read without the lock here; only the HasComparisonSelection part
    /// enters freezeSync.
    /// </summary>
    public bool SelectionActive => comparisonAutoFrozen || HasComparisonSelection;
    public event Action? SelectionPauseChanged;
    public event Action? ResumeLiveRequested;

    /// <summary>
    /// Disposes every lease even when earlier ones throw, skips nulls, and raises one
    /// AggregateException with all failures only after the loop ends.
    /// </summary>
    private static void ReleaseComparisonLeases(params IEnumerable<IDisposable?> leases)
    {
        List<Exception>? failures = null;
        foreach (IDisposable? lease in leases)
        {
            try { lease?.Dispose(); }
            catch (Exception error) { (failures ??= []).Add(error); }
        }
        if (failures is not null) throw new AggregateException(
            "Comparison selection cleanup failed.", failures);
    }

    /// <summary>
    /// The saved or frozen selection frame takes priority; the live presentation frame is used only
    /// when none exists.
    /// </summary>
    private VideoFrame? AcquirePreviewFirst()
    {
        using (freezeSync.EnterScope())
        {
            return AcquireComparisonSelectionFrame(false)
                ?? firstSource?.AcquireForPresentation();
        }
    }

    /// <summary>
    /// Returns nothing when the first frame has a negative revision that differs from
    /// localSelectionRevision. Otherwise it prefers the selection frame; when both sources are the
    /// same object and there is no frozen first frame, it re-acquires the first frame so both
    /// previews show one frame.
    /// </summary>
    private VideoFrame? AcquirePreviewSecond(VideoFrame? first = null)
    {
        using (freezeSync.EnterScope())
        {
            if (first is { AnalysisRevision: < 0 }
                && first.AnalysisRevision != localSelectionRevision) return null;
            return AcquireComparisonSelectionFrame(true, first)
                   ?? (first is not null && frozenFirst is null
                       && ReferenceEquals(firstSource, secondSource)
                       ? first.Acquire() : secondSource?.AcquireForPresentation());
        }
    }

    /// <summary>
    /// Index 0 is the first source and 1 the second. A frozen selection, or one with a non-negative
    /// revision, is returned directly. Any other selection is combined with a current live frame
    /// through comparisonLiveSelection.
    /// </summary>
    private VideoFrame? AcquireComparisonSelectionFrame(
        bool secondary, VideoFrame? first = null)
    {
        // Selection saves and publishes the exact populations used by the picker.
        int index = secondary ? 1 : 0;
        VideoFrame? selected = comparisonSelectionFrames?[index]
            ?? (secondary ? frozenSecond : frozenFirst);
        if (selected is null) return null;
        if (selected.IsAnalysisFrozen || selected.AnalysisRevision >= 0)
            return selected.Acquire();

        // Retain the same source consumer while this comparison selection remains
        // mounted. Selecting a new video releases the old source immediately
        // instead of waiting for a neighbouring view's live-frame acquisition.
        BroadcastMonitor.Core.SharedFrameSource? source = secondary ? secondSource : firstSource;
        // The second side reuses the first live frame only when that frame is unfrozen, the same
        // size as the selection, comes from the same shared source, and any frozen first frame is
        // an unfrozen negative-revision one.
        bool contiguous = secondary && first is not null && !first.IsAnalysisFrozen
            && first.Width == selected.Width && first.Height == selected.Height
            && ReferenceEquals(firstSource, secondSource)
            && (frozenFirst is null || frozenFirst is { AnalysisRevision: < 0, IsAnalysisFrozen: false });
        using VideoFrame? current = contiguous ? first!.Acquire()
            : source?.AcquireForPresentation();
        return comparisonLiveSelection[index].Acquire(current, selected);
    }

    /// <summary>
    /// Builds the selection pane and wires all of its events. It must run before the selection
    /// controls, toolbar button and timer fields are used, since they are only assigned here.
    /// </summary>
    private void InitializeObjectComparison()
    {
        // One mask image per source, stretched to fill the overlay.
        comparisonMaskImages =
        [
            new() { Stretch = Stretch.Fill },
            new() { Stretch = Stretch.Fill }
        ];
        AddComparisonSelectionTool(selectObjects, "Comparison Object Selection",
            "tool-selection-small",
            "Object Selection: click the source preview to select corresponding objects. Automatic pause follows App settings.",
            matchFaces);
        // Starts hidden; RefreshComparisonToolVisibility is among the calls that can reveal it.
        comparisonClearToolbar = ScopeToolbarIcons.CreateSelectionAction(
            "Clear Comparison object selection", "Clear both object selections • keep the current live or paused pair",
            "M 2,7 V 2 H 7 M 13,2 H 18 V 7 M 18,13 V 18 H 13 M 7,18 H 2 V 13 M 7,7 L 13,13 M 13,7 L 7,13");
        comparisonClearToolbar.Visibility = Visibility.Collapsed;
        // Place Clear immediately to the selection tool's right in the floating
        // alignment toolbar.
        comparisonClearToolbar.Click += (_, _) => ClearComparisonObjectSelection();
        // Inserted at the selection tool's index plus one, so selectObjects must already be in
        // alignmentTools.
        alignmentTools.Children.Insert(alignmentTools.Children.IndexOf(selectObjects) + 1,
            comparisonClearToolbar);
        var selectionControls = new StackPanel { Margin = new Thickness(4) };
        // Stack the option controls into a column within this
        // existing left pane, so selecting the tool preserves waveform and
        // video width instead of covering the session sidebar.
        foreach (FrameworkElement option in new FrameworkElement[]
                 { objectTargets, comparisonObjectMode, comparisonBrushRadius })
        {
            option.Margin = new Thickness(3);
            selectionControls.Children.Add(option);
        }
        // The starting text assumes a radius of 12; ValueChanged then writes the truncated value,
        // e.g. 12.7 shows as 12 px.
        var radiusLabel = new TextBlock
        {
            Text = "Brush radius 12 px", Foreground = Brushes.WhiteSmoke,
            FontSize = 10, Margin = new Thickness(3)
        };
        selectionControls.Children.Add(radiusLabel);
        comparisonBrushRadius.ValueChanged += (_, _)
            => radiusLabel.Text = $"Brush radius {(int)comparisonBrushRadius.Value} px";
        var actionPanel = new WrapPanel();
        // Publishes only when a selection exists and Undo reports a change; the refresh runs in
        // every case.
        comparisonUndo = ActionButton("Undo", () =>
        {
            if (HasComparisonSelection && comparisonSelection.Undo()) PublishComparisonSelection();
            RefreshComparisonSelection();
        });
        comparisonClear = ActionButton("Clear", ClearComparisonObjectSelection);
        // A subscriber to ResumeLiveRequested handles resume itself; only with no subscriber does
        // the pane resume locally.
        comparisonResume = ActionButton("Resume", () =>
        {
            if (ResumeLiveRequested is { } request) request();
            else ResumeSelection();
        });
        foreach (Button button in new[] { comparisonUndo, comparisonClear, comparisonResume })
            actionPanel.Children.Add(button);
        selectionControls.Children.Add(actionPanel);
        selectionControls.Children.Add(comparisonSelectionStatus);
        selectionControls.Children.Add(new TextBlock { Text =
            "Click selects • click outside clears the targeted selection • click again selects anew. Ctrl adds • Alt removes. Both maps the same preview point into each source. Brush corrects one chosen source. Hold Space to drag alignment. This selection affects only this Comparison pane.",
            Foreground = Brushes.WhiteSmoke, FontSize = 11, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(3) });
        ScrollViewer scroller = new()
        {
            Content = selectionControls, Width = 210,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        comparisonSelectionControls = scroller;
        selectionSettings = new Grid();
        selectionSettings.Children.Add(scroller);
        // An Auto-width column is appended, and the settings grid goes into it using the new last
        // index.
        alignmentPane.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(selectionSettings, alignmentPane.ColumnDefinitions.Count - 1);
        alignmentPane.Children.Add(selectionSettings);
        AutomationProperties.SetName(objectTargets, "Object selection target");
        // Object selection turns off the auto-select and face-match tools so only one tool is
        // active.
        selectObjects.Checked += (_, _) =>
        {
            autoSelectTool.IsChecked = false; matchFaces.IsChecked = false;
            alignmentOverlay.Cursor = Cursors.Cross;
            RefreshComparisonSelection();
        };
        // Unchecking cancels any brush stroke without committing it (false).
        selectObjects.Unchecked += (_, _) =>
        {
            EndComparisonBrush(false);
            alignmentOverlay.Cursor = Cursors.Arrow;
            RefreshComparisonToolVisibility();
        };
        // Changing the target drops the stroke in progress and the stored hint before refreshing.
        objectTargets.SelectionChanged += (_, _) =>
        {
            EndComparisonBrush(false);
            comparisonSelectionHint = null;
            RefreshComparisonSelection();
        };
        // Face matching turns object selection off and resumes any paused selection.
        matchFaces.Checked += (_, _) => { selectObjects.IsChecked = false; ResumeSelection(); };
        alignmentOverlay.Children.Add(comparisonObjectMasks);
        alignmentOverlay.PreviewMouseLeftButtonDown += ComparisonObjectMouseDown;
        // Points are added only while brushing, only when the position maps into the brushed
        // source, and only up to 4096. Each point uses the first edit's prompt coordinates.
        alignmentOverlay.PreviewMouseMove += (_, args) =>
        {
            if (comparisonBrushing && TryComparisonObjectPoints(
                    AlignmentPoint(args.GetPosition(alignmentOverlay)),
                    [comparisonBrushSlot], out ObjectSelectionEdit[]? edits)
                && comparisonBrushPath.Count < 4096)
                comparisonBrushPath.Add(new ObjectSelectionPoint(
                    edits[0].Prompt.X, edits[0].Prompt.Y));
        };
        // Releasing the button commits the stroke (true) and marks the event handled so the
        // overlay does not treat it as a click.
        alignmentOverlay.PreviewMouseLeftButtonUp += (_, args) =>
        {
            if (!comparisonBrushing) return;
            EndComparisonBrush(true);
            args.Handled = true;
        };
        // Losing capture mid-stroke discards the stroke rather than committing it.
        alignmentOverlay.LostMouseCapture += (_, _) =>
        {
            if (comparisonBrushing) EndComparisonBrush(false);
        };
        // Runs at Background priority every 150 ms; it is started on Loaded only when a selection
        // exists and stopped on Unloaded.
        comparisonSelectionTimer = new DispatcherTimer(
            DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(150) };
        comparisonSelectionTimer.Tick += (_, _) => RefreshComparisonSelection();
        // Keep the segmenter's one-shot warm-up tied to this object-capable view.
        Loaded += (_, _) =>
        {
            // Subscribing to the static event only while loaded, and unsubscribing on Unloaded,
            // keeps the static event from holding an unloaded view.
            ObjectSelectionServices.SegmenterChanged += OnComparisonSegmenterChanged;
            UpdateComparisonSegmenter();
            if (comparisonSelection is not null) comparisonSelectionTimer.Start();
        };
        Unloaded += (_, _) =>
        {
            ObjectSelectionServices.SegmenterChanged -= OnComparisonSegmenterChanged;
            comparisonSelectionTimer.Stop();
            // Unloading resumes any paused selection and clears the preview's selection display.
            ResumeSelection();
            alignmentPreview.ClearSelectionPresentation();
        };

        // Any name other than Undo or Clear gets the resume help text and the play-triangle icon.
        Button ActionButton(string name, Action action)
        {
            string automationName = "Comparison selection " + name;
            string automationHelp = name switch
            {
                "Undo" => "Undo Comparison object selection edit",
                "Clear" => "Clear both object selections • keep the current live or paused pair",
                _ => "Resume and clear Comparison object selection"
            };
            string icon = name switch
            {
                "Undo" => "M 2,2 V 8 H 8 M 2,8 C 5,-1 18,1 18,10 C 18,17 10,20 5,16",
                "Clear" => "M 2,7 V 2 H 7 M 13,2 H 18 V 7 M 18,13 V 18 H 13 M 7,18 H 2 V 13 M 7,7 L 13,13 M 13,7 L 7,13",
                _ => "M 5,2 L 17,10 L 5,18 Z"
            };
            Button button = ScopeToolbarIcons.CreateSelectionAction(automationName, automationHelp, icon);
            button.Click += (_, _) => action();
            return button;
        }

        // These two statements follow the local function, but they still run as part of the
        // method, so the pane starts collapsed and the segmenter is set up.
        comparisonSelectionControls.Visibility = Visibility.Collapsed;
        UpdateComparisonSegmenter();
    }

    /// <summary>
    /// Always ends the stroke and refreshes. Clearing and publishing happen only when a selection
    /// exists and the auto tool is not active.
    /// </summary>
    private void ClearComparisonObjectSelection()
    {
        EndComparisonBrush(false);
        if (HasComparisonSelection && !comparisonAutoToolActive)
        {
            comparisonSelection.Clear();
            PublishComparisonSelection();
        }
        RefreshComparisonSelection();
    }

    /// <summary>
    /// May be raised on any thread. On the UI thread it applies at once. Otherwise it is queued at
    /// Send priority unless dispatcher shutdown has begun. IsLoaded is checked when it runs, not
    /// when it is queued.
    /// </summary>
    private void OnComparisonSegmenterChanged()
    {
        void ApplyIfLoaded()
        {
            if (IsLoaded) UpdateComparisonSegmenter();
        }
        if (Dispatcher.CheckAccess()) ApplyIfLoaded();
        // Keep helper warm-up asynchronous without letting an unrelated
        // settings dialog close tear the normal application shutdown down.
        else if (!Dispatcher.HasShutdownStarted)
            Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(ApplyIfLoaded));
    }
}

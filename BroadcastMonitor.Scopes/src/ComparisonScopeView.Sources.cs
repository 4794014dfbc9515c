/*
 * Pairs each primary frame with a second frame from a second source or a frozen or locally
 * selected copy, builds a canvas for each, and hands both to a GPU presenter for comparison
 * pictures. Frozen and selection frames are reference-counted and touched only under freezeSync;
 * other views receive them as their own acquired references, and switching a source drops that
 * side's freeze and event subscriptions. Settings are captured with per-renderer key prefixes. The
 * first-side renderers are the source of truth, and Synchronize mirrors them into the second-side
 * renderers. RestoreSettings holds `restoring` so Synchronize runs once, from UpdateControls,
 * after every selector is set.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

sealed partial class ComparisonScopeView : RealtimeScopeView, IComparisonScope
{
    protected override bool TryPresentGpu(VideoFrame frame, GpuBitmapPresenter target)
    {
        // Area-based and overlap-only alignment need sampled extraction, which only the async path
        // performs, so this synchronous path declines them.
        if (!picture || HasComparisonAutoDisplay(frame) || alignment.UseArea || alignment.OverlapOnly) return false;
        // The second frame may be null, which SubmitComparisonPicture rejects; `using` releases it
        // after submission.
        using var second = AcquireSecondFrame(frame);
        return SubmitComparisonPicture(frame, second, target, alignment.WithGeometry(frame, second));
    }

    protected override async ValueTask<bool> TryPresentGpuAsync(VideoFrame frame, GpuBitmapPresenter target, Func<bool> isCurrent)
    {
        if (!picture || HasComparisonAutoDisplay(frame)) return false;
        // Without area or overlap alignment no off-thread extraction is needed, so the synchronous
        // path does the whole job.
        if (!alignment.UseArea && !alignment.OverlapOnly) return TryPresentGpu(frame, target);

        // Acquisition runs on the thread pool; isCurrent is checked after each await so a frame
        // superseded meanwhile is dropped rather than presented.
        using var second = await Task.Run(() => AcquireSecondFrame(frame));
        if (second == null || !isCurrent()) return false;
        var state = alignment.WithGeometry(frame, second);
        // An empty analysis area leaves nothing to compare, so the GPU path is declined.
        if (state.AnalysisArea.IsEmpty) return false;

        // The two samples are extracted one after the other and both are disposed when the method
        // returns, after the presenter call.
        using var firstSample = await Task.Run(() => state.Extract(frame, first: true));
        using var secondSample = await Task.Run(() => state.Extract(second, false));
        // isCurrent is checked again because extraction can outlast the frame; the sampled
        // canvases are passed in so SubmitComparisonPicture does not rebuild them from full
        // frames.
        return isCurrent()
            && SubmitComparisonPicture(firstSample, secondSample, target, state,
                state.ScopeCanvas(frame, firstSample, first: true),
                state.ScopeCanvas(second, secondSample, first: false));
    }

    /// <summary>
    /// When no sampled canvases are given, each side gets a 1920x1080 alignment preview canvas if
    /// subject matching is on, or otherwise its scope canvas. The render size is fitted to the
    /// presenter while keeping the picture's aspect.
    /// </summary>
    bool SubmitComparisonPicture(VideoFrame frame, VideoFrame? second, GpuBitmapPresenter target,
        ComparisonAlignment state, ComparisonCanvas? sampledCanvas = null, ComparisonCanvas? secondSampledCanvas = null)
    {
        // A missing second frame is rejected, and so is side-by-side display while
        // sourceInspection is nonzero.
        if (second == null || SideBySideActive && sourceInspection != 0) return false;
        var firstCanvas = sampledCanvas ?? (subjectsEnabled
            ? AlignmentPreview.Canvas(frame, state.ImageBounds(true), 1920, 1080) : state.ScopeCanvas(frame, frame, true));
        var secondCanvas = secondSampledCanvas ?? (subjectsEnabled
            ? AlignmentPreview.Canvas(second, state.ImageBounds(false), 1920, 1080) : state.ScopeCanvas(second, second, false));
        // The aspect comes from the first canvas alone; side-by-side places two cells across,
        // doubling it. A 1920x1080 canvas gives 1.778, or 3.556 side by side.
        double cellAspect = (double)firstCanvas.Width / firstCanvas.Height;
        double targetAspect = cellAspect * (SideBySideActive ? 2 : 1);
        var size = target.DisplayPixelSize;
        int renderWidth = Math.Max(1, size.Width), renderHeight = Math.Max(1, size.Height);
        // Letterbox fit: with a 1000x1000 display and aspect 3.556 the width ratio 1 is smaller,
        // so height becomes round(1000 / 3.556) = 281 and width stays 1000.
        if ((double)renderWidth / renderHeight > targetAspect) renderWidth = Math.Max(1, (int)Math.Round(renderHeight * targetAspect));
        else renderHeight = Math.Max(1, (int)Math.Round(renderWidth / targetAspect));
        ExpandPictureRenderSize(firstCanvas, ref renderWidth, ref renderHeight);
        if (!target.TrySubmitComparisonPicture(frame, second, firstCanvas, secondCanvas,
            renderWidth, renderHeight, SideBySideActive ? ComparisonDisplay.SideBySide : EffectiveDisplay, pictureChannel, splitSettings)) return false;
        // Only a successful submission records the aspect, and it is the single-cell value, not
        // the doubled side-by-side one.
        pictureAspectRatio = cellAspect;
        return true;
    }

    /// <summary>
    /// Enlarges the render size while the picture is zoomed so detail is not lost. The zoom is
    /// capped by the canvas's own resolution relative to the render size, by a 16M-pixel budget and
    /// by a 16384-pixel side. Example: 960x540 with a 3840x2160 canvas at zoom 8 gives min(8, 4) =
    /// 4, under the caps of about 5.69 and 17.07, so the size becomes 3840x2160.
    /// </summary>
    void ExpandPictureRenderSize(ComparisonCanvas canvas, ref int width, ref int height)
    {
        double detailZoom = Math.Min(PictureNavigation.Zoom, Math.Max(1, Math.Max(
            (double)canvas.Width / Math.Max(1, width),
            (double)canvas.Height / Math.Max(1, height))));
        detailZoom = Math.Min(detailZoom, Math.Sqrt(1024.0 * 1024.0 * 16.0 / ((long)Math.Max(1, width) * Math.Max(1, height))));
        detailZoom = Math.Min(detailZoom, 16384d / Math.Max(Math.Max(1, width), Math.Max(1, height)));
        // A factor of 1 or less leaves the size as it is, so this never shrinks the render.
        if (detailZoom <= 1) return;
        width = Math.Max(1, (int)Math.Round(width * detailZoom));
        height = Math.Max(1, (int)Math.Round(height * detailZoom));
    }

    /// <summary>
    /// Mixes the second frame's identity (-1 when there is none) with the subject frame revision,
    /// so a change in either changes the value. The multiplication binds before the XOR. Each read
    /// acquires and then releases a second frame.
    /// </summary>
    protected override long AdditionalFrameIdentity
    {
        get
        {
            using var frame = AcquireSecondFrame();
            return (frame?.Identity ?? -1L) * 397L ^ Volatile.Read(ref subjectFrameRevision);
        }
    }

    /// <summary>
    /// Preparation is also required when the second source has an analysis region, or a
    /// presentation LUT whose pixels are not deferred.
    /// </summary>
    protected override bool RequiresSourcePreparation =>
        base.RequiresSourcePreparation || secondSource?.AnalysisRegion != null || secondSource?.HasPresentationLut == true && !secondSource.DefersLutPixels;

    /// <summary>
    /// State is snapshotted here, with frames acquired under the lock, and then applied to a target
    /// by the callback given to Then. A local selection frame takes precedence over the frozen one
    /// on each side.
    /// </summary>
    public override ScopeOutputState CaptureOutputState()
    {
        var pair = Volatile.Read(ref subjectPair);
        var capturedAlignment = alignment;
        bool matching = subjectsEnabled;
        VideoFrame? first, second;
        using (freezeSync.EnterScope())
        {
            // Ref-counted images let the deferred capture consume disjoint local selections
            // without deep-copying 4K frames on the interaction path.
            first = (comparisonSelectionFrames?[0] ?? frozenFirst)?.Acquire();
            second = (comparisonSelectionFrames?[1] ?? frozenSecond)?.Acquire();
        }
        return base.CaptureOutputState().Then(target =>
        {
            if (target is not ComparisonScopeView comparison) return;
            comparison.ApplySubjectOutput(pair, capturedAlignment, matching);
            using var commitFreeze = comparison.freezeSync.EnterScope();
            // The target records the first frame's revision only when it is negative (a local
            // selection), otherwise 0; AcquireSecondFrame compares against this value.
            comparison.localSelectionRevision = first?.AnalysisRevision < 0 ? first.AnalysisRevision : 0;
            // If the target already holds exactly these frames, nothing is replaced and the render
            // is not invalidated.
            if (ReferenceEquals(first, comparison.frozenFirst) && ReferenceEquals(second, comparison.frozenSecond)) return;
            // The old frozen frame is released before the target takes its own new reference,
            // separate from the one this capture acquired.
            comparison.frozenFirst?.Dispose(); comparison.frozenFirst = first?.Acquire();
            comparison.frozenSecond?.Dispose(); comparison.frozenSecond = second?.Acquire();
            comparison.InvalidateRender();
            foreach (var preview in comparison.comparisonLiveSelection) preview.Clear();
        }, first, second);
    }
    /// <summary>
    /// The caller owns the returned frame and must dispose it.
    /// </summary>
    internal VideoFrame? AcquireFrozenImageSource(bool secondary) { using (freezeSync.EnterScope()) return AcquireComparisonSelectionFrame(secondary); }

    /// <summary>
    /// Immediate counterpart of CaptureOutputState. Both views' locks are held at once, this one
    /// first, so frames are read and retargeted without another capture interleaving. Copying to
    /// itself is excluded, which would otherwise enter the same lock twice and dispose its own
    /// frames.
    /// </summary>
    public override void CopyOutputStateTo(IScopeView target)
    {
        base.CopyOutputStateTo(target);
        if (target is not ComparisonScopeView comparison || ReferenceEquals(this, comparison)) return;
        comparison.ApplySubjectOutput(Volatile.Read(ref subjectPair), alignment, subjectsEnabled);
        using var captureFreeze = freezeSync.EnterScope(); using var targetFreeze = comparison.freezeSync.EnterScope();
        var first = comparisonSelectionFrames?[0] ?? frozenFirst; var second = comparisonSelectionFrames?[1] ?? frozenSecond;
        comparison.localSelectionRevision = first?.AnalysisRevision < 0 ? first.AnalysisRevision : 0;
        if (ReferenceEquals(first, comparison.frozenFirst) && ReferenceEquals(second, comparison.frozenSecond)) return;
        comparison.frozenFirst?.Dispose();
        comparison.frozenFirst = first?.Acquire();
        comparison.frozenSecond?.Dispose();
        comparison.frozenSecond = second?.Acquire();
        foreach (var preview in comparison.comparisonLiveSelection) preview.Clear();
        comparison.InvalidateRender();
    }

    public override void SetSource(SharedFrameSource? source)
    {
        // A selection in progress is resumed and the first side's freeze and live selection are
        // dropped before the new source is attached.
        ResumeSelection(); alignmentPreview?.ClearSelectionPresentation();
        freezeFirst.IsChecked = false;
        using (freezeSync.EnterScope()) { frozenFirst?.Dispose(); frozenFirst = null; comparisonLiveSelection[0].Clear(); }
        ResetSubjects();
        // firstSource is set before base.SetSource, so AcquireSecondFrame's same-source comparison
        // sees the new value.
        firstSource = source; ObserveComparisonSelectionSources(); base.SetSource(source); alignmentPreview?.SetSource(source);
    }

    public void SetSecondSource(SharedFrameSource? source)
    {
        ResumeSelection(); alignmentPreview?.ClearSelectionPresentation();
        // The old second source's handlers are detached so it no longer invalidates this view.
        if (secondSource != null) { secondSource.LutChanged -= InvalidateRender; secondSource.AnalysisRegionChanged -= InvalidateRender; secondSource.AnalysisSelectionChanged -= InvalidateRender; secondSource.SignalOverridesChanged -= InvalidateRender; }
        freezeSecond.IsChecked = false;
        using (freezeSync.EnterScope()) { frozenSecond?.Dispose(); frozenSecond = null; comparisonLiveSelection[1].Clear(); }
        ResetSubjects();
        secondSource = source; ObserveComparisonSelectionSources();
        if (secondSource != null)
        {
            secondSource.LutChanged += InvalidateRender;
            secondSource.AnalysisRegionChanged += InvalidateRender;
            secondSource.AnalysisSelectionChanged += InvalidateRender;
            secondSource.SignalOverridesChanged += InvalidateRender;
        }

        // The second-side renderers lose their source when the second source changes.
        secondWaveform.SetSource(null);
        secondVector.SetSource(null);
        alignmentPreview?.Refresh();
        InvalidateRender();
    }

    /// <summary>
    /// When a selection frame exists for the primary side, it is cropped through the current source
    /// instead of reading a live frame.
    /// </summary>
    protected override VideoFrame? AcquireSourceFrame(SharedFrameSource current)
    {
        using var freeze = freezeSync.EnterScope();
        using var display = AcquireComparisonSelectionFrame(false);
        return display != null ? current.CropForAnalysis(display, afterLut: false) : base.AcquireSourceFrame(current);
    }

    VideoFrame? AcquireSecondFrame(VideoFrame? first = null)
    {
        using var freeze = freezeSync.EnterScope();
        // A first frame from a local selection (negative revision) that does not match the
        // recorded revision gets no partner, so frames from different selections are never
        // compared.
        if (first?.AnalysisRevision < 0 && first.AnalysisRevision != localSelectionRevision)
            return null;
        using var display = AcquireComparisonSelectionFrame(secondary: true, first);
        // Order of precedence: the second side's selection frame, cropped by the second source;
        // then the first frame itself when both sides share one source and the first side is not
        // frozen; then a live frame from the second source.
        return display != null ? secondSource!.CropForAnalysis(display, afterLut: false)
            : first != null && secondSource != null && frozenFirst == null && ReferenceEquals(firstSource, secondSource)
            ? first.Acquire()
            : secondSource?.AcquireForAnalysis(afterLut: false);
    }

    /// <summary>
    /// Maps the base display mode to a colour pair for the two inputs and reports it through
    /// InputColorsChanged; any mode not listed, such as GreenMagenta, uses lime and magenta.
    /// </summary>
    void UpdateDisplayButton()
    {
        scopeModeToolbar.SelectedMode = comparisonDisplay;
        (Brush first, Brush second) = ComparisonRaster.BaseDisplay(comparisonDisplay) switch
        {
            ComparisonDisplay.Mix => ((Brush)Brushes.LightGray, (Brush)Brushes.Gray),
            ComparisonDisplay.AmberBlue or ComparisonDisplay.RoseTeal => ComparisonRaster.PaletteBrushes(comparisonDisplay),
            ComparisonDisplay.BlueYellow => (Brushes.Blue, Brushes.Yellow),
            ComparisonDisplay.RedCyan => (Brushes.Red, Brushes.Cyan),
            _ => (Brushes.Lime, Brushes.Magenta)
        };
        InputColorsChanged?.Invoke(first, second);
    }

    void SetComparisonDisplay(ComparisonDisplay mode)
    {
        comparisonDisplay = mode;
        // This uses the same expression as UpdateControls; it is recomputed here whenever the
        // display mode changes.
        PreserveAspectRatio = combined || SideBySideActive || vectorscope || picture || channelPlot || quadBalance;
        HideSideBySidePointer();
        UpdateDisplayButton();
        UpdateSplitLayout?.Invoke();
        InvalidateRender();
    }

    /// <summary>
    /// Selector index 0 is waveform plus vectorscope, 1 is waveform (all flags false), 2
    /// vectorscope, 3 picture, 4 channel plot and 5 quad balance. The renderer list is indexed by
    /// the same position. A negative index means no selection, and the method then stops after
    /// hiding the pointer.
    /// </summary>
    void UpdateControls()
    {
        HideSideBySidePointer();
        if (typeSelector.SelectedIndex < 0) return;
        if (comparisonRenderers.Count > 0 && typeSelector.SelectedIndex >= 0)
            currentRenderer = comparisonRenderers[typeSelector.SelectedIndex];
        combined = typeSelector.SelectedIndex == 0;
        vectorscope = typeSelector.SelectedIndex == 2;
        picture = typeSelector.SelectedIndex == 3;
        channelPlot = typeSelector.SelectedIndex == 4;
        quadBalance = typeSelector.SelectedIndex == 5;
        PreserveAspectRatio = combined || SideBySideActive || vectorscope || picture || channelPlot || quadBalance;
        EnablePictureNavigation(picture || quadBalance);

        if (picture || vectorscope || channelPlot || quadBalance) waveformPan.Cancel();
        else OutputSurface.ToolTip = "Wheel to zoom • drag vertically to pan • double-click to recenter";
        if (!channelPlot) channelPlotPan.Cancel();
        firstWaveform.PrimarySelector.Visibility = vectorscope || picture || channelPlot || quadBalance ? Visibility.Collapsed : Visibility.Visible;
        pictureChannelSelector.Visibility = picture ? Visibility.Visible : Visibility.Collapsed;
        options.Content = null;
        combinedWaveformOptions.Content = null;
        combinedVectorOptions.Content = null;

        // In combined mode both renderers' option panels are hosted together, with every bordered
        // section made visible.
        if (combined)
        {
            foreach (var panel in new Panel[] { (Panel)firstWaveform.OptionsElement, (Panel)firstVector.OptionsElement })
                foreach (var border in panel.Children.OfType<Border>()) border.Visibility = Visibility.Visible;
            combinedWaveformOptions.Content = firstWaveform.OptionsElement;
            combinedVectorOptions.Content = firstVector.OptionsElement;
            options.Content = combinedOptions;
        }
        else
        {
            options.Content = currentRenderer?.First?.OptionsElement;
        }
        UpdateSplitLayout?.Invoke();
        Synchronize();
    }

    /// <summary>
    /// Keys mirror the prefixed names used by CaptureSettings.
    /// </summary>
    internal override IReadOnlyDictionary<string, double> OutputTraceBaselines => new Dictionary<string, double>
    {
        ["waveform.outputAutoTraceScale"] = firstWaveform.TraceBaseline,
        ["vector.outputAutoTraceScale"] = firstVector.TraceBaseline,
        ["channelPlot.outputAutoTraceScale"] = firstChannelPlot.TraceBaseline,
        ["quadBalance.outputAutoTraceScale"] = firstQuadBalance.TraceBaseline
    };

    void Synchronize()
    {
        // Skipped during RestoreSettings; UpdateControls calls this once when restoring ends.
        if (restoring) return;
        subjectScopeHold.Clear();
        // The second-side renderers receive copies of the first-side settings, with the output
        // trace scale and baseline overridden, so both traces are drawn alike.
        var w = new Dictionary<string, string>(firstWaveform.CaptureSettings()) { ["outputTraceScale"] = waveformOutputScale, ["outputAutoTraceScale"] = firstWaveform.TraceOutputBaseline };
        var v = new Dictionary<string, string>(firstVector.CaptureSettings()) { ["outputTraceScale"] = vectorOutputScale, ["outputAutoTraceScale"] = firstVector.TraceOutputBaseline };
        secondWaveform.RestoreSettings(w); secondVector.RestoreSettings(v);
        secondChannelPlot.RestoreSettings(new Dictionary<string, string>(firstChannelPlot.CaptureSettings()) { ["outputTraceScale"] = channelPlotOutputScale, ["outputAutoTraceScale"] = firstChannelPlot.TraceOutputBaseline });
        secondQuadBalance.RestoreSettings(new Dictionary<string, string>(firstQuadBalance.CaptureSettings()) { ["outputTraceScale"] = quadBalanceOutputScale, ["outputAutoTraceScale"] = firstQuadBalance.TraceOutputBaseline });
        // Settings come from the active renderer; the waveform and combined modes read the
        // waveform's settings.
        var settings = quadBalance ? firstQuadBalance.CaptureSettings() : channelPlot ? firstChannelPlot.CaptureSettings() : vectorscope ? firstVector.CaptureSettings() : firstWaveform.CaptureSettings();
        // The picture view never uses GPU tracing, and the channel plot always does. Combined mode
        // also turns it on when the vectorscope asks for it.
        bool gpuTrace = !picture && (channelPlot || settings["gpuTrace"] == bool.TrueString ||
            combined && v["gpuTrace"] == bool.TrueString);
        // Retrying happens only on the transition from off to on.
        if (gpuTrace && !configuredGpuTrace) RetryGpuTrace();
        configuredGpuTrace = gpuTrace;
        SetHalfFrameRate(!picture && (settings["halfFrameRate"] == bool.TrueString ||
            combined && v["halfFrameRate"] == bool.TrueString));
        InvalidateRender();
    }

    public override IReadOnlyDictionary<string, string> CaptureSettings()
    {
        var settings = new Dictionary<string, string>
        {
            ["pictureChannel"] = pictureChannel.ToString(),
            ["comparisonDisplay"] = comparisonDisplay.ToString(),
            ["comparisonType"] = combined ? "WaveformVectorscope" : picture ? "Picture" : quadBalance ? "QuadBalance" : channelPlot ? "ChannelPlot" : vectorscope ? "Vectorscope" : "Waveform"
        };
        // Each renderer's keys get a prefix; RestoreSettings strips them by length: 9 for
        // "waveform.", 7 for "vector." and 12 for the other two.
        foreach (var (key, value) in firstWaveform.CaptureSettings()) settings["waveform." + key] = value;
        foreach (var (key, value) in firstVector.CaptureSettings()) settings["vector." + key] = value;
        foreach (var (key, value) in firstChannelPlot.CaptureSettings()) settings["channelPlot." + key] = value;
        foreach (var (key, value) in firstQuadBalance.CaptureSettings()) settings["quadBalance." + key] = value;
        CaptureAlignment(settings); CaptureObjectComparisonSettings(settings);
        settings["subjects.faces"] = subjectsEnabled.ToString();
        return CaptureGraphNavigation(settings);
    }

    public override void RestoreSettings(IReadOnlyDictionary<string, string> settings)
    {
        RestoreAlignment(settings);
        // A missing or unparsable value turns subject matching off.
        matchFaces.IsChecked = bool.TryParse(settings.GetValueOrDefault("subjects.faces"), out bool matchSubjects) && matchSubjects;
        RestoreGraphNavigation(settings);
        // Output trace scales default to "1" when absent.
        waveformOutputScale = settings.GetValueOrDefault("waveform.outputTraceScale", "1"); vectorOutputScale = settings.GetValueOrDefault("vector.outputTraceScale", "1");
        channelPlotOutputScale = settings.GetValueOrDefault("channelPlot.outputTraceScale", "1"); quadBalanceOutputScale = settings.GetValueOrDefault("quadBalance.outputTraceScale", "1");
        // The flag stops Synchronize from running on every selector change below; finally clears
        // it even if a restore throws.
        restoring = true;
        try
        {
            // A saved Split is read as SideBySide; a missing, unknown or undefined value falls
            // back to Green / Magenta.
            comparisonDisplay = settings.TryGetValue("comparisonDisplay", out var display) && Enum.TryParse<ComparisonDisplay>(display, out var mode) && Enum.IsDefined(mode) ? mode == ComparisonDisplay.Split ? ComparisonDisplay.SideBySide : mode : ComparisonDisplay.GreenMagenta;
            UpdateDisplayButton(); UpdateSplitLayout?.Invoke();
            // An unknown or missing channel falls back to the first option.
            pictureChannelSelector.SelectedItem = settings.TryGetValue("pictureChannel", out var pictureValue)
                && Enum.TryParse<VideoChannelView>(pictureValue, out var selectedChannel)
                ? PictureChannels.FirstOrDefault(option => option.Value == selectedChannel) ?? PictureChannels[0] : PictureChannels[0];
            var waveformSettings = settings.Where(x => x.Key.StartsWith("waveform.", StringComparison.Ordinal)).ToDictionary(x => x.Key[9..], x => x.Value);
            firstWaveform.RestoreSettings(waveformSettings);
            firstVector.RestoreSettings(settings.Where(x => x.Key.StartsWith("vector.", StringComparison.Ordinal)).ToDictionary(x => x.Key[7..], x => x.Value));
            firstChannelPlot.RestoreSettings(settings.Where(x => x.Key.StartsWith("channelPlot.", StringComparison.Ordinal)).ToDictionary(x => x.Key[12..], x => x.Value));
            firstQuadBalance.RestoreSettings(settings.Where(x => x.Key.StartsWith("quadBalance.", StringComparison.Ordinal)).ToDictionary(x => x.Key[12..], x => x.Value));
            // A missing or unknown type selects index 1, the waveform.
            typeSelector.SelectedIndex = settings.TryGetValue("comparisonType", out var type) ? type switch
            {
                "WaveformVectorscope" => 0,
                "Vectorscope" => 2,
                "Picture" => 3,
                "ChannelPlot" => 4,
                "QuadBalance" => 5,
                _ => 1
            } : 1;
        }
        finally { restoring = false; }
        UpdateControls();
        // Object comparison settings are applied after the controls reflect the restored type.
        RestoreObjectComparisonSettings(settings);
    }
}

/*
 * Presents one GPU texture per draw in a WPF drawing surface: a CPU-rendered BGRA bitmap uploaded
 * into a source texture, or the output of a GPU picture, comparison picture, engineering
 * inspection, trace, density or combined-graph processor. Each submit method runs its processing,
 * sets a group of mode flags, marks needsDraw and invalidates. OnDraw then chooses the pixel
 * shader and shader resources from those flags in a fixed priority and draws one triangle into a
 * fitted viewport. Device objects are created in OnLoadContent and everything, including lazily
 * built processors, shaders and the latched disabled flags, is released and reset in
 * OnUnloadContent. After drawing analysis output an event query is ended, and IsTraceBusy polls it
 * so callers can skip new work while the GPU is still busy.
 */
namespace BroadcastMonitor.Scopes;

using System.Diagnostics;
using System.IO;
using BroadcastMonitor.Core;
using SharpGen.Runtime;
using Vortice;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Vortice.Wpf;

/// <summary>
/// The base surface raises LoadContent, Draw and UnloadContent; the constructor subscribes to all
/// three, so device lifetime follows those events.
/// </summary>
internal sealed class GpuBitmapPresenter : PhysicalDrawingSurface
{
    /// <summary>
    /// Crop and zoom applied by the vertex shader through pictureViewportConstants; Fit until
    /// SetPictureViewport changes it.
    /// </summary>
    private PictureViewport pictureViewport = PictureViewport.Fit;
    private ID3D11Device1? device;
    private ID3D11DeviceContext1? context;
    private ID3D11VertexShader? vertexShader;
    private ID3D11PixelShader? pixelShader;
    private ID3D11PixelShader? transparentPixelShader;
    private ScopeAlphaMode alphaMode;
    private ScopeColorInspection inspectionColors;
    private ID3D11Buffer? colorInspectionConstants;
    private ID3D11SamplerState? sampler;
    private ID3D11SamplerState? pointSampler;
    private ID3D11Buffer? pictureViewportConstants;
    private GpuPictureProcessor? pictureProcessor;
    private GpuPictureProcessor? comparisonPictureProcessor;
    private GpuVideoInspectionProcessor? inspectionProcessor;
    private ID3D11PixelShader? inspectionPixel;
    /// <summary>
    /// inspectionSupported is decided once per device in OnLoadContent; inspectionDisabled latches
    /// after any GPU inspection failure and is only cleared by OnUnloadContent.
    /// </summary>
    private bool inspectionActive, inspectionDisabled, inspectionSupported;
    /// <summary>
    /// The shader preparation task last seen unfinished; comparing against it ensures one resume
    /// continuation per task and stops a stale continuation from calling retry.
    /// </summary>
    private Task? inspectionPreparation;
    private bool comparisonPictureActive;
    private GpuTraceProcessor? traceProcessor;
    private GpuTraceProcessor? densityProcessor;
    private GpuTraceProcessor? comparisonProcessor;
    /// <summary>
    /// One lazily compiled shader per ComparisonDisplay value, indexed by (int)display, so indexing
    /// relies on the enum values running from zero up to the number of values.
    /// </summary>
    private readonly ID3D11PixelShader?[] comparisonShaders = new ID3D11PixelShader?[Enum.GetValues<ComparisonDisplay>().Length];
    private readonly ID3D11PixelShader?[] comparisonPictureShaders = new ID3D11PixelShader?[Enum.GetValues<ComparisonDisplay>().Length];
    private GpuScopeGraphCompositor? graphCompositor;
    /// <summary>
    /// comparisonDensity records the mode comparisonProcessor was constructed with, so a frame
    /// asking for the other mode rebuilds it.
    /// </summary>
    private bool graphsActive, comparisonDensity, comparisonActive;
    private ComparisonDisplay comparisonDisplay;
    private ComparisonSplit comparisonSplit;
    /// <summary>
    /// Non-null only after TrySubmitPicture with a before frame; it selects the grade split shader
    /// and is what TryMoveGradeSplit updates in place.
    /// </summary>
    private ComparisonSplit? gradeSplit;
    private bool gradeSideBySide;
    private ID3D11PixelShader? gradeSplitShader;
    private ID3D11Buffer? comparisonConstants;
    /// <summary>
    /// The disabled flags latch after a failed GPU trace or density submission and feed
    /// SupportsGpuTrace and SupportsGpuDensity until the device is unloaded.
    /// </summary>
    private bool densityActive, densityDisabled, traceActive, traceDisabled;
    /// <summary>
    /// Event query ended after each draw of graph, trace, density or inspection output; IsTraceBusy
    /// polls it to learn when the GPU has reached that point.
    /// </summary>
    private ID3D11Query? traceCompleted;
    private GpuScopeTimer? scopeTimer;
    private GpuOperationPerformance? processingPerformance;
    private bool timingDisabled;
    private GpuQueueProbe? queueProbe;
    internal long CompletedScopeFrames { get; private set; }
    internal long TimedScopeFrames { get; private set; }
    /// <summary>
    /// Null unless the queue probe switch was enabled when content loaded.
    /// </summary>
    internal GpuQueueStatistics? QueueStatistics => queueProbe?.Statistics;
    internal void DiscardTiming() => scopeTimer?.Discard();
    /// <summary>
    /// Returns false when no timer exists or no sample is ready; any exception from the timer
    /// disables timing instead of reaching the caller, and only a returned sample increments
    /// TimedScopeFrames.
    /// </summary>
    internal bool TryTakeTiming(out ScopeRenderTiming sample)
    {
        sample = default;
        try
        {
            if (scopeTimer is null || !scopeTimer.TryTake(out sample)) return false;
            TimedScopeFrames++;
            return true;
        }
        catch (Exception ex) { DisableTiming(ex); return false; }
    }
    /// <summary>
    /// Disposes the timer and latches timingDisabled, which both submit paths check before creating
    /// a new timer; OnUnloadContent clears the latch.
    /// </summary>
    private void DisableTiming(Exception ex)
    {
        timingDisabled = true;
        scopeTimer?.Dispose();
        scopeTimer = null;
    }

    /// <summary>
    /// Counts each IsTraceBusy read that reported busy.
    /// </summary>
    internal long TraceBusySkips { get; private set; }
    /// <summary>
    /// When analysis output is waiting for a draw while the control is hidden and not preparing
    /// analysis, TryGetOutputTexture is called and its outputs are discarded.
    /// </summary>
    internal override void FinishAnalysisDraw()
    {
        if (!PreparingAnalysis && !IsVisible && needsDraw && (graphsActive || traceActive || densityActive || inspectionActive))
            TryGetOutputTexture(out _, out _, out _);
    }
    /// <summary>
    /// Reading this also polls the trace query through IsTraceBusy, so it has the same side
    /// effects.
    /// </summary>
    internal override bool HasPendingAnalysis => base.HasPendingAnalysis || IsTraceBusy;
    /// <summary>
    /// Busy when analysis output still awaits a draw, or when the query ended by the last draw has
    /// not completed. Reading the property polls the query once, so on completion it increments
    /// CompletedScopeFrames and records the fence time; each busy result increments TraceBusySkips.
    /// </summary>
    internal bool IsTraceBusy
    {
        get
        {
            var busy = (graphsActive || traceActive || densityActive || inspectionActive) && needsDraw;
            if (tracePending)
            {
                // DoNotFlush polls without forcing queued commands to the GPU; a result code of 0
                // means the query has been reached, any other success code means it is still
                // pending.
                var result = context!.GetData(traceCompleted!, IntPtr.Zero, 0, AsyncGetDataFlags.DoNotFlush);
                result.CheckError();
                tracePending = result.Code != 0;
                if (!tracePending)
                {
                    CompletedScopeFrames++;
                    // traceSubmittedAt is zero when no start timestamp was taken, so only measured
                    // draws are reported.
                    if (traceSubmittedAt != 0) ScopeUiWork.End("gpu-fence-observed-" + TraceName, traceSubmittedAt);
                    traceSubmittedAt = 0;
                }
                busy |= tracePending;
            }
            if (busy) TraceBusySkips++;
            return busy;
        }
    }
    /// <summary>
    /// Builds the mode label for performance workloads, e.g. "CRT;linear=True;full=False;..." from
    /// the trace settings.
    /// </summary>
    private static string TracePerformanceMode(GpuTraceSettings settings)
        => $"{(settings.Density ? "Density" : "CRT")};linear={settings.LinearLight};full={settings.FullResolution};color={settings.Colored};split={settings.SplitTones};volume={settings.Volume?.Mode};pictureHistory={settings.PictureHistory is not null};temporalHistory={settings.TemporalHistory is not null}";
    private ID3D11Query? pictureCompleted;
    private bool pictureActive, pictureDisabled;
    private bool tracePending;
    private long traceSubmittedAt;
    private ID3D11Texture2D? sourceTexture;
    private ID3D11ShaderResourceView? sourceView;
    private int sourceWidth, sourceHeight;
    /// <summary>
    /// hasFrame says something has been submitted since the last Clear or unload; needsDraw forces
    /// OnDraw to redraw even when the target size is unchanged.
    /// </summary>
    private bool hasFrame, needsDraw = false;
    /// <summary>
    /// When true, OnDraw letterboxes to sourceDisplayAspectRatio; when false the viewport fills the
    /// target.
    /// </summary>
    private bool preserveSourceAspectRatio;
    private int targetWidth, targetHeight;
    /// <summary>
    /// Width-to-height ratio of the displayed content; every submit compares it with a tolerance
    /// and requests a background clear when it changes, so old letterbox bars are erased.
    /// </summary>
    private double sourceDisplayAspectRatio = 1;
    private bool backgroundNeedsClear = true;
    internal override ScopeAlphaMode AlphaMode => alphaMode;
    private void SetAlphaMode(ScopeAlphaMode value)
    {
        if (alphaMode == value) return;
        alphaMode = value;
        // A runtime opacity change must clear the render target once before resuming it.
        backgroundNeedsClear = true;
    }
    /// <summary>
    /// An unchanged viewport is ignored; otherwise the next draw is forced because the crop
    /// constants change.
    /// </summary>
    internal void SetPictureViewport(PictureViewport viewport)
    {
        if (pictureViewport == viewport) return;
        pictureViewport = viewport;
        needsDraw = true;
        Invalidate();
    }
    internal bool UsesGpuInspection => inspectionActive;
    internal bool IsGradeSideBySide => gradeSideBySide;

    /// <summary>
    /// Fill stretch with stretched alignment lets the surface follow the control's full layout
    /// size, and the fitted viewport inside OnDraw handles aspect.
    /// </summary>
    public GpuBitmapPresenter()
    {
        Stretch = System.Windows.Media.Stretch.Fill;
        HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
        SnapsToDevicePixels = true;
        LoadContent += OnLoadContent;
        Draw += OnDraw;
        UnloadContent += OnUnloadContent;
    }

    /// <summary>
    /// Returns false when the caller should render on the CPU, and true when the frame was handled
    /// or became stale. While the shared shaders are still compiling it returns false and schedules
    /// retry; otherwise it processes, polls statistics, builds the guide overlay from them, uploads
    /// it to the source texture and switches to inspection mode.
    /// </summary>
    internal async ValueTask<bool> TrySubmitInspectionAsync(VideoFrame frame, GpuInspectionSettings settings, Func<GpuInspectionStatistics, ScopeFrame> guides, Func<bool> isCurrent, Action retry)
    {
        // Setting the BROADCASTMONITOR_GPU_INSPECTION variable to "0" turns this path off, as do
        // an unsupported device, a latched failure or a frame and settings the processor rejects.
        if (!inspectionSupported || inspectionDisabled || device is null || context is null || DiagnosticEnvironment.GetVariable("BROADCASTMONITOR_GPU_INSPECTION") == "0" || !GpuVideoInspectionProcessor.Supports(frame, settings)) return false;
        // The device can be replaced by an unload and reload across awaits, so each resume point
        // compares the live device with this captured one before touching GPU state.
        var submittedDevice = device;
        try
        {
            var preparation = GpuVideoInspectionProcessor.PrepareShadersAsync();
            if (!preparation.IsCompleted)
            {
                // Only the first call that sees a given pending task starts a resume continuation;
                // later calls just return false.
                if (!ReferenceEquals(inspectionPreparation, preparation))
                {
                    inspectionPreparation = preparation;
                    _ = ResumeInspectionAsync(preparation, submittedDevice, retry);
                }
                return false;
            }
            await preparation;
            // A stale frame or a replaced device returns true so the caller does not redo the
            // frame on the CPU.
            if (!ReferenceEquals(device, submittedDevice) || !isCurrent()) return true;
            inspectionProcessor ??= new GpuVideoInspectionProcessor(device, context);
            // The inspection pixel shader and the query are created once per device and reused by
            // later inspection frames.
            inspectionPixel ??= device.CreatePixelShader(
                ScopeShaderPreparation.Get(Path.Combine(AppContext.BaseDirectory, "Shaders", "BitmapPresenter.hlsl"), "PSInspection", "ps_4_0").Span);
            traceCompleted ??= device.CreateQuery(new QueryDescription());
            // job is captured so the polling loop can notice when a failed call elsewhere has
            // disposed and cleared inspectionProcessor.
            var job = inspectionProcessor;
            // measured is null when no performance collector exists, and End is called only when
            // Begin returned true.
            var measured = processingPerformance?.Begin(new PerformanceWorkload(TraceName + ".Engineering processing",
                "", frame.Width, frame.Height, frame.PixelFormat.ToString(),
                settings.Hdr ? "HDR" : "Violations", settings.Width, settings.Height));
            var succeeded = false;
            try { job.Process(frame, settings); succeeded = true; }
            finally { if (measured == true) processingPerformance!.End(succeeded); }
            var started = Stopwatch.GetTimestamp();
            GpuInspectionStatistics result;
            // Polls every 2 ms; after more than one second a TimeoutException is thrown, which the
            // catch below turns into disabling GPU inspection.
            while (!job.TryReadStatistics(out result))
            {
                if (!ReferenceEquals(device, submittedDevice) || !ReferenceEquals(job, inspectionProcessor) || !isCurrent())
                {
                    // A superseded job drops its pending readback and the method reports the frame
                    // as handled.
                    job.AbandonPending();
                    return true;
                }
                if (Stopwatch.GetElapsedTime(started).TotalSeconds > 1) throw new TimeoutException("GPU engineering processing exceeded its bounded wait.");
                await Task.Delay(2);
            }
            if (!ReferenceEquals(device, submittedDevice) || !isCurrent()) return true;
            // The overlay is disposed when the method returns; its rows are uploaded with a pitch
            // of settings.Width * 4 bytes, matching the B8G8R8A8 texture that EnsureTexture sizes
            // to settings.Width by settings.Height.
            using var overlay = guides(result);
            EnsureTexture(settings.Width, settings.Height);
            context.UpdateSubresource<byte>(overlay.Pixels.Span, sourceTexture!, 0, (uint)(settings.Width * 4));
            // Every other mode flag is cleared so OnDraw's priority chain selects the inspection
            // shader, with the overlay bound from the source texture in slot 2.
            graphsActive = pictureActive = comparisonActive = comparisonPictureActive = traceActive = densityActive = false;
            pictureProcessor?.ReleaseOutput();
            comparisonPictureProcessor?.ReleaseOutput();
            inspectionColors = overlay.InspectionColors ?? default;
            sourceDisplayAspectRatio = overlay.DisplayAspectRatio;
            SetAlphaMode(ScopeAlphaMode.Opaque);
            inspectionActive = hasFrame = needsDraw = true;
            Invalidate();
            RenderPending();
            return true;
        }
        catch (Exception ex)
        {
            DiagnosticLog.WriteThrottled("GPU engineering fallback", "GPU engineering processing disabled; using CPU", ex);
            // Only a failure on the current device latches the disabled state; a failure from a
            // replaced device leaves the new device's inspection untouched.
            if (ReferenceEquals(device, submittedDevice))
            {
                inspectionDisabled = true;
                inspectionActive = false;
                inspectionProcessor?.Dispose();
                inspectionProcessor = null;
            }
            return false;
        }
    }
    /// <summary>
    /// Waits for shader preparation, ignoring its failure, then calls retry only if neither the
    /// device nor the pending task has changed; OnUnloadContent clears inspectionPreparation, which
    /// also stops the retry.
    /// </summary>
    private async Task ResumeInspectionAsync(Task preparation, ID3D11Device1 submittedDevice, Action retry)
    {
        try { await preparation; } catch (Exception) { }
        if (ReferenceEquals(device, submittedDevice) && ReferenceEquals(inspectionPreparation, preparation)) retry();
    }

    /// <summary>
    /// Processes two frames, each with its own canvas, and draws them with the comparison picture
    /// shader for display. A default split is replaced by one centred at 0.5, 0.5 with only its
    /// first flag set.
    /// </summary>
    public bool TrySubmitComparisonPicture(VideoFrame first, VideoFrame second, ComparisonCanvas canvas, ComparisonCanvas otherCanvas, int width, int height, ComparisonDisplay display, VideoChannelView channel = VideoChannelView.Rgb, ComparisonSplit split = default)
    {
        if (split == default) split = new(0.5, 0.5, true, false, false, false, false, false);
        // The flag computed before canvas is true either for the Luma channel or for displays that
        // neither use source channels nor are one of the six listed source, mix or difference
        // layouts.
        var settings = new GpuPictureSettings(channel, false, false, false, false,
            100, 0, 65, 75, false, 200, 2, true,
            (!ComparisonRaster.SourceChannels(display) && display is not (ComparisonDisplay.SideBySide or ComparisonDisplay.Split
                or ComparisonDisplay.Source1 or ComparisonDisplay.Source2 or ComparisonDisplay.Mix or ComparisonDisplay.Difference))
            || channel == VideoChannelView.Luma,
            canvas, width, height);
        // Needs feature level 11.0, no latched picture failure, BROADCASTMONITOR_GPU_PICTURE not
        // set to "0", a second frame, and processor support for both frames.
        if (device is null || context is null || pictureDisabled || device.FeatureLevel < Vortice.Direct3D.FeatureLevel.Level_11_0
            || DiagnosticEnvironment.GetVariable("BROADCASTMONITOR_GPU_PICTURE") == "0"
            || second is null || !GpuPictureProcessor.Supports(first, settings) || !GpuPictureProcessor.Supports(second, settings))
            return false;
        try
        {
            // Both processors are created once per device and reused; the second one also serves
            // the grade split before frame in TrySubmitPicture.
            pictureProcessor ??= new GpuPictureProcessor(device, context);
            comparisonPictureProcessor ??= new GpuPictureProcessor(device, context);
            var measured = processingPerformance?.Begin(new PerformanceWorkload(TraceName + ".Comparison picture processing",
                "", first.Width, first.Height, first.PixelFormat.ToString(), display.ToString(), width, height));
            var succeeded = false;
            try
            {
                pictureProcessor.Process(first, settings);
                var otherSettings = settings;
                otherSettings.Canvas = otherCanvas;
                comparisonPictureProcessor.Process(second, otherSettings);
                succeeded = true;
            }
            finally { if (measured == true) processingPerformance!.End(succeeded); }
            inspectionActive = false;
            gradeSplit = null;
            gradeSideBySide = false;
            comparisonDisplay = display;
            comparisonSplit = split;
            // GreenMagenta uses the base entry name; other displays append their enum name, e.g.
            // Difference gives "PSPictureComparisonDifference".
            var shaderEntry = display == ComparisonDisplay.GreenMagenta ? "PSPictureComparison" : "PSPictureComparison" + display;
            comparisonPictureShaders[(int)display] ??= device.CreatePixelShader(
                ScopeShaderPreparation.Get(Path.Combine(AppContext.BaseDirectory, "Shaders", "BitmapPresenter.hlsl"), shaderEntry, "ps_4_0").Span);
            EnsureTexture(width, height);
            // Side by side doubles the aspect, e.g. a 1920 by 1080 canvas gives 1.778 alone and
            // 3.556 side by side.
            var aspect = (double)canvas.Width / canvas.Height * (display == ComparisonDisplay.SideBySide ? 2 : 1);
            if (Math.Abs(sourceDisplayAspectRatio - aspect) > 0.000001) backgroundNeedsClear = true;
            sourceDisplayAspectRatio = aspect;
            graphsActive = traceActive = densityActive = false;
            needsDraw = hasFrame = pictureActive = comparisonPictureActive = comparisonActive = true;
            SetAlphaMode(ScopeAlphaMode.Opaque);
            Invalidate();
            RenderPending();
            return true;
        }
        catch (Exception ex)
        {
            DiagnosticLog.WriteThrottled("GPU comparison fallback", "GPU comparison processing disabled; using CPU", ex);
            // pictureDisabled is shared with TrySubmitPicture and the trace and density support
            // checks, so one failure here turns all of them off until unload.
            pictureDisabled = true;
            pictureActive = comparisonPictureActive = comparisonActive = false;
            pictureProcessor?.ReleaseOutput();
            comparisonPictureProcessor?.ReleaseOutput();
            return false;
        }
    }
    /// <summary>
    /// Moves an existing grade split without reprocessing. It returns false, so the caller
    /// resubmits, when no grade split is showing or its orientation flags differ, and returns true
    /// without redrawing when the split is unchanged.
    /// </summary>
    internal bool TryMoveGradeSplit(ComparisonSplit split)
    {
        if (gradeSplit is not { } current || current.Horizontal != split.Horizontal || current.Vertical != split.Vertical) return false;
        if (current == split) return true;
        gradeSplit = split;
        needsDraw = true;
        Invalidate();
        RenderPending();
        return true;
    }
    /// <summary>
    /// Processes one frame, plus a before frame when given, which turns on the grade split or
    /// side-by-side comparison in OnDraw. Returns false when the GPU path is unavailable or fails.
    /// </summary>
    public bool TrySubmitPicture(VideoFrame frame, GpuPictureSettings settings, VideoFrame? before = null,
        ComparisonSplit split = default, bool sideBySide = false)
    {
        if (device is null || context is null || pictureDisabled || device.FeatureLevel < Vortice.Direct3D.FeatureLevel.Level_11_0
            || DiagnosticEnvironment.GetVariable("BROADCASTMONITOR_GPU_PICTURE") == "0" || !GpuPictureProcessor.Supports(frame, settings) || before is not null && !GpuPictureProcessor.Supports(before, settings)) return false;
        try
        {
            pictureProcessor ??= new GpuPictureProcessor(device, context);
            // The queue probe is told the uploaded byte count, upload row bytes times upload
            // height.
            queueProbe?.Upload((long)GpuFrameTexture.UploadRowBytes(frame) * GpuFrameTexture.UploadHeight(frame));
            var measured = processingPerformance?.Begin(new PerformanceWorkload(TraceName + ".Picture processing", "",
                frame.Width, frame.Height, frame.PixelFormat.ToString(),
                $"{settings.Channel};detail={settings.Detail};peaking={settings.Peaking};skin={settings.Skin is not null};zebra={settings.High || settings.Low || settings.Band || settings.GamutZebra}",
                settings.OutputWidth, settings.OutputHeight));
            var succeeded = false;
            try
            {
                // The finally block records diagnostics for the frame even when processing throws.
                var diagnostics = PlaybackDiagnostics.Start();
                try { pictureProcessor.Process(frame, settings); }
                finally { PlaybackDiagnostics.Record("picture-process", diagnostics, frame.Sequence,
                    frame.SynchronizationTimestamp?.Ticks ?? 0); }
                if (before is not null)
                {
                    comparisonPictureProcessor ??= new GpuPictureProcessor(device, context);
                    comparisonPictureProcessor.Process(before, settings);
                }
                succeeded = true;
            }
            finally { if (measured == true) processingPerformance!.End(succeeded); }
            inspectionActive = false;
            traceActive = densityActive = comparisonPictureActive = comparisonActive = false;
            // Unlike the comparison picture path, the split is passed through unchanged, including
            // a default value.
            gradeSplit = before is null ? null : split;
            gradeSideBySide = before is not null && sideBySide;
            // Without a before frame the comparison output is released, as nothing will sample it.
            if (before is null) comparisonPictureProcessor?.ReleaseOutput();
            var aspect = frame.DisplayAspectRatio * (gradeSideBySide ? 2 : 1);
            if (Math.Abs(sourceDisplayAspectRatio - aspect) > 0.000001) backgroundNeedsClear = true;
            sourceDisplayAspectRatio = aspect;
            needsDraw = hasFrame = pictureActive = true;
            // Opaque when the settings are transparent, have no skin, or show a false-colour
            // channel; otherwise the skin's alpha mode applies.
            SetAlphaMode(settings.Transparent || settings.Skin is null || PictureFalseColor.IsFalseColor(settings.Channel) ? ScopeAlphaMode.Opaque : settings.Skin.AlphaMode);
            Invalidate();
            var drawDiagnostics = PlaybackDiagnostics.Start();
            try { RenderPending(); }
            finally { PlaybackDiagnostics.Record("picture-draw", drawDiagnostics, frame.Sequence,
                frame.SynchronizationTimestamp?.Ticks ?? 0); }
            return true;
        }
        catch (Exception ex)
        {
            // On failure the picture processor is disposed rather than just released;
            // pictureDisabled keeps it from being rebuilt until the device reloads.
            DiagnosticLog.WriteThrottled("GPU picture fallback", "GPU picture processing disabled; using CPU", ex);
            pictureDisabled = true;
            pictureActive = false;
            gradeSplit = null;
            gradeSideBySide = false;
            comparisonPictureActive = false;
            comparisonPictureProcessor?.ReleaseOutput();
            pictureProcessor?.Dispose();
            pictureProcessor = null;
            return false;
        }
    }

    /// <summary>
    /// ScopeUiWork.Start returns 0 when not measuring, so End is called only for measured
    /// submissions, even when SubmitCore throws.
    /// </summary>
    public void Submit(ScopeFrame frame, ScopeRenderTiming timing = default)
    {
        var measured = ScopeUiWork.Start();
        try { SubmitCore(frame, timing); }
        finally { if (measured != 0) ScopeUiWork.End("submit-" + TraceName, measured); }
    }

    /// <summary>
    /// Draws a CPU-produced scope frame: either raw BGRA pixels or a combined graph pair,
    /// optionally with a GPU trace or density pass and a comparison trace on top. All modes are
    /// reset first and set again only as each processing step succeeds. Failures in trace
    /// processing latch that mode off and rethrow.
    /// </summary>
    private void SubmitCore(ScopeFrame frame, ScopeRenderTiming timing)
    {
        if (device is null || context is null) return;
        SetAlphaMode(frame.AlphaMode);
        gradeSplit = null;
        gradeSideBySide = frame.PictureSideBySide;
        inspectionColors = frame.InspectionColors ?? default;
        pictureActive = inspectionActive = comparisonPictureActive = false;
        comparisonPictureProcessor?.ReleaseOutput();
        graphsActive = traceActive = densityActive = comparisonActive = false;
        pictureProcessor?.ReleaseOutput();
        EnsureTexture(frame.Width, frame.Height);
        // A non-finite or non-positive display aspect falls back to pixel aspect, e.g. NaN with
        // 1024 by 512 gives 2.
        var frameAspect = double.IsFinite(frame.DisplayAspectRatio) && frame.DisplayAspectRatio > 0
            ? frame.DisplayAspectRatio : (double)frame.Width / frame.Height;
        if (Math.Abs(sourceDisplayAspectRatio - frameAspect) > 0.000001)
        {
            backgroundNeedsClear = true;
            sourceDisplayAspectRatio = frameAspect;
        }
        if (frame.FirstGraph is null)
        {
            // Rows are uploaded with a pitch of Width * 4 bytes into the BGRA texture; this
            // texture may also be passed to the trace processors below as an extra input.
            context.UpdateSubresource<byte>(frame.Pixels.Span, sourceTexture!, 0, (uint)(frame.Width * 4));
            queueProbe?.Upload((long)frame.RowBytes * frame.Height);
            graphCompositor?.ResetHistory();
        }
        else SubmitGraphs(frame, timing);
        // Each trace processor's history is reset whenever this frame does not feed it, so history
        // only spans consecutive frames that processor handles.
        if (frame.TraceSource is null || frame.TraceSettings.Density) traceProcessor?.ResetTraceHistory();
        if (frame.TraceSource is null || !frame.TraceSettings.Density) densityProcessor?.ResetTraceHistory();
        if (frame.ComparisonTrace is null) comparisonProcessor?.ResetTraceHistory();
        if (frame.TraceSource is not null)
        {
            try
            {
                traceCompleted ??= device.CreateQuery(new QueryDescription());
                if (frame.TraceSettings.Density) densityProcessor ??= new GpuTraceProcessor(device, context, true);
                else traceProcessor ??= new GpuTraceProcessor(device, context, false);
                (frame.TraceSettings.Density ? densityProcessor : traceProcessor)!.Prepare(frame.TraceSettings);
                if (frame.ComparisonTrace is not null)
                {
                    // The density mode is fixed when a processor is constructed, so a mode change
                    // disposes and recreates the comparison processor.
                    if (comparisonProcessor is not null && comparisonDensity != frame.ComparisonTrace.TraceSettings.Density)
                    { comparisonProcessor.Dispose(); comparisonProcessor = null; }
                    comparisonDensity = frame.ComparisonTrace.TraceSettings.Density;
                    comparisonProcessor ??= new GpuTraceProcessor(device, context, comparisonDensity);
                    comparisonProcessor.Prepare(frame.ComparisonTrace.TraceSettings);
                    comparisonDisplay = frame.ComparisonDisplay;
                    comparisonSplit = frame.SplitSettings;
                    var shaderEntry = comparisonDisplay == ComparisonDisplay.GreenMagenta
                        ? "PSComparison" : "PSComparison" + comparisonDisplay;
                    comparisonShaders[(int)comparisonDisplay] ??= device.CreatePixelShader(
                        ScopeShaderPreparation.Get(Path.Combine(AppContext.BaseDirectory, "Shaders", "BitmapPresenter.hlsl"), shaderEntry, "ps_4_0").Span);
                }
                // Side by side halves the trace width with a minimum of 1, e.g. 1001 gives 500.
                var visible = frame.ComparisonDisplay == ComparisonDisplay.SideBySide ? Math.Max(1, frame.Width / 2) : frame.Width;
                bool timed = false;
                // GPU timing is used only for CRT traces with a positive frame interval and while
                // timing has not been disabled.
                if (!frame.TraceSettings.Density && timing.FrameInterval > 0 && !timingDisabled)
                {
                    try
                    {
                        scopeTimer ??= new GpuScopeTimer(device, context);
                        var workload = new PerformanceWorkload(TraceName + ".Scope processing",
                            processingPerformance?.Backend ?? "D3D11 GPU unknown", frame.TraceSource.Width, frame.TraceSource.Height,
                            frame.TraceSource.PixelFormat.ToString(), TracePerformanceMode(frame.TraceSettings), visible, frame.Height);
                        // Begin receives two collector tokens, one for the GPU operation and one
                        // for CPU submission, or defaults when the shared collector is off; timed
                        // reports whether a sample was started.
                        timed = scopeTimer.Begin(timing,
                            OperationPerformanceCollector.Shared.IsEnabled
                                ? OperationPerformanceCollector.Shared.Begin(workload) : default,
                            OperationPerformanceCollector.Shared.IsEnabled
                                ? OperationPerformanceCollector.Shared.Begin(workload with
                                {
                                    Operation = workload.Operation + " submission",
                                    Backend = "CPU submission for " + workload.Backend
                                }) : default);
                    }
                    catch (Exception ex) { DisableTiming(ex); }
                }
                // The general performance measurement runs only when GPU timing did not start, so
                // a frame is not measured twice.
                var measured = !timed ? processingPerformance?.Begin(new PerformanceWorkload(TraceName + ".Scope processing", "",
                    frame.TraceSource.Width, frame.TraceSource.Height, frame.TraceSource.PixelFormat.ToString(),
                    TracePerformanceMode(frame.TraceSettings), visible, frame.Height)) : null;
                var succeeded = false;
                var started = Stopwatch.GetTimestamp();
                try
                {
                    if (frame.TraceSettings.Density)
                    {
                        // The uploaded source view is passed only when no comparison trace is
                        // drawn; with a comparison, OnDraw binds it separately in slot 2.
                        densityProcessor!.Process(frame.TraceSource, frame.TraceSettings, visible, frame.Height,
                            frame.ComparisonTrace is null ? sourceView : null);
                        densityActive = true;
                    }
                    else
                    {
                        traceProcessor!.Process(frame.TraceSource, frame.TraceSettings, visible, frame.Height,
                            frame.ComparisonTrace is null ? sourceView : null);
                        traceActive = true;
                    }
                    if (frame.ComparisonTrace is { } comparison)
                    {
                        comparisonProcessor!.Process(comparison.TraceSource!, comparison.TraceSettings, visible, frame.Height);
                        comparisonActive = true;
                    }
                    succeeded = true;
                }
                finally
                {
                    if (measured == true) processingPerformance!.End(succeeded);
                    if (timed)
                    {
                        try
                        {
                            // A failed frame discards its timing sample before the timer is
                            // closed, and timer errors disable timing instead of masking the
                            // processing exception.
                            if (!succeeded) scopeTimer!.Discard();
                            scopeTimer!.End(Stopwatch.GetElapsedTime(started).TotalSeconds);
                        }
                        catch (Exception ex) { DisableTiming(ex); }
                    }
                }
            }
            catch
            {
                // Only the mode that failed is latched off and its processor disposed; all modes
                // are cleared and the exception propagates, leaving hasFrame and needsDraw
                // untouched.
                if (frame.TraceSettings.Density) { densityDisabled = true; densityProcessor?.Dispose(); densityProcessor = null; }
                else { traceDisabled = true; traceProcessor?.Dispose(); traceProcessor = null; }
                graphsActive = traceActive = densityActive = comparisonActive = false;
                throw;
            }
        }
        hasFrame = true;
        needsDraw = true;
        Invalidate();
        RenderPending();
    }
    /// <summary>
    /// Processes both graphs through the compositor, deriving trace and density modes from each
    /// graph's settings. At least one graph must carry a trace source. The queue probe is told of
    /// one upload and two draws, and a failure latches both trace and density off.
    /// </summary>
    private void SubmitGraphs(ScopeFrame frame, ScopeRenderTiming timing)
    {
        var timed = false;
        var measured = false;
        var succeeded = false;
        long started = 0;
        try
        {
            traceCompleted ??= device!.CreateQuery(new QueryDescription());
            graphCompositor ??= new GpuScopeGraphCompositor(device!, context!);
            graphCompositor.Prepare(frame);
            var first = frame.FirstGraph!;
            var second = frame.SecondGraph!;
            traceActive = first.TraceSource is not null && !first.TraceSettings.Density
                || second.TraceSource is not null && !second.TraceSettings.Density;
            densityActive = first.TraceSource is not null && first.TraceSettings.Density
                || second.TraceSource is not null && second.TraceSettings.Density;
            var source = first.TraceSource ?? second.TraceSource!;
            var workload = new PerformanceWorkload(TraceName + ".Scope processing",
                processingPerformance?.Backend ?? "D3D11 GPU unknown", source.Width, source.Height,
                source.PixelFormat.ToString(), "Combined Waveform + Vectorscope", frame.Width, frame.Height);
            // Timing starts only when at least one graph draws a CRT trace.
            if (traceActive && timing.FrameInterval > 0 && !timingDisabled)
            {
                try
                {
                    scopeTimer ??= new GpuScopeTimer(device!, context!);
                    timed = scopeTimer.Begin(timing,
                        OperationPerformanceCollector.Shared.IsEnabled
                            ? OperationPerformanceCollector.Shared.Begin(workload) : default,
                        OperationPerformanceCollector.Shared.IsEnabled
                            ? OperationPerformanceCollector.Shared.Begin(workload with
                            {
                                Operation = workload.Operation + " submission",
                                Backend = "CPU submission for " + workload.Backend
                            }) : default);
                }
                catch (Exception ex) { DisableTiming(ex); }
            }
            // measured is true only when timing did not start and Begin accepted the workload, so
            // End is paired with a successful Begin.
            measured = !timed && processingPerformance?.Begin(workload) == true;
            started = Stopwatch.GetTimestamp();
            graphCompositor.Process(frame);
            queueProbe?.Upload((long)frame.RowBytes * frame.Height);
            queueProbe?.Draw();
            queueProbe?.Draw();
            graphsActive = succeeded = true;
        }
        catch
        {
            traceDisabled = densityDisabled = true;
            graphsActive = traceActive = densityActive = false;
            graphCompositor?.Dispose();
            graphCompositor = null;
            throw;
        }
        finally
        {
            if (measured) processingPerformance!.End(succeeded);
            if (timed)
            {
                try
                {
                    if (!succeeded) scopeTimer!.Discard();
                    scopeTimer!.End(Stopwatch.GetElapsedTime(started).TotalSeconds);
                }
                catch (Exception ex) { DisableTiming(ex); }
            }
        }
    }
    /// <summary>
    /// Returns to an empty opaque black surface while keeping device resources: histories are
    /// reset, outputs released, the pending timing sample dropped and a background clear requested
    /// for the next draw.
    /// </summary>
    public void Clear()
    {
        SetAlphaMode(ScopeAlphaMode.Opaque);
        gradeSplit = null;
        gradeSideBySide = false;
        inspectionActive = false;
        traceProcessor?.ResetTraceHistory();
        densityProcessor?.ResetTraceHistory();
        comparisonProcessor?.ResetTraceHistory();
        graphCompositor?.ResetHistory();
        DiscardTiming();
        pictureActive = comparisonPictureActive = false;
        comparisonPictureProcessor?.ReleaseOutput();
        graphsActive = traceActive = densityActive = comparisonActive = false;
        pictureProcessor?.ReleaseOutput();
        hasFrame = false;
        needsDraw = false;
        backgroundNeedsClear = true;
        Invalidate();
    }

    /// <summary>
    /// Stores the device and context, sets up performance and optional queue probing, checks
    /// adapter capability, then creates the shared shaders, constant buffers and samplers used by
    /// every draw.
    /// </summary>
    private void OnLoadContent(object? sender, DrawingSurfaceEventArgs e)
    {
        device = e.Device;
        context = e.Context;
        processingPerformance = GpuOperationPerformance.Create(device, context);
        // The queue probe exists only when the BroadcastMonitor.GpuQueueProbe AppContext switch is
        // set to true.
        if (AppContext.TryGetSwitch("BroadcastMonitor.GpuQueueProbe", out var queueProbeEnabled) && queueProbeEnabled)
            queueProbe = new GpuQueueProbe(device, context);
        try
        {
            using var dxgi = device.QueryInterface<IDXGIDevice>();
            using var adapter = dxgi.GetAdapter();
            using var adapter1 = adapter.QueryInterface<IDXGIAdapter1>();
            // A software adapter turns off the GPU picture paths, and inspection additionally
            // needs the device check; any exception while probing turns both off.
            pictureDisabled = (adapter1.Description1.Flags & AdapterFlags.Software) != 0;
            inspectionSupported = !pictureDisabled && GpuVideoInspectionProcessor.SupportsDevice(device);
        }
        catch (Exception ex)
        {
            pictureDisabled = true;
            inspectionSupported = false;
            DiagnosticLog.WriteThrottled("GPU capability fallback",
                "GPU picture capability detection failed; using CPU", ex);
        }
        var shaderPath = Path.Combine(AppContext.BaseDirectory, "Shaders", "BitmapPresenter.hlsl");
        var vertex = ScopeShaderPreparation.Get(shaderPath, "VSPictureViewport", "vs_4_0");
        var pixel = ScopeShaderPreparation.Get(shaderPath, "PSMain", "ps_4_0");
        vertexShader = device.CreateVertexShader(vertex.Span);
        // Constant buffer sizes are multiples of 16 bytes: 16 holds the four inspection floats, 32
        // the eight split floats, and 16 the four crop floats.
        colorInspectionConstants = device.CreateBuffer(new BufferDescription(16, BindFlags.ConstantBuffer));
        comparisonConstants = device.CreateBuffer(new BufferDescription(32, BindFlags.ConstantBuffer));
        pictureViewportConstants = device.CreateBuffer(new BufferDescription(16, BindFlags.ConstantBuffer));
        pixelShader = device.CreatePixelShader(pixel.Span);
        sampler = device.CreateSamplerState(SamplerDescription.LinearClamp);
        pointSampler = device.CreateSamplerState(SamplerDescription.PointClamp);
    }

    /// <summary>
    /// Redraws only when content changed, the target was recreated or resized, or a background
    /// clear was requested. It binds the chosen output in slot 0 with any secondary inputs, uploads
    /// the three constant blocks, draws three vertices, unbinds everything and ends the trace query
    /// for analysis output.
    /// </summary>
    private void OnDraw(object? sender, PhysicalDrawEventArgs e)
    {
        var resized = e.TargetRecreated || targetWidth != e.Surface.TextureWidth || targetHeight != e.Surface.TextureHeight;
        // With nothing to show, the target is cleared to opaque black only after a resize or clear
        // request. The output order (graphs, inspection, density, trace, picture, source) matches
        // the slot 0 binding below and must stay in step with it.
        if (!hasFrame || (graphsActive ? graphCompositor?.OutputView : inspectionActive ? inspectionProcessor?.OutputView : densityActive ? densityProcessor?.OutputView : traceActive ? traceProcessor?.OutputView : pictureActive ? pictureProcessor?.OutputView : sourceView) is null)
        {
            if (resized || backgroundNeedsClear)
            {
                e.Context.ClearRenderTargetView(e.Surface.ColorTextureView, new Color4(0f, 0f, 0f, 1f));
                targetWidth = e.Surface.TextureWidth;
                targetHeight = e.Surface.TextureHeight;
                backgroundNeedsClear = false;
            }
            return;
        }
        // An unchanged frame on an unchanged target is skipped; the surface keeps what was drawn
        // last.
        if (!needsDraw && !resized && !backgroundNeedsClear) return;
        // Non-opaque modes clear to zero alpha so letterbox regions stay transparent.
        if (resized || backgroundNeedsClear) e.Context.ClearRenderTargetView(e.Surface.ColorTextureView,
            new Color4(0f, 0f, 0f, alphaMode == ScopeAlphaMode.Opaque ? 1f : 0f));
        // Passing an aspect of 0 makes Viewport return the whole target.
        var viewport = Viewport(e.Surface.TextureWidth, e.Surface.TextureHeight,
            preserveSourceAspectRatio ? sourceDisplayAspectRatio : 0);
        e.Context.RSSetViewport(viewport.X, viewport.Y, viewport.Width, viewport.Height, 0, 1);
        e.Context.IASetInputLayout(null);
        e.Context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        var crop = pictureViewport.Crop;
        // Crop rectangle as X, Y, width, height for vertex shader constant slot 0.
        ReadOnlySpan<float> viewportConstants = [
            (float)crop.X, (float)crop.Y, (float)crop.Width, (float)crop.Height];
        e.Context.UpdateSubresource<float>(viewportConstants, pictureViewportConstants!);
        e.Context.VSSetConstantBuffer(0, pictureViewportConstants);
        e.Context.VSSetShader(vertexShader);
        // The overlay and grade split shaders are compiled on first use and kept until unload.
        if (alphaMode == ScopeAlphaMode.Premultiplied && transparentPixelShader is null)
        {
            var trace = ScopeShaderPreparation.Get(Path.Combine(AppContext.BaseDirectory, "Shaders", "BitmapPresenter.hlsl"), "PSOutputOverlay", "ps_4_0");
            transparentPixelShader = device!.CreatePixelShader(trace.Span);
        }
        if ((gradeSplit is not null || gradeSideBySide) && gradeSplitShader is null)
        {
            var trace = ScopeShaderPreparation.Get(Path.Combine(AppContext.BaseDirectory, "Shaders", "BitmapPresenter.hlsl"), "PSPictureGradeSplit", "ps_4_0");
            gradeSplitShader = device!.CreatePixelShader(trace.Span);
        }
        // Shader priority: grade split or side by side, then inspection, comparison picture,
        // comparison trace, premultiplied overlay, then the main shader.
        e.Context.PSSetShader(gradeSplit is not null || gradeSideBySide ? gradeSplitShader
            : inspectionActive ? inspectionPixel
            : comparisonPictureActive ? comparisonPictureShaders[(int)comparisonDisplay]
            : comparisonActive ? comparisonShaders[(int)comparisonDisplay]
            : alphaMode == ScopeAlphaMode.Premultiplied ? transparentPixelShader : pixelShader);
        // Slot 1 receives the before frame output only when a grade split exists.
        if (gradeSplit is not null) e.Context.PSSetShaderResource(1, comparisonPictureProcessor!.OutputView);
        // For inspection, slot 2 holds the guide overlay uploaded into the source texture.
        if (inspectionActive) e.Context.PSSetShaderResource(2, sourceView);
        if (comparisonActive)
        {
            // Comparison layouts read the second source in slot 1 and the uploaded source texture
            // in slot 2.
            e.Context.PSSetShaderResource(1, comparisonPictureActive ? comparisonPictureProcessor!.OutputView : comparisonProcessor!.OutputView);
            e.Context.PSSetShaderResource(2, sourceView);
        }
        e.Context.PSSetShaderResource(0, graphsActive ? graphCompositor!.OutputView : inspectionActive ? inspectionProcessor!.OutputView : densityActive ? densityProcessor!.OutputView : traceActive ? traceProcessor!.OutputView : pictureActive ? pictureProcessor!.OutputView : sourceView);
        // Monochrome, invert and white-trace flags as 0 or 1 floats, padded to four floats.
        ReadOnlySpan<float> inspection = [
            inspectionColors.Monochrome ? 1f : 0f,
            inspectionColors.Invert ? 1f : 0f,
            inspectionColors.WhiteTrace ? 1f : 0f,
            0f
        ];
        e.Context.UpdateSubresource<float>(inspection, colorInspectionConstants!);
        e.Context.PSSetConstantBuffer(1, colorInspectionConstants);
        // A grade split is mapped into the current crop; otherwise the last comparison split is
        // used.
        var split = gradeSplit is { } grade ? grade.InCrop(crop) : comparisonSplit;
        var premultiplied = (gradeSplit is not null || gradeSideBySide) && alphaMode == ScopeAlphaMode.Premultiplied ? 1f : 0f;
        // Side-by-side layout sends the crop's horizontal centre and left edge, e.g. crop 0, width
        // 1 gives 0.5 and 0, plus 2 in the last float without a split and 1 with one. The split
        // layout sends X, Y, a vertical and horizontal sign (1 normal, -1 swapped, 0 off), the two
        // flip flags and the premultiplied flag.
        ReadOnlySpan<float> constants = gradeSideBySide ?
        [
            (float)(crop.X + crop.Width / 2), (float)crop.X, 0, 0, 0, 0, premultiplied,
            gradeSplit is null ? 2f : 1f
        ] :
        [
            (float)split.X,
            (float)split.Y,
            split.Vertical ? split.SwapVertical ? -1f : 1f : 0f,
            split.Horizontal ? split.SwapHorizontal ? -1f : 1f : 0f,
            split.FlipHorizontal ? 1f : 0f,
            split.FlipVertical ? 1f : 0f,
            premultiplied,
            0f
        ];
        e.Context.UpdateSubresource<float>(constants, comparisonConstants!);
        e.Context.PSSetConstantBuffer(2, comparisonConstants);
        // The point sampler is used only for an exact one-to-one mapping, zoom 1 with a
        // non-picture source matching the viewport size, e.g. 1920 by 1080 into 1920 by 1080;
        // everything else is filtered linearly.
        e.Context.PSSetSampler(0, pictureViewport.Zoom == 1 && !pictureActive && sourceWidth == viewport.Width && sourceHeight == viewport.Height ? pointSampler : sampler);
        e.Context.Draw(3, 0);
        queueProbe?.Draw();
        // Constant buffers and resources are unbound so the processors can write these textures on
        // the next submission while they are not still bound for reading.
        e.Context.PSSetConstantBuffer(1, null);
        e.Context.PSSetConstantBuffer(2, null);
        e.Context.VSSetConstantBuffer(0, null);
        e.Context.PSUnsetShaderResource(0);
        e.Context.PSUnsetShaderResource(1);
        e.Context.PSUnsetShaderResource(2);
        // Ending the query after the draw lets IsTraceBusy report busy until the GPU has passed
        // this point, with the start time kept for the fence report.
        if (graphsActive || traceActive || densityActive || inspectionActive)
        { e.Context.End(traceCompleted!); tracePending = true; traceSubmittedAt = ScopeUiWork.Start(); }
        needsDraw = false;
        backgroundNeedsClear = false;
        // The recorded size is what the next draw compares against to detect a resize.
        targetWidth = e.Surface.TextureWidth;
        targetHeight = e.Surface.TextureHeight;
    }
    /// <summary>
    /// Returns a centred rectangle with the given aspect inside width by height, at least 1 pixel
    /// on the fitted side. For 1920 by 1200 at 16:9 the ratio 1.6 is not greater, so height becomes
    /// 1080 at y 60; for 2560 by 1080 width becomes 1920 at x 320. A non-finite or non-positive
    /// aspect returns the full rectangle.
    /// </summary>
    internal static System.Windows.Int32Rect Viewport(int width, int height, double aspect)
    {
        int fittedWidth = width, fittedHeight = height;
        if (double.IsFinite(aspect) && aspect > 0)
        {
            if ((double)width / height > aspect) fittedWidth = Math.Clamp((int)Math.Round(height * aspect), 1, width);
            else fittedHeight = Math.Clamp((int)Math.Round(width / aspect), 1, height);
        }
        return new((width - fittedWidth) / 2, (height - fittedHeight) / 2, fittedWidth, fittedHeight);
    }
    public bool UsesGpuProcessing => pictureActive || inspectionActive;
    public bool UsesGpuTrace => traceActive;
    public bool UsesGpuDensity => densityActive;
    /// <summary>
    /// Density and trace support require feature level 11.0, no latched picture or mode failure,
    /// and their environment variable not set to "0".
    /// </summary>
    public bool SupportsGpuDensity => device is not null && context is not null
        && device.FeatureLevel >= FeatureLevel.Level_11_0 && !pictureDisabled && !densityDisabled
        && DiagnosticEnvironment.GetVariable("BROADCASTMONITOR_GPU_DENSITY") != "0";
    public bool SupportsGpuTrace => device is not null && context is not null
        && device.FeatureLevel >= FeatureLevel.Level_11_0 && !pictureDisabled && !traceDisabled
        && DiagnosticEnvironment.GetVariable("BROADCASTMONITOR_GPU_TRACE") != "0";
    /// <summary>
    /// Null without a frame or during grade split or side-by-side; otherwise the graph output, the
    /// picture output, or the uploaded source texture in every other mode.
    /// </summary>
    internal ID3D11Texture2D? PictureSnapshotTexture => hasFrame
        && gradeSplit is null && !gradeSideBySide
        ? graphsActive ? graphCompositor?.Output : pictureActive ? pictureProcessor?.Output : sourceTexture : null;
    public bool PreserveSourceAspectRatio
    {
        get => preserveSourceAspectRatio;
        set
        {
            if (preserveSourceAspectRatio == value) return;
            preserveSourceAspectRatio = value;
            // Clear once on this transition so transparent regions never
            // retain a stale aspect-ratio rectangle.
            backgroundNeedsClear = true;
        }
    }
    /// <summary>
    /// Keeps the texture when the size matches; otherwise disposes the old view and texture and
    /// creates a BGRA8 default-usage texture with no CPU access, which UpdateSubresource can fill.
    /// </summary>
    private void EnsureTexture(int width, int height)
    {
        if (sourceTexture is not null && sourceWidth == width && sourceHeight == height) return;
        sourceView?.Dispose();
        sourceTexture?.Dispose();
        sourceTexture = device!.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource,
            CPUAccessFlags = CpuAccessFlags.None,
            MiscFlags = ResourceOptionFlags.None
        });
        sourceView = device.CreateShaderResourceView(sourceTexture);
        sourceWidth = width;
        sourceHeight = height;
    }

    /// <summary>
    /// Releases every device object, including lazily created processors, shaders and buffers, and
    /// clears all mode and disabled flags, so a reloaded device gets a fresh capability check.
    /// Clearing inspectionPreparation and device also stops any pending inspection resume from
    /// retrying.
    /// </summary>
    private void OnUnloadContent(object? sender, DrawingSurfaceEventArgs e)
    {
        graphCompositor?.Dispose();
        graphCompositor = null;
        graphsActive = false;
        queueProbe?.Dispose();
        queueProbe = null;
        inspectionSupported = inspectionDisabled = inspectionActive = false;
        inspectionPreparation = null;
        inspectionProcessor?.Dispose();
        inspectionProcessor = null;
        inspectionPixel?.Dispose();
        inspectionPixel = null;
        pictureDisabled = pictureActive = comparisonPictureActive = false;
        comparisonPictureProcessor?.Dispose();
        comparisonPictureProcessor = null;
        gradeSplit = null;
        gradeSideBySide = false;
        gradeSplitShader?.Dispose();
        gradeSplitShader = null;
        comparisonActive = false;
        comparisonProcessor?.Dispose();
        comparisonProcessor = null;
        foreach (var shader in comparisonShaders) shader?.Dispose();
        Array.Clear(comparisonShaders);
        foreach (var shader in comparisonPictureShaders) shader?.Dispose();
        Array.Clear(comparisonPictureShaders);
        traceDisabled = densityDisabled = traceActive = densityActive = tracePending = false;
        processingPerformance?.Dispose();
        processingPerformance = null;
        scopeTimer?.Dispose();
        scopeTimer = null;
        timingDisabled = false;
        densityProcessor?.Dispose();
        densityProcessor = null;
        traceCompleted?.Dispose();
        traceCompleted = null;
        traceProcessor?.Dispose();
        traceProcessor = null;
        pictureProcessor?.Dispose();
        pictureProcessor = null;
        hasFrame = false;
        needsDraw = false;
        backgroundNeedsClear = true;
        targetWidth = 0;
        targetHeight = 0;
        sourceView?.Dispose();
        sourceTexture?.Dispose();
        sampler?.Dispose();
        pointSampler?.Dispose();
        pointSampler = null;
        pixelShader?.Dispose();
        transparentPixelShader?.Dispose();
        transparentPixelShader = null;
        vertexShader?.Dispose();
        comparisonConstants?.Dispose();
        comparisonConstants = null;
        colorInspectionConstants?.Dispose();
        colorInspectionConstants = null;
        pictureViewportConstants?.Dispose();
        pictureViewportConstants = null;
        sourceView = null;
        sourceTexture = null;
        sampler = null;
        pixelShader = null;
        vertexShader = null;
        context = null;
        device = null;
    }
}

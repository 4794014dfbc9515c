/*
 * Draws audio scope traces into a Direct3D 11 surface in one of three modes, chosen by the last
 * submit call: scrolling history, spectrum RTA, or phase and waveform trace. Submit,
 * SubmitSpectrum and SubmitHistory store the inputs and mode flags, and Render, raised by Draw,
 * passes them to the matching processor, which is created lazily. After each draw an event query
 * is ended and pending is set. IsBusy polls that query, so a frame is skipped and retried while
 * the GPU is still working. Any exception during rendering disables the surface and drops every
 * GPU object.
 */
using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using global::BroadcastMonitor.Core;
using Vortice.Direct3D11;
using Vortice.Mathematics;
using DXMap = Vortice.Direct3D11.MapFlags;
using Rect = System.Windows.Rect;

namespace BroadcastMonitor.Scopes;

/// <summary>Vortice-backed Direct3D 11 surface drawing the audio phase, waveform, RTA and history traces.</summary>
sealed class GpuPhaseSurface : PhysicalDrawingSurface
{
    GpuTraceProcessor? processor;
    GpuRtaProcessor? rtaProcessor;
    bool rta, historyMode;
    AudioScopeView.HistorySample[] historySamples = [];
    GpuAudioHistoryProcessor? historyProcessor;
    long historyGeneration;
    Rect historyPlot;
    AudioSpectrumReading spectrum = AudioSpectrumReading.Empty, secondSpectrum = AudioSpectrumReading.Empty;
    AudioSpectrumReading[]? channelSpectra;
    AudioChannelWaterfallReading channelWaterfall;
    ID3D11Query? completed;
    ID3D11DeviceContext? context;
    bool pending;
    /// <summary>
    /// disabled stops all rendering after an error or on unsupported hardware; resetHistory asks
    /// the next trace render to restart the processor's phase history.
    /// </summary>
    bool disabled, xy, waveform, whiteTrace, uniformWaveformTrace, resetHistory;
    ulong selectedWaveformChannels;
    int persistence, contrast;
    double gain = 1, lineWidth = 1;
    int intensity = 100;
    double[][] waveformSamples = [];
    /// <summary>Margins around the waveform plot area.</summary>
    internal Thickness WaveformInsets { get; init; } = new(60, 40, 30, 40);
    /// <summary>
    /// These are the arrays last drawn, compared by reference in Render to decide whether new data
    /// arrived; renderedAt is when that happened, and it is zero before any.
    /// </summary>
    double[][]? renderedWaveform;
    AudioPhasePoint[]? renderedPoints;
    long renderedAt;
    /// <summary>
    /// Starts at -1 so the first RTA draw counts as a new spectrum for any non-negative revision.
    /// </summary>
    long renderedSpectrumRevision = -1;

    public bool IsHistoryActive => IsActive && historyMode;
    internal long UploadedHistoryRows => historyProcessor?.UploadedRows ?? 0;
    public bool IsRtaActive => IsActive && rta;
    public bool IsActive { get; private set; }
    internal bool CanRenderTrace => context is not null && !disabled;
    /// <summary>Keeps the last frame on screen while set.</summary>
    internal bool DisplayHeld { get; set; }
    protected override bool IsDisplayHeld => DisplayHeld;
    public event Action? BackendChanged;
    internal long BusySkips { get; private set; }
    internal long RtaDraws { get; private set; }
    internal long UniqueRtaSpectra { get; private set; }
    internal long UploadedWaterfallRows => (rtaProcessor?.UploadedRows ?? 0) + (rtaProcessor?.UploadedChannelRows ?? 0);

    internal bool IsBusy
    {
        get
        {
            if (!pending || context is null)
                return false;
            try
            {
                // DoNotFlush polls without forcing queued commands out. A nonzero success code
                // means the GPU has not reached the event, so the frame counts as a busy skip.
                // Errors disable the surface and report not busy.
                var result = context.GetData(completed!, IntPtr.Zero, 0, AsyncGetDataFlags.DoNotFlush);
                result.CheckError();
                pending = result.Code != 0;
                if (pending)
                    ++BusySkips;
                return pending;
            }
            catch (Exception error) { Disable(error); return false; }
        }
    }

    /// <summary>
    /// Setting the variable to 1 turns off bitmap publication; otherwise the base class decides.
    /// </summary>
    protected override bool PreferBitmapPublication =>
        DiagnosticEnvironment.GetVariable("BROADCASTMONITOR_AUDIO_SHARED_PRESENTATION") != "1"
        && base.PreferBitmapPublication;

    public GpuPhaseSurface()
    {
        IsHitTestVisible = false;
        Stretch = Stretch.Fill;
        TraceName = "audio-phase";
        LoadContent += (_, e) =>
        {
            context = e.Context;
            // Rendering needs feature level 11_0, and setting the variable to 0 turns GPU tracing
            // off; each load recomputes this, so a reload can clear an earlier Disable.
            disabled = e.Device.FeatureLevel < Vortice.Direct3D.FeatureLevel.Level_11_0
                || DiagnosticEnvironment.GetVariable("BROADCASTMONITOR_GPU_TRACE") == "0";
        };
        UnloadContent += (_, _) =>
        {
            // The processors and the query belong to the unloaded device, so they are dropped here
            // and recreated on the next device's first render.
            processor?.Dispose(); processor = null; completed?.Dispose(); completed = null;
            rtaProcessor?.Dispose(); rtaProcessor = null; historyProcessor?.Dispose(); historyProcessor = null; pending = false; context = null; SetActive(false);
        };
        Draw += Render;
    }

    public void Submit(AudioPhasePoint[] samples, double magnification, int traceIntensity = 100,
        bool xyAxes = false, int tracePersistence = 0, bool waveformMode = false,
        double[][]? channels = null, ulong selectedChannels = 0, double traceWidth = 1,
        bool white = false, bool uniformWaveform = false, int traceContrast = 0)
    {
        // White mode pins intensity to 100 and width to 1 before the comparisons below, so
        // changing those two values while white is on triggers no reset.
        if (white) { traceIntensity = 100; traceWidth = 1; }
        // Leaving history or RTA mode forces the trace history to restart.
        if (historyMode) { historyMode = false; resetHistory = true; }
        if (rta) { rta = false; resetHistory = true; rtaProcessor?.Reset(); }
        resetHistory |= contrast != traceContrast;
        contrast = traceContrast;
        resetHistory |= whiteTrace != white || uniformWaveformTrace != uniformWaveform;
        whiteTrace = white; uniformWaveformTrace = uniformWaveform;
        // Any parameter change resets the history, as does a shape change. In waveform mode that
        // means missing or empty channels, a different channel count, or a different first-channel
        // length; otherwise it means an empty point set.
        resetHistory |= lineWidth != traceWidth || selectedWaveformChannels != selectedChannels || gain != magnification || intensity != traceIntensity || xy != xyAxes || persistence != tracePersistence || waveform != waveformMode
            || (waveformMode ? channels is null || channels.Length == 0 || channels.Length != waveformSamples.Length || (waveformSamples.Length != 0 && channels[0].Length != waveformSamples[0].Length) : samples.Length == 0);
        lineWidth = traceWidth;
        points = samples;
        gain = magnification;
        intensity = traceIntensity;
        xy = xyAxes;
        persistence = tracePersistence;
        waveform = waveformMode;
        selectedWaveformChannels = selectedChannels;
        waveformSamples = channels ?? [];
        Invalidate();
        RenderPending();
    }

    AudioPhasePoint[] points = [];

    public void SubmitSpectrum(AudioSpectrumReading reading, double traceWidth = 1, AudioSpectrumReading second = default, AudioSpectrumReading[]? channels = null, AudioChannelWaterfallReading waterfall = default)
    {
        historyMode = false;
        // Entering RTA clears the RTA processor's accumulated state and the trace history; an
        // empty magnitude array also clears the RTA processor.
        if (!rta)
        { rta = true; rtaProcessor?.Reset(); resetHistory = true; }
        lineWidth = traceWidth;
        spectrum = reading; secondSpectrum = second; channelSpectra = channels; channelWaterfall = waterfall;
        if (reading.Magnitudes.Length == 0) { rtaProcessor?.Reset(); }
        Invalidate(); RenderPending();
    }
    public void SubmitHistory(AudioScopeView.HistorySample[] samples, long generation, Rect plot,
        double traceWidth)
    {
        historyMode = true;
        rta = false;
        resetHistory = true;
        historySamples = samples;
        historyGeneration = generation;
        historyPlot = plot;
        lineWidth = traceWidth;
        Invalidate();
    }
    /// <summary>Requests a redraw of the GPU history for the current time.</summary>
    public void AdvanceHistory()
    {
        // This is a no-op outside history mode or when disabled. History draws take the current
        // timestamp, so invalidating alone advances the view.
        if (!historyMode || disabled)
            return;
        Invalidate();
    }

    void SetActive(bool active)
    {
        // BackendChanged fires only on a real transition, not on each frame.
        if (IsActive != active)
        {
            IsActive = active;
            BackendChanged?.Invoke();
        }
    }

    void Render(object? sender, PhysicalDrawEventArgs e)
    {
        if (disabled)
            return;
        try
        {
            // While the previous frame's query is unfinished, this frame is skipped and a
            // Background-priority Invalidate retries it after higher-priority dispatcher work.
            if (IsBusy)
            {
                // A recreated target has undefined contents; clear it while
                // the previous frame is still pending.
                if (e.TargetRecreated)
                    e.Context.ClearRenderTargetView(e.Surface.ColorTextureView,
                        new Color4(11f / 255, 16f / 255, 20f / 255, 1));
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(Invalidate));
                return;
            }
            // IsBusy can call Disable on a query error, so the flag is checked again before
            // drawing.
            if (disabled)
                return;
            // One event query is reused for every frame; it is created on the first render for the
            // current device.
            completed ??= e.Device.CreateQuery(new(QueryType.Event));
            var dpi = VisualTreeHelper.GetDpi(this);
            if (historyMode)
            {
                historyProcessor ??= new(e.Device, e.Context);
                historyProcessor.Draw(historySamples, historyGeneration, historyPlot,
                    Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency, e.Surface.ColorTextureView,
                    e.Surface.TextureWidth, e.Surface.TextureHeight,
                    (float)dpi.DpiScaleX, (float)dpi.DpiScaleY, lineWidth);
                e.Context.End(completed!);
                pending = true;
                SetActive(true);
                return;
            }
            if (rta)
            {
                rtaProcessor ??= new(e.Device, e.Context);
                rtaProcessor.Draw(spectrum, e.Surface.ColorTextureView, e.Surface.TextureWidth, e.Surface.TextureHeight, (float)ActualWidth, (float)ActualHeight, (float)dpi.DpiScaleX, (float)dpi.DpiScaleY, lineWidth, secondSpectrum, channelSpectra, channelWaterfall);
                ++RtaDraws;
                // RtaDraws counts every draw, while UniqueRtaSpectra counts only draws whose
                // revision differs from the previous one.
                if (renderedSpectrumRevision != spectrum.Revision)
                {
                    ++UniqueRtaSpectra;
                    renderedSpectrumRevision = spectrum.Revision;
                }
                e.Context.End(completed!);
                pending = true;
                SetActive(true);
                return;
            }
            processor ??= new(e.Device, e.Context, false);
            if (resetHistory || e.TargetRecreated)
            {
                // A recreated surface starts empty; restart the phase history.
                processor.ResetPhaseHistory();
                renderedPoints = null;
                renderedWaveform = null;
                renderedAt = 0;
                resetHistory = false;
            }
            // Change is detected by array reference, so a reused array with new contents is not
            // treated as new data, while a new array with equal contents is.
            var waveformChanged = waveform ? waveformSamples != renderedWaveform : points != renderedPoints;
            var now = Stopwatch.GetTimestamp();
            // Retention uses the seconds since the last new data, and 1/60 s is assumed for the
            // first frame after a reset.
            var retention = PhasePersistence.Retention(persistence,
                renderedAt == 0 ? 1.0 / 60 : Stopwatch.GetElapsedTime(renderedAt, now).TotalSeconds);
            // Phase mode plots a square whose half-size is half the smaller of width minus 48 and
            // height minus 108 in DIPs, never below 1; at 800 by 600 that is min(752, 492)/2 =
            // 246.
            var size = Math.Max(1, Math.Min(ActualWidth - 48, ActualHeight - 108) / 2);
            var waveformInsets = WaveformInsets;
            // Waveform mode uses half the inset plot area; with the default insets at 800 wide,
            // the half-width is (800-60-30)/2 = 355 and centerX is (800+60-30)/2 = 415.
            var playableWidth = waveform ? Math.Max(1, (ActualWidth - waveformInsets.Left - waveformInsets.Right) / 2) : size;
            var playableHeight = waveform ? Math.Max(1, (ActualHeight - waveformInsets.Top - waveformInsets.Bottom) / 2) : size;
            var centerX = waveform ? (ActualWidth + waveformInsets.Left - waveformInsets.Right) / 2 : ActualWidth / 2;
            // The phase center sits 11 DIPs above mid-height.
            var centerY = waveform ? (ActualHeight + waveformInsets.Top - waveformInsets.Bottom) / 2 : (ActualHeight - 22) / 2;
            // Layout values are in DIPs and are scaled by the DPI factors to texture pixels before
            // they reach the processor.
            processor.ProcessPhase(points, e.Surface.TextureWidth, e.Surface.TextureHeight,
                (float)(centerX * dpi.DpiScaleX), (float)(centerY * dpi.DpiScaleY),
                (float)(playableWidth * dpi.DpiScaleX), (float)(playableHeight * dpi.DpiScaleY),
                gain, e.Surface.ColorTextureView, intensity, xy, retention,
                waveformChanged, waveform, waveform ? waveformSamples : null, selectedWaveformChannels, lineWidth, whiteTrace, uniformWaveformTrace, contrast);
            // Only new data moves renderedAt, so redraws of unchanged arrays measure elapsed time
            // from when that data arrived.
            if (waveformChanged) { renderedPoints = points; renderedWaveform = waveformSamples; renderedAt = now; }
            e.Context.End(completed!);
            pending = true;
            SetActive(true);
        }
        catch (Exception error) { Disable(error); }
    }

    void Disable(Exception error)
    {
        // disabled stays set until LoadContent recomputes it; every processor and the query are
        // released and pending is cleared, so IsBusy reports idle.
        disabled = true;
        SetActive(false);
        processor?.Dispose();
        processor = null;
        rtaProcessor?.Dispose();
        rtaProcessor = null;
        historyProcessor?.Dispose();
        historyProcessor = null;
        completed?.Dispose();
        completed = null;
        pending = false;
    }
}

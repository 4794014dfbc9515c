/*
 * Carries the audio scope's color inspection, region and zoom navigation, output-state copying,
 * statistics capture and shared analysis. Color changes reset software rendering, rebuild the
 * phase surface and republish the raster. Region selection and graph zoom or pan all feed one
 * transform that is applied to the GPU phase element. Output state is either captured as a closure
 * for later replay or copied straight onto another audio view. A view that shares analysis stops
 * its own worker and adopts snapshots from the source view's state, restamped with its own routing
 * revision.
 */
using BroadcastMonitor.Core;
using NAudio.Wave;
using System.Windows.Input;
using WpfColor = System.Windows.Media.Color;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Diagnostics;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace BroadcastMonitor.Scopes;

/// <summary>Full audio scope with level, phase, and spectral analysis.</summary>
public sealed unsafe partial class AudioScopeView : Grid, IScopeColorInspection, IScopeView, IScopeFrameSource, IScopeRegionInspection, IAudioPlaybackScope, IScopeReferences, IScopeControls
{
    private ScopeColorInspection inspectionColors;
    private Grid colorPlotHost;
    /// <summary>
    /// Zero means free graph navigation; 1 to 9 selects a fixed grid section, and scopeRegions
    /// holds the section mask derived from it.
    /// </summary>
    private int scopeRegion;
    private int scopeRegions;
    private volatile bool qualityEnabled;
    private readonly ScrollViewer meterHost;
    private readonly GridSplitter meterDivider;
    private const double ChannelWidth = 42, MeterLeft = 40, ProgramRouteTop = 20, PhaseRouteTop = 40, RouteHeight = 15, MeterTop = 63, MeterBottom = 105;
    private readonly Surface meters, phase;
    private readonly bool allowsRta, allowsWaveform;
    private bool resizePresentationHeld, resizePresentationRefreshPending;
    private IDisposable? scheduleRegistration;
    private bool refreshingChannelCount;
    private int? pendingChannelCount;
    private string? inputId;
    private bool hasInputChannelCounts;
    private RenderTargetBitmap? outputBitmap;
    private AudioChannelWaterfallReading channelWaterfallReading;
    private Rect correlationBounds;
    private double correlationCell;
    private int correlationRowStart, correlationColumnStart;
    private DrawingGroup surroundDrawing = new();
    private AudioSurroundReading drawnSurroundReading = AudioSurroundReading.Empty;
    private AudioChannelLayout? drawnSurroundLayout;
    private Size drawnSurroundSize;
    private int drawnSurroundRows, drawnSurroundColumns;
    private bool drawnSurroundStale;
    private long historySequence, historyGeneration;
    internal long HistorySoftwareDraws;
    private double lastHistoryTime;
    private AudioMeterReading[] lastHistoryReadings = [];
    private MeterDrawingKey meterDrawingKey;
    private DrawingGroup? meterBaseDrawing, meterFullDrawing;
    private FrameworkElement? hoverPlot;
    private BitmapSource? pianoGuideBitmap;
    private Rect pianoGuidePlot;
    private double pianoGuideMaximumFrequency;
    private DpiScale pianoGuideDpi;
    internal long StaleAudioPackets;
    private ScopeReferenceLayer referenceLayer;
    private BackgroundBitmapRenderer<AudioPhaseTrace>? backgroundPhase;
    private BackgroundBitmapRenderer<AudioWaveformTrace>? backgroundWaveform;
    private BackgroundBitmapRenderer<AudioWaterfallBitmap>? backgroundWaterfall;
    private BackgroundBitmapRenderer<AudioChannelWaterfallBitmap>? backgroundChannelWaterfall;
    private bool externalSolo;
    private Window? soloWindow;
    private SourceState? state;
    /// <summary>
    /// Set only by TryShareAnalysis; while set, snapshots come from this view instead of a local
    /// worker.
    /// </summary>
    private AudioScopeView? analysisSource;
    /// <summary>
    /// Remembers which source state was last read, so a replaced state on the source view clears
    /// the cached snapshot and the displayed revision.
    /// </summary>
    private SourceState? sharedSourceState;
    private const double SpectrumTraceOpacity = 0.7;
    private int clearIntegrated;
    private volatile bool displaySuspended;
    private bool outputEnabled;
    private volatile bool qualityActive;
    private long routingRevision, programRoutingRevision;
    private bool programCustomized;
    private AudioChannelLayout? channelLayout;
    private WorkerSettings workerSettings;
    private CancellationTokenSource? workerCancellation;
    private Task? workerTask;
    private WorkerSnapshot? sharedWorkerSnapshot;
    private long displayedSnapshotRevision;
    private long renderedMeterFrames, measuredMeterFrames;
    private TimeSpan measuredMeterAt;

    /// <summary>Captures the analysis and GPU frame counters.</summary>
    public AudioScopeStatistics CaptureStatistics()
    {
        Dispatcher.VerifyAccess();
        // The snapshot is read with Volatile.Read because another thread publishes it; with no
        // state, every analysis counter reports zero.
        var snapshot = state is null ? null : Volatile.Read(in state.Snapshot);
        return new AudioScopeStatistics(snapshot?.Revision ?? 0,
            snapshot?.Spectrum.Revision ?? 0,
            snapshot?.Spectrum.WaterfallRevision ?? 0,
            displayedSnapshotRevision,
            spectrumReading.Revision,
            gpuPhase.RtaDraws,
            gpuPhase.UniqueRtaSpectra,
            gpuPhase.UploadedWaterfallRows,
            gpuPhase.PublishedFrames,
            gpuPhase.BitmapLockMisses,
            gpuPhase.ReadbackNotReady,
            gpuPhase.BusySkips);
    }
    /// <summary>
    /// Surround supports no color inspection, and the white trace is also off for RTA and level
    /// history.
    /// </summary>
    public bool SupportsColorInspection => !IsSurround;
    public bool SupportsWhiteTrace => !IsSurround && !IsRta && !IsHistory;
    private bool WhiteTrace => SupportsWhiteTrace && inspectionColors.WhiteTrace;
    // The surround display owns its correlation colors.
    internal ScopeColorInspection EffectiveInspectionColors => IsSurround ? default : inspectionColors;
    public void SetScopeColors(bool monochrome, bool invert, bool whiteTrace = false)
    {
        var next = new ScopeColorInspection(monochrome, invert, whiteTrace);
        // Skipping equal settings avoids a needless rendering reset.
        if (inspectionColors == next) return;
        inspectionColors = next;
        // A new color mapping needs a fresh authoritative frame.
        ResetSoftwareRendering();
        PreparePhase();
        phase.InvalidateVisual();
        UpdateInspectionEffect();
        PublishRaster();
    }
    private void UpdateInspectionEffect()
    {
        var colors = EffectiveInspectionColors;
        if (colorPlotHost is not null)
            colorPlotHost.Effect = colors.Active ? new ScopeColorEffect(colors) : null;
    }
    private void ApplyCapturedInspection(ScopeFrame frame)
    {
        var colors = EffectiveInspectionColors;
        // Nothing is recolored when inspection is inactive or the plot host is hidden.
        if (!colors.Active || colorPlotHost.Visibility != Visibility.Visible) return;
        // Restrict recoloring to the visual plot itself.
        var origin = colorPlotHost.TranslatePoint(default, this);
        // Edges are rounded up and clamped to the frame; for example, a host at X 10.3 with width
        // 100 on a 90-pixel frame gives left 11 and right 90, and clamping right and bottom to at
        // least left and top keeps the span length non-negative.
        int left = Math.Clamp((int)Math.Ceiling(origin.X), 0, frame.Width);
        int top = Math.Clamp((int)Math.Ceiling(origin.Y), 0, frame.Height);
        int right = Math.Clamp((int)Math.Ceiling(origin.X + colorPlotHost.ActualWidth), left, frame.Width);
        int bottom = Math.Clamp((int)Math.Ceiling(origin.Y + colorPlotHost.ActualHeight), top, frame.Height);
        for (int y = top; y < bottom; y++)
            colors.Apply(frame.WritableBuffer.AsSpan(y * frame.RowBytes + left * 4, (right - left) * 4));
    }
    /// <summary>
    /// Free navigation uses the zoom and pan state, while a selected region uses the average of the
    /// masked grid sections.
    /// </summary>
    internal PictureViewport RegionNavigation => scopeRegion == 0 ? graphNavigation : PictureViewport.AverageSections(scopeRegions, PictureViewport.GridSection);
    public bool SupportsScopeRegion(int section) => section is >= 1 and <= 9;
    public void SetScopeRegion(int section, int sections = 0)
    {
        // Unsupported sections fall back to free navigation instead of being rejected.
        if (section != 0 && !SupportsScopeRegion(section)) section = 0;
        sections = PictureViewport.SectionMask(section, sections);
        if (scopeRegion == section && scopeRegions == sections) return;
        scopeRegion = section;
        scopeRegions = sections;
        UpdateRegionTransform();
        phase.InvalidateVisual();
    }
    public ScopeOutputState CaptureOutputState()
    {
        // References and settings are copied into locals so the returned action replays the state
        // as it was at capture, whatever this view does later.
        var capturedReferences = References.ToArray();
        var navigation = graphNavigation;
        int region = scopeRegion, regions = scopeRegions;
        var colors = inspectionColors;
        return new ScopeOutputState(target =>
        {
            // Targets that are not audio scopes are ignored.
            if (target is not AudioScopeView audio) return;
            audio.SetScopeColors(colors.Monochrome, colors.Invert, colors.WhiteTrace);
            if (!capturedReferences.SequenceEqual(audio.References)) audio.SetReferences(capturedReferences);
            // Navigation is set directly, and UpdateRegionTransform is called explicitly because
            // SetScopeRegion returns early when the region is unchanged and would then leave the
            // new navigation unapplied.
            audio.graphNavigation = navigation;
            audio.SetScopeRegion(region, regions);
            audio.UpdateRegionTransform();
            audio.phase.InvalidateVisual();
        }, Array.Empty<IDisposable>());
    }
    public void CopyOutputStateTo(IScopeView target)
    {
        if (target is AudioScopeView audio)
        {
            audio.SetScopeColors(inspectionColors.Monochrome, inspectionColors.Invert, inspectionColors.WhiteTrace);
            if (!References.SequenceEqual(audio.References)) audio.SetReferences(References);
            audio.graphNavigation = graphNavigation;
            audio.SetScopeRegion(scopeRegion, scopeRegions);
            audio.UpdateRegionTransform();
            audio.phase.InvalidateVisual();
        }
    }
    private void UpdateRegionTransform()
    {
        // Use the grid's own logical crop rather than the normalized public
        // viewport.
        var crop = RegionNavigation.Crop;
        // The crop is mapped back to the full element: for a crop at X 0.25 with width 0.5 on an
        // 800-pixel element, the scale is 2 and the X offset is -400, so the cropped part fills
        // the view.
        gpuPhase.RenderTransform = RegionNavigation == PictureViewport.Fit
            ? Transform.Identity
            : new MatrixTransform(1 / crop.Width, 0, 0, 1 / crop.Height,
                -crop.X * gpuPhase.ActualWidth / crop.Width, -crop.Y * gpuPhase.ActualHeight / crop.Height);
    }
    internal void ZoomGraph(double factor, Point origin)
    {
        // Zooming, panning and fitting are ignored while a fixed region is selected.
        if (scopeRegion != 0) return;
        // The origin is normalized by the phase size; Math.Max(1, ...) avoids dividing by zero
        // before layout.
        graphNavigation = graphNavigation.ZoomBy(factor, new Point(origin.X / Math.Max(1, phase.ActualWidth), origin.Y / Math.Max(1, phase.ActualHeight)));
        UpdateRegionTransform();
        phase.InvalidateVisual();
    }
    internal void PanGraph(Vector movement)
    {
        // Panning only applies when zoomed in and the movement is finite.
        if (scopeRegion != 0 || graphNavigation.Zoom <= 1 || !double.IsFinite(movement.X) || !double.IsFinite(movement.Y)) return;
        graphNavigation = graphNavigation.Pan(movement);
        UpdateRegionTransform();
        phase.InvalidateVisual();
    }
    internal void FitGraph()
    {
        if (scopeRegion != 0) return;
        graphNavigation = PictureViewport.Fit;
        UpdateRegionTransform();
        phase.InvalidateVisual();
    }
    /// <summary>
    /// A pending channel count takes precedence, and a combo box with no selection (index -1)
    /// counts as zero.
    /// </summary>
    private int SelectedChannelCount => pendingChannelCount ?? Math.Max(0, channelCount.SelectedIndex);
    public bool IsListening { get => listen.IsChecked == true; set => listen.IsChecked = value; }
    /// <summary>
    /// Alignment index 1 selects the LKFS target; every other index selects LUFS.
    /// </summary>
    private double SelectedLoudnessTarget => alignment.SelectedIndex == 1 ? loudnessTargets.Lkfs : loudnessTargets.Lufs;

    public bool TryShareAnalysis(IScopeView source)
    {
        Dispatcher.VerifyAccess();
        // Sharing is refused once loaded, for self, for a source that itself shares analysis,
        // which prevents chains, and across dispatchers.
        if (IsLoaded
            || source is not AudioScopeView audio
            || ReferenceEquals(audio, this)
            || audio.analysisSource is not null
            || !ReferenceEquals(audio.Dispatcher, Dispatcher))
            return false;
        // The local worker is stopped before adopting the source, so only one producer feeds this
        // view.
        StopWorker();
        analysisSource = audio;
        return true;
    }
    internal bool UsesSharedAnalysis => analysisSource is not null;
    private void ReadSharedAnalysis()
    {
        var sourceState = analysisSource?.state;
        var ownState = state;
        // Reading only proceeds while both views monitor the same source.
        if (ownState is null || sourceState is null || !ReferenceEquals(ownState.Source, sourceState.Source)) return;
        var snapshot = Volatile.Read(in sourceState.Snapshot);
        // A snapshot built under older routing than the source's current revision is stale and is
        // skipped.
        if (snapshot is null || snapshot.RoutingRevision != Interlocked.Read(in analysisSource!.routingRevision)) return;
        if (!ReferenceEquals(sharedSourceState, sourceState))
        {
            sharedSourceState = sourceState;
            sharedWorkerSnapshot = null;
            displayedSnapshotRevision = 0;
        }
        // Nothing is done when the snapshot is already adopted and the local copy carries this
        // view's current routing revision.
        if (ReferenceEquals(sharedWorkerSnapshot, snapshot)
            && ownState.Snapshot?.RoutingRevision == Interlocked.Read(in routingRevision))
            return;
        sharedWorkerSnapshot = snapshot;
        ownState.SampleRate = sourceState.SampleRate;
        // Channel availability is only rebuilt when it actually differs from the source.
        if (ownState.AvailableChannels != sourceState.AvailableChannels)
        {
            ownState.AvailableChannels = sourceState.AvailableChannels;
            UpdateAvailableChannels(ownState, sourceState.AvailableChannels);
        }
        channelLayout = analysisSource.channelLayout;
        Interlocked.Exchange(ref ownState.Cursor, snapshot.Cursor);
        // The copy is restamped with this view's routing revision so local checks treat it as
        // current for this view's own routing.
        Volatile.Write(ref ownState.Snapshot, snapshot with { RoutingRevision = Interlocked.Read(in routingRevision) });
    }
    private bool IsRta => object.Equals(displayMode.SelectedItem, "RTA + waterfall");
    private bool IsHistory => object.Equals(displayMode.SelectedItem, "Level history");
    private bool IsWaveform => object.Equals(displayMode.SelectedItem, "Waveform");
    /// <summary>
    /// Surround mode only counts when the view allows RTA.
    /// </summary>
    private bool IsSurround => allowsRta && object.Equals(displayMode.SelectedItem, "Surround");

    /// <summary>Creates the production audio scope view.</summary>
    public AudioScopeView()
        : this(BroadcastMonitor.Core.ProductEdition.Syrono)
    {
    }
}

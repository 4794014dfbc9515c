/*
 * Runs a background loop that, at the video mode's frame rate, composes layered scope rasters (or
 * forwards a direct input frame) and submits video and audio to an IVideoOutput, while the
 * dispatcher thread produces layer snapshots. On the dispatcher side, VideoSource.Capture walks
 * Tile objects ordered by ZIndex to build a Snapshot and hands it to the worker through the shared
 * pending field with Interlocked.Exchange; whichever side swaps a snapshot out owns and disposes
 * it. The worker calls RequestCapture each pass to ask for a newer snapshot, refreshes renderer
 * content on its own, and publishes statistics through interlocked counters. StartAsync must run
 * before SwitchVideoSourceAsync or CapturePreviewAsync can succeed. A source switch stages a
 * candidate VideoSource, waits for a picture, passes it through pendingSource and waits for the
 * worker to apply it; StopAsync cancels and awaits the loop, then releases tiles, routes and the
 * direct image.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;
using BroadcastMonitor.Transport;

namespace BroadcastMonitor.App;

// Composes every visible scope into the final raster off the UI thread. Framing is derived from
// the current mode and layout on every capture, so the final video contains only rendered
// content, bars, and labels, without the application's desktop chrome.
sealed class OutputSession
{
    /// <summary>
    /// source is the live VideoSource that the UI-facing properties read. stagedSource holds a
    /// candidate only while SwitchVideoSourceAsync runs. switchingSource blocks dispatcher captures
    /// and layout syncs during the hand-over to the worker.
    /// </summary>
    VideoSource source; VideoSource? stagedSource; bool switchingSource;
    /// <summary>
    /// Carries a prepared source, its first snapshot and an optional first direct frame to the
    /// worker; Applied is completed by the worker after the first submission that uses the new
    /// source.
    /// </summary>
    sealed record SourceChange(VideoSource Source, Snapshot Snapshot,
        VideoFrame? FirstFrame, TaskCompletionSource Applied);
    /// <summary>
    /// Written by SwitchVideoSourceAsync and taken with Interlocked.Exchange by either the worker
    /// or the switch cleanup; whichever side takes it owns the snapshot and frame inside.
    /// </summary>
    SourceChange? pendingSource;
    readonly Action? layoutChanged;
    readonly Func<bool>? shareOutputRasters;
    /// <summary>
    /// Kept as an int so it can be read and written with Volatile across threads;
    /// UseWorkspaceImages sets it to 1 and nothing in this class sets it back to 0.
    /// </summary>
    int reuseSourceImages;
    internal bool ReusesSourceImages => Volatile.Read(ref reuseSourceImages) != 0;
    /// <summary>
    /// Messages accumulate newline-separated rather than replacing one another, so both the first
    /// failure and any cleanup failures remain visible; the lock keeps appends from the worker and
    /// the dispatcher thread from losing one another.
    /// </summary>
    private void RecordError(string message)
    {
        DiagnosticLog.Write("Output", message, level: "Error");
        lock (errorSync) Error = Error == null ? message : Error + "\n" + message;
    }
    internal bool SharesOutputRasters => source.SharesOutputRasters;
    internal (int Width,int Height) CapturedSize => source.CapturedSize;
    internal IReadOnlyList<(int Width,int Height)> CapturedSizes => source.CapturedSizes;
    internal IReadOnlyList<Rect> ContentBounds => source.ContentBounds;
    internal IReadOnlyList<Rect> PresentedContentBounds => source.PresentedContentBounds;
    internal IReadOnlyList<NativeScopeOutput> NativeRenderers => source.NativeRenderers;
    internal IReadOnlyList<long> RenderedScopeImages => source.RenderedScopeImages;
    internal IReadOnlyList<double> TraceScales => source.TraceScales;
    internal IReadOnlyList<IReadOnlyDictionary<string, string>> OutputSettings => source.OutputSettings;
    /// <summary>
    /// While a switch is staged, panes of both the live and the candidate source are reported, so
    /// inputs the candidate uses count as in use.
    /// </summary>
    internal IEnumerable<ScopePane> SourcePanes => stagedSource is { } staged
        ? source.SourcePanes.Concat(staged.SourcePanes) : source.SourcePanes;
    /// <summary>
    /// Append adds the video and audio route ids unconditionally, so the sequence can contain null
    /// entries when a route is absent.
    /// </summary>
    internal IEnumerable<string> RoutedInputIds => SourcePanes
        .SelectMany(pane => pane.RoutedInputIds).Append(source.VideoRoute?.Descriptor.Id)
        .Append(stagedSource?.VideoRoute?.Descriptor.Id).Append(audioRoute?.Descriptor.Id);
    /// <summary>
    /// True only for workspace-based output (no direct video input id) whose workspace index is at
    /// or past the given one; for example, WorkspaceIndex 2 with index 1 returns true.
    /// </summary>
    internal bool UsesWorkspaceAtOrAfter(int index) =>
        string.IsNullOrEmpty(configuration.VideoInputId) && configuration.WorkspaceIndex >= index;
    /// <summary>
    /// The worker reads this once per pass and hands it to the compositor, so a new LUT applies
    /// from the next frame; any non-null LUT also rules out native direct sending.
    /// </summary>
    internal void SetLut(CubeLut? lut) => Volatile.Write(ref outputLut, lut);
    internal IVideoOutput? ActiveOutput => Volatile.Read(ref activeOutput);
    /// <summary>
    /// Set by the worker thread, first when the output opens and then again on every pass.
    /// </summary>
    internal bool UsesPipelinedReadback { get; private set; }
    internal OutputReadbackStatistics? ReadbackStatistics => Volatile.Read(ref activeCompositor)?.Statistics;
    /// <summary>
    /// Reads 0 when no output is active or when the active output does not report subscriptions.
    /// </summary>
    internal int ActiveVideoSubscriptions =>
        (Volatile.Read(ref activeOutput) as IVideoOutputSubscriptions)?.ActiveVideoSubscriptions ?? 0;
    /// <summary>
    /// A null route state (no direct video route) and any unlisted state both fall through to
    /// "composite".
    /// </summary>
    internal string VideoSourceState => source.VideoRoute?.Status.State switch
    {
        VideoInputState.Starting => "connecting",
        VideoInputState.Running => "live",
        VideoInputState.Buffering => "buffering",
        VideoInputState.NoSignal => "no-signal",
        VideoInputState.Faulted => "faulted",
        VideoInputState.Stopped => "offline",
        _ => "composite"
    };
    internal long SentFrames => Interlocked.Read(ref sentFrames);
    readonly OutputConfiguration configuration;
    readonly VideoMode mode;
    readonly InputRoute? audioRoute;
    CubeLut? outputLut;
    readonly DirectOutputImage directImage = new();
    readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    readonly CancellationTokenSource cancellation = new();
    Snapshot? pending; TaskCompletionSource<byte[]>? previewRequest;
    Task worker = Task.CompletedTask; IVideoOutput? activeOutput; GpuOutputCompositor? activeCompositor;
    bool disposed; int captureQueued; long lastCaptureRequest; int workerStopped = 1;
    public string? Error { get; private set; }
    readonly Lock errorSync = new();
    public Task Completion => worker;
    /// <summary>
    /// The tick totals are Stopwatch ticks; Performance converts them to milliseconds as ticks *
    /// 1000 / Stopwatch.Frequency.
    /// </summary>
    long composedFrames, sentFrames, freshFrames, composeTicks, captureTicks, sendTicks, composeAllocated;
    /// <summary>
    /// gapSamples counts intervals between consecutive submissions, gapsOver40 and gapsOver50 count
    /// those longer than 40 ms or 50 ms, and maxGapTicks keeps the longest interval seen.
    /// </summary>
    long gapSamples, gapsOver40, gapsOver50, maxGapTicks;
    internal OutputSubmissionCadence SubmissionCadence =>
        new(Interlocked.Read(ref gapSamples), Interlocked.Read(ref gapsOver40),
            Interlocked.Read(ref gapsOver50),
            Interlocked.Read(ref maxGapTicks) * 1000.0 / Stopwatch.Frequency);
    internal OutputPerformance Performance => new(
        Interlocked.Read(ref composedFrames), Interlocked.Read(ref sentFrames),
        Interlocked.Read(ref freshFrames),
        Interlocked.Read(ref composeTicks) * 1000.0 / Stopwatch.Frequency,
        Interlocked.Read(ref captureTicks) * 1000.0 / Stopwatch.Frequency,
        Interlocked.Read(ref composeAllocated),
        Interlocked.Read(ref sendTicks) * 1000.0 / Stopwatch.Frequency,
        ReusesSourceImages);

    /// <summary>
    /// The dispatcher field is captured from the constructing thread, so the session must be built
    /// on the UI thread that owns the panes; the LUT is parsed once here from configuration text.
    /// </summary>
    public OutputSession(OutputConfiguration configuration, VideoMode mode,
        IReadOnlyList<ScopePane> panes, InputRoute? audioRoute,
        Func<OutputWorkspaceSnapshot>? workspaceSnapshot = null, Action? layoutChanged = null,
        Func<bool>? shareOutputRasters = null, InputRoute? videoRoute = null)
    {
        this.configuration = configuration; this.mode = mode; this.audioRoute = audioRoute;
        outputLut = string.IsNullOrEmpty(configuration.LutCubeText) ? null :
            CubeLut.Parse(configuration.LutCubeText, configuration.LutName);
        this.layoutChanged = layoutChanged; this.shareOutputRasters = shareOutputRasters;
        source = new(this, configuration, panes, workspaceSnapshot, videoRoute);
    }

    internal void SynchronizeLayout()
    {
        // Skipped during a source switch so the worker's hand-over is not disturbed by the old
        // source discarding pending snapshots.
        if (disposed || switchingSource) return;
        source.SynchronizeLayout();
    }

    // Requests a fresh capture on the UI thread. The throttle prevents the UI thread from
    // repeatedly re-rendering every scope when the output runs far faster than the UI pipeline.
    void RequestCapture()
    {
        // lastCaptureRequest starts at 0, so the first call always passes; after that, a call 60
        // ms after the previous accepted request returns here and one at 120 ms continues.
        long now = Stopwatch.GetTimestamp();
        if (Stopwatch.GetElapsedTime(lastCaptureRequest, now).TotalMilliseconds < 100) return;
        // A snapshot the worker has not yet taken, or a callback already queued, also suppresses
        // the request; CompareExchange claims captureQueued so at most one dispatcher callback is
        // in flight.
        if (cancellation.IsCancellationRequested || Volatile.Read(ref pending) != null ||
            Interlocked.CompareExchange(ref captureQueued, 1, 0) != 0)
            return;
        lastCaptureRequest = now;
        // Background priority lets input and rendering work on the dispatcher run before this
        // capture.
        dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            try
            {
                if (disposed || cancellation.IsCancellationRequested) return;
                if (switchingSource) return;
                // Replacing pending disposes any snapshot the worker never consumed, so only the
                // newest is kept.
                Interlocked.Exchange(ref pending, source.Capture())?.Dispose();
            }
            catch (Exception ex)
            {
                RecordError($"Could not capture output views: {ex.Message}");
                // A capture failure cancels the session, which ends the worker loop and triggers
                // its cleanup.
                cancellation.Cancel();
            }
            finally { Volatile.Write(ref captureQueued, 0); }
        });
    }

    /// <summary>
    /// Must run on the dispatcher thread; it switches every tile to the pane's own images and drops
    /// any pending snapshot that was built from the previous rasters.
    /// </summary>
    internal void UseWorkspaceImages()
    {
        dispatcher.VerifyAccess();
        Volatile.Write(ref reuseSourceImages, 1);
        source.ReuseSourceImages();
        Interlocked.Exchange(ref pending, null)?.Dispose();
    }

    /// <summary>
    /// Per-pane state used by Capture: placement, the capture helper, an optional native renderer,
    /// and a cached chrome raster with the label and signal state it was drawn for.
    /// </summary>
    sealed class Tile : IDisposable
    {
        public Tile(ScopePane pane, OutputTile layout)
        {
            (Pane, Layout, InputId) = (pane, layout, pane.InputId);
            Capture = new(pane.OutputView);
        }
        public ScopePane Pane { get; }
        public OutputTile Layout { get; set; }
        public ScopeOutputCapture Capture { get; }
        public NativeScopeOutput? Native;
        public bool ReusesSource;
        public (int Width, int Height) CapturedSize;
        /// <summary>
        /// Remembers which pane input the cached capture belongs to; Capture compares it against
        /// the pane's current input.
        /// </summary>
        public string InputId;
        public string Label;
        public bool Available;
        public ScopeFrame? Chrome;
        public Rect PresentedContentBounds;
        /// <summary>
        /// The finally ensures the capture, the chrome raster and the image reuse are released even
        /// when disposing the native renderer throws.
        /// </summary>
        public void Dispose()
        {
            try { Native?.Dispose(); }
            finally
            {
                Capture.Dispose(); Chrome?.Dispose(); Chrome = null;
                // Releases pane images only if this tile acquired them, balancing
                // AcquireOutputImages in ReuseSourceImages.
                if (ReusesSource) { Pane.ReleaseOutputImages(); ReusesSource = false; }
            }
        }
    }

    // A constructed frame for every sublayer. GPU scope raster and overlay surfaces are
    // retained across many output submissions, so they are duplicated for each submission.
    sealed class Snapshot(OutputLayer[] layers) : IDisposable
    {
        /// <summary>
        /// Route source ids this snapshot depends on; the worker passes them to outputs that
        /// implement IVideoOutputDependencies.
        /// </summary>
        public Guid[] UpstreamSourceIds { get; init; } = [];
        /// <summary>
        /// Parallel to Layers by index; a null or missing entry means that layer is resubmitted
        /// with its captured content.
        /// </summary>
        public NativeScopeOutput?[] Renderers { get; init; } = [];
        public OutputLayer[] Layers { get; } = layers;
        /// <summary>
        /// Builds a new snapshot for one more submission and leaves this one's references intact.
        /// Layers without a renderer take new references through Acquire; layers with one get
        /// freshly rendered content and overlay while keeping the chrome.
        /// </summary>
        public Snapshot Refresh()
        {
            var fresh = new List<OutputLayer>();
            try
            {
                for (int i = 0; i < Layers.Length; i++)
                {
                    OutputLayer layer = Layers[i];
                    NativeScopeOutput? native = Renderers.Length > i ? Renderers[i] : null;
                    // A renderer error aborts the whole refresh; the catch below releases the
                    // layers built so far.
                    if (native?.Error is { } nativeError)
                        throw new InvalidOperationException($"Scope output renderer failed: {nativeError}");
                    if (native == null)
                        fresh.Add(layer with
                        {
                            Chrome = layer.Chrome?.Acquire(),
                            Content = layer.Content?.Acquire(),
                            GpuContent = layer.GpuContent?.Acquire(),
                            Overlay = layer.Overlay?.Acquire()
                        });
                    else
                    {
                        ScopeFrame? content = native.Capture(out GpuScopeFrame? gpu, out ScopeFrame? overlay);
                        ScopeFrame? chrome = null;
                        try
                        {
                            chrome = layer.Chrome?.Acquire();
                            fresh.Add(layer with { Chrome = chrome, Content = content, GpuContent = gpu, Overlay = overlay });
                            // Ownership has moved into the list, so the locals are cleared and the
                            // finally does not dispose them.
                            overlay = null; chrome = null; content = null; gpu = null;
                        }
                        finally { content?.Dispose(); gpu?.Dispose(); overlay?.Dispose(); chrome?.Dispose(); }
                    }
                }
                return new Snapshot(fresh.ToArray());
            }
            catch
            {
                // Only the references taken during this refresh are released; this snapshot's own
                // Layers stay valid.
                foreach (OutputLayer layer in fresh)
                { layer.Chrome?.Dispose(); layer.Content?.Dispose(); layer.GpuContent?.Dispose(); layer.Overlay?.Dispose(); }
                throw;
            }
        }

        public void Dispose()
        {
            foreach (OutputLayer layer in Layers)
            {
                layer.Chrome?.Dispose();
                layer.Content?.Dispose();
                layer.GpuContent?.Dispose();
                layer.Overlay?.Dispose();
            }
        }
    }

    /// <summary>
    /// One video source for the output: the tiles of a workspace or pane set, plus an optional
    /// direct video route. The live source and a staged candidate are separate instances, and
    /// changes to pending and layout notifications come only from the instance that is the
    /// session's current source.
    /// </summary>
    sealed class VideoSource(OutputSession owner, OutputConfiguration configuration,
        IReadOnlyList<ScopePane> panes, Func<OutputWorkspaceSnapshot>? workspaceSnapshot,
        InputRoute? videoRoute)
    {
        /// <summary>
        /// Configuration.Layout is indexed by pane position before sorting, so it needs an entry
        /// for every pane; sorting by ZIndex makes Capture emit layers back to front.
        /// </summary>
        Tile[] tiles = [.. panes.Select((pane, index) => new Tile(pane, configuration.Layout[index]))
            .OrderBy(tile => tile.Layout.ZIndex)];
        Func<OutputWorkspaceSnapshot>? workspaceSnapshot = workspaceSnapshot;
        bool nativeStarted;
        internal bool SharesOutputRasters => tiles.Any(tile => tile.Native?.SharesRaster == true);
        internal (int Width, int Height) CapturedSize { get; private set; }
        internal IReadOnlyList<(int Width,int Height)> CapturedSizes =>
            [.. tiles.Select(tile => tile.CapturedSize)];
        internal IReadOnlyList<Rect> ContentBounds =>
            [.. tiles.Select(tile => NativeContentBounds(tile, TileBounds(tile)))];
        internal IReadOnlyList<Rect> PresentedContentBounds =>
            [.. tiles.Select(tile => tile.PresentedContentBounds)];
        /// <summary>
        /// The null-forgiving operator does not filter anything, so entries are null for tiles
        /// without a renderer.
        /// </summary>
        internal IReadOnlyList<NativeScopeOutput> NativeRenderers =>
            [.. tiles.Select(tile => tile.Native!)];
        internal IReadOnlyList<long> RenderedScopeImages =>
            [.. tiles.Select(tile => tile.Native?.RenderedImages ?? 0)];
        internal IReadOnlyList<double> TraceScales =>
            [.. tiles.Select(tile => tile.Native?.TraceScale ?? 1)];
        internal IReadOnlyList<IReadOnlyDictionary<string,string>> OutputSettings =>
            [.. tiles.Select(tile =>
                tile.Native?.Settings ?? tile.Pane.OutputView.CaptureSettings())];
        internal IEnumerable<ScopePane> SourcePanes => tiles.Select(tile => tile.Pane);
        internal OutputConfiguration Configuration { get; set; } = configuration;
        internal InputRoute? VideoRoute { get; } = videoRoute;
        bool ReusesSourceImages => owner.ReusesSourceImages;
        /// <summary>
        /// Example for a 640x360 tile at the origin in a multi-tile layout: labelHeight is 30,
        /// video is (2, 30, 636, 328); with a 16:9 aspect the width becomes min(636, 583.1),
        /// floored to 583, and X rounds from 28.5 to 28, giving 583x328 at (28, 30).
        /// </summary>
        Rect NativeContentBounds(Tile tile, Rect bounds)
        {
            double labelHeight = Math.Min(30, bounds.Height / 3);
            Rect video = tiles.Length == 1 ? bounds : new Rect(
                bounds.X + 2, bounds.Y + labelHeight,
                Math.Max(1, bounds.Width - 4), Math.Max(1, bounds.Height - labelHeight - 2));
            double aspect = tile.Pane.OutputView.PreserveAspectRatio
                ? tile.Pane.OutputView.DisplayAspectRatio : 0;
            double width = video.Width, height = video.Height;
            // NaN already fails the aspect > 0 test, so this catches infinity and falls back to
            // filling the video area.
            if (aspect > 0 && !double.IsFinite(aspect)) aspect = 0;
            if (aspect > 0) { width = Math.Min(width, height * aspect); height = width / aspect; }
            // Flooring and the minimum of 1 keep renderer sizes whole and never zero.
            width = Math.Max(1, Math.Floor(width)); height = Math.Max(1, Math.Floor(height));
            return new Rect(Math.Round(video.X + (video.Width - width) / 2),
                Math.Round(video.Y + (video.Height - height) / 2), width, height);
        }

        /// <summary>
        /// Syncs layout first so renderers are sized for the current snapshot; nativeStarted lets
        /// later syncs add renderers for new tiles. No renderers are created while the pane's own
        /// images are reused.
        /// </summary>
        internal void StartRendering()
        {
            SynchronizeLayout();
            nativeStarted = true;
            if (ReusesSourceImages) return;
            foreach (Tile tile in tiles)
            {
                Rect bounds = NativeContentBounds(tile, TileBounds(tile));
                tile.Native = NativeScopeOutput.Acquire(tile.Pane,
                    (int)bounds.Width, (int)bounds.Height,
                    owner.shareOutputRasters?.Invoke() == true);
            }
        }

        /// <summary>
        /// Reconciles tiles with the workspace snapshot, whose Panes and Layout lists are parallel.
        /// A pane already present keeps its Tile and caches, a new pane gets a new Tile, and a pane
        /// no longer listed has its Tile disposed; any of these, or a canvas size change, marks the
        /// layout as changed.
        /// </summary>
        internal void SynchronizeLayout()
        {
            if (workspaceSnapshot is null) return;
            OutputWorkspaceSnapshot snapshot = workspaceSnapshot();
            Dictionary<ScopePane, Tile> current = tiles.ToDictionary(tile => tile.Pane);
            List<Tile> updated = [];
            bool changed = Configuration.CanvasWidth != snapshot.Width ||
                Configuration.CanvasHeight != snapshot.Height;
            Configuration.CanvasWidth = snapshot.Width; Configuration.CanvasHeight = snapshot.Height;
            for (int i = 0; i < snapshot.Panes.Count; i++)
            {
                ScopePane pane = snapshot.Panes[i];
                OutputTile layout = snapshot.Layout[i];
                if (!current.Remove(pane, out Tile? tile))
                { tile = new Tile(pane, layout); changed = true; }
                else if (tile.Layout != layout)
                {
                    // The cached chrome was drawn for the old bounds, so it is dropped and redrawn
                    // at the next capture.
                    tile.Layout = layout; tile.Chrome?.Dispose(); tile.Chrome = null;
                    changed = true;
                }
                updated.Add(tile);
            }
            foreach (Tile removed in current.Values)
            { removed.Dispose(); changed = true; }
            tiles = updated.OrderBy(tile => tile.Layout.ZIndex).ToArray();
            Configuration.Layout = [.. snapshot.Layout];
            // Only tiles without a renderer get one here; existing renderers are resized in
            // Capture once HasSize fails.
            if (nativeStarted && !ReusesSourceImages)
                foreach (Tile tile in tiles)
                {
                    Rect bounds = NativeContentBounds(tile, TileBounds(tile));
                    tile.Native ??= NativeScopeOutput.Acquire(tile.Pane,
                        (int)bounds.Width, (int)bounds.Height,
                        owner.shareOutputRasters?.Invoke() == true);
                }
            // A staged candidate can sync too, but only the live source may discard the pending
            // snapshot and notify listeners.
            if (changed && ReferenceEquals(owner.source, this))
            {
                Interlocked.Exchange(ref owner.pending, null)?.Dispose();
                owner.layoutChanged?.Invoke();
            }
        }

        /// <summary>
        /// The ReusesSource flag keeps pane images acquired once per tile; the renderer and the
        /// capture helper are then dropped because the pane's images replace them.
        /// </summary>
        internal void ReuseSourceImages()
        {
            foreach (Tile tile in tiles)
            {
                if (!tile.ReusesSource) { tile.Pane.AcquireOutputImages(); tile.ReusesSource = true; }
                tile.Native?.Dispose(); tile.Native = null; tile.Capture.Dispose();
            }
        }

    // Maps the tile's canvas bounds to the output resolution; a single tile fills the whole frame.
    Rect TileBounds(Tile tile) => tiles.Length == 1
        ? new(0, 0, owner.mode.Width, owner.mode.Height)
        : OutputLayout.Map(new Rect(tile.Layout.Left, tile.Layout.Top, tile.Layout.Width, tile.Layout.Height),
            Configuration.CanvasWidth, Configuration.CanvasHeight,
            owner.mode.Width, owner.mode.Height);

    /// <summary>
    /// For each tile it works out bounds and video area, takes content from the renderer (unless
    /// frozen), else a GPU capture, else a CPU capture, then adds an overlay and chrome. Capture
    /// time and allocation are added to the session counters even when it fails.
    /// </summary>
    internal Snapshot Capture()
    {
        long start = Stopwatch.GetTimestamp();
        long startAllocated = GC.GetAllocatedBytesForCurrentThread();
        List<OutputLayer> layers = [];
        try
        {
            SynchronizeLayout();
            // Tiles added since reuse began still have a renderer or have not acquired images, so
            // reuse is applied again.
            if (ReusesSourceImages && tiles.Any(tile => !tile.ReusesSource || tile.Native != null))
                ReuseSourceImages();
            foreach (Tile tile in tiles)
            {
                Rect bounds = TileBounds(tile);
                bool single = tiles.Length == 1;
                // Same label strip rule as NativeContentBounds: a 300x60 tile gets a 20-pixel
                // strip, while anything 90 or more pixels tall gets 30.
                double labelHeight = Math.Min(30, bounds.Height / 3);
                Rect video = new(bounds.X + 2, bounds.Y + labelHeight,
                    Math.Max(1, bounds.Width - 4), Math.Max(1, bounds.Height - labelHeight - 2));
                if (single) video = bounds;
                // When the pane binds a different input, the cached capture belongs to the old one.
                if (tile.InputId != tile.Pane.InputId)
                { tile.Capture.Dispose(); tile.InputId = tile.Pane.InputId; }
                bool available = tile.Pane.OutputAvailable && tile.Pane.IsLoaded &&
                                 tile.Pane.Visibility != Visibility.Hidden;
                // Unavailable tiles drop their cached capture and reset their renderer, which
                // keeps an old picture from reappearing when they return.
                if (!available) { tile.Capture.Dispose(); tile.Native?.Reset(); }
                if (tile.Native != null)
                {
                    video = NativeContentBounds(tile, bounds);
                    bool shareRaster = owner.shareOutputRasters?.Invoke() == true;
                    // The renderer is recreated when the raster-sharing setting flips or the video
                    // area changes size, for example after a window resize.
                    if (tile.Native.SharesRaster != shareRaster || !tile.Native.HasSize((int)video.Width, (int)video.Height))
                    {
                        tile.Native.Dispose();
                        tile.Native = NativeScopeOutput.Acquire(tile.Pane, (int)video.Width,
                            (int)video.Height, shareRaster);
                    }
                    tile.Native.Synchronize();
                }
                GpuScopeFrame? gpu = null; ScopeFrame? scope = null; ScopeFrame? overlay = null;
                if (available)
                {
                    // Frozen panes bypass the live renderer and use the capture helper.
                    if (!tile.Pane.OutputFrozen && tile.Native != null)
                        scope = tile.Native.Capture(out gpu);
                    else if (tile.Capture.SupportsGpu)
                        gpu = tile.Capture.CaptureGpu();
                    else
                        scope = tile.Capture.Capture();
                }
                bool hasSignal = scope != null || gpu != null;
                // A GPU frame's size wins over a CPU frame's; CapturedSize ends up holding the
                // size from the last tile that had a signal.
                int width = gpu?.Width ?? scope?.Width ?? 0;
                int height = gpu?.Height ?? scope?.Height ?? 0;
                if (hasSignal) tile.CapturedSize = CapturedSize = (width, height);
                try
                {
                    if (hasSignal)
                        overlay = tile.Pane.OutputFrozen || tile.Native == null
                            ? tile.Capture.CaptureOverlay(width, height)
                            : tile.Native.CaptureOverlay(width, height);
                    string label = tile.Pane.OutputLabel;
                    // The cached chrome is redrawn only when missing or when its label, signal
                    // state or size differ; a single tile has no chrome.
                    if (!single && (tile.Chrome == null ||
                        tile.Label != label || tile.Available != hasSignal ||
                        tile.Chrome.Width != (int)bounds.Width || tile.Chrome.Height != (int)bounds.Height))
                    {
                        ScopeFrame chrome = RenderChrome(bounds.Size, labelHeight, label, hasSignal);
                        tile.Chrome?.Dispose(); tile.Chrome = chrome; tile.Label = label; tile.Available = hasSignal;
                    }
                    // An unshared native raster is already rendered at the video size; other
                    // content is fitted. Example: a 636x328 area with a 1920x1080 raster gives
                    // scale min(0.331, 0.304) = 0.304, so 583.1x328 offset 26.4 pixels from the
                    // left.
                    if (hasSignal && (tile.Pane.OutputFrozen || tile.Native == null || tile.Native.SharesRaster))
                    {
                        // Fits the captured raster into the video area, preserving its aspect ratio.
                        double scale = Math.Min(video.Width / width, video.Height / height);
                        double fitted = width * scale, fittedHeight = height * scale;
                        video = new(video.X + (video.Width - fitted) / 2,
                                    video.Y + (video.Height - fittedHeight) / 2,
                                    fitted, fittedHeight);
                    }
                    tile.PresentedContentBounds = video;
                    // The layer takes its own chrome reference, and the tile keeps the cached
                    // original for later captures.
                    layers.Add(new OutputLayer(single ? null : tile.Chrome?.Acquire(),
                        scope, bounds, video, gpu, overlay));
                    // The layer now owns these frames, so the locals are cleared before the
                    // finally runs.
                    scope = null; gpu = null; overlay = null;
                }
                finally { scope?.Dispose(); gpu?.Dispose(); overlay?.Dispose(); }
            }
            // The Renderers array repeats the availability and frozen checks, so Refresh
            // re-renders only live tiles and resubmits the rest as captured.
            return new Snapshot(layers.ToArray())
            {
                UpstreamSourceIds = ZenvarexRouting.SourceIds(tiles.SelectMany(tile => tile.Pane.RoutedInputIds)
                    .Append(Configuration.VideoInputId).Append(Configuration.AudioInputId)),
                Renderers = tiles.Select(tile => tile.Pane.OutputFrozen ||
                    !tile.Pane.OutputAvailable || !tile.Pane.IsLoaded ||
                    tile.Pane.Visibility == Visibility.Hidden ? null : tile.Native).ToArray()
            };
        }
        catch
        {
            // Releases the layers built before the failure; the tiles' own caches are left in
            // place.
            foreach (OutputLayer layer in layers)
            { layer.Chrome?.Dispose(); layer.Content?.Dispose(); layer.GpuContent?.Dispose(); layer.Overlay?.Dispose(); }
            throw;
        }
        finally
        {
            Interlocked.Add(ref owner.captureTicks, Stopwatch.GetTimestamp() - start);
            Interlocked.Add(ref owner.composeAllocated, GC.GetAllocatedBytesForCurrentThread() - startAllocated);
        }
    }

    /// <summary>
    /// Disposes every tile, collecting errors so one failure does not skip the rest. The route is
    /// then released through InputRouteSwitch when suppressRouteErrors is set, or disposed directly
    /// otherwise.
    /// </summary>
    internal async Task ReleaseAsync(bool suppressRouteErrors = false)
    {
        List<Exception> errors = [];
        foreach (Tile tile in tiles) try { tile.Dispose(); } catch (Exception ex) { errors.Add(ex); }
        try
        {
            if (suppressRouteErrors)
                await InputRouteSwitch.ReleaseAsync(VideoRoute);
            else if (VideoRoute is not null)
                await VideoRoute.DisposeAsync();
        }
        catch (Exception ex) { errors.Add(ex); }
        if (errors.Count != 0) throw new AggregateException(
            "Could not release output views.", errors);
    }
    }

    // Starts the output worker once the output entitlement has been confirmed.
    public async Task StartAsync(IVideoOutputProvider provider,
        VideoOutputDescriptor destination, CancellationToken cancellationToken = default)
    {
        // Authorization is confirmed before any work on the dispatcher; the worker rechecks
        // CanOutput after opening the output and on every pass.
        await AppLicensing.CheckAuthorizationAsync();
        cancellationToken.ThrowIfCancellationRequested();
        if (!AppLicensing.CanOutput)
            throw new InvalidOperationException(
                "Output requires Professional edition.");
        source.StartRendering();                                       // Attach on the UI thread
        await dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);  // Let pending layout complete
        // The worker first updates the dependencies from this snapshot, kept in a local because a
        // layout change on this thread may clear pending before the worker reads it.
        Snapshot initial = source.Capture();
        // The worker takes this snapshot on its first pass; initial is still used for the first
        // dependency update even if pending has been cleared by then.
        pending = initial;
        // Cleared before the worker starts so that CapturePreviewAsync and SwitchVideoSourceAsync
        // see a running output; the worker's finally sets it back to 1.
        Volatile.Write(ref workerStopped, 0);
        // RunContinuationsAsynchronously keeps StartAsync's continuation from running on the
        // worker thread when started completes.
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // LongRunning gives the loop its own thread since it blocks in WaitOne between frames;
        // CancellationToken.None means the task always starts, so its finally always runs.
        worker = Task.Factory.StartNew(() =>
        {
            Snapshot? constructed = null;
            IVideoOutput? output = null;
            // The worker's own view of the current source, changed only when it applies a
            // SourceChange.
            VideoSource loopSource = source;
            try
            {
                // The compositor is disposed when the loop exits; activeCompositor exposes its
                // statistics meanwhile and is cleared in the finally.
                using var compositor = new GpuOutputCompositor(mode.Width, mode.Height);
                Volatile.Write(ref activeCompositor, compositor);
                // When the override switch is set to true and the pipelined switch exists, the
                // pipelined switch's value decides; otherwise OutputReadbackPolicy decides from
                // provider, mode and whether audio is sent.
                bool pipelineCandidate =
                    AppContext.TryGetSwitch(
                        "BroadcastMonitor.OutputReadbackOverride", out bool overrideSet) &&
                    overrideSet &&
                    AppContext.TryGetSwitch(
                        "BroadcastMonitor.PipelinedOutputReadback", out bool pipelined)
                        ? pipelined
                        : OutputReadbackPolicy.UsePipeline(destination.ProviderId,
                            mode.Width, mode.Height, mode.FramesPerSecond,
                            audioRoute is not null);
                if (!AppLicensing.CanOutput)
                    throw new InvalidOperationException("Output authorization expired.");
                cancellationToken.ThrowIfCancellationRequested();
                output = provider.Open(destination, mode, configuration.SourceName,
                    audioRoute is not null);
                cancellationToken.ThrowIfCancellationRequested();
                INativeVideoOutput? nativeOutput = output as INativeVideoOutput;
                // An initial estimate for callers reading the property; it is recalculated from
                // the LUT and route on every pass.
                UsesPipelinedReadback = pipelineCandidate &&
                    (nativeOutput is null || loopSource.VideoRoute is null ||
                     (loopSource.VideoRoute.Descriptor.ProviderId != "test" &&
                      destination.ProviderId != "omt"));
                Volatile.Write(ref activeOutput, output);
                (output as IVideoOutputDependencies)?.UpdateDependencies(initial.UpstreamSourceIds);
                OutputAudioBuffer buffer = new();
                // Audio reading starts after the newest packet already buffered, so earlier audio
                // is not replayed.
                long audioSequence = audioRoute?.Frames.Audio.ReadAfter(0).LastOrDefault()?.Sequence ?? 0;
                byte[]? nextFrame = null;
                // Signalled only after the output is open, so StartAsync returns once output is
                // live and any earlier failure faults StartAsync.
                started.TrySetResult();
                var clock = Stopwatch.StartNew();
                double deadline = 0;
                // The frame interval in seconds, for example 0.02 at 50 frames per second.
                double interval = 1.0 / mode.FramesPerSecond;
                long lastSubmission = 0;
                long lastIdentity = 0;
                while (!cancellation.IsCancellationRequested)
                {
                    if (!AppLicensing.CanOutput)
                        throw new InvalidOperationException("Output authorization expired.");
                    // Each field is taken atomically, so a snapshot or source change is consumed
                    // by exactly one pass.
                    Snapshot? fresh = Interlocked.Exchange(ref pending, null);
                    SourceChange? sourceChange = Interlocked.Exchange(ref pendingSource, null);
                    using VideoFrame? firstSourceFrame = sourceChange?.FirstFrame;
                    if (sourceChange is not null)
                    {
                        // The new source's snapshot replaces any pending one, and the cached
                        // direct image is dropped because it came from the previous input.
                        fresh?.Dispose(); fresh = sourceChange.Snapshot;
                        loopSource = sourceChange.Source;
                        directImage.Dispose();
                    }
                    InputRoute? activeVideoRoute = loopSource.VideoRoute;
                    CubeLut? lut = Volatile.Read(ref outputLut);
                    compositor.SetLut(lut);
                    // Native sending needs no LUT, an output supporting INativeVideoOutput, a
                    // direct video route, and either the "test" route provider or the "omt"
                    // destination.
                    bool nativeEligible = lut is null && nativeOutput is not null &&
                        activeVideoRoute is not null &&
                        (activeVideoRoute.Descriptor.ProviderId == "test" ||
                         destination.ProviderId == "omt");
                    UsesPipelinedReadback = pipelineCandidate && !nativeEligible;
                    bool readFresh = fresh is not null;
                    bool freshChanged = false;
                    // Called on every pass; RequestCapture itself limits this to at most one
                    // capture per 100 ms.
                    RequestCapture();
                    // The previous constructed snapshot is disposed only when a newer one arrives,
                    // so it can be refreshed on passes without a new capture.
                    if (readFresh)
                    {
                        constructed?.Dispose();
                        constructed = fresh;
                        (output as IVideoOutputDependencies)?.UpdateDependencies(constructed.UpstreamSourceIds);
                    }
                    using VideoFrame? directFrame = firstSourceFrame?.Acquire()
                        ?? (activeVideoRoute?.Status.KeepsScopeSource == true
                            ? activeVideoRoute.Frames.AcquireNative()
                            : null);
                    (output as IVideoOutputSignalValidation)?.ValidateDirectFrame(directFrame);
                    // The direct path is used only when native sending is eligible and the output
                    // accepts this particular frame.
                    bool directCandidate = nativeEligible && nativeOutput!.CanSendNative(directFrame);
                    // Without a route, the constructed layers are refreshed, except on the pass
                    // that applies a switch, which uses the new snapshot as captured; with a
                    // route, layers come from the direct frame.
                    if (constructed != null && !directCandidate)
                    {
                        using Snapshot? captured = activeVideoRoute is null
                            ? (sourceChange is null ? constructed.Refresh() : null)
                            : CaptureDirectInput(directFrame);
                        long compositionStart = Stopwatch.GetTimestamp();
                        long compositionAllocated = GC.GetAllocatedBytesForCurrentThread();
                        // Comparing revisions tells whether the compositor actually produced new
                        // content; only then is the pass counted as a composed frame.
                        long compositionRevision = compositor.CompositionRevision;
                        OutputLayer[] layers = (captured ?? constructed).Layers;
                        // The pass that applies a source change uses synchronous Compose even when
                        // pipelined readback is on.
                        nextFrame = UsesPipelinedReadback && sourceChange is null
                            ? compositor.ComposePipelined(layers) : compositor.Compose(layers);
                        freshChanged = compositor.CompositionRevision != compositionRevision;
                        if (freshChanged) Interlocked.Increment(ref composedFrames);
                        Interlocked.Add(ref composeTicks, Stopwatch.GetTimestamp() - compositionStart);
                        Interlocked.Add(ref composeAllocated,
                            GC.GetAllocatedBytesForCurrentThread() - compositionAllocated);
                    }

                    if (audioRoute != null)
                    {
                        // Every packet after audioSequence advances the sequence, but only packets
                        // received within the last 150 ms are buffered; older ones are skipped.
                        foreach (AudioRead read in audioRoute.Frames.Audio.ReadAfter(audioSequence))
                        {
                            audioSequence = read.Sequence;
                            if (Stopwatch.GetElapsedTime(read.ReceivedAt).TotalMilliseconds < 150)
                                buffer.Push(read.Packet);
                        }
                        output.SendAudio(buffer.Read(mode));
                    }

                    long submitStart = Stopwatch.GetTimestamp();
                    // nextFrame persists across passes, so when nothing was composed this pass the
                    // previous frame's bytes are sent again.
                    if (directCandidate) nativeOutput!.SendNative(directFrame!);
                    else if (nextFrame is not null) output.SendVideo(nextFrame);
                    // Completing Applied after the submission lets SwitchVideoSourceAsync commit
                    // the new source.
                    sourceChange?.Applied.TrySetResult();
                    Interlocked.Add(ref sendTicks, Stopwatch.GetTimestamp() - submitStart);
                    Interlocked.Increment(ref sentFrames);
                    long now = Stopwatch.GetTimestamp();
                    // At 25 frames per second a normal gap is about 40 ms; a 45 ms gap counts
                    // toward gapsOver40 but not gapsOver50.
                    if (lastSubmission != 0)
                    {
                        long gap = now - lastSubmission;
                        Interlocked.Increment(ref gapSamples);
                        if (gap > Stopwatch.Frequency * 0.040) Interlocked.Increment(ref gapsOver40);
                        if (gap > Stopwatch.Frequency * 0.050) Interlocked.Increment(ref gapsOver50);
                        // Only the worker writes maxGapTicks, so this read-then-exchange cannot
                        // lose a larger value.
                        if (gap > Interlocked.Read(ref maxGapTicks))
                            Interlocked.Exchange(ref maxGapTicks, gap);
                    }
                    lastSubmission = now;
                    // A pass counts as fresh when composition changed or the direct frame's
                    // identity differs from the previous pass.
                    if (freshChanged ||
                        (directCandidate && directFrame!.Identity != lastIdentity))
                        Interlocked.Increment(ref freshFrames);
                    lastIdentity = directCandidate ? directFrame!.Identity : 0;

                    // On the direct path nextFrame does not show the sent frame, so the direct
                    // frame is composed for the preview; the caller gets a copy of the bytes.
                    TaskCompletionSource<byte[]>? preview = Interlocked.Exchange(ref previewRequest, null);
                    if (preview != null)
                    {
                        try
                        {
                            if (directCandidate)
                            {
                                using Snapshot directSnapshot = CaptureDirectInput(directFrame!);
                                nextFrame = compositor.Compose(directSnapshot.Layers);
                            }
                            preview.TrySetResult((byte[])nextFrame!.Clone());
                        }
                        catch (Exception ex) { preview.TrySetException(ex); }
                    }
                    // The deadline advances one interval per pass; if the loop is behind, it jumps
                    // to the current time instead of bursting. With interval 0.02, deadline 1.00
                    // and elapsed 1.05, the deadline becomes 1.05 and the next pass starts at
                    // once.
                    deadline = Math.Max(deadline + interval, clock.Elapsed.TotalSeconds);
                    double wait = deadline - clock.Elapsed.TotalSeconds;
                    // Waiting on the cancellation token's handle lets StopAsync wake the loop
                    // before the deadline.
                    if (wait > 0) cancellation.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(wait));
                }
            }
            catch (Exception ex)
            {
                RecordError($"Output '{destination.DisplayName}' failed: {ex.Message}. Check the device or connection before restarting output.");
                // Faults StartAsync if the failure happened before started completed; afterwards
                // this call does nothing and the error stays in Error.
                started.TrySetException(new InvalidOperationException(Error!, ex));
            }
            finally
            {
                // The stopped flag and cancellation are set before the output is disposed, so
                // callers on other threads stop waiting on this worker.
                Volatile.Write(ref activeCompositor, null);
                Volatile.Write(ref workerStopped, 1);
                cancellation.Cancel();
                try { output?.Dispose(); }
                catch (Exception ex) { RecordError($"Could not release output '{destination.DisplayName}': {ex.Message}"); }
                finally { Volatile.Write(ref activeOutput, null); }
                try { constructed?.Dispose(); }
                catch (Exception ex) { RecordError($"Could not release composed frame: {ex.Message}"); }
                // A preview request still pending would otherwise never complete, so it is faulted
                // with the recorded error.
                Interlocked.Exchange(ref previewRequest, null)?.TrySetException(
                    new InvalidOperationException(Error ?? "Output stopped."));
            }
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        await started.Task;
    }

    /// <summary>
    /// Must run on the dispatcher thread. It builds a candidate source, polls every 40 ms for up to
    /// 3 seconds until it shows a picture, runs validate, hands the candidate to the worker and
    /// waits until it is applied. The shared configuration is updated only after that, and the
    /// cleanup below runs on success and failure.
    /// </summary>
    internal async Task SwitchVideoSourceAsync(OutputConfiguration selection,
        IReadOnlyList<ScopePane> panes,
        Func<OutputWorkspaceSnapshot> workspaceSnapshot, InputRoute? videoRoute,
        Action validate, CancellationToken cancellationToken = default)
    {
        dispatcher.VerifyAccess();
        VideoSource? candidate = null, previous = null;
        Snapshot? snapshot = null;
        VideoFrame? firstFrame = null;
        object? failure = null;
        try
        {
            candidate = new(this, selection, panes, workspaceSnapshot, videoRoute);
            // Staging exposes the candidate's panes through SourcePanes before layout listeners
            // are notified.
            stagedSource = candidate;
            layoutChanged?.Invoke();
            candidate.StartRendering();
            await dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
            var clock = Stopwatch.StartNew();
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The worker would never apply a change once stopped, so the switch fails instead
                // of waiting.
                if (Volatile.Read(ref workerStopped) != 0)
                    throw new InvalidOperationException(Error ?? "Output stopped.");
                snapshot = candidate.Capture();
                // With a route, a picture means a native frame that has a signal; without a route,
                // any layer with CPU or GPU content.
                if (videoRoute != null)
                {
                    firstFrame = videoRoute.Status.KeepsScopeSource
                        ? videoRoute.Frames.AcquireNative() : null;
                    if (firstFrame?.HasSignal == true)
                    {
                        (Volatile.Read(ref activeOutput) as IVideoOutputSignalValidation)
                            ?.ValidateDirectFrame(firstFrame);
                        break;
                    }
                    firstFrame?.Dispose(); firstFrame = null;
                }
                else if (snapshot.Layers.Any(layer => layer.Content != null || layer.GpuContent != null))
                    break;
                snapshot.Dispose(); snapshot = null;
                // Three seconds of 40 ms polls gives about 75 attempts before giving up, while the
                // current source keeps running.
                if (clock.Elapsed >= TimeSpan.FromSeconds(3))
                    throw new InvalidOperationException(
                        "The selected video source did not produce a picture. The current source is still running.");
                await Task.Delay(40, cancellationToken);
            }
            validate();
            cancellationToken.ThrowIfCancellationRequested();
            // From here on, dispatcher captures and layout syncs leave the old source alone until
            // the worker has switched.
            switchingSource = true;
            var applied = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Drops any snapshot of the old source so the worker does not consume it alongside the
            // change.
            Interlocked.Exchange(ref pending, null)?.Dispose();
            Interlocked.Exchange(ref pendingSource, new SourceChange(candidate, snapshot, firstFrame, applied));
            // Ownership has moved into the SourceChange, so the cleanup below does not dispose
            // them.
            snapshot = null; firstFrame = null;
            // Waiting on the worker too detects a loop that ended before applying the change.
            Task awaited = await Task.WhenAny(applied.Task, worker);
            if (!applied.Task.IsCompletedSuccessfully)
                throw new InvalidOperationException(Error ?? "Output stopped during the source change.");
            previous = source;
            // The session's own configuration object is updated in place and then shared with the
            // new source, so UsesWorkspaceAtOrAfter reflects the switch.
            configuration.WorkspaceIndex = selection.WorkspaceIndex;
            configuration.ScopePaneId = selection.ScopePaneId;
            configuration.VideoInputId = selection.VideoInputId;
            configuration.CanvasWidth = selection.CanvasWidth;
            configuration.CanvasHeight = selection.CanvasHeight;
            configuration.Layout = selection.Layout;
            candidate.Configuration = configuration; source = candidate; candidate = null;
        }
        catch (Exception exception) { failure = exception; }
        // If the worker never took the change, this side still owns its snapshot and frame and
        // releases them.
        var abandoned = Interlocked.Exchange(ref pendingSource, null);
        abandoned?.Snapshot.Dispose();
        abandoned?.FirstFrame?.Dispose();
        snapshot?.Dispose(); firstFrame?.Dispose();
        stagedSource = null; switchingSource = false;
        layoutChanged?.Invoke();
        // A non-null candidate means the switch did not commit, so the candidate is released along
        // with its route. Otherwise the route is released unless the live source now uses it.
        if (candidate != null) try { await candidate.ReleaseAsync(true); }
            catch (Exception cleanupException)
            { Trace.TraceWarning($"Prepared output source cleanup failed: {cleanupException}"); }
        else if (!ReferenceEquals(source.VideoRoute, videoRoute))
            await InputRouteSwitch.ReleaseAsync(videoRoute);
        // The original exception is rethrown with its stack; the previous source is released only
        // after a successful switch.
        if (failure is not null)
            if (failure is Exception exception) ExceptionDispatchInfo.Capture(exception).Throw();
            else throw (Exception)failure;
        try { if (previous is not null) await previous.ReleaseAsync(true); }
        catch (Exception cleanupException)
        { Trace.TraceWarning($"Previous output source cleanup failed: {cleanupException}"); }
    }

    /// <summary>
    /// The disposed check after awaiting the worker covers a concurrent StopAsync that finished
    /// first. Cleanup errors are collected and thrown together after every step has run.
    /// </summary>
    public async Task StopAsync()
    {
        if (disposed) return;
        cancellation.Cancel();
        await worker;
        if (disposed) return;
        disposed = true;
        List<Exception> errors = [];
        try
        {
            try { Interlocked.Exchange(ref pending, null)?.Dispose(); }
            catch (Exception ex) { errors.Add(ex); }
            try { await source.ReleaseAsync(); }
            catch (Exception ex) { errors.Add(ex); }
            try { if (audioRoute is not null) await audioRoute.DisposeAsync(); }
            catch (Exception ex) { errors.Add(ex); }
            directImage.Dispose();
        }
        finally { cancellation.Dispose(); }
        if (errors.Count != 0) throw new AggregateException("Output cleanup failed.", errors);
    }

    /// <summary>
    /// Only one preview may be pending at a time; the worker completes it on its next pass with a
    /// copy of the frame.
    /// </summary>
    internal Task<byte[]> CapturePreviewAsync()
    {
        if (Volatile.Read(ref workerStopped) != 0)
            throw new InvalidOperationException(Error ?? "Output is not running.");
        var request = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (Interlocked.CompareExchange(ref previewRequest, request, null) != null)
            throw new InvalidOperationException("A preview is already pending.");
        // If the worker stopped between the first check above and the publication (its finally
        // block faulting any pending request), nothing would ever complete it — fault it here
        // instead of handing the caller an unobservable task.
        if (Volatile.Read(ref workerStopped) != 0 &&
            Interlocked.CompareExchange(ref previewRequest, null, request) == request)
            request.TrySetException(new InvalidOperationException(Error ?? "Output stopped."));
        return request.Task;
    }

    // Builds a snapshot from a direct video input frame scaled to the output mode.
    Snapshot CaptureDirectInput(VideoFrame frame) => new(directImage.Capture(frame, mode.Width, mode.Height));

    // Renders a tile's border and label strip, noting when its view is unavailable.
    static ScopeFrame RenderChrome(Size size, double labelHeight, string label, bool available)
    {
        // For a 640x360 tile with labelHeight 30, the label strip fills (1, 1, 638, 29) and the
        // label uses a 14.4-point font.
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawRectangle(Brushes.Black, new Pen(Brushes.SlateGray, 2), new Rect(size));
            if (!available)
                context.DrawText(Text("View unavailable", 13), new Point(10, labelHeight + 8));
            context.DrawRectangle(Brushes.DarkSlateGray, null,
                new Rect(1, 1, size.Width - 2, Math.Max(0, labelHeight - 1)));
            context.PushClip(new RectangleGeometry(
                new Rect(2, 1, size.Width - 4, Math.Max(1, labelHeight - 1))));
            context.DrawText(Text(label, Math.Max(8, labelHeight * 0.48)), new Point(8, 5));
            context.Pop();
        }
        return ScopeOutputCapture.Rasterize(visual, (int)size.Width, (int)size.Height);
    }

    /// <summary>
    /// White Segoe UI text at pixels-per-dip 1, matching the scale at which Rasterize renders the
    /// visual.
    /// </summary>
    static FormattedText Text(string text, double size)
        => new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), size, Brushes.White, 1);
}

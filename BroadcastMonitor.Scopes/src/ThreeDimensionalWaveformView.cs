/*
 * Keeps a rolling 15-second history of a video source and draws it as a rotatable 3D waterfall, in
 * one of three kinds: per-column waveform levels, the picture itself, or level histograms. Each
 * render holds a lock while it decides whether stored history must be cleared. It then samples the
 * frame into a new slice when the sampling interval has elapsed, and projects every stored slice
 * at a depth set by its age using the camera yaw, pitch and zoom. A grid raster and a
 * picture-history raster are cached under keys built from the camera and settings, so unchanged
 * layers are copied rather than redrawn. When GPU tracing is enabled and available, the slices are
 * passed through SetAnalysisTrace and the CPU buffer carries only the caption. UI handlers change
 * settings and bump revision counters, which the render reads with Interlocked to decide what to
 * rebuild.
 */
using System.Buffers;
using System.Numerics;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>Interactive rolling 3D waterfall for Waveform, picture, and counted-level Histogram history.</summary>
internal sealed class ThreeDimensionalWaveformView : RealtimeScopeView, IScopeControls
{
    /// <summary>
    /// Draws the grid lines and labels; its Percent is part of the grid cache key, so changing
    /// intensity rebuilds the grid raster.
    /// </summary>
    private readonly ScopeGridIntensity gridIntensity = new();
    private readonly CheckBox gpuToggle = new() { Content = "GPU rendering", IsChecked = true };
    /// <summary>
    /// Mirrors the checkbox; rendering uses the GPU only when this is set and GpuTraceAvailable is
    /// true.
    /// </summary>
    private bool gpuRendering = true;
    private readonly ComboBox selector = new() { MinWidth = 110 }; private readonly StackPanel options = new();
    private readonly WaveformWaterfallHistory history = new();
    /// <summary>
    /// Render holds this for the whole of RenderHistory, so the history, the cache fields and the
    /// revision bookkeeping are only read and written inside it.
    /// </summary>
    private readonly Lock historyLock = new();
    /// <summary>
    /// Batch buffer of occupied bin indices; when all 256 entries are filled, DrawBatch projects
    /// and draws them and the count restarts at zero.
    /// </summary>
    private readonly int[] projectionIndices = new int[256];
    /// <summary>
    /// Receives the projected screen segment for each index in projectionIndices, entry for entry.
    /// </summary>
    private readonly WaterfallSpan[] projectionSpans = new WaterfallSpan[256];
    private readonly IWaveformMode[] modes; private readonly TemporalScopeKind kind;
    private readonly ToggleButton countScale = ScopeToolbarIcons.CreateLogToggle("Logarithmic population scale", "Population scale: on = logarithmic, off = linear. Changing scale clears history.");
    private bool logarithmicCounts = true;
    /// <summary>
    /// Picture aspect the stored history was collected at; for the Picture kind a different aspect
    /// clears history.
    /// </summary>
    private double historyAspect;
    /// <summary>
    /// CPU raster of all past picture slices, reused while pictureRasterKey matches the current
    /// render.
    /// </summary>
    private byte[]? pictureHistoryPixels;
    /// <summary>
    /// Grid raster and its key; any change of size, camera, aspect, grid intensity, mode, split
    /// layout or count scale forces the grid to be redrawn.
    /// </summary>
    private byte[]? historyGridPixels; private (int size, double yaw, double pitch, double zoom, double aspect, int grids, string mode, (bool split, bool logarithmic)) historyGridKey;
    /// <summary>
    /// Includes the render time, which only stays the same while analysis is frozen, so in practice
    /// the picture cache hits only during a freeze with an unchanged camera and history.
    /// </summary>
    private (int size, long revision, double yaw, double pitch, double zoom, double aspect, double now) pictureRasterKey;
    private IWaveformMode mode; private IWaveformMode? historyMode;
    private readonly ComboBox layoutSelector = new() { ItemsSource = new[] { "Overlay", "Tiled" }, SelectedIndex = 0, MinWidth = 110 };
    private bool tiled;
    /// <summary>
    /// resetRevision is bumped from the UI, and historyRevision records the value last applied; the
    /// initial -1 makes the first render clear history.
    /// </summary>
    private long resetRevision; private long historyRevision = -1;
    /// <summary>
    /// cameraRevision is bumped on every drag step and reported as AdditionalFrameIdentity;
    /// historyAnalysisRevision is the frame analysis revision the history was built from.
    /// </summary>
    private long cameraRevision; private long historyAnalysisRevision;
    /// <summary>
    /// Clock time captured when analysis froze; it replaces the current time so slice ages stop
    /// advancing until the freeze ends.
    /// </summary>
    private double? frozenHistoryTime;
    /// <summary>
    /// Identifies the last frame that was sampled, so the same frame is never added twice;
    /// long.MinValue means nothing has been sampled yet.
    /// </summary>
    private long lastSequence = long.MinValue; private TimeSpan lastTimestamp;
    /// <summary>
    /// yaw and pitch are in radians, with pitch kept within ±1.3; zoom runs from 0.4 to 2; last is
    /// the drag anchor point in surface coordinates.
    /// </summary>
    private double yaw = .45, pitch = .4, zoom = 1; private Point last;

    /// <summary>
    /// Automation controls mirror the options panel: trace contrast and layout are offered only
    /// outside the Picture kind, and the count scale only for Histogram.
    /// </summary>
    IEnumerable<ScopeControl> IScopeControls.GetControls()
    {
        yield return ScopeControl.Choice<IWaveformMode>("mode", "Mode", selector, option => option.Id, option => option.DisplayName);
        yield return ScopeControl.Toggle("gpu-rendering", "GPU rendering", gpuToggle);
        yield return gridIntensity.AutomationControl();
        if (kind != TemporalScopeKind.Picture) yield return traceContrast.AutomationControl();
        if (kind != TemporalScopeKind.Picture)
            yield return ScopeControl.IndexedChoice("layout", "Component layout", layoutSelector, "overlay", "tiled");
        if (kind == TemporalScopeKind.Histogram)
            yield return ScopeControl.ToggleChoice("count-scale", "Population scale", countScale, new ScopeControlChoice("linear", "Linear"), new ScopeControlChoice("logarithmic", "Logarithmic"), true);
        yield return ScopeControl.BoundedNumber("zoom", "Zoom", () => zoom, value => { zoom = value; InvalidateRender(); }, .4, 2, .05, "×");
        // Yaw is exposed in degrees and stored in radians; for example, 90° becomes about 1.571
        // rad.
        yield return ScopeControl.BoundedNumber("camera-yaw", "Camera yaw", () => yaw * 180 / Math.PI, value => { yaw = value * Math.PI / 180; InvalidateRender(); }, -360, 360, 5, "°");
        // Bounds are the ±1.3 rad pitch limit converted to degrees (about ±74.5°), and the setter
        // clamps again after converting.
        yield return ScopeControl.BoundedNumber("camera-pitch", "Camera pitch", () => pitch * 180 / Math.PI, value => { pitch = Math.Clamp(value * Math.PI / 180, -1.3, 1.3); InvalidateRender(); }, -1.3 * 180 / Math.PI, 1.3 * 180 / Math.PI, 5, "°");
        yield return ScopeControl.Action("reset-camera", "Reset camera", ResetCamera);
        yield return ScopeControl.Action("clear-history", "Clear history", ClearHistory);
    }

    public ThreeDimensionalWaveformView(ProductEdition edition = ProductEdition.Syrono, TemporalScopeKind kind = TemporalScopeKind.Waveform)
    {
        this.kind = kind;
        // Each kind chooses its own mode list; Waveform keeps only the ordered modes that
        // EditionPolicy allows for the edition.
        modes = kind switch
        {
            TemporalScopeKind.Picture => [new PictureHistoryMode("rgb", "RGB"), new PictureHistoryMode("luma", "Y′"), new PictureHistoryMode("luminance", "Y (linear luminance)")],
            TemporalScopeKind.Histogram => TemporalScopeAnalysis.HistogramModes(edition),
            _ => WaveformModes.CreateOrdered().Where(candidate => EditionPolicy.AllowsMode(edition, candidate.Id)).ToArray()
        };
        // An empty mode list means nothing can be drawn, so construction fails instead of leaving
        // mode unset.
        if (modes.Length == 0) throw new InvalidOperationException("3D Waveform requires a licensed edition.");
        mode = modes[0]; selector.ItemsSource = modes; selector.DisplayMemberPath = "DisplayName"; selector.SelectedIndex = 0; PreserveAspectRatio = true;
        // Switching mode does not clear history here; the next render sees that historyMode
        // differs and clears it then.
        selector.SelectionChanged += (_, _) => { mode = (IWaveformMode)selector.SelectedItem; InvalidateRender(); };
        var description = kind switch
        {
            TemporalScopeKind.Picture => "X/Y: picture position (source aspect preserved) · Depth: age\nLive picture at age zero on every render, with two 192×128 history snapshots per second emerging smoothly from behind it. Thin shaded edges remain visible from the side; the timing grid sits beneath the pictures. Depth is time, not brightness or scene distance.",
            TemporalScopeKind.Histogram => "X: component level · Y: sampled-pixel population (%) · Depth: age\n192 level bins, up to ten slices per second. Count scale is fixed population percentage; changing it clears history.",
            _ => "X: picture position · Y: component level · Depth: age\n192×128 bins · up to ten slices per second. Source sampling targets about 96,000 pixels.",
        };
        options.Children.Add(new TextBlock
        {
            Text = $"Rolling 15-second history · grids beneath geometry\n{description}\nDrag to rotate · wheel to zoom · double-click to reset camera.\nSamples fade from {(kind == TemporalScopeKind.Histogram ? "80%" : "100%")} to 10% opacity. Freeze pauses collection; resume expires old history. Object selection holds its layer at age zero; mask edits and Resume reset selected history.",
            TextWrapping = TextWrapping.Wrap
        });
        var reset = new Button { Content = "Reset camera", Margin = new Thickness(0, 4, 0, 4) };
        reset.Click += (_, _) => ResetCamera();
        var clear = new Button { Content = "Clear history" };
        clear.Click += (_, _) => ClearHistory();
        options.Children.Add(reset); options.Children.Add(clear);
        // Index 1 is "Tiled"; split lanes are used only when the mode also has more than one lane.
        layoutSelector.SelectionChanged += (_, _) => { tiled = layoutSelector.SelectedIndex == 1; InvalidateRender(); };
        if (kind != TemporalScopeKind.Picture) options.Children.Add(ScopeOptionsLayout.Section("Component layout", layoutSelector));
        if (kind == TemporalScopeKind.Histogram)
        {
            // Stored histogram slices were computed with the old scale, so both toggle directions
            // clear history rather than mix scales.
            countScale.Checked += (_, _) => { logarithmicCounts = true; ClearHistory(); };
            countScale.Unchecked += (_, _) => { logarithmicCounts = false; ClearHistory(); };
            options.Children.Add(ScopeOptionsLayout.Section("Population scale", countScale));
        }
        traceContrast.Changed += InvalidateRender;
        options.Children.Add(kind == TemporalScopeKind.Picture ? ScopeOptionsLayout.Section("Trace", gridIntensity.Control) : ScopeOptionsLayout.Section("Trace", gridIntensity.Control, traceContrast.Control));
        gpuToggle.ToolTip = "GPU projection and blending. Native sample analysis stays on the CPU; raster capture/export and unavailable GPU paths use CPU drawing.";
        // Turning the GPU back on also retries the GPU trace path; turning it off only stops its
        // use.
        gpuToggle.Checked += (_, _) => { gpuRendering = true; RetryGpuTrace(); };
        gpuToggle.Unchecked += (_, _) => gpuRendering = false;
        options.Children.Add(ScopeOptionsLayout.Section("Performance", gpuToggle));
        ObserveRenderSettings(selector, options);
        // Wheel zoom is multiplicative, 1.1 per step and clamped; for example, zoom 1 after three
        // steps becomes 1.331.
        WheelShortcuts.Zoom = steps => { zoom = Math.Clamp(zoom * Math.Pow(1.1, steps), .4, 2); InvalidateRender(); };
        OutputSurface.ToolTip = ScopeName + " · 15-second history · drag to rotate · wheel to zoom · double-click to reset camera";
        // A double-click resets the camera; a single press records the anchor and captures the
        // mouse so the drag keeps its moves outside the surface.
        OutputSurface.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) ResetCamera(); else { last = e.GetPosition(OutputSurface); OutputSurface.CaptureMouse(); } e.Handled = true; };
        // Each pixel of drag turns the camera 0.01 rad, so 100 px right adds 1 rad of yaw, and
        // IEEERemainder keeps yaw within ±π; the camera revision is bumped instead of calling
        // InvalidateRender.
        OutputSurface.MouseMove += (_, e) => { if (!OutputSurface.IsMouseCaptured) return; var p = e.GetPosition(OutputSurface); yaw = Math.IEEERemainder(yaw + (p.X - last.X) * .01, Math.Tau); pitch = Math.Clamp(pitch + (p.Y - last.Y) * .01, -1.3, 1.3); last = p; Interlocked.Increment(ref cameraRevision); };
        OutputSurface.MouseLeftButtonUp += (_, e) => { OutputSurface.ReleaseMouseCapture(); e.Handled = true; };
    }

    private string ScopeName => kind switch { TemporalScopeKind.Picture => "3D Picture", TemporalScopeKind.Histogram => "3D Histogram", _ => "3D Waveform" };
    private void ResetCamera() { yaw = .45; pitch = .4; zoom = 1; InvalidateRender(); }
    /// <summary>
    /// Only bumps the revision; the history itself is cleared on the next render, under the lock.
    /// </summary>
    private void ClearHistory() { Interlocked.Increment(ref resetRevision); InvalidateRender(); }
    public override FrameworkElement PrimarySelector => selector;
    public override FrameworkElement OptionsElement => options;
    /// <summary>
    /// The output is always a square of side min(width, height), so the aspect ratio is fixed at 1.
    /// </summary>
    public override double DisplayAspectRatio => 1;
    protected override VideoPixelFormat? RequestedFormat => null;
    protected override long AdditionalFrameIdentity => Interlocked.Read(ref cameraRevision);
    /// <summary>
    /// A new source invalidates the history, which is cleared on the next render.
    /// </summary>
    public override void SetSource(SharedFrameSource? value) { Interlocked.Increment(ref resetRevision); base.SetSource(value); }
    /// <summary>
    /// Numbers are written with the invariant culture so RestoreSettings can parse them on any
    /// locale.
    /// </summary>
    public override IReadOnlyDictionary<string, string> CaptureSettings()
    {
        var settings = new Dictionary<string, string>
        {
            ["gpuRendering"] = gpuRendering.ToString(), ["gridIntensity"] = gridIntensity.Setting,
            ["mode"] = mode.Id, ["yaw"] = yaw.ToString(CultureInfo.InvariantCulture),
            ["pitch"] = pitch.ToString(CultureInfo.InvariantCulture), ["zoom"] = zoom.ToString(CultureInfo.InvariantCulture)
        };
        if (kind != TemporalScopeKind.Picture) settings["traceContrast"] = traceContrast.Setting;
        if (kind != TemporalScopeKind.Picture) settings["layout"] = tiled ? "Tiled" : "Overlay";
        if (kind == TemporalScopeKind.Histogram) settings["countScale"] = logarithmicCounts ? "Logarithmic" : "Linear";
        return settings;
    }
    public override void RestoreSettings(IReadOnlyDictionary<string, string> settings)
    {
        gridIntensity.Restore(settings);
        traceContrast.Restore(settings);
        if (settings.TryGetValue("gpuRendering", out var gpu) && bool.TryParse(gpu, out var enabled)) gpuToggle.IsChecked = enabled;
        if (settings.TryGetValue("mode", out var selected))
        {
            // Maps alternate spellings to mode ids; the lookup below then accepts either an id or
            // a display name, and unknown values leave the selection unchanged.
            selected = selected switch { "RGB" => "rgb", "Linear luminance" => "luminance", "Y′" => "luma", "Y′ (Color)" => "luma-color", _ => selected };
            if (modes.FirstOrDefault(candidate => candidate.Id == selected || candidate.DisplayName == selected) is { } sourceMode) selector.SelectedItem = sourceMode;
        }
        if (kind == TemporalScopeKind.Histogram && settings.TryGetValue("countScale", out var countScaleMode)
            && countScaleMode is "Logarithmic" or "Linear")
            countScale.IsChecked = countScaleMode == "Logarithmic";
        // Only "Overlay" or "Tiled" match the selector items; other values are ignored.
        if (settings.TryGetValue("layout", out var layout) && layoutSelector.Items.Contains(layout)) layoutSelector.SelectedItem = layout;
        // Parsed values are clamped into range, while missing, unparsable or non-finite values
        // keep the current setting; stored yaw may span ±2π, wider than the ±π that dragging
        // produces.
        yaw = Finite("yaw", yaw, -Math.Tau, Math.Tau);
        pitch = Finite("pitch", pitch, -1.3, 1.3);
        zoom = Finite("zoom", zoom, .4, 2);
        InvalidateRender();
        double Finite(string key, double fallback, double min, double max) =>
            settings.TryGetValue(key, out var raw) && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value)
                ? Math.Clamp(value, min, max) : fallback;
    }
    protected override string PerformanceKind => "3D " + kind;

    /// <summary>
    /// Current time in seconds from the high-resolution stopwatch; slice ages are differences of
    /// these values.
    /// </summary>
    protected override ScopeFrame Render(VideoFrame frame, int targetWidth, int targetHeight)
    {
        using var scope = historyLock.EnterScope();
        return RenderHistory(frame, targetWidth, targetHeight, (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency);
    }

    private ScopeFrame RenderHistory(VideoFrame frame, int targetWidth, int targetHeight, double now)
    {
        var selectedMode = mode;
        var pictureAspect = double.IsFinite(frame.DisplayAspectRatio) && frame.DisplayAspectRatio > 0 ? frame.DisplayAspectRatio : 1;
        var split = tiled && selectedMode.LaneCount > 1;
        var revision = Interlocked.Read(ref resetRevision);
        // History restarts when the mode, reset revision or analysis revision changes, when
        // timestamps run backwards, or, for pictures, when the aspect changes, because old slices
        // would not match the new geometry.
        if (!ReferenceEquals(historyMode, selectedMode) || historyRevision != revision || historyAnalysisRevision != frame.AnalysisRevision || frame.Timestamp < lastTimestamp
            || kind == TemporalScopeKind.Picture && historyAspect != pictureAspect)
        { history.Clear(); historyAspect = pictureAspect; historyMode = selectedMode; historyRevision = revision; lastSequence = long.MinValue; historyAnalysisRevision = frame.AnalysisRevision; frozenHistoryTime = null; }
        // The first frozen render records the time, and later frozen renders reuse it; leaving the
        // freeze restores the live clock, so old slices then age out.
        if (frame.IsAnalysisFrozen) frozenHistoryTime ??= now;
        else frozenHistoryTime = null;
        if (frozenHistoryTime is { } frozen) now = frozen;
        // Pictures are sampled twice a second and other kinds ten times a second.
        var sampleInterval = kind == TemporalScopeKind.Picture ? .5 : .1;
        var weighted = selectedMode.UsesWeightedColor && kind != TemporalScopeKind.Histogram;
        var needsSample = history.NeedsSample(now, sampleInterval);
        // The live picture is computed on every render with signal, not just on sampling renders,
        // because it is drawn at age zero each time.
        var currentPicture = kind == TemporalScopeKind.Picture && frame.HasSignal ? TemporalScopeAnalysis.Picture(frame, selectedMode) : null;
        // A slice is added only when one is due and the frame differs by sequence or timestamp
        // from the one last sampled.
        if (frame.HasSignal && needsSample && (frame.Sequence != lastSequence || frame.Timestamp != lastTimestamp))
        {
            var snapshot = kind switch
            {
                TemporalScopeKind.Picture => currentPicture,
                TemporalScopeKind.Histogram => TemporalScopeAnalysis.Histogram(frame, selectedMode, logarithmicCounts),
                _ => Analyze(frame, selectedMode),
            };
            history.Add(now, snapshot, weighted, sampleInterval, kind == TemporalScopeKind.Histogram);
            lastSequence = frame.Sequence; lastTimestamp = frame.Timestamp;
        }
        // The output is square, with its side clamped between 1 and 2048 pixels.
        var size = Math.Clamp(Math.Min(targetWidth, targetHeight), 1, 2048);
        var output = ScopeFrame.Rent(size, size, 1, frame.Sequence, frame.Timestamp, frame.HasSignal);
        var pixels = output.WritableBuffer; Array.Clear(pixels, 0, size * size * 4);
        var cy = Math.Cos(yaw); var sy = Math.Sin(yaw); var cp = Math.Cos(pitch); var sp = Math.Sin(pitch);
        const int binCount = WaveformWaterfallHistory.Columns * WaveformWaterfallHistory.Levels;
        // Unit-cube coordinates map to pixels at 0.52 of the side times zoom; for example, size
        // 800 at zoom 1 gives 416 pixels per unit.
        var scale = size * .52 * zoom;
        var ages = history.Slices.Select(slice => slice.Time).ToArray();
        // Takes the median spacing between consecutive slice times, counting only gaps in (0,
        // 0.25] s, and falls back to 0.1 s when there are none.
        var intervals = ages.Zip(ages.Skip(1), (a, b) => b - a).Where(interval => interval > 0 && interval <= .25).Order().ToArray();
        // Depth spans 15 s over one unit, so a gap is interval/15 deep; dividing by 60 makes each
        // slab half as thick as the gap, for example 0.1 s giving ±0.00167.
        var halfDepth = (intervals.Length == 0 ? .1 : intervals[intervals.Length / 2]) / 60;
        // Weighted-colour modes draw a single lane, coloured from the density planes instead of
        // per component.
        var lanes = selectedMode.UsesWeightedColor ? 1 : selectedMode.LaneCount;
        // Pictures are squashed vertically by their aspect, for example 16:9 giving 0.5625, so the
        // picture keeps its shape on the square floor.
        var verticalScale = kind == TemporalScopeKind.Picture ? 1 / Math.Max(.01, pictureAspect) : 1;
        var projector = new WaterfallProjector(size, yaw, pitch, zoom, lanes, split, selectedMode is HueWidthWaveformMode, verticalScale);
        var histogramBars = kind == TemporalScopeKind.Histogram ? new HistogramBarRenderer(size, yaw, pitch, zoom, selectedMode, split) : null;
        // Draw order follows the sign of cos(yaw), so turning the camera past ±90° reverses the
        // traversal of the slices.
        var newestFirst = cy >= 0 ? history.Slices : history.Slices.Reverse();
        var pictureKey = (size, history.Revision, yaw, pitch, zoom, pictureAspect, now);
        bool usePictureCache = kind == TemporalScopeKind.Picture && pictureHistoryPixels is not null && pictureRasterKey == pictureKey;
        bool useGpu = gpuRendering && GpuTraceAvailable, useGpuPictures = kind == TemporalScopeKind.Picture && useGpu;
        var gridKey = (size, yaw, pitch, zoom, pictureAspect, gridIntensity.Percent, selectedMode.Id, (split, logarithmicCounts));
        // The grid is drawn into the output buffer, copied into its own array and the buffer is
        // cleared, so it costs nothing while the key is unchanged.
        if (historyGridPixels is null || historyGridKey != gridKey)
        {
            // Rotates about the vertical axis by yaw and then about the horizontal axis by pitch,
            // after applying the vertical picture scale to y.
            void Rot(double x, double y, double z, out double dx, out double dy, out double dz)
            { dx = x * cy + z * sy; double dz0 = -x * sy + z * cy; dy = y * verticalScale * cp - dz0 * sp; dz = y * verticalScale * sp + dz0 * cp; }
            void Line(double x, double y, double z, double xx, double yy, double zz)
            {
                Rot(x, y, z, out var startX, out var startY, out _); Rot(xx, yy, zz, out var endX, out var endY, out _);
                // The screen centre sits at 0.5 of the width and 0.51 of the height, with y
                // flipped so positive levels go up.
                gridIntensity.Line(pixels, size, size, (int)Math.Round(size * .5 + startX * scale), (int)Math.Round(size * .51 - startY * scale), (int)Math.Round(size * .5 + endX * scale), (int)Math.Round(size * .51 - endY * scale), 60, 70, 60, 150);
            }
            void Text(double x, double y, double z, string text)
            { Rot(x, y, z, out var bx, out var by, out _); gridIntensity.Text(pixels, size, size, (int)Math.Round(size * .5 + bx * scale) + 4, (int)Math.Round(size * .51 - by * scale) + 2, text, size >= 600 ? 2 : 1); }
            // Split lanes each get one range label, while the overlay gets three tick labels at 0,
            // 50 and 100 % of the level axis.
            if (kind == TemporalScopeKind.Histogram)
                for (int lane = split ? lanes : 1, i = 0; i < lane; i++)
                    for (int percent = 0; percent <= (split ? 0 : 2); percent++)
                    {
                        // This value is used as the x position: split labels sit near each lane's
                        // left edge, and overlay labels at x = -0.5, 0 and 0.5.
                        double z = split ? (i + .25) / lane - .5 : percent / 2.0 - .5;
                        bool hue = selectedMode.Id == "hue" || selectedMode.Id == "hsv" && i == 0;
                        bool chroma = selectedMode.Id is "cb" or "cr" || selectedMode.Id == "ycrcb" && i > 0;
                        // Hue lanes are labelled in degrees, chroma lanes in signed units around
                        // zero, and everything else in percent.
                        string unit = split ? hue ? "0–360°" : chroma ? "−0.5…+0.5" : "0–100%" : selectedMode.Id == "hsv" ? $"{percent * 180}° / {percent * 50}%" : hue ? $"{percent * 180}°" : chroma ? $"{percent / 2.0 - .5:+0.##;-0.##;0}" : $"{percent * 50}%";
                        Text(z, -.59, .5, unit);
                    }
            if (split)
            {
                string[] laneLabels = selectedMode.Id switch { "rgb" => ["R′", "G′", "B′"], "yrgb" => ["Y′", "R′", "G′", "B′"], "ycrcb" => ["Y′", "Cr", "Cb"], "hsv" => ["Hue (°)", "Saturation (%)", "Value (%)"], _ => ["Y′ (%)", "Hue (°) / chroma width"] };
                for (int i = 0; i < laneLabels.Length; i++) Text((i + .05) / laneLabels.Length - .5, -.54, .5, laneLabels[i]);
            }
            // Age lines every 5 s: age 0 lies at the front (z = 0.5) and 15 s at the back (z =
            // -0.5).
            for (int age = 0; age <= 15; age += 5) { Line(-.5, -.5, .5 - age / 15.0, .5, -.5, .5 - age / 15.0); Text(.5, -.5, .5 - age / 15.0, $"{age}s"); }
            Line(-.5, -.5, -.5, -.5, -.5, .5); Line(.5, -.5, -.5, .5, -.5, .5);
            // Picture history has no level axis, so only the other kinds get the five horizontal
            // level lines.
            for (int grid = 0; kind != TemporalScopeKind.Picture && grid <= 4; grid++)
            {
                double level = grid / 4.0 - .5; Line(-.5, level, .5, .5, level, .5);
                // A log grid label is (100^(g/4) − 1)/99 × 100 %: grid 1 gives 2.2 %, grid 2 gives
                // 9.1 % and grid 4 gives 100 %.
                Text(-.5, level, .5, kind == TemporalScopeKind.Histogram ? logarithmicCounts ? $"{(Math.Pow(100, grid / 4.0) - 1) / 99 * 100:0.#}%" : $"{grid * 25}%" : selectedMode is HueWidthWaveformMode ? $"{grid * 25}% / {grid * 90}°" : selectedMode.GridLabels[4 - grid]);
            }
            historyGridPixels = pixels.AsSpan(0, size * size * 4).ToArray(); historyGridKey = gridKey; Array.Clear(pixels, 0, size * size * 4);
        }
        // For waveforms and histograms the grid sits under the traces; for pictures it is blended
        // in later, only where the pictures leave coverage.
        if (!useGpu && kind != TemporalScopeKind.Picture) historyGridPixels.CopyTo(pixels, 0);
        if (!useGpu && usePictureCache)
            pictureHistoryPixels!.CopyTo(pixels, 0);
        else if (!useGpu)
        {
            foreach (var slice in newestFirst)
            {
                // The slice taken at this exact time is the live picture, which is drawn
                // separately below.
                if (kind == TemporalScopeKind.Picture && slice.Time == now) continue;
                // Opacity falls linearly with age to 10 %, from 100 % (80 % for histograms),
                // before the tone curve; for example, a 7.5 s waveform slice gives 0.55.
                var alpha = (byte)Math.Round(255 * TraceToneCurve.Map(kind == TemporalScopeKind.Histogram ? .8 - .7 * Math.Clamp((now - slice.Time) / 15, 0, 1) : 1 - .9 * Math.Clamp((now - slice.Time) / 15, 0, 1), kind == TemporalScopeKind.Picture ? 0 : TraceContrastPercent));
                if (kind == TemporalScopeKind.Picture)
                {
                    TemporalScopeAnalysis.DrawPicture(pixels, size, slice.Density, .5 - Math.Clamp((now - slice.Time) / 15, 0, 1), alpha,
                        yaw, pitch, zoom, Math.Max(.01, pictureAspect));
                    continue;
                }
                // The slab spans the slice's depth ± halfDepth, clamped to the cube.
                var low = Math.Clamp(.5 - Math.Clamp((now - slice.Time) / 15, 0, 1) - halfDepth, -.5, .5);
                var high = Math.Clamp(.5 - Math.Clamp((now - slice.Time) / 15, 0, 1) + halfDepth, -.5, .5);
                if (kind == TemporalScopeKind.Histogram && histogramBars is not null)
                {
                    histogramBars.Draw(pixels, slice.Bars!, low, high, alpha);
                    continue;
                }
                // Fill count of projectionIndices for the current batch.
                int length = 0;
                void DrawBatch()
                {
                    projector.Project(new ReadOnlySpan<int>(projectionIndices, 0, length), projectionSpans.AsSpan(0, length), low, high);
                    for (int computeIndex = 0; computeIndex < length; computeIndex++)
                    {
                        // Indices are lane × binCount + bin, so division gives the lane and the
                        // remainder gives the bin.
                        var lane = projectionIndices[computeIndex] / binCount;
                        var bin = projectionIndices[computeIndex] % binCount;
                        // Brightness starts at 140 and rises 20 per counted sample; weighted modes
                        // read their counts from plane 3.
                        var brightness = kind == TemporalScopeKind.Picture ? (byte)255 : (byte)TraceToneCurve.Byte(140 + slice.Density[(weighted ? 3 : lane) * binCount + bin] * 20, TraceContrastPercent);
                        var (blue, green, red) = TraceColor(selectedMode, lane, slice.Density, bin, brightness, kind == TemporalScopeKind.Histogram);
                        var span = projectionSpans[computeIndex];
                        // With several lanes, segments add into each other so overlapping
                        // components mix; a single lane draws with Raster.Line.
                        if (lanes > 1) AddLayer(pixels, size, span.Ax, span.Ay, span.Bx, span.By, blue, green, red, alpha);
                        else Raster.Line(pixels, size, size, span.Ax, span.Ay, span.Bx, span.By, blue, green, red, alpha);
                    }
                }
                // Each set bit in the occupancy words marks a non-empty bin; the lowest set bit is
                // read, then cleared by occupied & (occupied − 1).
                for (int word = 0; word < slice.Occupied.Length; word++)
                {
                    var occupied = slice.Occupied[word];
                    while (occupied != 0)
                    {
                        projectionIndices[length++] = word * 64 + BitOperations.TrailingZeroCount(occupied);
                        occupied &= occupied - 1;
                        if (length == projectionIndices.Length) { DrawBatch(); length = 0; }
                    }
                }
                if (length > 0) DrawBatch();
            }
            // The finished picture-history raster is stored with its key for reuse by later
            // renders.
            if (kind == TemporalScopeKind.Picture)
            {
                if (pictureHistoryPixels is null || pictureHistoryPixels.Length != size * size * 4) pictureHistoryPixels = new byte[size * size * 4];
                Array.Copy(pixels, pictureHistoryPixels, pictureHistoryPixels.Length);
                pictureRasterKey = pictureKey;
            }
        }
        if (!useGpuPictures && currentPicture is not null)
        {
            // When cos(yaw) is negative the live picture is drawn into an empty buffer first and
            // the cached history is composited over it, reversing the layer order for the reversed
            // view.
            if (cy < 0) Array.Clear(pixels, 0, size * size * 4);
            DrawPictureSlice(new WaveformWaterfallHistory.Slice(now, currentPicture, Array.Empty<ulong>(), null));
            if (cy < 0) TemporalScopeAnalysis.CompositeHistory(pixels, pictureHistoryPixels!);

            void DrawPictureSlice(WaveformWaterfallHistory.Slice slice)
            {
                // The live slice is at time now, so its age is 0 and it is drawn at the front with
                // full fade opacity.
                var age = Math.Clamp((now - slice.Time) / 15, 0, 1);
                var alpha = (byte)Math.Round(255 * TraceToneCurve.Map(1 - .9 * age, 0));
                TemporalScopeAnalysis.DrawPicture(pixels, size, slice.Density, .5 - age, alpha, yaw, pitch, zoom, Math.Max(.01, pictureAspect));
            }
        }
        if (kind == TemporalScopeKind.Picture && !useGpuPictures)
        {
            for (int i = 0; i < size * size * 4; i += 4)
            {
                // The grid shows through in proportion to missing picture coverage: alpha 255
                // hides it, alpha 0 adds it in full, and every pixel is then made opaque.
                var lineMix = 255 - pixels[i + 3];
                for (int channel = 0; channel < 3; channel++) pixels[i + channel] = (byte)Math.Min(255, pixels[i + channel] + historyGridPixels[i + channel] * lineMix / 255);
                pixels[i + 3] = 255;
            }
        }
        ScopeText.Draw(pixels, size, size, 8, 8, ScopeName + " · " + selectedMode.DisplayName + " · 15s · " + (kind == TemporalScopeKind.Histogram ? "X: component · Y: population · Z: age" : kind == TemporalScopeKind.Picture ? "X/Y: picture · Z: age" : "X: picture · Y: component · Z: age"));
        // On the GPU path the slices, live picture and grid raster go into the trace settings, and
        // the CPU buffer holds only the caption.
        if (useGpuPictures)
        {
            var sortedSlices = history.Slices.ToArray();
            SetAnalysisTrace(output, frame, new GpuTraceSettings(false, false, true, false, false, false, 1, 100, false, false, 0, 0, 0, 1, 0, 0,
                -1, 0, false, 0, false, 33, 67, -1, -1, false, false, false, false, null, 1,
                null, false, false, false, null, false, new GpuPictureHistorySettings(sortedSlices, currentPicture, now, yaw, pitch, zoom, Math.Max(.01, pictureAspect), historyGridPixels)));
        }
        else if (useGpu)
        { var sortedSlices = history.Slices.ToArray();
            SetAnalysisTrace(output, frame, new GpuTraceSettings(false, false, true, false, false, false, 1, 100, false, false, 0, 0, 0, 1, 0, 0,
                -1, 0, false, 0, false, 33, 67, -1, -1, false, false, false, false, null, 1,
                null, false, false, false, null, false, null, new GpuTemporalHistorySettings(sortedSlices, selectedMode,
                kind == TemporalScopeKind.Histogram, split, now, halfDepth, yaw, pitch, zoom, historyGridPixels, TraceContrastPercent))); }
        return output;
    }

    /// <summary>
    /// Histograms in weighted modes are grey; other weighted modes take red, green and blue from
    /// density planes 0 to 2, scaled by brightness, so red 200 at brightness 128 gives 100.
    /// </summary>
    internal static (byte blue, byte green, byte red) TraceColor(IWaveformMode mode, int lane, byte[] density, int bin, byte brightness, bool histogram = false)
    {
        if (histogram && mode.UsesWeightedColor) return (brightness, brightness, brightness);
        if (mode.UsesWeightedColor)
        {
            const int planeSamples = WaveformWaterfallHistory.Columns * WaveformWaterfallHistory.Levels;
            int red = density[bin], green = density[planeSamples + bin], blue = density[2 * planeSamples + bin];
            // Hue and saturation modes collapse the colour to its largest channel as grey.
            if (mode.Id is "hue" or "saturation") red = green = blue = Math.Max(red, Math.Max(green, blue));
            return ((byte)(blue * brightness / 255), (byte)(green * brightness / 255), (byte)(red * brightness / 255));
        }
        return mode.TraceColors[lane] switch
        {
            ScopeTraceColor.Red or ScopeTraceColor.PureRed => (0, 0, brightness),
            ScopeTraceColor.Green or ScopeTraceColor.PureGreen => (0, brightness, 0),
            ScopeTraceColor.Blue or ScopeTraceColor.PureBlue => (brightness, 0, 0),
            _ => (brightness, brightness, brightness),
        };
    }

    /// <summary>
    /// Bresenham line with both endpoints included, drawing each pixel additively through
    /// AddTracePixel.
    /// </summary>
    private static void AddLayer(byte[] pixels, int size, int ax, int ay, int bx, int by, byte blue, byte green, byte red, byte alpha)
    {
        var dx = Math.Abs(bx - ax); var sx = ax < bx ? 1 : -1; var dy = -Math.Abs(by - ay); var sy = ay < by ? 1 : -1; var error = dx + dy;
        while (true)
        {
            AddTracePixel(pixels, size, ax, ay, blue, green, red, alpha);
            if (ax == bx && ay == by) break;
            var doubled = 2 * error;
            if (doubled >= dy) { error += dy; ax += sx; }
            if (doubled <= dx) { error += dx; ay += sy; }
        }
    }

    internal static void AddTracePixel(byte[] pixels, int size, int x, int y, byte blue, byte green, byte red, byte alpha)
    {
        // The unsigned casts reject negative coordinates and coordinates at or beyond size in one
        // comparison.
        if ((uint)x >= (uint)size || (uint)y >= (uint)size) return;
        int i = (y * size + x) * 4;
        // Channels are added with alpha scaling and saturate at 255, and the pixel is marked
        // opaque.
        pixels[i] = (byte)Math.Min(255, pixels[i] + blue * alpha / 255);
        pixels[i + 1] = (byte)Math.Min(255, pixels[i + 1] + green * alpha / 255);
        pixels[i + 2] = (byte)Math.Min(255, pixels[i + 2] + red * alpha / 255);
        pixels[i + 3] = 255;
    }

    /// <summary>
    /// Bins samples into lane-major planes of 128 levels by 192 columns, at index (lane × 128 +
    /// level) × 192 + column, with each count saturating at 255.
    /// </summary>
    internal static byte[] Analyze(VideoFrame frame, IWaveformMode reader, bool simd = true)
    {
        const int binsPerLane = WaveformWaterfallHistory.Columns * WaveformWaterfallHistory.Levels;
        var density = new byte[binsPerLane * reader.PlaneCount];
        var weights = reader.UsesWeightedColor ? new int[density.Length] : null;
        Span<WaveformSample> samples = stackalloc WaveformSample[4];
        // The stride is chosen so about 96,000 pixels are sampled: 1920×1080 gives ceil(√21.6) =
        // 5, or 384×216 = 82,944 samples.
        int step = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(frame.Width * (double)frame.Height / 96_000)));
        // The vector paths apply only to RGB parade and luminance modes, and only for pixel
        // formats the transform supports.
        bool simdApplies = simd && reader is RgbParadeWaveformMode && LuminanceTransform.SupportsSimd(frame.PixelFormat);
        bool lumaApplies = simd && reader is LuminanceWaveformMode && LuminanceTransform.SupportsSimd(frame.PixelFormat);
        var simdTransform = simdApplies | lumaApplies ? LuminanceTransform.For(frame) : null;
        // V210 groups hold 6 pixels and other formats 8.
        int groupWidth = frame.PixelFormat == VideoPixelFormat.V210 ? 6 : 8;
        for (int y = 0; y < frame.Height; y += step)
        {
            // Group currently loaded into the vectors; -1 forces a load on the first pixel of each
            // row.
            int simdGroup = -1;
            Vector256<int> red = default, green = default, blue = default, luma = default;
            var row = frame.Pixels.Slice(y * frame.RowBytes, frame.RowBytes);
            for (int x = 0; x < frame.Width; x += step)
            {
                if (frame.SampleMask is not null && !frame.SampleMask.Includes(x, y)) continue;
                int count;
                int group = x / groupWidth, groupStart = group * groupWidth;
                // Only whole groups inside the frame width use the vector path; tail pixels fall
                // back to ReadSamples.
                if (simdTransform is not null && groupStart + groupWidth <= frame.Width)
                {
                    if (simdGroup != group)
                    {
                        if (frame.PixelFormat == VideoPixelFormat.V210)
                        {
                            if (lumaApplies) luma = simdTransform.ReadV210PlotBatch(row, group, out red, out green, out blue);
                            else simdTransform.ReadV210Rgb(row, group, out red, out green, out blue);
                        }
                        else if (lumaApplies)
                            luma = simdTransform.ReadEightPlotBatch(row, groupStart, frame.PixelFormat, out red, out green, out blue);
                        else
                            simdTransform.ReadEightRgb(row, groupStart, frame.PixelFormat, out red, out green, out blue);
                        simdGroup = group;
                    }
                    int offset = x - groupStart;
                    // The luma vector carries levels on a 1 << 15 scale and produces a single
                    // lane-0 sample.
                    if (lumaApplies) { samples[0] = new WaveformSample(Vector256.GetElement(luma, offset), 1 << 15, 0, 1); count = 1; }
                    else
                    {
                        samples[0] = new WaveformSample(Vector256.GetElement(red, offset), simdTransform.Scale, 0, 1);
                        samples[1] = new WaveformSample(Vector256.GetElement(green, offset), simdTransform.Scale, 1, 1);
                        samples[2] = new WaveformSample(Vector256.GetElement(blue, offset), simdTransform.Scale, 2, 1);
                        count = 3;
                    }
                }
                else count = reader.ReadSamples(frame, x, y, samples);
                // Columns are proportional to x; for example, x = 960 of 1920 gives column 96.
                int column = (int)(x * 192L / Math.Max(1, frame.Width));
                for (int i = 0; i < count; i++)
                {
                    var sample = samples[i];
                    // Levels map to bins 0 to 127 by level × 127 / scale, so half the scale gives
                    // 63.
                    int bin = (int)Math.Clamp(sample.Level * 127L / Math.Max(1, sample.Scale), 0, 127);
                    int index = (sample.Lane * 128 + bin) * 192 + column;
                    if (weights is not null) weights[index] += sample.Weight;
                    else if (reader is HueWidthWaveformMode hueWidth && sample.Lane == 0)
                    {
                        ComponentReader.RgbNative(frame, x, y, out int r, out int g, out int b, out _);
                        ScopeCalculations.Hsv(r, g, b, out _, out int hsvSaturation);
                        // Lane-0 samples are widened by saturation, ±half bins wrapping modulo
                        // 128; a saturation of 32768 gives half 2, so five bins are filled.
                        int half = (int)Math.Round(2 * hsvSaturation / 32768d);
                        for (int offset = -half; offset <= half; offset++)
                        {
                            int wrapped = (bin + offset + 128) % 128;
                            int targetIndex = wrapped * 192 + column;
                            if (density[targetIndex] < 255) density[targetIndex]++;
                        }
                    }
                    else if (density[index] < 255) density[index]++;
                }
            }
        }
        // For weighted modes, plane 3 stores the total weight capped at 255, and planes 0 to 2
        // store each channel's weight sum divided by that total; bins with zero total stay 0.
        if (weights is not null)
            for (int i = 0; i < binsPerLane; i++)
            {
                var weight = weights[3 * binsPerLane + i]; density[3 * binsPerLane + i] = (byte)Math.Min(255, weight);
                if (weight != 0) for (int channel = 0; channel < 3; channel++) density[channel * binsPerLane + i] = (byte)(weights[channel * binsPerLane + i] / weight);
            }
        return density;
    }
}

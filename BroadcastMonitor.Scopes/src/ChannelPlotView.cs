/*
 * Renders a two-plane channel plot scope. Each sampled pixel's green value is paired with blue in
 * an upper plane and with red in a lower plane, and both pairs are projected into plot
 * coordinates. Render uses the GPU density path when its support checks pass and no SampleMask is
 * set. Otherwise RenderCpu builds per-worker density arrays in parallel, merges them and tone-maps
 * the result into a BGRA frame, before trace width, persistence, comparison compositing and
 * reference diamonds are applied. One zoom and pan state, clamped by SetPan, drives rendering,
 * hover text, inspector points and reference planes, and settings round-trip as invariant-culture
 * strings.
 */
using System.Globalization;
using System.Numerics;
using System.Runtime.Intrinsics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Draws both planes into one frame. Zoom and pan work in normalized 0..1 plot units, so the same
/// math serves pixel rendering, hover and reference planes.
/// </summary>
internal sealed class ChannelPlotView : RealtimeScopeView, IScopeControls
{
    private readonly ScopeGridIntensity gridIntensity = new();
    private readonly DensityToneMap toneMap = new();
    private readonly StackPanel options;
    /// <summary>
    /// Keyed by settings key. CaptureSettings, RestoreSettings and GetControls all look toggles up
    /// here, so each key must be registered through Toggle in the constructor.
    /// </summary>
    private readonly Dictionary<string, CheckBox> toggles = [];
    private readonly TraceWidth traceWidth = new();
    private readonly TracePersistence persistence = new();
    private readonly ScopeMagnification magnification = new();
    private bool guidesEnabled = true;
    private bool excursionGuidesEnabled = true;
    private readonly GraphTwoAxisPan graphPan;
    private bool nativeResolution;
    private bool colorTrace;
    /// <summary>
    /// Pan is a fraction of plot size. SetPan keeps it within ±(0.5 − 0.5/zoom), so at zoom 1 or
    /// below it is always 0.
    /// </summary>
    private double horizontalPan;
    private double verticalPan;
    private readonly Slider intensitySlider;
    private readonly TextBlock intensityReadout;
    private int traceIntensity = 100;
    /// <summary>
    /// These comparison fields only hold meaningful values while RenderComparison is on the stack;
    /// its finally block resets comparisonRender and comparisonOther.
    /// </summary>
    private bool comparisonRender;
    private bool comparisonDecorations;
    private ScopeFrame comparisonOther;
    private ComparisonDisplay comparisonDisplay;
    /// <summary>
    /// Merged density plane with one counter per output pixel, reallocated only when the output
    /// size changes.
    /// </summary>
    private long[] density = [];
    /// <summary>
    /// One density plane per worker, so parallel rows accumulate without locking; DensityPlaneMerge
    /// folds them into density after the parallel loop.
    /// </summary>
    private long[][] workerDensity = [];
    /// <summary>
    /// Points at the current output frame's writable buffer; DrawReferences and the tone-map loop
    /// write into whatever Render last assigned here.
    /// </summary>
    private byte[] pixels = [];

    protected override bool SupportsColorInspection => true;
    protected override bool SupportsRegionInspection => true;
    protected override IEnumerable<Point> InspectorPoints(VideoFrame frame, int x, int y) =>
        CaptureSampleProjection(frame)(x, y);

    /// <summary>
    /// Zoom and pan are copied before the lambda is built, so the returned function keeps using the
    /// view state of the moment it was created. Each call returns two normalized points: first the
    /// G/B upper-plane point, then the G/R lower-plane point.
    /// </summary>
    protected override Func<int, int, IEnumerable<Point>> CaptureSampleProjection(VideoFrame frame)
    {
        double zoom = magnification.Value;
        double panX = horizontalPan;
        double panY = verticalPan;
        return (x, y) =>
        {
            LuminanceTransform transform = LuminanceTransform.For(frame, false);
            transform.ReadRgbUnclamped(frame, frame.Pixels.Slice(y * frame.RowBytes, frame.RowBytes), x, frame.PixelFormat, out int red, out int green, out int blue);
            // Channels are divided by transform.Scale to get 0..1 levels, projected on a
            // 10000×10000 plane, and then divided by 10000 again to return normalized coordinates.
            Point greenPlane = ChannelPlotProjection.Project(green / (double)transform.Scale, blue / (double)transform.Scale, true, 10000, 10000, zoom, panX, panY);
            Point rgPlane = ChannelPlotProjection.Project(green / (double)transform.Scale, red / (double)transform.Scale, false, 10000, 10000, zoom, panX, panY);
            return [new Point(greenPlane.X / 10000, greenPlane.Y / 10000), new Point(rgPlane.X / 10000, rgPlane.Y / 10000)];
        };
    }
    public ChannelPlotView()
    {
        PreserveAspectRatio = true;
        // Every toggle goes through Toggle so it lands in the toggles dictionary under its
        // settings key; the handlers only mirror IsChecked into plain fields that rendering reads.
        CheckBox guides = Toggle("guides", "Legal diamonds", true);
        guides.Checked += (_, _) => guidesEnabled = true;
        guides.Unchecked += (_, _) => guidesEnabled = false;
        CheckBox excursion = Toggle("excursionGuides", "Excursion guides", true);
        excursion.ToolTip = "Dashed guides mark RGB values from -10% to 110%.";
        excursion.Checked += (_, _) => excursionGuidesEnabled = true;
        excursion.Unchecked += (_, _) => excursionGuidesEnabled = false;
        CheckBox trace = Toggle("colorTrace", "Color trace", false);
        trace.Checked += (_, _) => colorTrace = true;
        trace.Unchecked += (_, _) => colorTrace = false;
        CheckBox resolution = Toggle("fullInputResolution", "Full input sampling", false);
        resolution.ToolTip = "Analyze every pixel; adaptive sampling is faster with similar results";
        resolution.Checked += (_, _) => nativeResolution = true;
        resolution.Unchecked += (_, _) => nativeResolution = false;
        CheckBox half = Toggle("halfFrameRate", "Half frame rate", false);
        half.Checked += (_, _) => SetHalfFrameRate(true);
        half.Unchecked += (_, _) => SetHalfFrameRate(false);
        intensitySlider = new Slider { Minimum = 0, Maximum = 300, Value = 100, TickFrequency = 10, Width = 120 };
        intensityReadout = new TextBlock { Text = "100%", Width = 42, Foreground = new SolidColorBrush(Color.FromRgb(181, 181, 181)) };
        // The slider value is rounded to a whole percent, e.g. 149.6 becomes 150, and the readout
        // shows the same integer that rendering uses.
        intensitySlider.ValueChanged += (_, _) => { traceIntensity = (int)Math.Round(intensitySlider.Value); intensityReadout.Text = $"{traceIntensity}%"; };
        options = new StackPanel();
        traceContrast.Changed += InvalidateRender;
        options.Children.Add(ScopeOptionsLayout.Section("Display", magnification.Control, guides, excursion));
        ConfigureTraceSizing(traceWidth);
        options.Children.Add(ScopeOptionsLayout.Section("Trace", traceWidth.Control, gridIntensity.Control,
            ScopeOptionsLayout.SliderRow("Intensity", intensitySlider, intensityReadout), traceContrast.Control, persistence.Control, trace));
        options.Children.Add(ScopeOptionsLayout.Section("Performance", resolution, half));
        ObserveRenderSettings(options);
        WheelShortcuts.Configure(intensitySlider, traceWidth, magnification, persistence: persistence);
        // Touch panning only applies when ScopeRegion is 0 and the view is zoomed past 1, matching
        // the drag guard passed to GraphTwoAxisPan.
        WheelShortcuts.TouchPan = movement =>
        {
            if (ScopeRegion == 0 && CanPan)
            {
                Pan(movement);
            }
        };
        graphPan = new GraphTwoAxisPan(OutputSurface, () => CanPan, Pan, ResetPan);
        // A new zoom changes the pan limit, so the current pan is re-clamped. For example, zooming
        // from 2 (limit 0.25) back to 1 (limit 0) snaps the pan to 0 and cancels any drag in
        // progress.
        magnification.Changed += () =>
        {
            SetPan(horizontalPan, verticalPan);
            if (!CanPan)
            {
                graphPan.Cancel();
            }
        };
        OutputSurface.ToolTip = "Wheel to zoom · drag to pan · double-click to center";
    }
    public override FrameworkElement OptionsElement => options;
    public override double DisplayAspectRatio => 16.0 / 9.0;
    protected override VideoPixelFormat? RequestedFormat => null;
    /// <summary>
    /// At zoom 1 or below the pan limit is 0, so panning would have no effect.
    /// </summary>
    internal bool CanPan => magnification.Value > 1.0;
    public override IReadOnlyDictionary<string, string> CaptureSettings()
    {
        // Each toggle is stored as bool.ToString text ("True"/"False"); an indeterminate box
        // counts as False.
        Dictionary<string, string> settings = toggles.ToDictionary(pair => pair.Key, pair => (pair.Value.IsChecked == true).ToString());
        settings["gridIntensity"] = gridIntensity.Setting;
        settings["traceContrast"] = traceContrast.Setting;
        settings["traceIntensity"] = traceIntensity.ToString(CultureInfo.InvariantCulture);
        settings["traceWidth"] = traceWidth.Setting;
        settings["autoTraceSize"] = traceWidth.AutoSetting;
        settings["persistence"] = persistence.Setting;
        settings["magnification"] = magnification.Setting;
        settings["horizontalPan"] = horizontalPan.ToString(CultureInfo.InvariantCulture);
        settings["verticalPan"] = verticalPan.ToString(CultureInfo.InvariantCulture);
        return settings;
    }
    /// <summary>
    /// Keys that are missing or fail to parse leave the current value in place.
    /// </summary>
    public override void RestoreSettings(IReadOnlyDictionary<string, string> settings)
    {
        gridIntensity.Restore(settings);
        traceContrast.Restore(settings);
        traceWidth.Restore(settings);
        persistence.Restore(settings);
        magnification.Restore(settings, "magnification");
        foreach ((string key, CheckBox toggle) in toggles)
        {
            if (settings.TryGetValue(key, out string? value) && bool.TryParse(value, out bool enabled))
            {
                // Setting IsChecked raises the Checked/Unchecked handlers, which is how the
                // matching fields get updated.
                toggle.IsChecked = enabled;
            }
        }
        if (settings.TryGetValue("traceIntensity", out string? intensity) && int.TryParse(intensity, out int parsedIntensity))
        {
            // Clamped to the slider's 0..300 range; the slider's ValueChanged handler then updates
            // traceIntensity and the readout.
            intensitySlider.Value = Math.Clamp(parsedIntensity, 0, 300);
        }
        // Pan is restored after magnification so SetPan clamps it against the restored zoom rather
        // than the previous one.
        SetPan(ParsePan(settings, "horizontalPan", horizontalPan), ParsePan(settings, "verticalPan", verticalPan));
    }
    /// <summary>
    /// Movement is divided by zoom so content follows the pointer at any magnification, e.g. zoom 4
    /// with movement X 0.1 lowers horizontalPan by 0.025. Non-finite input is ignored.
    /// </summary>
    internal void Pan(System.Windows.Vector movement)
    {
        if (!double.IsFinite(movement.X) || !double.IsFinite(movement.Y))
        {
            return;
        }
        SetPan(horizontalPan - movement.X / magnification.Value, verticalPan - movement.Y / magnification.Value);
    }
    internal void ResetPan() => SetPan(0, 0);
    private void SetPan(double x, double y)
    {
        // Example: zoom 2 gives limit 0.5 − 0.25 = 0.25. Zoom 0.5 would give −0.5, which Max
        // raises to 0.
        double limit = Math.Max(0, 0.5 - (0.5 / magnification.Value));
        double nextX = Math.Clamp(double.IsFinite(x) ? x : 0, -limit, limit);
        double nextY = Math.Clamp(double.IsFinite(y) ? y : 0, -limit, limit);
        // Unchanged values return early so redundant InvalidateRender calls are avoided.
        if (nextX == horizontalPan && nextY == verticalPan)
        {
            return;
        }
        horizontalPan = nextX;
        verticalPan = nextY;
        InvalidateRender();
    }
    /// <summary>
    /// Uses the invariant culture to match how CaptureSettings wrote the value; non-finite numbers
    /// fall back.
    /// </summary>
    private static double ParsePan(IReadOnlyDictionary<string, string> settings, string key, double fallback) =>
        settings.TryGetValue(key, out string? value) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) && double.IsFinite(parsed)
            ? parsed
            : fallback;
    /// <summary>
    /// Sets the comparison fields for a single RenderWithMembership call. The finally block clears
    /// them even if rendering throws, so later normal renders are not drawn in comparison mode.
    /// other may be null; the composite step handles that.
    /// </summary>
    internal ScopeFrame RenderComparison(VideoFrame frame, int width, int height, ScopeFrame? other,
        bool decorations, ComparisonDisplay display = ComparisonDisplay.GreenMagenta)
    {
        comparisonRender = true;
        comparisonOther = other!;
        comparisonDecorations = decorations;
        comparisonDisplay = display;
        try { return RenderWithMembership(frame, width, height); }
        finally { comparisonRender = false; comparisonOther = null!; }
    }
    protected override ScopeFrame Render(VideoFrame frame, int targetWidth, int targetHeight)
    {
        traceWidth.SetPlotSize(targetWidth, targetHeight);
        // A zero or negative target still yields a 1×1 frame, so later divisions and buffer sizes
        // stay valid.
        int width = Math.Max(1, targetWidth), height = Math.Max(1, targetHeight);
        var output = ScopeFrame.Rent(width, height, DisplayAspectRatio, frame.Sequence, frame.Timestamp, frame.HasSignal,
            VideoColorSpace.Rec709, VideoTransferFunction.Sdr);
        pixels = output.WritableBuffer;
        // Clears width*height*4 bytes, one BGRA pixel each, so anything not drawn this frame stays
        // transparent black.
        Array.Clear(pixels, 0, width * height * 4);
        double zoom = magnification.Value, panX = horizontalPan, panY = verticalPan;
        // The GPU path needs no SampleMask, GPU density support, and a frame and target size the
        // GPU trace processor accepts. Otherwise the CPU path runs.
        if (SampleMask is null && GpuDensityAvailable && GpuTraceProcessor.SupportsDensity(frame) &&
            GpuTraceProcessor.SupportsDensityTarget(width, height, false))
        {
            // On the GPU path references are drawn before the trace is set, while the CPU path
            // draws them last. Comparison renders without decorations skip them.
            if (!comparisonRender || comparisonDecorations)
            {
                DrawReferences(width, height, zoom, panX, panY);
            }
            // Color trace is turned off in comparison renders, and WhiteTrace forces 100%
            // intensity and width 1.
            SetAnalysisTrace(output, frame, new GpuTraceSettings(
                false,
                false,
                colorTrace && !comparisonRender,
                false,
                false,
                nativeResolution,
                zoom,
                WhiteTrace ? 100 : traceIntensity,
                true,
                false,
                persistence.Percent,
                PersistenceEpoch,
                0,
                WhiteTrace ? 1.0 : traceWidth.Value,
                0,
                panY,
                -1,
                panX,
                ChannelPlot: true));
            persistence.Reset();
            return output;
        }
        // Order on the CPU path: density trace, white trace, width expansion (skipped for
        // WhiteTrace), persistence, comparison composite, then reference guides. Because the
        // guides come last, they are never widened or faded by persistence.
        RenderCpu(frame, width, height, zoom, panX, panY);
        ApplyWhiteTrace(pixels, width, height);
        if (!WhiteTrace)
        {
            traceWidth.Expand(pixels, width, height);
        }
        persistence.Apply(pixels, width, height, frame, PersistenceEpoch);
        if (comparisonRender && comparisonDecorations)
        {
            // When there is no other frame, an empty default span is passed in place of its
            // pixels.
            ComparisonRaster.Composite(pixels, comparisonOther?.Pixels ?? default, width * height, comparisonDisplay,
                WhiteTrace);
        }
        if (!comparisonRender || comparisonDecorations)
        {
            DrawReferences(width, height, zoom, panX, panY);
        }
        return output;
    }
    private void RenderCpu(VideoFrame frame, int width, int height, double zoom, double panX, double panY)
    {
        // checked makes an oversize plane throw instead of wrapping to a wrong array length.
        int planeLength = checked(width * height);
        if (density.Length != planeLength)
        {
            density = new long[planeLength];
        }
        // Ceiling division gives about one sample per output column. For example, a 3840-wide
        // frame on a 1000-wide plot gives stepX 4, so 960 columns are sampled.
        int stepX = nativeResolution ? 1 : Math.Max(1, (frame.Width + width - 1) / width);
        int stepY = nativeResolution ? 1 : Math.Max(1, (frame.Height + height - 1) / height);
        // Ceiling division again: 2160 rows with stepY 5 gives 432 sampled rows.
        int sampledRows = (frame.Height + stepY - 1) / stepY;
        // Never more workers than sampled rows, so no worker is idle from the start.
        int workers = Math.Min(ScopeParallel.MaxDegree, Math.Max(1, sampledRows));
        // Reallocated when either the worker count or the plane size changes, so every worker
        // plane matches density's length.
        if (workerDensity.Length != workers || workerDensity.Any(local => local.Length != planeLength))
        {
            workerDensity = Enumerable.Range(0, workers).Select(_ => new long[planeLength]).ToArray();
        }
        AnalysisTraceHighlight? highlight = PrepareHighlight(frame, planeLength, workers);
        LuminanceTransform transform = LuminanceTransform.For(frame, false);
        ChannelPlotFixedProjection projection = new(transform.Scale, width, height, zoom, panX, panY);
        VideoPixelFormat format = frame.PixelFormat;
        VideoSampleMask? nativeMask = HasSampleMask ? frame.SampleMask : null;
        bool floatRgb = format == VideoPixelFormat.BgraFloat;
        // The SIMD path needs full horizontal sampling and no SampleMask. Float RGB may use a
        // native mask only when SelectedRgbBlocks.Matches accepts it; V210 is used only without
        // one.
        bool fullColumns = stepX == 1 && LuminanceTransform.IsSimdSupported && SampleMask is null &&
            (floatRgb ? !HasSampleMask || SelectedRgbBlocks.Matches(frame, nativeMask) :
                format == VideoPixelFormat.V210 && !HasSampleMask);
        // Float groups fill the eight int lanes of a Vector256. V210 packs six pixels per block,
        // which is why ReadV210Rgb receives groupStart / 6.
        int groupSize = floatRgb ? 8 : 6;
        if (fullColumns)
        {
            Parallel.For(0, workers, ScopeParallel.Options, worker =>
            {
            long[] local = workerDensity[worker];
            Array.Clear(local);
            // Rows are interleaved: worker w handles sampled rows w, w+workers, w+2·workers and so
            // on, and writes only to its own plane.
            for (int row = worker; row < sampledRows; row += workers)
            {
                // Samples the middle row of each stepY band, clamped to the last row. For example,
                // stepY 5 and row 2 give y = 12.
                int y = Math.Min(frame.Height - 1, (row * stepY) + (stepY / 2));
                ReadOnlySpan<byte> current = frame.Pixels.Slice(y * frame.RowBytes, frame.RowBytes);
                if (nativeMask is not null)
                {
                    var selected = new SelectedRgbBlocks(nativeMask, y);
                    while (selected.MoveNext(out int groupStart, out uint lanes))
                    {
                        // Bit i of lanes stands for pixel groupStart+i. Groups with fewer than
                        // eight pixels before the right edge, or with only one lane set, are read
                        // pixel by pixel instead of as a vector.
                        if (groupStart > frame.Width - 8 || BitOperations.IsPow2(lanes))
                        {
                            while (lanes != 0)
                            {
                                AddGrouped(current, groupStart + BitOperations.TrailingZeroCount(lanes), y);
                                // Clears the lowest set bit, moving on to the next selected pixel.
                                lanes &= lanes - 1;
                            }
                            continue;
                        }
                        AddGroup(current, groupStart, y, lanes);
                    }
                    continue;
                }
                // All group bits set: 0b111111 for V210 and 0xFF for float. Pixels left over after
                // the last full group go through the scalar loop below.
                uint fullLanes = (1u << groupSize) - 1;
                int x = 0;
                for (; x <= frame.Width - groupSize; x += groupSize)
                {
                    AddGroup(current, x, y, fullLanes);
                }
                for (; x < frame.Width; x++)
                {
                    AddGrouped(current, x, y);
                }
                continue;
            }

            void AddGroup(ReadOnlySpan<byte> rowPixels, int groupStart, int pixelY, uint lanes)
            {
                Vector256<int> reds = default, greens = default, blues = default;
                if (floatRgb)
                {
                    PackedRgbSimd.ReadFloatCodes(rowPixels, groupStart, out reds, out greens, out blues);
                }
                else
                {
                    transform.ReadV210Rgb(rowPixels, groupStart / 6, out reds, out greens, out blues);
                }
                while (lanes != 0)
                {
                    int lane = BitOperations.TrailingZeroCount(lanes);
                    AddLane(groupStart + lane, pixelY, reds[lane], greens[lane], blues[lane]);
                    lanes &= lanes - 1;
                }
            }
            void AddGrouped(ReadOnlySpan<byte> rowPixels, int pixelX, int pixelY)
            {
                transform.ReadRgbUnclamped(frame, rowPixels, pixelX, format, out int red, out int green, out int blue);
                AddLane(pixelX, pixelY, red, green, blue);
            }
            // Each pixel adds two density points, G/B in the upper plane and G/R in the lower.
            // Highlighted pixels also go into this worker's own highlight plane.
            void AddLane(int pixelX, int pixelY, int red, int green, int blue)
            {
                (long greenX, long greenY) = projection.Project(green, blue, true);
                (long redX, long redY) = projection.Project(green, red, false);
                VectorscopeDensity.Add(local, width, height, greenX, greenY);
                VectorscopeDensity.Add(local, width, height, redX, redY);
                if (highlight?.Includes(pixelX, pixelY) == true)
                {
                    long[] targetSelected = highlight.Workers[worker];
                    VectorscopeDensity.Add(targetSelected, width, height, greenX, greenY);
                    VectorscopeDensity.Add(targetSelected, width, height, redX, redY);
                }
            }
            });
        }
        else
        {
            // General path: honours stepX and IncludesSample and reads every pixel with the scalar
            // reader.
            Parallel.For(0, workers, ScopeParallel.Options, worker =>
            {
            long[] local = workerDensity[worker];
            Array.Clear(local);
            for (int row = worker; row < sampledRows; row += workers)
            {
                int y = Math.Min(frame.Height - 1, (row * stepY) + (stepY / 2));
                for (int x = 0; x < frame.Width; x += stepX)
                {
                    if (!IncludesSample(x, y))
                    {
                        continue;
                    }
                    transform.ReadRgbUnclamped(frame, frame.Pixels.Slice(y * frame.RowBytes, frame.RowBytes), x, format, out int red, out int green, out int blue);
                    (long greenX, long greenY) = projection.Project(green, blue, true);
                    (long redX, long redY) = projection.Project(green, red, false);
                    VectorscopeDensity.Add(local, width, height, greenX, greenY);
                    VectorscopeDensity.Add(local, width, height, redX, redY);
                    if (highlight?.Includes(x, y) == true)
                    {
                        long[] targetSelected = highlight.Workers[worker];
                        VectorscopeDensity.Add(targetSelected, width, height, greenX, greenY);
                        VectorscopeDensity.Add(targetSelected, width, height, redX, redY);
                    }
                }
            }
            });
        }
        // Runs only after Parallel.For has returned, so every worker plane is complete before
        // merging.
        DensityPlaneMerge.Merge(workerDensity, density);
        highlight?.Merge();
        // Counts grid positions, not samples that passed IncludesSample. For example, 960 columns
        // × 432 rows gives 414720.
        long sampleCount = (long)((frame.Width + stepX - 1) / stepX) * sampledRows;
        // Gain comes from the ratio of frame pixels to sample count, so sparser sampling is
        // boosted toward the brightness of full sampling.
        int gain = DensityRaster.SampleGain(frame.Width * (long)frame.Height, sampleCount);
        toneMap.Configure(gain, WhiteTrace ? 100 : traceIntensity, TraceContrastPercent);
        // Each output row has independent render memory but reads the immutable accumulated density plane.
        Parallel.For(0, height, ScopeParallel.Options, y =>
        {
            for (int x = 0; x < width; x++)
            {
                int index = y * width + x;
                int strength = toneMap.Strength(density[index]);
                // Zero strength leaves the pixel as cleared by Render.
                if (strength == 0) continue;
                byte blue, green, red;
                // The fixed neutral tone is used whenever color trace is off, and always in
                // comparison renders.
                if (!colorTrace || comparisonRender) { blue = 225; green = 245; red = 225; }
                else (blue, green, red) = PlotColor(x, y, width, height, zoom, panX, panY);
                // WhiteTrace with a highlight forces full-strength white before the highlight mix.
                if (WhiteTrace && highlight is not null) (blue, green, red, strength) = (255, 255, 255, 255);
                highlight?.Mix(index, density[index], ref blue, ref green, ref red);
                int pixel = index * 4;
                // Channels are scaled by strength/255 with integer division, e.g. green 245 at
                // strength 128 becomes 122.
                pixels[pixel] = (byte)(blue * strength / 255);
                pixels[pixel + 1] = (byte)(green * strength / 255);
                pixels[pixel + 2] = (byte)(red * strength / 255);
                pixels[pixel + 3] = 255;
            }
        });
    }
    /// <summary>
    /// Undoes zoom and pan to find the plane position, then derives the pixel's channel pair from
    /// it. Along x, rg = component − green; along y, otherGreen = green + component, measured from
    /// a center at 30% (upper) or 70% (lower) of the height. At the upper center both values are
    /// 0.5 and both levels come out 255.
    /// </summary>
    private static (byte Blue, byte Green, byte Red) PlotColor(int x, int y, int width, int height, double zoom, double panX, double panY)
    {
        double planeX = (x - (width * 0.5)) / zoom + (width * (0.5 + panX));
        double planeY = (y - (height * 0.5)) / zoom + (height * (0.5 + panY));
        bool upper = planeY < height * 0.5;
        double center = height * (upper ? 0.30 : 0.70);
        double rg = (planeX - width * 0.5) / (width * 0.30);
        double otherGreen = 1.0 + ((upper ? -1 : 1) * (planeY - center) / (height * 0.20));
        double green = (otherGreen - rg) * 0.5, component = (otherGreen + rg) * 0.5;
        // The larger value is scaled to 255. The 1e-6 floor prevents dividing by zero, and when
        // both values are negative the clamp makes both levels 0.
        double scale = Math.Max(1.0E-6, Math.Max(green, component));
        byte greenLevel = (byte)Math.Round(Math.Clamp(green / scale, 0, 1) * 255);
        byte componentLevel = (byte)Math.Round(Math.Clamp(component / scale, 0, 1) * 255);
        // The upper plane puts the second channel in blue; the lower plane puts it in red.
        return upper ? (componentLevel, greenLevel, 0) : (0, greenLevel, componentLevel);
    }
    private void DrawReferences(int width, int height, double zoom, double panX, double panY)
    {
        // Text scale grows by one step for each full 900×500 of plot, e.g. 1920×1080 gives 2; it
        // never goes below 1.
        int scale = Math.Max(1, Math.Min(width / 900, height / 500));

        void DrawLabel(string text, double green, double component, bool upper, int dx, int dy)
        {
            Point point = ChannelPlotProjection.Project(green, component, upper, width, height, zoom, panX, panY);
            gridIntensity.Text(pixels, width, height, (int)Math.Round(point.X) + dx, (int)Math.Round(point.Y) + dy, text, scale, false);
        }

        // Corners are (low,low), (low,high), (high,high), (high,low) in (green, component) space,
        // joined as a closed loop.
        void DrawDiamond(double low, double high, bool upper, bool dashed, byte blue, byte green, byte red, byte alpha)
        {
            Point[] vertices =
            [
                ChannelPlotProjection.Project(low, low, upper, width, height, zoom, panX, panY),
                ChannelPlotProjection.Project(low, high, upper, width, height, zoom, panX, panY),
                ChannelPlotProjection.Project(high, high, upper, width, height, zoom, panX, panY),
                ChannelPlotProjection.Project(high, low, upper, width, height, zoom, panX, panY)
            ];
            for (int i = 0; i < 4; i++)
            {
                Point first = vertices[i], second = vertices[(i + 1) % 4];
                if (!dashed)
                {
                    gridIntensity.Line(pixels, width, height, (int)Math.Round(first.X), (int)Math.Round(first.Y), (int)Math.Round(second.X), (int)Math.Round(second.Y), blue, green, red, alpha);
                    continue;
                }
                double span = (second - first).Length;
                // Splits each edge into segments of roughly 9 pixels and draws every other one; a
                // 90-pixel edge gives 10 segments, 5 of them drawn.
                int dashes = Math.Max(1, (int)Math.Ceiling(span / 9.0));
                for (int dash = 0; dash < dashes; dash += 2)
                {
                    double start = dash / (double)dashes;
                    double end = Math.Min(1.0, (dash + 1) / (double)dashes);
                    Point dashStart = first + ((second - first) * start), dashEnd = first + ((second - first) * end);
                    gridIntensity.Line(pixels, width, height, (int)Math.Round(dashStart.X), (int)Math.Round(dashStart.Y), (int)Math.Round(dashEnd.X), (int)Math.Round(dashEnd.Y), blue, green, red, alpha);
                }
            }
        }
        // Solid diamonds mark the 0..1 range. The dashed excursion diamonds span −0.10..1.10,
        // matching the tooltip's −10% to 110%.
        if (guidesEnabled)
        {
            DrawDiamond(0.0, 1.0, true, false, 145, 155, 145, 220);
            DrawDiamond(0.0, 1.0, false, false, 145, 155, 145, 220);
        }
        if (excursionGuidesEnabled)
        {
            DrawDiamond(-0.10, 1.10, true, true, 120, 130, 120, 200);
            DrawDiamond(-0.10, 1.10, false, true, 120, 130, 120, 200);
        }
        // G sits at the green=1 corner, offset left; B or R sits at the component=1 corner, offset
        // right. Both are centred vertically on the corner.
        DrawLabel("G", 1.0, 0.0, true, -14 * scale, -ScopeText.Height(scale) / 2);
        DrawLabel("B", 0.0, 1.0, true, 4 * scale, -ScopeText.Height(scale) / 2);
        DrawLabel("G", 1.0, 0.0, false, -14 * scale, -ScopeText.Height(scale) / 2);
        DrawLabel("R", 0.0, 1.0, false, 4 * scale, -ScopeText.Height(scale) / 2);
    }
    /// <summary>
    /// A repeated key replaces the earlier checkbox in the dictionary.
    /// </summary>
    private CheckBox Toggle(string key, string label, bool enabled)
    {
        CheckBox toggle = new() { Content = label, IsChecked = enabled };
        toggles[key] = toggle;
        return toggle;
    }
    /// <summary>
    /// Automation ids differ from the settings keys, but each control points at the same CheckBox.
    /// Pan bounds are listed as ±0.5, yet SetPan clamps further according to zoom.
    /// </summary>
    IEnumerable<ScopeControl> IScopeControls.GetControls() =>
    [
        ScopeControl.Toggle("guides", "Legal diamonds", toggles["guides"]),
        ScopeControl.Toggle("excursion-guides", "Excursion guides", toggles["excursionGuides"]),
        ScopeControl.Toggle("color-trace", "Color trace", toggles["colorTrace"]),
        ScopeControl.Toggle("full-resolution", "Full input sampling", toggles["fullInputResolution"]),
        ScopeControl.Toggle("half-frame-rate", "Half frame rate", toggles["halfFrameRate"]),
        ScopeControl.Number("intensity", "Trace intensity", intensitySlider, "%"),
        traceContrast.AutomationControl(),
        traceWidth.AutomationControl(),
        traceWidth.AutoControl(),
        gridIntensity.AutomationControl(),
        persistence.AutomationControl(),
        magnification.AutomationControl(),
        ScopeControl.BoundedNumber("pan-x", "Horizontal pan", () => horizontalPan, value => SetPan(value, verticalPan), -0.5, 0.5, 0.025),
        ScopeControl.BoundedNumber("pan-y", "Vertical pan", () => verticalPan, value => SetPan(horizontalPan, value), -0.5, 0.5, 0.025),
        ScopeControl.Action("reset-pan", "Reset pan", ResetPan)
    ];

    /// <summary>
    /// Undoes zoom and pan in normalized units, then recovers the channel pair as percentages. For
    /// example, at (0.5, 0.30) with no zoom or pan, rg is 0 and green is 1, which reads G 50.0% and
    /// B 50.0%.
    /// </summary>
    protected override string FormatGraphHover(Point position, VideoFrame frame)
    {
        double x = 0.5 + horizontalPan + ((position.X - 0.5) / magnification.Value);
        double y = 0.5 + verticalPan + ((position.Y - 0.5) / magnification.Value);
        bool upper = y < 0.5;
        double rg = (x - 0.5) / 0.30;
        double green = upper ? 1.0 - ((y - 0.30) / 0.20) : 1.0 + ((y - 0.70) / 0.20);
        return string.Create(CultureInfo.InvariantCulture, $"Cursor · G:{(green - rg) * 50:0.0}% {(upper ? "B" : "R")}:{(green + rg) * 50:0.0}%");
    }

    /// <summary>
    /// Builds two planes on each access. The lambdas read magnification and pan when they are
    /// called, so they follow later view changes. The forward map projects (G, component) onto a
    /// 1×1 plane, and the inverse uses the same formulas as the hover text.
    /// </summary>
    protected override IReadOnlyList<ReferencePlane> ReferencePlanes
    {
        get
        {
            List<ReferencePlane> planes = [];
            planes.AddRange(Enumerable.Range(0, 2).Select(index =>
            {
                bool upper = index == 0;
                return new ReferencePlane("balance:" + index, upper ? "G / B" : "G / R",
                    "normalized G", upper ? "normalized B" : "normalized R",
                    0, 1, 0, 1,
                    point => ChannelPlotProjection.Project(point.X, point.Y, upper, 1, 1, magnification.Value, horizontalPan, verticalPan),
                    point =>
                    {
                        double x = (point.X - 0.5) / magnification.Value + 0.5 + horizontalPan;
                        double y = (point.Y - 0.5) / magnification.Value + 0.5 + verticalPan;
                        double rg = (x - 0.5) / 0.30;
                        double green = upper ? 1.0 - ((y - 0.30) / 0.20) : 1.0 + ((y - 0.70) / 0.20);
                        return new Point((green - rg) * 0.5, (green + rg) * 0.5);
                    });
            }));
            return planes.AsReadOnly();
        }
    }
}

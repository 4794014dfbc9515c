/*
 * Renders a four-pane balance scope in which each sampled pixel is plotted up to once per pane:
 * blue against green, blue against red, green against red and green against luma, each pane a
 * quadrant around the plot center, optionally rotated 45 degrees into a diamond. Render either
 * hands the work to a GPU trace or density path, or bins pixels on the CPU into per-worker count
 * and color-sum arrays that are merged, tone-mapped and overlaid with reference lines. ProjectInto
 * and Orient hold the geometry shared by rendering, the inspector, hover text and reference
 * planes, so they must change together. Option controls write plain fields through their event
 * handlers, and settings capture and restore go through those controls so the fields follow.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.Intrinsics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>Quad balance scope: blue/green, blue/red, green/red and green/luma panes.</summary>
internal sealed class QuadBalanceView : RealtimeScopeView, IScopeControls
{
    private readonly ScopeGridIntensity gridIntensity = new();
    private readonly DensityToneMap toneMap = new();
    private readonly StackPanel options = new();
    private readonly TraceWidth traceWidth = new();
    private readonly TracePersistence persistence = new();
    /// <summary>
    /// Slider range is 0–300 percent; RestoreSettings clamps restored values to the same range.
    /// </summary>
    private readonly Slider intensity = new() { Minimum = 0, Maximum = 300, Value = 100, Width = 120 };
    private readonly ComboBox color = new() { ItemsSource = new[] { "Monochrome", "Source color", "Quadrant channels" }, SelectedIndex = 0 };
    private readonly CheckBox rotate = new() { Content = "Rotate 45 Degrees", IsChecked = true };
    /// <summary>
    /// Mirrors the rotate checkbox; no Checked handler runs for the initial IsChecked value, so
    /// this default must match the control's.
    /// </summary>
    private bool rotated = true;

    private readonly CheckBox grid = new() { Content = "Grid", IsChecked = true };
    private readonly CheckBox legal = new() { Content = "Legal color boundaries", IsChecked = true };
    private readonly CheckBox crt = new() { Content = "CRT trace (GPU)", IsChecked = true };
    private readonly CheckBox full = new() { Content = "Full input sampling" };
    private readonly CheckBox half = new() { Content = "Half frame rate" };

    /// <summary>
    /// traceIntensity through gpuTrace are copies of control states kept by the constructor's
    /// handlers; their initial values must match the controls' initial values because no handler
    /// runs for those.
    /// </summary>
    private int traceIntensity = 100;
    private bool quadrantColors;
    private bool colorTrace;
    private bool showGrid = true;
    private bool showLegal = true;
    private bool native;
    private bool gpuTrace = true;
    /// <summary>
    /// One accumulation array per CPU worker, four longs per output cell: hit count, then blue,
    /// green and red sums in transform scale units; reused across frames and rebuilt only when the
    /// worker count or plot size changes.
    /// </summary>
    private long[][] bins = Array.Empty<long[]>();
    /// <summary>
    /// comparisonRender through comparisonDisplay are set only for the span of RenderComparison;
    /// decorations and display keep stale values afterwards but are read only while
    /// comparisonRender is true.
    /// </summary>
    private bool comparisonRender;
    private bool comparisonDecorations;
    private ScopeFrame? comparisonOther;
    private ComparisonDisplay comparisonDisplay;
    protected override bool SupportsColorInspection => true;

    /// <summary>
    /// Keypad regions 2, 4, 6 and 8 (edge midpoints) force the rotated layout and corners 1, 3, 7
    /// and 9 force the unrotated one; any other region follows the checkbox.
    /// </summary>
    private bool EffectiveRotation => ScopeRegion is 2 or 4 or 6 or 8 || !(ScopeRegion is 1 or 3 or 7 or 9) && rotated;

    protected override PictureViewport ScopeRegionViewport(int section)
    {
        // Centers follow keypad positions: corners pick a quadrant center of the unrotated square,
        // while edge sections pick a quadrant center that Orient moves to an edge midpoint, e.g. 8
        // takes (0.75, 0.25), the blue/green pane, to (0.5, 0.25) at the top.
        var local = section switch
        {
            8 => new Point(0.75, 0.25),
            6 => new Point(0.75, 0.75),
            2 => new Point(0.25, 0.75),
            4 => new Point(0.25, 0.25),
            7 => new Point(0.25, 0.25),
            9 => new Point(0.75, 0.25),
            1 => new Point(0.25, 0.75),
            3 => new Point(0.75, 0.75),
            _ => new Point(0.5, 0.5),
        };
        if (section is 2 or 4 or 6 or 8)
            local = Orient(local, true);
        return new PictureViewport(2, local.X, local.Y);
    }
    protected override bool SupportsRegionInspection => true;

    public QuadBalanceView()
    {
        PreserveAspectRatio = true;
        var readout = new TextBlock { Text = "100%", Width = 42 };
        intensity.ValueChanged += (_, _) =>
        {
            // Rounds the slider value to a whole percent, e.g. 149.6 becomes 150 and the readout
            // shows 150%.
            traceIntensity = (int)Math.Round(intensity.Value);
            readout.Text = $"{traceIntensity}%";
        };
        color.SelectionChanged += (_, _) =>
        {
            // Index 0 is monochrome, 1 source color, 2 quadrant channels; quadrant channels also
            // counts as a color trace, so both flags are true for index 2.
            colorTrace = color.SelectedIndex != 0;
            quadrantColors = color.SelectedIndex == 2;
        };
        rotate.Checked += (_, _) => rotated = true;
        rotate.Unchecked += (_, _) => rotated = false;
        grid.Checked += (_, _) => showGrid = true;
        grid.Unchecked += (_, _) => showGrid = false;
        legal.ToolTip = "Nominal RGB pair / Y′ bounds; not a full-signal legality check";
        legal.Checked += (_, _) => showLegal = true;
        legal.Unchecked += (_, _) => showLegal = false;
        crt.ToolTip = "Connected traces; switches to density after 5 s of slow rendering. Toggle to retry.";
        // Checking also calls RetryGpuTrace, so toggling the box off and on requests the GPU trace
        // again.
        crt.Checked += (_, _) =>
        {
            gpuTrace = true;
            RetryGpuTrace();
        };
        crt.Unchecked += (_, _) => gpuTrace = false;
        full.Checked += (_, _) => native = true;
        full.Unchecked += (_, _) => native = false;
        half.Checked += (_, _) => SetHalfFrameRate(true);
        half.Unchecked += (_, _) => SetHalfFrameRate(false);
        // Contrast is read only inside Render, so a change must request a redraw.
        traceContrast.Changed += InvalidateRender;
        options.Children.Add(ScopeOptionsLayout.Section("Reference", grid, legal, rotate));
        ConfigureTraceSizing(traceWidth);
        options.Children.Add(ScopeOptionsLayout.Section(
            "Trace",
            traceWidth.Control,
            gridIntensity.Control,
            ScopeOptionsLayout.SliderRow("Intensity", intensity, readout),
            traceContrast.Control,
            persistence.Control,
            ScopeOptionsLayout.Section("Trace color", color),
            crt));
        options.Children.Add(ScopeOptionsLayout.Section("Performance", full, half));
        ObserveRenderSettings(options);
        WheelShortcuts.Configure(intensity, traceWidth, null, null, persistence);
        EnableGraphNavigation();
    }

    public override FrameworkElement OptionsElement => options;
    public override double DisplayAspectRatio => 1;
    internal bool FullInputSampling => native;
    protected override bool CanPrepareBeforeGpuAdmission => true;
    protected override VideoPixelFormat? RequestedFormat => null;

    /// <summary>
    /// colorMode carries the three-way choice; colorTrace is also written as a boolean, which
    /// RestoreSettings falls back to when colorMode is absent.
    /// </summary>
    public override IReadOnlyDictionary<string, string> CaptureSettings() => CaptureGraphNavigation(new Dictionary<string, string>
    {
        ["traceWidth"] = traceWidth.Setting,
        ["autoTraceSize"] = traceWidth.AutoSetting,
        ["persistence"] = persistence.Setting,
        ["gridIntensity"] = gridIntensity.Setting,
        ["traceContrast"] = traceContrast.Setting,
        ["traceIntensity"] = traceIntensity.ToString(),
        ["colorTrace"] = colorTrace.ToString(),
        ["colorMode"] = quadrantColors ? "QuadrantChannels" : (colorTrace ? "Source" : "Monochrome"),
        ["rotate45"] = rotated.ToString(),
        ["gpuTrace"] = gpuTrace.ToString(),
        ["grid"] = showGrid.ToString(),
        ["legalBoundaries"] = showLegal.ToString(),
        ["fullInputResolution"] = native.ToString(),
        ["halfFrameRate"] = half.IsChecked.GetValueOrDefault().ToString(),
    });

    /// <summary>
    /// Restores by setting controls rather than fields, so the constructor's event handlers update
    /// the backing fields; missing or unparsable entries leave the current state unchanged.
    /// </summary>
    public override void RestoreSettings(IReadOnlyDictionary<string, string> settings)
    {
        void RestoreToggle(string key, CheckBox control)
        {
            if (settings.TryGetValue(key, out var value) && bool.TryParse(value, out var enabled))
                control.IsChecked = enabled;
        }
        gridIntensity.Restore(settings);
        traceContrast.Restore(settings);
        RestoreGraphNavigation(settings);
        traceWidth.Restore(settings);
        persistence.Restore(settings);
        // Clamped to the slider range, e.g. a stored 450 restores as 300.
        if (settings.TryGetValue("traceIntensity", out var value) && int.TryParse(value, out var intensityPercent))
            intensity.Value = Math.Clamp(intensityPercent, 0, 300);
        // Any unrecognised colorMode string selects monochrome; the legacy boolean is consulted
        // only when colorMode is absent.
        if (settings.TryGetValue("colorMode", out var mode))
            color.SelectedIndex = mode == "QuadrantChannels" ? 2 : mode == "Source" ? 1 : 0;
        else if (settings.TryGetValue("colorTrace", out var legacyColor) && bool.TryParse(legacyColor, out var source))
            color.SelectedIndex = source ? 1 : 0;
        RestoreToggle("rotate45", rotate);
        RestoreToggle("gpuTrace", crt);
        RestoreToggle("grid", grid);
        RestoreToggle("legalBoundaries", legal);
        RestoreToggle("fullInputResolution", full);
        RestoreToggle("halfFrameRate", half);
    }

    /// <summary>
    /// Allocating wrapper around ProjectInto for callers outside the render loop; returns the four
    /// pane points before any rotation.
    /// </summary>
    internal static Point[] Project(VideoFrame frame, int x, int y, LuminanceTransform transform, int red, int green, int blue)
    {
        var points = new Point[4];
        ProjectInto(frame, x, y, transform, ChannelValueCalculator.For(frame), red, green, blue, points);
        return points;
    }

    /// <summary>
    /// Each channel is divided by the transform scale and placed 0.4 from center, so a value of 1
    /// lands 0.1 from the plot edge. Pane 0 is blue right/green up, pane 1 blue right/red down,
    /// pane 2 green left/red down, pane 3 green left/luma up; this order is relied on by quadrant
    /// coloring and ReferencePlanes. Values are not clamped, so blue 1.3 gives X 1.02, which Render
    /// drops as off-plot.
    /// </summary>
    private static void ProjectInto(VideoFrame frame, int x, int y, LuminanceTransform transform,
        ChannelValueCalculator calculator, int red, int green, int blue, Span<Point> points)
    {
        var blueValue = blue / (double)transform.Scale;
        var greenValue = green / (double)transform.Scale;
        var redValue = red / (double)transform.Scale;
        // Luma comes from the calculator with the pixel position, not from the normalized values
        // above.
        var luma = calculator.Value(PlotChannel.Luma, frame, x, y, red, green, blue);
        points[0] = new Point(0.5 + blueValue * 0.4, 0.5 - greenValue * 0.4);
        points[1] = new Point(0.5 + blueValue * 0.4, 0.5 + redValue * 0.4);
        points[2] = new Point(0.5 - greenValue * 0.4, 0.5 + redValue * 0.4);
        points[3] = new Point(0.5 - greenValue * 0.4, 0.5 - luma * 0.4);
    }

    protected override IEnumerable<Point> InspectorPoints(VideoFrame frame, int x, int y)
        => CaptureSampleProjection(frame)(x, y);

    /// <summary>
    /// Rotation is captured when the projection is built, so every sample from one projection uses
    /// the same layout; the luminance transform is rebuilt per sample.
    /// </summary>
    protected override Func<int, int, IEnumerable<Point>> CaptureSampleProjection(VideoFrame frame)
    {
        var rotation = EffectiveRotation;
        return (x, y) =>
        {
            var transform = LuminanceTransform.For(frame);
            // Reads one pixel from row y using the row stride; values stay unclamped so positions
            // match those Render computes.
            transform.ReadRgbUnclamped(frame, frame.Pixels.Slice(y * frame.RowBytes, frame.RowBytes), x,
                frame.PixelFormat, out var red, out var green, out var blue);
            return Project(frame, x, y, transform, red, green, blue).Select(point => Orient(point, rotation));
        };
    }

    /// <summary>
    /// Comparison flags apply to this call only; the finally block clears them even when rendering
    /// throws, so the next ordinary Render is unaffected.
    /// </summary>
    internal ScopeFrame RenderComparison(VideoFrame frame, int width, int height, ScopeFrame other, bool decorations,
        ComparisonDisplay display = ComparisonDisplay.GreenMagenta)
    {
        comparisonRender = true;
        comparisonDecorations = decorations;
        comparisonOther = other;
        comparisonDisplay = display;
        try { return RenderWithMembership(frame, width, height); }
        finally { comparisonRender = false; comparisonOther = null; }
    }

    protected override ScopeFrame Render(VideoFrame frame, int targetWidth, int targetHeight)
    {
        traceWidth.SetPlotSize(targetWidth, targetHeight);
        // The GPU trace requires no per-render sample mask; when it is off or unavailable, GPU
        // density is tried before falling back to CPU binning.
        var gpu = SampleMask == null && gpuTrace && GpuTraceAvailable && GpuTraceProcessor.Supports(frame);
        // Square side is the smaller target dimension clamped to 1..16384; e.g. 1920x1080 gives
        // 1080, which the CPU path further caps at 512.
        var gpuSize = Math.Max(1, Math.Min(Math.Min(targetWidth, targetHeight), 16384));
        var gpuDensity = SampleMask == null && !gpu && GpuDensityAvailable && GpuTraceProcessor.SupportsQuadDensity(frame, native, gpuSize, gpuSize);
        var size = gpu | gpuDensity ? gpuSize : Math.Min(gpuSize, 512);
        // checked guards the square against overflow; pixels hold four bytes per cell in blue,
        // green, red, alpha order.
        var length = checked(size * size);
        var result = ScopeFrame.Rent(size, size, 1, frame.Sequence, frame.Timestamp, frame.HasSignal,
            VideoColorSpace.Rec709, VideoTransferFunction.Sdr);
        var pixels = result.WritableBuffer;
        // The rented buffer may still hold an earlier frame, so it is cleared; cells that receive
        // no hits stay fully transparent.
        Array.Clear(pixels, 0, length * 4);
        // GPU path: references are drawn into the buffer and the trace is attached separately
        // through SetAnalysisTrace; CPU persistence is reset so old history is not blended in when
        // the CPU path resumes.
        if ((gpu | gpuDensity) is true)
        {
            if (!comparisonRender || comparisonDecorations)
                DrawReferences(pixels, size, frame.ColorSpace);
            SetAnalysisTrace(result, frame, new GpuTraceSettings(false, false,
                colorTrace && (!comparisonRender || comparisonDisplay is ComparisonDisplay.Mix or ComparisonDisplay.Difference or ComparisonDisplay.Split),
                false, false, native, 1,
                WhiteTrace ? 100 : traceIntensity, gpuDensity, false,
                persistence.Percent, PersistenceEpoch,
                0, WhiteTrace ? 1.0 : traceWidth.Value, 0, 0,
                -1, 0, false, 0,
                false, 33, 67,
                -1, -1, QuadBalance: true,
                QuadChannelColors: quadrantColors,
                QuadRotate45: EffectiveRotation));
            persistence.Reset();
            return result;
        }
        // Without full sampling one row is read per band of step rows; e.g. height 1080 and size
        // 512 give step 3 and 360 rows.
        var step = native ? 1 : Math.Max(1, (frame.Height + size - 1) / size);
        var rows = (frame.Height + step - 1) / step;
        // Workers never exceed the row count and each owns one bins array, so accumulation needs
        // no locking.
        var workers = Math.Min(ScopeParallel.MaxDegree, rows);
        if (bins.Length != workers || bins.Any(buffer => buffer.Length != length * 4))
            bins = Enumerable.Range(0, workers).Select(_ => new long[length * 4]).ToArray();
        var calculator = ChannelValueCalculator.For(frame);
        var transform = calculator.Transform;
        var highlight = HighlightBounds(frame);
        var rotate45 = EffectiveRotation;
        // In comparisons source color is kept only for Mix, Difference and Split displays;
        // weightedColor also turns on when a highlight region exists so highlighted pixels can
        // carry their own tint.
        var sourceColor = colorTrace && (!comparisonRender || comparisonDisplay is ComparisonDisplay.Mix or ComparisonDisplay.Difference or ComparisonDisplay.Split);
        var weightedColor = sourceColor || highlight != null;
        // The eight-pixel SIMD reader is not used for Uyvy8 or V210, which take per-pixel reads.
        var simd = LuminanceTransform.SupportsSimd(frame.PixelFormat) && frame.PixelFormat is not (VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210);
        var nativeMask = HasSampleMask ? frame.SampleMask : null;
        // Reads eight pixels at x with one SIMD load, then accumulates only lanes whose bit is
        // set; clearing the lowest bit each pass visits lanes 0b1010 as offsets 1 and 3. Pixels
        // are passed as included because lanes already come from the mask or cover every pixel.
        void accumulateExtendedBatch(System.ReadOnlySpan<byte> row, int x, int y, uint lanes, long[] local)
        {
            Vector256<int> red = default, green = default, blue = default;
            if (frame.PixelFormat == VideoPixelFormat.BgraFloat)
                PackedRgbSimd.ReadFloatCodes(row, x, out red, out green, out blue);
            else
                PackedRgbSimd.ReadBgra16Codes(row, x, out red, out green, out blue);
            while (lanes != 0)
            {
                var offset = System.Numerics.BitOperations.TrailingZeroCount(lanes);
                Accumulate(x + offset, y, red.GetElement(offset), green.GetElement(offset), blue.GetElement(offset), true, local);
                lanes &= lanes - 1;
            }
        }
        // Per-pixel counterpart used for row tails and single-lane blocks.
        void accumulateExtended(System.ReadOnlySpan<byte> row, int x, int y, long[] local)
        {
            BroadcastMonitor.Core.ExtendedRgbReader.ReadLevels(frame, row, x, frame.PixelFormat,
                out var red, out var green, out var blue);
            Accumulate(x, y, red, green, blue, true, local);
        }
        // Batching needs no per-render SampleMask and a frame mask that can be walked as RGB
        // blocks, so inclusion is settled by lanes instead of IncludesSample.
        var extendedBatches = BroadcastMonitor.Core.ExtendedRgbReader.SupportsInterleaved(frame.PixelFormat)
            && LuminanceTransform.IsSimdSupported
            && SampleMask == null
            && (!HasSampleMask || SelectedRgbBlocks.Matches(frame, nativeMask));
        // Projection uses unclamped values so out-of-range colors land off-plot, while the color
        // sums use clamped values so the later average stays between 0 and 1 of scale.
        void Accumulate(int x, int y, int red, int green, int blue, bool knownIncluded, long[] local)
        {
            if (!knownIncluded && !IncludesSample(x, y)) return;
            Span<Point> projected = stackalloc Point[4];
            ProjectInto(frame, x, y, transform, calculator, red, green, blue, projected);
            red = Math.Clamp(red, 0, transform.Scale);
            green = Math.Clamp(green, 0, transform.Scale);
            blue = Math.Clamp(blue, 0, transform.Scale);
            var highlighted = highlight is not null && InHighlight(highlight, x, y);
            // Because | binds tighter than &&, overlay needs a highlight region and then either a
            // highlighted pixel or a white or non-source trace. Overlay replaces channel values
            // with white at full scale, a fixed pale green tint (225, 245, 225 of 255), or yellow
            // for highlighted pixels.
            var overlay = highlight is not null && (WhiteTrace || !sourceColor) | highlighted;
            if (overlay)
            {
                if (WhiteTrace) blue = red = green = transform.Scale;
                else if (!sourceColor) { blue = transform.Scale * 225 / 255; green = transform.Scale * 245 / 255; red = blue; }
                if (highlighted) { blue = 0; red = green = transform.Scale; }
            }
            for (var pane = 0; pane < projected.Length; pane++)
            {
                var point = Orient(projected[pane], rotate45);
                // Points outside the unit square after orientation are dropped; both axes map 0..1
                // onto 0..size-1 pixels.
                if (point.X < 0 || point.X > 1 || point.Y < 0 || point.Y > 1) continue;
                // E.g. size 512 and point (0.75, 0.25) give column round(383.25)=383 and row
                // round(127.75)=128, so index (128*512+383)*4.
                var index = ((int)Math.Round(point.Y * (size - 1)) * size + (int)Math.Round(point.X * (size - 1))) * 4;
                // Quadrant channel mode keeps only the channels a pane plots: pane 0 keeps blue
                // and green, pane 1 blue and red, pane 2 green and red, pane 3 green only; overlay
                // colors override this.
                var paneBlue = quadrantColors && pane >= 2 ? 0 : blue;
                var paneGreen = quadrantColors && pane == 1 ? 0 : green;
                var paneRed = quadrantColors && pane is 0 or 3 ? 0 : red;
                if (overlay) { paneBlue = blue; paneGreen = green; paneRed = red; }
                local[index]++;
                local[index + 1] += paneBlue;
                local[index + 2] += paneGreen;
                local[index + 3] += paneRed;
            }
        }
        Parallel.For(0, workers, ScopeParallel.Options, worker =>
        {
            var local = bins[worker];
            // Each worker clears its own array because bins are reused across frames.
            Array.Clear(local);
            // An empty frame mask leaves the cleared array as this worker's contribution.
            if (extendedBatches && nativeMask?.IncludedPixels == 0) return;
            // Rows are interleaved: worker w takes scan lines w, w+workers, w+2*workers and so on.
            for (var scanLine = worker; scanLine < rows; scanLine += workers)
            {
                // Samples the middle row of each band, clamped to the last row; step 3 reads rows
                // 1, 4, 7 and onward.
                var sampledY = Math.Min(frame.Height - 1, scanLine * step + step / 2);
                var row = frame.Pixels.Slice(sampledY * frame.RowBytes, frame.RowBytes);
                var x = 0;
                if (extendedBatches && nativeMask == null)
                {
                    for (; x <= frame.Width - 8; x += 8)
                        accumulateExtendedBatch(row, x, sampledY, 0xff, local);
                    for (; x < frame.Width; x++)
                        accumulateExtended(row, x, sampledY, local);
                }
                else if (extendedBatches)
                {
                    var blocks = new SelectedRgbBlocks(nativeMask!, sampledY);
                    while (blocks.MoveNext(out x, out var lanes))
                    {
                        // Blocks with several lanes set and a full eight pixels in range use the
                        // batch reader; a single-lane block or one near the right edge is read
                        // pixel by pixel.
                        if (x <= frame.Width - 8 && !System.Numerics.BitOperations.IsPow2(lanes))
                        {
                            accumulateExtendedBatch(row, x, sampledY, lanes, local);
                            continue;
                        }
                        while (lanes != 0)
                        {
                            accumulateExtended(row, x + System.Numerics.BitOperations.TrailingZeroCount(lanes), sampledY, local);
                            lanes &= lanes - 1;
                        }
                    }
                }
                else
                {
                    // Generic path: pixels are not known to be included, so Accumulate checks
                    // IncludesSample for each; the scalar loop takes the tail, or every pixel when
                    // simd is false.
                    for (; x <= frame.Width - 8 && simd; x += 8)
                    {
                        transform.ReadEightRgb(row, x, frame.PixelFormat, out var reds, out var greens, out var blues);
                        for (var offset = 0; offset < 8; offset++)
                            Accumulate(x + offset, sampledY, reds.GetElement(offset), greens.GetElement(offset), blues.GetElement(offset), false, local);
                    }
                    for (; x < frame.Width; x++) { transform.ReadRgbUnclamped(frame, row, x, frame.PixelFormat, out var red, out var green, out var blue); Accumulate(x, sampledY, red, green, blue, false, local); }
                }
            }
        });
        // Gain compares full-frame pixel count with sampled count to make up for skipped rows;
        // e.g. 1920x1080 at 360 rows compares 2073600 with 691200.
        var gain = DensityRaster.SampleGain((long)frame.Width * frame.Height, (long)frame.Width * rows);
        toneMap.Configure(gain, WhiteTrace ? 100 : traceIntensity, TraceContrastPercent);
        // Merges worker arrays cell by cell; cells with no hits keep the cleared transparent
        // pixel.
        Parallel.For(0, length, ScopeParallel.Options, index =>
        {
            long blue = 0, green = 0, red = 0, count = 0;
            foreach (var buffer in bins) { count += buffer[index * 4]; blue += buffer[index * 4 + 1]; green += buffer[index * 4 + 2]; red += buffer[index * 4 + 3]; }
            if (count == 0) return;
            // Brightness comes from the tone map of the hit count scaled by 65536, or 255 for a
            // white trace with a highlight. Weighted color divides each channel sum by count times
            // scale for the mean fraction; two hits with blue 1023 and 0 at scale 1023 give half
            // the brightness in blue. Otherwise the fixed pale green tint is used.
            var luminance = WhiteTrace && highlight != null ? 255 : toneMap.Strength(count * 65536L);
            pixels[index * 4] = (byte)(luminance * (weightedColor ? blue / (double)(count * transform.Scale) : 225.0 / 255));
            pixels[index * 4 + 1] = (byte)(luminance * (weightedColor ? green / (double)(count * transform.Scale) : 245.0 / 255));
            pixels[index * 4 + 2] = (byte)(luminance * (weightedColor ? red / (double)(count * transform.Scale) : 225.0 / 255));
            pixels[index * 4 + 3] = 255;
        });
        // Post-processing runs white trace, width expansion (skipped for white traces),
        // persistence, comparison composite, then references last so lines and labels sit on top
        // of the trace.
        ApplyWhiteTrace(pixels, size, size);
        if (!WhiteTrace) traceWidth.Expand(pixels, size, size, true);
        persistence.Apply(pixels, size, size, frame, PersistenceEpoch);
        if (comparisonRender && comparisonDecorations) ComparisonRaster.Composite(pixels, comparisonOther?.Pixels ?? default, length, comparisonDisplay, WhiteTrace, true);
        if (!comparisonRender || comparisonDecorations)
            DrawReferences(pixels, size, frame.ColorSpace);
        return result;
    }

    /// <summary>
    /// Rotates about the center by 45 degrees and scales by 1/√2 so the square fits as a diamond:
    /// (1, 0.5) maps to (0.75, 0.25) and corner (1, 0) to (0.5, 0). FormatGraphHover and
    /// ReferencePlanes apply the inverse X' - Y' + 0.5, X' + Y' - 0.5.
    /// </summary>
    internal static Point Orient(Point point, bool rotate45)
        => rotate45 ? new(0.5 + (point.X - 0.5 + point.Y - 0.5) * 0.5, 0.5 + (point.Y - 0.5 - (point.X - 0.5)) * 0.5) : point;

    /// <summary>
    /// With green fixed, luma Kr·R + Kg·G + Kb·B spans Kg·G (red and blue 0) to Kg·G + Kr + Kb
    /// (both 1), where Kg = 1 - Kr - Kb. Rec709 weights are the default; green 1 gives a minimum of
    /// 0.7152 and green 0 a maximum of 0.2848.
    /// </summary>
    internal static (double Min, double Max) LegalLumaBounds(double green, VideoColorSpace colorSpace)
    {
        var (redWeight, blueWeight) = colorSpace switch
        {
            VideoColorSpace.Rec601 => (0.299, 0.114),
            VideoColorSpace.Rec2020 => (0.2627, 0.0593),
            _ => (0.2126, 0.0722),
        };
        var offset = (1 - redWeight - blueWeight) * green;
        return (offset, offset + redWeight + blueWeight);
    }

    /// <summary>
    /// Draws in a 0..end plot grid that ToUv maps into the 0.1..0.9 band used by ProjectInto before
    /// orientation, so references and trace line up.
    /// </summary>
    private void DrawReferences(byte[] pixels, int size, VideoColorSpace colorSpace)
    {
        var end = size - 1;
        var mid = (int)Math.Round(end * 0.5);
        // The squares outline the unit ranges of the blue/green, blue/red and green/red panes; the
        // luma pane gets a parallelogram through (G 0, Y′ 0), (G 1, Y′ Kg), (G 1, Y′ 1) and (G 0,
        // Y′ Kr+Kb).
        if (showLegal)
        {
            Line(mid, 0, end, 0);
            Line(end, 0, end, end);
            Line(end, end, 0, end);
            Line(0, end, 0, mid);
            Line(0, mid, end, mid);
            Line(mid, 0, mid, end);
            var legalMin = LegalLumaBounds(1, colorSpace).Min;
            var legalMax = LegalLumaBounds(0, colorSpace).Max;
            // Rows follow luma as (0.5 - luma*0.5) of end; for Rec709 at end 511, top is
            // round(0.1424*511)=73 and bottom round(0.3576*511)=183.
            var top = (int)Math.Round((0.5 - legalMin * 0.5) * end);
            var bottom = (int)Math.Round((0.5 - legalMax * 0.5) * end);
            Line(mid, mid, 0, top);
            Line(0, top, 0, 0);
            Line(0, 0, mid, bottom);
            Line(mid, bottom, mid, mid);
        }
        if (!showGrid) return;
        // Nine dim lines per axis at eighths, then brighter center lines and both diagonals.
        for (var i = 0; i <= 8; i++)
        {
            var p = (int)Math.Round(i * end / 8.0);
            Line(p, 0, p, end, 48, 58, 48, 180);
            Line(0, p, end, p, 48, 58, 48, 180);
        }
        Line(mid, 0, mid, end, 90, 110, 90, 220);
        Line(0, mid, end, mid, 90, 110, 90, 220);
        Line(0, 0, end, end, 90, 110, 90, 220);
        Line(0, end, end, 0, 90, 110, 90, 220);
        // Right and bottom label anchors stay beyond mid and left and top anchors at least 5 from
        // the edge, so labels keep to their side of the center on small plots.
        var rightEdge = Math.Max(mid + 1, size - 15);
        var rightEdgeTop = Math.Max(mid + 1, size - 27);
        var topEdgeX = Math.Max(5, mid - 27);
        var topEdgeY = Math.Max(5, mid - 15);
        Text(topEdgeX, 5, "Y′ 1"); Text(5, topEdgeY, "G 1");
        Text(mid + 5, 5, "G 1"); Text(rightEdgeTop, topEdgeY, "B 1");
        Text(5, mid + 5, "G 1"); Text(topEdgeX, rightEdge, "R 1");
        Text(rightEdgeTop, mid + 5, "B 1"); Text(mid + 5, rightEdge, "R 1");
        Text(mid + 5, mid + 5, "0");
        // Default color is the legal-boundary color; grid lines pass their own.
        void Line(int x1, int y1, int x2, int y2, byte blue = 90, byte green = 160, byte red = 180, byte alpha = 220)
        {
            var a = ToUv(x1, y1); var b = ToUv(x2, y2);
            gridIntensity.Line(pixels, size, size, (int)Math.Round(a.X * end), (int)Math.Round(a.Y * end),
                (int)Math.Round(b.X * end), (int)Math.Round(b.Y * end), blue, green, red, alpha);
        }
        // Max guards against end being 0 when the plot is one pixel wide.
        Point ToUv(int x, int y) => Orient(new(0.1 + 0.8 * x / Math.Max(1.0, end), 0.1 + 0.8 * y / Math.Max(1.0, end)), EffectiveRotation);
        // The text origin is kept at least 27 pixels from the right edge and 15 from the bottom
        // edge.
        void Text(int x, int y, string text)
        {
            var a = ToUv(x, y);
            gridIntensity.Text(pixels, size, size, Math.Clamp((int)Math.Round(a.X * end), 0, Math.Max(0, size - 27)),
                Math.Clamp((int)Math.Round(a.Y * end), 0, Math.Max(0, size - 15)), text);
        }
    }

    /// <summary>
    /// Exposes the same control instances used by the options panel.
    /// </summary>
    IEnumerable<ScopeControl> IScopeControls.GetControls() =>
    [
        .. PictureNavigationControls(),
        ScopeControl.IndexedChoice("color", "Color", color, "monochrome", "source", "quadrant"),
        ScopeControl.Toggle("rotate", "Rotate 45 degrees", rotate),
        ScopeControl.Toggle("grid", "Grid", grid), ScopeControl.Toggle("legal-boundaries", "Legal color boundaries", legal),
        ScopeControl.Toggle("full-resolution", "Full input sampling", full), ScopeControl.Toggle("half-frame-rate", "Half frame rate", half),
        ScopeControl.Toggle("gpu-trace", "CRT trace (GPU)", crt), ScopeControl.Number("intensity", "Trace intensity", intensity, "%"),
        traceContrast.AutomationControl(),
        traceWidth.AutomationControl(), traceWidth.AutoControl(),
        gridIntensity.AutomationControl(), persistence.AutomationControl(),
    ];

    /// <summary>
    /// Undoes the 45-degree orientation, then divides the offset from center by 0.4 to get channel
    /// fractions; unrotated (0.7, 0.3) reads B:50.0% Y′:50.0%. Right of center is labeled B, left
    /// G, below R, above Y′; invariant culture keeps the decimal point fixed.
    /// </summary>
    protected override string FormatGraphHover(Point position, VideoFrame frame)
    {
        if (EffectiveRotation)
            position = new Point(0.5 + position.X - position.Y, position.X + position.Y - 0.5);
        var sourceBlue = (position.X - 0.5) / 0.4;
        var sourceRed = (position.Y - 0.5) / 0.4;
        var blue = sourceBlue >= 0 ? "B" : "G";
        var channel = sourceRed >= 0 ? "R" : "Y′";
        return string.Create(CultureInfo.InvariantCulture, $"Cursor · {blue}:{Math.Abs(sourceBlue) * 100:0.0}% {channel}:{Math.Abs(sourceRed) * 100:0.0}%");
    }

    /// <summary>
    /// One plane per pane in ProjectInto order; sx and sy give each pane's axis directions, e.g.
    /// pane 1 (B / R) grows right and down. The forward map orients a normalized pair into display
    /// space, and the inverse undoes the rotation with the hover formula before dividing back.
    /// </summary>
    protected override IReadOnlyList<ReferencePlane> ReferencePlanes => [.. Enumerable.Range(0, 4).Select(index =>
    {
        var sx = index < 2 ? 0.4 : -0.4;
        var sy = index is 0 or 3 ? -0.4 : 0.4;
        return new ReferencePlane($"quad:{index}", index switch { 0 => "B / G", 1 => "B / R", 2 => "G / R", _ => "G / Y′" }, "normalized", "normalized", 0, 1, 0, 1,
            p => Orient(new Point(0.5 + p.X * sx, 0.5 + p.Y * sy), EffectiveRotation),
            p => { if (EffectiveRotation) p = new Point(0.5 + p.X - 0.5 - (p.Y - 0.5), 0.5 + p.X - 0.5 + p.Y - 0.5); return new Point((p.X - 0.5) / sx, (p.Y - 0.5) / sy); });
    })];
}

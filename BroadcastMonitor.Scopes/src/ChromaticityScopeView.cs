/*
 * Draws a CIE xy chromaticity scope. Each frame's pixels are turned into xy coordinates and
 * counted in a square density plane, which is then shaded into BGRA pixels. An optional dim color
 * field, grid, spectral locus, gamut triangle and white-point cross are drawn with it. Render uses
 * a GPU trace when it is available; otherwise RenderCpu spreads rows across workers, each with a
 * private plane, and merges them. Magnification and the two pan fields drive every xy-to-screen
 * mapping: rendering, hover text, reference planes and the inspector. SetPan keeps the pan values
 * inside the range the current zoom allows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Intrinsics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Checkbox and slider handlers only write plain fields; the next Render reads them. Settings
/// round-trip as strings through CaptureSettings and RestoreSettings.
/// </summary>
internal sealed class ChromaticityScopeView : RealtimeScopeView, IScopeControls
{
    private readonly ScopeGridIntensity gridIntensity = new();
    private readonly Dictionary<string, CheckBox> toggles = new();
    private readonly TraceWidth traceWidth = new();
    private readonly TracePersistence persistence = new();
    private readonly ScopeMagnification magnification = new();
    private readonly ComboBox gamutSelector;
    private readonly StackPanel options;
    /// <summary>
    /// Set by the checkbox handlers in the constructor; the initial values match each checkbox's
    /// initial IsChecked.
    /// </summary>
    private bool colorTrace = true, nativeResolution, gridEnabled = true, locusEnabled = true, gamutGuideEnabled = true, colorBackground;
    private ChromaticityGamut selectedGamut = ChromaticityGamut.Source;
    private readonly GraphTwoAxisPan graphPan;
    private readonly Slider intensitySlider;
    private readonly TextBlock intensityReadout;
    private int traceIntensity = 100;
    private double horizontalPan, verticalPan;
    /// <summary>
    /// Merged trace counts, one long per plot pixel. The array is reused across frames and
    /// reallocated only when the plot area changes.
    /// </summary>
    private long[] density = System.Array.Empty<long>();
    /// <summary>
    /// One private count plane per worker, so workers never write to a shared array during
    /// accumulation.
    /// </summary>
    private long[][] workerDensity = System.Array.Empty<long[]>();
    /// <summary>
    /// Points at the rented frame's buffer during a render; CompositeColorBackground and
    /// DrawReferences write into it.
    /// </summary>
    private byte[] pixels = System.Array.Empty<byte>();
    private byte[] colorBackgroundPixels = System.Array.Empty<byte>();
    /// <summary>
    /// Size, zoom and pan the cached background was built for; a mismatch forces
    /// EnsureColorBackground to rebuild it.
    /// </summary>
    private (int Size, double Zoom, double PanX, double PanY) colorBackgroundKey;
    private bool colorBackgroundValid;
    /// <summary>
    /// Built once and reused until any part of cpuProjectionKey changes, such as gamut, transfer
    /// function, scale, size, zoom or pan.
    /// </summary>
    private ChromaticityFixedProjection? cpuProjection;
    private (ChromaticityGamut Gamut, VideoTransferFunction Transfer, int Scale, int Size, double Zoom, double PanX, double PanY) cpuProjectionKey;

    public ChromaticityScopeView()
    {
        PreserveAspectRatio = true;
        gamutSelector = new ComboBox { ItemsSource = ChromaticityReference.Options, SelectedIndex = 0, MinWidth = 150 };
        gamutSelector.ToolTip = "CIE conversion primaries · Source: metadata, or Rec.709 if unknown";
        // Falls back to Source when the selected item is not a ChromaticityGamutOption.
        gamutSelector.SelectionChanged += (_, _) => selectedGamut = (gamutSelector.SelectedItem as ChromaticityGamutOption)?.Value ?? ChromaticityGamut.Source;
        // Toggle registers each checkbox under a settings key, which CaptureSettings,
        // RestoreSettings and GetControls look up later.
        var trace = Toggle("colorTrace", "Color trace", true);
        trace.Checked += (_, _) => colorTrace = true; trace.Unchecked += (_, _) => colorTrace = false;
        var background = Toggle("colorBackground", "Color background", false);
        background.ToolTip = "Show a dim CIE color field inside the spectral locus.";
        background.Checked += (_, _) => colorBackground = true; background.Unchecked += (_, _) => colorBackground = false;
        var grid = Toggle("grid", "xy grid", true);
        grid.Checked += (_, _) => gridEnabled = true; grid.Unchecked += (_, _) => gridEnabled = false;
        var locus = Toggle("spectralLocus", "Spectral locus", true);
        locus.Checked += (_, _) => locusEnabled = true; locus.Unchecked += (_, _) => locusEnabled = false;
        var guide = Toggle("gamutGuide", "Gamut triangle", true);
        guide.Checked += (_, _) => gamutGuideEnabled = true; guide.Unchecked += (_, _) => gamutGuideEnabled = false;
        var full = Toggle("fullInputResolution", "Full input sampling", false);
        full.ToolTip = "Analyze every pixel; adaptive sampling is faster with similar results";
        full.Checked += (_, _) => nativeResolution = true; full.Unchecked += (_, _) => nativeResolution = false;
        var half = Toggle("halfFrameRate", "Half frame rate", false);
        half.Checked += (_, _) => SetHalfFrameRate(true);
        half.Unchecked += (_, _) => SetHalfFrameRate(false);
        intensitySlider = new Slider { Minimum = 0, Maximum = 300, Value = 100, TickFrequency = 10, Width = 120 };
        intensityReadout = new TextBlock { Text = "100%", Width = 42, Foreground = new SolidColorBrush(Color.FromRgb(181, 181, 181)) };
        // The slider value is rounded to a whole percent; 0 to 300 maps straight to
        // traceIntensity.
        intensitySlider.ValueChanged += (_, _) => { traceIntensity = (int)System.Math.Round(intensitySlider.Value); intensityReadout.Text = $"{traceIntensity}%"; };
        options = new StackPanel();
        traceContrast.Changed += InvalidateRender;
        options.Children.Add(ScopeOptionsLayout.Section("Display", magnification.Control, background));
        options.Children.Add(ScopeOptionsLayout.Section("Reference", grid, locus, guide));
        ConfigureTraceSizing(traceWidth);
        options.Children.Add(ScopeOptionsLayout.Section("Trace", traceWidth.Control, gridIntensity.Control, ScopeOptionsLayout.SliderRow("Intensity", intensitySlider, intensityReadout), traceContrast.Control, persistence.Control, trace));
        options.Children.Add(ScopeOptionsLayout.Section("Performance", full, half));
        ObserveRenderSettings(gamutSelector, options);
        WheelShortcuts.Configure(intensitySlider, traceWidth, magnification, gamutSelector, persistence);
        // Touch panning applies only in scope region 0 and only while zoomed in past 1.
        WheelShortcuts.TouchPan = movement => { if (ScopeRegion == 0 && CanPan) Pan(movement); };
        graphPan = new GraphTwoAxisPan(OutputSurface, () => CanPan, Pan, ResetPan);
        // The allowed pan range depends on zoom, so pan is clamped again whenever zoom changes.
        // For example, dropping to zoom 1 forces both pans to 0. An active drag is cancelled once
        // panning is no longer possible.
        magnification.Changed += () => { SetPan(horizontalPan, verticalPan); if (!CanPan) graphPan.Cancel(); };
    }

    public override FrameworkElement? PrimarySelector => gamutSelector;
    public override FrameworkElement? OptionsElement => options;
    public override double DisplayAspectRatio => 1;
    protected override VideoPixelFormat? RequestedFormat => null;

    public override IReadOnlyDictionary<string, string> CaptureSettings()
    {
        // Each checkbox is stored as "True" or "False"; an indeterminate (null) IsChecked is saved
        // as False.
        var settings = toggles.ToDictionary(pair => pair.Key, pair => (pair.Value.IsChecked ?? false).ToString());
        settings["gamut"] = SelectedGamut.ToString();
        settings["gridIntensity"] = gridIntensity.Setting; settings["traceContrast"] = traceContrast.Setting;
        settings["traceIntensity"] = traceIntensity.ToString();
        settings["traceWidth"] = traceWidth.Setting; settings["autoTraceSize"] = traceWidth.AutoSetting;
        settings["persistence"] = persistence.Setting; settings["magnification"] = magnification.Setting;
        // Invariant culture keeps the decimal separator the same as the one ParsePan expects.
        settings["horizontalPan"] = horizontalPan.ToString(CultureInfo.InvariantCulture);
        settings["verticalPan"] = verticalPan.ToString(CultureInfo.InvariantCulture);
        return settings;
    }

    public override void RestoreSettings(IReadOnlyDictionary<string, string> settings)
    {
        // Magnification is restored before pan so that SetPan, at the end, clamps against the
        // restored zoom.
        gridIntensity.Restore(settings); traceContrast.Restore(settings); traceWidth.Restore(settings); persistence.Restore(settings); magnification.Restore(settings, "magnification");
        // Missing keys or values that are not booleans leave a checkbox unchanged. Setting
        // IsChecked fires its Checked or Unchecked handler, which updates the matching field.
        foreach (var (key, control) in toggles)
            if (settings.TryGetValue(key, out var raw) && bool.TryParse(raw, out var value)) control.IsChecked = value;
        // The gamut name is parsed case-insensitively. It is applied only if that value appears in
        // the selector's options; otherwise the current selection stays.
        if (settings.TryGetValue("gamut", out var gamut) && Enum.TryParse<ChromaticityGamut>(gamut, true, out var parsed) && ChromaticityReference.Options.Any(option => option.Value == parsed))
            gamutSelector.SelectedItem = ChromaticityReference.Options.First(option => option.Value == parsed);
        // The value is clamped to the slider's 0–300 range; the slider's ValueChanged handler then
        // updates traceIntensity.
        if (settings.TryGetValue("traceIntensity", out var intensityText) && int.TryParse(intensityText, out var trace))
            intensitySlider.Value = Math.Clamp(trace, 0, 300);
        // A missing or non-finite pan keeps the current value as the fallback.
        var nextPanX = ParsePan(settings, "horizontalPan", horizontalPan);
        var nextPanY = ParsePan(settings, "verticalPan", verticalPan);
        SetPan(nextPanX, nextPanY);
    }

    private ChromaticityGamut SelectedGamut => selectedGamut;
    internal bool CanPan => magnification.Value > 1;
    internal void Pan(Vector movement)
    {
        if (!double.IsFinite(movement.X) || !double.IsFinite(movement.Y)) return;
        // Movement is divided by zoom. X is subtracted and Y added, so the two axes react in
        // opposite senses. For example, at zoom 4 a movement.X of 0.2 lowers horizontalPan by
        // 0.05.
        SetPan(horizontalPan - movement.X / magnification.Value, verticalPan + movement.Y / magnification.Value);
    }
    internal void ResetPan() => SetPan(0, 0);

    private void SetPan(double x, double y)
    {
        // maximum = 0.5 − 0.5/zoom: zoom 2 allows ±0.25, and zoom 4 allows ±0.375. Zoom 1 or below
        // gives 0, so pan is locked to the centre.
        var maximum = Math.Max(0, .5 - .5 / magnification.Value);
        // NaN or infinite input resets that axis to 0 before clamping.
        var nextX = Math.Clamp(double.IsFinite(x) ? x : 0, -maximum, maximum);
        var nextY = Math.Clamp(double.IsFinite(y) ? y : 0, -maximum, maximum);
        // Skips the redraw when clamping leaves both values unchanged.
        if (nextX == horizontalPan && nextY == verticalPan) return;
        horizontalPan = nextX; verticalPan = nextY; InvalidateRender();
    }

    private static double ParsePan(IReadOnlyDictionary<string, string> settings, string key, double fallback)
        => !settings.TryGetValue(key, out var raw) || !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value) ? fallback : value;

    protected override ScopeFrame Render(VideoFrame frame, int targetWidth, int targetHeight)
    {
        traceWidth.SetPlotSize(targetWidth, targetHeight);
        // The plot is square, with a side equal to the smaller target dimension and at least 1.
        // For example, 1920×1080 gives a 1080×1080 plot.
        var size = Math.Max(1, Math.Min(targetWidth, targetHeight));
        var result = ScopeFrame.Rent(size, size, 1, frame.Sequence, frame.Timestamp, frame.HasSignal,
            VideoColorSpace.Rec709, VideoTransferFunction.Sdr);
        // The buffer is BGRA, 4 bytes per pixel, cleared because later stages only add to or blend
        // over it.
        pixels = result.WritableBuffer; Array.Clear(pixels, 0, size * size * 4);
        // Source resolves against the frame's own color space.
        var gamut = ChromaticityReference.Resolve(SelectedGamut, frame.ColorSpace);
        // Zoom and pan are copied once, so every stage of this frame maps coordinates with the
        // same values.
        var zoom = magnification.Value;
        var panX = horizontalPan;
        var panY = verticalPan;
        // On the GPU path, only the background and references are drawn into pixels here; the
        // trace settings go to SetAnalysisTrace. White-trace mode forces intensity 100 and width
        // 1.
        if (GpuDensityAvailable && GpuTraceProcessor.SupportsDensity(frame) && GpuTraceProcessor.SupportsDensityTarget(size, size, false))
        {
            if (colorBackground) CompositeColorBackground(size, zoom, panX, panY);
            DrawReferences(size, gamut, zoom, panX, panY);
            SetAnalysisTrace(result, frame, new(false, true, colorTrace, false, false, nativeResolution, zoom,
                WhiteTrace ? 100 : traceIntensity, true, false, persistence.Percent, PersistenceEpoch, 0,
                WhiteTrace ? 1 : traceWidth.Value, 0, panY, (int)gamut, panX));
            persistence.Reset();
            return result;
        }
        // CPU order: accumulate the trace, then white-trace, widen, and apply persistence. The
        // background is composited and the references drawn last, so they are never widened or
        // carried over by persistence.
        RenderCpu(frame, size, gamut, zoom, panX, panY);
        ApplyWhiteTrace(pixels, size, size);
        if (!WhiteTrace) traceWidth.Expand(pixels, size, size, true);
        persistence.Apply(pixels, size, size, frame, PersistenceEpoch);
        if (colorBackground) CompositeColorBackground(size, zoom, panX, panY);
        DrawReferences(size, gamut, zoom, panX, panY);
        return result;
    }

    private void RenderCpu(VideoFrame frame, int size, ChromaticityGamut gamut, double zoom, double panX, double panY)
    {
        var planeLength = size * size;
        // Reallocated only when the plot area changes; the merge refills it every frame.
        if (density.Length != planeLength) density = new long[planeLength];
        // Without full sampling, the step is ceil(width/size), about one sample per plot column.
        // For example, 3840 wide on a 1080 plot gives (3840+1079)/1080 = 4.
        var stepX = nativeResolution ? 1 : Math.Max(1, (frame.Width + size - 1) / size);
        var stepY = nativeResolution ? 1 : Math.Max(1, (frame.Height + size - 1) / size);
        // There are never more workers than sampled rows. For example, height 2160 with stepY 2
        // yields up to 1080 rows, and then the scheduler limit applies.
        var workers = Math.Min(ScopeParallel.MaxDegree, Math.Max(1, (frame.Height + stepY - 1) / stepY));
        // Worker planes are rebuilt when the worker count or plane size changes; otherwise they
        // are reused and cleared by each worker.
        if (workerDensity.Length != workers || workerDensity.Any(local => local.Length != planeLength))
            workerDensity = Enumerable.Range(0, workers).Select(_ => new long[planeLength]).ToArray();
        var highlight = PrepareHighlight(frame, planeLength, workers);
        var transform = LuminanceTransform.For(frame);
        var extendedRgb = ExtendedRgbReader.Supports(frame.PixelFormat);
        var nativeMask = HasSampleMask ? frame.SampleMask : null;
        // The masked 8-lane path needs: every column sampled, an extended RGB format other than
        // Gbrp16, SIMD support, no SampleMask, and a native mask that SelectedRgbBlocks accepts.
        var selectedBatches = stepX == 1 && extendedRgb && frame.PixelFormat != VideoPixelFormat.Gbrp16 &&
                              LuminanceTransform.IsSimdSupported && SampleMask == null &&
                              SelectedRgbBlocks.Matches(frame, nativeMask);
        // The unmasked 8-lane path has the same format and SIMD requirements but applies only when
        // no sample mask exists.
        var extendedBatches = stepX == 1 && extendedRgb && frame.PixelFormat != VideoPixelFormat.Gbrp16 &&
                              !HasSampleMask && LuminanceTransform.IsSimdSupported;
        var fixedProjectionKey = (gamut, frame.TransferFunction, transform.Scale, size, zoom, panX, panY);
        if (cpuProjection == null || cpuProjectionKey != fixedProjectionKey)
        {
            cpuProjection = new ChromaticityFixedProjection(gamut, frame.TransferFunction, transform.Scale, size, zoom, panX, panY);
            cpuProjectionKey = fixedProjectionKey;
        }
        var projection = cpuProjection;
        Parallel.For(0, workers, ScopeParallel.Options, worker =>
        {
            // Each worker clears its own plane, so no shared clear is needed before the loop.
            var local = workerDensity[worker]; Array.Clear(local);
            // Sampled rows are interleaved across workers. For example, with 4 workers, worker 1
            // takes rows 1, 5, 9 and so on.
            for (var rowIndex = worker; rowIndex * stepY < frame.Height; rowIndex += workers)
            {
                // Samples the middle row of each step band, clamped to the last row. For example,
                // stepY 4 and rowIndex 2 read y = 8 + 2 = 10.
                var y = Math.Min(frame.Height - 1, rowIndex * stepY + stepY / 2);
                var row = frame.Pixels.Slice(y * frame.RowBytes, frame.RowBytes);
                if (selectedBatches)
                {
                    // Walks the row in 8-pixel blocks, each with a bitmask of the selected pixels.
                    var blocks = new SelectedRgbBlocks(nativeMask, y);
                    while (blocks.MoveNext(out var originX, out var mask))
                    {
                        // Falls back to per-pixel reads when a vector load would run past the row
                        // end (originX > width − 8) or when exactly one pixel in the block is
                        // selected.
                        if (originX > frame.Width - 8 || System.Numerics.BitOperations.IsPow2(mask))
                        {
                            // mask &= mask − 1 clears the lowest set bit, and TrailingZeroCount
                            // gives that bit's lane. Only selected pixels are projected.
                            for (; mask != 0; mask &= mask - 1)
                            {
                                var pixelX = originX + System.Numerics.BitOperations.TrailingZeroCount(mask);
                                transform.ReadRgb(frame, row, pixelX, frame.PixelFormat, out var r, out var g, out var b);
                                var point = projection.Project(r, g, b);
                                Add(local, size, point); AddHighlight(pixelX, y, point);
                            }
                            continue;
                        }
                        // Loads all 8 lanes at once, then projects only the lanes whose mask bit
                        // is set.
                        ReadGeneric(row, originX, out var red, out var green, out var blue);
                        for (; mask != 0; mask &= mask - 1)
                        {
                            var lane = System.Numerics.BitOperations.TrailingZeroCount(mask);
                            var coordinate = projection.ProjectNominal(red.GetElement(lane), green.GetElement(lane), blue.GetElement(lane));
                            Add(local, size, coordinate);
                            AddHighlight(originX + lane, y, coordinate);
                        }
                    }
                    // The masked block walk covers the whole row, so the unmasked loops below are
                    // skipped.
                    continue;
                }
                // x carries over between loops, so the scalar tail starts where the batches
                // stopped. For example, width 1923 batches 0–1919 in eights and reads 1920–1922
                // one by one.
                var x = 0;
                if (extendedBatches)
                    for (; x <= frame.Width - 8; x += 8)
                    {
                        ReadGeneric(row, x, out var red, out var green, out var blue);
                        AccumulateBatch(local, size, red, green, blue, projection, 8, highlight, worker, x, y);
                    }
                else if (!HasSampleMask && stepX == 1 && LuminanceTransform.SupportsSimd(frame.PixelFormat))
                {
                    // V210 packs 6 pixels per group, and x/6 is the group index. After this loop x
                    // > width − 6, so the 8-wide loop below does not run for V210.
                    if (frame.PixelFormat == VideoPixelFormat.V210)
                        for (; x <= frame.Width - 6; x += 6)
                        {
                            transform.ReadV210Rgb(row, x / 6, out var red, out var green, out var blue, false);
                            AccumulateBatch(local, size, red, green, blue, projection, 6, highlight, worker, x, y);
                        }
                    for (; x <= frame.Width - 8; x += 8)
                    {
                        transform.ReadEightRgb(row, x, frame.PixelFormat, out var red, out var green, out var blue, false);
                        AccumulateBatch(local, size, red, green, blue, projection, 8, highlight, worker, x, y);
                    }
                }
                // The scalar tail honours stepX and the per-sample mask; when batches ran, it only
                // picks up the leftover pixels.
                for (; x < frame.Width; x += stepX)
                    if (IncludesSample(x, y))
                    {
                        transform.ReadRgb(frame, row, x, frame.PixelFormat, out var r, out var g, out var b); 
                        var point = projection.Project(r, g, b);
                        Add(local, size, point); AddHighlight(x, y, point);
                    }
            }

            // Adds the sample to this worker's highlight plane only when the highlight region
            // includes its source pixel.
            void AddHighlight(int sampleX, int sampleY, (int X, int Y) sample)
            {
                if (highlight?.Includes(sampleX, sampleY) == true) Add(highlight.Workers[worker], size, sample);
            }
        });
        // Each plot worker owns a complete plane, so no contended interlocked increments are required.
        DensityPlaneMerge.Merge(workerDensity, density);
        highlight?.Merge();
        // Float BGRA is read with the float reader; every other extended format uses the 16-bit
        // reader.
        void ReadGeneric(ReadOnlySpan<byte> row, int x, out Vector256<int> red, out Vector256<int> green, out Vector256<int> blue)
        {
            if (frame.PixelFormat == VideoPixelFormat.BgraFloat)
                PackedRgbSimd.ReadFloatNominal(row, x, out red, out green, out blue);
            else
                PackedRgbSimd.ReadBgra16Nominal(row, x, out red, out green, out blue);
        }
        // sampleCount = ceil(w/stepX) × ceil(h/stepY), computed in long. For example, 3840×2160
        // with steps 4 and 2 gives 960 × 1080 = 1,036,800 samples out of 8,294,400 pixels. The
        // gain compensates for the skipped pixels.
        var sampleCount = (long)((frame.Width + stepX - 1) / stepX) * ((frame.Height + stepY - 1) / stepY);
        var gain = DensityRaster.SampleGain((long)frame.Width * frame.Height, sampleCount);
        Parallel.For(0, size, ScopeParallel.Options, y =>
        {
            for (var x = 0; x < size; x++)
            {
                var index = y * size + x;
                // The count is capped at int.MaxValue before narrowing.
                var intensity = DensityRaster.PhosphorStrength(
                    (int)Math.Min(int.MaxValue, density[index]), 1, gain,
                    WhiteTrace ? 100 : traceIntensity, TraceContrastPercent);
                // Empty bins stay black from the earlier clear.
                if (intensity == 0) continue;
                byte blue, green, red;
                if (!colorTrace)
                {
                    // Without a color trace, every bin uses one fixed tint.
                    blue = 150; green = 255; red = 170;
                }
                else
                {
                    (blue, green, red) = PlotColor(x, y, size, zoom, panX, panY);
                }
                // In white-trace mode with a highlight active, every lit bin becomes full-strength
                // white before the highlight is mixed in.
                if (WhiteTrace && highlight is not null)
                {
                    blue = green = red = 255;
                    intensity = 255;
                }
                var globalDensity = density[index];
                highlight?.Mix(index, globalDensity, ref blue, ref green, ref red);
                var offset = index * 4;
                // Each channel is scaled by intensity/255. For example, green 255 at intensity 128
                // becomes 128.
                pixels[offset] = (byte)(blue * intensity / 255);
                pixels[offset + 1] = (byte)(green * intensity / 255);
                pixels[offset + 2] = (byte)(red * intensity / 255);
                pixels[offset + 3] = 255;
            }
        });
    }

    /// <summary>
    /// lanes is 6 for V210 groups and 8 otherwise; only that many vector elements are projected.
    /// </summary>
    private static void AccumulateBatch(long[] density, int size, Vector256<int> red, Vector256<int> green,
        Vector256<int> blue, ChromaticityFixedProjection projection, int lanes,
        AnalysisTraceHighlight? highlight, int worker, int x, int y)
    {
        for (var lane = 0; lane < lanes; lane++)
        {
            var point = projection.ProjectNominal(red.GetElement(lane), green.GetElement(lane), blue.GetElement(lane));
            Add(density, size, point);
            if (highlight?.Includes(x + lane, y) == true) Add(highlight.Workers[worker], size, point);
        }
    }

    private static void Add(long[] target, int size, (int X, int Y) point)
    {
        // The unsigned casts reject negative and too-large coordinates with one comparison each,
        // so points outside the plot are dropped.
        if ((uint)point.X < (uint)size && (uint)point.Y < (uint)size) target[point.Y * size + point.X]++;
    }

    private void DrawReferences(int size, ChromaticityGamut gamut, double zoom, double panX, double panY)
    {
        // Maps both xy ends through the current zoom and pan, then draws with alpha 210.
        void Line((double X, double Y) first, (double X, double Y) second, byte blue, byte green, byte red)
        {
            var a = ChromaticityReference.Pixel(first.X, first.Y, size, size, zoom, panX, panY);
            var b = ChromaticityReference.Pixel(second.X, second.Y, size, size, zoom, panX, panY);
            gridIntensity.Line(pixels, size, size, a.X, a.Y, b.X, b.Y, blue, green, red, 210);
        }
        if (gridEnabled)
        {
            // Vertical lines at x = 0.0 to 0.8 in steps of 0.1, spanning 5%–95% of the height,
            // which matches the plot's top and bottom margins.
            for (var i = 0; i <= 8; i++)
            {
                var x = ChromaticityReference.Pixel(i / 10d, 0, size, size, zoom, panX, panY).X;
                gridIntensity.GridLine(pixels, size, size, x, (int)(size * .05), x, (int)(size * .95));
            }
            // Horizontal lines at y = 0.0 to 0.9, spanning 8%–92% of the width, which matches the
            // left and right margins.
            for (var i = 0; i <= 9; i++)
            {
                var y = ChromaticityReference.Pixel(0, i / 10d, size, size, zoom, panX, panY).Y;
                gridIntensity.GridLine(pixels, size, size, (int)(size * .08), y, (int)(size * .92), y);
            }
            // Label scale grows by one for every 700 pixels. For example, a 1400 plot draws labels
            // at scale 2.
            var scale = Math.Max(1, size / 700);
            gridIntensity.Text(pixels, size, size, Math.Max(0, size - 28 * scale), Math.Max(0, size - 18 * scale), "x", scale);
            gridIntensity.Text(pixels, size, size, 4 * scale, 4 * scale, "y", scale);
        }
        if (locusEnabled)
        {
            var locus = ChromaticityReference.SpectralLocus;
            for (var i = 1; i < locus.Count; i++) Line(locus[i - 1], locus[i], 110, 130, 110);
            // The closing edge from the last locus point back to the first is drawn in its own
            // color.
            Line(locus[^1], locus[0], 100, 90, 125);
        }
        if (gamutGuideEnabled)
        {
            var p = ChromaticityReference.PrimaryCoordinates(gamut);
            // The triangle joins the three primaries of the resolved gamut.
            Line(p[0], p[1], 75, 95, 125); Line(p[1], p[2], 75, 95, 125); Line(p[2], p[0], 75, 95, 125);
        }
        // A 5-pixel cross marks the D65 white point (0.3127, 0.329).
        var white = ChromaticityReference.Pixel(.3127, .329, size, size, zoom, panX, panY);
        for (var offset = -2; offset <= 2; offset++)
        {
            gridIntensity.Blend(pixels, size, size, white.X + offset, white.Y, 210, 210, 210, 220);
            gridIntensity.Blend(pixels, size, size, white.X, white.Y + offset, 210, 210, 210, 220);
        }
    }

    /// <summary>
    /// Inverts the plot mapping: margins 8%/92% horizontally and 5%/95% vertically, with the graph
    /// spanning x 0–0.8 and y 0–0.9. It then converts xy to XYZ with Y = 1 and applies the standard
    /// XYZ-to-linear-sRGB matrix.
    /// </summary>
    private static (byte Blue, byte Green, byte Red) PlotColor(int x, int y, int size, double zoom, double panX, double panY)
    {
        var left = size * .08; var right = size * .92; var top = size * .05; var bottom = size * .95;
        var plotX = (x - left) / Math.Max(1, right - left); var plotY = (bottom - y) / Math.Max(1, bottom - top);
        var graphX = ((plotX - .5) / zoom + .5 + panX) * .8;
        var graphY = ((plotY - .5) / zoom + .5 + panY) * .9;
        // Near y = 0 the XYZ division would blow up, so the fixed mono tint is returned instead.
        if (graphY <= 1e-6) return (150, 255, 170);
        // For D65 (x 0.3127, y 0.329), xx ≈ 0.9505 and zz ≈ 1.089, giving r, g and b all near 1,
        // which is white.
        var xx = graphX / graphY; var zz = (1 - graphX - graphY) / graphY;
        var r = (3.2406 * xx - 1.5372 - .4986 * zz); var g = (-.9689 * xx + 1.8758 + .0415 * zz);
        var b = (.0557 * xx - .204 + 1.057 * zz);
        // Dividing by the largest channel keeps hue but pushes brightness to full; negative
        // channels are clamped to 0 below.
        var bright = Math.Max(r, Math.Max(g, b));
        if (bright > 0) { r /= bright; g /= bright; b /= bright; }
        // The square root lifts dark values before scaling to 0–255, and the tuple comes back in
        // BGR order.
        return ((byte)Math.Round(Math.Sqrt(Math.Clamp(b, 0, 1)) * 255),
                (byte)Math.Round(Math.Sqrt(Math.Clamp(g, 0, 1)) * 255),
                (byte)Math.Round(Math.Sqrt(Math.Clamp(r, 0, 1)) * 255));
    }

    /// <summary>
    /// A per-channel maximum keeps whichever is brighter, trace or background, so the dim field
    /// never darkens the trace.
    /// </summary>
    private void CompositeColorBackground(int size, double zoom, double panX, double panY)
    {
        EnsureColorBackground(size, zoom, panX, panY);
        Parallel.For(0, size, ScopeParallel.Options, y =>
        {
            var row = y * size * 4;
            for (var offset = row; offset < row + size * 4; offset += 4)
            {
                pixels[offset] = Math.Max(pixels[offset], colorBackgroundPixels[offset]);
                pixels[offset + 1] = Math.Max(pixels[offset + 1], colorBackgroundPixels[offset + 1]);
                pixels[offset + 2] = Math.Max(pixels[offset + 2], colorBackgroundPixels[offset + 2]);
                pixels[offset + 3] = 255;
            }
        });
    }

    private void EnsureColorBackground(int size, double zoom, double panX, double panY)
    {
        var key = (size, zoom, panX, panY);
        // Reuses the cached field while size, zoom and pan are unchanged.
        if (colorBackgroundValid && colorBackgroundKey == key) return;
        // A checked multiply throws on overflow instead of allocating a wrong-sized buffer.
        var required = checked(size * size * 4);
        if (colorBackgroundPixels.Length != required) colorBackgroundPixels = new byte[required];
        else Array.Clear(colorBackgroundPixels);

        var locus = ChromaticityReference.SpectralLocus;
        var left = size * .05;
        var right = size * .95;
        for (var y = 0; y < size; y++)
        {
            // Maps the pixel row to graph y with the same vertical margins PlotColor uses (5%/95%
            // of size).
            var graphY = ((((right - y) / Math.Max(1, right - left)) - .5) / zoom + .5 + panY) * .9;
            var minimum = double.PositiveInfinity;
            var maximum = double.NegativeInfinity;
            // Scanline fill: finds where this row's graph y crosses each locus edge, including the
            // closing edge via the modulo.
            for (var index = 0; index < locus.Count; index++)
            {
                var (x1, y1) = locus[index];
                var (x2, y2) = locus[(index + 1) % locus.Count];
                // Because the test is half-open, a vertex is counted on only one edge and
                // horizontal edges never reach the division.
                if ((y1 <= graphY && y2 > graphY) || (y2 <= graphY && y1 > graphY))
                {
                    var x = x1 + (graphY - y1) * (x2 - x1) / (y2 - y1);
                    minimum = Math.Min(minimum, x);
                    maximum = Math.Max(maximum, x);
                }
            }
            // Rows that cross no edge lie above or below the locus and stay empty.
            if (!double.IsFinite(minimum) || !double.IsFinite(maximum)) continue;
            // The span between the leftmost and rightmost crossings is clamped to the plot.
            var firstX = Math.Max(0, ChromaticityReference.Pixel(minimum, graphY, size, size, zoom, panX, panY).X);
            var lastX = Math.Min(size - 1, ChromaticityReference.Pixel(maximum, graphY, size, size, zoom, panX, panY).X);
            for (var x = firstX; x <= lastX; x++)
            {
                var (blue, green, red) = PlotColor(x, y, size, zoom, panX, panY);
                var offset = (y * size + x) * 4;
                // Stored at 30/255 (about 12%) of the full color, so the field stays dim.
                colorBackgroundPixels[offset] = (byte)(blue * 30 / 255);
                colorBackgroundPixels[offset + 1] = (byte)(green * 30 / 255);
                colorBackgroundPixels[offset + 2] = (byte)(red * 30 / 255);
                colorBackgroundPixels[offset + 3] = 255;
            }
        }
        colorBackgroundKey = key;
        colorBackgroundValid = true;
    }

    private CheckBox Toggle(string key, string label, bool enabled)
    {
        var checkBox = new CheckBox { Content = label, IsChecked = enabled };
        toggles[key] = checkBox; return checkBox;
    }

    /// <summary>
    /// Automation IDs use hyphenated names that differ from the settings keys, but both point at
    /// the same checkboxes. Pan bounds are ±0.5, and SetPan narrows them further by zoom.
    /// </summary>
    IEnumerable<ScopeControl> IScopeControls.GetControls() =>
    [
        ScopeControl.Choice<ChromaticityGamutOption>("gamut", "Gamut", gamutSelector, option => option.Value.ToString(), option => option.Name),
        ScopeControl.Toggle("color-trace", "Color trace", toggles["colorTrace"]),
        ScopeControl.Toggle("color-background", "Color background", toggles["colorBackground"]),
        ScopeControl.Toggle("grid", "xy grid", toggles["grid"]),
        ScopeControl.Toggle("spectral-locus", "Spectral locus", toggles["spectralLocus"]),
        ScopeControl.Toggle("gamut-guide", "Gamut triangle", toggles["gamutGuide"]),
        ScopeControl.Toggle("full-resolution", "Full input sampling", toggles["fullInputResolution"]),
        ScopeControl.Toggle("half-frame-rate", "Half frame rate", toggles["halfFrameRate"]),
        ScopeControl.Number("intensity", "Trace intensity", intensitySlider, "%"),
        traceContrast.AutomationControl(), traceWidth.AutomationControl(), traceWidth.AutoControl(), gridIntensity.AutomationControl(), persistence.AutomationControl(), magnification.AutomationControl(),
        ScopeControl.BoundedNumber("pan-x", "Horizontal pan", () => horizontalPan, value => SetPan(value, verticalPan), -.5, .5, .025),
        ScopeControl.BoundedNumber("pan-y", "Vertical pan", () => verticalPan, value => SetPan(horizontalPan, value), -.5, .5, .025),
        ScopeControl.Action("reset-pan", "Reset pan", ResetPan)
    ];

    protected override string FormatGraphHover(Point position, VideoFrame frame)
    {
        // Position is normalised 0–1; outside the plot margins, no text is shown.
        if (position.X < .08 || position.X > .92 || position.Y < .05 || position.Y > .95) return "";
        var zoom = magnification.Value;
        // Same mapping as PlotColor. For example, the centre (0.5, 0.5) at zoom 1 with no pan
        // reads x 0.4000, y 0.4500.
        var graphX = ((((position.X - .08) / .84) - .5) / zoom + .5 + horizontalPan) * .8;
        var graphY = ((((.95 - position.Y) / .9) - .5) / zoom + .5 + verticalPan) * .9;
        return string.Create(CultureInfo.InvariantCulture, $"Cursor · CIE x:{graphX:0.0000} y:{graphY:0.0000}");
    }

    /// <summary>
    /// The first lambda maps xy to a normalised surface position, and the second inverts it. Both
    /// use the margins and zoom/pan mapping shared with PlotColor and FormatGraphHover.
    /// </summary>
    protected override IReadOnlyList<ReferencePlane> ReferencePlanes =>
        [new ReferencePlane("chromaticity", "CIE xy", "x", "y", 0, .8, 0, .9,
            p => new(.08 + ((p.X / .8 - .5 - horizontalPan) * magnification.Value + .5) * .84,
                .95 - ((p.Y / .9 - .5 - verticalPan) * magnification.Value + .5) * .9),
            p => new(((p.X - .08) / .84 - .5) / magnification.Value * .8 + (.5 + horizontalPan) * .8,
                (((.95 - p.Y) / .9 - .5) / magnification.Value * .9 + (.5 + verticalPan) * .9)))];

    protected override bool SupportsColorInspection => true;
    protected override bool SupportsRegionInspection => true;
    protected override IEnumerable<Point> InspectorPoints(VideoFrame frame, int x, int y)
        => CaptureSampleProjection(frame)(x, y);

    protected override Func<int, int, IEnumerable<Point>> CaptureSampleProjection(VideoFrame frame)
    {
        // Gamut, zoom and pan are read once here, so every point from the returned function uses
        // the same settings.
        var selected = SelectedGamut;
        var zoom = magnification.Value;
        var panX = horizontalPan;
        var panY = verticalPan;
        return (x, y) =>
        {
            var transform = LuminanceTransform.For(frame, false);
            // Code values are linearised through a lookup table; indices are clamped to the table
            // so out-of-range codes read the end entries.
            var linear = ScopeCalculations.LinearTable(frame.TransferFunction, transform.Scale);
            transform.ReadRgb(frame, frame.Pixels.Slice(y * frame.RowBytes, frame.RowBytes), x, frame.PixelFormat,
                out var red, out var green, out var blue);
            var gamut = ChromaticityReference.Resolve(selected, frame.ColorSpace);
            var maxIndex = linear.Length - 1;
            var projected = ChromaticityReference.Project(linear[Math.Clamp(red, 0, maxIndex)],
                linear[Math.Clamp(green, 0, maxIndex)], linear[Math.Clamp(blue, 0, maxIndex)], gamut);
            // Mapping onto a 10001×10001 grid and dividing by 10000 gives a normalised 0–1
            // position with four-decimal resolution.
            var point = ChromaticityReference.Pixel(projected.X, projected.Y, 10001, 10001, zoom, panX, panY);
            return new[] { new Point(point.X / 10000.0, point.Y / 10000.0) };
        };
    }
}

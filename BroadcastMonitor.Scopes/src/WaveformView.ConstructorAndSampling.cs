using System.Windows;
using System.Windows.Controls;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal sealed partial class WaveformView : RealtimeScopeView, IScopeControls, IChannelInspection
{
    private static readonly ComponentWaveformMode[] ChromaModes =
        [.. ComponentWaveformMode.Create().Cast<ComponentWaveformMode>().Where(component => component.Channel is PlotChannel.Cr or PlotChannel.Cb)
            .OrderBy(component => component.Channel == PlotChannel.Cb)];

    public WaveformView(IWaveformMode initialMode, ProductEdition edition)
        : this(initialMode, edition, true, false)
    {
    }

    /// <param name="graphNavigation">Viewport zoom and drag-to-pan on the graph itself; a hosting
    /// comparison scope navigates for its nested waveforms instead.</param>
    /// <param name="comparison">Nested in a comparison scope, which offers no reference-level
    /// section of its own for it.</param>
    public WaveformView(IWaveformMode initialMode, ProductEdition edition, bool graphNavigation, bool comparison)
    {
        modes = WaveformModes.CreateOrdered().Where(candidate => EditionPolicy.AllowsMode(edition, candidate.Id)).ToArray();
        if (modes.Length == 0) throw new InvalidOperationException("Waveform requires a licensed edition.");
        mode = modes.FirstOrDefault(candidate => candidate.Id == initialMode.Id) ?? modes[0];
        options = new StackPanel();
        gridIntensity = new ScopeGridIntensity();
        channelInspection = new ChannelInspection();
        traceWidth = new TraceWidth();
        persistence = new TracePersistence();
        magnification = new ScopeMagnification();
        modeSelector = new ComboBox { ItemsSource = modes, DisplayMemberPath = nameof(IWaveformMode.DisplayName), SelectedItem = mode, Width = 190 };
        layout = ParadeLayout.Tiled;
        layoutSelector = new ComboBox
        {
            ItemsSource = new[] { new LayoutOption(ParadeLayout.Overlay, "Combined"), new LayoutOption(ParadeLayout.Tiled, "Parade"), new LayoutOption(ParadeLayout.Vertical, "Vertical") },
            SelectedIndex = 1, IsEnabled = mode.LaneCount > 1
        };
        logScale = ScopeToolbarIcons.CreateLogToggle("Logarithmic signal scale", "Signal scale: on = logarithmic, off = linear. Hue modes stay linear.");
        backgroundSelector = new ComboBox { ItemsSource = new[] { "Black", "RGB picture", "RGB picture (dimmed)", "Y′ picture", "Y′ picture (dimmed)" }, SelectedIndex = 0 };
        outlineSelector = new ComboBox { ItemsSource = new[] { "Off", "1 pixel", "2 pixels" }, SelectedIndex = 0 };
        lumaBrightness = new CheckBox { Content = "Use Y brightness", IsEnabled = SupportsLumaBrightness(mode) };
        gridToggle = new CheckBox { Content = "Grid", IsChecked = true };
        gridEnabled = true;
        // The indicator toggles start checked.
        showMinimum = showMaximum = showAverage = true;
        minimumToggle = IndicatorToggle("Minimum line", value => { showMinimum = value; InvalidateRender(); });
        maximumToggle = IndicatorToggle("Maximum line", value => { showMaximum = value; InvalidateRender(); });
        averageToggle = IndicatorToggle("Average line", value => { showAverage = value; InvalidateRender(); });
        resolutionToggle = new CheckBox { Content = "Full input resolution", IsChecked = true };
        nativeResolution = true;
        gpuTraceToggle = new CheckBox { Content = "CRT trace (GPU)", IsChecked = true };
        gpuTrace = true;
        halfFrameRateToggle = new CheckBox { Content = "Half frame rate" };
        traceIntensity = 100;
        intensitySlider = new Slider { Minimum = 0, Maximum = 300, Value = 100, Width = 120, TickFrequency = 10 };
        intensityReadout = new TextBlock { Text = "100%", Width = 42, VerticalAlignment = VerticalAlignment.Center };
        referenceGuidesToggle = new CheckBox { Content = "Black and white guides" };
        rightRulerSelector = new ComboBox { ItemsSource = new[] { "Off", "Codes", "IRE" }, SelectedIndex = (int)rightRuler };
        referenceRangeSelector = new ComboBox { ItemsSource = new[] { "Automatic", "Limited", "Full", "Unknown" }, SelectedIndex = (int)referenceRange };
        graphPan = new GraphVerticalPan(OutputSurface, () => graphNavigation && CanPanVertical, PanVertical, ResetVerticalPan);

        modeSelector.SelectionChanged += (_, _) =>
        {
            if (modeSelector.SelectedItem is not IWaveformMode selected) return;
            mode = selected;
            layoutSelector.IsEnabled = mode.LaneCount > 1;
            lumaBrightness.IsEnabled = SupportsLumaBrightness(mode);
            logScale.IsEnabled = SupportsLogScale(mode);
            persistence.Reset();
            UpdateReferenceControls();
        };
        layoutSelector.SelectionChanged += (_, _) =>
        {
            if (layoutSelector.SelectedItem is LayoutOption option) layout = option.Value;
            persistence.Reset();
        };
        logScale.Checked += (_, _) => representation = WaveformRepresentation.Logarithmic;
        logScale.Unchecked += (_, _) => representation = WaveformRepresentation.Linear;
        backgroundSelector.SelectionChanged += (_, _) => background = (WaveformBackground)Math.Max(0, backgroundSelector.SelectedIndex);
        outlineSelector.SelectionChanged += (_, _) => outlineRadius = Math.Max(0, outlineSelector.SelectedIndex);
        lumaBrightness.Checked += (_, _) => SetColorizedBrightness(true);
        lumaBrightness.Unchecked += (_, _) => SetColorizedBrightness(false);
        gridToggle.Checked += (_, _) => gridEnabled = true;
        gridToggle.Unchecked += (_, _) => gridEnabled = false;
        resolutionToggle.Checked += (_, _) => nativeResolution = true;
        resolutionToggle.Unchecked += (_, _) => nativeResolution = false;
        gpuTraceToggle.Checked += (_, _) => { gpuTrace = true; RetryGpuTrace(); };
        gpuTraceToggle.Unchecked += (_, _) => gpuTrace = false;
        halfFrameRateToggle.Checked += (_, _) => SetHalfFrameRate(true);
        halfFrameRateToggle.Unchecked += (_, _) => SetHalfFrameRate(false);
        intensitySlider.ValueChanged += (_, _) =>
        {
            traceIntensity = (int)Math.Round(intensitySlider.Value);
            intensityReadout.Text = $"{traceIntensity}%";
        };
        // A smaller magnification narrows the pan limit, so the pan is clamped again.
        magnification.Changed += () => { SetVerticalPan(verticalPan); InvalidateRender(); };
        traceContrast.Changed += InvalidateRender;
        gridIntensity.Changed += InvalidateRender;

        options.Children.Add(ScopeOptionsLayout.Section("Display", ScopeOptionsLayout.Row("Layout", layoutSelector),
            ScopeOptionsLayout.ToggleRow("Signal scale", logScale), ScopeOptionsLayout.Row("Background", backgroundSelector),
            ScopeOptionsLayout.Row("Outline", outlineSelector), gridToggle, lumaBrightness, magnification.Control));
        options.Children.Add(ScopeOptionsLayout.Section("Indicators", minimumToggle, maximumToggle, averageToggle));
        InitializeReferenceControls(comparison);
        ConfigureTraceSizing(traceWidth);
        options.Children.Add(ScopeOptionsLayout.Section("Trace", traceWidth.Control, gridIntensity.Control,
            ScopeOptionsLayout.SliderRow("Intensity", intensitySlider, intensityReadout), traceContrast.Control,
            persistence.Control, gpuTraceToggle));
        options.Children.Add(ScopeOptionsLayout.Section("Performance", resolutionToggle, halfFrameRateToggle));
        ObserveRenderSettings(modeSelector, options);
        WheelShortcuts.Configure(intensitySlider, traceWidth, magnification, modeSelector, persistence);
        if (graphNavigation) EnableGraphNavigation();
        UpdateReferenceControls();
    }

    /// <summary>
    /// Maps a reference-plane point (percent of picture width, level on the plane's axis) to the
    /// graph as fractions of its width and height, through the same zoom, pan and log curve as the
    /// drawn trace. Tiled lanes each take their own slot across the width.
    /// </summary>
    private Point ReferencePlaneToGraph(Point point, int index, int plotLanes, bool chroma, double maximum, bool logarithmic)
    {
        double zero = chroma ? -0.5 : 0;
        double level = Math.Clamp((point.Y - zero) / (maximum - zero), 0, 1);
        if (logarithmic) level = Math.Log10(1 + 9 * level);
        return new((index + point.X / 100) / plotLanes, 0.5 - (level - 0.5 - InspectionPan) * InspectionMagnification);
    }

    /// <summary>The inverse of ReferencePlaneToGraph for the lane's slot.</summary>
    private Point GraphToReferencePlane(Point point, int lane, int lanes, bool chroma, double maximum, bool logarithmic)
    {
        double zero = chroma ? -0.5 : 0;
        double x = layout == ParadeLayout.Tiled ? point.X * lanes - lane : point.X;
        double level = 0.5 + InspectionPan + (0.5 - point.Y) / InspectionMagnification;
        if (logarithmic) level = (Math.Pow(10, level) - 1) / 9;
        return new(x * 100, zero + level * (maximum - zero));
    }

    /// <summary>
    /// Source columns [First, End) of one plot column, through the comparison canvas when one is
    /// set; every column reads at least one pixel.
    /// </summary>
    private (int First, int End) SourceColumns(VideoFrame frame, int column, int plotWidth)
    {
        double canvas = AnalysisWidth(frame), left = AnalysisLeft(frame), scale = AnalysisScale;
        int first = Math.Clamp((int)Math.Floor((column * canvas / plotWidth - left) / scale), 0, frame.Width);
        int end = Math.Clamp((int)Math.Floor(((column + 1) * canvas / plotWidth - left) / scale), 0, frame.Width);
        return (first, Math.Min(frame.Width, Math.Max(end, first + 1)));
    }

    /// <summary>
    /// Native resolution reads every pixel of the column's span on every row; otherwise only the
    /// middle pixel, on about one row per plot row.
    /// </summary>
    private (int Start, int End, int Step, int StepY) SampledSpan(VideoFrame frame, int column, int plotWidth, int height, bool native)
    {
        var (first, end) = SourceColumns(frame, column, plotWidth);
        return native ? (first, end, 1, 1)
            : (first + (end - first) / 2, end, Math.Max(1, end - first), Math.Max(1, (frame.Height + height - 1) / height));
    }

    private void FillComponentColumn(VideoFrame frame, ComponentWaveformMode mode, ChannelValueCalculator calculator,
        LuminanceTransform transform, bool excursions, bool directYuv, int width, int height, int plotWidth, bool native, int column)
    {
        var (start, end, step, stepY) = SampledSpan(frame, column, plotWidth, height, native);
        for (int y = stepY / 2; y < frame.Height; y += stepY)
        {
            var row = frame.Pixels.Slice(y * frame.RowBytes, frame.RowBytes);
            for (int x = start; x < end; x += step)
            {
                if (HasSampleMask && !IncludesSample(x, y)) continue;
                int r = 0, g = 0, b = 0;
                // Extrema channels keep excursions; native Y′CbCr channels read the codes themselves.
                if (excursions) transform.ReadRgbUnclamped(frame, row, x, frame.PixelFormat, out r, out g, out b);
                else if (!directYuv) transform.ReadRgb(frame, row, x, frame.PixelFormat, out r, out g, out b);
                int index = rowLookup.GetRow(mode.Level(calculator, frame, x, y, r, g, b), 32768) * width + column;
                density[0][index]++;
                if (InHighlight(waveformHighlightBounds, x, y) && index < highlightWaveformDensity[0].Length)
                    highlightWaveformDensity[0][index]++;
            }
        }
    }

    private void AccumulateSampledColumn(VideoFrame frame, IWaveformMode selectedMode, ParadeLayout selectedLayout,
        int column, int width, int height, int plotWidth, bool native, bool logarithmic, bool monochromeBrightness,
        ushort[]? hsvLevels, RgbIndicatorCapture? rgbCapture)
    {
        var (start, end, step, stepY) = SampledSpan(frame, column, plotWidth, height, native);
        Span<WaveformSample> samples = stackalloc WaveformSample[4];
        RgbCodeReduction reduction = default;
        for (int y = stepY / 2; y < frame.Height; y += stepY)
            for (int x = start; x < end; x += step)
            {
                if (HasSampleMask && !IncludesSample(x, y)) continue;
                int count = selectedMode.ReadSamples(frame, x, y, samples);
                if (hsvLevels is not null) hsvLevels[y * frame.Width + x] = (ushort)samples[0].Level;
                rgbCapture?.Record(ref reduction, y * frame.Width + x, samples[0].Level, samples[1].Level, samples[2].Level);
                bool highlighted = InHighlight(waveformHighlightBounds, x, y);
                if (selectedMode.UsesWeightedColor && count >= 4)
                {
                    AddWeightedSample(selectedMode, samples, column, width, highlighted);
                    continue;
                }
                foreach (var sample in samples[..count])
                    AddLaneSample(selectedMode, selectedLayout, sample.Level, sample.Scale, sample.Lane, sample.Weight,
                        column, plotWidth, width, highlighted);
            }
        // Each column is its own capture partition.
        rgbCapture?.Complete(column, reduction);
    }

    /// <summary>
    /// One lane's sample: tiled lanes sit side by side, one plot width each; other layouts overlay
    /// every lane on the same column.
    /// </summary>
    private void AddLaneSample(IWaveformMode selectedMode, ParadeLayout selectedLayout, int level, int scale, int lane,
        int weight, int column, int plotWidth, int width, bool highlighted)
    {
        int x = selectedLayout == ParadeLayout.Tiled && selectedMode.LaneCount > 1
            ? Math.Min(width - 1, lane * plotWidth + column) : column;
        int index = rowLookup.GetRow(level, scale) * width + x;
        density[lane][index] += weight;
        if (highlighted && lane < highlightWaveformDensity.Length && index < highlightWaveformDensity[lane].Length)
            highlightWaveformDensity[lane][index] += weight;
    }

    /// <summary>Colour-weighted modes fill their four planes at once from one pixel's samples.</summary>
    private void AddWeightedSample(IWaveformMode selectedMode, ReadOnlySpan<WaveformSample> samples, int column, int width, bool highlighted)
    {
        bool plain = selectedMode is HueWaveformMode and not ColorizedHueWaveformMode
            or SaturationWaveformMode and not ColorizedSaturationWaveformMode;
        AccumulateWaveformColor(rowLookup.GetRow(samples[0].Level, samples[0].Scale) * width + column,
            samples[0].Weight, samples[1].Weight, samples[2].Weight, highlighted, plain, true);
    }

    private void FillMeasurementCore<T>(int[] trace, int[] columns, int[] rows, int[]? linear, int[]? highlighted,
        CropRectangle highlight, VideoFrame frame, VideoSampleMask? mask, IWaveformMode mode, ChannelValueCalculator? calculator,
        int width, int plotWidth, PlotChannel channel, RgbCodeSum[]? partial, int partition) where T : struct =>
        new ComponentTraceBinner
        {
            frame = frame, plotWidth = plotWidth, mask = mask!, @partial = partial!, channel = channel, linear = linear!,
            calculator = calculator!, mode = mode, rows = rows, width = width, columns = columns, trace = trace,
            highlight = highlight, highlighted = highlighted!
        }.BinTile<T>(partition);

    private void FillNativeLuminanceSegment(VideoFrame frame, LuminanceTransform transform, VideoPixelFormat format,
        ReadOnlyMemory<byte> memory, SharedFloatLuminance? cached, int width, int plotWidth, bool color, bool brightness,
        ushort[]? recorded, int segment) =>
        new LuminanceTileBinner
        {
            frame = frame, plotWidth = plotWidth, cached = cached!, memory = memory, format = format, transform = transform,
            recorded = recorded!, view = this, width = width, color = color, brightness = brightness
        }.BinTile(segment);

    /// <summary>
    /// Source column to plot column for the hue-width batches. Plot column p owns source columns
    /// p·W/P up to (p+1)·W/P.
    /// </summary>
    private static int[] HueWidthColumns(VideoFrame frame, int plotWidth)
    {
        var columns = new int[frame.Width];
        for (int plot = 0; plot < plotWidth; plot++)
            columns.AsSpan(plot * frame.Width / plotWidth, (plot + 1) * frame.Width / plotWidth - plot * frame.Width / plotWidth).Fill(plot);
        return columns;
    }

    private void FillHueWidthBatch(VideoFrame frame, int width, int height, bool zoomed, int period, int[] columns,
        int plotWidth, int left, bool luma, bool chroma, VideoSampleMask? mask)
    {
        // Groups of 16 plot columns own disjoint source ranges, so no two groups share a cell.
        Parallel.For(0, (plotWidth + 15) / 16, ScopeParallel.Options, group =>
        {
            int first = group * 16 * frame.Width / plotWidth, last = Math.Min(plotWidth, group * 16 + 16) * frame.Width / plotWidth;
            for (int y = 0; y < frame.Height; y++)
                for (int x = first; x < last; x++)
                    if (mask is null || mask.Includes(x, y))
                        DepositHueWidth(frame, x, y, left + columns[x], width, height, zoomed, period, luma, chroma);
        });
    }

    private void FillHueWidthColumn(VideoFrame frame, int width, int height, bool native, bool tiled, bool zoomed, int period, int column)
    {
        // In tiled layout luma takes the left half and chroma the rest.
        int lumaWidth = tiled ? width / 2 : width;
        bool luma = !tiled || column < lumaWidth;
        var (start, end, step, stepY) = luma
            ? SampledSpan(frame, column, lumaWidth, height, native)
            : SampledSpan(frame, column - lumaWidth, width - lumaWidth, height, native);
        for (int y = stepY / 2; y < frame.Height; y += stepY)
            for (int x = start; x < end; x += step)
                if (!HasSampleMask || IncludesSample(x, y))
                    DepositHueWidth(frame, x, y, column, width, height, zoomed, period, luma, !tiled || !luma);
    }

    /// <summary>
    /// Luma goes to plane 1 at its level. Hue goes to plane 0 as a band centred on the hue row,
    /// 1 to 15 rows thick with saturation, wrapping every period rows (360°); neutral pixels have
    /// no hue and add luma only.
    /// </summary>
    private void DepositHueWidth(VideoFrame frame, int x, int y, int column, int width, int height, bool zoomed, int period,
        bool luma, bool chroma)
    {
        if (luma)
        {
            ComponentReader.LumaTraceNative(frame, x, y, out int position, out int scale);
            density[1][rowLookup.GetRow(position, scale) * width + column]++;
        }
        if (!chroma) return;
        ComponentReader.RgbAndLumaNative(frame, x, y, out int red, out int green, out int blue, out _, out _);
        ScopeCalculations.Hsv(red, green, blue, out int hue, out int saturation);
        if (saturation == 0) return;
        int thickness = hueWidthThicknesses[1 + (int)(Math.Min(saturation, 32767) * 14L / 32768)];
        int center = hueWidthCenters[Math.Clamp(hue, 0, 32767)];
        for (int row = center - thickness / 2; row < center - thickness / 2 + thickness; row++)
            for (int wrapped = row - period; wrapped <= row + period; wrapped += period)
                if ((uint)wrapped < (uint)height)
                    density[0][wrapped * width + column]++;
    }

    /// <summary>
    /// Draws one hue-width row: the hue band green, luma white, both widened by the trace width,
    /// over the dim hue background where hue is plotted.
    /// </summary>
    private void ApplyHueWidthBackgroundRow(int y, int width, int height, int sampleGain, int intensity, bool tiled, double amount)
    {
        int reach = (int)Math.Ceiling(amount);
        var (tintBlue, tintGreen, tintRed) = HueBackground(y, height);
        for (int x = 0; x < width; x++)
        {
            int hue = 0, luma = 0;
            for (int row = Math.Max(0, y - reach); row <= Math.Min(height - 1, y + reach); row++)
            {
                hue = Math.Max(hue, density[0][row * width + x]);
                luma = Math.Max(luma, density[1][row * width + x]);
            }
            int green = DensityRaster.PhosphorStrength(hue, 1, sampleGain, intensity, TraceContrastPercent);
            int white = DensityRaster.PhosphorStrength(luma, 1, sampleGain, intensity, TraceContrastPercent);
            bool tint = !tiled || x >= width / 2;
            Composite(pixels, y * width + x, white + (tint ? tintBlue : 0), Math.Max(green, white) + (tint ? tintGreen : 0),
                white + (tint ? tintRed : 0));
        }
    }

    /// <summary>Writes one BGRA pixel, saturating; unlit pixels stay transparent black.</summary>
    private static void Composite(byte[] pixels, int index, int blue, int green, int red)
    {
        int offset = index * 4;
        pixels[offset] = (byte)Math.Min(255, blue);
        pixels[offset + 1] = (byte)Math.Min(255, green);
        pixels[offset + 2] = (byte)Math.Min(255, red);
        pixels[offset + 3] = (byte)((blue | green | red) != 0 ? 255 : 0);
    }

    /// <summary>The current frame's statistics per lane of the mode, for the value indicators.</summary>
    private static ValueStatistics[] MeasureValues(VideoFrame frame, IWaveformMode mode, Func<int, int, bool>? includes, bool optimizedYuv) => mode switch
    {
        RgbParadeWaveformMode => MeasureRgb(frame, includes, optimizedYuv),
        YrgbParadeWaveformMode => [MeasureLevel(frame, IndicatorLevel.Luma, includes, null), .. MeasureRgb(frame, includes, optimizedYuv)],
        YCrCbParadeWaveformMode =>
        [
            MeasureLevel(frame, IndicatorLevel.Luma, includes, null),
            MeasureLevel(frame, IndicatorLevel.Component, includes, ChromaModes[0]),
            MeasureLevel(frame, IndicatorLevel.Component, includes, ChromaModes[1]),
        ],
        HueWidthWaveformMode => [MeasureLevel(frame, IndicatorLevel.Hue, includes, null), MeasureLevel(frame, IndicatorLevel.Luma, includes, null)],
        ComponentWaveformMode component => [MeasureLevel(frame, IndicatorLevel.Component, includes, component)],
        LuminanceWaveformMode or ColorizedLuminanceWaveformMode => [MeasureLevel(frame, IndicatorLevel.Luminance, includes, null)],
        _ => [MeasureLevel(frame, HsvIndicatorLevel(mode) is var level and not IndicatorLevel.None ? level : IndicatorLevel.Luma, includes, null)],
    };

    /// <summary>
    /// Converts rows of a packed Y′CbCr frame to RGB codes, packed 10 bits each (red low) into
    /// codes from slot·width, and records each row's extremes in stripes[slot + row].
    /// </summary>
    private static void MeasureYuvRgbRows(VideoFrame frame, LuminanceTransform transform, int first, int slot, int rows,
        bool simd, uint[] codes, RgbExtrema[]? stripes)
    {
        int scale = transform.Scale;
        for (int row = 0; row < rows; row++)
        {
            var source = frame.Pixels.Slice((first + row) * frame.RowBytes, frame.RowBytes);
            var packed = codes.AsSpan((slot + row) * frame.Width, frame.Width);
            int minRed = scale, minGreen = scale, minBlue = scale, maxRed = 0, maxGreen = 0, maxBlue = 0;
            for (int x = 0; x < frame.Width; x++)
            {
                transform.ReadRgb(frame, source, x, frame.PixelFormat, out int red, out int green, out int blue);
                red = Math.Clamp(red, 0, scale); green = Math.Clamp(green, 0, scale); blue = Math.Clamp(blue, 0, scale);
                packed[x] = (uint)(red | green << 10 | blue << 20);
                minRed = Math.Min(minRed, red); minGreen = Math.Min(minGreen, green); minBlue = Math.Min(minBlue, blue);
                maxRed = Math.Max(maxRed, red); maxGreen = Math.Max(maxGreen, green); maxBlue = Math.Max(maxBlue, blue);
            }
            if (stripes is not null) stripes[slot + row] = new(minRed, minGreen, minBlue, maxRed, maxGreen, maxBlue);
        }
    }

    private sealed partial class ModeTileBinner
    {
        internal void AddSample(int level, int scale, int lane, int column, int weight, bool highlighted,
            ReadOnlySpan<WaveformSample> samples)
        {
            // Colour-weighted modes fill their planes once per pixel, from the whole sample set.
            if (mode.UsesWeightedColor && samples.Length >= 4)
            {
                if (lane == 0) view.AddWeightedSample(mode, samples, column, width, highlighted);
                return;
            }
            view.AddLaneSample(mode, layout, level, scale, lane, weight, column, plotWidth, width, highlighted);
        }
    }

    private sealed partial class YuvParadeTileBinner
    {
        public VideoFrame frame;
        public int plotWidth, batch, black, yMultiplier, center, scale, width;
        public int rCrMultiplier, gCbMultiplier, gCrMultiplier, bCbMultiplier;
        public bool simd, v210, tiled;
        public int[] columns, rows, redDensity, greenDensity, blueDensity;
    }

    /// <summary>One tile's running sums; T only selects whether totals are kept.</summary>
    private struct ComponentTraceState<T> where T : struct
    {
        internal bool reduce;
        internal RgbCodeSum totals;
        internal RgbVectorSum vector;
    }

    private struct PlanarTileState
    {
        internal RgbCodeReduction rgb;
    }

    /// <summary>
    /// Five-tap Gaussian (1 4 6 4 1)/16 along rows into scratch, then along columns into the
    /// destination; edges reuse the nearest sample. Sums round up, so a lone hit stays visible.
    /// </summary>
    private static class SeparableGaussian
    {
        private static readonly int[] Weights = [1, 4, 6, 4, 1];

        internal static void Blur(int[] source, int width, int height, int[] destination, int[] scratch)
        {
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    long sum = 0;
                    for (int tap = -2; tap <= 2; tap++)
                        sum += (long)Weights[tap + 2] * source[y * width + Math.Clamp(x + tap, 0, width - 1)];
                    scratch[y * width + x] = (int)((sum + 15) / 16);
                }
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    long sum = 0;
                    for (int tap = -2; tap <= 2; tap++)
                        sum += (long)Weights[tap + 2] * scratch[Math.Clamp(y + tap, 0, height - 1) * width + x];
                    destination[y * width + x] = (int)((sum + 15) / 16);
                }
        }
    }
}

/*
 * Measures per-channel minimum, maximum and average levels of a video frame and paints them onto
 * the waveform's pixel buffer, together with reference black and white guides and a right-hand
 * code or IRE ruler. Measurement picks a packed YUV path, a batched RGB path or a per-pixel
 * fallback, and each returns one ValueStatistics per plotted lane. The extended-RGB and YUV parade
 * fills split the plot into 16-column tiles that run in parallel, so each worker writes only its
 * own density cells. Restoring settings sets selector indexes, and the fields the drawing code
 * reads follow those indexes only through the change handlers wired in
 * InitializeReferenceControls.
 */
using System.Buffers;
using System.Globalization;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal sealed partial class WaveformView : RealtimeScopeView, IScopeControls, IChannelInspection
{
    /// <summary>
    /// One distinct power-of-two bit per lane of an eight-lane integer vector, so each lane can be
    /// identified by its own bit.
    /// </summary>
    private static readonly Vector256<int> RgbLaneBits = Vector256.Create(1, 2, 4, 8, 16, 32, 64, 128);
    private static readonly ushort[] LogCurve = BuildLogCurve();
    private static readonly byte[] NormalizedTenBit = BuildNormalizedTenBit();

    /// <summary>
    /// Maps a ten-bit luma code to a byte from 13 to 255. Code 0 gives 13, code 1023 gives 13 + 242
    /// = 255, and code 512 gives 13 + 121 = 134 after integer division.
    /// </summary>
    private static readonly byte[] BrightnessTenBit =
        Enumerable.Range(0, 1024).Select(luma => (byte)(13 + (luma * 242 / 1023))).ToArray();
    private static readonly byte[] ModulatedEightBit = BuildModulatedEightBit();

    /// <summary>
    /// Static, so changing it affects every waveform instance at once.
    /// </summary>
    internal static BgraLumaKernel BgraLumaMethod { get; set; } = BgraLumaKernel.SimdMadd;
    internal static bool OptimizedPackedLuma { get; set; } = true;

    /// <summary>
    /// Per-instance switch passed to MeasureValues; it allows the packed YUV measurement path for
    /// RGB readouts.
    /// </summary>
    internal bool UseYuvRgbIndicators { get; set; } = true;

    /// <summary>
    /// Alpha-weighted mix of two 0–255 channel values, rounded to nearest by adding 127 before
    /// dividing by 255. For example, background 0, foreground 255 and alpha 128 give (32640 + 127)
    /// / 255 = 128.
    /// </summary>
    internal static byte BlendChannel(int background, int foreground, int alpha)
        => (byte)((background * (255 - alpha) + foreground * alpha + 127) / 255);

    /// <summary>
    /// Returns red, green and blue statistics in that order, using the fastest path the frame
    /// allows. includes is an extra per-pixel filter that, like a sample mask, forces the slower
    /// general paths.
    /// </summary>
    private static ValueStatistics[] MeasureRgb(VideoFrame frame, Func<int, int, bool>? includes, bool optimizedYuv)
    {
        var mask = frame.SampleMask;
        // The packed YUV path runs only with no filter and no mask, a width from 1 to 32768, and a
        // V210 or 8-bit UYVY frame. It measures with SIMD in 256-row stripes.
        if (optimizedYuv && includes is null && mask is null && frame.Width > 0 && frame.Width <= 32768 && frame.Height > 0 && frame.PixelFormat is VideoPixelFormat.V210 or VideoPixelFormat.Uyvy8)
            return MeasureYuvRgb(frame, simd: true, stripeRows: 256);
        // Batching is used when the mask is absent or matches the selected block layout, and the
        // frame passes CanBatchRgbIndicators.
        if (includes is null && (mask is null || SelectedRgbBlocks.Matches(frame, mask)) && CanBatchRgbIndicators(frame))
            return MeasureRgbBatches(frame, mask);
        var eotfTransform = LuminanceTransform.For(frame, false);
        var scale = eotfTransform.Scale;
        var maximum = IndicatorLevels.For(scale);
        var pixelFormat = frame.PixelFormat;
        var red = new IndicatorReduction();
        var green = new IndicatorReduction();
        var blue = new IndicatorReduction();
        var pixels = frame.Pixels;
        // General fallback: each pixel that passes both the mask and the filter is decoded through
        // the frame's transform and clamped to [0, scale] before being reduced per channel.
        for (var y = 0; y < frame.Height; y++)
        {
            var row = pixels.Slice(y * frame.RowBytes, frame.RowBytes);
            for (var x = 0; x < frame.Width; x++)
            {
                if (mask is not null && !mask.Includes(x, y) || includes is not null && !includes(x, y)) continue;
                eotfTransform.ReadRgb(frame, row, x, pixelFormat, out var r, out var g, out var b);
                red.Add(Math.Clamp(r, 0, scale), maximum);
                green.Add(Math.Clamp(g, 0, scale), maximum);
                blue.Add(Math.Clamp(b, 0, scale), maximum);
            }
        }
        return [red.Finish(maximum), green.Finish(maximum), blue.Finish(maximum)];
    }

    /// <summary>
    /// Single-lane statistics over levels captured earlier, such as those stored during a density
    /// fill.
    /// </summary>
    private static ValueStatistics[] MeasureRecordedLevels(ReadOnlySpan<ushort> levels, int scale)
    {
        var values = IndicatorLevels.For(scale);
        var luma = new IndicatorReduction();
        foreach (var level in levels) luma.Add(level, values);
        return [luma.Finish(values)];
    }

    /// <summary>
    /// Readouts are skipped when all three are off, for frames without signal, and for comparison
    /// renders.
    /// </summary>
    private bool NeedsValueIndicators(VideoFrame frame)
        => (showMinimum || showMaximum || showAverage) && frame.HasSignal && !comparisonRender;

    /// <summary>
    /// measured lets a caller pass statistics it already computed during the fill; otherwise the
    /// frame is measured here. Each lane gets up to three horizontal markers plus a text readout
    /// box for each.
    /// </summary>
    private void DrawValueIndicators(VideoFrame frame, IWaveformMode selectedMode, ParadeLayout selectedLayout, int width, int height,
        bool logarithmic, ValueStatistics[]? measured = null)
    {
        if (!NeedsValueIndicators(frame)) return;
        var values = measured ?? MeasureValues(frame, selectedMode, SampleMask, UseYuvRgbIndicators);
        // Readouts move down to leave room for the centered range label only when reference levels
        // will actually be drawn. That needs the same 82 by 24 minimum size that
        // DrawReferenceLevels checks.
        var referenceLabels = width >= 82 && height >= 24
                              && ResolveReferenceLevels(frame, selectedMode) is { BitDepth: > 0 };
        for (var lane = 0; lane < values.Length; lane++)
        {
            // A lane with no sampled pixels has nothing to mark.
            if (values[lane].Count == 0) continue;
            // In the hue-width mode, lane 0 is placed in column 1 and lane 1 in column 0.
            var column = selectedMode is HueWidthWaveformMode ? 1 - lane : lane;
            // Tiled layout gives each lane an equal band; with width 300 and three lanes, column 1
            // spans x 100 to 199. Overlaid layouts use the full width.
            var start = selectedLayout == ParadeLayout.Tiled ? column * width / values.Length : 0;
            var end = selectedLayout == ParadeLayout.Tiled ? (column + 1) * width / values.Length - 1 : width - 1;
            // In overlaid layouts all lanes share one band, so each lane starts its readouts three
            // rows further down to keep its text clear of another lane's.
            var readoutRow = selectedLayout == ParadeLayout.Tiled ? 0 : column * 3;
            // Colors arrive as red, green, blue but are passed to the raster in blue, green, red
            // order. readoutRow is captured and advances once per enabled readout, so enabled
            // readouts stack without gaps.
            void Draw(double value, bool enabled, string name, byte red, byte green, byte blue, int style)
            {
                if (!enabled || end < start) return;
                // Logarithmic display maps 0 to 0 and 1 to 1 through log10(1 + 9v), which
                // stretches low values.
                var shown = logarithmic ? Math.Log10(1 + 9 * value) : value;
                // With no pan and magnification 1, value 1 lands on row 0, value 0.5 on the middle
                // row and value 0 on the bottom row. Magnification scales the distance from the
                // panned center.
                var y = (int)Math.Round((0.5 - (shown - 0.5 - renderVerticalPan) * InspectionMagnification) * (height - 1));
                // The unsigned comparison rejects both negative rows and rows at or past height in
                // a single test.
                if ((uint)y < (uint)height)
                    for (var x = start; x <= end; x++)
                    {
                        // Style 0 draws 3 of every 10 pixels, style 1 draws 6 of every 10, and
                        // style 2 draws a solid line.
                        if (style == 2 || (x - start) % 10 < (style == 0 ? 3 : 6))
                            Raster.Blend(pixels, width, height, x, y, blue, green, red, 255);
                    }

                var colorAsDegrees = selectedMode is HueWaveformMode ||
                                     selectedMode is HueWidthWaveformMode && lane == 0;
                // There is no prefix when only one lane is shown. Hue-width labels its lanes H and
                // Y′; other modes use the lane's trace color name.
                var prefix = values.Length == 1 ? "" :
                    selectedMode is HueWidthWaveformMode ? lane == 0 ? "H " : "Y′ " :
                    $"{selectedMode.TraceColors[lane]} ";
                // Hue values are shown in degrees and other values in percent, with one decimal,
                // so 0.25 becomes 90.0° or 25.0%. Invariant formatting keeps the decimal point
                // independent of the user's culture.
                var label = FormattableString.Invariant($"{prefix}{name} {value * (colorAsDegrees ? 360 : 100):0.0}{(colorAsDegrees ? "°" : "%")}");
                var rowGap = Raster.TextHeight(1) + 3;
                var firstLane = referenceLabels ? 20 : 4;
                var row = firstLane + readoutRow++ * rowGap;
                var textWidth = ScopeText.Measure(label).Width;
                // When reference labels occupy the right edge and the band is wide enough, the
                // readout moves to the left side of the band. Otherwise it is right-aligned 4
                // pixels in from the band's end, but never starts before start + 4.
                var leftX = referenceLabels && end == width - 1 && end - start >= textWidth + 70
                    ? start + 38
                    : Math.Max(start + 4, end - textWidth - 4);
                // A dark, mostly opaque box behind the text keeps the readout legible over the
                // trace.
                for (var dy = row; dy < Math.Min(height, row + Raster.TextHeight(1) + 2); dy++)
                    for (var x = leftX - 2; x <= Math.Min(end, leftX + textWidth + 2); x++)
                        Raster.Blend(pixels, width, height, x, dy, 0, 0, 0, 220);
                // The marker line uses its value's own color so MIN (orange),
                // MAX (blue), and average (cyan) readouts remain distinguishable.
                Raster.Line(pixels, width, height, leftX - 3, row, leftX - 3, row + Raster.TextHeight(1), blue, green, red, 255);
                Raster.Text(pixels, width, height, leftX, row, label);
            }
            Draw(values[lane].Minimum, showMinimum, "MIN", 255, 190, 70, 0);
            Draw(values[lane].Maximum, showMaximum, "MAX", 90, 150, 255, 1);
            Draw(values[lane].Average, showAverage, "AVG", 100, 255, 230, 2);
        }
    }

    /// <summary>
    /// Event handlers are wired for every view, but comparison views neither get the tooltip nor
    /// add the section to the options panel. Selector indexes are cast straight to the enum, so
    /// item order must match the enum values.
    /// </summary>
    private void InitializeReferenceControls(bool comparison)
    {
        referenceGuidesToggle.Checked += (_, _) => referenceGuides = true;
        referenceGuidesToggle.Unchecked += (_, _) => referenceGuides = false;
        rightRulerSelector.SelectionChanged += (_, _) => rightRuler = (WaveformRuler)rightRulerSelector.SelectedIndex;
        referenceRangeSelector.SelectionChanged += (_, _) => referenceRange = (WaveformRange)referenceRangeSelector.SelectedIndex;
        if (comparison) return;

        rightRulerSelector.ToolTip = "Use in Y′ or in encoded RGB views of integer RGB frames. Code values refer to the plotted frame.";
        options.Children.Add(ScopeOptionsLayout.Section("Reference levels",
            referenceGuidesToggle,
            ScopeOptionsLayout.Row("Right ruler", rightRulerSelector),
            ScopeOptionsLayout.Row("Signal range", referenceRangeSelector)));
    }

    private void UpdateReferenceControls()
    {
        // Reference controls are usable only for modes the reference levels support and when no
        // inspection range is active.
        var enabled = WaveformReferenceLevels.Supports(InspectionMode) &&
                      InspectionRange == 0;
        referenceGuidesToggle.IsEnabled = rightRulerSelector.IsEnabled = referenceRangeSelector.IsEnabled = enabled;
    }

    /// <summary>
    /// A missing, unparsable or undefined value leaves the current selection in place. Parsing
    /// ignores case, and Enum.IsDefined rejects numeric strings that TryParse accepts but that name
    /// no member.
    /// </summary>
    private void RestoreReferenceSettings(IReadOnlyDictionary<string, string> settings)
    {
        RestoreToggle(settings, "referenceGuides", referenceGuidesToggle);
        if (settings.TryGetValue("rightRuler", out var ruler) && Enum.TryParse<WaveformRuler>(ruler, true, out var parsedRuler) && Enum.IsDefined(parsedRuler))
            rightRulerSelector.SelectedIndex = (int)parsedRuler;
        if (settings.TryGetValue("referenceRange", out var range) && Enum.TryParse<WaveformRange>(range, true, out var parsedRange) && Enum.IsDefined(parsedRange))
            referenceRangeSelector.SelectedIndex = (int)parsedRange;
    }

    /// <summary>
    /// A default value, with bit depth 0, means nothing should be drawn; callers test BitDepth
    /// rather than a separate flag.
    /// </summary>
    private WaveformReferenceLevels ResolveReferenceLevels(VideoFrame frame, IWaveformMode selectedMode)
    {
        // Guides are off when the grid is hidden or fully transparent, the render is a comparison,
        // an inspection range is active, or neither guides nor a ruler are requested.
        if (!gridEnabled || gridIntensity.Percent <= 0 || comparisonRender ||
            InspectionRange != 0 || !referenceGuides && rightRuler == WaveformRuler.Off) return default;
        return WaveformReferenceLevels.Resolve(frame, selectedMode, referenceRange);
    }

    private void DrawReferenceLevels(VideoFrame frame, IWaveformMode selectedMode, int width, int height,
        int textScale, bool logarithmic)
    {
        var levels = ResolveReferenceLevels(frame, selectedMode);
        if (levels.BitDepth == 0 || width < 82 || height < 24) return;
        // Text scale falls back to 1 when the plot is narrower than 240 pixels per scale step.
        if (width < 240 * textScale) textScale = 1;
        var textHeight = Raster.TextHeight(textScale);
        var padding = 3 * textScale;
        // Without a known range, a 16-bit depth is reported as the extended RGB scale and any
        // other depth as unknown.
        var range = levels.HasRange
            ? $"{levels.Range} ({(levels.Assumed ? "assumed" : levels.InputOverride ? "input override" : "declared")})"
            : levels.BitDepth == 16 ? "Extended RGB scale" : "Range unknown";
        var rulerSuffix = rightRuler switch
        {
            WaveformRuler.Codes => " · Codes",
            WaveformRuler.Ire => levels.HasRange ? " · IRE" : " · No IRE",
            _ => ""
        };
        var rangeLabel = $"{levels.BitDepth}-bit {levels.Component} · {range}{rulerSuffix}";
        // When the label does not fit, drop the bit depth and component first, then the ruler name.
        if (ScopeText.Measure(rangeLabel, textScale).Width > width - 65 * textScale)
            rangeLabel = range + rulerSuffix;
        if (ScopeText.Measure(rangeLabel, textScale).Width > width - 42 * textScale)
            rangeLabel = range;
        var labelWidth = ScopeText.Measure(rangeLabel, textScale).Width;
        // The label is centered but kept at least 39 pixels per scale step from the left edge. It
        // is drawn only if it then still ends inside the right padding.
        var centeredX = Math.Max(39 * textScale, (width - labelWidth) / 2);
        var centered = centeredX + labelWidth <= width - padding;
        if (centered) DrawLabel(rangeLabel, centeredX, padding);
        // On very narrow waveforms there may be no room for the centered label. In that case the
        // right-side guide/ruler labels begin immediately at the top.
        var top = centered ? textHeight + 2 * padding : padding;
        var bottom = height - textHeight - padding;
        var previousBottom = top;
        // A negative position means no guide label exists, and Overlaps ignores negative
        // positions.
        var whiteY = -textHeight;
        var blackY = -textHeight;

        void DrawLabel(string label, int x, int y)
        {
            var (labelWidth, labelHeight) = ScopeText.Measure(label, textScale);
            for (var dy = y - 1; dy <= y + labelHeight; dy++)
                for (var dx = x - 2; dx <= x + labelWidth + 1; dx++)
                    gridIntensity.Blend(pixels, width, height, dx, dy, 0, 0, 0, 220);
            gridIntensity.Text(pixels, width, height, x, y, label, textScale);
        }
        // Converts a code to a plot row with the same zoom, pan and log mapping as the trace, so
        // guides line up with the waveform.
        int Row(int code) => ZoomedPlotRow(code, levels.Maximum, height, logarithmic,
            InspectionMagnification, renderVerticalPan);

        // Draws a dashed full-width line at the code, 5 of every 10 pixels per scale step. It then
        // places a label at the right edge, clamped between first and last and joined to the line
        // by a vertical leader. Returns the label's y, or -textHeight when the line is off-plot or
        // no label room remains.
        int DrawGuide(int code, string name, byte blue, byte green, byte red, int first, int last)
        {
            var y = Row(code);
            if ((uint)y >= (uint)height) return -textHeight;
            for (var x = 0; x < width; x += 10 * textScale)
                gridIntensity.Line(pixels, width, height, x, y, Math.Min(width - 1, x + 5 * textScale), y,
                    blue, green, red, 230);
            if (last < first) return -textHeight;
            // The label prefers to sit just above its line; clamping keeps it inside the allowed
            // band when the line is near the top or bottom.
            var labelY = Math.Clamp(y - textHeight - padding, first, last);
            var label = rightRuler == WaveformRuler.Ire ? name + " " + IreLabel(code) : $"{name} {code}";
            var labelX = width - padding;
            gridIntensity.Line(pixels, width, height, labelX, y, labelX, labelY + textHeight / 2, blue, green, red, 230);
            RightLabel(label, labelY);
            return labelY;
        }

        // Draws a short tick at the right edge with a label centered on it. Ticks at black and
        // white are skipped when guides already label those codes. A label is dropped if it would
        // overlap the previous tick label or either guide label.
        void DrawTick(int code, string label)
        {
            if (referenceGuides && levels.HasRange && (code == levels.Black || code == levels.White)) return;
            var y = Row(code);
            if ((uint)y >= (uint)height) return;
            gridIntensity.Line(pixels, width, height, width - padding - 1, y, width - 1, y, 130, 145, 130, 230);
            var labelY = Math.Clamp(y - textHeight / 2, top, bottom);
            if (labelY < previousBottom || Overlaps(labelY, whiteY) || Overlaps(labelY, blackY)) return;
            RightLabel(label, labelY);
            // Ticks are drawn from the highest code down, so the next label must start below this
            // one plus padding.
            previousBottom = labelY + textHeight + padding;
        }

        bool Overlaps(int y, int otherY) => otherY >= 0 && Math.Abs(y - otherY) < textHeight + padding;

        // A right-aligned label that would start within 30 pixels per scale step of the left edge
        // is not drawn at all.
        void RightLabel(string label, int y)
        {
            var x = width - ScopeText.Measure(label, textScale).Width - 2 * padding;
            if (x > 30 * textScale) DrawLabel(label, x, y);
        }

        // The ruler edge is drawn before the guides so that their labels stay on top of it.
        var rulerShown = rightRuler == WaveformRuler.Codes || rightRuler == WaveformRuler.Ire && levels.HasRange;
        // The ruler edge is a full-height line in the rightmost column, shown for the code ruler,
        // or for the IRE ruler only when a range is known.
        if (rulerShown)
            gridIntensity.Line(pixels, width, height, width - 1, 0, width - 1, height - 1, 100, 114, 100, 200);
        if (referenceGuides && levels.HasRange)
        {
            // White is drawn first, and the black label's band starts below the white label so the
            // two cannot overlap.
            whiteY = DrawGuide(levels.White, "White", 105, 186, 214, top, bottom);
            var blackFirst = whiteY < 0 ? top : whiteY + textHeight + padding;
            blackY = DrawGuide(levels.Black, "Black", 203, 166, 105, blackFirst, bottom);
        }

        // There are no ticks when no ruler is shown or when the label band has no height.
        if (!rulerShown || bottom < top) return;
        if (rightRuler == WaveformRuler.Codes)
        {
            // Five code ticks at quarter steps with rounding; for maximum 1023 the ticks are 1023,
            // 767, 512, 256 and 0.
            for (var tick = 4; tick >= 0; tick--)
            {
                var code = (levels.Maximum * tick + 2) / 4;
                DrawTick(code, code.ToString(CultureInfo.InvariantCulture));
            }
        }
        else
        {
            // IRE ticks run from 100 down to 0 in steps of 25 between black and white; with black
            // 64 and white 940, 50 lands at 64 + (876 * 50 + 50) / 100 = 502. The maximum above
            // white and zero below black get ticks with their own IRE values.
            if (levels.White < levels.Maximum) DrawTick(levels.Maximum, IreLabel(levels.Maximum));
            for (var tick = 100; tick >= 0; tick -= 25)
                DrawTick(levels.Black + ((levels.White - levels.Black) * tick + 50) / 100,
                    tick.ToString(CultureInfo.InvariantCulture));
            if (levels.Black > 0) DrawTick(0, IreLabel(0));
        }

        // Shows at most one decimal, so 100 prints as "100" and 7.5 as "7.5".
        string IreLabel(int code) => levels.ToIre(code).ToString("0.#", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns the cached array itself and reuses entries whose color is unchanged. The array is
    /// rebuilt only when the number of selected colors changes.
    /// </summary>
    private (ScopeTraceColor Color, byte B, byte G, byte R)[] GetTraceColors(IReadOnlyList<ScopeTraceColor> selected)
    {
        var rebuild = traceColors.Length != selected.Count;
        if (rebuild) traceColors = new (ScopeTraceColor, byte, byte, byte)[selected.Count];
        for (var i = 0; i < selected.Count; i++)
        {
            var color = selected[i];
            if (!rebuild && traceColors[i].color == color) continue;
            var values = Trace(color);
            traceColors[i] = (color, values.Blue, values.Green, values.Red);
        }
        return traceColors;
    }

    /// <summary>
    /// Bins each included pixel into the density planes, with levels normalized to a 0–32768 scale.
    /// Returns one lane of statistics when readouts are needed, and null otherwise.
    /// </summary>
    private ValueStatistics[] FillWeightedExtendedRgb(VideoFrame frame, IWaveformMode mode, int width, int plotWidth,
        VideoSampleMask? mask)
    {
        var includeValues = NeedsValueIndicators(frame);
        // An empty mask yields one default statistics entry when readouts are wanted.
        if (mask?.IncludedPixels == 0) return includeValues ? new ValueStatistics[1] : null;
        var pixelCount = (long)frame.Width * frame.Height;
        var kind = ScopeSampleVectors.Kind(mode);
        var scale = 32768;
        var brightness = mode is ColorizedLumaWaveformMode { ApplyLumaBrightness: true };
        // Levels are recorded per pixel for later reduction only within a pixel-count limit and
        // not for kind 3, which sums per tile instead. A size of zero is passed otherwise.
        using var recordedCapture = new IndicatorLevelCapture(includeValues && kind != 3 &&
            pixelCount <= 8847360 ? (int)pixelCount : 0);
        var recorded = recordedCapture.Buffer;
        var columns = PackedRgbColumns(frame.Width, plotWidth);
        var transform = LuminanceTransform.For(frame, false);
        var monochrome = kind is 4 or 5 &&
            mode is not ColorizedHueWaveformMode and not ColorizedSaturationWaveformMode;
        // Each tile walks the whole frame but handles only pixels whose column falls in its 16
        // columns. So a pixel's density cell, recorded slot and tile sum are written by at most
        // one worker.
        var tileCount = (plotWidth + 16 - 1) / 16;
        var lumaSums = includeValues && kind == 3 ? new RgbCodeSum[tileCount] : null;
        Parallel.For(0, tileCount, ScopeParallel.Options, tile =>
        {
            var firstColumn = tile * 16;
            var lastExclusive = Math.Min(plotWidth, firstColumn + 16);
            // sample advances for every pixel, masked or not, so it always equals y * width + x,
            // the index the mask walk below reads back.
            var sample = 0;
            Span<WaveformSample> samples = stackalloc WaveformSample[4];
            for (var y = 0; y < frame.Height; y++)
            {
                for (var x = 0; x < frame.Width; x++, sample++)
                {
                    if (mask is not null && !mask.Includes(x, y)) continue;
                    var column = columns[x];
                    if (column < firstColumn || column >= lastExclusive) continue;
                    // Level and trace colour come from the mode's samples: colorized traces keep
                    // their weights, plain hue and saturation traces stay white.
                    var count = mode.ReadSamples(frame, x, y, samples);
                    // Normalizes the sample to the 0–32768 scale; level 512 at scale 1024 becomes
                    // 16384. A scale of zero is treated as 1.
                    var level = Math.Clamp((int)((long)samples[0].Level * scale / Math.Max(1, samples[0].Scale)), 0, scale);
                    if (recorded is not null) recorded[sample] = (ushort)level;
                    lumaSums?[tile].Add(level);
                    var index = rowLookup.GetRow(samples[0].Level, samples[0].Scale) * width + column;
                    var selected = InHighlight(waveformHighlightBounds, x, y);
                    // Four or more samples carry colour weights for the colorized accumulator;
                    // otherwise the pixel only counts in the first density plane.
                    if (count >= 4)
                        AccumulateWaveformColor(index, samples[0].Weight, samples[1].Weight, samples[2].Weight, selected, monochrome, true);
                    else
                    {
                        density[0][index]++;
                        if (selected) highlightWaveformDensity[0][index]++;
                    }
                }
            }
        });
        if (lumaSums is not null)
        {
            RgbCodeSum sum = default;
            foreach (var relation in lumaSums) sum.Merge(relation);
            // The count is the number of included pixels, or the whole frame when there is no
            // mask. checked throws if the count exceeds int.
            return [sum.Finish(checked((int)(mask?.IncludedPixels ?? pixelCount)))];
        }
        if (recorded is null) return null;
        var values = IndicatorLevels.For(scale);
        var indicators = new IndicatorReduction();
        // Walks each row's mask words at 32 pixels per word. Clearing the lowest set bit on each
        // step visits only included pixels, whose x is the word offset plus the bit's position.
        for (var y = 0; y < frame.Height; y++)
        {
            var words = mask.Words.Slice(y * mask.WordsPerRow, mask.WordsPerRow);
            var row = y * frame.Width;
            for (var word = 0; word < words.Length; word++)
                for (var bits = words[word]; bits != 0; bits &= bits - 1)
                    indicators.Add(recorded[row + (word << 5) + BitOperations.TrailingZeroCount(bits)], values);
        }
        return [indicators.Finish(values)];
    }

    /// <summary>
    /// Converts packed YUV frames to RGB codes stripe by stripe and reduces them. With
    /// parallelExtrema, min and max come from per-row extrema recorded by the row workers, and the
    /// average from a table-lookup sum. Without it, each code goes through a full
    /// IndicatorReduction.
    /// </summary>
    internal static ValueStatistics[] MeasureYuvRgb(VideoFrame frame, bool simd, int stripeRows,
        bool parallelExtrema = true)
    {
    var transform = LuminanceTransform.For(frame, false);
    var scale = transform.Scale;
    var batch = frame.PixelFormat == VideoPixelFormat.V210 ? 6 : 8;
    var values = IndicatorLevels.For(scale);
    var red = new IndicatorReduction();
    var green = new IndicatorReduction();
    var blue = new IndicatorReduction();
    // stripeRows 0 still gives one-row stripes and runs rows sequentially; otherwise the rows
    // within a stripe run in parallel.
    var rowsPerStripe = Math.Min(frame.Height, Math.Max(1, stripeRows));
    RgbExtrema[]? stripes = parallelExtrema ? new RgbExtrema[rowsPerStripe] : null;
    double sumRed = 0, sumGreen = 0, sumBlue = 0;
    int minRed = scale, minGreen = scale, minBlue = scale, maxRed = 0, maxGreen = 0, maxBlue = 0;
    // One reusable, one-stripe packed-code buffer avoids allocating one array per
    // stripe while retaining the batch MIN/MAX/sum calculation.
    var codes = ArrayPool<uint>.Shared.Rent(checked(frame.Width * rowsPerStripe));
    try
    {
        for (int first = 0; first < frame.Height; first += rowsPerStripe)
        {
            var rows = Math.Min(rowsPerStripe, frame.Height - first);
            if (stripeRows == 0)
                MeasureYuvRgbRows(frame, transform, first, 0, rows, simd, codes, stripes);
            else
                Parallel.For(0, rows, ScopeParallel.Options,
                    y => MeasureYuvRgbRows(frame, transform, first + y, y, 1, simd, codes, stripes));
            var count = frame.Width * rows;
            var packed = codes.AsSpan(0, count);
            for (var index = 0; index < packed.Length; index++)
            {
                // Each code packs ten bits per channel: red in bits 0–9, green in bits 10–19 and
                // blue from bit 20 up.
                var code = packed[index];
                if (parallelExtrema)
                {
                    sumRed += values[(int)((code >> 0) & 1023)];
                    sumGreen += values[(int)((code >> 10) & 1023)];
                    sumBlue += values[(int)(code >> 20)];
                    continue;
                }
                red.Add((int)((code >> 0) & 1023), values);
                green.Add((int)((code >> 10) & 1023), values);
                blue.Add((int)(code >> 20), values);
            }
            if (parallelExtrema)
                for (var y = 0; y < rows; y++)
                {
                    var rowExtrema = stripes![y];
                    minRed = Math.Min(minRed, rowExtrema.RedMin);
                    minGreen = Math.Min(minGreen, rowExtrema.GreenMin);
                    minBlue = Math.Min(minBlue, rowExtrema.BlueMin);
                    maxRed = Math.Max(maxRed, rowExtrema.RedMax);
                    maxGreen = Math.Max(maxGreen, rowExtrema.GreenMax);
                    maxBlue = Math.Max(maxBlue, rowExtrema.BlueMax);
                }
        }
    }
    finally { ArrayPool<uint>.Shared.Return(codes); }
    if (!parallelExtrema) return [red.Finish(values), green.Finish(values), blue.Finish(values)];
    // Averages divide by every pixel in the frame, since this method takes no mask.
    var pixels = (long)frame.Width * frame.Height;
    return
    [
        new ValueStatistics(values[minRed], values[maxRed], sumRed / pixels, pixels),
        new ValueStatistics(values[minGreen], values[maxGreen], sumGreen / pixels, pixels),
        new ValueStatistics(values[minBlue], values[maxBlue], sumBlue / pixels, pixels)
    ];
    }

    internal YuvWaveformKernel YuvRgbKernel { get; set; }

    private void FillTiledYuvRgb(VideoFrame frame, ParadeLayout layout, int width, int plotWidth,
        int scale, int black, int center, int yMultiplier, int rCrMultiplier,
        int gCbMultiplier, int gCrMultiplier, int bCbMultiplier)
    {
        // SIMD is used only when selected and the CPU supports AVX2. Pixel batches are six for
        // V210, eight for SIMD UYVY and two otherwise.
        var simd = YuvRgbKernel == YuvWaveformKernel.Simd && Avx2.IsSupported;
        var v210 = frame.PixelFormat == VideoPixelFormat.V210;
        var batch = v210 ? 6 : simd ? 8 : 2;
        var columns = PackedRgbColumns(frame.Width, plotWidth);
        var rows = rowLookup.NativeYuvRows(scale);
        var redDensity = density[0];
        var greenDensity = density[1];
        var blueDensity = density[2];
        var tiled = layout == ParadeLayout.Tiled;
        // Each worker owns 16 contiguous plot columns.
        var binner = new YuvParadeTileBinner { frame = frame, plotWidth = plotWidth, batch = batch, simd = simd,
            black = black, yMultiplier = yMultiplier, center = center, rCrMultiplier = rCrMultiplier,
            gCbMultiplier = gCbMultiplier, gCrMultiplier = gCrMultiplier, bCbMultiplier = bCbMultiplier, v210 = v210,
            scale = scale, columns = columns, rows = rows, width = width, tiled = tiled,
            redDensity = redDensity, greenDensity = greenDensity, blueDensity = blueDensity };
        Parallel.For(0, (plotWidth + 15) / 16, ScopeParallel.Options, binner.BinTile);
    }

    /// <summary>
    /// Accumulates eight lanes of codes at once. Each lane's minimum starts at 32768, the value
    /// Flush and AddSelected use as the "no code" marker.
    /// </summary>
    private struct RgbVectorSum
    {
        private Vector256<int> minimum;
        private Vector256<int> maximum;
        private Vector256<int> sum;

        public RgbVectorSum()
        {
            maximum = default;
            sum = default;
            minimum = Vector256.Create(1 << 15);
        }

        internal void Add(Vector256<int> codes)
        {
            minimum = Avx2.Min(minimum, codes);
            maximum = Avx2.Max(maximum, codes);
            sum += codes;
        }

        /// <summary>
        /// selected is a per-lane all-ones or all-zero mask. Unselected lanes feed the 32768 marker
        /// to the minimum and zero to the maximum and sum.
        /// </summary>
        internal void AddSelected(Vector256<int> codes, Vector256<int> selected)
        {
            minimum = Avx2.Min(minimum, Avx2.BlendVariable(Vector256.Create(1 << 15), codes, selected));
            codes &= selected;
            maximum = Avx2.Max(maximum, codes);
            sum += codes;
        }

        /// <summary>
        /// Reduces the eight lanes to one minimum, one maximum and one total and adds them to
        /// destination; the vector state is left unchanged.
        /// </summary>
        internal void Flush(ref RgbCodeSum destination)
        {
            var minimumCode = 1 << 15;
            var maximumCode = 0;
            for (var lane = 0; lane < Vector256<int>.Count; lane++)
            {
                minimumCode = Math.Min(minimumCode, minimum.GetElement(lane));
                maximumCode = Math.Max(maximumCode, maximum.GetElement(lane));
            }
            destination.AddNominalTotals(minimumCode, maximumCode, Vector256.Sum(sum));
        }
    }

    private sealed partial record LayoutOption(ParadeLayout Value, string Name)
    {
        /// <summary>
        /// Makes list controls show the display name rather than the record's default text.
        /// </summary>
        public override string ToString() => Name;
    }
}

/*
 * Draws the audio scope's graph views into a WPF DrawingContext: the phase or X/Y view, the
 * waveform, and the RTA spectrum with its waterfall. The same code also supplies loudness markers,
 * level colors, meter telemetry snapshots and a settings snapshot. DrawPhase maps the region crop
 * into a transform and clip, then DrawPhaseCore hands off to the surround, history, RTA or
 * waveform drawer, or draws the phase view itself. When the GPU path is active and the pass is not
 * raster output, the background and the software trace or spectrum layers are skipped, and only
 * grid, labels and markers are drawn here. Every label goes through Text, which caches frozen text
 * drawings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

public sealed partial class AudioScopeView :
    Grid, IScopeColorInspection, IScopeView, IScopeFrameSource, IScopeRegionInspection, IAudioPlaybackScope, IScopeReferences, IScopeControls
{
    /// <summary>
    /// Builds one filled triangle per program channel at the loudness level's height. programOne
    /// channels get a tip at edge with the base to the left. programTwo channels get a tip 27 px
    /// into the column with the base to the right. For channel 0 with size 6, the first group gives
    /// cap = max(2, 3.3) = 3.3 and a triangle (38,y), (32,y−3.3), (32,y+3.3).
    /// </summary>
    private void DrawLoudnessMarkers(DrawingContext dc, double level, Func<double, double> y, int meterCount, double size, Brush brush)
    {
        // Non-finite levels and levels below −60 draw nothing, which matches the floor FormatDb
        // shows as −∞.
        if (!Double.IsFinite(level) || level < -60)
            return;
        double markerY = y(level);
        // The half-height never drops below 2, so very small sizes still give a visible triangle.
        double cap = Math.Max(2, size * 0.55);
        StreamGeometry markers = new();
        using (StreamGeometryContext context = markers.Open())
        {
            // Channels at or above meterCount have no column on screen and are skipped.
            foreach (int channel in programOne.Where(channel => channel < meterCount))
            {
                double edge = 40 + channel * ChannelWidth - 2;
                context.BeginFigure(new Point(edge, markerY), true, true);
                context.LineTo(new Point(edge - size, markerY - cap), true, false);
                context.LineTo(new Point(edge - size, markerY + cap), true, false);
            }
            foreach (int channel in programTwo.Where(channel => channel < meterCount))
            {
                double edge = 40 + channel * ChannelWidth + 27;
                context.BeginFigure(new Point(edge, markerY), true, true);
                context.LineTo(new Point(edge + size, markerY - cap), true, false);
                context.LineTo(new Point(edge + size, markerY + cap), true, false);
            }
        }
        // All triangles share one frozen geometry, so they are drawn with a single DrawGeometry
        // call.
        markers.Freeze();
        dc.DrawGeometry(brush, MarkerOutlinePen, markers);
    }

    /// <summary>
    /// Red from −9 dB upward. The yellow threshold is −20 when alignment index 1 is selected and
    /// −18 otherwise, so −19 dB is yellow in the first case and green in the second.
    /// </summary>
    private Brush LevelBrush(double db) =>
        db >= -9 ? Red : db >= (alignment.SelectedIndex == 1 ? -20 : -18) ? Yellow : Green;

    // -24 LKFS with the -20 dBFS alignment, -23 LUFS otherwise.
    internal static double LoudnessTarget(int alignmentIndex) =>
        alignmentIndex == 1 ? -24 : -23;
    /// <summary>
    /// Uses the same index test as LoudnessTarget, so index 1 pairs LKFS with −24.
    /// </summary>
    internal static string LoudnessUnit(int alignmentIndex) =>
        alignmentIndex == 1 ? "LKFS" : "LUFS";

    /// <summary>
    /// Returns a snapshot with one array slot per displayed channel. When the scope is stale,
    /// suspended or has no readings, live is false and every value, including the loudness values,
    /// is null. Otherwise each value is rounded to one decimal, for example −12.34 gives −12.3, and
    /// non-finite values become null.
    /// </summary>
    internal AudioMeterTelemetry ReadMeterTelemetry()
    {
        bool live = !stale && !displaySuspended && readings.Length > 0;
        double? MeterValue(double value)
        {
            if (!live || !Double.IsFinite(value))
                return null;
            return Math.Round(value, 1);
        }

        double?[] rms = new double?[DisplayedChannelCount];
        double?[] peak = new double?[rms.Length], truePeak = new double?[rms.Length];
        double?[] held = new double?[rms.Length], heldTruePeak = new double?[rms.Length];
        // The bound is the smaller of the two lengths, so displayed channels without a reading
        // keep null.
        for (int channel = 0; live && channel < Math.Min(rms.Length, readings.Length); channel++)
        {
            AudioMeterReading reading = readings[channel];
            rms[channel] = MeterValue(reading.RmsDb);
            peak[channel] = MeterValue(reading.PeakDb);
            truePeak[channel] = MeterValue(reading.TruePeakDb);
            held[channel] = MeterValue(reading.HeldDb);
            heldTruePeak[channel] = MeterValue(reading.HeldTruePeakDb);
        }
        return new AudioMeterTelemetry(live, rms, peak, truePeak, held, heldTruePeak,
            MeterValue(loudnessReading.Momentary), MeterValue(loudnessReading.ShortTerm),
            MeterValue(loudnessReading.Integrated));
    }
    /// <summary>
    /// Anything below −60 shows as −∞, so −60 prints "-60.0" and −60.01 prints "−∞".
    /// </summary>
    private static string FormatDb(double db) =>
        db < -60 ? "−∞" : db.ToString("0.0", CultureInfo.InvariantCulture);

    private static string FormatLoudness(double value) =>
        Double.IsFinite(value) ? value.ToString("0.0", CultureInfo.InvariantCulture) : "—";

    /// <summary>
    /// Sorts the channels and prints them 1-based. For example {3, 0} gives "CH 1+4", five or more
    /// channels collapse to a count such as "5 CH", and an empty set gives a dash.
    /// </summary>
    private static string RouteName(IEnumerable<int> channels)
    {
        int[] selected = channels.Order().ToArray();
        if (selected.Length == 0)
            return "—";
        if (selected.Length > 4)
            return $"{selected.Length} CH";
        return "CH " + string.Join("+", selected.Select(channel => channel + 1));
    }

    /// <summary>
    /// Colors by distance from the target: within 1 is green, within 2 is yellow, beyond that is
    /// red. With a target of −23, a value of −24.5 is 1.5 away and turns yellow.
    /// </summary>
    private static Brush LoudnessBrush(double value, double target)
    {
        if (!Double.IsFinite(value))
            return LabelBrush;
        double error = Math.Abs(value - target);
        return error <= 1 ? Green : error <= 2 ? Yellow : Red;
    }

    /// <summary>
    /// Display pass; raster output is off.
    /// </summary>
    private void DrawPhase(DrawingContext dc, Size size) { DrawPhase(dc, size, false); }
    /// <summary>
    /// The crop is a fraction of the view. A crop of (0.25, 0.25, 0.5, 0.5) on 400×400 scales by 2
    /// and shifts by −200, so (100,100) lands at 0 and (300,300) lands at 400. The clip is pushed
    /// before the transform, so it stays in view coordinates. The finally block pops both pushes
    /// even if drawing throws.
    /// </summary>
    private void DrawPhase(DrawingContext dc, Size size, bool rasterOutput)
    {
        Rect crop = RegionNavigation.Crop;
        dc.PushClip(new RectangleGeometry(new Rect(size)));
        dc.PushTransform(new MatrixTransform(1 / crop.Width, 0, 0, 1 / crop.Height,
            -crop.X * size.Width / crop.Width, -crop.Y * size.Height / crop.Height));
        try { DrawPhaseCore(dc, size, rasterOutput); }
        finally { dc.Pop(); dc.Pop(); }
    }

    private void DrawPhaseCore(DrawingContext dc, Size size, bool rasterOutput)
    {
        // Trace sizing is updated before dispatch, so every display mode sees it.
        UpdateTraceSizing(size);
        // The mode tests run in a fixed order, so surround wins if more than one flag is set.
        if (IsSurround)
            { DrawSurround(dc, size); return; }

        if (IsHistory)
            { DrawHistory(dc, size, rasterOutput); return; }

        if (IsRta)
            { DrawSpectrum(dc, size, rasterOutput); return; }

        if (IsWaveform)
            { DrawWaveform(dc, size, rasterOutput); return; }

        // A raster output pass always draws the background and trace in software, even when the
        // GPU path is active.
        bool hardwarePhase = gpuPhase.IsActive && !rasterOutput;

        if (!hardwarePhase) dc.DrawRectangle(BackgroundBrush, null, new Rect(size));
        // The background is still filled before this size check, so a tiny view shows as empty.
        if (size.Width < 40 || size.Height < 80)
            return;

        bool xy = phaseXy.IsChecked == true;
        Text(dc, $"{(xy ? "X/Y" : "PHASE")} · {RouteName(phaseOne)} / {RouteName(phaseTwo)}", 14, 10, 11);
        // For a 400×300 view the radius is min(352, 192) / 2 = 96 and the center is (200, 139).
        // Space is left above for the title and below for the correlation bar.
        double radius = Math.Max(1, Math.Min(size.Width - 48, size.Height - 108) / 2);
        Point center = new(size.Width / 2, (size.Height - 22) / 2);
        Pen pen = gridPen;
        Rect phaseFrame = new(center.X - radius, center.Y - radius, radius * 2, radius * 2);
        if (xy)
        {
            dc.DrawRectangle(null, pen, phaseFrame);
            Text(dc, "L / X", center.X + radius - 30, center.Y + 4, 10);
            Text(dc, "R / Y", center.X - 12, center.Y - radius - 16, 10);
        }
        else
        {
            dc.DrawEllipse(null, pen, center, radius, radius);
            dc.DrawEllipse(null, pen, center, radius / 2, radius / 2);
            double diag = radius / Math.Sqrt(2);
            dc.DrawLine(pen, new Point(center.X - diag, center.Y - diag), new Point(center.X + diag, center.Y + diag));
            dc.DrawLine(pen, new Point(center.X + diag, center.Y - diag), new Point(center.X - diag, center.Y + diag));
            Text(dc, "L", center.X - diag - 14, center.Y - diag - 12, 11);
            Text(dc, "R", center.X + diag + 5, center.Y - diag - 12, 11);
            Text(dc, "+", center.X - 3, center.Y - radius - 16, 12);
        }
        dc.DrawLine(pen, new Point(center.X - radius, center.Y), new Point(center.X + radius, center.Y));
        dc.DrawLine(pen, new Point(center.X, center.Y - radius), new Point(center.X, center.Y + radius));

        double zoom = magnification.Value;
        // The trace is clipped to the square frame in X/Y mode and to the outer circle in polar
        // mode.
        dc.PushClip(xy ? new RectangleGeometry(phaseFrame) : new EllipseGeometry(center, radius, radius));
        if (!hardwarePhase && !stale && phaseReading.Points.Length > 0)
        {
            // The bitmap is sized in device pixels. A radius of 96 at scale 1.5 gives a 288-pixel
            // square.
            DpiScale dpi = VisualTreeHelper.GetDpi(phase);
            BitmapSource? traceSurface = SoftwarePhase(
                phaseReading.Points,
                (int)Math.Ceiling(radius * 2 * dpi.DpiScaleX),
                (int)Math.Ceiling(radius * 2 * dpi.DpiScaleY),
                zoom,
                (int)Math.Round(phaseIntensity.Value),
                xy,
                (int)Math.Round(phasePersistence.Value),
                traceWidth.Value,
                rasterOutput);
            if (traceSurface != null)
                dc.DrawImage(traceSurface, new Rect(center.X - radius, center.Y - radius,
                    radius * 2, radius * 2));
        }
        // Ends the clip pushed above so the labels and bar that follow are not clipped.
        dc.Pop();

        if (stale)
            Text(dc, "NO AUDIO", center.X - 25, center.Y - 6, 11);

        double barWidth = Math.Max(1, size.Width - 44), barY = size.Height - 36;
        dc.DrawRectangle(GridBrush, null, new Rect(22, barY, barWidth, 4));
        if (!stale && double.IsFinite(phaseReading.Correlation))
        {
            // Maps correlation −1…+1 across the bar. With barWidth 356, a correlation of 0.5 lands
            // at 22 + 0.75 × 356 = 289. Negative values draw a red marker.
            double x = 22 + (phaseReading.Correlation + 1) / 2 * barWidth;
            dc.DrawRectangle(phaseReading.Correlation < 0 ? Red : Green,
                null, new Rect(x - 2, barY - 3, 4, 10));
        }
        Text(dc, "−1", 19, barY + 10, 10);
        Text(dc, "+1", size.Width - 34, barY + 10, 10);
        // The format forces a sign on nonzero values, so 0.5 prints "+0.50".
        string corr = double.IsFinite(phaseReading.Correlation) && !stale
            ? phaseReading.Correlation.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture) : "—";
        Text(dc, $"Correlation {corr} · ×{zoom:0.##}", 43, size.Height - 21, 10);
    }

    /// <summary>
    /// Builds a bit mask from both program routes. Channels outside 0–63 are ignored and duplicates
    /// set the same bit, so {0,1} and {1,4} give 0b10011 = 19.
    /// </summary>
    internal ulong SelectedWaveformChannels
    {
        get
        {
            ulong mask = 0;
            foreach (int channel in programOne.Concat(programTwo))
                if (channel is >= 0 and < 64)
                    mask |= 1ul << channel;
            return mask;
        }
    }

    private void DrawWaveform(DrawingContext dc, Size size, bool rasterOutput)
    {
        bool hardware = gpuPhase.IsActive && !rasterOutput;
        if (!hardware) dc.DrawRectangle(BackgroundBrush, null, new Rect(size));
        // The background is drawn before this size check, matching the phase view.
        if (size.Width < 100 || size.Height < 100) return;

        Text(dc, $"WAVEFORM · 20 ms · {waveformReading.Length} channels · colors match meter labels", 14, 10, 11);
        // The plot keeps a 60 px left margin for amplitude labels and 40 px for the title and time
        // labels.
        Rect plot = new(60, 40, size.Width - 90, size.Height - 80);
        Pen pen = gridPen;
        for (int line = 0; line <= 4; line++)
        {
            double y = plot.Top + plot.Height * line / 4;
            dc.DrawLine(pen, new Point(plot.Left, y), new Point(plot.Right, y));
            // The five grid lines run from +1.0 at the top, through 0, to −1.0 at the bottom. The
            // format prints zero as "0" without a sign.
            double amplitude = 1 - line / 2d;
            Text(dc, amplitude.ToString("+0.0;−0.0;0", CultureInfo.InvariantCulture), 20, y - 6, 10);
            double x = plot.Left + plot.Width * line / 4;
            dc.DrawLine(pen, new Point(x, plot.Top), new Point(x, plot.Bottom));
            // Vertical lines step 5 ms, covering 0–20 ms across the plot.
            Text(dc, $"{line * 5} ms", x - 12, plot.Bottom + 8, 10);
        }
        if (!hardware && !stale && waveformReading.Length > 0)
        {
            DpiScale dpi = VisualTreeHelper.GetDpi(phase);
            // Plot size is converted to device pixels by truncation, so the bitmap may be a pixel
            // smaller than the plot.
            BitmapSource? surface = SoftwareWaveform(waveformReading,
                (int)(plot.Width * dpi.DpiScaleX), (int)(plot.Height * dpi.DpiScaleY),
                (int)Math.Round(phaseIntensity.Value), (int)Math.Round(phasePersistence.Value),
                SelectedWaveformChannels, traceWidth.Value, rasterOutput);
            if (surface != null)
            {
                dc.PushClip(new RectangleGeometry(plot));
                dc.DrawImage(surface, plot);
                dc.Pop();
            }
        }
        if (stale || waveformReading.Length == 0)
            Text(dc, "NO AUDIO", plot.Left + plot.Width / 2 - 25, plot.Top + plot.Height / 2 - 6, 11);
    }

    private void DrawSpectrum(DrawingContext dc, Size size, bool rasterOutput = false)
    {
        // A performance sample starts only when the collector is enabled; otherwise it is the
        // default value.
        OperationPerformanceCollector.Sample performance = OperationPerformanceCollector.Shared.IsEnabled
            ? OperationPerformanceCollector.Shared.Begin(new PerformanceWorkload(
                "Audio spectrum UI drawing", "CPU and UI", (int)size.Width,
                (int)size.Height, "DrawingContext", rasterOutput ? "Output" : "Display"))
            : default;
        try
        {
            bool hardwareSpectrum = gpuPhase.IsRtaActive && !rasterOutput;
            if (!hardwareSpectrum) dc.DrawRectangle(BackgroundBrush, null, new Rect(size));
            // Early returns still pass through the finally block and complete the sample.
            if (size.Width < 100 || size.Height < 140) return;

            Text(dc, $"RTA · {(SelectedSpectrumSignal == AudioSpectrumSignal.AllChannels ? "All Channels · waterfall: sum" : SelectedSpectrumSignal + " · PGM buses")} · {(SelectedEnhancedBass ? "Enhanced bass · 4× low-band resolution" : SelectedFftSize + " FFT")}",
                14, 9, 11);
            double left = 43, right = Math.Max(left + 1, size.Width - 12), top = 30;
            double spectrumBottom = Math.Max(top + 55, size.Height * 0.46);
            // The frequency axis stops at 20 kHz or at Nyquist, whichever is lower. At 32 kHz
            // sampling it ends at 16 kHz.
            double maximumFrequency = Math.Min(20000, spectrumReading.SampleRate / 2d);
            // Logarithmic axis: ProgramRouteTop maps to left and maximumFrequency maps to right.
            double X(double frequency) => left + Math.Log(frequency / ProgramRouteTop)
                / Math.Log(maximumFrequency / ProgramRouteTop) * (right - left);
            // Levels are clamped to −100…0 dB, so −50 dB sits halfway between spectrumBottom and
            // top.
            double Y(double db) => spectrumBottom - (Math.Clamp(db, -100, 0) + 100) / 100 * (spectrumBottom - top);
            // This guard also keeps X from dividing by the log of a ratio of 1 or less.
            if (maximumFrequency <= ProgramRouteTop || spectrumReading.Magnitudes.Length == 0)
            {
                Text(dc, stale ? "NO AUDIO" : "WAITING FOR FFT", size.Width / 2 - 47, spectrumBottom / 2, 11);
                return;
            }

            if (!hardwareSpectrum) DrawAdditiveSpectra(dc, left, right, top, spectrumBottom, maximumFrequency);
            if (pianoNotes.IsChecked == true)
                DrawPianoNotes(dc, new Rect(left, top, right - left, spectrumBottom - top), maximumFrequency);
            Pen pen = gridPen;
            for (int db = -100; db <= 0; db += 20)
            {
                double y = Y(db);
                dc.DrawLine(pen, new Point(left, y), new Point(right, y));
                Text(dc, db.ToString(CultureInfo.InvariantCulture), 4, y - 6, 9);
            }
            // Ticks above the top frequency are dropped. Integer division labels 2000 as "2k".
            foreach (int frequency in new[] { 20, 50, 100, 200, 500, 1000, 2000, 5000, 10000, 20000 }.Where(f => f <= maximumFrequency))
            {
                double x = X(frequency);
                dc.DrawLine(pen, new Point(x, top), new Point(x, spectrumBottom));
                Text(dc, frequency >= 1000 ? $"{frequency / 1000}k" : frequency.ToString(CultureInfo.InvariantCulture), x - 8, spectrumBottom + 3, 9);
            }

            double waterfallTop = spectrumBottom + ProgramRouteTop, waterfallBottom = size.Height - 17;
            Rect waterfall = new(left, waterfallTop, right - left, Math.Max(1, waterfallBottom - waterfallTop));
            // The waterfall is drawn only when there is vertical room below the spectrum.
            if (waterfallBottom > waterfallTop)
            {
                if (!hardwareSpectrum) DrawSoftwareWaterfall(dc, waterfall, maximumFrequency, rasterOutput);
                dc.DrawRectangle(null, gridPen, waterfall);
                DrawWaterfallTimeTicks(dc, waterfall);
            }

            // A single outline trace is drawn only in software and only for signals other than
            // Stereo, MidSide and AllChannels.
            if (!hardwareSpectrum
                && SelectedSpectrumSignal is not (AudioSpectrumSignal.Stereo
                    or AudioSpectrumSignal.MidSide or AudioSpectrumSignal.AllChannels))
            {
                StreamGeometry outline = new();
                using (StreamGeometryContext context = outline.Open())
                {
                    for (int column = 0; column <= (int)(right - left); column++)
                    {
                        // Each pixel column maps to a log-spaced frequency. The last column is
                        // clamped to the exponent denominator, so with a 300 px width columns
                        // 0–300 use exponents up to 299/299, which ends exactly at
                        // maximumFrequency.
                        double frequency = ProgramRouteTop * Math.Pow(maximumFrequency / ProgramRouteTop,
                            Math.Min(column, Math.Ceiling(right - left) - 1) / Math.Max(1, Math.Ceiling(right - left) - 1));
                        // The bin is clamped so a frequency past the last bin reuses the final
                        // magnitude.
                        int bin = Math.Min(spectrumReading.BinForFrequency(frequency),
                            spectrumReading.Magnitudes.Length - 1);
                        Point point = new(left + column, Y(spectrumReading.Magnitudes[bin]));
                        // The first column starts an open, unfilled figure, and later columns
                        // extend it.
                        if (column == 0) context.BeginFigure(point, false, false);
                        else context.LineTo(point, true, false);
                    }
                }
                outline.Freeze();
                dc.PushOpacity(SpectrumTraceOpacity);
                dc.DrawGeometry(null, new Pen(AudioChannelColors.Brush(0), 1.25 * traceWidth.LogicalValue), outline);
                dc.Pop();
            }
            Text(dc, SelectedChannelWaterfall
                ? "WATERFALL · channel colors · brightness −85…0 dBFS · 50% additive · soft brightness"
                : "WATERFALL · newest at top · 60 s logarithmic age · dBFS",
                left, size.Height - 14, 9);
            DrawSpectrumLegend(dc, left, spectrumBottom);
        }
        catch
        {
            // Resets the sample before rethrowing, so the finally block calls Complete on the
            // default value instead of the started sample.
            performance = default;
            throw;
        }
        finally
        {
            performance.Complete();
        }
    }

    /// <summary>
    /// Caches each label as a frozen drawing keyed by text, size, brush and pixels per DIP. A DPI
    /// change therefore builds new glyphs rather than reusing old ones.
    /// </summary>
    private void Text(DrawingContext dc, string value, double x, double y, double size, Brush? brush = null)
    {
        brush ??= LabelBrush;
        // Labels are kept below the top edge so their glyphs are not cropped.
        y = Math.Max(0, y);
        double pixels = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        TextCacheKey key = new(value, size, brush, pixels);
        if (!textCache.TryGetValue(key, out Drawing? drawing))
        {
            // The cache is cleared all at once when it reaches 2048 entries, which bounds its
            // size.
            if (textCache.Count >= 2048) textCache.Clear();
            FormattedText text = new(value, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), size, brush, pixels);
            DrawingGroup group = new();
            using (DrawingContext text_dc = group.Open()) text_dc.DrawText(text, new Point(0, 0));
            group.Freeze();
            drawing = group;
            textCache.Add(key, drawing);
        }
        // Cached drawings sit at the origin and are positioned here by translation.
        dc.PushTransform(new TranslateTransform(x, y));
        dc.DrawDrawing(drawing);
        dc.Pop();
    }

    /// <summary>
    /// A frozen brush is immutable in WPF and can be shared across threads.
    /// </summary>
    private static Brush FrozenBrush(byte r, byte g, byte b)
    {
        SolidColorBrush brush = new(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Reads and writes are forwarded to the monitor output.
    /// </summary>
    string? IAudioPlaybackScope.AudioOutputDevice
    {
        get => monitorOutput.DeviceId;
        set => monitorOutput.SetDevice(value);
    }

    /// <summary>
    /// Stores the current input's channel count in inputChannelCounts before saving, so this call
    /// changes that state. If any counts are tracked, it writes a marker key and one key per input,
    /// so input "A" with 8 channels gives "inputChannelCount:A" = "8".
    /// </summary>
    public IReadOnlyDictionary<string, string> CaptureSettings()
    {
        Dictionary<string, string> values = CaptureDisplaySettings();
        if (inputId != null)
            inputChannelCounts[inputId] = SelectedChannelCount;
        if (hasInputChannelCounts)
        {
            values["inputChannelCounts"] = "1";
            foreach (KeyValuePair<string, int> channelCount in inputChannelCounts)
                values["inputChannelCount:" + channelCount.Key] =
                    channelCount.Value.ToString(CultureInfo.InvariantCulture);
        }
        return values;
    }

    /// <summary>
    /// Numbers use invariant culture and booleans are stored as "True"/"False". Alignment is saved
    /// as "-20" or "-18", a non-finite meterFraction as "Auto", and EnhancedBass replaces the
    /// numeric FFT size. The display value uses the same order as DrawPhaseCore's dispatch.
    /// </summary>
    private Dictionary<string, string> CaptureDisplaySettings()
    {
        return new Dictionary<string, string>
        {
            ["lufsTarget"] = loudnessTargets.Lufs.ToString(CultureInfo.InvariantCulture),
            ["lkfsTarget"] = loudnessTargets.Lkfs.ToString(CultureInfo.InvariantCulture),
            ["audioOutputDevice"] = monitorOutput.DeviceId,
            ["audioQualityCard"] = (showQualityCard.IsChecked == true).ToString(),
            ["panelLayout"] = panelLayout.SelectedItem as string ?? "Both",
            ["meterFraction"] = double.IsFinite(meterFraction) ? meterFraction.ToString(CultureInfo.InvariantCulture) : "Auto",
            ["graphZoom"] = graphNavigation.Zoom.ToString(CultureInfo.InvariantCulture),
            ["graphCenterX"] = graphNavigation.CenterX.ToString(CultureInfo.InvariantCulture),
            ["graphCenterY"] = graphNavigation.CenterY.ToString(CultureInfo.InvariantCulture),
            ["channelCount"] = SelectedChannelCount.ToString(CultureInfo.InvariantCulture),
            ["ballistics"] = ((AudioMeterBallistics)ballistics.SelectedIndex).ToString(),
            ["peakHold"] = (hold.IsChecked == true).ToString(), ["alignment"] = alignment.SelectedIndex == 1 ? "-20" : "-18",
            ["truePeak"] = (truePeakMeter.IsChecked == true).ToString(),
            ["spectrumSignal"] = SelectedSpectrumSignal.ToString(),
            ["waterfallMode"] = SelectedChannelWaterfall ? "MultiChannel" : "Heatmap",
            ["fftSize"] = SelectedEnhancedBass ? "EnhancedBass" : SelectedFftSize.ToString(CultureInfo.InvariantCulture),
            ["pianoNotes"] = (pianoNotes.IsChecked == true).ToString(),
            ["matrixRows"] = matrixRows.SelectedIndex.ToString(CultureInfo.InvariantCulture),
            ["matrixColumns"] = matrixColumns.SelectedIndex.ToString(CultureInfo.InvariantCulture),
            ["programCustomized"] = programCustomized.ToString(),
            ["programLeft"] = RouteSetting(programOne), ["programRight"] = RouteSetting(programTwo),
            ["phaseLeft"] = RouteSetting(phaseOne), ["phaseRight"] = RouteSetting(phaseTwo),
            ["display"] = IsSurround ? "Surround" : IsHistory ? "History" : IsRta ? "Rta" : IsWaveform ? "Waveform" : "Phase", ["phaseMagnification"] = magnification.Setting,
            ["traceWidth"] = traceWidth.Setting, ["autoTraceSize"] = traceWidth.AutoSetting,
            ["gridIntensity"] = gridIntensity.Setting, ["traceContrast"] = traceContrast.Setting,
            ["traceIntensity"] = ((int)Math.Round(phaseIntensity.Value)).ToString(CultureInfo.InvariantCulture),
            ["phasePersistence"] = ((int)Math.Round(phasePersistence.Value)).ToString(CultureInfo.InvariantCulture),
            ["phaseXy"] = (phaseXy.IsChecked == true).ToString(),
        };
    }
}

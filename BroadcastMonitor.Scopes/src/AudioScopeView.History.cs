/*
 * Draws the surround balance and correlation view and the level history, formats pointer readouts,
 * caches a piano-key guide, and builds the reference planes that map plot positions to values. It
 * also routes software rendering to synchronous or background renderers and handles solo requests
 * from outside the view. RecordHistory turns readings into a queue and publishes an array snapshot
 * in historySamples. HistoryPlot, PrepareHistory, DrawHistory and the history reference plane all
 * read that snapshot. HistoryPosition maps a sample's age to a horizontal fraction, and Age inside
 * AudioReferencePlanes inverts it. The history legend layout is computed twice, in HistoryPlot and
 * in DrawHistory, and the two must stay in step for the plot to sit below the legend.
 */
using BroadcastMonitor.Core;
using NAudio.CoreAudioApi;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using WinRect = System.Windows.Rect;
using WinSize = System.Windows.Size;
namespace BroadcastMonitor.Scopes;
public sealed partial class AudioScopeView : Grid, IScopeColorInspection, IScopeView, IScopeFrameSource,
    IScopeRegionInspection, IAudioPlaybackScope, IScopeReferences, IScopeControls
{
    private void BuildSurroundDrawing(DrawingContext dc, Size size)
    {
        // Cleared first so that every early return below leaves no matrix area recorded from an
        // earlier frame.
        correlationBounds = WinRect.Empty;
        dc.DrawRectangle(BackgroundBrush, null, new WinRect(size));
        Text(dc, "SURROUND · source RMS balance and correlation", 10, 8, 11);
        // The channel count comes from the RMS levels array; the correlation matrix is indexed
        // with the same channel numbers.
        int count = surroundReading.Levels.Length;
        if (stale || count == 0)
        {
            Text(dc, stale ? "NO AUDIO" : "COLLECTING 200 ms WINDOW",
                12, 36, 11);
            return;
        }
        // The matrix is paged in blocks of 16 channels by the row and column selectors; for
        // example, selected index 2 starts at channel 32.
        int firstRow = matrixRows.SelectedIndex * 16;
        int firstColumn = matrixColumns.SelectedIndex * 16;
        // With 40 channels and firstRow 32 this gives 8 rows; a page past the last channel gives
        // 0, which triggers the message further down.
        int visibleRows = Math.Clamp(count - firstRow, 0, 16);
        int visibleColumns = Math.Clamp(count - firstColumn, 0, 16);
        // The meter strip is 30% of the height, held between 55 and 150 px; for example, a 400 px
        // view gives 120.
        double meterHeight = Math.Max(55, Math.Min(150, size.Height * .30));
        // Bars share the width minus a 48 px margin; for example, 700 px and 6 channels give about
        // 108.7 px per bar, and never less than 1.
        double spacing = Math.Max(1, (size.Width - 48) / count);
        AudioChannelLayout? layout = channelLayout;
        // The speaker diagram is used only when a layout exists and its mask is nonzero; otherwise
        // the loop below draws plain bars.
        bool snapshotLayout = layout is null || layout.Mask != 0;
        bool layoutDiagram = snapshotLayout && channelLayout is not null;
        for (int i = 0; !layoutDiagram && i < count; i++)
        {
            double left = 40 + i * spacing;
            // RMS in dBFS maps from −60…0 to 0…1; for example, −18 dB gives 0.7, and anything
            // under −60 gives an empty bar.
            double db = Math.Clamp((surroundReading.Levels[i] + 60) / 60, 0, 1);
            double barHeight = db * (meterHeight - 26);
            dc.DrawRectangle(AudioChannelColors.Brush(i), null,
                new WinRect(left, meterHeight + 26 - barHeight,
                    Math.Max(1, spacing - 2), barHeight));
            // Labels are drawn only when a bar slot is at least 14 px wide, so narrow bars don't
            // overlap their text.
            if (spacing >= 14)
                Text(dc, channelLayout?.Label(i) ?? (i + 1).ToString(
                    CultureInfo.InvariantCulture), left, meterHeight + 29, 9);
        }
        if (layoutDiagram)
        {
            // The listener sits at the centre of the meter area; AudioReferencePlanes repeats this
            // geometry for the surround plane and must match it.
            Point listener = new(size.Width / 2, meterHeight / 2 + 32);
            // Speaker positions are scaled by this radius. It is at least RouteHeight, so short
            // views still get a usable circle.
            double radius = Math.Max(RouteHeight, meterHeight * .4);
            dc.DrawEllipse(null, gridPen, listener, radius, radius);
            dc.DrawEllipse(null, gridPen, listener, radius * .55, radius * .55);
            for (int i = 0; i < count; i++)
            {
                // Position gives an offset in units of the radius; channels without a position get
                // no spoke, dot or label.
                Point? relative = channelLayout!.Position(i);
                if (!relative.HasValue)
                    continue;
                Point speaker = new(listener.X + relative.Value.X * radius,
                    listener.Y + relative.Value.Y * radius);
                Brush brush = AudioChannelColors.Brush(i);
                double level = Math.Clamp((surroundReading.Levels[i] + 60) / 60, 0, 1);
                dc.DrawLine(gridPen, listener, speaker);
                // The coloured spoke runs from the listener toward the speaker in proportion to
                // level; for example, level 0.5 stops halfway.
                Point levelEnd = new(listener.X + (speaker.X - listener.X) * level,
                    listener.Y + (speaker.Y - listener.Y) * level);
                dc.DrawLine(AudioChannelColors.SurroundPen(i), listener, levelEnd);
                // The dot radius grows from 3 px at −60 dB to 8 px at 0 dB.
                dc.DrawEllipse(brush, null, speaker, 3 + level * 5, 3 + level * 5);
                Text(dc, channelLayout!.Label(i) + " " + FormatDb(surroundReading.Levels[i]),
                    speaker.X + (relative.Value.X < 0 ? -65 : 10), speaker.Y - 5, 9, brush);
            }
            Text(dc, "Front ↑ · inner ring: height channels · RMS −60…0 dBFS",
                10, meterHeight + 47, 9);
        }
        else
        {
            Text(dc, "0 dBFS", 2, 31, 8);
            Text(dc, "−60", 2, meterHeight + 13, 8);
        }
        double matrixTop = meterHeight + 75;
        double labelWidth = 40;
        if (visibleRows == 0 || visibleColumns == 0)
        {
            Text(dc, "No channels in selected matrix range", 12, matrixTop, 11);
            return;
        }
        // Cells are square and sized to fit both the free width and the free height; for example,
        // 650 px across 16 columns allows about 40.6 px, unless the height allows less.
        double maximumCell = Math.Max(1, Math.Min((size.Width - labelWidth - 10) / visibleColumns,
            (size.Height - matrixTop - 22) / visibleRows));
        // The drawn matrix area, cell size and page offsets are kept in fields so they describe
        // exactly what was last drawn.
        correlationBounds = new WinRect(labelWidth, matrixTop,
            maximumCell * visibleColumns, maximumCell * visibleRows);
        correlationCell = maximumCell;
        correlationRowStart = firstRow;
        correlationColumnStart = firstColumn;
        for (int column = 0; column < visibleColumns; column++)
            Text(dc, channelLayout?.Label(firstColumn + column) ?? (firstColumn + column + 1).ToString(),
                labelWidth + column * maximumCell + 2, matrixTop - 16, 9);
        for (int row = 0; row < visibleRows; row++)
        {
            Text(dc, channelLayout?.Label(firstRow + row) ?? (firstRow + row + 1).ToString(),
                4, matrixTop + row * maximumCell + 2, 9);
            for (int column = 0; column < visibleColumns; column++)
            {
                // Correlations are indexed by absolute channel numbers, so the page offsets are
                // added to the visible row and column.
                double correlation = surroundReading.Correlations[firstRow + row][firstColumn + column];
                WinRect cell = new(labelWidth + column * maximumCell,
                    matrixTop + row * maximumCell, Math.Max(1, maximumCell - 1),
                    Math.Max(1, maximumCell - 1));
                // Non-finite values show gray; otherwise below −0.2 is red, above 0.2 is green,
                // and the band in between is yellow.
                Brush brush = !double.IsFinite(correlation) ? GridBrush
                    : correlation < -.2 ? Red : correlation > .2 ? Green : Yellow;
                dc.DrawRectangle(brush, null, cell);
                // Numeric values are printed only when cells are at least 30 px, which leaves room
                // for the text.
                if (maximumCell >= 30)
                    Text(dc, double.IsFinite(correlation)
                        ? correlation.ToString("0.0", CultureInfo.InvariantCulture) : "—",
                        cell.X + 3, cell.Y + 3, 10, BackgroundBrush);
            }
        }
        Text(dc, "Red: negative · Yellow: near zero · Green: positive · Gray: silent/DC",
            10, size.Height - 14, 9);
    }
    // The latest 30 seconds are linear over the right three quarters; older
    // samples up to 300 s are logarithmically compressed (100:1) into the left
    // quarter.
    internal static double HistoryPosition(double age)
    {
        // For example, age 0 gives 1, age 10 gives 0.75 and age 30 gives 0.25. Negative ages clamp
        // to 0, so they sit at the right edge.
        if (age <= 30)
            return 1 - Math.Clamp(age, 0, 30) / 40;
        // Age 30 gives 0.25 and age 300 gives 0; age 165 gives log(50.5)/log(100) ≈ 0.851, so
        // about 0.037. Ages past 300 stay at the left edge.
        return .25 * (1 - Math.Log(1 + 99 * (Math.Clamp(age, 30, 300) - 30) / 270) / Math.Log(100));
    }
    private bool RecordHistory()
    {
        // The timestamp is in seconds, and DrawHistory uses the same clock to compute ages.
        double now = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
        if (stale)
        {
            // While stale, the RMS accumulator is reset and the last reading is forgotten, so the
            // first reading after audio returns is always added.
            historyRms.Reset();
            lastHistoryReadings = null;
        }
        else if (lastHistoryReadings != readings)
        {
            // A reading is added only when the readings array reference has changed, so one
            // reading is not counted twice across frames.
            historyRms.Add(readings);
            lastHistoryReadings = readings;
        }
        // Samples are taken at most every 100 ms; in between, nothing is queued and the method
        // returns false.
        bool retainedWithoutSample = history.Count > 0 && now - lastHistoryTime < .1;
        if (retainedWithoutSample)
            return false;
        lastHistoryTime = now;
        history.Enqueue(new(++historySequence, now, historyRms.Take(), loudnessReading, stale));
        // Trims to 3001 samples (300 s at one sample per 100 ms, plus one) and drops anything
        // older than 300 s.
        while (history.Count > 3001 || (history.Count > 0 && now - history.Peek().Time > 300))
            history.Dequeue();
        // A new array is published each time, so a reader holding the previous snapshot never sees
        // the queue change under it.
        HistorySample[] snapshot = new HistorySample[history.Count];
        int write = 0;
        foreach (HistorySample sample in history) snapshot[write++] = sample;
        historySamples = snapshot;
        return true;
    }
    private Rect HistoryPlot(Size size)
    {
        // The row count covers the widest sample in history, so legend rows and tracks remain for
        // channels that have since disappeared.
        int rows = Math.Max(readings.Length,
            historySamples.Length == 0 ? 0 : historySamples.Max(sample => sample.Rms.Length));
        double left = 55, y = 29;
        // Lays out the legend with the same 65 px wrapping as DrawHistory, only to learn how far
        // down the plot must start.
        for (int i = 0; i < rows; i++)
        {
            if (left + 65 > size.Width - 12) { left = 55; y += 16; }
            left += 65;
        }
        y += 34;
        // The plot starts 55 px from the left and leaves 15 px on the right; the extra 24 px
        // leaves room below the loudness text lines.
        return new Rect(55, y + 24, Math.Max(1, size.Width - 70), Math.Max(1, size.Height - y - 62));
    }
    /// <summary>
    /// Hands the GPU the current snapshot, its generation, the same plot rectangle the overlay
    /// uses, and the trace width.
    /// </summary>
    private void PrepareHistory() =>
        gpuPhase.SubmitHistory(historySamples, historyGeneration,
            HistoryPlot(phase.RenderSize), traceWidth.LogicalValue);
    private void DrawHistory(DrawingContext dc, Size size, bool rasterOutput)
    {
        // With the GPU history surface active and no raster output requested,
        // the background and traces come from the GPU; only the text overlay
        // is drawn here.
        bool gpu = gpuPhase.IsHistoryActive && !rasterOutput;
        if (!gpu)
            dc.DrawRectangle(BackgroundBrush, null, new WinRect(size));
        // Below 140 px in either direction only the background is drawn.
        if (size.Width < 140 || size.Height < 140) return;
        Text(dc, "LEVEL HISTORY · channel RMS dBFS · composite " +
            LoudnessUnit(alignment.SelectedIndex), 14, 8, 11);
        // This must match the rows and wrapping in HistoryPlot, or the legend and the plot
        // overlap.
        int rows = Math.Max(readings.Length,
            historySamples.Length == 0 ? 0 : historySamples.Max(sample => sample.Rms.Length));
        double left = 55, y = 29;
        for (int i = 0; i < rows; i++)
        {
            if (left + 65 > size.Width - 12) { left = 55; y += 16; }
            Text(dc, "CH " + ChannelLabel(i), left, y, 10, AudioChannelColors.Brush(i));
            left += 65;
        }
        y += 18;
        Text(dc, "M " + FormatLoudness(loudnessReading.Momentary), 55, y, 10, HistoryMomentary);
        Text(dc, "S " + FormatLoudness(loudnessReading.ShortTerm), 145, y, 10, HistoryShortTerm);
        Text(dc, "I " + FormatLoudness(loudnessReading.Integrated), 235, y, 10, HistoryIntegrated);
        y += 16;
        Text(dc, "M momentary · S short-term · I integrated", 55, y, 9);
        Rect plot = HistoryPlot(size);
        // Grid lines every 10 dB.
        Pen gridPen = this.gridPen;
        for (int db = -60; db <= 0; db += 10)
        {
            // −60 dB maps to the bottom of the plot and 0 dB to the top.
            double yy = plot.Top + db * plot.Height / -60.0;
            dc.DrawLine(gridPen, new(plot.Left, yy), new(plot.Right, yy));
            Text(dc, db.ToString(), 18, yy - 6, 10);
        }
        foreach (int age in HistoryTickAges)
        {
            // Ticks use HistoryPosition, so they line up with the traces and with the history
            // reference plane.
            double x = plot.Left + HistoryPosition(age) * plot.Width;
            dc.DrawLine(gridPen, new(x, plot.Top), new(x, plot.Bottom));
            // Ages of 60 s or more show in whole minutes; for example, 120 gives "−2m" and 10
            // gives "−10s".
            Text(dc, age == 0 ? "Now" : age >= 60 ? $"−{age / 60}m" : $"−{age}s", x - 13,
                plot.Bottom + 6, 9);
        }
        Text(dc, "Older ← compressed | recent 30 s → linear", 55, size.Height - 14, 9);
        if (!gpu)
        {
            HistorySoftwareDraws++;
            HistorySample[] samples = historySamples;
            double now = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
            // Horizontal positions are computed once per draw and shared by
            // all tracks.
            if (historyPositions.Length < samples.Length)
                historyPositions = new double[Math.Max(3001, samples.Length)];
            for (int i = 0; i < samples.Length; i++)
                historyPositions[i] = HistoryPosition(now - samples[i].Time) * plot.Width;
            dc.PushClip(new RectangleGeometry(plot));
            for (int i = 0; i < rows; i++)
            {
                // The lambda uses a per-iteration copy of the channel. Samples recorded with fewer
                // channels return NaN for it, which breaks the line.
                int index = i;
                DrawHistoryTrack(sample => index < sample.Rms.Length ? sample.Rms[index] : double.NaN,
                    AudioChannelColors.Brush(i), 1, samples);
            }
            DrawHistoryTrack(sample => sample.Loudness.Momentary, HistoryMomentary, 2.5, samples);
            DrawHistoryTrack(sample => sample.Loudness.ShortTerm, HistoryShortTerm, 2.5, samples);
            DrawHistoryTrack(sample => sample.Loudness.Integrated, HistoryIntegrated, 2.5, samples);
            dc.Pop();

            // A gap or a missing value breaks the line, so silence is never bridged.
            void DrawHistoryTrack(Func<HistorySample, double> value, Brush brush, double width, HistorySample[] track)
            {
                StreamGeometry line = new();
                using (StreamGeometryContext context = line.Open())
                {
                    bool open = false;
                    for (int i = 0; i < track.Length; i++)
                    {
                        double db = value(track[i]);
                        // A gap sample or a non-finite value ends the current figure; the next
                        // valid point starts a new one.
                        if (track[i].Gap || !double.IsFinite(db)) { open = false; continue; }
                        // Values are clamped into −60…0 dB, so loud or very quiet points are drawn
                        // along the plot edge rather than being dropped.
                        Point point = new(plot.Left + historyPositions[i], plot.Top + Math.Clamp(db, -60, 0) * plot.Height / -60.0);
                        // Figures are neither filled nor closed; each segment is stroked.
                        if (open) context.LineTo(point, true, false);
                        else { context.BeginFigure(point, false, false); open = true; }
                    }
                }
                line.Freeze();
                // The base width is scaled by the trace width control: 1 for channel lines, 2.5
                // for loudness lines.
                dc.DrawGeometry(null, new Pen(brush, width * traceWidth.LogicalValue), line);
            }
        }
        if (stale) Text(dc, "NO AUDIO", plot.Right - 65, plot.Top + 8, 11);
    }
    // Hover status follows the given plot and is cleared when the pointer
    // leaves it.
    private void InitializeHoverStatus(FrameworkElement plot)
    {
        // The plot is stored so RefreshAudioHover can check whether the pointer is still over it.
        hoverPlot = plot;
        plot.MouseMove += (_, _) => RefreshAudioHover();
        plot.MouseLeave += (_, _) => ScopeHoverStatus.SetText(this, "");
        // The view can be unloaded while the pointer is still over the plot.
        Unloaded += (_, _) => ScopeHoverStatus.SetText(this, "");
    }
    private void RefreshAudioHover()
    {
        // Positions are read against phase, and the text is cleared while the audio is stale.
        ScopeHoverStatus.SetText(this, hoverPlot.IsMouseOver && !stale
            ? FormatAudioHover(Mouse.GetPosition(phase), phase.RenderSize) : "");
    }
    /// <summary>
    /// Reads the pointer through the current mode's reference plane, so the hover shows the same
    /// units as the plot axes; RTA frequencies also name the nearest note.
    /// </summary>
    private string FormatAudioHover(Point position, Size size)
    {
        if (size.Width < 1 || size.Height < 1) return "";
        Rect crop = RegionNavigation.Crop;
        // Maps the pointer into overlay fractions through the current crop; for example, crop X
        // 0.25 and width 0.5 with the pointer at half width gives 0.5.
        Point normalized = new(crop.X + position.X / size.Width * crop.Width, crop.Y + position.Y / size.Height * crop.Height);
        // The first plane whose axis ranges contain the unprojected point supplies the readout.
        foreach (ReferencePlane plane in AudioReferencePlanes())
        {
            Point value = plane.Unproject(normalized);
            // The X range is checked with min and max so it works either way round; Y assumes
            // YMinimum is below YMaximum.
            if (value.X < Math.Min(plane.XMinimum, plane.XMaximum) || value.X > Math.Max(plane.XMinimum, plane.XMaximum)
                || value.Y < plane.YMinimum || value.Y > plane.YMaximum) continue;
            // Frequency axes round to whole hertz and add the nearest note; other units keep up to
            // two decimals.
            string x = plane.XUnit == "Hz" ? $"{value.X:0} Hz {FormatFrequencyNote(value.X)}" : $"{value.X:0.##} {plane.XUnit}";
            return string.Create(CultureInfo.InvariantCulture, $"Cursor · {x} · {value.Y:0.##} {plane.YUnit}");
        }
        return "";
    }
    internal static string FormatFrequencyNote(double frequency)
    {
        if (!double.IsFinite(frequency) || frequency <= 0) return "";
        // Converts to a MIDI-style note number with 440 Hz as 69; for example, 450 Hz gives about
        // 69.39, shown as "A4 +39 cents".
        double note = 69 + 12 * Math.Log2(frequency / 440);
        int nearest = (int)Math.Round(note);
        string[] names = ["C", "C♯", "D", "D♯", "E", "F", "F♯", "G", "G♯", "A", "A♯", "B"];
        return string.Create(CultureInfo.InvariantCulture,
            $"{names[(nearest % 12 + 12) % 12]}{(int)Math.Floor(nearest / 12.0) - 1} {(note - nearest) * 100:+0;-0;0} cents");
    }
    private void DrawPianoNotes(DrawingContext dc, Rect plot, double maximumFrequency)
    {
        // The piano guide is rendered once into a bitmap and reused until the
        // plot, frequency range or DPI changes.
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        // The bitmap is rebuilt only when the plot rectangle, the top frequency or the DPI
        // changes.
        if (pianoGuideBitmap is null || pianoGuidePlot != plot ||
            pianoGuideMaximumFrequency != maximumFrequency ||
            !pianoGuideDpi.Equals(dpi))
        {
            var visual = new DrawingVisual();
            using (DrawingContext draw = visual.RenderOpen())
            {
                // Shifts the drawing so the plot's top-left corner lands at the bitmap origin.
                draw.PushTransform(new TranslateTransform(-plot.Left, -plot.Top));
                BuildPianoNotes(draw, plot, maximumFrequency);
                draw.Pop();
            }
            // Pixel size is the plot size times the DPI scale, and the bitmap DPI is 96 times that
            // scale, so its size in device-independent units equals the plot.
            var rendered = new RenderTargetBitmap(
                Math.Max(1, (int)Math.Ceiling(plot.Width * dpi.DpiScaleX)),
                Math.Max(1, (int)Math.Ceiling(plot.Height * dpi.DpiScaleY)),
                96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32);
            rendered.Render(visual);
            rendered.Freeze();
            pianoGuideBitmap = rendered;
            pianoGuidePlot = plot;
            pianoGuideMaximumFrequency = maximumFrequency;
            pianoGuideDpi = dpi;
        }
        // The cached bitmap is placed at the plot corner at its own device-independent size.
        dc.DrawImage(pianoGuideBitmap,
            new WinRect(plot.TopLeft, new WinSize(
                pianoGuideBitmap.Width, pianoGuideBitmap.Height)));
    }
    private void BuildPianoNotes(DrawingContext dc, Rect plot, double maximumFrequency)
    {
        // Converts a note number to frequency, then to a logarithmic position between
        // ProgramRouteTop and maximumFrequency across the plot width.
        double X(double note) => plot.Left +
            Math.Log(440 * Math.Pow(2, (note - 69) / 12) / ProgramRouteTop) /
            Math.Log(maximumFrequency / ProgramRouteTop) * plot.Width;
        dc.PushClip(new RectangleGeometry(plot));
        // Each key spans half a semitone on either side of its note.
        for (int note = 0; note <= 135; note++)
        {
            double left = X(note - .5), right = X(note + .5), x = X(note);
            // Keys entirely outside the plot are skipped; keys partly outside are trimmed by the
            // clip.
            if (right < plot.Left || left > plot.Right) continue;
            // Pitch classes 1, 3, 6, 8 and 10 are the black keys; they get a fainter band than the
            // white keys.
            bool black = note % 12 is 1 or 3 or 6 or 8 or 10;
            dc.PushOpacity(black ? .04 : .09);
            dc.DrawRectangle(System.Windows.Media.Brushes.White, null,
                new WinRect(left, plot.Top,
                    right - left, plot.Height));
            dc.Pop();
            dc.PushOpacity(.18);
            dc.DrawLine(PianoLinePen, new Point(left, plot.Top), new Point(left, plot.Bottom));
            dc.Pop();
            // Only C notes are labelled, and only when the key is at least 8 px wide; note 60
            // gives "C4".
            if (note % 12 == 0 && right - left >= 8)
                Text(dc, "C" + (note / 12 - 1), x - 6, plot.Top + 3, 8);
        }
        dc.Pop();
    }
    public FrameworkElement ReferenceOptions => referenceLayer.ReferenceOptions;
    public IReadOnlyList<ScopeReference> References => referenceLayer.References;
    public void ConfigureReferences(ProductEdition edition) =>
        referenceLayer.ConfigureReferences(edition);
    public void SetReferences(IEnumerable<ScopeReference> references) =>
        referenceLayer.SetReferences(references);
    private void InitializeReferences(Grid plotHost, ProductEdition edition)
    {
        // The layer receives callbacks instead of values, so it always reads the current planes,
        // the phase bounds relative to itself, and the crop.
        referenceLayer = new ScopeReferenceLayer(plotHost,
            AudioReferencePlanes,
            () => new WinRect(phase.TranslatePoint(new Point(), referenceLayer),
                phase.RenderSize),
            () => RegionNavigation.Crop,
            () => false,
            Array.Empty<(Point Point, Color Color)>,
            phase.InvalidateVisual,
            () => { },
            margin =>
            {
                // The margin goes to both the software and GPU surfaces so they stay aligned under
                // the references.
                phase.Margin = margin;
                gpuPhase.Margin = margin;
            },
            () => 0,
            null);
        plotHost.Children.Add(referenceLayer);
        referenceLayer.ConfigureReferences(edition);
    }
    private IReadOnlyList<ReferencePlane> AudioReferencePlanes()
    {
        // Inverts HistoryPosition: x = 0.25 gives 30 s, x = 1 gives 0, and x = 0 gives 300 s.
        double Age(double x) => x >= .25
            ? (1 - x) * 40d
            : 30 + (Math.Pow(100, 1 - x / .25) - 1) / 99 * 270;
        // A narrow surface, which has not yet been laid out, falls back to 640×480. So only a real
        // surface at least 100 px wide but under 140 px tall gets no plane.
        var size = phase.RenderSize.Width < 100 ? new Size(640, 480) : phase.RenderSize;
        if (size.Width < 100 || size.Height < 140)
            return Array.Empty<ReferencePlane>();
        if (IsWaveform)
            return new[] { ScopeReferenceCoordinates.Plane(size, "audio:waveform", "Audio waveform",
                "ms", "amplitude", new WinRect(60, 40, size.Width - 90, size.Height - 80),
                0d, ProgramRouteTop, -1d, 1d) };
        // The history plane uses HistoryPlot's rectangle and the same position mapping, so hover
        // readouts match the drawn traces.
        if (IsHistory)
            return new[] { ScopeReferenceCoordinates.Plane(size, "audio:history", "Level history",
                "seconds ago", "dBFS", HistoryPlot(size), 0d, 300d,
                -60d, 0d, HistoryPosition, Age) };
        if (IsRta)
        {
            // The top frequency is half the sample rate, held between 40 Hz and 20 kHz; for
            // example, 48 kHz gives 20000 and 16 kHz gives 8000.
            double max = Math.Min(20000, Math.Max(40, spectrumReading.SampleRate / 2));
            double height = Math.Max(85, size.Height * .46);
            var plot = new WinRect(43, 30, Math.Max(1, size.Width - 55), height - 30);
            return new[] { ScopeReferenceCoordinates.Plane(size, "audio:rta", "RTA", "Hz", "dBFS", plot,
                ProgramRouteTop, max, -100d, 0,
                f => Math.Log(Math.Max(.001, f) / ProgramRouteTop) / Math.Log(max / ProgramRouteTop),
                x => ProgramRouteTop * Math.Pow(max / ProgramRouteTop, x), false) };
        }
        if (IsSurround)
        {
            // Repeats the meter height and radius from BuildSurroundDrawing, so the plane covers
            // the speaker circle.
            double height = Math.Max(55, Math.Min(150, size.Height * .30));
            double radius = Math.Max(RouteHeight, height * .4);
            return new[] { ScopeReferenceCoordinates.Plane(size, "audio:surround", "Surround balance",
                "normalized", "normalized",
                new WinRect(size.Width / 2 - radius, height / 2 + 32 - radius,
                    radius * 2, radius * 2), -1d, 1d, -1d, 1d, null, null, true) };
        }
        // The scale follows magnification; for example, magnification 2 gives an axis span of
        // ±0.5.
        double diameter = Math.Max(1, Math.Min(size.Width - 48, size.Height - 108) / 2),
            channel = 1 / magnification.Value;
        return new[] { ScopeReferenceCoordinates.Plane(size, phaseXy.IsChecked == true ?
                "audio:xy" : "audio:phase", phaseXy.IsChecked == true ? "Phase X/Y" : "Phase",
            "amplitude", "amplitude",
            new WinRect(size.Width / 2 - diameter, (size.Height - 22) / 2 - diameter,
                diameter * 2, diameter * 2), -channel, channel, -channel, channel,
            null, null, true) };
    }
    /// <summary>
    /// Reference planes over a plot rectangle of the overlay: values map linearly onto the plot,
    /// or through an X position function giving 0…1 across it, and out to 0…1 of the overlay.
    /// </summary>
    private static class ScopeReferenceCoordinates
    {
        internal static ReferencePlane Plane(Size surface, string key, string label, string xUnit, string yUnit, Rect plot,
            double xMinimum, double xMaximum, double yMinimum, double yMaximum,
            Func<double, double>? xPosition = null, Func<double, double>? xValue = null, bool circle = false)
        {
            // Without custom functions, X maps linearly onto the plot.
            xPosition ??= x => (x - xMinimum) / (xMaximum - xMinimum);
            xValue ??= fraction => xMinimum + fraction * (xMaximum - xMinimum);
            // Projection puts X across the plot and Y upward from its bottom, then divides by the
            // surface size. For example, a 640 px surface with the plot at 40 and 560 wide maps
            // fraction 0.5 to (40 + 280)/640 = 0.5. Unprojection reverses both steps.
            return new ReferencePlane(key, label, xUnit, yUnit, xMinimum, xMaximum, yMinimum, yMaximum,
                value => new Point((plot.X + xPosition(value.X) * plot.Width) / surface.Width,
                    (plot.Bottom - (value.Y - yMinimum) / (yMaximum - yMinimum) * plot.Height) / surface.Height),
                point => new Point(xValue((point.X * surface.Width - plot.X) / plot.Width),
                    yMinimum + (plot.Bottom - point.Y * surface.Height) / plot.Height * (yMaximum - yMinimum)),
                Circle: circle);
        }
    }
    private void InitializeSoftwareRendering()
    {
        // Each background renderer gets a factory for its worker's renderer and a callback that
        // repaints the phase surface.
        backgroundPhase = new(() => new AudioPhaseTrace(), phase.InvalidateVisual);
        backgroundWaveform = new(() => new AudioWaveformTrace(), phase.InvalidateVisual);
        backgroundWaterfall = new(() => new AudioWaterfallBitmap(), phase.InvalidateVisual);
        backgroundChannelWaterfall = new(() => new AudioChannelWaterfallBitmap(),
            phase.InvalidateVisual);
    }
    private void ResetSoftwareRendering()
    {
        // Null-conditional calls allow a reset before InitializeSoftwareRendering has run.
        backgroundPhase?.Reset();
        backgroundWaveform?.Reset();
        backgroundWaterfall?.Reset();
        backgroundChannelWaterfall?.Reset();
        // The synchronous channel waterfall bitmap is replaced with a new, empty one.
        channelWaterfallBitmap = new AudioChannelWaterfallBitmap();
    }
    private BitmapSource? SoftwarePhase(AudioPhasePoint[] points, int width, int height,
        double gain, int intensity, bool xy, int persistence, double traceWidth, bool synchronous)
    {
        // A white trace overrides intensity to 100, width to 1 and contrast to 0.
        bool white = WhiteTrace;
        int contrast = white ? 0 : traceContrast.Percent;
        if (white)
        {
            intensity = 100;
            traceWidth = 1;
        }
        // The synchronous path renders on the calling thread. The background path is keyed on
        // every input, and its result may be null.
        return synchronous
            ? phaseTrace.Prepare(points, width, height, gain, intensity, xy, persistence,
                traceWidth, white, contrast)
            : backgroundPhase.Request((points, width, height, gain, intensity, xy, persistence,
                    (traceWidth, white, contrast)),
                renderer => renderer.Prepare(points, width, height, gain, intensity, xy,
                    persistence, traceWidth, white, contrast));
    }
    private BitmapSource? SoftwareWaveform(double[][] samples, int width, int height,
        int intensity, int persistence, ulong selected, double traceWidth, bool synchronous)
    {
        bool white = WhiteTrace;
        int contrast = white ? 0 : traceContrast.Percent;
        if (white)
        {
            intensity = 100;
            traceWidth = 1;
        }
        return synchronous
            ? waveformTrace.Prepare(samples, width, height, intensity, persistence, selected,
                traceWidth, white, contrast)
            : backgroundWaveform.Request((samples, width, height, intensity, persistence, selected,
                    traceWidth, (white, contrast)),
                renderer => renderer.Prepare(samples, width, height, intensity,
                    persistence, selected, traceWidth, white, contrast));
    }
    private void DrawSoftwareWaterfall(DrawingContext drawing, WinRect target,
        double maximumFrequency, bool synchronous)
    {
        if (SelectedChannelWaterfall)
        {
            // The per-channel waterfall has its own bitmap, separate from the
            // spectrum waterfall.
            AudioChannelWaterfallReading channels = channelWaterfallReading;
            // Target sizes are rounded up to whole pixels.
            int columns = (int)Math.Ceiling(target.Width);
            int lines = (int)Math.Ceiling(target.Height);
            BitmapSource? bitmap = synchronous
                ? channelWaterfallBitmap.Prepare(channels, columns, lines, target.Height)
                : backgroundChannelWaterfall.Request((channels.Revision, channels.Channels,
                        columns, lines, target.Height),
                    renderer => renderer.Prepare(channels, columns, lines, target.Height));
            // Nothing is drawn until a bitmap is available.
            if (bitmap is not null) drawing.DrawImage(bitmap, target);
            return;
        }
        AudioSpectrumReading reading = spectrumReading;
        int width = (int)Math.Ceiling(target.Width);
        int height = (int)Math.Ceiling(target.Height);
        if (synchronous)
        {
            // The synchronous waterfall keeps its own state and draws itself into the target.
            waterfall.Prepare(reading, width, height, maximumFrequency);
            waterfall.Draw(drawing, target);
            return;
        }
        // The background request is keyed on the reading's revision and the
        // target geometry; its worker prepares and renders its own copy.
        BitmapSource? rendered = backgroundWaterfall.Request((reading.WaterfallRevision,
                reading.SampleRate, reading.FftSize, reading.EnhancedBass, width, height,
                target.Height, maximumFrequency),
            renderer =>
            {
                // Runs in the worker on its own renderer, not on the waterfall field used by the
                // synchronous path.
                renderer.Prepare(reading, width, height, maximumFrequency);
                return renderer.Image(target.Height);
            });
        if (rendered is not null) drawing.DrawImage(rendered, target);
    }
    /// <summary>
    /// External control can address at most 64 channels.
    /// </summary>
    internal int ExternalAudioChannelCount => Math.Min(64, DisplayedChannelCount);
    /// <summary>
    /// Reported 1-based, and null when no solo is active.
    /// </summary>
    internal int? ActiveSoloChannel => soloChannel >= 0 ? soloChannel + 1 : null;
    internal bool BeginExternalSolo(int channel)
    {
        // Refuses if any solo is already active, whether started here or elsewhere. The channel is
        // 1-based and must be within the external count.
        if (soloChannel >= 0 || channel < 1 || channel > ExternalAudioChannelCount)
            return false;
        // The flag marks this solo as started externally, so EndExternalSolo ends only a solo that
        // began here.
        externalSolo = true;
        soloChannel = channel - 1;
        monitorOutput.SetSoloChannel(soloChannel);
        meters.InvalidateVisual();
        return true;
    }
    internal void EndExternalSolo()
    {
        // A solo started some other way is left running.
        if (externalSolo)
            EndChannelSolo();
    }
}

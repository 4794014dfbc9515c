using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using BroadcastMonitor.Core;
using NAudio.CoreAudioApi;

namespace BroadcastMonitor.Scopes;
public sealed partial class AudioScopeView : Grid, IScopeColorInspection, IScopeView, IScopeFrameSource, IScopeRegionInspection, IAudioPlaybackScope, IScopeReferences, IScopeControls
{
    /// <summary>
    /// Snapshots the UI state the background meter worker reads. Each route set is copied into a
    /// sorted array, so later clicks that edit the HashSets cannot change a snapshot already handed
    /// out. The matrix selectors are clamped to 0 because SelectedIndex is -1 when nothing is
    /// chosen.
    /// </summary>
    private WorkerSettings CaptureWorkerSettings() => new((AudioMeterBallistics)ballistics.SelectedIndex, IsRta, IsWaveform, programOne.Order().ToArray(), programTwo.Order().ToArray(), phaseOne.Order().ToArray(), phaseTwo.Order().ToArray(), Interlocked.Read(ref routingRevision), Interlocked.Read(ref programRoutingRevision), programCustomized, SelectedChannelCount, SelectedSpectrumSignal, IsSurround, Math.Max(0, matrixRows.SelectedIndex), Math.Max(0, matrixColumns.SelectedIndex), SelectedFftSize, SelectedEnhancedBass, SelectedChannelWaterfall);
    /// <summary>
    /// Volatile.Write publishes the fully built snapshot as one reference swap, so a reader on
    /// another thread gets either the old settings or the new ones, never a partly updated mix.
    /// </summary>
    private void RefreshWorkerSettings() => Volatile.Write(ref workerSettings, CaptureWorkerSettings());

    private void UpdateAvailableChannels(SourceState current, int available)
    {
        // Applies the update only if this source is still the active one and its channel count has
        // not changed again since the update was queued.
        if (!ReferenceEquals(state, current) || current.AvailableChannels != available) return;
        // A solo on a channel that no longer exists is ended before the channel list shrinks.
        if (soloChannel >= available) EndChannelSolo();
        int before = SelectedChannelCount;
        refreshingChannelCount = true;
        // The flag is raised while the items and selection are replaced, and the finally block
        // lowers it even if an assignment throws.
        try
        {
            // The items are "All" followed by "1" through available. With 8 channels that gives 9
            // entries, and the index of each numeric entry equals its number.
            channelCount.ItemsSource = new[] { "All" }.Concat(Enumerable.Range(1, available).Select(count => count.ToString(CultureInfo.InvariantCulture))).ToArray();
            // The old value is reused as the index, capped at the new count. If the previous value
            // was 6 and only 4 channels remain, index 4 ("4") is selected.
            channelCount.SelectedIndex = Math.Min(before, available);
            pendingChannelCount = null;
        }
        finally { refreshingChannelCount = false; }
        RefreshWorkerSettings();
        // The meter strip is a 40 px scale gutter plus one ChannelWidth column per displayed
        // channel.
        SetMeterWidth(40 + ChannelWidth * DisplayedChannelCount);
        FitMeters();
        meters.InvalidateVisual();
    }

    private void ApplyChannelLayout(SourceState current, AudioChannelLayout layout)
    {
        // Stops if the source has changed, or if a newer layout has replaced this one on the
        // source, so an out-of-date layout never overwrites a current one.
        if (!ReferenceEquals(state, current) || !ReferenceEquals(Volatile.Read(ref current.Layout), layout)) return;
        channelLayout = layout;
        // Once the user has edited program routes, a new layout leaves them alone. Otherwise both
        // program buses take the layout defaults, and both revisions are bumped so the worker and
        // the cached meter drawings pick up the change.
        if (!programCustomized)
        {
            ReplaceRoute(programOne, layout.DefaultLeft);
            ReplaceRoute(programTwo, layout.DefaultRight);
            Interlocked.Increment(ref programRoutingRevision);
            Interlocked.Increment(ref routingRevision);
            RefreshWorkerSettings();
            if (IsWaveform) PreparePhase();
        }
        meters.InvalidateVisual();
    }

    internal string ChannelLabel(int channel)
        => channelLayout?.Label(channel) ?? (channel + 1).ToString(CultureInfo.InvariantCulture);

    private void ClampRoutes(int channels)
    {
        // A count of zero or less leaves the routes untouched, so an unknown channel count cannot
        // empty them.
        if (channels <= 0) return;
        // The non-short-circuit | makes sure both sets are pruned even when the first one already
        // changed.
        bool programChanged = programOne.RemoveWhere(channel => channel >= channels) > 0 | programTwo.RemoveWhere(channel => channel >= channels) > 0;
        bool phaseChanged = phaseOne.RemoveWhere(channel => channel >= channels) > 0 | phaseTwo.RemoveWhere(channel => channel >= channels) > 0;
        if (!programChanged && !phaseChanged) return;
        // The program revision moves only when a program bus lost a channel. The general routing
        // revision moves for any change.
        if (programChanged) Interlocked.Increment(ref programRoutingRevision);
        Interlocked.Increment(ref routingRevision);
        RefreshWorkerSettings();
    }

    private void SetMeterWidth(double width)
    {
        // Skips the write when the width differs by less than 0.01 px.
        if (Math.Abs(meters.Width - width) > 0.01) meters.Width = width;
    }

    private void SaveMeterSplit()
    {
        // Width left for the meter and plot columns: the view width minus the visible quality
        // cards and the 6 px divider. The result is kept at least 1 to avoid dividing by zero.
        double available = Math.Max(1, ActualWidth - (qualityCards.Visibility == Visibility.Visible ? qualityCards.ActualWidth : 0) - 6);
        // Stores the split as a fraction clamped to 5–95%. For example, a 1006 px view with the
        // cards hidden leaves 1000 px, so a 300 px meter column saves 0.3.
        meterFraction = Math.Clamp(ColumnDefinitions[0].Width.Value / available, .05, .95);
        FitMeters();
    }

    private void FitMeters()
    {
        // Layout index 1 hides the plot and index 2 hides the meters. Any other index shows both,
        // with the 6 px divider between them.
        bool showMeters = panelLayout.SelectedIndex != 2;
        bool showPlot = panelLayout.SelectedIndex != 1;
        meterHost.Visibility = showMeters ? Visibility.Visible : Visibility.Collapsed;
        colorPlotHost.Visibility = showPlot ? Visibility.Visible : Visibility.Collapsed;
        meterDivider.Visibility = showMeters && showPlot ? Visibility.Visible : Visibility.Collapsed;
        double available = Math.Max(0, ActualWidth - (qualityCards.Visibility == Visibility.Visible ? qualityCards.ActualWidth : 0) - (showMeters && showPlot ? 6 : 0));
        // With both panes shown, a finite saved fraction decides the meter width. Otherwise the
        // meters get their natural width (40 + ChannelWidth × channels), capped at 48% of the
        // space. The plot column then takes the rest as a star column.
        double requested = !showMeters ? 0 : !showPlot ? available : double.IsFinite(meterFraction) ? available * meterFraction : Math.Min(40 + ChannelWidth * DisplayedChannelCount, available * .48);
        ColumnDefinitions[0].Width = new GridLength(requested);
        ColumnDefinitions[1].Width = new GridLength(showMeters && showPlot ? 6 : 0);
        ColumnDefinitions[2].Width = showPlot ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
    }
    private void PublishRaster()
    {
        // Capturing is skipped when nothing listens.
        if (FrameReady == null) return;
        // The frame is disposed once the handlers return, so a handler that needs the pixels later
        // must copy them first.
        using var frame = CaptureRaster();
        if (frame is not null) FrameReady?.Invoke(frame);
    }
    internal ScopeFrame? CaptureRaster()
    {
        // The plot's Effect is removed for the capture and put back in the finally block, even if
        // rendering throws.
        Effect? printEffect = colorPlotHost.Effect;
        try { colorPlotHost.Effect = null; return CaptureRasterCore(); }
        finally { colorPlotHost.Effect = printEffect; }
    }

    private ScopeFrame? CaptureRasterCore()
    {
        // A view with no size yet gives no frame. Fractional sizes round up so the last partial
        // pixel is kept.
        if (ActualWidth < 1 || ActualHeight < 1) return null;
        int width = (int)Math.Ceiling(ActualWidth), height = (int)Math.Ceiling(ActualHeight);
        gpuPhase.PrepareVisualCapture();
        // The render target is reused while the size stays the same. A new 96 DPI premultiplied
        // BGRA bitmap is made only when the size changes.
        if (outputBitmap is null || outputBitmap.PixelWidth != width || outputBitmap.PixelHeight != height) outputBitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        var bitmap = outputBitmap;
        bitmap.Clear();
        bitmap.Render(this);
        // When the active GPU phase image is not a bitmap, the phase plot and its reference
        // overlay are redrawn over the captured image. They are drawn in the phase element's
        // coordinates, translated to its position in this view.
        if (colorPlotHost.Visibility == Visibility.Visible && gpuPhase.IsActive && gpuPhase.Source is not BitmapSource)
        {
            var overlay = new DrawingVisual();
            using (var dc = overlay.RenderOpen())
            {
                dc.DrawImage(bitmap, new Rect(0, 0, width, height));
                var point = phase.TranslatePoint(default, this);
                dc.PushTransform(new TranslateTransform(point.X, point.Y));
                DrawPhase(dc, phase.RenderSize, rasterOutput: true);
                referenceLayer.DrawReferenceOverlay(dc, new Rect(phase.RenderSize), false);
                dc.Pop();
            }
            // The composite goes into a fresh bitmap because the overlay draws outputBitmap itself
            // as its source.
            bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(overlay);
        }
        var result = ScopeFrame.Rent(width, height, width / (double)height, state?.Cursor ?? 0, TimeSpan.Zero, !stale);
        try
        {
            // The stride is width × 4 because each Pbgra32 pixel takes 4 bytes.
            bitmap.CopyPixels(result.WritableBuffer, width * 4, 0);
            ApplyCapturedInspection(result);
            return result;
        }
        catch
        {
            // If copying or inspection fails, the rented frame is returned before the exception is
            // rethrown, so it is not leaked.
            result.Dispose();
            throw;
        }
    }
    private void MeterClicked(MouseButtonEventArgs args)
    {
        var point = args.GetPosition(meters);
        // Columns start after the 40 px gutter. A click at x = 40 + 2 × ChannelWidth + 5 gives
        // track 2 with an offset of 5 px into that column.
        int track = (int)Math.Floor((point.X - 40) / ChannelWidth), displayed = DisplayedChannelCount;
        if (point.Y >= 0 && point.Y < ProgramRouteTop && track >= 0 && track < displayed)
        {
            // A click on the label header solos the track, but only when no external solo is
            // active and the meters can capture the mouse. The click is consumed either way.
            if (!externalSolo && meters.CaptureMouse()) { soloChannel = track; monitorOutput.SetSoloChannel(track); meters.InvalidateVisual(); }
            args.Handled = true;
            return;
        }
        double x = point.X - 40 - track * ChannelWidth;
        // Route cells are the first 25 px of a column. The program row runs from ProgramRouteTop
        // to 35 and the phase row from 40 to 55. The left half (offset below 12.5) is bus one, so
        // the offset-5 example above toggles bus one.
        if (track >= 0 && track < displayed && x is >= 0 and < 25 && ((point.Y >= ProgramRouteTop && point.Y <= 35) || (point.Y >= 40 && point.Y <= 55)))
        {
            bool program = point.Y < 40;
            ToggleRoute(program, x < 12.5, track);
            args.Handled = true;
            return;
        }
        if (IntegratedLoudnessBounds(meters.RenderSize).Contains(point))
        {
            // The flag asks the worker to restart integration, and the shown value becomes NaN at
            // once rather than waiting for the next reading.
            Interlocked.Exchange(ref clearIntegrated, 1);
            loudnessReading = loudnessReading with { Integrated = double.NaN };
            meters.InvalidateVisual();
            args.Handled = true;
            return;
        }
        // With hold on, a click anywhere else in a column clears that column's hold. The array is
        // cloned first so the shared instance is never changed in place.
        if (hold.IsChecked == true && track >= 0 && track < readings.Length)
        {
            readings = (AudioMeterReading[])readings.Clone();
            ClearPeakHold(track);
            meters.InvalidateVisual();
            args.Handled = true;
        }
    }
    private void ResetPeakHolds()
    {
        readings = (AudioMeterReading[])readings.Clone();
        // The loop runs to the larger of the two counts, so displayed tracks that have no reading
        // yet still get a clear queued for the worker.
        for (int i = 0; i < Math.Max(readings.Length, DisplayedChannelCount); i++) ClearPeakHold(i);
        meters.InvalidateVisual();
    }
    private void ClearPeakHold(int channel)
    {
        // The clear is queued for the worker, and the local copy is also updated so the held marks
        // vanish on the next redraw. Callers must have cloned readings before calling.
        clearHold.Enqueue(channel);
        if (channel < readings.Length) readings[channel] = WithoutPeakHolds(readings[channel]);
    }
    private static AudioMeterReading WithoutPeakHolds(AudioMeterReading reading)
        => reading with { HeldDb = -120, HeldTruePeakDb = -120 };

    internal AudioRoutingControlState ReadRoutingControl()
        => new(ExternalAudioChannelCount,
            programOne.Order().Select(channel => channel + 1).ToArray(),
            programTwo.Order().Select(channel => channel + 1).ToArray(),
            phaseOne.Order().Select(channel => channel + 1).ToArray(),
            phaseTwo.Order().Select(channel => channel + 1).ToArray(),
            ActiveSoloChannel);

    internal string SetExternalAudioRoute(string bus, int channel, bool? enabled)
    {
        bool program = bus is "program-left" or "program-right", roleOne = bus is "program-left" or "phase-one";
        // Returns "invalid-arguments" for an unknown bus name or a channel outside 1–64, and
        // "unavailable" for a channel beyond the current count.
        if (!program && bus is not ("phase-one" or "phase-two") || channel is < 1 or > 64)
            return "invalid-arguments";
        if (channel > ExternalAudioChannelCount)
            return "unavailable";
        var selected = bus == "program-left" ? programOne : bus == "program-right" ? programTwo : bus == "phase-one" ? phaseOne : phaseTwo;
        // A null enabled always toggles. Otherwise the route toggles only if its membership
        // differs. For example, enabling a channel that is already on changes nothing but still
        // returns "ok".
        if (enabled is null || selected.Contains(channel - 1) != enabled.Value) ToggleRoute(program, roleOne, channel - 1);
        return "ok";
    }

    private void ToggleRoute(bool program, bool roleOne, int channel)
    {
        // The waveform selection is captured before the toggle, so a change to it can be detected
        // afterwards.
        ulong previousProgram = SelectedWaveformChannels;
        // Program routes matter to the spectrum only when the RTA analyses something other than
        // all channels. Phase routes matter only in the view that is none of RTA, waveform,
        // history or surround.
        bool spectrumChanged = program ? IsRta && SelectedSpectrumSignal != AudioSpectrumSignal.AllChannels
            : !IsRta && !IsWaveform && !IsHistory && !IsSurround;
        if (program)
        {
            // Marks the program routes as user-set, so ApplyChannelLayout no longer replaces them.
            // Loudness readings restart because they came from a different channel mix.
            programCustomized = true;
            Toggle(roleOne ? programOne : programTwo, channel);
            loudnessReading = AudioLoudnessReading.Empty;
            if (spectrumChanged)
            {
                spectrumReading = AudioSpectrumReading.Empty;
                waterfall.Reset();
            }
            Interlocked.Increment(ref programRoutingRevision);
        }
        else
        {
            Toggle(roleOne ? phaseOne : phaseTwo, channel);
            if (spectrumChanged) phaseReading = new AudioPhaseReading([], double.NaN);
        }
        if (spectrumChanged) ResetSoftwareRendering();
        if (spectrumChanged) Interlocked.Increment(ref routingRevision);
        RefreshWorkerSettings();
        bool waveformChanged = program && IsWaveform && previousProgram != SelectedWaveformChannels;
        if (spectrumChanged || waveformChanged) PreparePhase();
        // The cached meter drawing is dropped here because the drawing key only sees
        // routingRevision, which does not move for every toggle.
        meterBaseDrawing = null;
        meters.InvalidateVisual();
        if (spectrumChanged || waveformChanged) phase.InvalidateVisual();
    }

    private static void Toggle(HashSet<int> channels, int channel)
    { if (!channels.Remove(channel)) channels.Add(channel); }

    private void DrawMeters(DrawingContext dc, Size size)
    {
        // A performance sample is started only when collection is enabled, and it is completed in
        // the finally block.
        var sample = OperationPerformanceCollector.Shared.IsEnabled
            ? OperationPerformanceCollector.Shared.Begin(new PerformanceWorkload("Audio meters UI drawing", "CPU and UI", (int)size.Width, (int)size.Height, "DrawingContext"))
            : default;
        try
        {
        double height = Math.Max(1, size.Height - MeterTop - MeterBottom);
        int displayed = DisplayedChannelCount;
        // 0 dBFS sits at the meter top and −60 dBFS at its bottom; louder and quieter levels stay on the scale.
        double Y(double db) => MeterTop + height * Math.Clamp(-db, 0, 60) / 60;
        // Builds or reuses the static scale, labels and route cells, plus the full-colour segment
        // drawing.
        EnsureMeterDrawings(size, displayed, height, Y);
        dc.DrawDrawing(meterBaseDrawing!);
        if (soloChannel >= 0 && soloChannel < displayed)
            dc.DrawRectangle(null, new Pen(AudioChannelColors.Brush(soloChannel), 1.5), new Rect(40 + soloChannel * ChannelWidth, 0, 25, 18));
        // One geometry holds every track's bar, from its RMS level down to the bottom. It then
        // clips the full-colour drawing, so only the lit segments show.
        var full = new StreamGeometry();
        using (var context = full.Open())
            for (int track = 0; track < displayed; track++)
            {
                var reading = track < readings.Length ? readings[track] : new AudioMeterReading(-120, -120, -120, -120, -120);
                if (reading.RmsDb < -60) continue;
                double x = 40 + track * ChannelWidth, y;
                if (reading.RmsDb >= 0) y = MeterTop;
                else
                {
                    // The bar top falls inside the 1 dB segment holding the level, scaled to the
                    // segment's visible height (span minus the same quarter-span gap, capped at
                    // 1.4, that the cached drawing uses). At -12.25 dB the floor is -13, so the
                    // top sits 25% down the -13…-12 segment and 75% of it is lit.
                    double floor = Math.Floor(reading.RmsDb), height60 = height / 60, gap = Math.Min(1.4, height60 * (4.8 / 19.2));
                    y = Y(floor + 1) + Math.Max(.1, height60 - gap) * (1 - (reading.RmsDb - floor));
                }
                y = Math.Clamp(y, MeterTop, MeterTop + height);
                var bar = new Rect(x, y, 25, MeterTop + height - y);
                context.BeginFigure(bar.TopLeft, true, true);
                context.LineTo(bar.TopRight, true, false);
                context.LineTo(bar.BottomRight, true, false);
                context.LineTo(bar.BottomLeft, true, false);
            }
        full.Freeze();
        dc.PushClip(full);
        dc.DrawDrawing(meterFullDrawing!);
        dc.Pop();
        for (int track = 0; track < displayed; track++)
        {
            double x = 40 + track * ChannelWidth;
            var reading = track < readings.Length ? readings[track] : new AudioMeterReading(-120, -120, -120, -120, -120);
            // The true-peak toggle switches both the peak tick and the held value between sample
            // peak and true peak.
            double peak = truePeakMeter.IsChecked == true ? reading.TruePeakDb : reading.PeakDb;
            double held = truePeakMeter.IsChecked == true ? reading.HeldTruePeakDb : reading.HeldDb;
            // The peak tick turns red above 0 dB. The held outline uses the overload pen above 0
            // dB.
            if (peak >= -60) dc.DrawRectangle(peak > 0 ? Red : Brushes.White, null, new Rect(x - 1, Y(peak) - 1, 27, 2));
            if (hold.IsChecked == true && held >= -60)
                dc.DrawRectangle(null, held > 0 ? PeakOverloadPen : PeakHoldPen, new Rect(x - 2, Y(held) - 3, 29, 6));
            Text(dc, FormatDb(reading.RmsDb), x - 2, MeterTop + height + 7, 10);
            // The second label shows the held value when hold is on. Its red colour still follows
            // the current peak.
            Text(dc, FormatDb(hold.IsChecked == true ? held : peak), x - 2, MeterTop + height + 23, 10, peak > 0 ? Red : Brushes.White);
        }
        Text(dc, "RMS / " + (hold.IsChecked == true ? "hold " : "") + (truePeakMeter.IsChecked == true ? "dBTP" : "dBFS"), 4, size.Height - 70, 9);
        double target = SelectedLoudnessTarget;
        DrawLoudnessMarkers(dc, Y, displayed, target);
        var panel = LoudnessPanelBounds(size);
        double cell = panel.Width / 3;
        // Momentary and short-term values blank out while the input is stale. Integrated stays
        // visible because it covers the whole run.
        Text(dc, FormatLoudness(stale ? double.NaN : loudnessReading.Momentary), panel.X + 5, panel.Y + 34, 11, Brushes.White);
        Text(dc, FormatLoudness(stale ? double.NaN : loudnessReading.ShortTerm), panel.X + cell + 5, panel.Y + 34, 11, Brushes.White);
        Text(dc, FormatLoudness(loudnessReading.Integrated), panel.X + cell * 2 + 5, panel.Y + 34, 11, LoudnessBrush(loudnessReading.Integrated, target));
        }
        finally { sample.Complete(); }
    }

    private static Rect LoudnessPanelBounds(Size size)
        => new(4, Math.Max(0, size.Height - 58), Math.Max(1, Math.Min(200, size.Width - 8)), 52);

    private static Rect IntegratedLoudnessBounds(Size size)
    {
        var panel = LoudnessPanelBounds(size);
        // The right third of the panel below its 19 px title row. The same rectangle is the click
        // target for resetting integrated loudness.
        return new Rect(panel.X + panel.Width * 2 / 3, panel.Y + 19, panel.Width / 3, panel.Height - 19);
    }
    private void ObserveMeterPerformance()
    {
        // Counts every meter frame, but recomputes the rate only after at least half a second. For
        // example, 30 frames in 0.5 s shows "60.0 FPS".
        long frames = ++renderedMeterFrames;
        var now = meterPerformanceClock.Elapsed;
        double elapsed = (now - measuredMeterAt).TotalSeconds;
        if (elapsed < .5) return;
        meterPerformance = $"{(frames - measuredMeterFrames) / elapsed:F1} FPS";
        measuredMeterFrames = frames;
        measuredMeterAt = now;
    }

    private void EnsureMeterDrawings(Size size, int count, double height, Func<double, double> y)
    {
        var dpi = VisualTreeHelper.GetDpi(meters);
        // The cache rebuilds only when size (rounded up), channel count, routing revision, hold,
        // alignment, target or DPI change.
        var key = new MeterDrawingKey((int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height), count, Interlocked.Read(ref routingRevision), hold.IsChecked == true, alignment.SelectedIndex, SelectedLoudnessTarget, dpi.DpiScaleX, dpi.DpiScaleY);
        if (meterBaseDrawing is not null && key == meterDrawingKey) return;

        var baseDrawing = new DrawingGroup();
        var fillDrawing = new DrawingGroup();
        using (var dc = baseDrawing.Open())
        {
            dc.DrawRectangle(BackgroundBrush, null, new Rect(size));
            Text(dc, "dBFS", 2, 7, 10);
            Text(dc, "PGM", 2, 22, 8);
            Text(dc, "PH", 8, ChannelWidth, 8);
            // Scale labels every 6 dB from -60 to 0, which gives 11 labels.
            for (int db = -60; db <= 0; db += 6)
                Text(dc, db.ToString(CultureInfo.InvariantCulture), 3, y(db) - 6, 10);
            for (int track = 0; track < count; track++)
            {
                double x = 40 + track * ChannelWidth;
                Text(dc, ChannelLabel(track), x + 6, 2, 11, AudioChannelColors.Brush(track));
                DrawRouteCell(dc, new Rect(x, ProgramRouteTop, 25, RouteHeight), programOne.Contains(track), programTwo.Contains(track));
                DrawRouteCell(dc, new Rect(x, 40, 25, RouteHeight), phaseOne.Contains(track), phaseTwo.Contains(track));
                // Each track gets 60 dim 1 dB segments, with a gap of a quarter span capped at 1.4
                // px.
                for (int db = -60; db < 0; db++)
                {
                    double span = height / 60, gap = Math.Min(1.4, span * (4.8 / 19.2));
                    dc.DrawRectangle(GridBrush, null, new Rect(x, y(db + 1), 25, Math.Max(.1, span - gap)));
                }
                // Short ticks on both sides of each bar mark the loudness target.
                double markerY = y(SelectedLoudnessTarget);
                var pen = new Pen(LabelBrush, 1);
                dc.DrawLine(pen, new Point(x - 3, markerY), new Point(x + 3, markerY));
                dc.DrawLine(pen, new Point(x + 22, markerY), new Point(x + 28, markerY));
            }
            var panel = LoudnessPanelBounds(size);
            var panelPen = new Pen(GridBrush, 1);
            dc.DrawRoundedRectangle(null, panelPen, panel, 3, 3);
            double cell = panel.Width / 3;
            Text(dc, LoudnessUnit(alignment.SelectedIndex), panel.X + 5, panel.Y + 4, 9);
            Text(dc, $"Target {SelectedLoudnessTarget:0.#}", panel.Right - 60, panel.Y + 4, 8);
            dc.DrawLine(panelPen, new Point(panel.X, panel.Y + 19), new Point(panel.Right, panel.Y + 19));
            for (int i = 1; i < 3; i++) dc.DrawLine(panelPen, new Point(panel.X + cell * i, panel.Y + 19), new Point(panel.X + cell * i, panel.Bottom));
            Text(dc, "M", panel.X + 5, panel.Y + 22, 8, Green);
            Text(dc, "S", panel.X + cell + 5, panel.Y + 22, 8, Yellow);
            Text(dc, "I", panel.X + cell * 2 + 5, panel.Y + 22, 8);
            Text(dc, "↺", panel.Right - 14, panel.Y + 21, 10);
        }
        // The full-colour copy uses the same segment geometry, coloured per dB by LevelBrush, and
        // is only ever drawn through the RMS clip.
        using (var dc = fillDrawing.Open())
            for (int track = 0; track < count; track++)
            {
                double x = 40 + track * ChannelWidth;
                for (int db = -60; db < 0; db++)
                {
                    double span = height / 60, fade = Math.Min(1.4, span * (4.8 / 19.2));
                    dc.DrawRectangle(LevelBrush(db), null, new Rect(x, y(db + 1), 25, Math.Max(.1, span - fade)));
                }
            }
        // Freezing makes the drawings read-only. All three cache fields are then set together, so
        // the key always matches the drawings.
        baseDrawing.Freeze(); fillDrawing.Freeze();
        (meterDrawingKey, meterBaseDrawing, meterFullDrawing) = (key, baseDrawing, fillDrawing);
    }

    private void DrawRouteCell(DrawingContext dc, Rect cell, bool roleOne, bool roleTwo)
    {
        // The left half shows bus one and the right half bus two. The divider is drawn last so it
        // stays visible over both fills.
        double half = cell.Width / 2;
        dc.DrawRectangle(GridBrush, CellBorderPen, cell);
        if (roleOne) { dc.DrawRectangle(RouteOneBrush, null, new Rect(cell.X, cell.Y, half, cell.Height)); Text(dc, "1", cell.X + 3, cell.Y + 1, 9, Brushes.White); }
        if (roleTwo) { dc.DrawRectangle(RouteTwoBrush, null, new Rect(cell.X + half, cell.Y, cell.Width - half, cell.Height)); Text(dc, "2", cell.X + half + 3, cell.Y + 1, 9, Brushes.White); }
        dc.DrawLine(CellDividerPen, new Point(cell.X + half, cell.Y + 1), new Point(cell.X + half, cell.Bottom - 1));
    }

    private void DrawLoudnessMarkers(DrawingContext dc, Func<double, double> y, int meterCount, double target)
    {
        // The integrated marker is drawn even while stale. The short-term and momentary markers
        // follow only for live input, so momentary ends up on top.
        DrawLoudnessMarkers(dc, loudnessReading.Integrated, y, meterCount, 9, LoudnessBrush(loudnessReading.Integrated, target));
        if (stale) return;
        DrawLoudnessMarkers(dc, loudnessReading.ShortTerm, y, meterCount, 7, Yellow);
        DrawLoudnessMarkers(dc, loudnessReading.Momentary, y, meterCount, 5, Green);
    }
}

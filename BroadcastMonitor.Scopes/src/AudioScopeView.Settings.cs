/*
 * Restores the audio scope's saved settings from a string dictionary, builds the engineering
 * option panels and draws the additive spectrum and surround displays. RestoreSettings parses each
 * key on its own, clamps the value and falls back to the current state when a key is missing or
 * invalid. It also maps legacy keys such as "pair" and "gain" onto current controls. It finishes
 * by bumping the routing revisions, refreshing worker settings and clearing cached readings. The
 * option change handlers follow the same reset pattern. DrawAdditiveSpectra sums per-trace
 * coverage bitmaps in channel colors, and DrawSurround reuses a frozen drawing until one of its
 * inputs changes.
 */
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>Audio meters plus phase, spectrum and surround displays.</summary>
public sealed partial class AudioScopeView : Grid, IScopeColorInspection, IScopeView, IScopeFrameSource, IScopeRegionInspection,
    IAudioPlaybackScope, IScopeReferences, IScopeControls
{
    /// <summary>
    /// Order matters here: phase routes are restored before program routes because a missing
    /// program route copies its phase route. programCustomized is decided before the channel layout
    /// defaults are applied, and the revisions are bumped only after every control has been set.
    /// </summary>
    public void RestoreSettings(IReadOnlyDictionary<string, string> settings)
    {
        // Returns the fallback when the key is absent, does not parse in the invariant culture, or
        // parses to NaN or infinity. For example, "2.5" gives 2.5, while "1,5" is rejected because
        // Float styles allow no group separators.
        static double ReadNavigation(IReadOnlyDictionary<string, string> values, string key, double fallback) =>
            values.TryGetValue(key, out var raw) &&
                double.TryParse(raw, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var value) &&
                double.IsFinite(value) ? value : fallback;
        if (settings.TryGetValue("audioOutputDevice", out var device))
        {
            monitorOutput.SetDevice(device);
        }

        gridIntensity.Restore(settings);
        traceContrast.Restore(settings);
        if (settings.TryGetValue("panelLayout", out var storedLayout) &&
            panelLayout.Items.Contains(storedLayout))
        {
            panelLayout.SelectedItem = storedLayout;
        }
        // Stored split fraction, clamped to usable bounds.
        if (settings.TryGetValue("meterFraction", out var split))
        {
            // An unparsable or non-finite value becomes NaN rather than keeping the previous
            // fraction. A value of "0.99" clamps to 0.95.
            meterFraction = double.TryParse(
                split, NumberStyles.Float, CultureInfo.InvariantCulture, out var width) && double.IsFinite(width) ? Math.Clamp(width, 0.05, 0.95) : double.NaN;
        }

        // Runs after meterFraction is assigned so the fit uses the restored split.
        FitMeters();
        // The "inputChannelCounts" marker key triggers a full replace from the
        // "inputChannelCount:<name>" entries. For example, "inputChannelCount:Mic" = "80" stores
        // Mic → 64. Without the marker, any existing counts are left untouched.
        if (settings.ContainsKey("inputChannelCounts"))
        {
            hasInputChannelCounts = true;
            inputChannelCounts.Clear();
            foreach (var item in settings)
            {
                if (item.Key.StartsWith("inputChannelCount:", StringComparison.Ordinal) &&
                    int.TryParse(item.Value, out var channels))
                {
                    inputChannelCounts[item.Key["inputChannelCount:".Length..]] = Math.Clamp(channels, 0, 64);
                }
            }
        }

        {
            // Zoom is clamped to 1–16, while the centers are only checked for being finite. Each
            // of the three components falls back independently to the current viewport's value.
            graphNavigation = new PictureViewport(
                Math.Clamp(ReadNavigation(settings, "graphZoom", graphNavigation.Zoom), 1, 16),
                ReadNavigation(settings, "graphCenterX", graphNavigation.CenterX),
                ReadNavigation(settings, "graphCenterY", graphNavigation.CenterY)).Pan(default);
            // The region transform and phase view depend on graphNavigation, so they are refreshed
            // after it is replaced.
            UpdateRegionTransform();
            phase.InvalidateVisual();
            RestoreEngineeringSettings(settings);
            if (settings.TryGetValue("audioQualityCard", out var qualityCard) &&
                bool.TryParse(qualityCard, out var showCard))
            {
                showQualityCard.IsChecked = showCard;
            }

            if (settings.TryGetValue("pianoNotes", out var notes) && bool.TryParse(notes, out var showNotes))
            {
                pianoNotes.IsChecked = showNotes;
            }

            // When the combo box has more than one item, the index is clamped to its range and
            // applied now, which clears any earlier pending value. Otherwise the value is kept in
            // pendingChannelCount, clamped to 0–64.
            if (settings.TryGetValue("channelCount", out var channels) && int.TryParse(channels, out var selected))
            {
                if (channelCount.Items.Count > 1)
                {
                    pendingChannelCount = null;
                    channelCount.SelectedIndex = Math.Clamp(selected, 0, channelCount.Items.Count - 1);
                }
                else
                {
                    pendingChannelCount = Math.Clamp(selected, 0, 64);
                }
            }

            traceWidth.Restore(settings);
            // Enum.TryParse also accepts numeric strings that name no member, and IsDefined
            // rejects them. The enum's integer value is then used as the combo index, so the item
            // order must match the enum.
            if (settings.TryGetValue("ballistics", out var storedBallistics) &&
                Enum.TryParse<AudioMeterBallistics>(storedBallistics, out var selectedBallistics) &&
                Enum.IsDefined(selectedBallistics))
            {
                ballistics.SelectedIndex = (int)selectedBallistics;
            }

            if (settings.TryGetValue("peakHold", out var peakHold) && bool.TryParse(peakHold, out var enabled))
            {
                hold.IsChecked = enabled;
            }

            loudnessTargets.Restore(settings);
            if (settings.TryGetValue("alignment", out var storedAlignment))
            {
                // Only the exact string "-20" selects index 1; any other stored value selects
                // index 0.
                alignment.SelectedIndex = storedAlignment == "-20" ? 1 : 0;
            }

            // RestoreRoute returns true whenever the key exists, even if every entry is invalid
            // and the route ends up empty.
            var restoredProgramOne = RestoreRoute(settings, "phaseLeft", phaseOne);
            var restoredProgramTwo = RestoreRoute(settings, "phaseRight", phaseTwo);
            // Legacy consecutive pair applies only when neither newer route is stored.
            if (!restoredProgramOne && !restoredProgramTwo &&
                settings.TryGetValue("pair", out var pair) && int.TryParse(pair, out var pairIndex))
            {
                // Pair n maps to channels 2n and 2n+1, so pair 3 gives 6 and 7. Out-of-range
                // values clamp, so pair 40 gives 63 for both sides and pair -1 gives 0 for both.
                phaseOne.Clear();
                phaseTwo.Clear();
                phaseOne.Add(Math.Clamp(pairIndex * 2, 0, 63));
                phaseTwo.Add(Math.Clamp(pairIndex * 2 + 1, 0, 63));
            }

            // An explicit boolean wins. Otherwise the routes count as customized when any route
            // key is present, including the legacy "pair".
            programCustomized = settings.TryGetValue("programCustomized", out var customized) &&
                bool.TryParse(customized, out var explicitlyCustomized)
                    ? explicitlyCustomized
                    : new[] { "programLeft", "programRight", "phaseLeft", "phaseRight", "pair" }
                        .Any(settings.ContainsKey);
            // A missing program route copies the phase route restored just above.
            if (!RestoreRoute(settings, "programLeft", programOne)) ReplaceRoute(programOne, phaseOne);
            if (!RestoreRoute(settings, "programRight", programTwo)) ReplaceRoute(programTwo, phaseTwo);
            if (settings.TryGetValue("display", out var mode))
            {
                // Matching is case-insensitive. Surround and Rta require allowsRta, and History
                // and Waveform require allowsWaveform. Any other value, or a mode the view does
                // not allow, selects "Phase".
                displayMode.SelectedItem = allowsRta &&
                        mode.Equals("Surround", StringComparison.OrdinalIgnoreCase)
                    ? "Surround"
                    : allowsRta && mode.Equals("Rta", StringComparison.OrdinalIgnoreCase)
                    ? "RTA + waterfall"
                    : allowsWaveform && mode.Equals("History", StringComparison.OrdinalIgnoreCase)
                    ? "Level history"
                    : allowsWaveform && mode.Equals("Waveform", StringComparison.OrdinalIgnoreCase)
                        ? "Waveform" : "Phase";
            }

            // When magnification.Restore returns false, the legacy "gain" exponent is converted
            // instead. For example, gain 2 gives 2² = 4, and gain 5 clamps to 3 and gives 8.
            if (!magnification.Restore(settings, "phaseMagnification") &&
                settings.TryGetValue("gain", out var gain) && int.TryParse(gain, out var scale))
            {
                // Older settings stored only the 0–3 exponent.
                magnification.SetValue(Math.Pow(2, Math.Clamp(scale, 0, 3)));
            }

            if (settings.TryGetValue("traceIntensity", out var intensity) &&
                int.TryParse(intensity, out var intensityValue))
            {
                phaseIntensity.Value = Math.Clamp(intensityValue, 0, 300);
            }

            if (settings.TryGetValue("phaseXy", out var showXy) && bool.TryParse(showXy, out var drawXy))
            {
                phaseXy.IsChecked = drawXy;
            }

            if (settings.TryGetValue("phasePersistence", out var persistence) &&
                int.TryParse(persistence, out var persistenceValue))
            {
                phasePersistence.Value = Math.Clamp(persistenceValue, 0, 95);
            }

            // Layout defaults overwrite the program routes only when they were not customized, so
            // this replaces whatever the two lines at the top restored.
            if (!programCustomized && channelLayout is not null)
            {
                ReplaceRoute(programOne, channelLayout.DefaultLeft);
                ReplaceRoute(programTwo, channelLayout.DefaultRight);
            }

            // Both revisions are bumped atomically before the worker settings are refreshed. The
            // cached readings and rendering state are then cleared so nothing computed under the
            // previous settings is drawn.
            Interlocked.Increment(ref routingRevision);
            Interlocked.Increment(ref programRoutingRevision);
            RefreshWorkerSettings();
            loudnessReading = AudioLoudnessReading.Empty;
            spectrumReading = AudioSpectrumReading.Empty;
            phaseReading = new AudioPhaseReading([], double.NaN);
            waterfall.Reset();
            ResetSoftwareRendering();
            historyRms.Reset();
            lastHistoryReadings = null;
            waveformReading = [];
            PreparePhase();
            meters.InvalidateVisual();
            phase.InvalidateVisual();
        }
    }

    /// <summary>
    /// Writes the route in the format RestoreRoute reads back: ascending, comma-separated and
    /// invariant-culture, so {5,1,3} becomes "1,3,5".
    /// </summary>
    private static string RouteSetting(IEnumerable<int> channels) =>
        string.Join(",", channels.Order().Select(channel => channel.ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// Clears the target only when the key exists. Blank entries, non-integers and negative numbers
    /// are skipped, and values above 63 are clamped, so "2, x, -1, 70" gives {2, 63}.
    /// </summary>
    private static bool RestoreRoute(IReadOnlyDictionary<string, string> settings, string key, HashSet<int> target)
    {
        if (!settings.TryGetValue(key, out var value)) return false;
        target.Clear();
        foreach (var part in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out var channel) && channel >= 0)
            {
                target.Add(Math.Clamp(channel, 0, 63));
            }
        }

        return true;
    }

    private static void ReplaceRoute(HashSet<int> target, IEnumerable<int> source)
    {
        target.Clear();
        target.UnionWith(source);
    }

    /// <summary>
    /// The FFT combo box mixes the string "Enhanced bass" with integer sizes. A non-integer
    /// selection, including "Enhanced bass", reports 16,384 as the size.
    /// </summary>
    private bool SelectedEnhancedBass => Equals(fftSize.SelectedItem, "Enhanced bass");
    private int SelectedFftSize => fftSize.SelectedItem is int value ? value : 16_384;
    /// <summary>
    /// Index 1 is the multi-channel waterfall, matching "MultiChannel" in
    /// RestoreEngineeringSettings.
    /// </summary>
    private bool SelectedChannelWaterfall => waterfallMode.SelectedIndex == 1;
    /// <summary>
    /// Falls back to Sum when RTA is not allowed or the selected item has no AudioSpectrumSignal
    /// tag.
    /// </summary>
    private AudioSpectrumSignal SelectedSpectrumSignal => allowsRta &&
        spectrumSignal.SelectedItem is System.Windows.Controls.ComboBoxItem { Tag: AudioSpectrumSignal signal }
        ? signal : AudioSpectrumSignal.Sum;
    /// <summary>
    /// Offers four 16-channel bands, so its indices 0–3 match the clamp used when restoring
    /// matrixRows and matrixColumns.
    /// </summary>
    private static System.Windows.Controls.ComboBox MatrixSelector()
    {
        var selector = new System.Windows.Controls.ComboBox
        {
            ItemsSource = new[] { "1–16", "17–32", "33–48", "49–64" },
        };
        selector.SelectedIndex = 0;
        return selector;
    }

    /// <summary>
    /// The true-peak section is added in every case, while the spectrum and surround sections and
    /// their handlers exist only when allowsRta is set.
    /// </summary>
    private void ConfigureEngineeringOptions()
    {
        options.Children.Add(ScopeOptionsLayout.Section("Peak measurement", truePeakMeter));
        truePeakMeter.Checked += (_, _) => meters.InvalidateVisual();
        truePeakMeter.Unchecked += (_, _) => meters.InvalidateVisual();
        if (!allowsRta) return;
        spectrumSignal.ToolTip =
            "All Channels: individual source traces in meter colors; summed waterfall before PGM routing · " +
            "Stereo: PGM L/R traces, L+R waterfall · " +
            "MidSide: (L+R)/2, (L−R)/2 · Other modes: waterfall follows first trace";
        options.Children.Add(ScopeOptionsLayout.Section("Spectrum",
            ScopeOptionsLayout.Row("Signal", spectrumSignal),
            ScopeOptionsLayout.Row("FFT size", fftSize),
            ScopeOptionsLayout.Row("Waterfall", waterfallMode)));
        options.Children.Add(ScopeOptionsLayout.Section("Surround",
            ScopeOptionsLayout.Row("Matrix rows", matrixRows),
            ScopeOptionsLayout.Row("Matrix columns", matrixColumns),
            new TextBlock
            {
                Text = "Source channels before PGM mixing. Balance uses RMS, not calibrated SPL. Gray cells have insufficient signal.",
                TextWrapping = System.Windows.TextWrapping.Wrap,
            }));

        // Changing the FFT size discards both spectrum readings, the per-channel readings and the
        // waterfall, since they were computed at the old size.
        fftSize.SelectionChanged += (_, _) =>
        {
            Interlocked.Increment(ref routingRevision);
            spectrumReading = secondSpectrumReading = AudioSpectrumReading.Empty;
            channelSpectrumReadings = [];
            waterfall.Reset();
            ResetSoftwareRendering();
            RefreshWorkerSettings();
            PreparePhase();
            phase.InvalidateVisual();
        };
        spectrumSignal.SelectionChanged += (_, _) =>
        {
            Interlocked.Increment(ref routingRevision);
            spectrumReading = secondSpectrumReading = AudioSpectrumReading.Empty;
            channelSpectrumReadings = [];
            waterfall.Reset();
            ResetSoftwareRendering();
            RefreshWorkerSettings();
            PreparePhase();
            phase.InvalidateVisual();
        };
        waterfallMode.ToolTip =
            "Multi-channel: source-channel colors, brightness −85…0 dBFS, equal channel weights, 50% additive · soft brightness";
        // A waterfall mode change clears only the channel waterfall reading and keeps the spectrum
        // readings.
        waterfallMode.SelectionChanged += (_, _) =>
        {
            Interlocked.Increment(ref routingRevision);
            channelWaterfallReading = default;
            waterfall.Reset();
            ResetSoftwareRendering();
            RefreshWorkerSettings();
            PreparePhase();
            phase.InvalidateVisual();
        };
        matrixRows.SelectionChanged += (_, _) => SurroundMatrixChanged();
        matrixColumns.SelectionChanged += (_, _) => SurroundMatrixChanged();
        // Converts the pointer position into a matrix cell offset from the visible band's start.
        // For example, with bounds X = 100 and a cell size of 20, X = 145 gives column start + 2.
        // The unsigned casts reject negative indices and too-large indices with a single
        // comparison.
        phase.MouseMove += (_, args) =>
        {
            var point = args.GetPosition(phase);
            if (!IsSurround || !correlationBounds.Contains(point) || correlationCell <= 0)
            {
                phase.ToolTip = null;
                return;
            }

            var row = correlationRowStart + (int)((point.Y - correlationBounds.Y) / correlationCell);
            var column = correlationColumnStart + (int)((point.X - correlationBounds.X) / correlationCell);
            if ((uint)row >= (uint)surroundReading.Correlations.Length ||
                (uint)column >= (uint)surroundReading.Correlations.Length) return;
            var correlation = surroundReading.Correlations[row][column];
            // Labels fall back to 1-based numbers when there is no layout, and a non-finite
            // correlation is shown as "insufficient signal".
            phase.ToolTip = $"{channelLayout?.Label(row) ?? (row + 1).ToString()} / {channelLayout?.Label(column) ?? (column + 1).ToString()}: {(
                double.IsFinite(correlation) ? correlation.ToString("0.000", CultureInfo.InvariantCulture)
                    : "insufficient signal")}";
        };
    }

    /// <summary>
    /// Only "truePeak" is read when RTA is not allowed. "fftSize" can hold either "EnhancedBass" or
    /// an integer that must already be among the items, so both forms are checked in turn.
    /// </summary>
    private void RestoreEngineeringSettings(IReadOnlyDictionary<string, string> settings)
    {
        if (settings.TryGetValue("truePeak", out var truePeak) && bool.TryParse(truePeak, out var enabled))
        {
            truePeakMeter.IsChecked = enabled;
        }

        if (!allowsRta) return;
        if (settings.TryGetValue("waterfallMode", out var storedMode))
        {
            waterfallMode.SelectedIndex = storedMode == "MultiChannel" ? 1 : 0;
        }

        if (settings.TryGetValue("fftSize", out var storedFft) && storedFft == "EnhancedBass")
        {
            fftSize.SelectedItem = "Enhanced bass";
        }

        if (settings.TryGetValue("fftSize", out var storedFftSize) && int.TryParse(storedFftSize, out var fftValue) &&
            fftSize.Items.Contains(fftValue))
        {
            fftSize.SelectedItem = fftValue;
        }

        if (settings.TryGetValue("spectrumSignal", out var storedSignal) &&
            Enum.TryParse<AudioSpectrumSignal>(storedSignal, out var selected) && Enum.IsDefined(selected))
        {
            // Selects the combo item whose Tag equals the parsed enum value.
            spectrumSignal.SelectedItem = spectrumSignal.Items.Cast<System.Windows.Controls.ComboBoxItem>()
                .First(item => Equals(item.Tag, selected));
        }

        if (settings.TryGetValue("matrixRows", out var rows) && int.TryParse(rows, out var rowSetting))
        {
            matrixRows.SelectedIndex = Math.Clamp(rowSetting, 0, 3);
        }

        if (settings.TryGetValue("matrixColumns", out var columns) && int.TryParse(columns, out var columnSetting))
        {
            matrixColumns.SelectedIndex = Math.Clamp(columnSetting, 0, 3);
        }
    }

    /// <summary>
    /// Shows the legend only for Stereo and MidSide with the summed waterfall, placed 13 units
    /// below the plot at size 9.
    /// </summary>
    private void DrawSpectrumLegend(DrawingContext dc, double left, double bottom)
    {
        var signal = SelectedSpectrumSignal;
        if (signal is not AudioSpectrumSignal.Stereo and not AudioSpectrumSignal.MidSide) return;
        if (SelectedChannelWaterfall) return;
        var text = signal == AudioSpectrumSignal.Stereo
            ? "Green: L · Magenta: R · waterfall: L+R"
            : "Green: Mid · Magenta: Side · waterfall: Mid";
        Text(dc, text, left, bottom + 13, 9);
    }

    // Each trace is rendered separately and added in its channel color.
    private void DrawAdditiveSpectra(DrawingContext dc, double left, double right, double top, double bottom,
        double maximumFrequency)
    {
        // Each trace is stroked in white into its own offscreen bitmap, and only that bitmap's
        // alpha is used as coverage. The bitmap is sized in device pixels, so 300 logical units at
        // a 1.5 scale become 450 pixels.
        if (stale) return;
        var readings = SelectedSpectrumSignal switch
        {
            AudioSpectrumSignal.AllChannels => channelSpectrumReadings,
            AudioSpectrumSignal.Stereo or AudioSpectrumSignal.MidSide => [spectrumReading, secondSpectrumReading],
            _ => Array.Empty<AudioSpectrumReading>(),
        };
        if (readings.Length == 0) return;
        var dpi = VisualTreeHelper.GetDpi(this);
        var size = new System.Windows.Rect(left, top, right - left, bottom - top);
        var width = Math.Max(1, (int)Math.Ceiling(size.Width * dpi.DpiScaleX));
        var height = Math.Max(1, (int)Math.Ceiling(size.Height * dpi.DpiScaleY));
        var stride = width * 4;
        var bgr = new byte[stride * height];
        var alpha = new byte[stride * height];
        for (var index = 0; index < readings.Length; index++)
        {
            var reading = readings[index];
            if (reading.Magnitudes.Length == 0) continue;
            var figure = new StreamGeometry();
            using (var context = figure.Open())
                for (var x = 0; x <= (int)size.Width; x++)
                {
                    // The frequency grows geometrically from ProgramRouteTop at x = 0 to
                    // maximumFrequency at the last column, so the middle column shows the square
                    // root of their product.
                    var frequency = ProgramRouteTop * Math.Pow(maximumFrequency / ProgramRouteTop,
                        Math.Min(x, Math.Ceiling(size.Width) - 1) /
                        Math.Max(1, Math.Ceiling(size.Width) - 1));
                    // The bin is capped at the last magnitude. Magnitudes are clamped to −100…0
                    // dB, so 0 dB sits at the top and −30 dB sits 30% of the height down.
                    var bin = Math.Min(reading.BinForFrequency(frequency), reading.Magnitudes.Length - 1);
                    var point = new System.Windows.Point(x,
                        size.Height * -Math.Clamp(reading.Magnitudes[bin], -100, 0) / 100);
                    if (x == 0) context.BeginFigure(point, false, false);
                    else context.LineTo(point, true, false);
                }
            var visual = new DrawingVisual();
            using (DrawingContext drawing = visual.RenderOpen())
            {
                drawing.PushOpacity(SpectrumTraceOpacity);
                drawing.DrawGeometry(null, new System.Windows.Media.Pen(System.Windows.Media.Brushes.White,
                    1.25 * traceWidth.LogicalValue), figure);
            }
            var rendered = new RenderTargetBitmap(width, height, 96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY,
                PixelFormats.Pbgra32);
            rendered.Render(visual);
            // CopyPixels overwrites the whole alpha buffer, so it can be reused for every trace.
            rendered.CopyPixels(alpha, stride, 0);
            var color = AudioChannelColors.Color(index);
            for (var offset = 0; offset < bgr.Length; offset += 4)
            {
                // The color is scaled by coverage with rounding and added with saturation. For
                // example, a channel value of 200 at coverage 128 adds (25600+127)/255 = 100. The
                // alpha byte keeps the highest coverage so far.
                var value = alpha[offset + 3];
                bgr[offset] = (byte)Math.Min(255, bgr[offset] + (color.B * value + 127) / 255);
                bgr[offset + 1] = (byte)Math.Min(255, bgr[offset + 1] + (color.G * value + 127) / 255);
                bgr[offset + 2] = (byte)Math.Min(255, bgr[offset + 2] + (color.R * value + 127) / 255);
                bgr[offset + 3] = Math.Max(bgr[offset + 3], value);
            }
        }

        // Adds a dark background weighted by uncovered area: a pixel with zero coverage gets B 20,
        // G 16, R 11. Alpha is then set to 255 so the premultiplied Pbgra32 data is opaque.
        for (var offset = 0; offset < bgr.Length; offset += 4)
        {
            var darkness = 255 - bgr[offset + 3];
            bgr[offset] = (byte)Math.Min(255, bgr[offset] + (20 * darkness + 127) / 255);
            bgr[offset + 1] = (byte)Math.Min(255, bgr[offset + 1] + (16 * darkness + 127) / 255);
            bgr[offset + 2] = (byte)Math.Min(255, bgr[offset + 2] + (11 * darkness + 127) / 255);
            bgr[offset + 3] = 255;
        }
        var image = BitmapSource.Create(width, height, 96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY,
            PixelFormats.Pbgra32, null, bgr, stride);
        image.Freeze();
        dc.DrawImage(image, size);
    }

    // The retained surround drawing is rebuilt only when its model or geometry inputs change.
    private void DrawSurround(DrawingContext dc, System.Windows.Size size)
    {
        // The cache key covers the reading and layout by reference, the size, both band selections
        // and the stale flag. Replacing the reading object forces a rebuild even when its contents
        // are equal.
        if (surroundDrawing is null || !ReferenceEquals(drawnSurroundReading, surroundReading) ||
            !ReferenceEquals(drawnSurroundLayout, channelLayout) || drawnSurroundSize != size ||
            drawnSurroundRows != matrixRows.SelectedIndex || drawnSurroundColumns != matrixColumns.SelectedIndex ||
            drawnSurroundStale != stale)
        {
            var group = new System.Windows.Media.DrawingGroup();
            using (var context = group.Open()) BuildSurroundDrawing(context, size);
            // Freezing makes the drawing immutable before it is cached and reused on later
            // renders.
            group.Freeze();
            surroundDrawing = group;
            drawnSurroundReading = surroundReading;
            drawnSurroundLayout = channelLayout;
            drawnSurroundSize = size;
            drawnSurroundRows = matrixRows.SelectedIndex;
            drawnSurroundColumns = matrixColumns.SelectedIndex;
            drawnSurroundStale = stale;
        }
        dc.DrawDrawing(surroundDrawing);
    }
}

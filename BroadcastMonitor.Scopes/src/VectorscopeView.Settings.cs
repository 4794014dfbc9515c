/*
 * Manages the vectorscope's colour-inspector targets and turns the pane's settings into strings
 * and back, with a fixed set of overrides when it runs as an inspector. Saving, deleting and
 * restoring a target all end in RefreshInspectorSwatches, which rebuilds the swatch list and then
 * refreshes the Save/Save As/Delete states through UpdateInspectorStatus. CaptureSampleProjection
 * copies the current projection, tonal-band and split settings when it is called, and returns a
 * function that maps one frame pixel to a point in the plot. RenderComparison sets the comparison
 * fields for a single render, and CompositeComparison reads them during that render.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Windows.Media;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal sealed partial class VectorscopeView : RealtimeScopeView, IScopeControls, IColorInspectorScope, IChannelInspection, IScopePaneOverlay, IScopeWhiteBalanceRequest
{
    /// <summary>
    /// Compares the stored target that has the selected Id with the working record using record
    /// equality, so a change to Id, name, hue or chroma marks it as unsaved. A working target with
    /// no selection never matches a stored item, so Save stays off while Save As is still offered,
    /// up to 128 stored targets.
    /// </summary>
    void UpdateInspectorStatus()
    {
        var saved = inspectorTargets.Items.FirstOrDefault(target => target.Id == inspectorSelectedId);
        bool named = !string.IsNullOrWhiteSpace(inspectorWorking.Name);
        bool changed = saved != inspectorWorking;
        inspectorReadout.Text = string.Create(CultureInfo.InvariantCulture, $"{inspectorWorking.Hue:0.0}°\n{inspectorWorking.Minimum:0.#}–{inspectorWorking.Maximum:0.#}%");
        inspectorStatus.Text = !named ? "Enter a target name." : changed ? "Unsaved" : "Saved";
        inspectorSave.IsEnabled = named && saved is not null && changed;
        inspectorSaveAs.IsEnabled = named && inspectorTargets.Items.Count < 128;
        inspectorDelete.IsEnabled = saved is not null;
    }
    /// <summary>
    /// Repeats the button rules because the automation actions can call this even when the buttons
    /// are disabled. Save As adds " copy" once when the name is already taken, cutting the name to
    /// 75 characters first, so the result is at most 80 characters (an 80-character "Skin…" becomes
    /// its first 75 characters plus " copy"). Save As assigns a new 32-hex-digit Guid as the Id,
    /// and plain Save keeps the selected Id.
    /// </summary>
    void SaveInspectorTarget(bool saveAs)
    {
        if (string.IsNullOrWhiteSpace(inspectorWorking.Name) || saveAs && inspectorTargets.Items.Count >= 128) return;
        if (!saveAs && !inspectorTargets.Items.Any(target => target.Id == inspectorSelectedId)) return;
        string name = inspectorWorking.Name;
        if (saveAs && inspectorTargets.Items.Any(target => target.Name == name))
            name = name.Length > 75 ? name[..75] + " copy" : name + " copy";
        inspectorSelectedId = saveAs ? Guid.NewGuid().ToString("N") : inspectorSelectedId;
        inspectorWorking = inspectorWorking with { Id = inspectorSelectedId, Name = name };
        inspectorTargets.Save(inspectorWorking);
        ApplyInspectorControls();
        RefreshInspectorSwatches();
    }
    /// <summary>
    /// Clears the selection before deleting so the swatch refresh that follows selects no item and
    /// the draft is rebuilt without a stored target.
    /// </summary>
    void DeleteInspectorTarget()
    {
        if (inspectorSelectedId is null) return;
        string id = inspectorSelectedId;
        inspectorSelectedId = null;
        inspectorTargets.Delete(id);
        UpdateInspectorDraft(false);
        RefreshInspectorSwatches();
    }
    /// <summary>
    /// Sets inspectorSync while the list is rebuilt and then restores its earlier value instead of
    /// clearing it, so a call made during an outer sync keeps the outer flag and skips the status
    /// update.
    /// </summary>
    void RefreshInspectorSwatches()
    {
        if (inspectorSwatches is null) return;
        bool syncing = inspectorSync;
        inspectorSync = true;
        inspectorSwatches.Items.Clear();
        foreach (var target in inspectorTargets.Items)
        {
            // Hue is measured from the vertical axis: hue 0 gives a 90° angle, which puts the
            // whole chroma on the second (sine) coordinate.
            double angle = (90 - target.Hue) * Math.PI / 180;
            // Places the swatch at mid-range chroma on the same scale as DrawInspectorTarget,
            // where 100% reaches radius 0.5: a range of 20–60% gives 40/200 = 0.2.
            double chroma = (target.Minimum + target.Maximum) / 200;
            // Color returns its channels in blue, green, red order, and they are reordered for
            // Color.FromRgb below.
            var (blue, green, red) = VectorscopeOpponent.Color(Math.Cos(angle) * chroma, Math.Sin(angle) * chroma);
            var content = new StackPanel();
            content.Children.Add(new Border { Height = 14, Background = new SolidColorBrush(Color.FromRgb(red, green, blue)), CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 0, 3) });
            content.Children.Add(new TextBlock { Text = target.Name, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis });
            content.Children.Add(new TextBlock { Text = string.Create(CultureInfo.InvariantCulture, $"{target.Minimum:0.#}–{target.Maximum:0.#}%"), FontSize = 10, Opacity = 0.7 });
            var item = new ListBoxItem
            {
                Content = content, Tag = target, Padding = new Thickness(3), Margin = new Thickness(0, 0, 0, 2),
                ToolTip = string.Create(CultureInfo.InvariantCulture, $"{target.Name}: {target.Hue:0.0}°, {target.Minimum:0.#}–{target.Maximum:0.#}%")
            };
            inspectorSwatches.Items.Add(item);
            // Reselects the swatch for the working target while inspectorSync is set, so the
            // selection is restored from code rather than by the user.
            if (target.Id == inspectorSelectedId) inspectorSwatches.SelectedItem = item;
        }
        inspectorSync = syncing;
        if (inspectorWorking is not null && !syncing) UpdateInspectorStatus();
    }
    /// <summary>
    /// Copies the saved settings and then forces these keys, so an inspector pane always uses a
    /// single sector view with opponent projection and these overlays, whatever was stored.
    /// </summary>
    static IReadOnlyDictionary<string, string> InspectorSettings(IReadOnlyDictionary<string, string> settings) => new Dictionary<string, string>(settings)
    {
        ["layout"] = "Sector", ["projection"] = "Opponent", ["expandCenter"] = "True", ["viewMode"] = "Single",
        ["magnification"] = "1", ["scalingMode"] = "Zoom", ["traceColor"] = "Color", ["colorBackground"] = "True",
        ["primaryTargets"] = "True", ["fullBarsTargets"] = "True", ["skinToneTargets"] = "True", ["reticule"] = "True",
        ["colorClusters"] = "False", ["iqLines"] = "False", ["whiteBalanceGuides"] = "False"
    };
    /// <summary>
    /// Writes the doubles in round-trip "R" format so a restore gives back the exact values. No
    /// selection is stored as an empty string, which RestoreInspectorSettings reads back as null.
    /// </summary>
    void CaptureInspectorSettings(Dictionary<string, string> settings)
    {
        if (!inspectorMode) return;
        settings["inspectorBackend"] = inspectorBackend.ToString(CultureInfo.InvariantCulture);
        settings["targetId"] = inspectorSelectedId ?? "";
        settings["targetName"] = inspectorWorking.Name;
        settings["targetHue"] = inspectorWorking.Hue.ToString("R", CultureInfo.InvariantCulture);
        settings["targetMinimum"] = inspectorWorking.Minimum.ToString("R", CultureInfo.InvariantCulture);
        settings["targetMaximum"] = inspectorWorking.Maximum.ToString("R", CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// A missing targetId key leaves the current selection unchanged. The name is cut to 80
    /// characters, and hue and chroma fall back to the working values when a key is missing, cannot
    /// be parsed or is not finite.
    /// </summary>
    void RestoreInspectorSettings(IReadOnlyDictionary<string, string> settings)
    {
        if (!inspectorMode) return;
        if (settings.TryGetValue("inspectorBackend", out string? backend) && int.TryParse(backend, out int backendIndex))
            inspectorRenderer.SelectedIndex = Math.Clamp(backendIndex, 0, 3);
        if (settings.TryGetValue("targetId", out string? id)) inspectorSelectedId = string.IsNullOrEmpty(id) ? null : id;
        string name = settings.TryGetValue("targetName", out string? savedName) && !string.IsNullOrWhiteSpace(savedName)
            ? savedName[..Math.Min(80, savedName.Length)] : inspectorWorking.Name;
        double minimum = Read("targetMinimum", inspectorWorking.Minimum, 100);
        // Keeps the maximum at or above the minimum: a stored range of 70 and 40 becomes 70–70.
        double maximum = Math.Max(minimum, Read("targetMaximum", inspectorWorking.Maximum, 100));
        // Uses the Id "working" when nothing is selected, so the record never equals a stored
        // target and UpdateInspectorStatus shows it as unsaved.
        inspectorWorking = new ColorInspectorTarget(inspectorSelectedId ?? "working", name, NormalizeInspectorHue(Read("targetHue", inspectorWorking.Hue, 360)), minimum, maximum);
        ApplyInspectorControls();
        RefreshInspectorSwatches();

        double Read(string key, double fallback, double high) =>
            settings.TryGetValue(key, out string? text) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && double.IsFinite(value)
                ? Math.Clamp(value, 0, high) : fallback;
    }
    /// <summary>
    /// The enabled checks of the save and delete actions read the button states, so they follow
    /// whatever UpdateInspectorStatus last set.
    /// </summary>
    IEnumerable<ScopeControl> InspectorControls() =>
    [
        ScopeControl.Number("target-hue", "Target hue", inspectorHue, "°", null),
        ScopeControl.Number("target-minimum", "Minimum target chroma", inspectorMinimum, "%", null),
        ScopeControl.Number("target-maximum", "Maximum target chroma", inspectorMaximum, "%", null),
        ScopeControl.IndexedChoice("renderer", "Rendering", inspectorRenderer, new[] { "crt", "density", "cpu-simd", "cpu-scalar" }),
        ScopeControl.Number("intensity", "Trace intensity", intensitySlider, "%", null),
        traceWidth.AutomationControl(),
        traceWidth.AutoControl(),
        persistence.AutomationControl(),
        ScopeControl.Action("save-target", "Save target", () => SaveInspectorTarget(false), () => inspectorSave.IsEnabled),
        ScopeControl.Action("save-target-as", "Save target as new", () => SaveInspectorTarget(true), () => inspectorSaveAs.IsEnabled),
        ScopeControl.Action("delete-target", "Delete target", DeleteInspectorTarget, () => inspectorDelete.IsEnabled),
    ];
    /// <summary>
    /// Works with normalised coordinates from transform.Project, scaled by the bitmap size. It
    /// draws a faint spoke from the centre out to radius 0.5 in the target's hue direction, then a
    /// brighter segment between the minimum and maximum chroma.
    /// </summary>
    void DrawInspectorTarget(int width, int height, VectorscopeLayoutTransform transform)
    {
        if (!inspectorMode) return;
        var target = inspectorWorking;
        var (centerX, centerY) = transform.Project(0, 0);
        double angle = (90 - target.Hue) * Math.PI / 180;
        var (edgeX, edgeY) = transform.Project(0.5 * Math.Cos(angle), 0.5 * Math.Sin(angle));
        Raster.Line(pixels, width, height, (int)(centerX * width), (int)(centerY * height), (int)(edgeX * width), (int)(edgeY * height), 180, 205, 220, 180, false);
        // 0.005 × percent maps 100% chroma to radius 0.5, which is where the spoke ends.
        var (minX, minY) = transform.Project(0.005 * target.Minimum * Math.Cos(angle), 0.005 * target.Minimum * Math.Sin(angle));
        var (maxX, maxY) = transform.Project(0.005 * target.Maximum * Math.Cos(angle), 0.005 * target.Maximum * Math.Sin(angle));
        // The end ticks grow with the image: a 1920×1080 bitmap gives 1080/90 = 12 pixels, and
        // they are never shorter than 4.
        int tick = Math.Max(4, Math.Min(width, height) / 90);
        Raster.Line(pixels, width, height, (int)(minX * width), (int)(minY * height), (int)(maxX * width), (int)(maxY * height), 95, 225, 255, 245, false);
        // Draws a short diagonal stroke across each end of the chroma range.
        foreach (var (x, y) in new[] { (minX, minY), (maxX, maxY) })
            Raster.Line(pixels, width, height, (int)(x * width) - tick, (int)(y * height) - tick, (int)(x * width) + tick, (int)(y * height) + tick, 120, 240, 255, 255, false);
    }
    internal PlanarVectorKernel PlanarKernel { get; set; } = PlanarVectorKernel.Reference;
    internal int PlanarWorkers { get; set; }
    internal HsvWorkerProfile? HsvWorkProfile { get; set; }
    protected override bool SupportsColorInspection => true;
    protected override bool SupportsRegionInspection => true;
    /// <summary>
    /// Maps inspectionRange -1, 2 and 1 to tonal bands 0, 1 and 2. Any other value, including 0,
    /// gives -1, which means no band filter.
    /// </summary>
    int InspectionBand => inspectionRange == -1 ? 0 : inspectionRange == 2 ? 1 : inspectionRange == 1 ? 2 : -1;
    public bool SupportsInspectionChannel(VideoChannelView channel) => false;
    /// <summary>
    /// Only the range and the monochrome flag are used; channel, channels and luminance are
    /// ignored. Unchanged values return early so no render is invalidated.
    /// </summary>
    public void SetChannelInspection(VideoChannelView? channel, bool monochrome, int range = 0, RgbChannels channels = RgbChannels.None, bool luminance = false)
    {
        if (inspectionRange == range && inspectionMonochrome == monochrome) return;
        inspectionRange = range; inspectionMonochrome = monochrome;
        UpdateTonalOptionsVisibility(); InvalidateRender();
    }

    public override ScopeOutputState CaptureOutputState()
    {
        // Reads the values into locals now, so the returned state applies them as they were at
        // capture time even if this view changes later.
        bool temporaryExpansion = temporaryCenterExpansion; bool monochrome = inspectionMonochrome; int range = inspectionRange;
        return base.CaptureOutputState().Then(target =>
        {
            if (target is VectorscopeView view)
            {
                // The channel argument is null because SetChannelInspection ignores it.
                view.SetChannelInspection(null, monochrome, range);
                view.SetTemporaryCenterExpansion(temporaryExpansion);
            }
        });
    }

    public override void CopyOutputStateTo(IScopeView target)
    {
        base.CopyOutputStateTo(target);
        if (target is VectorscopeView view) view.SetChannelInspection(null, inspectionMonochrome, inspectionRange);
        if (target is VectorscopeView vectorTarget) vectorTarget.SetTemporaryCenterExpansion(temporaryCenterExpansion);
    }

    protected override IEnumerable<Point> InspectorPoints(VideoFrame frame, int x, int y)
        => CaptureSampleProjection(frame)(x, y);

    /// <summary>
    /// Reads the settings into locals once, so every point produced by the returned function uses
    /// one consistent projection, band and split.
    /// </summary>
    protected override Func<int, int, IEnumerable<Point>> CaptureSampleProjection(VideoFrame frame)
    {
        bool rgb = RgbProjection;
        bool opponent = opponentChroma;
        bool split = splitTones && !comparisonRender;
        int band = InspectionBand;
        int shadows = shadowBoundary;
        int highlights = highlightBoundary;
        var transform = DisplayTransformFor(frame.ColorSpace);
        return (x, y) =>
        {
            // Passes only the row for y, so Read gets its pixel data from that row alone.
            NativeVideoSample sample = VideoInspectionAnalysis.Read(frame, frame.Pixels.Slice(y * frame.RowBytes, frame.RowBytes), x, false);

            var (kr, kb, crScale, cbScale) = VectorscopeReference.Matrix(frame.ColorSpace);
            // For YUV samples the luma is decoded from limited range: 10-bit (Y−64)/876 and 8-bit
            // (Y−16)/219, so Y = 940 in 10-bit gives 1.0, shown as 100%. For RGB samples the luma
            // is a weighted sum using the colour space's kr and kb.
            double yDecoded = sample.Yuv ? (sample.First - (sample.Scale == 1023 ? 64 : 16)) / (sample.Scale == 1023 ? 876d : 219d) : kr * sample.Red + (1 - kr - kb) * sample.Green + kb * sample.Blue;
            double lumaPercent = yDecoded * 100;
            double hu, sa;
            if (rgb)
            {
                if (opponent) (hu, sa) = VectorscopeOpponent.Project(sample.Red, sample.Green, sample.Blue);
                else (hu, sa) = VectorscopeHsv.Project(sample.Red, sample.Green, sample.Blue);
            }
            else if (sample.Yuv)
            {
                // Centres the chroma codes and scales them to ±0.5: a 10-bit Cb of 960 gives
                // (960−512)/896 = 0.5.
                double c = sample.Scale == 1023 ? 512 : 128, d = sample.Scale == 1023 ? 896 : 224;
                hu = (sample.Second - c) / d;
                sa = (sample.Third - c) / d;
            }
            else
            {
                hu = (sample.Blue - yDecoded) / cbScale;
                sa = (sample.Red - yDecoded) / crScale;
            }
            // Exactly neutral chroma codes, or equal RGB values under the CbCr projection, are
            // forced to zero so that grey plots exactly at the centre.
            if (sample.Yuv && sample.Second == (sample.Scale == 1023 ? 512 : 128) && sample.Third == sample.Second ||
                !rgb && !sample.Yuv && double.IsFinite(sample.Red) && sample.Red == sample.Green && sample.Green == sample.Blue)
                hu = sa = 0;
            if (!double.IsFinite(hu) || !double.IsFinite(sa)) return [];
            var (px, py) = transform.Project(hu, sa);
            double plotted = px;
            // With a band selected, pixels whose luma falls in another band produce no point.
            if (band >= 0 && TonalBand(lumaPercent, shadows, highlights) != band) return [];
            // In split view the x value is moved into one third of a plot three times as wide, one
            // third per tonal band. Band 1 at px 0.5 gives (1 + 0.5)/3 = 0.5, the centre of the
            // middle third; DisplayAspectRatio triples the width to match.
            if (band < 0 && split) plotted = (TonalBand(lumaPercent, shadows, highlights) + plotted) / 3;
            return [new Point(plotted, py)];
        };
    }

    bool RgbProjection => hueSaturation || opponentChroma;
    (double U, double V) ProjectRgb(double r, double g, double b) => opponentChroma ? VectorscopeOpponent.Project(r, g, b) : VectorscopeHsv.Project(r, g, b);
    /// <summary>
    /// Mode 3 is "SourceColor" in the name table used by CaptureSettings; it is turned off for
    /// monochrome inspection and for comparison renders.
    /// </summary>
    bool SourceTrace => traceColorMode == 3 && !inspectionMonochrome && !comparisonRender;
    bool WhiteTraceColor => traceColorMode == 1 && !comparisonRender;
    public VectorscopeView() : this(false) { }
    public override FrameworkElement OptionsElement => inspectorMode ? inspectorOptions : options;
    public override FrameworkElement? PrimarySelector => inspectorMode ? null : viewModeSelector;
    /// <summary>
    /// Triples the width only for split view when no single tonal band is being inspected.
    /// </summary>
    public override double DisplayAspectRatio => (splitTones && InspectionBand < 0 ? 3 : 1) * VectorscopeLayoutTransform.AspectRatio(vectorLayout);
    public override IReadOnlyDictionary<string, string> CaptureSettings()
    {
        // Toggle values are stored under their registration keys as "True" or "False", and
        // RestoreSettings parses them back with bool.TryParse.
        var settings = toggles.ToDictionary(x => x.Key, x => x.Value.IsChecked.GetValueOrDefault().ToString());
        // traceColorMode indexes this four-name table, so it must be between 0 and 3.
        settings["traceColor"] = (new[] { "Green", "White", "Color", "SourceColor" })[traceColorMode];
        settings["colorTrace"] = colorTrace.ToString();
        settings["gridIntensity"] = gridIntensity.Setting;
        settings["traceContrast"] = traceContrast.Setting;
        settings["traceIntensity"] = traceIntensity.ToString();
        settings["persistence"] = persistence.Setting;
        settings["traceWidth"] = traceWidth.Setting;
        settings["autoTraceSize"] = traceWidth.AutoSetting;
        settings["magnification"] = magnificationControl.Setting;
        settings["scalingMode"] = signalGain ? "Gain" : "Zoom";
        settings["cpuArithmetic"] = cpuArithmetic.ToString();
        settings["layout"] = vectorLayout.ToString();
        settings["hueRotation"] = hueRotation.ToString(System.Globalization.CultureInfo.InvariantCulture);
        settings["expandCenter"] = expandCenter.ToString();
        // Opponent takes priority over HSV because both flags can be set; RgbProjection treats
        // either one as an RGB projection.
        settings["projection"] = opponentChroma ? "Opponent" : hueSaturation ? "HSV" : "CbCr";
        settings["viewMode"] = splitTones ? "Split" : "Single";
        // splitTones and colorTrace are written along with their newer keys; RestoreSettings falls
        // back to them only when the newer key is missing.
        settings["splitTones"] = splitTones.ToString();
        settings["shadowSplit"] = shadowBoundary.ToString();
        settings["highlightSplit"] = highlightBoundary.ToString();
        CaptureInspectorSettings(settings);
        return settings;
    }
    public override void RestoreSettings(IReadOnlyDictionary<string, string> settings)
    {
        // Applies the inspector overrides before anything else is read, so every later step,
        // including RestoreInspectorSettings, sees the forced values.
        if (inspectorMode) { settings = InspectorSettings(settings); }
        // Skipped for comparison panes, where UseComparisonColors turns the layout controls off.
        if (!comparisonColors)
            RestoreLayoutSettings(settings);
        gridIntensity.Restore(settings);
        traceContrast.Restore(settings);
        if (settings.TryGetValue("cpuArithmetic", out string? arithmetic)) cpuArithmeticSelector.SelectedIndex = Enum.TryParse(arithmetic, true, out VectorCpuArithmetic parsedArithmetic) && Enum.IsDefined(parsedArithmetic) ? (int)parsedArithmetic : 0;
        if (settings.TryGetValue("projection", out string? projectionSetting)) projectionSelector.SelectedIndex = projectionSetting == "Opponent" ? 2 : projectionSetting == "HSV" ? 1 : 0;
        if (settings.TryGetValue("scalingMode", out string? scalingSetting) && (scalingSetting == "Zoom" || scalingSetting == "Gain")) scalingModeSelector.SelectedIndex = scalingSetting == "Gain" ? 1 : 0;
        traceWidth.Restore(settings);
        persistence.Restore(settings);
        if (settings.TryGetValue("viewMode", out string? viewModeSetting) && (viewModeSetting == "Single" || viewModeSetting == "Split")) viewModeSelector.SelectedIndex = viewModeSetting == "Split" ? 1 : 0;
        else if (settings.TryGetValue("splitTones", out string? splitSetting) && bool.TryParse(splitSetting, out bool splitValue)) viewModeSelector.SelectedIndex = splitValue ? 1 : 0;
        if (!magnificationControl.Restore(settings, "magnification") &&
            settings.TryGetValue("magnify", out string? magnifySetting) && bool.TryParse(magnifySetting, out bool magnifyValue))
            magnificationControl.SetValue(magnifyValue ? 3 : 1);
        foreach (var (key, toggle) in toggles)
            if (settings.TryGetValue(key, out string? value) && bool.TryParse(value, out bool enabled)) toggle.IsChecked = enabled;
        // An unknown trace colour name selects index 2, the "Color" mode.
        if (settings.TryGetValue("traceColor", out string? traceColor)) traceColorSelector.SelectedIndex = traceColor switch { "Green" => 0, "White" => 1, "SourceColor" => 3, _ => 2 };
        else if (settings.TryGetValue("colorTrace", out string? oldTraceColor) && bool.TryParse(oldTraceColor, out bool oldTraceEnabled)) traceColorSelector.SelectedIndex = oldTraceEnabled ? 2 : 0;
        if (settings.TryGetValue("traceIntensity", out string? intensity) && int.TryParse(intensity, out int traceValue))
            intensitySlider.Value = Math.Clamp(traceValue, 0, 300);
        int restoredShadows = settings.TryGetValue("shadowSplit", out string? shadowSplitSetting) &&
            int.TryParse(shadowSplitSetting, out int shadowValue) ? Math.Clamp(shadowValue, 0, 99) : shadowBoundary;
        int restoredHighlights = settings.TryGetValue("highlightSplit", out string? highlightSplitSetting) &&
            int.TryParse(highlightSplitSetting, out int highlightValue) ? Math.Clamp(highlightValue, restoredShadows + 1, 100) :
            Math.Max(restoredShadows + 1, highlightBoundary);
        // Widens the slider limits first, because WPF coerces Value into the current
        // Minimum–Maximum and old limits could clip the restored values. It then narrows them so
        // the sliders cannot cross.
        shadowSplit.Maximum = 99; highlightSplit.Minimum = 1;
        shadowSplit.Value = restoredShadows; highlightSplit.Value = restoredHighlights;
        shadowSplit.Maximum = restoredHighlights - 1; highlightSplit.Minimum = restoredShadows + 1;
        RestoreInspectorSettings(settings);
    }
    /// <summary>
    /// Turns the view into a comparison pane by disabling the layout controls and hiding the
    /// options that set trace or background colour. It expects the colorClusters, colorTrace and
    /// colorBackground toggles to already exist.
    /// </summary>
    internal void UseComparisonColors()
    {
        comparisonColors = true;
        layoutSelector.IsEnabled = hueRotationSlider.IsEnabled = expandedCenterToggle.IsEnabled = false;
        layoutSelector.ToolTip = "Layout controls are available in standalone Vectorscope panes. Open several panes on the same input to compare layouts.";
        if (clusterPane is not null) clusterPane.Visibility = Visibility.Collapsed;
        toggles["colorClusters"].Visibility = toggles["colorTrace"].Visibility = traceColorSelector.Visibility = Visibility.Collapsed;
        traceColorSelector.IsEnabled = false;
        toggles["colorBackground"].Visibility = tonalOptions.Visibility = Visibility.Collapsed;
    }
    void UpdateTonalOptionsVisibility()
    {
        if (tonalOptions is not null)
            tonalOptions.Visibility = TonalControlsAvailable() ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// Registers the check box under a settings key, so CaptureSettings and RestoreSettings store
    /// it by that key. Registering a key again replaces the earlier check box.
    /// </summary>
    CheckBox Toggle(string key, string content, bool isChecked)
    {
        var toggle = new CheckBox { Content = content, IsChecked = isChecked };
        toggles[key] = toggle;
        return toggle;
    }
    protected override bool CanPrepareBeforeGpuAdmission => true;
    protected override VideoPixelFormat? RequestedFormat => null;
    /// <summary>
    /// Sets the comparison fields for this one render. finally clears comparisonRender and the
    /// other frame even when rendering throws, so the next normal render is unaffected; the display
    /// mode and decorations flag are left as set.
    /// </summary>
    internal ScopeFrame RenderComparison(VideoFrame frame, int width, int height, ScopeFrame other, bool decorations,
        ComparisonDisplay display = ComparisonDisplay.GreenMagenta)
    {
        comparisonDisplay = display; comparisonRender = true; comparisonOther = other; comparisonDecorations = decorations;
        try { return RenderWithMembership(frame, width, height); }
        finally { comparisonRender = false; comparisonOther = null; }
    }
    void CompositeComparison(int width, int height)
    {
        // Runs only during a comparison render with decorations; when there is no other frame,
        // default pixels are passed in its place.
        if (comparisonRender && comparisonDecorations) ComparisonRaster.Composite(pixels, comparisonOther?.Pixels ?? default, width * height, comparisonDisplay, WhiteTrace, true);
    }

}

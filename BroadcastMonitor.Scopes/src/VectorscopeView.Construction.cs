using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal sealed partial class VectorscopeView : RealtimeScopeView, IScopeControls, IColorInspectorScope, IChannelInspection, IScopePaneOverlay, IScopeWhiteBalanceRequest
{
    private static readonly Brush SecondaryText = Frozen(new SolidColorBrush(Color.FromRgb(181, 181, 181)));

    private static Brush Frozen(Brush brush)
    {
        brush.Freeze();
        return brush;
    }

    private static StackPanel Panel() => new();

    /// <param name="colorInspector">The Color Inspector scope: this view fixed to the sector layout
    /// in opponent chroma, with a named hue and chroma target to compare against.</param>
    public VectorscopeView(bool colorInspector)
    {
        inspectorMode = colorInspector;
        hsvPlans = new NativeFixedHsv[6];
        gridIntensity = new ScopeGridIntensity();
        toggles = [];
        traceWidth = new TraceWidth();
        persistence = new TracePersistence();
        bandPersistence = [new TracePersistence(), new TracePersistence(), new TracePersistence()];
        magnificationControl = new ScopeMagnification();
        workerDensityStorage = [];
        workerDensity = [];
        density = filteredDensity = blurScratch = [];
        layoutDensity = [];
        layoutWorkers = [];
        layoutRows = [];
        layoutPalette = [];
        layoutGpuOverlay = [];
        sourceTracePlanes = [];
        sourceTraceScratch = sourceTraceFiltered = [];
        activeBand = -1;
        traceIntensity = 100;
        intensitySlider = new Slider { Minimum = 0, Maximum = 300, Value = 100, Width = 120, TickFrequency = 10 };
        intensityReadout = new TextBlock { Text = "100%", Width = 42, VerticalAlignment = VerticalAlignment.Center };
        hueRotationSlider = new Slider { Minimum = -180, Maximum = 180, Value = 0, TickFrequency = 5, IsSnapToTickEnabled = true };
        hueRotationReadout = new TextBlock { Text = "0°", VerticalAlignment = VerticalAlignment.Center };
        expandedCenterToggle = new CheckBox { Content = "Expand low saturation" };
        shadowSplit = new Slider { Minimum = 0, Maximum = highlightBoundary - 1, Value = shadowBoundary, TickFrequency = 1, IsSnapToTickEnabled = true };
        highlightSplit = new Slider { Minimum = shadowBoundary + 1, Maximum = 100, Value = highlightBoundary, TickFrequency = 1, IsSnapToTickEnabled = true };
        var split = new SplitSliderHandlers
        {
            owner = this,
            shadowReadout = new TextBlock { Text = $"{shadowBoundary}%" },
            highlightReadout = new TextBlock { Text = $"{highlightBoundary}%" },
        };
        shadowSplit.ValueChanged += split.OnShadowSplitChanged;
        highlightSplit.ValueChanged += split.OnHighlightSplitChanged;

        // Defaults: colour trace, reticule, 75% targets and skin guide, full resolution, CRT trace.
        reticuleEnabled = primaryTargets = skinToneTargets = nativeResolution = gpuTrace = colorTrace = true;
        traceColorMode = 2;
        traceColorSelector.SelectedIndex = traceColorMode;
        var reticule = Toggle("reticule", "Reticule", true);
        var background = Toggle("colorBackground", "Color background", false);
        var targets75 = Toggle("primaryTargets", "75% targets", true);
        var targets100 = Toggle("fullBarsTargets", "100% targets", false);
        var iq = Toggle("iqLines", "I/Q lines", false);
        var skin = Toggle("skinToneTargets", "Skin tone guide", true);
        var whiteBalance = Toggle("whiteBalanceGuides", "White balance guides", false);
        var full = Toggle("fullInputResolution", "Full input resolution", true);
        var half = Toggle("halfFrameRate", "Half frame rate", false);
        var crt = Toggle("gpuTrace", "CRT trace (GPU)", true);
        var legacyColor = Toggle("colorTrace", "Color trace", true);
        legacyColor.Visibility = Visibility.Collapsed;
        reticule.Checked += OnReticuleChecked; reticule.Unchecked += OnReticuleUnchecked;
        background.Checked += OnColorBackgroundChecked; background.Unchecked += OnColorBackgroundUnchecked;
        targets75.Checked += OnPrimaryTargetsChecked; targets75.Unchecked += OnPrimaryTargetsUnchecked;
        targets100.Checked += OnFullBarsTargetsChecked; targets100.Unchecked += OnFullBarsTargetsUnchecked;
        iq.Checked += OnIqLinesChecked; iq.Unchecked += OnIqLinesUnchecked;
        skin.Checked += OnSkinToneTargetsChecked; skin.Unchecked += OnSkinToneTargetsUnchecked;
        whiteBalance.Checked += OnWhiteBalanceGuidesChecked; whiteBalance.Unchecked += OnWhiteBalanceGuidesUnchecked;
        full.Checked += OnNativeResolutionChecked; full.Unchecked += OnNativeResolutionUnchecked;
        half.Checked += OnHalfFrameRateChecked; half.Unchecked += OnHalfFrameRateUnchecked;
        crt.Checked += OnGpuTraceChecked; crt.Unchecked += OnGpuTraceUnchecked;
        legacyColor.Checked += OnColorTraceChecked; legacyColor.Unchecked += OnColorTraceUnchecked;
        projectionSelector.SelectionChanged += OnProjectionChanged;
        cpuArithmeticSelector.SelectionChanged += OnCpuArithmeticChanged;
        scalingModeSelector.SelectionChanged += OnScalingModeChanged;
        viewModeSelector.SelectionChanged += OnViewModeChanged;
        traceColorSelector.SelectionChanged += OnTraceColorChanged;
        intensitySlider.ValueChanged += OnIntensityChanged;
        magnificationControl.Changed += InvalidateRender;
        traceContrast.Changed += InvalidateRender;
        gridIntensity.Changed += InvalidateRender;
        ConfigureTraceSizing(traceWidth);

        options.Children.Add(ScopeOptionsLayout.Section("Display", ScopeOptionsLayout.Row("Projection", projectionSelector),
            ScopeOptionsLayout.Row("Layout", layoutSelector), ScopeOptionsLayout.SliderRow("Hue rotation", hueRotationSlider, hueRotationReadout),
            expandedCenterToggle, ScopeOptionsLayout.Row("Scaling", scalingModeSelector), magnificationControl.Control));
        options.Children.Add(ScopeOptionsLayout.Section("Reference", reticule, background, targets75, targets100, iq, skin, whiteBalance));
        options.Children.Add(ScopeOptionsLayout.Section("Trace", ScopeOptionsLayout.Row("Trace color", traceColorSelector), legacyColor,
            traceWidth.Control, gridIntensity.Control, ScopeOptionsLayout.SliderRow("Intensity", intensitySlider, intensityReadout),
            traceContrast.Control, persistence.Control, crt));
        tonalOptions.Children.Add(ScopeOptionsLayout.Section("Tones", ScopeOptionsLayout.SliderRow("Shadows below", shadowSplit, split.shadowReadout),
            ScopeOptionsLayout.SliderRow("Highlights from", highlightSplit, split.highlightReadout)));
        options.Children.Add(tonalOptions);
        options.Children.Add(ScopeOptionsLayout.Section("Performance", full, half, ScopeOptionsLayout.Row("CPU arithmetic", cpuArithmeticSelector)));
        InitializeClusters();
        InitializeLayoutOptions();
        inspectorTargets = new ColorInspectorTargets();
        inspectorWorking = inspectorTargets.Items[0];
        inspectorSelectedId = inspectorWorking.Id;
        if (inspectorMode) InitializeInspector();
        ObserveRenderSettings(inspectorMode ? [viewModeSelector, options, inspectorOptions!] : [viewModeSelector, options]);
        WheelShortcuts.Configure(intensitySlider, traceWidth, magnificationControl, null, persistence);
        WheelShortcuts.UnmodifiedWheel = OnWheelSteps;
        UpdateMagnificationPresentation();
        UpdateLayoutAvailability();
        UpdateTonalOptionsVisibility();
        // Inspector mode starts from its fixed layout and projection.
        if (inspectorMode) RestoreSettings(new Dictionary<string, string>());
    }

    private void InitializeInspector()
    {
        inspectorHue = new Slider { Minimum = 0, Maximum = 360, TickFrequency = 0.5, IsSnapToTickEnabled = true };
        inspectorMinimum = new Slider { Minimum = 0, Maximum = 100, TickFrequency = 0.5, IsSnapToTickEnabled = true };
        inspectorMaximum = new Slider { Minimum = 0, Maximum = 100, TickFrequency = 0.5, IsSnapToTickEnabled = true };
        inspectorName = new TextBox { MaxLength = 80 };
        inspectorReadout = new TextBlock { Foreground = SecondaryText, Margin = new Thickness(0, 4, 0, 0) };
        inspectorStatus = new TextBlock { Foreground = SecondaryText };
        inspectorSwatches = new ListBox { MaxHeight = 260, Width = InspectorSideWidth - 16 };
        inspectorSave = new Button { Content = "Save" };
        inspectorSaveAs = new Button { Content = "Save as new", Margin = new Thickness(0, 4, 0, 0) };
        inspectorDelete = new Button { Content = "Delete", Margin = new Thickness(0, 4, 0, 0) };
        inspectorRenderer = new ComboBox { ItemsSource = new[] { "CRT trace (GPU)", "Density (GPU)", "CPU SIMD", "CPU scalar" }, SelectedIndex = 0 };
        inspectorHue.ValueChanged += (_, _) => UpdateInspectorDraft(true);
        inspectorMinimum.ValueChanged += (_, _) =>
        {
            // The range never inverts: raising the minimum lifts the maximum with it.
            if (!inspectorSync && inspectorMaximum!.Value < inspectorMinimum.Value) inspectorMaximum.Value = inspectorMinimum.Value;
            UpdateInspectorDraft(true);
        };
        inspectorMaximum.ValueChanged += (_, _) =>
        {
            if (!inspectorSync && inspectorMinimum!.Value > inspectorMaximum.Value) inspectorMinimum.Value = inspectorMaximum.Value;
            UpdateInspectorDraft(true);
        };
        inspectorName.TextChanged += (_, _) => UpdateInspectorDraft(true);
        inspectorSwatches.SelectionChanged += (_, _) =>
        {
            if (inspectorSync || inspectorSwatches.SelectedItem is not ListBoxItem { Tag: ColorInspectorTarget target }) return;
            inspectorSelectedId = target.Id;
            inspectorWorking = target;
            ApplyInspectorControls();
        };
        inspectorSave.Click += (_, _) => SaveInspectorTarget(false);
        inspectorSaveAs.Click += (_, _) => SaveInspectorTarget(true);
        inspectorDelete.Click += (_, _) => DeleteInspectorTarget();
        inspectorRenderer.SelectionChanged += (_, _) =>
        {
            // CRT and density use the GPU; the CPU choices select the SIMD or scalar layout path.
            inspectorBackend = Math.Max(0, inspectorRenderer.SelectedIndex);
            gpuTrace = inspectorBackend == 0;
            LayoutSimd = inspectorBackend == 2;
            RetryGpuTrace();
        };
        var panel = new StackPanel();
        panel.Children.Add(ScopeOptionsLayout.Section("Targets", inspectorSwatches));
        panel.Children.Add(ScopeOptionsLayout.Section("Target", ScopeOptionsLayout.Row("Name", inspectorName),
            ScopeOptionsLayout.Row("Hue", inspectorHue), ScopeOptionsLayout.Row("Minimum", inspectorMinimum),
            ScopeOptionsLayout.Row("Maximum", inspectorMaximum), inspectorReadout, inspectorStatus, inspectorSave, inspectorSaveAs, inspectorDelete));
        panel.Children.Add(ScopeOptionsLayout.Section("Trace", ScopeOptionsLayout.Row("Rendering", inspectorRenderer), traceWidth.Control,
            ScopeOptionsLayout.SliderRow("Intensity", intensitySlider, intensityReadout), persistence.Control));
        inspectorOptions = panel;
        ApplyInspectorControls();
        RefreshInspectorSwatches();
    }

    public void SetColorTargets(ColorInspectorTargets targets)
    {
        inspectorTargets.Changed -= ColorTargets_Changed;
        inspectorTargets = targets;
        // The view follows the shared targets only while it is loaded (ClusterHandlers.OnLoaded and OnUnloaded).
        if (IsLoaded) inspectorTargets.Changed += ColorTargets_Changed;
        ColorTargets_Changed();
    }

    private void ColorTargets_Changed()
    {
        // The working target keeps its edits; it is matched against the new list by id.
        if (inspectorTargets.Items.FirstOrDefault(target => target.Id == inspectorSelectedId) is null)
            inspectorSelectedId = null;
        UpdateInspectorDraft(false);
        RefreshInspectorSwatches();
    }

    private static double NormalizeInspectorHue(double hue) => double.IsFinite(hue) ? HsvHue.Normalize(hue) : 0;

    /// <summary>One wheel notch turns the target hue by one degree.</summary>
    private void AdjustInspectorHue(int steps)
    {
        inspectorWorking = inspectorWorking with { Hue = NormalizeInspectorHue(inspectorWorking.Hue + steps) };
        ApplyInspectorControls();
        UpdateInspectorDraft(false);
    }

    /// <summary>Shows the working target in the controls without feeding the change back.</summary>
    private void ApplyInspectorControls()
    {
        if (inspectorHue is null) return;
        inspectorSync = true;
        try
        {
            inspectorHue.Value = inspectorWorking.Hue;
            inspectorMinimum!.Value = inspectorWorking.Minimum;
            inspectorMaximum!.Value = inspectorWorking.Maximum;
            inspectorName!.Text = inspectorWorking.Name;
        }
        finally { inspectorSync = false; }
        UpdateInspectorStatus();
        InvalidateRender();
    }

    /// <summary>
    /// Rebuilds the working target, from the controls when fromControls is set; without a saved
    /// selection its id is the placeholder "working".
    /// </summary>
    private void UpdateInspectorDraft(bool fromControls)
    {
        if (inspectorSync) return;
        inspectorWorking = fromControls && inspectorHue is not null
            ? new ColorInspectorTarget(inspectorSelectedId ?? "working", inspectorName!.Text.Trim(),
                NormalizeInspectorHue(inspectorHue.Value), inspectorMinimum!.Value, Math.Max(inspectorMinimum.Value, inspectorMaximum!.Value))
            : inspectorWorking with { Id = inspectorSelectedId ?? "working" };
        if (inspectorReadout is not null) UpdateInspectorStatus();
        InvalidateRender();
    }

    /// <summary>
    /// Cached fixed-point HSV projections, one per variant (plain, quarter table, cached guard,
    /// both, reciprocal, wide), rebuilt when the plot geometry changes.
    /// </summary>
    private NativeFixedHsv HsvPlan(int radius, double magnification, PlanarVectorKernel kernel)
    {
        int slot = kernel switch
        {
            PlanarVectorKernel.HsvQuarter => 1,
            PlanarVectorKernel.HsvCached => 2,
            PlanarVectorKernel.HsvQuarterCached => 3,
            PlanarVectorKernel.HsvReciprocal => 4,
            PlanarVectorKernel.HsvWide => 5,
            _ => 0,
        };
        lock (hsvPlanLock)
        {
            var plan = hsvPlans[slot];
            if (plan is null || plan.Radius != radius || plan.Magnification != magnification)
                hsvPlans[slot] = plan = new NativeFixedHsv(radius, magnification, slot is 1 or 3, slot is 2 or 3, slot == 4, slot == 5);
            return plan;
        }
    }

    /// <summary>
    /// Cluster chroma is Cb/Cr; the opponent projection shows the colour it names at mid luma.
    /// </summary>
    private (double U, double V) ClusterCoordinates(double u, double v)
    {
        if (!opponentChroma) return (u, v);
        var (kr, kb, rCr, bCb) = VectorscopeReference.Matrix(shownClusters.ColorSpace);
        double red = 0.5 + v * rCr, blue = 0.5 + u * bCb, green = (0.5 - kr * red - kb * blue) / (1 - kr - kb);
        return VectorscopeOpponent.Project(red, green, blue);
    }

    /// <summary>
    /// A dim colour wheel under the trace: every cell inside the graticule is tinted with the
    /// colour its chroma stands for, fading where the trace is already bright. As a GPU overlay
    /// the tinted cells are also made opaque, so the trace composites over them.
    /// </summary>
    private void DrawColorBackground(int size, int center, int radius, double magnification, VideoColorSpace space, bool overlay)
    {
        var key = (size, center, radius, magnification, space, hueSaturation, opponentChroma);
        if (circularColorField is null || circularColorFieldKey != key)
        {
            var field = new uint[size * size];
            double reach = radius * magnification;
            Parallel.For(0, size, ScopeParallel.Options, y =>
            {
                for (int x = 0; x < size; x++)
                {
                    if ((x - center) * (double)(x - center) + (y - center) * (double)(y - center) > reach * reach) continue;
                    field[y * size + x] = VectorscopeTraceColor.WheelCell(TraceColorAt(x, y, center, radius, magnification, space));
                }
            });
            circularColorField = field;
            circularColorFieldKey = key;
        }
        for (int cell = 0; cell < size * size; cell++)
        {
            uint color = circularColorField[cell];
            if (color == 0) continue;
            int at = cell * 4, brightness = Math.Max(pixels![at], Math.Max(pixels[at + 1], pixels[at + 2]));
            pixels[at] += (byte)((color & 255) * 30 / 255 * (255 - brightness) / 255);
            pixels[at + 1] += (byte)((color >> 8 & 255) * 30 / 255 * (255 - brightness) / 255);
            pixels[at + 2] += (byte)((color >> 16 & 255) * 30 / 255 * (255 - brightness) / 255);
            if (overlay) pixels[at + 3] = 255;
        }
    }
}

/// <summary>Small factories shared by the scope option panels.</summary>
internal static class MonitorControls
{
    internal static ComboBox Choice(IReadOnlyList<string> names) => new() { ItemsSource = names, SelectedIndex = 0 };
}

/// <summary>Selector names in VectorCpuArithmetic order.</summary>
internal static class VectorCpuArithmeticCatalog
{
    internal static readonly string[] OptionNames = ["Scalar", "128-bit integer", "Floating point", "32-bit float", "64-bit float"];
}

/// <summary>Trace colour choices in selector order (green, white, color, source color).</summary>
internal static class VectorscopeTraceColoringCatalog
{
    internal static readonly string[] OptionNames = ["Green", "White", "Color", "Source color"];
}

/// <summary>Layout names in VectorscopeLayout order.</summary>
internal static class VectorscopeLayoutCatalog
{
    internal static readonly string[] OptionNames = ["Circular", "Rectangular", "Semicircular", "Sector"];
}

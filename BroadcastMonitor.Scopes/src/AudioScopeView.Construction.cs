/*
 * Builds and wires the audio scope control: a grid holding a resizable meter column, a divider, a
 * plot host that stacks a GPU phase surface under a retained drawing layer, and an auto-width
 * quality-card column. The constructor creates the toolbar and option controls and subscribes to
 * them. Trace option changes call PreparePhase and then invalidate the phase layer, while routing
 * changes bump revision counters, refresh worker settings and reset analysis. Loaded starts the
 * worker and schedule only once a state exists, and Unloaded stops them and resets rendering and
 * monitor output. The selected display mode decides which option sections show and whether wheel
 * and pinch drive phase magnification or graph zoom.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using BroadcastMonitor.Core;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Runtime.InteropServices;

namespace BroadcastMonitor.Scopes;

/// <summary>Metering, phase, spectrum, and waterfall visualization.</summary>
public sealed partial class AudioScopeView : Grid, IScopeColorInspection, IScopeView, IScopeFrameSource, IScopeRegionInspection, IAudioPlaybackScope, IScopeReferences, IScopeControls
{
    private readonly ScopeGridIntensity gridIntensity = new();
    /// <summary>
    /// Starts fitted; the GraphTwoAxisPan created in the constructor allows drag panning only while
    /// Zoom is above 1 and scopeRegion is 0.
    /// </summary>
    private PictureViewport graphNavigation = PictureViewport.Fit;
    private readonly AudioQualityCard qualityCard = new();
    private readonly AudioQualityCard levelCard = new(levels: true);
    private readonly StackPanel qualityCards = new() { Visibility = Visibility.Collapsed };
    private readonly CheckBox showQualityCard = new() { Content = "Audio quality cards", IsChecked = false, ToolTip = "Show audio quality assessment; off stops quality analysis in this scope" };
    private readonly ComboBox panelLayout = new() { MinWidth = 100, ToolTip = "Audio panels" };
    /// <summary>
    /// NaN is the value the divider double-click restores just before FitMeters runs.
    /// </summary>
    private double meterFraction = double.NaN;
    private readonly GpuPhaseSurface gpuPhase = new();
    /// <summary>
    /// Ordinal comparison, so keys that differ only by letter case are separate entries.
    /// </summary>
    private readonly Dictionary<string, int> inputChannelCounts = new(StringComparer.Ordinal);
    private readonly ComboBox channelCount = new() { MinWidth = 52, ToolTip = "Analyze the first N channels, or All" };
    private readonly ComboBox ballistics = new() { MinWidth = 210 };
    private readonly ComboBox displayMode = new() { MinWidth = 98 };
    private readonly ToggleButton listen = new() { Content = ScopeToolbarIcons.CreateListenIcon(), MinWidth = 32 };
    private readonly StackPanel toolbarControls = new() { Orientation = Orientation.Horizontal };
    private readonly LoudnessTargetOptions loudnessTargets = new();
    private readonly ComboBox alignment = new() { MinWidth = 210 };
    private readonly ScopeMagnification magnification = new();
    internal ScopeWheelShortcuts WheelShortcuts { get; } = new();
    private readonly TraceWidth traceWidth = new();
    private readonly TraceContrast traceContrast = new();
    /// <summary>
    /// Gain range 0–300 with 100 as the default; the readout shows the rounded value, so 127.6
    /// reads "128%".
    /// </summary>
    private readonly Slider phaseIntensity = new() { Minimum = 0, Maximum = 300, Value = 100, Width = 120, TickFrequency = 10, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 0, 3, 0) };
    private readonly TextBlock phaseIntensityReadout = new() { Text = "100%", Width = ChannelWidth, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Snaps to whole percents from 0 to 95. The wheel persistence shortcut moves it 5 per step and
    /// clamps it, so 92 plus one step gives 95.
    /// </summary>
    private readonly Slider phasePersistence = new() { Minimum = 0, Maximum = 95, Value = 0, Width = 120, TickFrequency = 1, IsSnapToTickEnabled = true, ToolTip = "Trace retained per 60 Hz frame · 0%: off · 15%: short trail" };
    private readonly TextBlock phasePersistenceReadout = new() { Text = "Off", Width = ChannelWidth, VerticalAlignment = VerticalAlignment.Center };
    private readonly CheckBox phaseXy = new() { Content = "X/Y mode · Left → X, Right → Y", ToolTip = "L/R axes for oscilloscope music; off uses 45° phase axes" };
    private readonly CheckBox hold = new() { Content = "Peak hold · click a channel to clear", Margin = new Thickness(0, 8, 0, 8) };
    private readonly ConcurrentQueue<int> clearHold = [];
    private readonly StackPanel options = new();
    private readonly CheckBox pianoNotes = new() { Content = "Piano note guide (A4 = 440 Hz)" };
    private readonly AudioWaterfallBitmap waterfall = new();
    private readonly AudioPhaseTrace phaseTrace = new();
    private readonly AudioWaveformTrace waveformTrace = new();
    /// <summary>
    /// Emptied on every display-mode change, so a waveform from the previous mode is not kept.
    /// </summary>
    private double[][] waveformReading = [];
    private readonly AudioMonitorOutput monitorOutput = new();
    private readonly Dictionary<TextCacheKey, System.Windows.Media.Drawing> textCache = [];
    private AudioMeterReading[] readings = [];
    private AudioLoudnessReading loudnessReading = AudioLoudnessReading.Empty;
    private AudioPhaseReading phaseReading = new([], double.NaN);
    private AudioSpectrumReading spectrumReading = AudioSpectrumReading.Empty;
    private AudioSpectrumReading[] channelSpectrumReadings = [];
    private bool stale = true;
    private AudioQualityReading[] qualityReadings = [];
    /// <summary>True when assessment analysis is currently running.</summary>
    public event Action<bool>? QualityAnalysisChanged;
    private WorkerSettings? appliedSettings;
    /// <summary>
    /// Default routing puts channel 0 on side one and channel 1 on side two, for both the program
    /// pair and the phase pair; the meter tooltip describes toggling these with the 1/2 boxes.
    /// </summary>
    private readonly HashSet<int> programOne = [0];
    private readonly HashSet<int> programTwo = [1];
    private readonly HashSet<int> phaseOne = [0];
    private readonly HashSet<int> phaseTwo = [1];
    /// <summary>
    /// Runs from construction; the text starts at "0.0 FPS" until a rate is written.
    /// </summary>
    private readonly Stopwatch meterPerformanceClock = Stopwatch.StartNew();
    private string meterPerformance = "0.0 FPS";
    private double actualFrameRate;

    private Pen gridPen = ScopeDrawingResources.FrozenPen(GridBrush, 1);

    private readonly CheckBox truePeakMeter = new() { Content = "True peak · dBTP", IsChecked = true, ToolTip = "BS.1770 true-peak estimate · RMS in dBFS · Click channel: clear hold" };

    /// <summary>
    /// The list mixes four integer sizes with one string entry, so a reader of SelectedItem has to
    /// tell the types apart. Index 1 selects 16384 as the default.
    /// </summary>
    private readonly ComboBox fftSize = new()
    {
        ItemsSource = new object[] { 8192, 16384, 32768, 65536, "Enhanced bass" },
        SelectedIndex = 1,
        MinWidth = 95,
        ToolTip = "Enhanced bass: 4× resolution, 10 Hz bass / 30 Hz main refresh. Fixed FFT: full-range resolution."
    };

    /// <summary>
    /// Each item carries its enum value in Tag. AllChannels gets a spaced label and the other
    /// values use their names. Index 0 is the first value Enum.GetValues returns.
    /// </summary>
    private readonly ComboBox spectrumSignal = new()
    {
        ItemsSource = Enum.GetValues<AudioSpectrumSignal>().Select(signal => new ComboBoxItem { Content = signal == AudioSpectrumSignal.AllChannels ? "All Channels" : signal.ToString(), Tag = signal }).ToArray(),
        SelectedIndex = 0,
        MinWidth = 115
    };
    private readonly ComboBox waterfallMode = new()
    {
        ItemsSource = new[] { "Signal heatmap", "Multi-channel" },
        SelectedIndex = 0
    };
    /// <summary>
    /// Two separate selector instances, so rows and columns keep independent selections.
    /// </summary>
    private readonly ComboBox matrixRows = MatrixSelector();
    private readonly ComboBox matrixColumns = MatrixSelector();
    private AudioSpectrumReading secondSpectrumReading = AudioSpectrumReading.Empty;
    private AudioSurroundReading surroundReading = AudioSurroundReading.Empty;
    private HistorySample[] historySamples = [];
    private double[] historyPositions = [];
    private readonly Queue<HistorySample> history = [];
    private readonly AudioHistoryRmsAccumulator historyRms = new();
    private AudioChannelWaterfallBitmap channelWaterfallBitmap = new();
    /// <summary>
    /// -1 means no solo; the meter mouse-up handler returns early while it is negative.
    /// </summary>
    private int soloChannel = -1;
    /// <summary>
    /// Keeps the zoom delegate installed by WheelShortcuts.Configure before ZoomWheel replaces it,
    /// so phase mode still reaches the original magnification behaviour.
    /// </summary>
    private Action<int>? phaseZoom;
    private Dictionary<string, FrameworkElement> optionGroups = [];
    private long publicationRevision;

    public AudioScopeView(ProductEdition edition)
    {
        // These two edition flags decide which display modes the mode selector offers.
        allowsRta = EditionPolicy.AllowsRta(edition);
        allowsWaveform = EditionPolicy.AllowsAudioWaveform(edition);
        Background = BackgroundBrush;
        ClipToBounds = true;
        // Columns: 124 px for the meters, 6 px for the divider, and the rest for the plot. A
        // fourth auto-width column for the quality cards is added further down.
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(124) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        meters = new("audio-meters", DrawMeters);
        meters.MouseLeftButtonDown += (_, args) => MeterClicked(args);
        // Mouse-up ends only a solo started here. It does nothing when no channel is soloed or
        // when the solo is driven externally, and it marks the event handled when it acts.
        meters.MouseLeftButtonUp += (_, args) =>
        {
            if (soloChannel < 0 || externalSolo) return;
            EndChannelSolo();
            args.Handled = true;
        };
        // Losing capture ends a local solo as well, so a solo cannot stay latched after the
        // pointer is released somewhere else.
        meters.LostMouseCapture += (_, _) => { if (!externalSolo) { EndChannelSolo(); } };
        meters.ToolTip = "Hold label: solo · PGM/PH: left-click each 1/2 box to toggle routing · Right-click: scope menu · Click meter: clear peak · Loudness: M momentary · S short term · I integrated · Click I / ↺: reset loudness";
        // The meters scroll horizontally when too wide; vertical scrolling is disabled, so the
        // meters take the available height.
        meterHost = new() { Content = meters, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
        Children.Add(meterHost);
        // PreviousAndNext makes dragging resize column 0 (meters) and column 2 (plot) while the
        // divider's own column stays 6 px.
        meterDivider = new() { Width = 6, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, ResizeDirection = GridResizeDirection.Columns, ResizeBehavior = GridResizeBehavior.PreviousAndNext, Background = Brushes.Transparent, ToolTip = "Drag to resize audio panels · double-click to reset", ShowsPreview = true };
        AutomationProperties.SetName(meterDivider, "Audio panel divider");
        Grid.SetColumn(meterDivider, 1);
        Children.Add(meterDivider);
        meterDivider.DragCompleted += (_, _) => SaveMeterSplit();
        // Registered with handledEventsToo so arrow keys still save the split even after the
        // splitter has consumed them to resize.
        meterDivider.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler((_, args) =>
        {
            if (args.Key is Key.Left or Key.Right) SaveMeterSplit();
        }), handledEventsToo: true);
        meterDivider.MouseDoubleClick += (_, args) => { meterFraction = double.NaN; FitMeters(); args.Handled = true; };
        phase = new("audio-overlay", DrawPhase);
        InitializeSoftwareRendering();
        Grid plotHost = new() { ClipToBounds = true, Background = Brushes.Transparent };
        colorPlotHost = plotHost;
        Grid.SetColumn(plotHost, 2);
        Children.Add(plotHost);
        // Added before the phase layer, so the drawing layer renders on top of the GPU surface.
        plotHost.Children.Add(gpuPhase);
        plotHost.Children.Add(phase);
        InitializeReferences(plotHost, edition);
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        qualityCards.Children.Add(levelCard);
        qualityCards.Children.Add(qualityCard);
        Grid.SetColumn(qualityCards, 3);
        qualityCards.VerticalAlignment = VerticalAlignment.Top;
        Children.Add(qualityCards);
        // The region transform follows the GPU surface size, and a backend switch forces the
        // overlay to redraw.
        gpuPhase.SizeChanged += (_, _) => UpdateRegionTransform();
        gpuPhase.BackendChanged += () => phase.InvalidateVisual();
        ballistics.ItemsSource = new[] { "Digital · 20 dB / 1.7 s", "DIN return · 20 dB / 1.5 s", "BBC return · 24 dB / 2.8 s" };
        ballistics.SelectedIndex = 0;
        ballistics.ToolTip = "Instant peak attack; select release rate. Independent RMS. Not certified quasi-PPM.";
        alignment.ItemsSource = new[] { "EBU alignment · −18 dBFS", "SMPTE alignment · −20 dBFS" };
        alignment.SelectedIndex = 0;
        // Editions with RTA get five modes and start on "RTA + waterfall" (index 1). Waveform-only
        // editions get three modes, other editions get Phase alone, and both start on index 0.
        displayMode.ItemsSource = allowsRta ? new[] { "Phase", "RTA + waterfall", "Waveform", "Level history", "Surround" } : allowsWaveform ? new[] { "Phase", "Waveform", "Level history" } : new[] { "Phase" };
        displayMode.SelectedIndex = allowsRta ? 1 : 0;
        channelCount.ItemsSource = new[] { "All" };
        channelCount.SelectedIndex = 0;
        AutomationProperties.SetName(channelCount, "Audio channels to analyze");
        // Captured after ballistics, alignment, display mode and channel count have their initial
        // selections, so the first settings reflect them.
        workerSettings = CaptureWorkerSettings();
        channelCount.SelectionChanged += (_, _) =>
        {
            // Skips selection changes raised while the item list is being refreshed, so only real
            // selections reset routing and analysis.
            if (refreshingChannelCount) return;
            pendingChannelCount = null;
            // A solo button names one position. Changing the count puts another
            // source there, so the captured solo would become ambiguous.
            EndChannelSolo();
            // Changing one panel count while a broader count remains selected
            // must withdraw older results immediately.
            Interlocked.Increment(ref routingRevision);
            // Both the general and the program routing revisions advance; a display-mode change
            // advances only the general one.
            Interlocked.Increment(ref programRoutingRevision);
            RefreshWorkerSettings();
            // With no state yet, a null source is passed.
            ResetAnalysis(state?.Source);
        };
        listen.SetResourceReference(StyleProperty, "ToolbarToggleButtonStyle");
        listen.ToolTip = "Listen to PGM L/R";
        AutomationProperties.SetName(listen, "Listen to the program audio buses");
        // The button's tooltip and automation name describe the action the next click will take,
        // and the toggle switches monitor output on or off.
        listen.Checked += (_, _) =>
        {
            listen.ToolTip = "Stop listening to the program audio buses";
            AutomationProperties.SetName(listen, "Stop listening to the program audio buses");
            monitorOutput.SetEnabled(true);
        };
        listen.Unchecked += (_, _) =>
        {
            listen.ToolTip = "Listen to PGM L/R";
            AutomationProperties.SetName(listen, "Listen to the program audio buses");
            monitorOutput.SetEnabled(false);
        };
        ballistics.SelectionChanged += (_, _) => RefreshWorkerSettings();
        traceContrast.Changed += () =>
        {
            PreparePhase();
            phase.InvalidateVisual();
        };
        traceWidth.Changed += () =>
        {
            PreparePhase();
            phase.InvalidateVisual();
        };
        magnification.Changed += () =>
        {
            PreparePhase();
            phase.InvalidateVisual();
        };
        // Order matters: Configure installs the default zoom, that delegate is saved, and only
        // then is it replaced by ZoomWheel.
        WheelShortcuts.Configure(phaseIntensity, traceWidth, magnification, displayMode);
        phaseZoom = WheelShortcuts.Zoom;
        WheelShortcuts.Zoom = ZoomWheel;
        // Pinch is ignored while a scope region is selected. Phase mode scales the magnification,
        // and graph modes zoom around the pinch origin.
        WheelShortcuts.Pinch = (factor, origin) =>
        {
            if (scopeRegion != 0) return;
            if (!IsHistory && !IsRta && !IsWaveform && !IsSurround) { WheelShortcuts.ZoomScale(factor); return; }
            ZoomGraph(factor, origin);
        };
        WheelShortcuts.TouchPan = PanGraph;
        new GraphTwoAxisPan(plotHost, () => scopeRegion == 0 && graphNavigation.Zoom > 1,
            PanGraph, FitGraph);
        phase.ToolTip = "Wheel or pinch to zoom · drag to pan · double-click to fit · Phase wheel retains its gain control";
        WheelShortcuts.Persistence = steps => phasePersistence.Value = Math.Clamp(phasePersistence.Value + steps * 5, 0, 95);
        // Shift and Shift+Ctrl wheel shortcuts are off in history, RTA and surround modes, Ctrl is
        // off only in surround, and every other modifier combination stays enabled.
        WheelShortcuts.IsEnabled = modifiers => modifiers switch
        {
            ModifierKeys.None => true,
            ModifierKeys.Shift or (ModifierKeys.Shift | ModifierKeys.Control) => !IsHistory && !IsRta && !IsSurround,
            ModifierKeys.Control => !IsSurround,
            _ => true
        };
        // Strokes may extend into the meter labels, but the wheel belongs
        // only to the retained trace pane.
        WheelShortcuts.Attach(this, args => new Rect(phase.RenderSize).Contains(args.GetPosition(phase)), plotHost);
        phaseIntensity.ValueChanged += (_, _) =>
        {
            phaseIntensityReadout.Text = $"{(int)Math.Round(phaseIntensity.Value)}%";
            PreparePhase();
            phase.InvalidateVisual();
        };
        phaseXy.Checked += (_, _) =>
        {
            PreparePhase();
            phase.InvalidateVisual();
        };
        phasePersistence.ValueChanged += (_, _) =>
        {
            // Zero shows "Off"; any other value shows its rounded percent, such as "15%".
            int percent = (int)Math.Round(phasePersistence.Value);
            phasePersistenceReadout.Text = percent == 0 ? "Off" : $"{percent}%";
            PreparePhase();
            phase.InvalidateVisual();
        };
        phaseXy.Unchecked += (_, _) =>
        {
            PreparePhase();
            phase.InvalidateVisual();
        };
        // Rendering and the waveform and phase readings are cleared before worker settings
        // refresh, so nothing from the previous mode is kept. The schedule, phase and waterfall
        // are then prepared for the new mode.
        displayMode.SelectionChanged += (_, _) =>
        {
            UpdateInspectionEffect();
            Interlocked.Increment(ref routingRevision);
            ResetSoftwareRendering();
            waveformReading = [];
            phaseReading = new([], double.NaN);
            RefreshWorkerSettings();
            UpdateSchedule();
            PreparePhase();
            PrepareWaterfall();
            phase.InvalidateVisual();
        };
        panelLayout.ItemsSource = new[] { "Both", "Meters Only", "Scope Only" };
        panelLayout.SelectedIndex = 0;
        AutomationProperties.SetName(panelLayout, "Audio panel layout");
        // A layout change refits the meter column, which takes in the Meters Only and Scope Only
        // choices.
        panelLayout.SelectionChanged += (_, _) => FitMeters();
        toolbarControls.Children.Add(displayMode);
        toolbarControls.Children.Add(panelLayout);
        toolbarControls.Children.Add(listen);
        options.Children.Add(ScopeOptionsLayout.Section("Meters", ScopeOptionsLayout.Row("Release", ballistics), hold, ScopeOptionsLayout.Row("Alignment", alignment), new TextBlock { Text = "Green below alignment; yellow to −9; red above −9 dBFS", FontSize = 11, TextWrapping = TextWrapping.Wrap }, loudnessTargets.Element));
        gridIntensity.Changed += () =>
        {
            // Alpha is 255 × min(100, percent) / 100, so 50 % gives 127 and anything above 100 %
            // stays opaque. Each colour channel comes from Brightness applied to a fixed base
            // value.
            gridPen = ScopeDrawingResources.FrozenPen(new SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)(255 * Math.Min(100, gridIntensity.Percent) / 100), gridIntensity.Brightness(43), gridIntensity.Brightness(58), gridIntensity.Brightness(65))), 1);
            phase.InvalidateVisual();
        };
        options.Children.Add(ScopeOptionsLayout.Section("Trace", traceWidth.Control, gridIntensity.Control, ScopeOptionsLayout.SliderRow("Intensity", phaseIntensity, phaseIntensityReadout), traceContrast.Control, ScopeOptionsLayout.SliderRow("Persistence", phasePersistence, phasePersistenceReadout)));
        options.Children.Add(ScopeOptionsLayout.Section("Phase", magnification.Control, phaseXy));
        if (allowsRta) options.Children.Add(ScopeOptionsLayout.Section("RTA", pianoNotes));
        pianoNotes.Checked += (_, _) => phase.InvalidateVisual();
        pianoNotes.Unchecked += (_, _) => phase.InvalidateVisual();
        showQualityCard.Checked += (_, _) => UpdateQualityCard();
        showQualityCard.Unchecked += (_, _) => UpdateQualityCard();
        options.Children.Add(ScopeOptionsLayout.Section("Assessment", showQualityCard));
        ConfigureEngineeringOptions();
        InitializeHoverStatus(plotHost);
        // Built after every section is added, including the engineering options. ToDictionary
        // needs each child to carry a distinct, non-null title, or construction throws.
        optionGroups = options.Children.OfType<FrameworkElement>().ToDictionary(group => ScopeSettingsGroup.GetTitle(group)!);
        // Applies visibility for the initial display mode before any selection change happens.
        UpdateOptionGroups();
        // Subscribed after the first display-mode handler, so it runs once that handler has reset
        // the readings and worker settings.
        displayMode.SelectionChanged += DisplayModeSelectionChanged;
        // Loudness target and alignment changes both redraw the meters and present the current
        // quality readings again on the level card against the selected target.
        loudnessTargets.Changed += () =>
        {
            meters.InvalidateVisual();
            levelCard.Present(qualityReadings, SelectedLoudnessTarget);
        };
        alignment.SelectionChanged += (_, _) =>
        {
            meters.InvalidateVisual();
            levelCard.Present(qualityReadings, SelectedLoudnessTarget);
        };
        Loaded += (_, _) =>
        {
            // Quality analysis runs only when enabled and not suspended, and only if something
            // consumes it: the control is visible, output is enabled, or FrameReady has a
            // subscriber.
            qualityActive = qualityEnabled && !displaySuspended && (IsVisible || outputEnabled || FrameReady != null);
            HookSoloWindow();
            // Worker start waits until a state exists; before that only the solo window is hooked.
            if (state == null) return;
            StartWorker();
            UpdateSchedule();
        };
        Unloaded += (_, _) =>
        {
            // Teardown ends any solo and unhooks the solo window before stopping the schedule and
            // worker, then clears rendering and monitor output.
            qualityActive = false;
            EndChannelSolo();
            UnhookSoloWindow();
            StopSchedule();
            StopWorker();
            ResetSoftwareRendering();
            monitorOutput.Reset();
        };
        IsVisibleChanged += (_, _) => UpdateSchedule();
        SizeChanged += (_, _) => FitMeters();
        // A new phase size requires the phase and waterfall to be prepared again at that size
        // before redrawing.
        phase.SizeChanged += (_, _) =>
        {
            PreparePhase();
            PrepareWaterfall();
            phase.InvalidateVisual();
        };
        // Turning hold on clears existing holds; turning it off does nothing here.
        hold.Checked += (_, _) => ResetPeakHolds();
    }

    /// <summary>
    /// Shows only the option sections the selected display mode uses; meters, loudness, peak and
    /// assessment options apply to every mode.
    /// </summary>
    private void UpdateOptionGroups()
    {
        // Phase mode is whatever is left when none of the four graph modes is selected.
        bool phaseMode = !IsRta && !IsWaveform && !IsHistory && !IsSurround;
        // Mapping by title: Trace hides only in surround, Phase shows only in phase mode, RTA and
        // Spectrum show only in RTA, and Surround shows only in surround. Any other title, such as
        // Meters or Assessment, stays visible.
        foreach (var (title, group) in optionGroups)
            group.Visibility = title switch
            {
                "Trace" => !IsSurround,
                "Phase" => phaseMode,
                "RTA" or "Spectrum" => IsRta,
                "Surround" => IsSurround,
                _ => true
            } ? Visibility.Visible : Visibility.Collapsed;
    }

    private void DisplayModeSelectionChanged(object sender, SelectionChangedEventArgs args)
    {
        // Every mode has its own plot, so the option sections and reference planes follow it.
        UpdateOptionGroups();
        // Reference planes also depend on the mode, so the reference layer redraws along with the
        // sections.
        referenceLayer.RefreshVisual();
    }

    /// <summary>
    /// The wheel keeps the phase magnification in phase mode; the graph modes zoom around the
    /// pointer, one step per 10 %.
    /// </summary>
    private void ZoomWheel(int steps)
    {
        // In phase mode the wheel goes to the saved magnification delegate. Graph modes zoom by
        // 1.1^steps around the pointer: two steps give 1.21, and one step back gives about 0.909.
        if (!IsHistory && !IsRta && !IsWaveform && !IsSurround) { phaseZoom?.Invoke(steps); return; }
        ZoomGraph(Math.Pow(1.1, steps), Mouse.GetPosition(phase));
    }

}

using System.IO;
using System.Numerics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

/// <summary>
/// The Color Grade / LUT Builder: a Picture viewer and a scope stack on one presentation branch of
/// the chosen source, the grade tabs below, and the grade's undo history, bake and export.
/// </summary>
internal sealed partial class LutBuilderWindow : Window
{
    private readonly InputSessionCoordinator sessions;
    private readonly ProductEdition edition;
    private readonly SonyLutCameraConnections? sonyCameras;
    private readonly List<LutBuilderGrade> undo = [], redo = [];
    private readonly List<Action> refreshControls = [];
    private readonly List<(ScopePane Scope, Border Host)> scopes = [];
    private readonly List<Task> retiringScopes = [];
    private readonly TabControl channelTabs = new();
    private readonly Button exportButton = new() { Content = "Export…", Padding = new Thickness(10, 3, 10, 3), ToolTip = "Save the grade as a .cube file, to the LUT library or to Sony cameras" };
    private readonly DispatcherTimer bakeTimer, curveHistogramTimer;
    private UniformGrid globals = null!, wheels = null!;
    private LutBuilderGrade grade = new();
    private LutBuilderGrade? editStart, bakedGrade;
    private CubeLut? cube;
    private bool closing, refreshing, baking, allowClose;
    private string? lookName;
    private InputRoute? activeRoute;
    private SharedFrameSource? presentation;
    private LutCurveEditor? pictureCrosshairEditor;
    private LutCurveHistogram? curveHistogram;
    private (long, LutGlobalGrade, LutCurveHistogram.Selection, CubeLut, LutBuilderGrade) curveHistogramKey;
    private int curveHistogramGeneration;
    private bool measuringCurveHistogram;
    private TaskCompletionSource? statePromise;

    // State of the LUT Builder smoke test (--lut-builder-smoke-test), which drives this window.
    private LutGradeFitDialog fitting = null!, keep = null!;
    private Exception? fitFailure;
    private SonyLutUploadDialog? picker;
    private InputSessionCoordinator emptyCameras = null!;
    private LutCurveEditor graph = null!, saturationGraph = null!, lumaHistogramGraph = null!;
    private LutLibraryStore sampleLibrary = null!;
    private CubeLut cameraBase = null!;
    private byte[] beforeQuadrants = [], afterQuadrants = [], original = [];
    private string? testDirectory;

    internal ScopePane Viewer { get; }
    internal ViewingMode View { get; private set; }
    private VideoPreviewView PictureView => (VideoPreviewView)Viewer.OutputView;
    private VideoPreviewView picture => PictureView;
    private LutBuilderWindow Hub => this;

    internal LutBuilderWindow(InputSessionCoordinator sessions, ProductEdition edition, SonyLutCameraConnections? sonyCameras)
    {
        (this.sessions, this.edition, this.sonyCameras) = (sessions, edition, sonyCameras);
        InitializeComponent();
        SetResourceReference(BackgroundProperty, "WindowBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        bakeTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(120) };
        bakeTimer.Tick += BakePreview;
        curveHistogramTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(100) };
        curveHistogramTimer.Tick += CurveHistogramTimer_Tick;

        Viewer = new ScopePane(sessions, BuiltInScopes.All, "video", edition, LutPaneMode.Viewer);
        sourceHost.Content = Viewer.ConfigureLutPane();
        viewerHost.Child = Viewer;
        Viewer.LutPresentationChanged += PresentationChanged;
        PictureView.PicturePixelHovered += UpdateCurvePictureHover;
        AddScope("waveform", new Dictionary<string, string> { ["mode"] = "yrgb" });
        AddScope("vectorscope", null);
        addScope.Click += (_, _) =>
        {
            var menu = new ContextMenu { PlacementTarget = addScope };
            foreach (var module in BuiltInScopes.Selectable.Where(module => module.Id != "video" && EditionPolicy.AllowsScope(edition, module.Id)))
            {
                var item = new MenuItem { Header = module.DisplayName };
                item.Click += (_, _) => AddScope(module.Id, null);
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        };
        undoButton.Click += (_, _) => Restore(undo, redo);
        redoButton.Click += (_, _) => Restore(redo, undo);
        bypass.Click += (_, _) => ApplyPreview();
        foreach (var toggle in new[] { beforeButton, sideBySideButton, horizontalButton, verticalButton })
            toggle.Click += (_, _) => ApplyComparison();
        exportButton.Click += async (_, _) => await ExportAsync();
        lookHost.Content = BuildLookActions(26);
        BuildTabs();
        StateChanged += (_, _) => { UpdateCurveHistogramScheduling(); UpdateCurvePictureHover(null); };
        DialogHelp.Install(this, nameof(LutBuilderWindow));
    }

    private void AddScope(string moduleId, IReadOnlyDictionary<string, string>? settings)
    {
        var pane = new ScopePane(sessions, BuiltInScopes.All, moduleId, edition, LutPaneMode.Scope) { Height = 300 };
        pane.ConfigureLutPane();
        if (settings is not null) pane.OutputView.RestoreSettings(settings);
        pane.AttachLutScope(activeRoute, presentation);
        pane.OutputView.SetDisplaySuspended(pauseScopes.IsChecked == true);
        var host = new Border { Child = pane, Margin = new Thickness(0, 0, 0, 4) };
        pane.RemoveRequested += removed =>
        {
            if (scopes.FindIndex(scope => ReferenceEquals(scope.Scope, removed)) is not (>= 0 and var index)) return;
            scopeStack.Children.Remove(scopes[index].Host);
            scopes.RemoveAt(index);
            retiringScopes.Add(ReleasePaneAsync(removed));
        };
        scopes.Add((pane, host));
        scopeStack.Children.Add(host);
    }

    private static Task ReleasePaneAsync(ScopePane pane) => pane.DisposeAsync().AsTask();

    /// <summary>The viewer picked another source or presentation: scopes, transport and preview follow it.</summary>
    private void PresentationChanged(InputRoute? input, SharedFrameSource? source)
    {
        activeRoute = input;
        presentation = source;
        foreach (var (pane, _) in scopes) pane.AttachLutScope(input, source);
        if (transportHost.Child is FileTransportControl transport) transport.StopDisplaying();
        transportHost.Child = input?.Playback is null ? null : new FileTransportControl(input.Descriptor.DisplayName, input, false, true, false);
        ApplyPreview();
        ClearCurveHistogram();
        UpdateCurveHistogramScheduling();
    }

    private void SuspendPanes()
    {
        foreach (var (pane, _) in scopes) pane.OutputView.SetDisplaySuspended(pauseScopes.IsChecked == true);
    }

    private void SetMode(ViewingMode mode)
    {
        View = mode;
        beforeButton.IsChecked = mode == ViewingMode.Before;
        sideBySideButton.IsChecked = mode == ViewingMode.SideBySide;
        horizontalButton.IsChecked = false;
        verticalButton.IsChecked = mode == ViewingMode.BeforeAfter;
        ApplyComparison();
    }

    /// <summary>Before, Side by Side and the two splits change Picture only; the scopes keep measuring the grade.</summary>
    private void ApplyComparison()
    {
        bool split = horizontalButton.IsChecked == true || verticalButton.IsChecked == true, sideBySide = sideBySideButton.IsChecked == true;
        View = sideBySide ? ViewingMode.SideBySide : split ? ViewingMode.BeforeAfter : beforeButton.IsChecked == true ? ViewingMode.Before : ViewingMode.After;
        PictureView.SetGradeComparison(View != ViewingMode.After, horizontalButton.IsChecked == true, verticalButton.IsChecked == true, sideBySide);
    }

    private void MakeWheel(string name, Func<LutGlobalGrade, Vector2> read, Func<LutGlobalGrade, Vector2, LutGlobalGrade> write)
    {
        var wheel = new LutToneWheel(name);
        var amount = new TextBlock { TextAlignment = TextAlignment.Center };
        wheel.EditStarted += BeginEdit;
        wheel.EditFinished += EndEdit;
        wheel.Changed += value => SetUnlessRefreshing(point => EditGlobal(write, point), value);
        wheel.MouseLeftButtonDown += (_, e) => ResetWheelOnDoubleClick(wheel, e);
        refreshControls.Add(() => RefreshToneWheel(wheel, amount, read));
        var column = new DockPanel { Margin = new Thickness(4) };
        var title = new TextBlock { Text = name, TextAlignment = TextAlignment.Center };
        DockPanel.SetDock(title, Dock.Top);
        DockPanel.SetDock(amount, Dock.Bottom);
        column.Children.Add(title);
        column.Children.Add(amount);
        column.Children.Add(wheel);
        wheels.Children.Add(column);
    }

    private void MakeGlobal(string name, double minimum, double maximum, Func<LutGlobalGrade, double> read,
        Func<LutGlobalGrade, double, LutGlobalGrade> write, string suffix = "", string? caption = null)
    {
        var defaultValue = read(new LutGlobalGrade());
        var slider = new Slider { Minimum = minimum, Maximum = maximum, Value = defaultValue, IsMoveToPointEnabled = true, Tag = name,
            SmallChange = (maximum - minimum) / 100, LargeChange = (maximum - minimum) / 10, ToolTip = "Double-click to reset to default." };
        AutomationProperties.SetName(slider, name);
        var label = new TextBlock { Background = System.Windows.Media.Brushes.Transparent, ToolTip = "Double-click to reset to default." };
        slider.PreviewMouseLeftButtonDown += BeginSliderEdit;
        slider.AddHandler(Mouse.PreviewMouseUpEvent, new MouseButtonEventHandler(EndSliderEdit), true);
        slider.ValueChanged += (_, e) => { SetUnlessRefreshing(value => EditGlobal(write, value), e.NewValue); EndSliderEditIfReleased(slider); };
        slider.MouseDoubleClick += (_, e) => ResetSliderOnDoubleClick(slider, defaultValue, e);
        label.MouseLeftButtonDown += (_, e) => ResetSliderOnDoubleClick(slider, defaultValue, e);
        refreshControls.Add(() => RefreshGlobalSlider(slider, label, read, caption, name, suffix));
        globals.Children.Add(new StackPanel { Margin = new Thickness(0, 0, 12, 4), Children = { label, slider } });
    }

    /// <summary>The six bars after white, sampled by SampleBars, match 75% colour bars within rounding.</summary>
    private static bool ShowsColorBars(byte[] samples)
    {
        (int R, int G, int B)[] bars = [(1, 1, 0), (0, 1, 1), (0, 1, 0), (1, 0, 1), (1, 0, 0), (0, 0, 1)];
        static bool Near(byte value, int on) => Math.Abs(value - on * 191) <= 16;
        return samples.Length == 24 && bars.Select((bar, i) => Near(samples[i * 4 + 2], bar.R) && Near(samples[i * 4 + 1], bar.G) && Near(samples[i * 4], bar.B)).All(match => match);
    }

    private void CaptureTestImage(string name, FrameworkElement surface) => SaveScreenshot(testDirectory ?? Path.GetTempPath(), name, surface);
}

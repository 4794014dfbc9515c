using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

public partial class ScopePane
{
    /// <summary>Inspection keys held now, in the order they were pressed.</summary>
    private readonly List<Key> pictureInspectionKeys = [];
    private readonly DispatcherTimer formatTimer;
    private Point moveStartPosition;

    /// <summary>Sequence of the frame the view presented last; -1 before it drew one.</summary>
    internal long LastDrawnSequence => ScopeSnapshot.GetPresentedMetadata(view)?.Sequence ?? -1;

    internal ScopePane(InputSessionCoordinator sessions, IReadOnlyList<IScopeModule> modules, string moduleId,
        ProductEdition edition, LutPaneMode lutPaneMode)
    {
        this.sessions = sessions;
        this.edition = edition;
        this.lutPaneMode = lutPaneMode;
        ModuleId = moduleId;
        scopeModule = modules.FirstOrDefault(module => module.Id == moduleId)
            ?? throw new ArgumentException($"There is no scope module '{moduleId}'.", nameof(moduleId));
        InitializeComponent();
        // The pane itself takes the keyboard, so its inspection and shortcut keys reach it; the
        // focus frame shows which pane has it.
        Focusable = true;
        FocusVisualStyle = null;
        sonyControlInputs = [];
        view = scopeModule.CreateView(edition);
        ScopeTypeLabel.Text = scopeModule.DisplayName;
        ViewHost.Child = view is AudioScopeView ? resizePresenter = new AudioResizePresenter { Child = view.Element } : view.Element;
        PrimarySelectorHost.Content = view.PrimarySelector;
        if (view is IScopePaneOverlay overlay) PaneOverlayHost.Content = overlay.PaneOverlay;
        MoveGrip.SetResourceReference(Image.SourceProperty, "MoveGripIcon");

        settingsToolbar = new ScopeSettingsToolbar(view.OptionsElement, scopeModule.DisplayName);
        gpuSelector = new ComboBox
        {
            DisplayMemberPath = nameof(ScopeGpuOption.Name), SelectedValuePath = nameof(ScopeGpuOption.Id),
            ItemsSource = ScopeGpuSelection.Options(), SelectedValue = ScopeGpuSelection.GetAdapter(view.Element),
            MinWidth = 200, Margin = new Thickness(0, 4, 0, 0), ToolTip = "Graphics adapter that renders this scope"
        };
        gpuSelector.SelectionChanged += (_, _) => { if (gpuSelector.SelectedValue is string adapter) ScopeGpuSelection.SetAdapter(view.Element, adapter); };
        var options = new StackPanel();
        if (ScopeGpuSelection.IsSupported(view))
        {
            options.Children.Add(new TextBlock { Text = "GPU" });
            options.Children.Add(gpuSelector);
        }
        if (view is IAudioPlaybackScope audio) ConfigureAudioOutput(options, audio);
        OptionsHost.Content = options;

        // The audio track list sits beside the picture selector until a separate audio selector
        // takes it.
        SourceControls.Children.Remove(AudioTrackSelector);
        MainAudioTrackHost.Content = AudioTrackSelector;
        if (HasSeparateAudio) InitializeAudioSourceSelector();
        else AudioSourceControls.Visibility = Visibility.Collapsed;
        if (view is IComparisonScope comparison)
        {
            // A comparison shows both source selectors and its settings in its own toolbar.
            SecondSourceControls.Visibility = Visibility.Visible;
            SourceSelectors.Children.Remove(SourceControls);
            SourceSelectors.Children.Remove(SecondSourceControls);
            comparison.SetSourceControls(SourceControls, SecondSourceControls);
            comparison.SetScopeControls(settingsToolbar);
            comparison.InputColorsChanged += (first, second) => { FirstSourceLabel.Foreground = first; SecondSourceLabel.Foreground = second; };
        }
        else SettingsToolbarHost.Content = settingsToolbar;
        InitializeCameraToolbar();

        InputSelector.SelectionChanged += InputSelector_SelectionChanged;
        SecondInputSelector.SelectionChanged += SecondInput_Changed;
        AudioInputSelector.SelectionChanged += AudioInput_Changed;
        InputSelector.PreviewMouseLeftButtonDown += Input_PreviewMouseLeftButtonDown;
        InputSelector.CurrentSourceInvoked += source => { if (!disposed && !selectingInput && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) SelectInputForAllRequested?.Invoke(this, source.Id); };
        foreach (var (selector, readRoute) in new (SourceSelector, Func<InputRoute?>)[]
                 { (InputSelector, () => route), (SecondInputSelector, () => secondRoute), (AudioInputSelector, () => audioRoute) })
        {
            scopeTransport.Attach(selector, readRoute);
            selector.UseForAllRequested += source => SelectInputForAllRequested?.Invoke(this, source.Id);
            selector.AddFileRequested += () => FileSourceRequested?.Invoke(selector);
            selector.CanAddFiles = EditionPolicy.AllowsVideoFiles(edition);
        }

        pauseControl.Attach(FreezeButton);
        if (view is IScopeSelectionPause selectionPause) pauseControl.SetSelectionPause(selectionPause);
        pauseControl.Changed += () =>
        {
            view.SetDisplaySuspended(startupDisplayPending || updatesSuspended && outputImageUsers == 0 || frozen);
            (view as VideoPreviewView)?.SetLocalPicturePause(frozen);
            UpdatePowerRequest();
        };
        FreezeButton.Click += Freeze_Click;
        if (view is IScopeResumeRequest resumeRequest) resumeRequest.ResumeLiveRequested += ResumeLiveScope;
        if (view is IOptionalVideoSourceScope optionalSource) optionalSource.SourceRequirementChanged += SourceRequirement_Changed;
        if (view is ShotEvaluatorView shotEvaluator) shotEvaluator.SpeechConfigurationCloseRequested += () => OptionsPopup.IsOpen = false;
        if (view is IAutoHeightScope autoHeight) autoHeight.PreferredHeightChanged += () => ResizeToContentHeight(autoHeight);
        if (view is IFfmpegSetupScope ffmpegScope)
        {
            ffmpegScope.FfmpegSetupRequested += () => FfmpegSetupWindow.ShowFor(Window.GetWindow(this), "", null, false);
            ffmpegPreferenceChanged = executable => _ = ffmpegScope.RefreshFfmpegAsync();
            FfmpegSetupWindow.ExecutableApplied += ffmpegPreferenceChanged;
        }

        var shortcuts = new ScopeShortcutToolTip();
        shortcuts.Refresh = () => shortcuts.Present(ScopeTypeLabel.Text, ScopeShortcutToolTip.Shortcuts(view, ModuleId, edition));
        ScopeShortcutToolTip.Attach(InfoButton, shortcuts);
        ThreeDimensionalWaveformButton.Visibility = ModuleId switch
        {
            "video" => EditionPolicy.AllowsScope(edition, "3d-picture"),
            "histogram" => EditionPolicy.AllowsScope(edition, "3d-histogram"),
            "waveform" => EditionPolicy.AllowsScope(edition, "3d-waveform"),
            _ => false
        } ? Visibility.Visible : Visibility.Collapsed;
        ShotEvaluatorButton.Visibility = ModuleId == "video" && EditionPolicy.AllowsScope(edition, "shot-evaluator") ? Visibility.Visible : Visibility.Collapsed;
        PictureButton.Visibility = ModuleId == "shot-evaluator" && EditionPolicy.AllowsScope(edition, "video") ? Visibility.Visible : Visibility.Collapsed;
        AskAiButton.Visibility = EditionPolicy.AllowsAiFeedback(edition) ? Visibility.Visible : Visibility.Collapsed;
        // Shot review is offered by UpdateShotReviewButton once AI settings are known.
        ReviewShotButton.Visibility = Visibility.Collapsed;

        PreviewKeyDown += Pane_CopyKeyDown;
        KeyDown += Pane_ShortcutKeyDown;
        PreviewKeyUp += Pane_InspectionKeyUp;
        GotKeyboardFocus += (_, _) => { FocusChrome.Visibility = IsKeyboardFocused && !fullScreen ? Visibility.Visible : Visibility.Collapsed; UpdatePictureInspection(); };
        LostKeyboardFocus += (_, _) => { FocusChrome.Visibility = IsKeyboardFocused && !fullScreen ? Visibility.Visible : Visibility.Collapsed; UpdatePictureInspection(); };
        PaneHeader.ContextMenu = CreateScopeContextMenu();
        InitializePictureHoverHints();

        formatTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(500) };
        formatTimer.Tick += (_, _) => { UpdateFormatReadout(); UpdateCompliance(); };
        Loaded += (_, _) =>
        {
            AttachPictureInspectionWindow();
            if (!updatesSuspended && !disposed) formatTimer.Start();
            UpdatePowerRequest();
        };
        Unloaded += (_, _) =>
        {
            DetachPictureInspectionWindow();
            formatTimer.Stop();
            ResetPictureInspection();
            UpdatePowerRequest();
        };

        SetDetachedChrome(false);
        SetMaximized(false);
        ApplyMinimalUi();
        RefreshPauseSources();
        UpdateCameraControls(null);
    }
}

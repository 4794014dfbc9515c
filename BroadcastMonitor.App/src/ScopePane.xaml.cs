/*
 * Handles part of the scope pane: command entries in the input selectors, AI shot review and
 * questions, reference captures, and the separate audio source. When a selector's command entry is
 * picked, the code puts the selector back to its previous item while refreshingInputs is set, then
 * raises the request later through the dispatcher. The AI handlers capture the current output
 * picture and pass it to a review pane or an AI client, with flags that stop runs from
 * overlapping. Audio choices go from SetAudioInputs or AudioInput_Changed into
 * SwitchAudioInputAsync, where a version counter throws away route acquisitions that are out of
 * date.
 */
using BroadcastMonitor.Core;
using BroadcastMonitor.Core.Switching;
using BroadcastMonitor.Scopes;
using NAudio.Utils;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Threading;

namespace BroadcastMonitor.App;

public partial class ScopePane : UserControl, IAsyncDisposable
{
    /// <summary>
    /// Supplies the current AI settings on each read. It is assigned through ReadAiSettings, which
    /// also resets the throttle on the review button.
    /// </summary>
    private Func<AiSettings>? readAiSettings;
    private bool capturingAi;
    private AiShotReviewPane? shotReview;
    /// <summary>
    /// Earliest UTC time at which UpdateShotReviewButton will check the configuration again.
    /// DateTime.MinValue forces the next call to run.
    /// </summary>
    private DateTime nextAiConfigurationCheck;
    private bool reviewingShot;
    private InputRoute? audioRoute;
    /// <summary>
    /// Incremented on every audio switch. Code that resumes after an await compares its copy with
    /// this value to tell whether a newer switch has replaced it.
    /// </summary>
    private int audioRouteVersion;
    /// <summary>
    /// Audio id the user chose. It is kept even when that source is missing, so SetAudioInputs can
    /// show it as an unavailable placeholder.
    /// </summary>
    private string? preferredAudioInputId;
    private string? audioRouteError;
    private bool audioConnecting;
    private bool restoringConfiguration;
    private SharedFrameSource? displayedAudioSource;
    /// <summary>
    /// Set while code fills the track selector, so AudioTrack_Changed does not push that selection
    /// back into the route.
    /// </summary>
    private bool updatingAudioTrack;
    /// <summary>
    /// Records that BeginExampleListening turned listening on, so EndExampleListening turns off
    /// only listening that this pane started.
    /// </summary>
    private bool exampleStartedListening;
    private InputRoute? autoWhiteBalanceRoute;
    private string cameraControlsSource = "Route selected";
    private string cameraControlsDock = "Top";
    private string? displayedCameraDock;
    private string cameraControlsOrientation = "horizontal";
    private string? displayedCameraOrientation;
    private IReadOnlyList<VideoInputDescriptor>? sonyControlInputs;
    private string? requestedCameraControlId;
    private int cameraControlRouteVersion;
    private InputRoute? independentCameraRoute;
    private InputRoute? displayedCameraRoute;
    private Window? floatingCameraControls;
    private CameraControlPane? displayedCameraPane;
    private ToggleButton? cameraControlButton;
    private ToggleButton? secondCameraControlButton;

    private bool copyingScope;
    private readonly SignalComplianceHistory compliance = new();
    private bool complianceChecksEnabled;
    private readonly List<IDisposable> complianceSubscriptions = [];
    private string? complianceAssignment;
    private int complianceStreams;
    private SignalComplianceWindow? complianceWindow;
    private (InputRoute Primary, InputRoute? Second, InputRoute? Audio, bool DifferentialAudio) complianceRoutes;
    private bool complianceKeyHeld;
    private bool complianceHovered;

    /// <summary>
    /// Default values keyed by setting name. Every value is a string, and booleans use
    /// bool.TrueString or bool.FalseString.
    /// </summary>
    private readonly Dictionary<string, string> factorySettings = new()
    {
        ["pane.status-visible"] = bool.FalseString,
        ["waveform.mode"] = "luma-rgb",
        ["vector.limits"] = bool.FalseString,
        ["vector.layers"] = "lines,dots",
        ["vector.intensity-percent"] = "100",
        ["histogram.mode"] = "rgb",
        ["histogram.widths"] = "camera-rec709",
        ["histogram.zebra-threshold"] = "99",
        ["histogram.zebra-mode"] = "clip+ire",
        ["histogram.ire-enabled"] = bool.TrueString,
        ["histogram.ire-percent"] = "100",
        ["histogram.ire-red-percent"] = "100",
        ["histogram.ire-green-percent"] = "70",
        ["histogram.ire-blue-percent"] = "40",
        ["histogram.ire-yellow-percent"] = "90",
        ["audio.monitoring"] = "Manual",
        ["audio.panel-width"] = "280",
        ["audio.stream-order"] = "StereoLeftRight",
        ["audio.volume"] = "100",
    };
    private bool statusPaneVisible;
    private readonly Dictionary<string, RememberedZenvarex> rememberedZenvarex = new();
    private bool preservingZenvarexSelection;
    private VideoInputDescriptor? zenvarexFallback;

    private readonly LutPaneMode lutPaneMode;
    private SharedFrameSource? lutPresentation;
    private SharedFrameSource? lutParent;
    private InputRoute? lutScopeRoute;
    private bool savingImage;
    private readonly PictureInspectionLock pictureInspectionLock = new();
    private readonly ComparisonSourceInspectionKeys comparisonInspectionKeys = new();
    private bool picturePanHeld;
    private bool vectorCenterHeld;
    private bool fullScreen;
    private readonly ScopeInspectionModifiers inspectionModifiers = new();
    private readonly ExternalInspectionHold externalInspection = new();
    private Window? pictureInspectionWindow;
    private SourceTallyService? sourceTally;
    private Func<bool>? tallyAllowed;
    private PaneTallyBorder? paneTallyBorder;
    private OutputSourcePresenter? outputSourcePresenter;
    private Func<string, SwitcherOutputSelection, CancellationToken, Task>? selectOutputSource;
    private Func<string, string?>? outputRoutingProtection;
    private const string OutputDisplaySetting = "paneOutputSourceDisplay";
    private OutputSourceDisplayMode? outputSourceDisplay;
    private string? customTitle;
    private UIElement? titleLabel;
    private UIElement[] titleActions = [];
    private bool prioritizedInput;
    private double inputWidth;
    private double inputMinimumWidth;
    private double sourceMinimumWidth;
    private double selectorsMinimumWidth;

    private readonly InputSessionCoordinator sessions;
    private InputRoute? route;
    private bool primaryConnecting;
    private bool primaryRouteFaulted;
    private string? primaryPendingInputId;
    private InputRoute? secondRoute;
    private string? preferredSecondInputId;
    private int secondRouteVersion;
    private string? secondRouteError;
    private bool secondConnecting;
    private string? routeLabel;
    private readonly IScopeView view;
    private readonly IScopeModule scopeModule;

    private Action<string>? ffmpegPreferenceChanged;
    private ScopeInfoWindow? infoWindow;
    private string? preferredInputId;
    private bool selectingInput;
    private bool refreshingInputs;
    private int routeVersion;
    private bool disposed;
    private readonly ScopePowerRequest powerRequest = new();
    /// <summary>
    /// Id of the selector entry that stands for the add-cropped-source command rather than a real
    /// input. HandleCroppedCommand checks the selection against it.
    /// </summary>
    internal const string AddCroppedSourceId = "crop-command:add";
    private bool updatesSuspended;
    private bool startupDisplayPending;
    private UIElement? startupDisplay;
    private int outputImageUsers;
    private readonly ScopePauseControl pauseControl = new();
    private bool maximized;
    private bool minimalUi;
    private bool localMinimalUi;
    private bool applicationMinimalUi;
    private bool viewUnavailable;
    private ScopePane[] splitterPanes = [];
    private ScopePane[]? resizingPanes;
    private AudioResizePresenter? resizePresenter;
    private PaneSplitter splitter = null!;
    private double splitterHorizontal;
    private double splitterVertical;
    private readonly ComboBox gpuSelector;
    private readonly ScopeSettingsToolbar settingsToolbar;
    private readonly ProductEdition edition;
    private readonly ScopeTransportPopup scopeTransport = new();
    private bool secondUnavailable;
    private string? loggedFormat;
    private string? loggedMethod;
    private string? loggedFormatSession;
    private string? loggedStatusSession;
    private VideoInputState? loggedInputState;

    /// <summary>
    /// Returns false for any ordinary selection so the caller carries on. For the command entry it
    /// puts back the item the change removed, or null when there are no change args, and returns
    /// true.
    /// </summary>
    private bool HandleCroppedCommand(ComboBox selector, SelectionChangedEventArgs? change, bool second)
    {
        if ((selector.SelectedItem as VideoInputDescriptor)?.Id != AddCroppedSourceId)
        {
            return false;
        }
        // While this is set, selection handlers that check refreshingInputs ignore the reselection
        // made in code. The finally clears it even if setting the item throws.
        refreshingInputs = true;
        try
        {
            selector.SelectedItem = change?.RemovedItems.OfType<VideoInputDescriptor>().FirstOrDefault();
        }
        finally
        {
            refreshingInputs = false;
        }
        // BeginInvoke raises the request after the current selection-change event has finished,
        // not inside it.
        _ = Dispatcher.BeginInvoke(() => CroppedSourceRequested?.Invoke(null, second));
        return true;
    }

    /// <summary>
    /// The primary input goes through SelectInput. The secondary input is matched by id among the
    /// second selector's items, and the selection becomes null when no item matches.
    /// </summary>
    internal void SelectCroppedInput(string id, bool second)
    {
        if (!second)
        {
            SelectInput(id);
            return;
        }
        IEnumerable<VideoInputDescriptor>? inputs = SecondInputSelector.ItemsSource as IEnumerable<VideoInputDescriptor>;
        if (inputs != null)
        {
            SecondInputSelector.SelectedItem = inputs.FirstOrDefault(item => item.Id == id);
        }
    }

    /// <summary>
    /// Returns null when the scope does not need a video source. The secondary id is given only for
    /// comparison scopes, and only when the descriptor has video.
    /// </summary>
    internal string? ThumbnailInputId(bool secondary)
    {
        if (view is IOptionalVideoSourceScope optional && !optional.RequiresVideoSource)
        {
            return null;
        }
        // For example, secondary=true on a scope that is not a comparison scope gives a null
        // descriptor, so the method returns null. When secondary is false the primary route is
        // always used.
        VideoInputDescriptor? source = (secondary ? view is IComparisonScope ? secondRoute : null : route)?.Descriptor;
        return source is { HasVideo: true } ? source.Id : null;
    }

    internal event Action<bool>? SonyCameraRequested;

    /// <summary>
    /// Works like HandleCroppedCommand, but for the camera-add command entry. The event carries
    /// only the flag that says which selector asked.
    /// </summary>
    private bool HandleSonyCommand(ComboBox selector, SelectionChangedEventArgs? change, bool second)
    {
        if (selector.SelectedItem is not VideoInputDescriptor descriptor || descriptor.Id != "sony-command:add")
        {
            return false;
        }
        refreshingInputs = true;
        try
        {
            selector.SelectedItem = change?.RemovedItems.OfType<VideoInputDescriptor>().FirstOrDefault();
        }
        finally
        {
            refreshingInputs = false;
        }
        _ = Dispatcher.BeginInvoke(() => SonyCameraRequested?.Invoke(second));
        return true;
    }

    /// <summary>
    /// Adds nothing unless the edition allows reference frames. Both items stay disabled until
    /// there is an output source.
    /// </summary>
    private void AddCaptureReferenceCommand(ContextMenu menu)
    {
        if (!EditionPolicy.AllowsReferenceFrames(edition)) return;
        var item = new MenuItem { Header = "Capture Reference", IsEnabled = OutputSource != null };
        item.Click += CaptureReference_Click;
        menu.Items.Add(item);
        var referenceFrame = new MenuItem { Header = "Capture Reference Frame", IsEnabled = OutputSource != null };
        referenceFrame.Click += ReferenceFramesButton_Click;
        menu.Items.Add(referenceFrame);
    }

    /// <summary>
    /// Needs output with video. The reference is stored only if the window returns true, and it is
    /// keyed by parts of the current route's descriptor, which are all null when there is no route.
    /// The label then falls back to the module id.
    /// </summary>
    private async void CaptureReference_Click(object? sender, RoutedEventArgs e)
    {
        if (OutputSource is not { HasVideo: true } outputSource) return;
        var label = route?.Descriptor.DisplayName ?? ModuleId;
        var capture = SourceReferenceCapture.ForOutput(outputSource, ModuleId);
        if (!await SourceReferenceWindow.ShowAsync(Window.GetWindow(this), label, capture)) return;
        SourceReferenceStore.Set(
            route?.Descriptor.ProviderId,
            route?.Descriptor.DeviceId,
            route?.Descriptor.Id,
            route?.Descriptor.Identity?.Stable,
            route?.Descriptor.Identity?.Route,
            SourceReferenceIntent.ForModule(ModuleId),
            label,
            capture.Image);
    }

    /// <summary>
    /// The setter resets the throttle time to MinValue, so the button refresh runs at once instead
    /// of waiting up to 2 s.
    /// </summary>
    internal Func<AiSettings>? ReadAiSettings
    {
        get => readAiSettings;
        set { readAiSettings = value; nextAiConfigurationCheck = DateTime.MinValue; UpdateShotReviewButton(); }
    }
    internal Action? OpenAiSetup { get; set; }

    /// <summary>
    /// Runs only for the video module outside LUT scope mode, and at most once every 2 s. For
    /// example, a call at t=0 runs, one at t=1.5 s returns early, and one at t=2.1 s runs.
    /// </summary>
    private void UpdateShotReviewButton()
    {
        if (ModuleId != "video" || lutPaneMode is LutPaneMode.Scope || disposed || DateTime.UtcNow < nextAiConfigurationCheck) return;
        nextAiConfigurationCheck = DateTime.UtcNow.AddSeconds(2);
        // Both the pane's own edition and the licensed application edition must allow AI feedback.
        var editionAllows = EditionPolicy.AllowsAiFeedback(edition) && EditionPolicy.AllowsAiFeedback(AppLicensing.Edition);
        ReviewShotButton.Visibility = editionAllows ? Visibility.Visible : Visibility.Collapsed;
        var configured = editionAllows && AiShotReview.IsConfigured(ReadAiSettings!.Invoke(), new AiCredentialStore());
        ReviewShotButton.IsEnabled = configured && !reviewingShot;
        ReviewShotButton.ToolTip = configured
            ? "Review shot with AI: sends the current picture and context to your configured provider for technical and artistic recommendations. API charges may apply."
            : "Configure AI in App settings → AI setup to review this shot";
        // When AI feedback is not allowed, the review pane is disposed and its host cleared. If it
        // is allowed again later, ReviewShot_Click creates a new pane through ??=.
        if (!editionAllows)
        {
            shotReview?.Dispose();
            shotReview = null;
            ShotReviewHost.Content = null;
            ShotReviewHost.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// reviewingShot blocks re-entry while a capture is running. Without video, or with AI
    /// disabled, the handler only refreshes the button state.
    /// </summary>
    private async void ReviewShot_Click(object? sender, RoutedEventArgs e)
    {
        if (reviewingShot) return;
        if (OutputSource is not { HasVideo: true } || !ReadAiSettings!().Enabled)
        {
            UpdateShotReviewButton();
            return;
        }
        reviewingShot = true;
        ReviewShotButton.IsEnabled = false;
        ReviewShotButton.Opacity = .7;
        try
        {
            var capture = await CaptureForAiAsync(InputId ?? "input", route?.Descriptor.DisplayName ?? ModuleId);
            // The review pane is created once and reused; closing only hides it, so a later review
            // reuses the same instance. Ask Again captures the current shot through this handler.
            shotReview ??= new AiShotReviewPane(null, () => ReviewShot_Click(this, new RoutedEventArgs())) { CloseRequested = (_, _) => { ShotReviewHost.Visibility = Visibility.Collapsed; ShotReviewHost.Content = null; } };
            // Show receives a fresh settings read and the scope view along with the capture.
            shotReview.Show(capture, ReadAiSettings!(), view);
            ShotReviewHost.Content = shotReview;
            ShotReviewHost.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            // Capture failures are logged and reported to the user. The finally block then
            // restores the button.
            DiagnosticLog.Write("AI", $"shot review capture failed: {ex.Message}");
            MessageBox.Show($"No picture has been received from this source to review.\n\n{ex.Message}", AppIdentity.ProductName, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally
        {
            reviewingShot = false;
            ReviewShotButton.Opacity = 1;
            UpdateShotReviewButton();
        }
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the confirmation dialog appears only when the
    /// earlier checks pass and the settings require confirmation. Cancelling it returns without any
    /// capture.
    /// </summary>
    private async void AskAi_Click(object? sender, RoutedEventArgs e)
    {
        AiSettings settings = ReadAiSettings!();
        if (OutputSource is not { HasVideo: true } || capturingAi || !settings.Enabled ||
            settings.RequireConfirmationForScreenshots && MessageBox.Show(
                "This scope can send its current picture and instrument state to your configured AI provider. Continue?",
                AppIdentity.ProductName, MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return;
        }
        capturingAi = true;
        AskAiButton.IsEnabled = false;
        AskAiButton.Opacity = .7;
        // The limiter uses the UTC clock and the per-minute cap from settings. TryAcquire runs
        // before the capture, and Commit runs only after an answer arrives, so a failed capture or
        // request never reaches Commit.
        AiRateLimiter limiter = new(() => DateTime.UtcNow, settings.MaxRequestsPerMinute);
        try
        {
            if (!limiter.TryAcquire()) throw new AiException("The AI request rate limit was reached. Wait a minute, then try again.");
            var capture = await CaptureForAiAsync(InputId ?? "input", route?.Descriptor.DisplayName ?? ModuleId);
            using HttpClient client = new() { Timeout = TimeSpan.FromSeconds(settings.RequestTimeoutSeconds) };
            var answer = await new AiClient(client, new AiCredentialStore()).CompleteAsync(settings, $"Answer the scope operator's question directly in English. Do not invent unseen signal values. Active scope: {ModuleId}.", AiShotReview.Question($"Answer directly: {ScopeAi.SuggestedQuestion}", capture!), capture!);
            limiter.Commit();
            MessageBox.Show(answer, AppIdentity.ProductName, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write("AI", $"assistant request failed: {ex.Message}");
            MessageBox.Show($"Ask AI could not answer using this source image.\n\n{ex.Message}", AppIdentity.ProductName, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Clears the capture flag and restores opacity on both success and failure, then
            // refreshes the review button.
            capturingAi = false;
            AskAiButton.Opacity = 1;
            UpdateShotReviewButton();
        }
    }

    /// <summary>
    /// Stops listening only if BeginExampleListening started it and the next source is not from the
    /// example-audio provider.
    /// </summary>
    private void EndExampleListening(VideoInputDescriptor? next)
    {
        if (!exampleStartedListening || next?.ProviderId == "example-audio") return;
        exampleStartedListening = false;
        if (view is AudioScopeView audioView) audioView.IsListening = false;
    }

    /// <summary>
    /// Acts only on user selections from the example-audio provider in an audio view that is not
    /// already listening. Listening the user had already turned on is therefore never marked as
    /// started here.
    /// </summary>
    private void BeginExampleListening(VideoInputDescriptor? selected, bool userSelected)
    {
        if (!userSelected || selected?.ProviderId != "example-audio" ||
            view is not AudioScopeView audioView || audioView.IsListening) return;
        audioView.IsListening = true;
        exampleStartedListening = true;
    }
    /// <summary>
    /// Uses the separate audio route when separate audio is on, the primary route when the module
    /// is audio, and otherwise null.
    /// </summary>
    private InputRoute? AudioTrackRoute => HasSeparateAudio ? audioRoute : ModuleId == "audio" ? route : null;

    /// <summary>
    /// Ignored while updatingAudioTrack is set. The index is checked against the track count
    /// because it is -1 when nothing is selected.
    /// </summary>
    private void AudioTrack_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (AudioTrackRoute?.AudioTrackSelection is not { } selection) return;
        int index = AudioTrackSelector.SelectedIndex;
        if (!updatingAudioTrack && index >= 0 && index < selection.AudioTracks.Count) selection.SelectAudioTrack(index);
    }

    /// <summary>
    /// The selector shows only when there is more than one track and, for separate audio, the view
    /// wants its selector shown. For example, two tracks with track 1 selected give a visible
    /// selector at index 1.
    /// </summary>
    private void UpdateAudioTracks()
    {
        IAudioTrackSelection? selection = AudioTrackRoute?.AudioTrackSelection;
        updatingAudioTrack = true;
        try
        {
            AudioTrackSelector.Visibility = selection is { AudioTracks.Count: > 1 } &&
                                            (!HasSeparateAudio || ((ISeparateAudioScope)view).ShowAudioSelector) ? Visibility.Visible : Visibility.Collapsed;
            // ItemsSource is replaced only when the track list is a different instance, so the
            // combo box is not rebuilt on every refresh.
            if (!ReferenceEquals(AudioTrackSelector.ItemsSource, selection?.AudioTracks)) AudioTrackSelector.ItemsSource = selection?.AudioTracks;
            AudioTrackSelector.SelectedIndex = selection?.SelectedAudioTrack ?? -1;
        }
        finally { updatingAudioTrack = false; }
    }

    /// <summary>
    /// LUT scope panes never use separate audio, even when the view supports it.
    /// </summary>
    private bool HasSeparateAudio => lutPaneMode is not LutPaneMode.Scope && view is ISeparateAudioScope { SupportsSeparateAudio: true };

    /// <summary>
    /// Null when nothing is selected or when the no-audio entry is selected.
    /// </summary>
    internal string? AudioInputId => (AudioInputSelector.SelectedItem as VideoInputDescriptor)?.Id is { } id && id != NoAudio.Id ? id : null;

    /// <summary>
    /// Moves the track selector into the separate audio host, labels the first selector "Video",
    /// and subscribes to visibility changes. The view starts with no audio source.
    /// </summary>
    private void InitializeAudioSourceSelector()
    {
        if (!HasSeparateAudio) return;
        MainAudioTrackHost.Content = null;
        SeparateAudioTrackHost.Content = AudioTrackSelector;
        FirstSourceLabel.Text = "Video";
        FirstSourceLabel.ClearValue(TextBlock.ForegroundProperty);
        FirstSourceLabel.Visibility = Visibility.Visible;
        ((ISeparateAudioScope)view).AudioSelectorVisibilityChanged += UpdateAudioSelectorVisibility;
        UpdateAudioSelectorVisibility();
        InputSelector.ToolTip = "Video source · Shift+select: use in all scopes";
        System.Windows.Automation.AutomationProperties.SetName(InputSelector, "Video source");
        ((ISeparateAudioScope)view).SetAudioSource(null);
    }

    private void UpdateAudioSelectorVisibility()
    {
        UpdateAudioTracks();
        AudioSourceControls.Visibility = ((ISeparateAudioScope)view).ShowAudioSelector ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The wanted id is the stored preference, or the current selection if there is none. If it is
    /// not among the inputs but has a colon after at least one character, an unavailable
    /// placeholder is built by splitting at the first colon. For example, "x:y:z" becomes "x" and
    /// "y:z".
    /// </summary>
    private void SetAudioInputs(
        IReadOnlyList<VideoInputDescriptor> inputs,
        Func<VideoInputDescriptor, bool>? isVisible,
        bool updateChoicesOnly)
    {
        VideoInputDescriptor? selected = AudioInputSelector.SelectedItem as VideoInputDescriptor;
        string? desired = preferredAudioInputId ?? selected?.Id;
        selected ??= inputs.FirstOrDefault(input => input.Id == desired);
        if (selected == null && desired != null && desired != NoAudio.Id)
        {
            int separator = desired.IndexOf(':');
            if (separator > 0)
            {
                selected = new VideoInputDescriptor(
                    desired[..separator],
                    desired[(separator + 1)..],
                    "Unavailable audio source",
                    [])
                {
                    HasVideo = false,
                    HasAudio = true,
                    IsCompatible = false,
                    CompatibilityReason = "This audio source is currently unavailable"
                };
            }
        }

        // The list always starts with the no-audio entry, followed by inputs that have audio and
        // pass the filter (a null filter passes all). A selected source that is missing from the
        // list is appended so it stays visible.
        List<VideoInputDescriptor> items = [NoAudio, ..inputs.Where(input => input.HasAudio && (isVisible?.Invoke(input) ?? true))];
        if (selected != null && selected.Id != NoAudio.Id && items.All(input => input.Id != selected.Id)) items.Add(selected);
        refreshingInputs = true;
        try
        {
            AudioInputSelector.ItemsSource = items;
            // Selection falls back in order: the wanted id, then the video input's id for attached
            // audio, then the no-audio entry.
            AudioInputSelector.SelectedItem = items.FirstOrDefault(input => input.Id == desired)
                                              ?? items.FirstOrDefault(input => input.Id == InputId)
                                              ?? NoAudio;
        }
        finally
        {
            refreshingInputs = false;
        }
        // Unless only the choices are being updated, a switch happens when there is no route, the
        // selection changed, or the route is faulted or stopped. The null sender marks the call as
        // coming from code.
        if (!updateChoicesOnly && (audioRoute == null || selected?.Id != (AudioInputSelector.SelectedItem as VideoInputDescriptor)?.Id ||
                                   audioRoute.Status.State is VideoInputState.Faulted or VideoInputState.Stopped))
            AudioInput_Changed(null!, null!);
    }

    /// <summary>
    /// When the selected video input carries audio and the same id is in the audio list, it becomes
    /// both the preference and the selection. That raises AudioInput_Changed unless
    /// refreshingInputs is set.
    /// </summary>
    private void SelectAttachedAudio()
    {
        if (InputSelector.SelectedItem is not VideoInputDescriptor { HasAudio: true } video ||
            AudioInputSelector.ItemsSource is not IEnumerable<VideoInputDescriptor> inputs ||
            inputs.FirstOrDefault(input => input.Id == video.Id) is not { } attached) return;
        preferredAudioInputId = attached.Id;
        AudioInputSelector.SelectedItem = attached;
    }

    /// <summary>
    /// A null sender means a call from code. Such calls skip the Zenvarex observation, the
    /// SourceUsed event and the preference update. SourceUsed is also suppressed while a
    /// configuration is being restored.
    /// </summary>
    private async void AudioInput_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!HasSeparateAudio || refreshingInputs || disposed) return;
        if (AudioInputId != null && !ValidateSelection(AudioInputSelector, e)) return;
        if (sender != null)
        {
            ObserveZenvarexSelection("audio", AudioInputSelector.SelectedItem as VideoInputDescriptor);
        }
        if (!restoringConfiguration && sender != null && AudioInputSelector.SelectedItem is VideoInputDescriptor selected) SourceUsed?.Invoke(selected);
        if (sender != null) preferredAudioInputId = (AudioInputSelector.SelectedItem as VideoInputDescriptor)?.Id;
        await SwitchAudioInputAsync();
    }

    /// <summary>
    /// Each call takes a new version number. For example, picking A and then quickly B gives
    /// versions 1 and 2. When A's acquisition finishes, 1 no longer matches 2, so A's route is
    /// disposed and B's result is kept.
    /// </summary>
    private async Task SwitchAudioInputAsync()
    {
        int version = Interlocked.Increment(ref audioRouteVersion);
        scopeTransport.CloseFor(AudioInputSelector);
        // The old route is detached before any await, so status shows connecting rather than the
        // retired source. It is released before the new one is acquired.
        InputRoute? retired = audioRoute;
        audioRoute = null;
        audioRouteError = null;
        audioConnecting = AudioInputId != null;
        UpdateAudioStatus();
        if (retired != null) retired.StatusChanged -= AudioRoute_StatusChanged;
        try
        {
            await InputRouteSwitch.ReleaseAsync(retired);
            // After each await, the switch stops if the pane was disposed, a newer switch began,
            // or audio was set to none.
            if (disposed || version != audioRouteVersion || AudioInputId == null ||
                AudioInputSelector.SelectedItem is not VideoInputDescriptor descriptor) return;
            InputRoute candidate = await sessions.AcquireAsync(descriptor);
            if (disposed || version != audioRouteVersion)
            {
                await candidate.DisposeAsync();
                return;
            }
            audioRoute = candidate;
            candidate.StatusChanged += AudioRoute_StatusChanged;
        }
        catch (Exception error)
        {
            // An error is recorded only for the current switch, so a failure from an older one
            // cannot overwrite the status of a newer one.
            if (!disposed && version == audioRouteVersion) audioRouteError = error.Message;
        }
        finally
        {
            // Only the latest switch clears the connecting state. An older switch that finishes
            // late therefore cannot end the connecting display of a newer one.
            if (!disposed && version == audioRouteVersion)
            {
                audioConnecting = false;
                UpdateAudioStatus();
            }
        }
    }
}

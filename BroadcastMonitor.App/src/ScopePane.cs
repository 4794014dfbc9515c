/*
 * Keeps a scope pane's audio and camera side in step with its routes. It echoes the audio route's
 * status, lets the user pick the audio output device, and wires Sony auto white balance into
 * scopes that support it. It builds the camera-controls toolbar, menu and pane, either docked or
 * floating, and handles copying the scope to the clipboard and switching compliance checks. The
 * string cameraControlsSource holds the camera-controls choice: "primary", "second", a saved Sony
 * camera id, or "" for hidden. The toolbar, the menu and UpdateCameraControls all read it. The
 * version counters and the disposed flag let late async continuations see that they are stale and
 * drop their results.
 */
using Diagnostics = System.Diagnostics;
using IO = System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;
using Chrome = System.Windows.Shell.WindowChrome;
using Dock = System.Windows.Controls.Dock;
using Orientation = System.Windows.Controls.Orientation;
using SysPath = System.IO.Path;

namespace BroadcastMonitor.App;

/// <summary>An independently connected monitoring scope.</summary>
public partial class ScopePane : UserControl, IAsyncDisposable
{
    /// <summary>Echo the audio source reported by the hardware. May be fired on an arbitrary thread.</summary>
    void AudioRoute_StatusChanged(VideoInputStatus status)
    {
        // The version is read on the caller's thread before dispatching, so if audioRouteVersion
        // changes before the UI thread runs the callback, this stale echo is dropped instead of
        // repainting a newer route's status.
        int version = Volatile.Read(ref audioRouteVersion);
        Dispatcher.InvokeAsync(() =>
        {
            if (!disposed && version == audioRouteVersion)
                UpdateAudioStatus();
        });
    }
    /// <summary>
    /// The input label and track list are refreshed for every scope; source hand-off, tooltip and
    /// the configure button only apply to scopes with separate audio.
    /// </summary>
    void UpdateAudioStatus()
    {
        AudioInputSelector.RefreshCurrentLabel(audioRoute);
        UpdateAudioTracks();
        if (!HasSeparateAudio) return;
        var source = OutputAudioSource;
        // The scope is given a new audio source only when the source object changes, not on every
        // status echo.
        if (!ReferenceEquals(source, displayedAudioSource))
        {
            displayedAudioSource = source;
            ((ISeparateAudioScope)view).SetAudioSource(source);
        }
        // With no route the text tells apart a pending connection, a recorded error and plain
        // absence; with a route it shows the route's mapped state.
        var state = audioRoute is null
            ? (audioConnecting ? "Audio: connecting" : audioRouteError is null ? "Audio: none" : "Audio: fault")
            : "Audio: " + ScopeStatusPresentation.State(audioRoute.Status.State);
        // Tooltip precedence is the recorded route error, then the route's own status message,
        // then the short state text.
        AudioInputSelector.ToolTip = audioRouteError ?? audioRoute?.Status.Message ?? state;
        // Audio has inputs of its own: track setup is the audio signal's
        // business, configurable from the audio input's (i) as well as the
        // picture's.
        AudioSourceConfigurationButton.IsEnabled = audioRoute?.CanConfigure == true;
        UpdatePowerRequest();
    }
    void AudioSourceConfiguration_Click(object sender, RoutedEventArgs e)
    {
        // Guards against a click arriving after disposal or after the route lost its configuration
        // support.
        if (disposed || audioRoute?.CanConfigure != true) return;
        if (AudioInputSelector.SelectedItem is not VideoInputDescriptor descriptor) return;
        // ShowDialog is modal and owned by the pane's window, so this handler blocks until the
        // dialog closes.
        new SourceConfigurationDialog(audioRoute, descriptor.DisplayName, System.Windows.Clipboard.SetText, edition, null, null, null, null, SaveInputDefaults) { Owner = Window.GetWindow(this) }.ShowDialog();
    }
    void ConfigureAudioOutput(StackPanel options, IAudioPlaybackScope audio)
    {
        // Items are AudioOutputOption values: the list shows Name, and SelectedValue carries the
        // device Id, where "" means system default.
        var selector = new ComboBox { DisplayMemberPath = "Name", SelectedValuePath = "Id", MinWidth = 200, MaxWidth = 360, Margin = new Thickness(0, 4, 0, 0) };
        AutomationProperties.SetName(selector, "Audio output");
        options.Children.Add(new TextBlock { Text = "Audio output", Margin = new Thickness(0, 2, 0, 0) });
        options.Children.Add(selector);
        // Every selection change writes the chosen id straight into the playback scope; no
        // separate apply step exists.
        selector.SelectionChanged += (_, _) => audio.AudioOutputDevice = (string)selector.SelectedValue;
        // Endpoints are enumerated again each time the options popup opens, so devices plugged in
        // since the last opening appear.
        OptionsPopup.Opened += (_, _) =>
        {
            var outputs = AudioOutputs();
            if (!string.Equals(selector.ItemsSource as string, audio.AudioOutputDevice, StringComparison.OrdinalIgnoreCase))
                selector.ItemsSource = outputs;
            // The selector is moved to the scope's current device only when it differs, ignoring
            // case, so reopening does not fire a redundant SelectionChanged.
            if (!string.Equals((string?)selector.SelectedValue, audio.AudioOutputDevice, StringComparison.OrdinalIgnoreCase))
                selector.SelectedValue = audio.AudioOutputDevice;
        };
    }
    /// <summary>The system default output, then every active playback endpoint by its Windows id.</summary>
    static AudioOutputOption[] AudioOutputs()
    {
        // The collection expression builds the whole array before the method returns, so disposing
        // the enumerator afterwards does not cut off the device list.
        using var devices = new NAudio.CoreAudioApi.MMDeviceEnumerator();
        return [new("", "System default"), .. devices.EnumerateAudioEndPoints(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.DeviceState.Active)
            .Select(device => new AudioOutputOption(device.ID, device.FriendlyName))];
    }
    /// <summary>
    /// Only scopes implementing IScopeWhiteBalanceRequest take part. The target route is kept only
    /// when the pane is live, the edition allows it, the provider is "sony" and the route exposes
    /// camera control; otherwise it is null.
    /// </summary>
    void UpdateAutoWhiteBalance(InputRoute? input)
    {
        if (view is not IScopeWhiteBalanceRequest request)
            return;
        var next = disposed || !EditionPolicy.AllowsAutoWhiteBalance(edition) ||
                   (input?.Descriptor.ProviderId != "sony") || input.CameraControl is null
            ? null : input;
        // Returning when the route is unchanged keeps the installed action instead of rebuilding
        // it on every route refresh.
        if (ReferenceEquals(next, autoWhiteBalanceRoute))
            return;
        // Any action tied to the previous route is withdrawn before the new one is stored.
        if (autoWhiteBalanceRoute is not null)
            request.SetWhiteBalanceAction(null);
        autoWhiteBalanceRoute = next;
        request.SetWhiteBalanceAction(next is null
            ? null
            : async reference =>
            {
                // Core's trial steers the camera's temperature and tint until the picked reference
                // measures neutral; the sampler refuses a stale or changing reference.
                var sampler = new CameraWhiteBalanceSampler(next!.Frames, reference, () => ReferenceEquals(autoWhiteBalanceRoute, next));
                sampler.Arm();
                // The trial runs with CancellationToken.None, so nothing here cancels it; a route
                // change is seen only through the sampler's staleness predicate.
                await new CameraWhiteBalanceTrial(next.CameraControl!, sampler.MeasureAsync).RunAsync(null, CancellationToken.None);
            });
    }
    /// <summary>
    /// Comparison scopes get one toggle per source, with numbered icons; other scopes get a single
    /// toggle. All toggles start collapsed until UpdateCameraToolbar finds camera control.
    /// </summary>
    void InitializeCameraToolbar()
    {
        bool comparison = view is IComparisonScope;
        cameraControlButton = CreateCameraToolbarButton(
            comparison ? "camera-video-5-filled-number-1-small" : "camera-video-5-filled-small", "primary",
            comparison ? "Toggle camera controls for source 1" : "Toggle camera controls");
        settingsToolbar.AddButton(cameraControlButton);
        if (!comparison)
            return;
        secondCameraControlButton = CreateCameraToolbarButton(
            "camera-video-5-filled-number-2-small", "second",
            "Toggle camera controls for source 2");
        settingsToolbar.AddButton(secondCameraControlButton);
    }
    ToggleButton CreateCameraToolbarButton(string resource, string source, string tooltip)
    {
        var image = new Image
        {
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center
        };
        image.SetResourceReference(Image.SourceProperty, resource);
        var button = new ToggleButton
        {
            Content = image,
            Width = 30,
            Height = 30,
            Margin = new Thickness(3),
            Padding = new Thickness(5),
            ToolTip = tooltip,
            Visibility = Visibility.Collapsed
        };
        button.SetResourceReference(StyleProperty, "ToolbarToggleButtonStyle");
        AutomationProperties.SetName(button, tooltip);
        // Clicking the toggle of the source already shown passes "", which hides the controls.
        // Example: with cameraControlsSource "second", clicking the source 2 button hides them,
        // and clicking source 1 switches to "primary".
        button.Click += async (_, _) => await SelectCameraControlsAsync(cameraControlsSource == source ? "" : source);
        return button;
    }
    void UpdateCameraToolbar(InputRoute? primary)
    {
        if (cameraControlButton is null)
            return;
        // A toggle is visible only for a live pane whose route carries video and camera control.
        // IsChecked is set from cameraControlsSource rather than from the click, so toolbar and
        // menu always agree.
        bool primaryCamera = !disposed && primary?.Descriptor.HasVideo == true && primary.CameraControl is not null;
        cameraControlButton.Visibility = primaryCamera ? Visibility.Visible : Visibility.Collapsed;
        cameraControlButton.IsChecked = primaryCamera && cameraControlsSource == "primary";
        if (secondCameraControlButton is not null)
        {
            bool secondCamera = !disposed && secondRoute?.Descriptor.HasVideo == true && secondRoute.CameraControl is not null;
            secondCameraControlButton.Visibility = secondCamera ? Visibility.Visible : Visibility.Collapsed;
            secondCameraControlButton.IsChecked = secondCamera && cameraControlsSource == "second";
        }
    }
    void CameraControlsMenu_Click(object sender, RoutedEventArgs e) => OpenCameraControlsMenu();
    void CameraControlsMenu_Opening(object sender, ContextMenuEventArgs e)
    {
        // Keyboard invocation may raise the ContextMenu.Opening event as
        // well. Open the configured menu once, not once for each event.
        e.Handled = true;
        OpenCameraControlsMenu();
    }
    /// <summary>
    /// The menu is rebuilt on every opening so its choices match the current routes and saved Sony
    /// cameras.
    /// </summary>
    void OpenCameraControlsMenu()
    {
        if (disposed) return;
        var menu = CameraControlsMenuButton.ContextMenu!;
        menu.Items.Clear();
        AddCameraControlChoices(menu);
        menu.PlacementTarget = CameraControlsMenuButton;
        // The options popup is told to stay open while the context menu is up, so clicking a menu
        // entry does not dismiss it; the Closed handlers below undo this and close the menu with
        // the popup.
        OptionsPopup.StaysOpen = true;
        menu.IsOpen = true;
    }
    void CameraControlsMenu_Closed(object sender, RoutedEventArgs e) => OptionsPopup.StaysOpen = false;
    void OptionsPopup_Closed(object? sender, EventArgs e) =>
        CameraControlsMenuButton.ContextMenu!.IsOpen = false;
    void AddCameraControlChoices(ItemsControl menu)
    {
        // A null value makes a plain, non-checkable notice. An entry is checked when its value
        // equals the current source, and StaysOpenOnClick keeps the menu up after a choice.
        void item(string? value, string label, bool enabled)
        {
            var entry = new MenuItem
            {
                Header = label,
                IsCheckable = value is not null,
                IsChecked = value == cameraControlsSource,
                StaysOpenOnClick = true,
                IsEnabled = enabled
            };
            if (value is not null)
                entry.Click += async (_, _) => await SelectCameraControlsAsync(value);
            menu.Items.Add(entry);
        }
        item("primary", "Primary source", route?.CameraControl is not null);
        if (view is BroadcastMonitor.Scopes.IComparisonScope)
            item("second", "Source 2", secondRoute?.CameraControl is not null);
        menu.Items.Add(new Separator());
        foreach (var input in sonyControlInputs)
            item(input.Id, input.DisplayName, true);
        // A chosen Sony camera that is no longer saved still shows, disabled and checked, as
        // unavailable. In that case the "no saved cameras" notice is not added, even if the list
        // is empty.
        if (IsIndependentSonyCamera(cameraControlsSource) &&
            !sonyControlInputs.Any(input => input.Id == cameraControlsSource))
            item(cameraControlsSource, "Selected Sony camera unavailable", false);
        else if (sonyControlInputs.Count == 0)
            item(null, "No saved Sony cameras. Use Add Sony Camera… in the input list.", false);
        menu.Items.Add(new Separator());
        // The "" value is the hidden state, the same one a toolbar toggle sends on a second click.
        item("", "Hide", true);
    }
    /// <summary>
    /// An ordinal prefix test; a null id counts as not independent.
    /// </summary>
    static bool IsIndependentSonyCamera(string? id) => id?.StartsWith("sony:", StringComparison.Ordinal) == true;
    /// <summary>
    /// The pane is rebuilt at once for the new choice, and the independent Sony route is then
    /// attached or released asynchronously.
    /// </summary>
    Task SelectCameraControlsAsync(string source)
    {
        if (disposed)
            return Task.CompletedTask;
        cameraControlsSource = source;
        DefaultsStatus.Text = "";
        UpdateCameraControls(route);
        return RefreshIndependentCameraAsync();
    }
    async Task RefreshIndependentCameraAsync()
    {
        if (disposed)
            return;
        // camera is null for "primary", "second", "" and any id not among the saved Sony inputs.
        var camera = sonyControlInputs.FirstOrDefault(input => input.Id == cameraControlsSource);
        // Choosing the same camera again, or moving between two choices that need no independent
        // camera (both null), leaves the current attachment alone.
        if (requestedCameraControlId == camera?.Id)
            return;
        requestedCameraControlId = camera?.Id;
        // The new version makes any earlier acquire still in flight see a mismatch after its await
        // and release what it obtained.
        int version = ++cameraControlRouteVersion;
        // The old route is unlinked and the pane rebuilt before the release, so the pane never
        // shows controls for a route being torn down.
        var old = independentCameraRoute;
        independentCameraRoute = null;
        UpdateCameraControls(route);
        await InputRouteSwitch.ReleaseAsync(old);
        // Stop after the release if the pane was disposed, a newer selection took over, or there
        // is no camera to attach.
        if (disposed || version != cameraControlRouteVersion || camera is null)
            return;
        DefaultsStatus.Text = "Connecting camera controls for " + camera.DisplayName + "…";
        try
        {
            var replacement = await sessions.AcquireAsync(camera);
            if (disposed || version != cameraControlRouteVersion)
            {
                // This attachment created no stream session: the scope never received a frame source.
                await InputRouteSwitch.ReleaseAsync(replacement);
                return;
            }
            // The new route is shown only if its descriptor id still matches cameraControlsSource,
            // as UpdateCameraControls checks.
            independentCameraRoute = replacement;
            UpdateCameraControls(route);
            DefaultsStatus.Text = "";
        }
        catch (Exception failure)
        {
            if (disposed || version != cameraControlRouteVersion) return;
            // Clearing the requested id lets a later pick of the same camera retry, because the
            // early return at the top would otherwise skip it.
            requestedCameraControlId = null;
            // No session was completed, so there is nothing to recover here:
            // the scope keeps its existing route and no failure is cached.
            DefaultsStatus.Text = "Could not attach camera controls. " + failure.Message;
        }
    }
    /// <summary>
    /// An independent route is used only while its descriptor id equals cameraControlsSource, so a
    /// leftover attachment never shows under another choice.
    /// </summary>
    void UpdateCameraControls(InputRoute? primary)
    {
        UpdateCameraToolbar(primary);
        var selected = cameraControlsSource switch
        {
            "primary" => primary,
            "second" => secondRoute,
            _ => independentCameraRoute?.Descriptor.Id == cameraControlsSource ? independentCameraRoute : null
        };
        // A disposed pane, or a route without camera control, gives no target, so the host is
        // emptied and any floating window closed.
        var control = disposed ? null : selected?.CameraControl;
        var target = control is null ? null : selected;
        // The host is rebuilt only when the route, dock or orientation actually changes; repeated
        // refreshes with the same settings are no-ops.
        if (ReferenceEquals(target, displayedCameraRoute) &&
            displayedCameraDock == cameraControlsDock &&
            displayedCameraOrientation == cameraControlsOrientation)
            return;
        displayedCameraRoute = target;
        displayedCameraDock = cameraControlsDock;
        displayedCameraOrientation = cameraControlsOrientation;
        // The scope's white balance button is taken back from the outgoing pane so it can be
        // handed to the new one.
        displayedCameraPane?.SetWhiteBalanceButton(null);
        displayedCameraPane = null;
        CameraControlsHost.Content = null;
        CameraControlsHost.Visibility = Visibility.Collapsed;
        // The field is cleared before Close so the window's Closed handler sees it is no longer
        // current and does not reset the selection.
        if (floatingCameraControls is { } previous)
        {
            floatingCameraControls = null;
            previous.Close();
        }
        if (control is null)
            return;
        // && binds tighter than ||, so "Vertical" always stacks vertically, and "Auto" does only
        // when docked "Left" or "Right". Example: "Auto" with "Top" gives a horizontal pane.
        bool vertical = cameraControlsOrientation == "Vertical" || cameraControlsOrientation == "Auto" &&
            cameraControlsDock is "Left" or "Right";
        var pane = new CameraControlPane(control, selected!.SyncCameraParameterAsync, selected.Descriptor.DisplayName)
        {
            Orientation = vertical ? Orientation.Vertical : Orientation.Horizontal
        };
        displayedCameraPane = pane;
        // Auto white balance is offered only for the primary route, never for source 2 or an
        // independent camera, and only for Sony providers on scopes that expose the button.
        if (EditionPolicy.AllowsAutoWhiteBalance(edition) &&
            ReferenceEquals(selected, primary) &&
            selected!.Descriptor.ProviderId == "sony" &&
            view is IScopeWhiteBalanceRequest whiteBalanceScope)
            pane.SetWhiteBalanceButton(whiteBalanceScope.WhiteBalanceButton);
        if (cameraControlsDock == "Floating")
        {
            // The window size follows the orientation: 205 × 265 for vertical controls, 440 × 150
            // for horizontal ones.
            var floating = new System.Windows.Window
            {
                Title = "Camera · " + selected!.Descriptor.DisplayName,
                Owner = Window.GetWindow(this),
                Width = vertical ? 205 : 440,
                Height = vertical ? 265 : 150,
                MinWidth = 150,
                MinHeight = 100,
                ShowInTaskbar = false,
                Content = new ScrollViewer
                {
                    Content = pane,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                }
            };
            floatingCameraControls = floating;
            floating.Closed += (_, _) =>
            {
                // Only a user-closed current window resets to hidden with the default "Bottom" dock;
                // windows closed during a rebuild were already unlinked.
                if (ReferenceEquals(floatingCameraControls, floating))
                {
                    floatingCameraControls = null;
                    cameraControlsDock = "Bottom";
                    cameraControlsSource = "";
                    UpdateCameraControls(route);
                }
            };
            floating.Show();
            return;
        }
        // cameraControlsDock must be "Left", "Right", "Top" or "Bottom" here; any other string
        // makes Enum.Parse throw.
        var dock = Enum.Parse<Dock>(cameraControlsDock);
        bool horizontalStrip = dock is Dock.Top or Dock.Bottom;
        DockPanel.SetDock(CameraControlsHost, dock);
        CameraControlsHost.VerticalAlignment = horizontalStrip ? VerticalAlignment.Stretch : VerticalAlignment.Top;
        // A NaN Width lets a top or bottom strip stretch, capped at 112 high. A side host is a
        // fixed 180 wide for vertical controls or 320 for horizontal ones.
        CameraControlsHost.Width = horizontalStrip ? double.NaN : vertical ? 180 : 320;
        CameraControlsHost.MaxHeight = horizontalStrip ? 112 : double.PositiveInfinity;
        CameraControlsHost.Content = pane;
        CameraControlsHost.Visibility = Visibility.Visible;
    }
    /// <summary>
    /// Keyboard.Modifiers must equal Control exactly, so Ctrl+Shift+C and Ctrl+Alt+C do not copy.
    /// </summary>
    void Pane_CopyKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+C copies the scope unless an editable text control has focus.
        if (!disposed && e.Key == Key.C &&
            Keyboard.Modifiers == ModifierKeys.Control && IsKeyboardFocusWithin &&
            Keyboard.FocusedElement is not (TextBoxBase or PasswordBox) and
            not ComboBox { IsEditable: true })
        {
            e.Handled = true;
            // The key event is passed on as the RoutedEventArgs; the copy handler ignores both
            // arguments.
            CopyScope_Click(sender, e);
        }
    }
    async void CopyScope_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // There are at most three attempts, and the clipboard data is rebuilt each time. The
            // filter lets the third COMException reach the outer catch, so a busy clipboard costs
            // at most two 75 ms waits before the warning.
            for (int attempt = 0; attempt < 3; ++attempt) try
            {
                Clipboard.SetDataObject(await CreateClipboardDataAsync().ConfigureAwait(true));
                return;
            }
            catch (System.Runtime.InteropServices.COMException) when (attempt < 2)
            {
                // Another process (e.g. a clipboard enhancement app) races us
                // for the clipboard; a short retry loop handles it.
                await Task.Delay(75).ConfigureAwait(true);
            }
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
            // The message box is owned by the pane's window, so it stays above it.
            System.Windows.MessageBox.Show(Window.GetWindow(this)!,
                "The clipboard is busy. Close a clipboard editor or clipboard enhancement tool, then try Copy All again.\n\n" + ex.Message,
                "Couldn't copy the scope", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            // Anything else (rendering, serialization, an unexpected frame
            // shape) must surface too: an async-void event handler has no
            // caller to throw into, so an escaping exception would take
            // the app down from a routed UI event. Say what happened.
            System.Windows.MessageBox.Show(Window.GetWindow(this)!,
                "The scope could not be copied.\n\n" + ex.Message,
                "Couldn't copy the scope", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    /// <summary>
    /// Each fact goes to add as a label-prefixed key and value. A presented sample, when given,
    /// overrides the live frame's sequence, timestamp, signal and timecodes. The video format line
    /// comes only from a live native frame.
    /// </summary>
    static void AppendFrameSummary(InputRoute input, string label, Action<string, object?> add, VideoMetadataSample? presented = null)
    {
        if (input is null) return;
        add(label + " status", input.Status.State);
        if (input.Playback is { } playback)
        {
            var state = playback.PlaybackState;
            add(label + " playback position", state.Position);
            add(label + " playback duration", state.Duration);
        }
        // The native frame is disposed when the method returns. With neither a frame nor a
        // presented sample, only status and playback are reported.
        using var frame = input.Frames.AcquireNative();
        if (frame is null && presented is null)
            return;
        add(label + " frame", presented?.Sequence ?? frame!.Sequence);
        add(label + " timestamp", presented?.Timestamp ?? frame!.Timestamp);
        add(label + " signal", presented?.HasSignal ?? frame!.HasSignal);
        if (frame is not null)
            add(label + " current input video", $"{frame.Width} × {frame.Height}, {frame.FramesPerSecond:0.###} FPS, {frame.BitDepth}-bit {frame.PixelFormat}, {frame.ColorSpace} {frame.TransferFunction}");
        foreach (var timecode in (presented?.AncillaryData ?? frame!.AncillaryData).Timecodes)
            add(label + " timecode " + timecode.Source, $"{timecode.Hours:00}:{timecode.Minutes:00}:{timecode.Seconds:00}{(timecode.Flags.HasFlag(VideoTimecodeFlags.DropFrame) ? ';' : ':')}{timecode.Frames:00}");
    }
    /// <summary>
    /// A depth-first visual tree walk. A hidden UIElement cuts off its whole subtree, and each
    /// read-only TextBox and TextBlock with non-blank text adds one line, in tree order.
    /// </summary>
    static void AppendVisibleText(DependencyObject element, System.Text.StringBuilder text)
    {
        if (element is UIElement presentation && !presentation.IsVisible)
            return;
        if (element is TextBox { IsReadOnly: true } readOnlyText && !string.IsNullOrWhiteSpace(readOnlyText.Text))
            text.AppendLine(readOnlyText.Text);
        if (element is TextBlock label && !string.IsNullOrWhiteSpace(label.Text))
            text.AppendLine(label.Text);
        for (int child = 0; child < VisualTreeHelper.GetChildrenCount(element); ++child)
            AppendVisibleText(VisualTreeHelper.GetChild(element, child), text);
    }
    internal void ConfigureCompliance(bool enabled)
    {
        // Throws when called off the UI thread; the state below is only touched on the dispatcher.
        Dispatcher.VerifyAccess();
        // Calls on a disposed pane, or with the current value, change nothing.
        if (disposed || complianceChecksEnabled == enabled)
            return;
        complianceChecksEnabled = enabled;
        // Both enabling and disabling tear down and reset all compliance state, so enabling always
        // starts from scratch.
        DisposeCompliance();
        compliance.Reset(true);
        complianceAssignment = null;
        complianceRoutes = default;
        complianceStreams = 0;
        // The button shows only when checks are on and the edition allows signal compliance.
        ComplianceButton.Visibility = enabled && EditionPolicy.AllowsSignalCompliance(edition)
            ? Visibility.Visible
            : Visibility.Collapsed;
        if (enabled)
            UpdateCompliance();
    }
}

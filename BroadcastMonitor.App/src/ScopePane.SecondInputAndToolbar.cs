/*
 * Manages the pane's second comparison source, its toolbar buttons, minimal and maximized chrome,
 * pause and power state, and dragging. The second source moves from SetSecondInputs, which fills
 * the selector, to SecondInput_Changed, which validates and handles command entries, then to
 * SwitchSecondInputAsync, which releases the old route and acquires the new one.
 * UpdateSecondStatus is the shared refresh for labels, the comparison source, pause sources and
 * the power request. A version counter ties each async acquisition and status callback to one
 * switch, so late results from a replaced route are dropped. The refreshingInputs flag stops
 * programmatic selection changes from re-entering the change handler.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Timers;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using BroadcastMonitor.Atem;
using Microsoft.Win32;
using BroadcastMonitor.Core;
using BroadcastMonitor.Core.Switching;
using BroadcastMonitor.Scopes;
using BroadcastMonitor.Sony;

namespace BroadcastMonitor.App;

public partial class ScopePane : UserControl, IAsyncDisposable
{
    private void SetSecondInputs(IReadOnlyList<VideoInputDescriptor> inputs,
        Func<VideoInputDescriptor, bool>? isVisible, bool updateChoicesOnly)
    {
        // Uses the live selection if there is one; otherwise uses the remembered preferred id, but
        // only if that input has video.
        var selected = SecondInputSelector.SelectedItem as VideoInputDescriptor
            ?? inputs.FirstOrDefault(input => input.Id == preferredSecondInputId && input.HasVideo);
        var candidates = inputs.Where(input => input.HasVideo && (isVisible?.Invoke(input) ?? true)).ToList();
        // The current selection is kept in the list even when the visibility filter hides it, so
        // setting SelectedItem below cannot silently drop it.
        if (selected is not null && !candidates.Any(input => input.Id == selected.Id))
            candidates.Add(selected);
        // Command entries go after the real inputs. Network and cropped entries depend on the
        // edition, while the Sony entry is always added.
        if (EditionPolicy.AllowsNetworkSourceSetup(edition))
            candidates.Add(new VideoInputDescriptor("network-command", "add", "Add Network Source…", Array.Empty<VideoMode>()));
        candidates.Add(new VideoInputDescriptor("sony-command", "add", "Add Sony Camera…", Array.Empty<VideoMode>()));
        if (EditionPolicy.AllowsCroppedSources(edition))
            candidates.Add(new VideoInputDescriptor("crop-command", "add", "Add Cropped Source…", Array.Empty<VideoMode>()));
        // Setting ItemsSource and SelectedItem raises SelectionChanged, and this flag makes
        // SecondInput_Changed ignore those events.
        refreshingInputs = true;
        try
        {
            SecondInputSelector.ItemsSource = candidates;
            // Fallback order: preferred or previous id, then the primary input's id, then the bars
            // test id, then the first entry that is not a command. For example, with no preference
            // or selection, a list holding the primary input picks that input.
            SecondInputSelector.SelectedItem =
                candidates.FirstOrDefault(input => input.Id == (preferredSecondInputId ?? selected?.Id))
                ?? candidates.FirstOrDefault(input => input.Id == InputId)
                ?? candidates.FirstOrDefault(input => input.Id == "test:bars-hd-excursions")
                ?? candidates.FirstOrDefault(input => input.ProviderId != "crop-command" &&
                    input.ProviderId != "sony-command" &&
                    input.ProviderId != "network-command");
        }
        finally { refreshingInputs = false; }
        // Callers that only refresh the choices stop here, so the current route is left untouched.
        if (updateChoicesOnly)
            return;
        // Discovery can report the already-retained source again, notably
        // Text to Speech. Re-acquiring that source would re-preview and block a
        // speaking clip even though the selection is semantically unchanged.
        if (secondRoute == null || selected?.Id != (SecondInputSelector.SelectedItem as VideoInputDescriptor)?.Id ||
            secondRoute.Status.State is VideoInputState.Faulted or VideoInputState.Stopped)
            SecondInput_Changed(null, null);
    }
    private async void SecondInput_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The selector can be populated while the pane is being loaded and while
        // an existing route is being configured.  Ignore both cases so opening
        // Configure cannot restart or disconnect the current import.
        if (refreshingInputs || disposed) return;
        // Command entries and rejected selections end here; the command handlers take over those
        // entries themselves.
        if (HandleNetworkSourceCommand(SecondInputSelector, e, true) ||
            HandleSonyCommand(SecondInputSelector, e, true) ||
            HandleCroppedCommand(SecondInputSelector, e, true) ||
            !ValidateSelection(SecondInputSelector, e)) return;
        // Only sender-driven changes are observed, reported through SourceUsed, or saved as the
        // preference.
        if (sender != null) ObserveZenvarexSelection("second",
            SecondInputSelector.SelectedItem as VideoInputDescriptor);
        if (!restoringConfiguration && sender != null &&
            SecondInputSelector.SelectedItem is VideoInputDescriptor secondDescriptor)
            SourceUsed?.Invoke(secondDescriptor);
        if (sender != null) preferredSecondInputId = (SecondInputSelector.SelectedItem as VideoInputDescriptor)?.Id;
        // Any failure during the switch is caught inside SwitchSecondInputAsync and shown in the
        // status text, so this async void handler does not throw.
        await SwitchSecondInputAsync();
    }

    private bool ValidateSelection(ComboBox selector, SelectionChangedEventArgs change)
    {
        // Scopes that can run without a video source skip route validation entirely.
        if (view is IOptionalVideoSourceScope optional && !optional.RequiresVideoSource) return true;
        try
        {
            if (selector.SelectedItem is VideoInputDescriptor descriptor)
                ValidateInputRoute?.Invoke(descriptor.Id);
            return true;
        }
        catch (Exception exception)
        {
            // Reverting to the previously selected item would raise SelectionChanged again, so the
            // guard is held while it is restored.
            refreshingInputs = true;
            try
            {
                selector.SelectedItem = change?.RemovedItems.OfType<VideoInputDescriptor>().FirstOrDefault();
            }
            finally
            {
                refreshingInputs = false;
            }
            // This holds the id of the restored item, or null if nothing was selected before, and
            // it becomes the preference for whichever selector was rejected.
            string? rejectedId = (selector.SelectedItem as VideoInputDescriptor)?.Id;
            if (selector == InputSelector) preferredInputId = rejectedId;
            else if (selector == AudioInputSelector) preferredAudioInputId = rejectedId;
            else preferredSecondInputId = rejectedId;
            PaneStatus.Text = exception.Message;
            return false;
        }
    }

    private async Task SwitchSecondInputAsync()
    {
        if (view is not IComparisonScope comparison) return;
        // Each call takes a new version, and every later await compares against it so that a newer
        // switch wins.
        int version = Interlocked.Increment(ref secondRouteVersion);
        scopeTransport.CloseFor(SecondInputSelector);
        var oldRoute = secondRoute;
        secondRoute = null;
        // The comparison view loses the old frames before the old route is released, so it never
        // reads from a released route.
        comparison.SetSecondSource(null); secondRouteError = null;
        secondConnecting = SecondInputSelector.SelectedItem is VideoInputDescriptor;
        UpdateSecondStatus();
        // The old route is unsubscribed before release so its final status changes cannot reach
        // this pane.
        if (oldRoute != null) oldRoute.StatusChanged -= SecondRoute_StatusChanged;
        try
        {
            await InputRouteSwitch.ReleaseAsync(oldRoute);
            if (disposed || version != secondRouteVersion) return;
            if (SecondInputSelector.SelectedItem is not VideoInputDescriptor descriptor) return;
            SecondSourceStatus.Text = "Connecting…";
            var newRoute = await sessions.AcquireAsync(descriptor);
            // If the pane was disposed or a newer switch started during acquisition, the new route
            // is disposed at once and never stored.
            if (disposed || version != secondRouteVersion) { await newRoute.DisposeAsync(); return; }
            secondRoute = newRoute;
            secondRoute.StatusChanged += SecondRoute_StatusChanged;
            // Forcing this flag to true makes UpdateSecondStatus see a change when the new route
            // keeps a scope source, so SetSecondSource receives its frames.
            secondUnavailable = true;
            UpdateSecondStatus();
        }
        catch (Exception exception) { if (!disposed && version == secondRouteVersion) secondRouteError = exception.Message; }
        finally { if (!disposed && version == secondRouteVersion) { secondConnecting = false; UpdateSecondStatus(); } }
    }

    private void SecondRoute_StatusChanged(VideoInputStatus status)
    {
        // Bind the callback to its route generation so stale updates from a
        // replaced route are ignored.
        int version = Volatile.Read(ref secondRouteVersion);
        // The UI update is posted to the dispatcher without being awaited and runs only while the
        // version read here is still current.
        _ = Dispatcher.InvokeAsync(() => { if (!disposed && version == secondRouteVersion) UpdateSecondStatus(); });
    }

    private void UpdateSecondStatus()
    {
        SecondInputSelector.RefreshCurrentLabel(secondRoute);
        if (view is not IComparisonScope comparison) return;
        if (view is ComparisonScopeView secondScope)
            secondScope.SetSecondPlayback(secondRoute?.Playback);
        // Counts as unavailable when there is no route or when its status does not keep a scope
        // source. SetSecondSource is called only when this value changes.
        bool unavailable = secondRoute?.Status.KeepsScopeSource != true;
        if (unavailable != secondUnavailable)
        {
            secondUnavailable = unavailable;
            comparison.SetSecondSource(unavailable ? null : secondRoute!.Frames);
        }
        // A null route shows "connecting" first, then "fault" if an error was recorded, and
        // otherwise "no input".
        SecondSourceStatus.Text = secondRoute == null
            ? secondConnecting ? "Source 2: connecting" : secondRouteError != null ? "Source 2: fault" : "Source 2: no input"
            : "Source 2: " + ScopeStatusPresentation.State(secondRoute.Status.State);
        SecondSourceStatus.ToolTip = secondRouteError ?? secondRoute?.Status.Message;
        UpdateCameraControls(route);
        // Crop selections can always be configured, even when the route itself cannot.
        SecondSourceConfigurationButton.IsEnabled = secondRoute?.CanConfigure == true ||
            (SecondInputSelector.SelectedItem as VideoInputDescriptor)?.ProviderId == "crop";
        // The second route feeds both the pause sources and the power request, so both are
        // refreshed on every status change.
        RefreshPauseSources();
        UpdatePowerRequest();
    }

    private void SecondSourceConfiguration_Click(object sender, RoutedEventArgs e)
    {
        var descriptor = SecondInputSelector.SelectedItem as VideoInputDescriptor;
        // Crop sources open the crop editor instead; true marks the request as coming from the
        // second selector.
        if (descriptor?.ProviderId == "crop")
        {
            CroppedSourceRequested?.Invoke(descriptor.Id, true); return;
        }
        if (disposed || secondRoute?.CanConfigure != true || (SecondInputSelector.SelectedItem as VideoInputDescriptor) is not { } input) return;
        // Unlike the primary dialog, this one gets no output source display callbacks. The dialog
        // is modal.
        new SourceConfigurationDialog(secondRoute, input.DisplayName, Clipboard.SetText,
            edition, sourceTally, tallyAllowed,
            saveDefaults: SaveInputDefaults) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private void OptionsMenu_Click(object sender, RoutedEventArgs e)
    {
        DefaultsStatus.Text = "";
        settingsToolbar?.Close();
        var toolbar = PaneToolbar.SingleRowToolbar;
        // When the options button sits in the toolbar overflow, the popup anchors to the overflow
        // button because the overflow panel closes next.
        OptionsPopup.PlacementTarget = toolbar != null && ToolBar.GetIsOverflowItem(OptionsMenuButton)
            ? (UIElement?)toolbar.Template.FindName("OverflowButton", toolbar) : OptionsMenuButton;
        if (toolbar is not null) toolbar.IsOverflowOpen = false;
        // Clicking again while the popup is open closes it.
        OptionsPopup.IsOpen = !OptionsPopup.IsOpen;
    }

    private void SaveDefaults_Click(object sender, RoutedEventArgs e)
    {
        if (disposed) return;
        try
        {
            // Settings are saved under this pane's ModuleId, so they apply to later scopes of the
            // same type.
            ScopeDefaultsFile.Save(ScopeDefaultsFile.FilePath, ModuleId, CaptureScopeSettings());
            DefaultsStatus.Text = "Defaults saved for new " + ScopeTypeLabel.Text + " scopes";
        }
        catch (Exception exception)
        {
            DefaultsStatus.Text = "Could not save defaults";
            MessageBox.Show(Window.GetWindow(this), exception.Message,
                "Unable to save scope defaults", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void SourceConfiguration_Click(object sender, RoutedEventArgs e)
    {
        var descriptor = InputSelector.SelectedItem as VideoInputDescriptor;
        if (descriptor?.ProviderId == "crop")
        {
            CroppedSourceRequested?.Invoke(descriptor.Id, false); return;
        }
        if (disposed || route?.CanConfigure != true || (InputSelector.SelectedItem as VideoInputDescriptor) is not { } input) return;
        new SourceConfigurationDialog(route, input.DisplayName, Clipboard.SetText,
            edition, sourceTally, tallyAllowed, GetOutputSourceDisplay,
            SetOutputSourceDisplay,
            saveDefaults: SaveInputDefaults) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private void Freeze_Click(object sender, RoutedEventArgs e)
    {
        if (disposed) return;
        // Modifier keys are read only for real Click events. ResumeLiveScope passes empty args
        // whose RoutedEvent is null, so it always does a plain toggle.
        var modifiers = e.RoutedEvent == ButtonBase.ClickEvent
            ? FreezeButton.ClickModifiers : ModifierKeys.None;
        try
        {
            pauseControl.UserToggle(modifiers == ModifierKeys.Alt);
            // Shift also spreads the new pause state to other scopes on the same external source,
            // except a comparison view in auto-select freeze mode.
            if (modifiers == ModifierKeys.Shift &&
                view is not ComparisonScopeView { AutoSelectFreezeMode: true } &&
                SharedPauseInputId is string sourceId)
                PauseSharedSourceScopesRequested?.Invoke(this, sourceId, pauseControl.LocalPaused);
        }
        catch (Exception exception) { PaneStatus.Text = "Could not change pause state: " + exception.Message; }
    }

    private void ResumeLiveScope()
    {
        if (disposed) return;
        // Unchecks the button before the toggle runs, as a resume request.
        FreezeButton.IsChecked = false;
        Freeze_Click(FreezeButton, new());
    }

    /// <summary>
    /// Null when the scope can run without a source, or when the primary selection is not an
    /// external input, so shared pause is not offered.
    /// </summary>
    private string? SharedPauseInputId => view is not IOptionalVideoSourceScope optional ||
        optional.RequiresVideoSource
        ? InputSelector.SelectedItem is VideoInputDescriptor descriptor &&
          IsExternalInput(descriptor) ? descriptor.Id : null
        : null;

    private void RefreshPauseSources()
    {
        // Shared source actions are offered only outside LUT pane modes and only when a shared
        // input id exists.
        pauseControl?.SetSourceActions((route ?? lutScopeRoute)?.Playback,
            lutPaneMode == LutPaneMode.None && SharedPauseInputId != null);
        // These modules have no frame sources to freeze, so their source list is cleared.
        if (ModuleId is "tone-generator" or "text-to-speech" or "audio" or "clock" or "diagnostics" or "ancillary" or "captions" or "recorder")
        { pauseControl?.SetSources([]); return; }
        // The first slot is the primary frames, or the LUT presentation in LUT mode, or null while
        // the view is unavailable. The second slot is filled only for comparison views whose
        // second source is available.
        pauseControl?.SetSources([viewUnavailable ? null : lutPaneMode == LutPaneMode.None ? route?.Frames : lutPresentation,
            view is IComparisonScope && !secondUnavailable ? secondRoute?.Frames : null]);
    }

    public void SetUpdatesSuspended(bool suspended)
    {
        updatesSuspended = suspended;
        // && binds before ||. For example, suspended with one output image user, not frozen, and
        // startup finished keeps the display running.
        view.SetDisplaySuspended(startupDisplayPending || suspended && outputImageUsers == 0 || frozen);
        UpdatePowerRequest();
        if (suspended)
        {
            OptionsPopup.IsOpen = false;
            settingsToolbar?.Close();
            // The format timer is stopped while suspended and restarted only when the pane is
            // loaded and not disposed.
            formatTimer.Stop();
            return;
        }
        if (IsLoaded && !disposed)
        {
            pauseControl?.RefreshPlayback();
            formatTimer.Start();
        }
    }

    private void SetViewSource(InputRoute? input)
    {
        paneTallyBorder?.Refresh();
        outputSourcePresenter?.Refresh();
        PrimaryRouteChanged?.Invoke(this);
        InputSelector.RefreshCurrentLabel(input);
        UpdateCameraControls(input);
        UpdateAutoWhiteBalance(input);
        if (view is AudioScopeView audioView) audioView.SetInputId(InputId);
        // Sources with a "crop:" id can be configured even if the route reports no settings.
        SourceConfigurationButton.IsEnabled = input?.CanConfigure == true || InputId?.StartsWith("crop:", StringComparison.Ordinal) == true;
        SourceConfigurationButton.ToolTip = input == null
            ? "Select a connected source to configure it"
            : !input.CanConfigure && InputId?.StartsWith("crop:", StringComparison.Ordinal) != true
                ? "This source does not expose configuration settings"
                : "Configure source · affects all scopes using this source";
        // The diagnostics module never counts as unavailable; every other module needs a route
        // whose status keeps a scope source.
        viewUnavailable = ModuleId != "diagnostics" && input?.Status.KeepsScopeSource != true;
        SetPrimaryPresentation(input);
        // Picture inspection is recomputed only while a lock key is held.
        if (pictureInspectionLock.LockedKey != Key.None) UpdatePictureInspection();
        RefreshPauseSources();
        if (view is IPlaybackScope playbackView)
            playbackView.SetPlayback(input?.Playback);
        UpdatePowerRequest();
    }

    private void UpdatePowerRequest()
    {
        // A source is active if the audio route, the primary route (or the LUT route), or, for
        // comparison views, the second route is active.
        bool sourceActive =
            ScopePowerRequest.IsActiveSource(audioRoute,
                AudioInputSelector.SelectedItem as VideoInputDescriptor) ||
            ScopePowerRequest.IsActiveSource(route ?? lutScopeRoute,
                lutScopeRoute?.Descriptor ?? InputSelector.SelectedItem as VideoInputDescriptor) ||
            (view is IComparisonScope && ScopePowerRequest.IsActiveSource(secondRoute,
                SecondInputSelector.SelectedItem as VideoInputDescriptor));
        // Power is requested only while loaded, not disposed, not frozen, past startup, not the
        // clock module, and either not suspended or still feeding output images.
        powerRequest.SetActive(!startupDisplayPending && ModuleId != "clock" && IsLoaded &&
            !disposed && (!updatesSuspended || outputImageUsers > 0) &&
            !frozen && OutputAvailable && sourceActive);
    }

    /// <summary>
    /// Clicks on a thumb's template parts count as background, the same as clicks on the background
    /// thumb itself.
    /// </summary>
    internal bool IsBackground(object source) =>
        source == PaneFrame || source == ViewAspect || source == BackgroundMoveThumb ||
        source is FrameworkElement { TemplatedParent: Thumb thumb } && thumb == BackgroundMoveThumb;

    public void SetMinimalUi(bool value)
    {
        applicationMinimalUi = value;
        ApplyMinimalUi();
    }

    internal void ToggleLocalMinimalUi()
    {
        // Sets the local flag to the opposite of the effective state and clears the application
        // flag, so the visible state always flips. For example, app on and local off becomes both
        // off, which shows the chrome.
        localMinimalUi = !minimalUi;
        applicationMinimalUi = false;
        ApplyMinimalUi();
        BoundsChanged?.Invoke(this);
    }

    private void ApplyMinimalUi()
    {
        // Chrome is minimal when either the application or the pane asks for it.
        bool value = applicationMinimalUi || localMinimalUi;
        minimalUi = value;
        PaneHeader.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
        SetStatusPaneVisible(statusPaneVisible);
        // The settings toolbar host is never shown for comparison scopes.
        SettingsToolbarHost.Visibility = value || settingsToolbar == null || view is IComparisonScope
            ? Visibility.Collapsed : Visibility.Visible;
        // Open popups and overflow panels are closed when entering minimal mode, because their
        // anchors are collapsed.
        if (value)
        {
            OptionsPopup.IsOpen = false;
            var toolbar = PaneToolbar.SingleRowToolbar;
            if (toolbar is not null) toolbar.IsOverflowOpen = false;
            settingsToolbar?.Close();
        }
    }

    internal void SetDetachedChrome(bool value)
    {
        ResizeHandles.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
        // Detached panes are moved by their own window, so the in-canvas move and resize handles
        // are hidden.
        MoveGrip.Visibility = MoveThumb.Visibility = BackgroundMoveThumb.Visibility =
            value ? Visibility.Collapsed : Visibility.Visible;
        PaneHeader.Background = value ? Brushes.Transparent : null;
    }

    public void SetMaximized(bool value)
    {
        maximized = value;
        BackgroundMoveThumb.Cursor = value ? Cursors.Arrow : Cursors.SizeAll;
        OptionsPopup.IsOpen = false;
        settingsToolbar?.Close();
        MoveThumb.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
        MoveGrip.Visibility = MoveThumb.Visibility;
        ResizeHandles.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
        MaximizeIconImage.Source = (ImageSource)FindResource(value ? "RestoreIcon" : "MaximizeIcon");
        MaximizeButton.ToolTip = value ? "Restore scope" : "Maximize scope";
        // The automation name is copied from the tooltip so screen readers match the Restore or
        // Maximize state.
        AutomationProperties.SetName(MaximizeButton, (string)MaximizeButton.ToolTip);
    }

    private void Info_Click(object sender, RoutedEventArgs e)
    {
        // Only one info window exists per pane; a second click restores and activates it.
        if (infoWindow is
            {
            })
        {
            if (infoWindow.WindowState == WindowState.Minimized)
                infoWindow.WindowState = WindowState.Normal;
            infoWindow.Activate();
            return;
        }

        infoWindow = new ScopeInfoWindow(scopeModule)
        {
            Owner = Window.GetWindow(this)
        };
        // Clearing the field on Closed lets the next click create a fresh window.
        infoWindow.Closed += (_, _) => infoWindow = null;
        infoWindow.Show();
    }

    private void Minimize_Click(object sender, RoutedEventArgs e) => MinimizeRequested?.Invoke(this);
    private void Maximize_Click(object sender, RoutedEventArgs e) => MaximizeRequested?.Invoke(this);
    private void Remove_Click(object sender, RoutedEventArgs e) => RemoveRequested?.Invoke(this);
    private void ShotEvaluator_Click(object sender, RoutedEventArgs e) => ShotEvaluatorRequested?.Invoke(this);
    private void Picture_Click(object sender, RoutedEventArgs e) => PictureRequested?.Invoke(this);
    private void ThreeDimensionalWaveform_Click(object sender, RoutedEventArgs e)
    {
        // Only the video, histogram and waveform modules have a 3D equivalent, and the edition
        // must allow it before the request is raised.
        string? equivalentId = ModuleId switch
        {
            "video" => "3d-picture",
            "histogram" => "3d-histogram",
            "waveform" => "3d-waveform",
            _ => null,
        };
        if (!disposed && equivalentId is not null && EditionPolicy.AllowsScope(edition, equivalentId))
            ThreeDimensionalScopeRequested?.Invoke(this);
    }

    internal void RefreshShotGuides()
    {
        ShotEvaluatorView.SetPictureEvaluator(view, ResolveShotEvaluator?.Invoke(this));
    }

    private void Pane_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Every press brings the pane to the front, even when it is then handled as a
        // double-click.
        BringToFront();
        // A left double-click on the background toggles minimal chrome and marks the event
        // handled, so it goes no further.
        if (e.ChangedButton == MouseButton.Left && e.ClickCount == 2 && IsBackground(e.OriginalSource))
        {
            ToggleLocalMinimalUi();
            e.Handled = true;
            return;
        }
        if (ScopePaneShortcuts.ShouldFocusPane(e.OriginalSource as DependencyObject, this) && !IsKeyboardFocused)
            Focus();
    }

    private void MoveThumb_DragStarted(object sender, DragStartedEventArgs e)
    {
        if (maximized || IsDetached) return;
        // The start position is recorded normalized so a cancelled drag can restore it exactly.
        moveStartPosition = new Point(Normalize(Canvas.GetLeft(this)), Normalize(Canvas.GetTop(this)));
        MoveStarted?.Invoke(this);
    }

    private void MoveThumb_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        if (maximized || IsDetached) return;
        // A cancelled drag puts the pane back at its start and reports the changed bounds.
        // MoveCompleted is raised either way.
        if (e.Canceled)
        {
            Canvas.SetLeft(this, moveStartPosition.X);
            Canvas.SetTop(this, moveStartPosition.Y);
            BoundsChanged?.Invoke(this);
        }
        MoveCompleted?.Invoke(this, e.Canceled);
    }
}

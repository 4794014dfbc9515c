/*
 * Keeps a scope pane's signal-compliance indicator in step with its selected inputs, builds the
 * pane's context menu and externally exposed controls, resets settings to defaults, and remembers
 * ZENVAREX source picks per slot. UpdateCompliance rebuilds monitor subscriptions when the
 * selections or routes change. It then reads a snapshot sized to the streams it expects and pushes
 * the result to the button, its tooltip and an optional details window. Hover and held-key state
 * drive UpdateComplianceHighlight, and DisposeCompliance clears that state and releases the
 * subscriptions and window. ZENVAREX memory is written and read as "zenvarex.<slot>." keys in a
 * settings dictionary.
 */
using BroadcastMonitor.Aja;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace BroadcastMonitor.App;

public partial class ScopePane : UserControl, IAsyncDisposable
{
    /// <summary>
    /// Returns early when disposed, disabled or not allowed by the edition, so none of the state
    /// below changes in those cases.
    /// </summary>
    void UpdateCompliance()
    {
        if (disposed || !complianceChecksEnabled || !EditionPolicy.AllowsSignalCompliance(edition)) return;
        // Any change to the primary, audio, second-source or audio-track selection alters this
        // key. That drops the subscriptions and resets the latched results.
        string assignment = $"{InputId}|{AudioInputId}|{(SecondInputSelector.SelectedItem as VideoInputDescriptor)?.Id}|{AudioTrackSelector.SelectedIndex}";
        if (complianceAssignment != assignment)
        {
            foreach (IDisposable subscription in complianceSubscriptions) subscription.Dispose();
            complianceSubscriptions.Clear(); compliance.Reset(true); complianceStreams = 0; complianceAssignment = assignment;
        }
        // Only a view that implements IOptionalVideoSourceScope with RequiresVideoSource false
        // counts as not using input; any other view, including null, does.
        bool usesInput = view is not IOptionalVideoSourceScope { RequiresVideoSource: false };
        var routes = (route, secondRoute, audioRoute, usesInput);
        // A route change resubscribes without resetting latched results, unlike an assignment
        // change. Because the count is checked too, every call retries while nothing is
        // subscribed.
        if (complianceRoutes != routes || complianceSubscriptions.Count == 0)
        {
            foreach (IDisposable subscription in complianceSubscriptions) subscription.Dispose();
            complianceSubscriptions.Clear(); complianceStreams = 0; complianceRoutes = routes;
            if (usesInput && route is not null)
            {
                // The audio module treats its primary source as audio-only.
                AddComplianceSource(route, InputSelector.SelectedItem as VideoInputDescriptor, "Source", ModuleId == "audio");
                if (view is IComparisonScope && secondRoute is not null)
                    AddComplianceSource(secondRoute, SecondInputSelector.SelectedItem as VideoInputDescriptor, "Source 2", false);
            }
            if (usesInput && HasSeparateAudio && audioRoute is not null)
                AddComplianceSource(audioRoute, AudioInputSelector.SelectedItem as VideoInputDescriptor, "Audio source", true);
        }
        // Adds one placeholder each for a comparison second source with no route and for a
        // selected separate audio input with no route, so the snapshot can wait for them. Example:
        // primary with video and audio, no separate audio, comparison with no second route gives 2
        // + 1 = 3.
        int expected = complianceStreams + (view is IComparisonScope && secondRoute is null ? 1 : 0) + (HasSeparateAudio && AudioInputId is not null && audioRoute is null ? 1 : 0);
        // Asks for at least one stream even when nothing is subscribed.
        SignalComplianceSnapshot snapshot = compliance.Read(Math.Max(1, expected));
        if (!usesInput) snapshot = snapshot with
        {
            Status = SignalComplianceStatus.NotApplicable,
            Profiles = [],
            Issues = [],
            Coverage = "Wall clock mode has no input signal to check."
        };
        // Any status not listed here, including future ones, shows as WAITING.
        string status = snapshot.Status switch { SignalComplianceStatus.Pass => "PASS", SignalComplianceStatus.Fail => "FAIL (latched)", SignalComplianceStatus.Unknown => "UNKNOWN", SignalComplianceStatus.NotApplicable => "N/A", _ => "WAITING" };
        ComplianceLight.Fill = snapshot.Status switch { SignalComplianceStatus.Pass => Brushes.MediumSeaGreen, SignalComplianceStatus.Fail => Brushes.IndianRed, SignalComplianceStatus.NotApplicable => (Brush)FindResource("MutedTextBrush"), _ => Brushes.Goldenrod };
        ComplianceGlyph.Text = snapshot.Status switch { SignalComplianceStatus.Pass => "✓", SignalComplianceStatus.Fail => "!", SignalComplianceStatus.NotApplicable => "–", _ => "?" };
        string tip = "Signal compliance: " + status + " · Hover or hold V to flag violations · Click for ranges and worst excursions · Shift+Click to reset";
        ComplianceButton.ToolTip = tip; AutomationProperties.SetName(ComplianceButton, tip);
        // Only reaches the details window while one is open.
        complianceWindow?.Present(snapshot);
    }
    /// <summary>
    /// Counts the streams it subscribes into complianceStreams. Audio from a video descriptor is
    /// checked only when there is no separate audio input, so audio is not counted twice. Example:
    /// HasVideo and HasAudio with no separate audio adds 2.
    /// </summary>
    void AddComplianceSource(InputRoute input, VideoInputDescriptor? descriptor, string label, bool audioOnly)
    {
        if (descriptor is null) return;
        bool video = !audioOnly && descriptor.HasVideo;
        bool audio = audioOnly || (descriptor.HasAudio && !HasSeparateAudio);
        if (!video && !audio) return;
        complianceStreams += (video ? 1 : 0) + (audio ? 1 : 0);
        complianceSubscriptions.Add(SignalComplianceMonitor.Subscribe(input.Frames, compliance, label, video, audio, input.Playback));
    }
    /// <summary>
    /// The highlight is on only while not disposed, checks are enabled, the edition allows them,
    /// and the V key is held or the button is hovered.
    /// </summary>
    void UpdateComplianceHighlight() => (view as IScopeComplianceHighlight)?.SetFlagValuesOutOfCompliance(!disposed && complianceChecksEnabled && EditionPolicy.AllowsSignalCompliance(edition) && (complianceKeyHeld || complianceHovered));
    void Compliance_MouseEnter(object sender, MouseEventArgs e) { complianceHovered = true; UpdateComplianceHighlight(); }
    void Compliance_MouseLeave(object sender, MouseEventArgs e) { complianceHovered = false; UpdateComplianceHighlight(); }
    void Compliance_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Clears hover when the button is hidden, so the highlight does not stay on for a button
        // that cannot be left.
        if (!ComplianceButton.IsVisible) { complianceHovered = false; UpdateComplianceHighlight(); }
    }
    void Compliance_Click(object sender, RoutedEventArgs e)
    {
        if (!complianceChecksEnabled || !EditionPolicy.AllowsSignalCompliance(edition) || disposed) return;
        // Shift+Click resets the latched results and refreshes without opening or activating the
        // window.
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) { compliance.Reset(true); UpdateCompliance(); return; }
        UpdateCompliance();
        // One details window per pane; a later click brings the existing one forward.
        if (complianceWindow is not null) { complianceWindow.Activate(); return; }
        complianceWindow = new SignalComplianceWindow(() => compliance.Reset(true)) { Owner = Window.GetWindow(this) };
        // Closing clears the key and hover state and the field, so the next click creates a new
        // window.
        complianceWindow.Closed += (_, _) => { complianceKeyHeld = complianceHovered = false; UpdateComplianceHighlight(); complianceWindow = null; };
        // Runs again now that complianceWindow is set, so Present fills the new window before it
        // is shown.
        UpdateCompliance(); complianceWindow.Show();
    }
    void DisposeCompliance()
    {
        complianceKeyHeld = complianceHovered = false;
        (view as IScopeComplianceHighlight)?.SetFlagValuesOutOfCompliance(false);
        complianceWindow?.Close(); foreach (IDisposable subscription in complianceSubscriptions) subscription.Dispose(); complianceSubscriptions.Clear();
    }
    /// <summary>
    /// Yields two pane-level controls and then any controls the view exposes. Getters read state
    /// each time they are called, and setters cast the value to bool, so a non-bool value throws.
    /// </summary>
    internal IEnumerable<ScopeControl> ExternalControls()
    {
        yield return new(
            () => new ScopeControlState("pane.status-visible", "Show status pane", "boolean", !disposed, statusPaneVisible),
            value => SetStatusPaneVisible((bool)value!));
        yield return new(
            () => new ScopeControlState("pane.snap-to-edges", "Snap to edges", "boolean", !disposed, SnappingEnabled),
            value => SnappingEnabled = (bool)value!);
        if (view is IScopeControls controls)
            foreach (ScopeControl control in controls.GetControls()) yield return control;
    }
    /// <summary>
    /// The flag is stored even in minimal UI, where the footer stays collapsed until minimal UI is
    /// turned off.
    /// </summary>
    void SetStatusPaneVisible(bool visible)
    {
        statusPaneVisible = visible;
        PaneFooter.Visibility = visible && !minimalUi ? Visibility.Visible : Visibility.Collapsed;
    }
    ContextMenu CreateScopeContextMenu()
    {
        var menu = new ContextMenu();
        // Rebuilds the items on every open so enablement and check marks reflect current state.
        // The initial build gives the menu items before its first open.
        menu.Opened += (_, _) => { menu.Items.Clear(); AddScopeCommands(menu); };
        AddScopeCommands(menu);
        return menu;
    }
    void AddScopeCommands(ContextMenu menu)
    {
        menu.SetResourceReference(FrameworkElement.StyleProperty, "SourceContextMenuStyle");
        // After the Opened handler clears the menu, the count is zero and no leading separator is
        // added.
        if (menu.Items.Count > 0) menu.Items.Add(new Separator());
        var rename = new MenuItem { Header = "Rename…", InputGestureText = "F2", IsEnabled = !disposed };
        rename.Click += RenameScope_Click;
        menu.Items.Add(rename);
        AddOutputSourceCommand(menu);
        // Replace, snapping and placement commands are offered only when the pane is not in LUT
        // mode.
        if (lutPaneMode == LutPaneMode.None)
        {
            var replaceScope = new MenuItem { Header = "Replace scope", IsEnabled = !disposed };
            // Leaves out the current module and any module the edition does not allow.
            foreach (var module in BuiltInScopes.Selectable.Where(module =>
                module.Id != ModuleId && EditionPolicy.AllowsScope(edition, module.Id)))
            {
                var item = new MenuItem { Header = module.DisplayName };
                item.Click += (_, _) => ReplaceRequested?.Invoke(this, module.Id);
                replaceScope.Items.Add(item);
            }
            menu.Items.Add(replaceScope);
            var snapping = new MenuItem { Header = "Snap to edges", IsCheckable = true, IsChecked = SnappingEnabled, ToolTip = "Hold Control while moving or resizing to bypass snapping" };
            // Reads IsChecked after the checkable item has toggled itself on click.
            snapping.Click += (_, _) => SnappingEnabled = snapping.IsChecked;
            menu.Items.Add(snapping);
            var placement = new MenuItem { Header = IsDetached ? "Return to current workspace" : "Detach scope", IsEnabled = !disposed };
            placement.Click += (_, _) => PlacementRequested?.Invoke(this);
            menu.Items.Add(placement);
        }
        var copy = new MenuItem { Header = "Copy", InputGestureText = "Ctrl+C", IsEnabled = !disposed && !copyingScope };
        copy.Click += CopyScope_Click;
        menu.Items.Add(copy);
        var saveImage = new MenuItem { Header = "Save/Copy Image", IsEnabled = !disposed && !savingImage && OutputAvailable };
        saveImage.Click += SaveImageButton_Click;
        menu.Items.Add(saveImage);
        if (EditionPolicy.AllowsReferenceFrames(edition) && ReferenceFramesWindow.Applicable(ModuleId)) AddCaptureReferenceCommand(menu);
        menu.Items.Add(new Separator());
        var camera = new MenuItem { Header = "Camera controls", IsEnabled = !disposed };
        AddCameraControlChoices(camera);
        camera.Items.Add(new Separator());
        foreach (string position in new[] { "Top", "Bottom", "Left", "Right", "Floating" })
        {
            var item = new MenuItem { Header = position, IsCheckable = true, IsChecked = cameraControlsDock == position };
            item.Click += (_, _) =>
            {
                cameraControlsDock = position;
                // Choosing a dock while no source is set defaults the camera controls to the
                // primary source.
                if (cameraControlsSource == "") cameraControlsSource = "primary";
                UpdateCameraControls(route);
            };
            camera.Items.Add(item);
        }
        var orientation = new MenuItem { Header = "Orientation" };
        foreach (string direction in new[] { "Auto", "Horizontal", "Vertical" })
        {
            var item = new MenuItem { Header = direction, IsCheckable = true, IsChecked = cameraControlsOrientation == direction };
            item.Click += (_, _) => { cameraControlsOrientation = direction; UpdateCameraControls(route); };
            orientation.Items.Add(item);
        }
        camera.Items.Add(orientation);
        menu.Items.Add(camera);
        var hub = new MenuItem { Header = statusPaneVisible ? "Hide status pane" : "Show status pane", IsEnabled = !disposed };
        hub.Click += (_, _) => SetStatusPaneVisible(!statusPaneVisible);
        menu.Items.Add(hub);
        var minimal = new MenuItem { Header = "Show scope controls", IsCheckable = true, IsChecked = !minimalUi, IsEnabled = !disposed };
        minimal.Click += (_, _) => ToggleLocalMinimalUi();
        menu.Items.Add(minimal);
        var reset = new MenuItem { Header = "Reset", ToolTip = "Restore saved scope defaults, or factory settings if none are saved", IsEnabled = !disposed };
        reset.Click += ResetScope_Click;
        menu.Items.Add(reset);
    }
    void ResetScope_Click(object sender, RoutedEventArgs e)
    {
        if (disposed) return;
        try
        {
            var savedPath = ScopeDefaultsFile.FilePath;
            // Starts from a copy of factory settings and overlays this module's saved defaults, so
            // saved values win. Example: factory gpuAdapter "" and saved "x" gives "x".
            var effective = new Dictionary<string, string>(factorySettings);
            if (ScopeDefaultsFile.Load(savedPath).Scopes.TryGetValue(ModuleId, out var saved))
            {
                foreach (var setting in saved) effective[setting.Key] = setting.Value;
            }
            ScopeReferenceSupport.Restore(view, effective);
            RestoreOutputSourceDisplay(effective);
            var gpu = effective.GetValueOrDefault("gpuAdapter", "");
            var gpuOptions = ScopeGpuSelection.Options().ToList();
            // Adds a placeholder when the effective adapter is not among the current options, so
            // the selector can still show it.
            if (!gpuOptions.Any(option => option.Id == gpu))
                gpuOptions.Add(new ScopeGpuOption(gpu, "Unavailable GPU (Automatic fallback)"));
            gpuSelector.ItemsSource = gpuOptions;
            gpuSelector.SelectedValue = gpu;
            DefaultsStatus.Text = "Scope settings reset to defaults";
        }
        catch (Exception exception)
        {
            // Steps that ran before the exception keep their effect; the message box only reports
            // the failure.
            MessageBox.Show(Window.GetWindow(this), exception.Message, "Unable to reset scope", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    void ObserveZenvarexSelection(string slot, VideoInputDescriptor? input)
    {
        // Ignores selections made while preserving or restoring, so programmatic changes do not
        // alter the remembered sources.
        if (preservingZenvarexSelection || restoringConfiguration || input is null) return;
        // Picking a non-ZENVAREX source in a slot forgets the remembered ZENVAREX source for that slot.
        if (input.ProviderId == "zenvarex") rememberedZenvarex[slot] = new(input.Id, input.DisplayName, false);
        else rememberedZenvarex.Remove(slot);
    }
    /// <summary>
    /// The slots yielded depend on whether separate audio is used and whether the view is a
    /// comparison scope.
    /// </summary>
    IEnumerable<(string Slot, SourceSelector Selector)> ZenvarexSelectors()
    {
        yield return ("video", InputSelector);
        if (HasSeparateAudio) yield return ("audio", AudioInputSelector);
        if (view is IComparisonScope) yield return ("second", SecondInputSelector);
    }
    /// <summary>
    /// Compares the part of each remembered Id before its first '/'. Example: "zenvarex:a/cam"
    /// matches "zenvarex:a".
    /// </summary>
    internal bool RemembersZenvarexPublisher(string id) => rememberedZenvarex.Values.Any(source => source.Id.Split('/')[0] == id);
    internal bool RemembersZenvarex(string id) => rememberedZenvarex.Values.Any(source => source.Id == id);
    /// <summary>
    /// True only when a slot's selected id matches and that slot currently has a route.
    /// </summary>
    internal bool HasConnectedZenvarex(string id)
    => (InputId == id && route is not null)
        || (AudioInputId == id && audioRoute is not null)
        || ((SecondInputSelector.SelectedItem as VideoInputDescriptor)?.Id == id && secondRoute is not null);
    /// <summary>
    /// Writes three keys per slot in the form "zenvarex.&lt;slot&gt;.id", ".name" and ".waiting", which
    /// LoadZenvarexSelections reads back.
    /// </summary>
    void SaveZenvarexSelections(Dictionary<string, string> settings)
    {
        foreach (var source in rememberedZenvarex)
        {
            string prefix = "zenvarex." + source.Key + ".";
            settings[prefix + "id"] = source.Value.Id;
            settings[prefix + "name"] = source.Value.Name;
            // Writes bool.ToString, which LoadZenvarexSelections compares against bool.TrueString.
            settings[prefix + "waiting"] = source.Value.Waiting.ToString();
        }
    }
    /// <summary>
    /// The first pass restores saved entries only for slots the current view has. The second pass
    /// overrides any slot whose actual input id is a ZENVAREX id, marking it waiting and keeping
    /// the saved name or a default.
    /// </summary>
    void LoadZenvarexSelections(string? inputId, IReadOnlyDictionary<string, string>? settings)
    {
        rememberedZenvarex.Clear();
        foreach (var (slot, _) in ZenvarexSelectors())
        {
            string prefix = "zenvarex." + slot + ".";
            string? id = settings?.GetValueOrDefault(prefix + "id");
            // Entries whose id is missing or lacks the "zenvarex:" prefix are dropped.
            if (id?.StartsWith("zenvarex:", StringComparison.Ordinal) == true)
                rememberedZenvarex[slot] = new(id, settings!.GetValueOrDefault(prefix + "name", "ZENVAREX Transport"), settings!.GetValueOrDefault(prefix + "waiting") == bool.TrueString);
        }
        foreach (var (slot, id) in new[] { ("video", inputId), ("audio", settings?.GetValueOrDefault("audioInputId")), ("second", settings?.GetValueOrDefault("secondInputId")) })
        {
            if (id?.StartsWith("zenvarex:", StringComparison.Ordinal) == true)
                rememberedZenvarex[slot] = new(id, rememberedZenvarex.GetValueOrDefault(slot)?.Name ?? "ZENVAREX Transport", true);
        }
    }
}

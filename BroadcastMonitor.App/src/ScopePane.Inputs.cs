/*
 * Manages the pane's input choices and the routes behind them. SetInputs rebuilds the primary
 * selector from the full input list: it filters by module, edition and an optional predicate,
 * keeps the saved or current choice visible, and appends command entries. It then rebuilds the
 * audio and second selectors and reconnects when needed. RestoreConfiguration applies saved pane
 * settings and stores the preferred input id, but it reselects only once SetInputs has filled the
 * selector. The selectingInput, refreshingInputs and restoringConfiguration flags are raised
 * around each programmatic selection change and cleared in finally blocks. DisconnectInputAsync
 * and the status callbacks use routeVersion so that a replaced route's late updates are dropped.
 */
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;
using BroadcastMonitor.Sony;
using System.Collections;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace BroadcastMonitor.App;

public partial class ScopePane : UserControl, IAsyncDisposable
{
    public void SetInputs(
        IReadOnlyList<VideoInputDescriptor> inputs,
        Func<VideoInputDescriptor, bool>? isVisible = null,
        bool updateChoicesOnly = false)
    {
        // Tone generator and text-to-speech views return before any selector is touched, so their
        // input lists stay as they are.
        if (view is ToneGeneratorView or TextToSpeechView)
        {
            return;
        }
        // Camera-control candidates are compatible video inputs from one provider, sorted by
        // display name with a case-insensitive current-culture comparison.
        sonyControlInputs = inputs
            .Where(input => input.ProviderId == "sony" && input.HasVideo && input.IsCompatible)
            .OrderBy(input => input.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        RefreshIndependentCameraAsync();
        zenvarexFallback = inputs.FirstOrDefault(input => input.Id == "test:bars-hd-excursions");
        var selected = InputSelector.SelectedItem as VideoInputDescriptor;
        // A pending preferred id from a restore or SelectInput wins over the current selection.
        // selected is looked up in the new list only when the combo box has nothing selected.
        var desiredId = preferredInputId ?? selected?.Id;
        selected ??= inputs.FirstOrDefault(input => input.Id == desiredId);
        // An input is shown if it has video, or if the pane has no separate audio selector and the
        // module is audio, diagnostics or captions. Reference-provider inputs also need both the
        // edition and the module to allow reference frames. A supplied predicate must accept the
        // input too.
        var visibleInputs = inputs
            .Where(input =>
                (input.HasVideo || !HasSeparateAudio &&
                 ModuleId is "audio" or "diagnostics" or "captions") &&
                (input.ProviderId != "reference" || EditionPolicy.AllowsReferenceFrames(edition) && ReferenceFramesWindow.Applicable(ModuleId)) &&
                (isVisible?.Invoke(input) ?? true))
            .ToList();
        // A saved id that matches nothing becomes an incompatible placeholder split at the first
        // colon, so the user still sees it. For example, "file:a:b" gives provider "file" and id
        // "a:b". An id without a colon gets no placeholder.
        if (selected is null && !string.IsNullOrEmpty(desiredId) && desiredId.Contains(':'))
        {
            var separator = desiredId.IndexOf(':');
            selected = new VideoInputDescriptor(desiredId[..separator], desiredId[(separator + 1)..], "Unavailable input: " + desiredId, [])
            {
                IsCompatible = false,
                CompatibilityReason = "The saved input is not available on this computer."
            };
        }
        // A tone-generator selection that the filter dropped is not re-added; clearing the
        // preferred and desired ids lets the fallback chain below pick another entry. Any other
        // selection missing from the list is appended so it stays displayed.
        var missingTone = selected?.ProviderId == "tone-generator" && !visibleInputs.Any(input => input.Id == selected.Id);
        if (missingTone)
        {
            preferredInputId = null;
            desiredId = null;
        }
        else if (selected is not null && visibleInputs.All(input => input.Id != selected.Id))
        {
            visibleInputs.Add(selected);
        }
        // Command entries go last, after every real input. The camera command is added for every
        // edition; the network and crop commands only when the edition allows them.
        if (EditionPolicy.AllowsNetworkSourceSetup(edition))
        {
            visibleInputs.Add(new("network-command", "add", "Add Network Source…", []));
        }
        visibleInputs.Add(new("sony-command", "add", "Add Sony Camera…", []));
        if (EditionPolicy.AllowsCroppedSources(edition))
        {
            visibleInputs.Add(new("crop-command", "add", "Add Cropped Source…", []));
        }
        refreshingInputs = selectingInput = true;
        try
        {
            InputSelector.ItemsSource = visibleInputs;
            // Selection order: the desired id, then the previous or placeholder selection (skipped
            // when the tone input was dropped), then the test-bars input, then the first entry
            // that is not a command. The result is null when none exists.
            InputSelector.SelectedItem = visibleInputs.FirstOrDefault(input => input.Id == desiredId)
                ?? (missingTone ? null : selected)
                ?? visibleInputs.FirstOrDefault(input => input.Id == "test:bars-hd-excursions")
                ?? visibleInputs.FirstOrDefault(input => input.ProviderId is not ("crop-command" or "sony-command" or "network-command"));
        }
        finally
        {
            refreshingInputs = selectingInput = false;
        }
        // The audio and second-input lists are rebuilt from the same unfiltered inputs and
        // predicate, not from visibleInputs.
        if (HasSeparateAudio)
        {
            SetAudioInputs(inputs, isVisible, updateChoicesOnly);
        }
        if (view is IComparisonScope)
        {
            SetSecondInputs(inputs, isVisible, updateChoicesOnly);
        }
        // While no route exists, the id of a pending connection stands in for the route id.
        var routeId = route?.Descriptor.Id ?? primaryPendingInputId;
        var primaryChanged = routeId != InputId;
        var isAnyToneRoute = (InputId?.StartsWith("tone-generator:", StringComparison.Ordinal) ?? false) ||
            (routeId?.StartsWith("tone-generator:", StringComparison.Ordinal) ?? false);
        // A choices-only refresh stops here, unless a tone route is involved and the selection no
        // longer matches the route.
        if (updateChoicesOnly && !(isAnyToneRoute && primaryChanged))
        {
            return;
        }
        // Reconnects when the selection differs from the route. When no connection is pending, it
        // also reconnects if there is no route, the route faulted, or a non-tone route stopped. A
        // stopped tone route is left alone because ShowStatus tells the user to press Play.
        if (primaryChanged || (!primaryConnecting && (route is null ||
            route.Status.State == VideoInputState.Faulted || (!isAnyToneRoute && route.Status.State == VideoInputState.Stopped))))
        {
            selectingInput = true;
            try
            {
                InputSelector_SelectionChanged(null, null!);
            }
            finally
            {
                selectingInput = false;
            }
        }
    }

    public void RestoreConfiguration(
        string? inputId,
        IReadOnlyDictionary<string, string>? settings)
    {
        // Stored first, so a later SetInputs call picks this id even if the reselection below is
        // skipped.
        preferredInputId = inputId;
        RestoreOutputSourceDisplay(settings);
        var source = settings?.GetValueOrDefault("paneCameraControls");
        // Unknown camera-controls sources become an empty string. A missing or unrecognized dock
        // falls back to "Bottom", and a missing or unrecognized orientation falls back to "Auto".
        cameraControlsSource = source is "primary" or "second" || IsIndependentSonyCamera(source) ? source : "";
        var controlsDock = settings?.GetValueOrDefault("paneCameraControlsDock");
        cameraControlsDock = controlsDock is "Top" or "Left" or "Right" or "Floating"
            ? settings!.GetValueOrDefault("paneCameraControlsDock")!
            : "Bottom";
        var controlsOrientation = settings?.GetValueOrDefault("paneCameraControlsOrientation");
        cameraControlsOrientation = controlsOrientation is "Horizontal" or "Vertical"
            ? settings!.GetValueOrDefault("paneCameraControlsOrientation")!
            : "Auto";
        // Minimal UI is on only when the value parses to true. Snapping and the status pane are on
        // unless the value parses to false, so a missing value or "yes" leaves them on.
        localMinimalUi = (bool.TryParse(settings?.GetValueOrDefault("paneMinimalUi"), out var minimal) && minimal);
        SnappingEnabled = !bool.TryParse(settings?.GetValueOrDefault("paneSnapping"), out var snapping) || snapping;
        ApplyMinimalUi();
        LoadZenvarexSelections(inputId, settings);
        SetScopeTitle(settings?.GetValueOrDefault("paneTitle"));
        SetStatusPaneVisible(!bool.TryParse(settings?.GetValueOrDefault("paneStatusVisible"), out var status) || status);
        if (settings?.TryGetValue("audioInputId", out var saved) == true)
        {
            preferredAudioInputId = saved;
        }
        if (settings?.TryGetValue("secondInputId", out var savedSecond) == true)
        {
            preferredSecondInputId = savedSecond;
        }
        if (settings is not null)
        {
            ScopeReferenceSupport.Restore(view, settings);
            // A missing GPU id becomes "". An id absent from the current adapter options gets an
            // extra entry so the saved value can still be selected.
            var gpu = settings.GetValueOrDefault("gpuAdapter", "");
            var options = ScopeGpuSelection.Options().ToList();
            if (!options.Any(option => option.Id == gpu)) options.Add(new(gpu, "Unavailable GPU (Automatic fallback)"));
            gpuSelector.ItemsSource = options;
            gpuSelector.SelectedValue = gpu;
        }
        UpdateCameraControls(route);
        RefreshIndependentCameraAsync();
        if (view is AudioScopeView audioScope)
        {
            audioScope.SetInputId(inputId);
        }
        // Reselection needs an input id and a selector already filled by SetInputs; otherwise
        // preferredInputId applies on the next SetInputs.
        if (inputId is null || InputSelector.ItemsSource is not IEnumerable<VideoInputDescriptor> visibleInputs)
        {
            return;
        }
        restoringConfiguration = selectingInput = true;
        try
        {
            var restored = visibleInputs.FirstOrDefault(x => x.Id == inputId)
                ?? visibleInputs.FirstOrDefault(x => x.Id == "test:bars-hd-excursions")
                ?? visibleInputs.FirstOrDefault();
            InputSelector.SelectedItem = restored;
            // The audio selection is restored only when the preferred audio id is in that
            // selector's list; otherwise the current audio choice stays.
            if (HasSeparateAudio && AudioInputSelector.ItemsSource is IEnumerable<VideoInputDescriptor> audioInputs)
            {
                var restoredAudio = audioInputs.FirstOrDefault(input => input.Id == preferredAudioInputId);
                if (restoredAudio is not null)
                {
                    AudioInputSelector.SelectedItem = restoredAudio;
                }
            }
        }
        finally
        {
            restoringConfiguration = selectingInput = false;
        }
    }

    internal void SelectInput(string inputId)
    {
        // Ids that are not in the current list are ignored, and preferredInputId is left
        // unchanged.
        if (InputSelector.ItemsSource is not IEnumerable<VideoInputDescriptor> available ||
            !available.Any(input => input.Id == inputId))
        {
            return;
        }
        if (InputId == inputId)
        {
            // Reselecting the input that is already current calls ObserveZenvarexSelection here.
            ObserveZenvarexSelection("video", InputSelector.SelectedItem as VideoInputDescriptor);
        }
        // Remembered so that later SetInputs rebuilds keep this input selected.
        preferredInputId = inputId;
        selectingInput = true;
        try
        {
            if (InputSelector.ItemsSource is IEnumerable<VideoInputDescriptor> visibleInputs)
            {
                InputSelector.SelectedItem = visibleInputs.FirstOrDefault(input => input.Id == inputId);
            }
        }
        finally
        {
            selectingInput = false;
        }
    }

    internal void SelectCompatibleInput(VideoInputDescriptor input)
    {
        // Incompatible inputs are ignored. With a separate audio selector, an input without video
        // goes to that selector only if it has audio and is listed there; otherwise nothing
        // changes.
        if (!input.IsCompatible)
        {
            return;
        }
        if (HasSeparateAudio && !input.HasVideo)
        {
            if (input.HasAudio &&
                AudioInputSelector.ItemsSource is IEnumerable<VideoInputDescriptor> audioInputs &&
                audioInputs.FirstOrDefault(candidate => candidate.Id == input.Id) is { } audioInput)
            {
                AudioInputSelector.SelectedItem = audioInput;
            }
            return;
        }
        // Audio modules accept audio inputs, diagnostics and captions accept either kind, and
        // every other module requires video.
        var supported = ModuleId switch
        {
            "audio" => input.HasAudio,
            "diagnostics" or "captions" => input.HasVideo || input.HasAudio,
            _ => input.HasVideo
        };
        if (supported)
        {
            SelectInput(input.Id);
        }
    }

    private void Input_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Shift-clicking the item that is already selected asks every pane to use this input. This
        // is skipped after disposal and during programmatic selection.
        if (!disposed && !selectingInput && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) &&
            e.OriginalSource is DependencyObject source &&
            InputSelector.ContainerFromElement(source) is ComboBoxItem { IsSelected: true } &&
            InputSelector.SelectedItem is VideoInputDescriptor selected)
        {
            SelectInputForAllRequested?.Invoke(this, selected.Id);
        }
    }

    private void SourceRequirement_Changed()
    {
        // Source selectors are hidden when the view says it does not need a video source. The
        // handler is then rerun with the earlier flag value restored rather than false, because
        // this may run inside another selection change.
        SourceSelectors.Visibility = view is IOptionalVideoSourceScope optional && !optional.RequiresVideoSource
            ? Visibility.Collapsed
            : Visibility.Visible;
        var changing = selectingInput;
        selectingInput = true;
        try
        {
            InputSelector_SelectionChanged(null, null!);
        }
        finally
        {
            selectingInput = changing;
        }
    }

    internal void SetSourceThumbnails(Func<IReadOnlyCollection<string>> openSources, Func<IReadOnlyList<string>> recentSources,
        Func<IReadOnlyCollection<string>> availableSources, Func<VideoInputDescriptor, bool> available,
        Func<VideoInputDescriptor, Task<BitmapSource?>> load, Func<VideoInputDescriptor, bool>? canRemove = null,
        Action<VideoInputDescriptor>? remove = null,
        Func<VideoInputDescriptor, (string Label, BitmapSource? Thumbnail)>? readOpenPreview = null)
    {
        // The same callbacks go to the primary, second and audio selectors. The remove handler is
        // subscribed with +=, while the other callbacks are plain assignments.
        foreach (var selector in new[] { InputSelector, SecondInputSelector, AudioInputSelector })
        {
            selector.CanRemoveSource = canRemove;
            if (remove is not null) selector.RemoveSourceRequested += remove;
            selector.OpenSourceIds = openSources;
            selector.RecentSourceIds = recentSources;
            selector.AvailableSourceIds = availableSources;
            selector.HasThumbnail = available;
            selector.LoadThumbnailAsync = load;
            selector.ReadOpenPreview = readOpenPreview;
        }
    }
    internal event Action<VideoInputDescriptor>? SourceUsed;
    internal event Action<SourceSelector>? FileSourceRequested;
    internal event Action<bool>? NetworkSourceRequested;
    private bool HandleNetworkSourceCommand(ComboBox selector, SelectionChangedEventArgs? change, bool second)
    {
        // Returns false unless the network command entry was chosen. If it was, the selection is
        // reverted to the item this change removed, or null when there are no change args. The
        // request is queued with BeginInvoke so it runs after the current selection change
        // finishes.
        if ((selector.SelectedItem as VideoInputDescriptor)?.Id != "network-command:add") return false;
        refreshingInputs = true;
        try { selector.SelectedItem = change?.RemovedItems.OfType<VideoInputDescriptor>().FirstOrDefault(); }
        finally { refreshingInputs = false; }
        Dispatcher.BeginInvoke(() => NetworkSourceRequested?.Invoke(second));
        return true;
    }

    internal async Task DisconnectInputAsync(string inputId)
    {
        // Disconnect order: camera controls first, then the second and audio selectors, then the
        // primary route, but only if that route uses this input.
        if (cameraControlsSource == inputId)
        {
            await SelectCameraControlsAsync("");
        }
        if ((SecondInputSelector.SelectedItem as VideoInputDescriptor)?.Id == inputId)
        {
            preferredSecondInputId = null;
            refreshingInputs = true;
            try { SecondInputSelector.SelectedItem = null; }
            finally { refreshingInputs = false; }
            await SwitchSecondInputAsync();
        }
        if (HasSeparateAudio && AudioInputId == inputId)
        {
            preferredAudioInputId = NoAudio.Id;
            refreshingInputs = true;
            try { AudioInputSelector.SelectedItem = NoAudio; }
            finally { refreshingInputs = false; }
            await SwitchAudioInputAsync();
        }
        if (InputId != inputId)
        {
            return;
        }
        EndExampleListening(null);
        // Bumping the version makes queued status callbacks from the old route drop their updates.
        Interlocked.Increment(ref routeVersion);
        primaryConnecting = false;
        primaryPendingInputId = null;
        preferredInputId = null;
        scopeTransport.CloseFor(InputSelector);
        // The route is detached from the field and its handler is removed before it is disposed,
        // so no status event is handled during teardown.
        var current = route;
        route = null;
        SetViewSource(null);
        InputSelector.SelectedItem = null;
        if (current is not null)
        {
            current.StatusChanged -= Route_StatusChanged;
            await current.DisposeAsync();
        }
    }

    private void Route_StatusChanged(VideoInputStatus status)
    {
        // The version is read on the calling thread. The dispatcher callback then runs only if the
        // pane is still live and no route change happened since; it prefers the current route's
        // status over the reported one.
        var version = Volatile.Read(ref routeVersion);
        _ = Dispatcher.InvokeAsync(() =>
        {
            if (!disposed && version == routeVersion)
            {
                ShowStatus(route?.Status ?? status);
            }
        });
    }

    private void ShowStatus(VideoInputStatus status)
    {
        var session = route?.DiagnosticId;
        // A line is logged only when the session or the state changes, so repeated updates with
        // the same state write nothing.
        if (session != loggedStatusSession || loggedInputState != status.State)
        {
            loggedStatusSession = session;
            loggedInputState = status.State;
            DiagnosticLog.Write("InputHealth", $"Session {session}; {ModuleId}: {status.State}; {status.Message}");
        }
        InputSelector.RefreshCurrentLabel(route);
        // A tone route whose capture is stopped shows its capture status instead, so the text
        // reads "Press Play".
        var tone = route?.Descriptor.ProviderId == "tone-generator" && route.CaptureStatus.State == VideoInputState.Stopped;
        if (tone)
        {
            status = route!.CaptureStatus;
        }
        PaneStatus.Text = status.State switch
        {
            VideoInputState.Running => routeLabel,
            VideoInputState.Buffering => routeLabel + " · BUFFERING",
            VideoInputState.Stopped when tone => routeLabel + " · Press Play",
            VideoInputState.Stopped => routeLabel + " · Waiting for Source",
            VideoInputState.Faulted => routeLabel + " · Check source settings",
            _ => routeLabel + " · " + ScopeStatusPresentation.State(status.State)
        };
        PaneStatus.ToolTip = status.Message;
        // The diagnostics module never counts as unavailable. The primary presentation and picture
        // inspection are refreshed only when availability actually changes.
        var unavailable = ModuleId != "diagnostics" && !status.KeepsScopeSource;
        UpdatePowerRequest();
        if (unavailable != viewUnavailable)
        {
            viewUnavailable = unavailable;
            SetPrimaryPresentation(route);
            if (pictureInspectionLock.LockedKey != Key.None)
            {
                UpdatePictureInspection();
            }
        }
        RefreshPauseSources();
    }
}

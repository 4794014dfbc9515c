/*
 * Lets outside callers drive a scope pane: assigning, releasing and restoring network sources,
 * listing and setting external input slots, issuing playback commands, and running external
 * inspections. It also shows a hover hint in the footer and hosts the LUT pane modes. Most
 * external entry points return short status strings such as "ok", "unavailable" or
 * "invalid-arguments" rather than throwing. The slot list from ExternalInputSelectors ties these
 * together: listing, setting, route state and playback all look up the same slot ids "primary",
 * "second" and "audio". The remembered table is shared with RestoreZenvarexInput, which relies on
 * the waiting entries that ExpireZenvarexInput writes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

public partial class ScopePane : UserControl, IAsyncDisposable
{
    /// <summary>
    /// Replaces a lost network source in every slot that currently shows it. The slot remembers it
    /// as waiting so RestoreZenvarexInput can bring it back. The preserving flag stays set for the
    /// whole loop so selection changes made here are treated as preservation.
    /// </summary>
    internal void ExpireZenvarexInput(string id)
    {
        preservingZenvarexSelection = true;
        try
        {
            // The matching bindings are copied with ToArray before the loop, because the loop
            // changes SelectedItem, and that would change which bindings the filter matches.
            foreach (var binding in ZenvarexSelectors().Where(item => (item.Selector.SelectedItem as VideoInputDescriptor)?.Id == id).ToArray())
            {
                var role = binding.Slot; var selector = binding.Selector;
                var expired = (VideoInputDescriptor)selector.SelectedItem!;
                // The entry is stored with its waiting flag set to true, which is the condition
                // RestoreZenvarexInput checks before it selects the source again.
                rememberedZenvarex[role] = new RememberedZenvarex(expired.Id, expired.DisplayName, true);
                // The replacement is chosen in order: the test input with the exact id shown, then
                // any input whose provider is "test", then the shared fallback. The fallback is
                // only used for non-audio roles.
                var replacement = selector.Items.OfType<VideoInputDescriptor>()
                    .FirstOrDefault(choice => choice.Id == "test:bars-hd-excursions")
                    ?? selector.Items.OfType<VideoInputDescriptor>().FirstOrDefault(choice => choice.ProviderId == "test");
                if (replacement is null && role != "audio" && zenvarexFallback is not null)
                {
                    replacement = zenvarexFallback;
                    // The fallback is not yet in the selector's items, so it is appended by
                    // rebuilding ItemsSource. refreshingInputs is raised around that swap and
                    // cleared in finally, even if the assignment throws.
                    refreshingInputs = true;
                    try { selector.ItemsSource = selector.Items.OfType<VideoInputDescriptor>().Append(replacement).ToArray(); }
                    finally { refreshingInputs = false; }
                }
                // Audio falls back to NoAudio rather than a test source. The video role goes
                // through SelectInput, and any other role records the replacement id as its
                // preferred second input, which may be null.
                if (role == "audio")
                {
                    preferredAudioInputId = NoAudio.Id;
                    selector.SelectedItem = NoAudio;
                }
                else if (role == "video")
                {
                    if (replacement is not null) SelectInput(replacement.Id);
                    else selector.SelectedItem = null;
                }
                else
                {
                    preferredSecondInputId = replacement?.Id;
                    selector.SelectedItem = replacement;
                }
            }
        }
        finally { preservingZenvarexSelection = false; }
    }

    internal bool RestoreZenvarexInput(VideoInputDescriptor input)
    {
        var restored = false;
        foreach (var binding in ZenvarexSelectors().ToArray())
        {
            var role = binding.Slot; var selector = binding.Selector;
            // Only slots that remember this exact id are considered. Finding a match makes the
            // method return true, even if the restore below does not happen.
            if (!rememberedZenvarex.TryGetValue(role, out var remembered) || remembered.Id != input.Id) continue;
            restored = true;
            // A slot is only re-selected when it is still waiting and the returning input is
            // compatible. An entry that is not waiting still counts as found.
            if (!remembered.Waiting || !input.IsCompatible) continue;
            // The selector's own item with the same id is selected, not the passed descriptor, so
            // SelectedItem stays one of the control's items.
            if (selector.Items.OfType<VideoInputDescriptor>().FirstOrDefault(item => item.Id == input.Id) is { } replacement)
            {
                preservingZenvarexSelection = true;
                try
                {
                    if (role == "video") SelectInput(input.Id);
                    else
                    {
                        if (role == "audio") preferredAudioInputId = input.Id;
                        else preferredSecondInputId = input.Id;
                        selector.SelectedItem = replacement;
                    }
                }
                finally { preservingZenvarexSelection = false; }
                // The waiting flag is cleared only when the selection actually took. If
                // SelectInput or the selector rejected it, the entry stays waiting for a later
                // call.
                if ((selector.SelectedItem as VideoInputDescriptor)?.Id == input.Id)
                    rememberedZenvarex[role] = new RememberedZenvarex(input.Id, input.DisplayName, false);
            }
        }
        return restored;
    }

    /// <summary>
    /// An input is external when it is compatible and its provider id does not end in "-command".
    /// For example, a provider "replay-command" is excluded.
    /// </summary>
    internal static bool IsExternalInput(VideoInputDescriptor input) =>
        input.IsCompatible && !input.ProviderId.EndsWith("-command", StringComparison.Ordinal);

    private IEnumerable<(string Id, SourceSelector Selector)> ExternalInputSelectors()
    {
        // A view that does not need a video source exposes no slots at all, so every external slot
        // lookup then fails. Otherwise "primary" is always listed, "second" only for comparison
        // views, and "audio" only with separate audio.
        if (view is IOptionalVideoSourceScope optionalSource && !optionalSource.RequiresVideoSource) yield break;
        yield return ("primary", InputSelector);
        if (view is IComparisonScope) yield return ("second", SecondInputSelector);
        if (HasSeparateAudio) yield return ("audio", AudioInputSelector);
    }

    internal IReadOnlyList<ExternalInputSlot> ReadExternalInputSlots(IReadOnlySet<string> catalogIds) =>
        [.. ExternalInputSelectors().Select(slot =>
        {
            var selected = ExternalInput.From(slot.Selector.SelectedItem as VideoInputDescriptor);
            // The options are the ids of the slot's items that pass CanSelectExternalInput, with
            // duplicates removed by Distinct.
            IReadOnlyList<string> options = [.. slot.Selector.Items.OfType<VideoInputDescriptor>()
                .Where(input => CanSelectExternalInput(slot.Id, input, catalogIds))
                .Select(input => input.Id).Distinct()];
            return new ExternalInputSlot(
                slot.Id, selected,
                options,
                ReadExternalRouteState(slot.Id, slot.Selector.SelectedItem as VideoInputDescriptor),
                ReadExternalPlayback(slot.Id));
        })];

    private IVideoPlayback? ExternalPlaybackForSlot(string id)
    {
        // An unknown id gives the default tuple, whose Selector is null, and the method then
        // returns null.
        var selector = ExternalInputSelectors().FirstOrDefault(slot => slot.Id == id).Selector;
        var slotRoute = id == "second" ? secondRoute : id == "audio" ? audioRoute : route;
        // Playback is only exposed for a non-network input when the slot's route currently carries
        // that same descriptor id. A stale route belonging to an earlier selection yields null.
        return selector?.SelectedItem is VideoInputDescriptor input && !input.IsNetworkSource &&
            slotRoute?.Descriptor.Id == input.Id ? slotRoute.Playback : null;
    }

    private ExternalPlayback? ReadExternalPlayback(string slot)
    {
        var state = ExternalPlaybackForSlot(slot)?.PlaybackState;
        return state is { } current
            ? new ExternalPlayback(current.IsPlaying, current.IsLooping,
                current.Position.TotalSeconds, current.Duration.TotalSeconds,
                current.SeekTarget?.TotalSeconds)
            : null;
    }

    internal string ExecuteExternalPlayback(string slot, string command, object? value)
    {
        // Arguments are checked first. "seek" needs a finite, non-negative double, and "loop"
        // needs a bool. The other named commands need a null value. Any other command name counts
        // as invalid.
        if (command is "seek" ? value is not double position || !double.IsFinite(position) || position < 0 : command is "loop" ? value is not bool :
            command is "play" or "stop" or "back" or "pause" or "toggle" or "restart" or "forward" ? value is not null : true)
            return "invalid-arguments";
        if (ExternalPlaybackForSlot(slot) is not { } playback) return "unavailable";
        switch (command)
        {
            case "seek":
                // A target past the duration is rejected. For example, seeking to 12.5 on a 10
                // second clip returns "out-of-range". The MaxValue check rejects values that
                // TimeSpan.FromSeconds could not represent.
                if ((double)value! > playback.PlaybackState.Duration.TotalSeconds ||
                    (double)value >= TimeSpan.MaxValue.TotalSeconds) return "out-of-range";
                playback.Seek(TimeSpan.FromSeconds((double)value));
                break;
            case "loop": playback.SetLooping((bool)value!); break;
            // "restart" means seeking to zero and then playing, in that order.
            case "restart":
                playback.Seek(TimeSpan.Zero);
                playback.Play();
                break;
            default:
                // The remaining commands are play, stop, back, pause, toggle and forward. Their
                // names are parsed into PlaybackCommand without regard to case.
                PlaybackCommands.Execute(playback, Enum.Parse<PlaybackCommand>(command, true), false);
                break;
        }
        return "ok";
    }

    private string ReadExternalRouteState(string slot, VideoInputDescriptor? input)
    {
        // No selection, or the NoAudio entry, counts as unassigned before any route is checked.
        if (input is null || input.Id == NoAudio.Id) return "unassigned";
        var (slotRoute, connecting, faulted) = slot switch
        {
            "second" => (secondRoute, secondConnecting, secondRouteError is not null),
            "audio" => (audioRoute, audioConnecting, audioRouteError is not null),
            _ => (route, primaryConnecting, primaryRouteFaulted)
        };
        // A live route's status takes precedence. With no route, the slot's fault flag gives
        // "faulted", then its connecting flag gives "connecting", and otherwise it is "offline".
        // Unknown states also map to "offline".
        return slotRoute?.Status.State switch
        {
            VideoInputState.Starting => "connecting",
            VideoInputState.Running => "live",
            VideoInputState.NoSignal => "no-signal",
            VideoInputState.Faulted => "faulted",
            VideoInputState.Buffering => "buffering",
            null when faulted => "faulted",
            null => connecting ? "connecting" : "offline",
            _ => "offline"
        };
    }

    /// <summary>
    /// NoAudio is always allowed in the audio slot. Any other input must be in the catalog and
    /// external, and must fit the slot. The audio slot needs audio and the second slot needs video.
    /// The primary slot of an audio module needs audio. Other primary slots need video, or
    /// audio-only input in the diagnostics and captions modules.
    /// </summary>
    private bool CanSelectExternalInput(string slot, VideoInputDescriptor input, IReadOnlySet<string> catalogIds) =>
        (slot == "audio" && input.Id == NoAudio.Id) || (
            catalogIds.Contains(input.Id) && IsExternalInput(input) && (slot switch
            {
                "audio" => input.HasAudio,
                "second" => input.HasVideo,
                _ => ModuleId == "audio" ? input.HasAudio :
                    input.HasVideo || (input.HasAudio && ModuleId is "diagnostics" or "captions"),
            }));

    internal string SetExternalInput(string slotId, string inputId, IReadOnlySet<string> catalogIds)
    {
        var slot = ExternalInputSelectors().FirstOrDefault(slot => slot.Id == slotId).Selector;
        // A missing slot and a disposed pane both return "unavailable". An input that is missing
        // or not allowed for this slot returns "input-unavailable".
        if (slot is null || disposed) return "unavailable";
        var input = slot.Items.OfType<VideoInputDescriptor>().FirstOrDefault(choice =>
            choice.Id == inputId && CanSelectExternalInput(slotId, choice, catalogIds));
        if (input is null) return "input-unavailable";
        if (ReferenceEquals(slot.SelectedItem, input)) return "ok";
        // The primary slot changes through SelectInput, and other slots set SelectedItem directly.
        // The result is then checked by reference, because the change can be refused.
        if (slotId == "primary") SelectInput(inputId);
        else slot.SelectedItem = input;
        return ReferenceEquals(slot.SelectedItem, input) ? "ok" : "input-unavailable";
    }

    private void InitializePictureHoverHints()
    {
        PaneFooter.MinHeight = 28;
        // The timer polls every 100 ms at background priority, and only while the pointer is over
        // the pane. This catches hint changes that happen without any mouse movement.
        var timer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };
        // Only a hint whose owning pane is this one shows here.
        void ShowHovered() => ShowPictureHoverHint(TryGetPictureHoverHint(Mouse.DirectlyOver as DependencyObject,
            out var owner, out var hint) && owner == this ? hint : null);
        timer.Tick += (_, _) => { if (IsMouseOver) ShowHovered(); };
        MouseEnter += (_, _) => timer.Start();
        MouseLeave += (_, _) =>
        {
            timer.Stop();
            ShowPictureHoverHint(null);
        };
        Unloaded += (_, _) => timer.Stop();
        // When the footer becomes visible, the hint is re-evaluated, because ShowPictureHoverHint
        // shows nothing while the footer is hidden.
        PaneFooter.IsVisibleChanged += (_, e) => { if ((bool)e.NewValue) ShowHovered(); };
        // handledEventsToo makes moves that child controls mark as handled still update the hint.
        AddHandler(
            Mouse.MouseMoveEvent,
            new MouseEventHandler((_, _) => ShowHovered()),
            handledEventsToo: true);
    }

    /// <summary>
    /// Finds the pane whose fixed Hint footer should describe the hovered control.
    /// The hint is taken from the nearest tooltip among the hovered element and
    /// its ancestors.
    /// </summary>
    internal static bool TryGetPictureHoverHint(
        DependencyObject? hovered, out ScopePane? pane, out string? hint)
    {
        pane = null;
        hint = null;
        object? hoveredTooltip = null;
        // The walk goes up through MainWindow.HintParent until it reaches a ScopePane or runs out
        // of parents.
        for (var source = hovered; source is not null; source = MainWindow.HintParent(source))
        {
            // A pointer over a menu or transient popup is not over the pane,
            // even when the menu was opened from it. Reject such a target
            // before consulting the shortcut, video-only hint, or default hint.
            if (source is System.Windows.Controls.ContextMenu or Popup) return false;
            // The ??= keeps the first tooltip found, so the tooltip nearest to the hovered element
            // wins over those of its ancestors.
            hoveredTooltip ??= ToolTipService.GetToolTip(source);
            if (hoveredTooltip is PopupOnlyToolTip) return false;
            if (source is not ScopePane candidate) continue;
            // Only a live video pane shows hints, and a shortcut tooltip never appears in the
            // footer.
            if (candidate.ModuleId != "video" ||
                candidate.disposed ||
                hoveredTooltip is ScopeShortcutToolTip)
                return false;
            // A ToolTip wrapper is unwrapped to its content. Only a string or the Text of a
            // TextBlock becomes a hint, and blank text yields false.
            var tip = hoveredTooltip is ToolTip ready ? ready.Content : hoveredTooltip;
            hint = tip switch
            {
                string text => text,
                TextBlock text => text.Text,
                _ => null,
            };
            if (string.IsNullOrWhiteSpace(hint)) return false;
            pane = candidate;
            return true;
        }
        return false;
    }

    internal void ShowPictureHoverHint(string? hint)
    {
        // A hidden footer forces empty text. An unchanged text returns early, and empty text
        // collapses the hint.
        var text = PaneFooter.IsVisible ? hint ?? "" : "";
        if (PictureHoverHint.Text == text) return;
        PictureHoverHint.Text = text;
        PictureHoverHint.Visibility = text.Length == 0
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    internal event Action<InputRoute?, SharedFrameSource?>? LutPresentationChanged;

    internal bool LutPaneFixedAspect => view.PreserveAspectRatio && ContentAspectRatio > 0;

    internal FrameworkElement? ConfigureLutPane()
    {
        SetDetachedChrome(true);
        MaximizeButton.Visibility = Visibility.Collapsed;
        SourceSelectors.Visibility = Visibility.Collapsed;
        // All non-Viewer modes hide the review, compliance and AI buttons and return null. An
        // inspection view is switched to its after-LUT setting, and an audio view moves its
        // channel count control into the title actions.
        if (lutPaneMode != LutPaneMode.Viewer)
        {
            ReviewShotButton.Visibility =
                ComplianceButton.Visibility = AskAiButton.Visibility = Visibility.Collapsed;
            if (view is VideoInspectionView) view.RestoreSettings(
                new Dictionary<string, string> { ["afterLut"] = bool.TrueString });
            if (view is AudioScopeView)
            {
                SourceControls.Children.Remove(AudioChannelCountHost);
                TitleActions.Children.Insert(0, AudioChannelCountHost);
            }
            return null;
        }
        CloseScopeButton.Visibility = Visibility.Collapsed;
        // In Viewer mode, SourceControls is detached from its panel and returned, so the caller
        // can host it elsewhere.
        SourceSelectors.Children.Remove(SourceControls);
        SourceSelectors.MinWidth = 0;
        SourceSelectors.Visibility = Visibility.Visible;
        SourceControls.Margin = new Thickness(0);
        InputSelector.Width = 240;
        InputSelector.ToolTip = "Video source for the Color Grade / LUT Builder";
        return SourceControls;
    }

    private void SetPrimaryPresentation(InputRoute? input)
    {
        if (lutPaneMode == LutPaneMode.Viewer)
        {
            var previous = lutPresentation;
            // A new presentation branch is created only when the input's frame source changes, so
            // repeated calls with the same route reuse the same branch.
            if (!ReferenceEquals(lutParent, input?.Frames))
            {
                lutParent = input?.Frames;
                lutPresentation = lutParent?.CreatePresentationBranch();
            }
            var source = viewUnavailable ? null : lutPresentation;
            view.SetSource(source);
            // Handlers are notified before the old branch is disposed. The finally block disposes
            // it even if a handler throws, but only when it was actually replaced.
            try { LutPresentationChanged?.Invoke(input, source); }
            finally { if (!ReferenceEquals(previous, lutPresentation)) previous?.Dispose(); }
        }
        else if (lutPaneMode == LutPaneMode.None)
        {
            view?.SetSource(viewUnavailable ? null : input?.Frames);
        }
        else if (disposed) AttachLutScope(null, null);
    }

    internal void AttachLutScope(InputRoute? input, SharedFrameSource? source)
    {
        lutScopeRoute = input;
        lutPresentation = source;
        // A null source marks the view unavailable, which blanks the format text in
        // RefreshLutPaneFormat.
        viewUnavailable = source is null;
        view.SetSource(source);
        if (view is IPlaybackScope playback) playback.SetPlayback(input?.Playback);
        RefreshPauseSources();
        RefreshLutPaneFormat();
        UpdatePowerRequest();
    }

    private void RefreshLutPaneFormat()
    {
        if (lutPaneMode == LutPaneMode.Viewer)
        {
            UpdateAudioStatus();
            if (route is not null) ShowStatus(route.Status);
        }
        if (lutPaneMode == LutPaneMode.Scope) PaneStatus.Text = lutPresentation is null ? "Waiting for input" : "";
        FormatText.ToolTip = lutPresentation is null || viewUnavailable ? null : view.PerformanceText;
        FormatText.Text = lutPresentation is not null && !viewUnavailable
            ? ScopeStatusPresentation.Performance(ModuleId, view.PerformanceText) : "";
        // An aspect ratio of 0 turns off fixed aspect. Viewer mode always keeps the content ratio.
        ViewAspect.AspectRatio = lutPaneMode == LutPaneMode.Viewer || LutPaneFixedAspect ? ContentAspectRatio : 0;
        ViewAspect.ContentInsets = view.DisplayInsets;
    }

    internal bool PictureInspectionFocused => IsKeyboardFocused && view is IPictureInspection;

    internal bool ScopeRegionInspectionFocused(int section) =>
        IsKeyboardFocused && view is IScopeRegionInspection inspection && inspection.SupportsScopeRegion(section);

    internal bool PictureFaceInspectionAvailable => (view as IPictureInspection)?.FaceZoomAvailable ?? false;

    private static bool IsFaceInspectionKey(Key key) =>
        key == Key.F || key is >= Key.D1 and <= Key.D6;

    internal event Action<ScopePane>? FullScreenRequested;

    internal void SetFullScreen(bool value, ScopeFullScreenLayout layout)
    {
        // Borders and the output presenter are refreshed both when entering and when leaving full
        // screen. Only entering applies the layout changes.
        fullScreen = value;
        paneTallyBorder?.Refresh();
        outputSourcePresenter?.Refresh();
        if (!value) return;
        layout.Hide(PaneHeader);
        layout.Hide(PaneFooter);
        layout.Hide(SettingsToolbarHost);
        layout.Hide(CameraControlsHost);
        layout.Hide(ShotReviewHost);
        layout.Hide(ResizeHandles);
        layout.Hide(BackgroundMoveThumb);
        layout.Hide(FocusChrome);
        // The margins, background, borders and corner radii are changed through the layout object
        // rather than set directly.
        layout.Override(ViewAspect, FrameworkElement.MarginProperty, default(Thickness));
        layout.Override(PaneFrame, Border.BackgroundProperty, Brushes.Black);
        layout.Override(PaneFrame, Border.BorderThicknessProperty, default(Thickness));
        layout.Override(PaneFrame, Border.CornerRadiusProperty, default(CornerRadius));
        layout.Override(ViewHost, Border.CornerRadiusProperty, default(CornerRadius));
    }

    internal ExternalInspectionCapabilities ExternalInspectionCapabilities =>
        ExternalScopeInspection.Capabilities(view, edition);

    internal ExternalInspectionOptions? ActiveExternalInspection => externalInspection.Active;

    internal string BeginExternalInspection(ExternalInspectionSession session, Guid id, ExternalInspectionOptions options)
    {
        if (disposed) return "unavailable";
        if (options.AudioSoloChannel is { } channel)
        {
            // A solo request must be a channel from 1 to 64 with every other option at its default
            // value. For example, a solo on channel 3 with zoom also set returns
            // "invalid-arguments".
            if (channel is < 1 or > 64 ||
                options != new ExternalInspectionOptions(null, default, false, false, false, 0, 0, false, channel))
                return "invalid-arguments";
            if (view is not AudioScopeView audio || channel > audio.ExternalAudioChannelCount) return "unavailable";
            var soloActive = externalInspection.Active is not null;
            var soloResult = externalInspection.Begin(session, id, options);
            // Solo starts on the audio view only for the first active inspection. If it cannot
            // start, the just-granted inspection is released again and the call reports
            // "inspection-busy".
            if (soloResult == "ok" && !soloActive && !audio.BeginExternalSolo(channel))
            {
                externalInspection.Release(session, id);
                return "inspection-busy";
            }
            return soloResult;
        }
        var result = ExternalScopeInspection.Validate(options, ExternalInspectionCapabilities);
        if (result != "ok") return result;
        var active = externalInspection.Active is not null;
        result = externalInspection.Begin(session, id, options);
        // The view is only changed by the first inspection. A later session is passed to Begin,
        // but it does not re-apply options or cancel the pending tap.
        if (result == "ok" && !active)
        {
            pictureInspectionLock.CancelTap();
            ExternalScopeInspection.Apply(view, options);
        }
        return result;
    }

    internal void EndExternalInspection(ExternalInspectionSession session, Guid? id = null)
    {
        // The solo state is read before Release, so the choice below depends on the inspection
        // that was active when this call arrived.
        var soloing = externalInspection.Active is { AudioSoloChannel: not null };
        // Nothing is undone when Release returns false or the pane is disposed. A solo ends on the
        // audio view, and any other inspection ends by updating the picture inspection.
        if (!externalInspection.Release(session, id) || disposed) return;
        if (soloing && view is AudioScopeView audio)
        {
            audio.EndExternalSolo();
            return;
        }
        UpdatePictureInspection();
    }

    private static bool IsPictureInspectionKey(Key key) =>
        key is Key.A or Key.B or Key.E or Key.F or Key.G or Key.H or Key.M or Key.R or Key.S
            or Key.Y or Key.Z or Key.Add or Key.OemQuotes
        || ScopePaneShortcuts.RegionSection(key) != 0
        || key is >= Key.D1 and <= Key.D6;
}

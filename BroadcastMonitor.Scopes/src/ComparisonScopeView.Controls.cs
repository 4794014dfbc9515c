/*
 * Builds and drives the comparison scope's controls and interaction. At start-up it rearranges the
 * grid around added toolbars, and IScopeControls exposes its settings plus the prefixed settings
 * of whichever first-source sub-scope is active. Wheel, zoom and pan input is sent to that same
 * sub-scope according to the picture, vectorscope, channelPlot, quadBalance and combined flags.
 * Stored settings are parsed with clamped fallbacks, and paused transports supply the frames to
 * compare. The nested AlignmentPreview draws the two-source picture and, under one lock with an
 * epoch counter, promotes only pairs that were actually drawn and then presented into the
 * selection pair.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Buffers;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using BroadcastMonitor.Core;
using BroadcastMonitor.Segmentation;
namespace BroadcastMonitor.Scopes;
internal sealed partial class ComparisonScopeView : RealtimeScopeView, IComparisonScope, IPlaybackScope,
    IScopeResumeRequest, IScopeSelectionPause, IScopeControls
{
    /// <summary>
    /// Channel options for the picture selector, in display order; the string is the visible name
    /// and the enum value is what OnPictureChannelChanged stores.
    /// </summary>
    private static readonly PictureChannelOption[] PictureChannels =
    [
        new(VideoChannelView.Rgb, "RGB"),
        new(VideoChannelView.Red, "R"),
        new(VideoChannelView.Green, "G"),
        new(VideoChannelView.Blue, "B"),
        new(VideoChannelView.Luma, "Luma (Y′)"), new(VideoChannelView.Hue, "Hue"),
        new(VideoChannelView.Saturation, "Saturation")];
    /// <summary>
    /// Display choices offered through the control API: every ComparisonDisplay value except Split,
    /// Source1 and Source2, with the enum name used as both key and label.
    /// </summary>
    private static readonly ScopeControlChoice[] DisplayChoices =
        [.. Enum.GetValues<ComparisonDisplay>()
            .Where(mode => mode is not (ComparisonDisplay.Split or ComparisonDisplay.Source1 or ComparisonDisplay.Source2))
            .Select(mode => new ScopeControlChoice(mode.ToString(), mode.ToString()))];
    /// <summary>
    /// Inserts a new auto-height row 3 for the selector toolbar and a new left column plus a new
    /// right column, then places the mode rail and split-control rail in row 4.
    /// </summary>
    private void InitializeScopeViewToolbar()
    {
        // Children already at row 3 or below move down one row first, so the inserted row 3 is
        // left empty for the toolbar.
        foreach (UIElement child in Children)
        {
            if (Grid.GetRow(child) >= 3)
            {
                Grid.SetRow(child, Grid.GetRow(child) + 1);
            }
        }
        RowDefinitions.Insert(3, new RowDefinition { Height = GridLength.Auto });
        Grid modeGrid = new()
        {
            Margin = new Thickness(0, 4, 0, 4),
        };
        AutomationProperties.SetName(modeGrid, "Scope View toolbar");
        modeGrid.ToolTip = "Scope View toolbar";
        modeGrid.Children.Add(selectors);
        Grid.SetRow(modeGrid, 3);
        Grid.SetColumnSpan(modeGrid, 3);
        Children.Add(modeGrid);
        AutomationProperties.SetName(typeSelector, "Comparison scope type");
        // An auto column is appended at the right edge; the freeze panel's span is set to 3 before
        // the left column is inserted, so the shift loop below widens it to 4.
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumnSpan((UIElement)freezeBoth.Parent, 3);
        // After a column is inserted at index 0, children spanning several columns keep their
        // start column and gain one column of span, so they also cover the new column.
        // Single-column children move right by one.
        ColumnDefinitions.Insert(0, new ColumnDefinition { Width = GridLength.Auto });
        foreach (UIElement child in Children)
        {
            int span = Grid.GetColumnSpan(child);
            if (span > 1)
            {
                Grid.SetColumnSpan(child, span + 1);
            }
            else
            {
                Grid.SetColumn(child, Grid.GetColumn(child) + 1);
            }
        }
        // Added after the shift loop, so it stays in the new column 0 of row 4.
        Border modeToolbar = CreateComparisonRail(scopeModeToolbar, "Scope view modes");
        Grid.SetRow(modeToolbar, 4);
        Children.Add(modeToolbar);
        Grid viewLeases = new();
        viewLeases.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        viewLeases.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        viewLeases.Children.Add(scopeActionToolbar);
        Grid.SetColumn(scopeSettingsControls, 1);
        viewLeases.Children.Add(scopeSettingsControls);
        AutomationProperties.SetName(scopeSettingsControls, "Scope display and trace options");
        // The action toolbar and the settings controls sit side by side in two auto columns, and
        // this rail goes in column 3 of row 4.
        Border viewControls = CreateComparisonRail(viewLeases, "Scope split controls");
        Grid.SetRow(viewControls, 4);
        Grid.SetColumn(viewControls, 3);
        Children.Add(viewControls);
    }
    private static Border CreateComparisonRail(FrameworkElement controls, string name)
    {
        Border rail = new() { Child = controls, Padding = new Thickness(2, 0, 2, 0), VerticalAlignment = VerticalAlignment.Stretch };
        AutomationProperties.SetName(rail, name);
        return rail;
    }
    /// <summary>
    /// Yields the comparison-level controls first, then the settings of only the sub-scopes the
    /// current mode shows. The waveform's settings appear in combined mode or when no other mode is
    /// selected.
    /// </summary>
    IEnumerable<ScopeControl> IScopeControls.GetControls()
    {
        yield return ScopeControl.IndexedChoice("scope-type", "Comparison type", typeSelector,
            "waveform-vectorscope", "waveform", "vectorscope", "picture", "channel-plot", "quad-balance");
        // The display choice reads comparisonDisplay as its name string, and writing parses that
        // string back into the enum, so only names from DisplayChoices round-trip.
        yield return new ScopeControl(() => new(
            "display", "Comparison display", "choice", true,
            comparisonDisplay.ToString(), Choices: DisplayChoices), value => SetComparisonDisplay(
            Enum.Parse<ComparisonDisplay>((string)value!)));
        yield return ScopeControl.Choice<PictureChannelOption>("picture-channel", "Picture channel", pictureChannelSelector,
            option => option.Value.ToString(), option => option.Name, null, () => picture);
        // The freeze toggles are available only while their source is assigned.
        yield return ScopeControl.Toggle("freeze-source-1", "Freeze source 1", freezeFirst,
            () => firstSource is not null);
        yield return ScopeControl.Toggle("freeze-source-2", "Freeze source 2", freezeSecond,
            () => secondSource is not null);
        if (combined || (!vectorscope && !picture && !channelPlot && !quadBalance))
        {
            foreach (ScopeControl control in PrefixedControls(firstWaveform, "waveform."))
            {
                yield return control;
            }
        }

        if (combined || vectorscope)
        {
            foreach (ScopeControl control in PrefixedControls(firstVector, "vectorscope."))
            {
                yield return control;
            }
        }

        if (channelPlot)
        {
            foreach (ScopeControl control in PrefixedControls(firstChannelPlot, "channel-plot."))
            {
                yield return control;
            }
        }

        if (quadBalance)
        {
            foreach (ScopeControl control in PrefixedControls(firstQuadBalance, "quad-balance."))
            {
                yield return control;
            }
        }
    }

    /// <summary>
    /// Re-keys a sub-scope's controls under the given prefix and hands Synchronize to WithPrefix
    /// alongside it.
    /// </summary>
    private IEnumerable<ScopeControl> PrefixedControls(IScopeControls scope, string prefix)
    {
        return scope.GetControls().Select(control => control.WithPrefix(prefix, Synchronize));
    }

    /// <summary>
    /// Picks the sub-scope whose reference data the comparison reuses, checking modes in this
    /// priority: picture gives null, then vectorscope, channel plot and quad balance, with the
    /// waveform as the default.
    /// </summary>
    private RealtimeScopeView? ReferenceView =>
        picture ? null : vectorscope ? firstVector : channelPlot ? firstChannelPlot : quadBalance ? firstQuadBalance : firstWaveform;

    /// <summary>
    /// Picture mode exposes a single plane in percent, where 50,25 maps to 0.5,0.25 and back. Other
    /// modes copy the reference view's planes with keys prefixed "comparison:"; ReferenceView is
    /// non-null on that branch because picture is false.
    /// </summary>
    protected override IReadOnlyList<ReferencePlane> ReferencePlanes => picture
        ? [new("comparison:picture", "Picture comparison", "% picture width", "% picture height", 0, 100, 0, 100,
            point => new Point(point.X / 100, point.Y / 100), point => new Point(point.X * 100, point.Y * 100),
            true, true)]
        : [..ReferenceView!.CurrentReferencePlanes.Select(plane => plane with { Key = "comparison:" + plane.Key })];

    /// <summary>
    /// Returns no points in picture mode, because ReferenceView is null there.
    /// </summary>
    protected override IEnumerable<Point> InspectorPoints(VideoFrame frame, int x, int y) =>
        ReferenceView?.MapReferenceSample(frame, x, y) ?? [];

    /// <summary>
    /// A missing or unparsable value yields the fallback, which is false unless the caller supplies
    /// one.
    /// </summary>
    private static bool ReadFlag(IReadOnlyDictionary<string, string> settings, string key, bool fallback = false)
    {
        return bool.TryParse(settings.GetValueOrDefault(key), out bool value) ? value : fallback;
    }

    /// <summary>
    /// Missing, unparsable, NaN or infinite values give 0.5; anything else is clamped, so "1.7"
    /// becomes 1 and "-0.2" becomes 0.
    /// </summary>
    private static double ReadUnit(IReadOnlyDictionary<string, string> settings, string key)
    {
        if (!double.TryParse(settings.GetValueOrDefault(key), NumberStyles.Float, CultureInfo.InvariantCulture,
                out double value) || !double.IsFinite(value))
        {
            return 0.5;
        }
        return Math.Clamp(value, 0, 1);
    }

    /// <summary>
    /// Parses an invariant-culture Rect and keeps it only if it is non-empty and finite, with width
    /// and height each between 0.001 and 8. Otherwise, or on a parse exception, it returns the
    /// fallback.
    /// </summary>
    private static Rect ReadRect(IReadOnlyDictionary<string, string> settings, string key, Rect fallback)
    {
        try
        {
            Rect rect = Rect.Parse(settings.GetValueOrDefault(key, fallback.ToString(CultureInfo.InvariantCulture)));
            return !rect.IsEmpty && double.IsFinite(rect.X) && double.IsFinite(rect.Y)
                && double.IsFinite(rect.Width) && double.IsFinite(rect.Height)
                && rect.Width >= 0.001 && rect.Height >= 0.001 && rect.Width <= 8 && rect.Height <= 8
                ? rect : fallback;
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or InvalidOperationException)
        {
            return fallback;
        }
    }

    /// <summary>
    /// Reads a percentage and returns it as a fraction clamped to -1..1. For example, "25" gives
    /// 0.25, "-250" gives -1, and a bad value gives 0.
    /// </summary>
    private static double ReadOffset(IReadOnlyDictionary<string, string> settings, string key)
    {
        if (!double.TryParse(settings.GetValueOrDefault(key), NumberStyles.Float, CultureInfo.InvariantCulture,
                out double value) || !double.IsFinite(value))
        {
            return 0;
        }
        return Math.Clamp(value, -100, 100) / 100;
    }

    /// <summary>
    /// Pauses a transport only when it has a source, is not frozen on its own and is playing. It
    /// records the transport in autoPausedTransports.
    /// </summary>
    private void PauseForComparison(IVideoPlayback? playback, SharedFrameSource? source, bool independentlyFrozen)
    {
        if (source is null | independentlyFrozen || playback is null || !playback.PlaybackState.IsPlaying)
        {
            return;
        }
        playback.Pause();
        autoPausedTransports.Add(playback);
    }

    /// <summary>
    /// Returns the paused frame of one source for analysis slot slot, or null. waiting is set when
    /// a frame should arrive but is not ready yet: a seek is pending, the source is buffering, the
    /// playback state changed during acquisition, or the frame lacks signal.
    /// </summary>
    private VideoFrame? AcquirePausedFrame(
        SharedFrameSource? source, IVideoPlayback? playback, int slot, bool independentlyFrozen, out bool waiting)
    {
        waiting = false;
        // A frozen source, a missing source or a transport that is not paused yields null with
        // waiting left false.
        if (independentlyFrozen || source is null || playback?.PlaybackState is not { IsPlaying: false } state)
        {
            return null;
        }
        if (state.SeekTarget.HasValue || source.IsBuffering)
        {
            waiting = true;
            return null;
        }
        using VideoFrame? latest = source.AcquireUnprocessed();
        // The state is compared again after the acquire, so a frame taken while the transport
        // moved or seeked is rejected rather than paired with stale state.
        if (playback.PlaybackState != state || latest?.HasSignal != true)
        {
            waiting = true;
            return null;
        }
        using VideoFrame? analyzed = comparisonInferenceImages![slot].AcquireAnalysisInput();
        // If the slot's analysis input already holds this exact frame, null is returned so the
        // same frame is not processed twice; otherwise the presentation of the latest frame is
        // acquired.
        return analyzed!.Identity == latest.Identity ? null : source.AcquirePresentationOf(latest);
    }

    internal static VideoFrame RetainSelectionInput(VideoFrame input, VideoSampleMask mask) =>
        VideoFrame.RetainForAutoSelection(input, mask, null, input.AnalysisRevision, true);

    /// <summary>
    /// Vertical waveform panning applies only in plain waveform mode, without the combined vector
    /// pointer, and only when the waveform itself allows it.
    /// </summary>
    private bool CanPanWaveform() =>
        !vectorscope && !picture && !channelPlot && !quadBalance && !CombinedVectorPointer && firstWaveform.CanPanVertical;

    /// <summary>
    /// Each pan and reset calls Synchronize after changing the first scope.
    /// </summary>
    private void PanWaveform(double movement)
    {
        firstWaveform.PanVertical(movement);
        Synchronize();
    }

    private void ResetWaveformPan()
    {
        firstWaveform.ResetVerticalPan();
        Synchronize();
    }

    private bool CanPanChannelPlot() => channelPlot && firstChannelPlot.CanPan;

    private void PanChannelPlot(Vector movement)
    {
        firstChannelPlot.Pan(movement);
        Synchronize();
    }

    private void ResetChannelPlotPan()
    {
        firstChannelPlot.ResetPan();
        Synchronize();
    }

    private void OnPictureChannelChanged(object sender, SelectionChangedEventArgs e)
    {
        // With no selection, the channel falls back to RGB; while restoring settings, the change
        // is stored without triggering a redraw.
        pictureChannel = (pictureChannelSelector.SelectedItem as PictureChannelOption)?.Value ?? VideoChannelView.Rgb;
        if (!restoring)
        {
            InvalidateRender();
        }
    }

    /// <summary>
    /// The first argument tells the "both" toggle apart from a per-source toggle; the second is the
    /// new frozen state.
    /// </summary>
    private void OnFreezeBothChecked(object sender, RoutedEventArgs e) => SetFrozen(true, true);

    private void OnFreezeBothUnchecked(object sender, RoutedEventArgs e) => SetFrozen(true, false);

    private void OnFreezeSourceChecked(object sender, RoutedEventArgs e) => SetFrozen(false, true);

    private void OnFreezeSourceUnchecked(object sender, RoutedEventArgs e) => SetFrozen(false, false);

    private void OnScopeTypeChanged(object sender, SelectionChangedEventArgs e) => UpdateControls();

    private void OnSettingSelectionChanged(object sender, SelectionChangedEventArgs e) => Synchronize();

    private void OnSettingChecked(object sender, RoutedEventArgs e) => Synchronize();

    private void OnSettingUnchecked(object sender, RoutedEventArgs e) => Synchronize();

    private void OnSettingValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => Synchronize();

    /// <summary>
    /// Picture and quad-balance modes zoom the presented picture. Other modes send the steps to the
    /// channel plot, the vectorscope (also when the combined vector pointer is active) or the
    /// waveform, in that priority.
    /// </summary>
    private void ZoomScope(int steps)
    {
        if (picture || quadBalance)
        {
            ZoomPicture(steps);
            return;
        }
        (channelPlot ? firstChannelPlot.WheelShortcuts
            : vectorscope || CombinedVectorPointer ? firstVector.WheelShortcuts
            : firstWaveform.WheelShortcuts).Zoom(steps);
    }

    /// <summary>
    /// Unlike zooming, persistence, intensity and trace width in quad-balance mode go to the
    /// quad-balance scope's own shortcuts.
    /// </summary>
    private void AdjustPersistence(int steps)
    {
        (quadBalance ? firstQuadBalance.WheelShortcuts
            : channelPlot ? firstChannelPlot.WheelShortcuts
            : vectorscope || CombinedVectorPointer ? firstVector.WheelShortcuts
            : firstWaveform.WheelShortcuts).Persistence(steps);
    }

    private void AdjustIntensity(int steps)
    {
        (quadBalance ? firstQuadBalance.WheelShortcuts
            : channelPlot ? firstChannelPlot.WheelShortcuts
            : vectorscope || CombinedVectorPointer ? firstVector.WheelShortcuts
            : firstWaveform.WheelShortcuts).Intensity(steps);
    }

    private void AdjustTraceWidth(int steps)
    {
        (quadBalance ? firstQuadBalance.WheelShortcuts
            : channelPlot ? firstChannelPlot.WheelShortcuts
            : vectorscope || CombinedVectorPointer ? firstVector.WheelShortcuts
            : firstWaveform.WheelShortcuts).Width(steps);
    }

    /// <summary>
    /// Picture and quad-balance modes pan the presentation, the channel plot pans in both axes, and
    /// the waveform uses only the vertical component. Vectorscope modes ignore the movement.
    /// </summary>
    private void PanScope(Vector movement)
    {
        if (picture || quadBalance)
        {
            PanPresentation(movement);
            return;
        }
        if (channelPlot)
        {
            firstChannelPlot.Pan(movement);
            Synchronize();
            return;
        }
        if (!vectorscope && !CombinedVectorPointer)
        {
            firstWaveform.PanVertical(movement.Y);
            Synchronize();
        }
    }

    /// <summary>
    /// Control, Shift or Control+Shift wheel input is declined only in picture mode; every other
    /// modifier combination is handled.
    /// </summary>
    private bool HandlesWheelShortcut(ModifierKeys modifiers) => modifiers switch
    {
        ModifierKeys.None => true,
        ModifierKeys.Control or ModifierKeys.Shift or (ModifierKeys.Control | ModifierKeys.Shift) => !picture,
        _ => true,
    };

    /// <summary>
    /// The name picks the automation label, tooltip and icon path. "Undo" and "Clear" have their
    /// own, and any other name gets the resume-and-clear variant.
    /// </summary>
    internal static Button CreateSelectionButton(string name, Action action)
    {
        string automationName = "Comparison selection " + name;
        string toolTip = name switch
        {
            "Undo" => "Undo Comparison object selection edit",
            "Clear" => "Clear both object selections • keep the current live or paused pair",
            _ => "Resume and clear Comparison object selection",
        };
        // Icons are WPF path-markup strings in a 20-unit box that the toolbar helper turns into
        // the button graphic.
        string icon = name switch
        {
            "Undo" => "M 2,2 V 8 H 8 M 2,8 C 5,-1 18,1 18,10 C 18,17 10,20 5,16",
            "Clear" => "M 2,7 V 2 H 7 M 13,2 H 18 V 7 M 18,13 V 18 H 13 M 7,18 H 2 V 13 M 7,7 L 13,13 M 13,7 L 7,13",
            _ => "M 5,2 L 17,10 L 5,18 Z",
        };
        Button button = ScopeToolbarIcons.CreateSelectionAction(automationName, toolTip, icon);
        button.Click += (_, _) => action();
        return button;
    }

    private sealed partial class AlignmentPreview : RealtimeScopeView
    {
        /// <summary>
        /// Renders the aligned two-source preview. Pairs it actually drew wait in pendingPair until
        /// a presented frame confirms them, which moves them to presentedPair for object selection.
        /// </summary>
        private readonly ComparisonScopeView owner;
        private PresentedComparisonPair? pendingPair;
        private PresentedComparisonPair? presentedPair;
        /// <summary>
        /// Incremented by every clear; a pair stamped with an older epoch is released instead of
        /// being stored.
        /// </summary>
        private long presentationEpoch;
        /// <summary>
        /// Identity of the first-source frame last acquired and the epoch read before acquiring it;
        /// StampFor uses both to recover that frame's epoch.
        /// </summary>
        private long acquiredIdentity;
        private long acquiredEpoch;
        /// <summary>
        /// Set only between Loaded and Unloaded; while false, RememberPending discards new pairs.
        /// </summary>
        private bool presentationActive;
        private readonly Lock presentationSync = new();
        internal AlignmentPreview(ComparisonScopeView owner)
        {
            this.owner = owner;
            PreserveAspectRatio = false;
            Loaded += (_, _) =>
            {
                using (presentationSync.EnterScope())
                {
                    presentationActive = true;
                }
            };
            // Deactivates before clearing, so a render finishing concurrently cannot store a pair
            // after the clear.
            Unloaded += (_, _) =>
            {
                using (presentationSync.EnterScope())
                {
                    presentationActive = false;
                }
                ClearSelectionPresentation();
            };
        }
        internal PresentedComparisonPair? AcquireSelectionPresentation()
        {
            using Lock.Scope _ = presentationSync.EnterScope();
            // Acquire runs inside the lock, so a concurrent clear cannot release the pair between
            // reading the field and acquiring it.
            return presentedPair?.Acquire();
        }
        /// <summary>
        /// Bumps the epoch and forgets the acquired identity, which invalidates stamps of frames
        /// already in flight. The removed pairs are released after the lock is left.
        /// </summary>
        internal void ClearSelectionPresentation()
        {
            PresentedComparisonPair? evictedPending;
            PresentedComparisonPair? evictedPresented;
            using (presentationSync.EnterScope())
            {
                presentationEpoch++;
                acquiredIdentity = 0;
                evictedPending = pendingPair;
                pendingPair = null;
                evictedPresented = presentedPair;
                presentedPair = null;
            }
            ReleaseComparisonLeases(evictedPending, evictedPresented);
        }
        private long PresentationStamp
        {
            get
            {
                using Lock.Scope _ = presentationSync.EnterScope();
                return presentationEpoch;
            }
        }
        /// <summary>
        /// Returns the epoch recorded when this frame was acquired, or -1 for any other frame.
        /// Since epochs start at 0 and only grow, -1 never matches.
        /// </summary>
        private long StampFor(VideoFrame frame)
        {
            using Lock.Scope _ = presentationSync.EnterScope();
            return frame.Identity == acquiredIdentity ? acquiredEpoch : -1;
        }
        /// <summary>
        /// Stores a drawn pair as pending only when the preview is active and no clear happened
        /// since the frame was acquired. In every other case the new pair is released, and a
        /// pending pair it replaces is released too.
        /// </summary>
        private void RememberPending(
            VideoFrame first, VideoFrame second, ComparisonAlignment state, long epoch)
        {
            if (owner.comparisonSegmenter is null && !owner.comparisonAutoToolActive)
            {
                return;
            }
            // A pair is built only when both frames carry signal; otherwise null is stored, which
            // still evicts the earlier pending pair.
            PresentedComparisonPair? retained = second is not null && first.HasSignal && second.HasSignal
                ? new PresentedComparisonPair(first, second, state) : null;
            PresentedComparisonPair? stale = null;
            using (presentationSync.EnterScope())
            {
                if (presentationActive && presentationEpoch == epoch)
                {
                    stale = pendingPair;
                    pendingPair = retained;
                    retained = null;
                }
            }
            ReleaseComparisonLeases(stale, retained);
        }
        /// <summary>
        /// A frame without signal clears everything. With signal, the pending pair becomes the
        /// presented pair only when its first frame is the frame just presented, and a mismatched
        /// pending pair is released.
        /// </summary>
        protected override void OnFramePresented(VideoAncillaryData ancillaryData, bool hasSignal)
        {
            if (!hasSignal)
            {
                ClearSelectionPresentation();
                return;
            }

            if (owner.comparisonSegmenter is null && !owner.comparisonAutoToolActive)
            {
                return;
            }
            using VideoFrame? frame = AcquirePresentedFrame();
            PresentedComparisonPair? evictedPresented;
            PresentedComparisonPair? stale = null;
            using (presentationSync.EnterScope())
            {
                PresentedComparisonPair? pending = pendingPair;
                pendingPair = null;
                if (pending is not null && pending.First.Identity != frame?.Identity)
                {
                    stale = pending;
                    pending = null;
                }
                evictedPresented = presentedPair;
                presentedPair = pending;
            }
            ReleaseComparisonLeases(evictedPresented, stale);
            // Masks are redrawn after the swap, so they use the newly presented pair.
            owner.DrawComparisonObjectMasks();
            // When auto-select is frozen without an active session, each presented frame advances
            // it.
            if (!owner.comparisonAutoSession && owner.comparisonAutoFrozen)
            {
                owner.AdvanceComparisonAutoSelect();
            }
        }
        internal void Refresh() => InvalidateRender();
        protected override bool RequiresAnalysisSlot => false;
        protected override VideoPixelFormat? RequestedFormat => null;
        protected override bool RequiresSourcePreparation => owner.RequiresSourcePreparation;
        protected override long AdditionalFrameIdentity => owner.AdditionalFrameIdentity;
        protected override VideoFrame? AcquireSourceFrame(SharedFrameSource current)
        {
            // The epoch is read before the owner acquires the frame, so a clear that runs during
            // acquisition leaves this frame with an outdated stamp.
            long before = PresentationStamp;
            VideoFrame? first = owner.AcquirePreviewFirst();
            using (presentationSync.EnterScope())
            {
                acquiredIdentity = first?.Identity ?? 0;
                acquiredEpoch = before;
            }
            return first;
        }
        /// <summary>
        /// Maps a normalized image rectangle to a view canvas. The offset is the rectangle centre's
        /// distance from 0.5 in view pixels, and the scale is view pixels per source pixel. For
        /// example, X 0.25 and Width 0.5 in a 1000-pixel view give offset 0, and a 1920-pixel frame
        /// gives scale 0.5*1000/1920 ≈ 0.26.
        /// </summary>
        internal static ComparisonCanvas Canvas(
            VideoFrame frame, Rect rect, int width, int height) =>
            new(width, height, (int)Math.Round((rect.X + rect.Width / 2 - .5) * width),
                (int)Math.Round((rect.Y + rect.Height / 2 - .5) * height),
                rect.Width * width / frame.Width, rect.Height * height / frame.Height);
        protected override bool TryPresentGpu(VideoFrame first, GpuBitmapPresenter target)
        {
            // The stamp is taken before the second frame is acquired, so a clear that occurs
            // during drawing makes RememberPending drop this pair.
            long stamp = StampFor(first);
            using VideoFrame? second = owner.AcquirePreviewSecond(first);
            if (second is null)
            {
                return false;
            }
            (int displayWidth, int displayHeight) = target.DisplayPixelSize;
            // Sizes are kept at least 1 so canvas scaling never works on a zero-size view.
            int viewWidth = Math.Max(1, displayWidth);
            int viewHeight = Math.Max(1, displayHeight);
            var state = owner.alignment.WithGeometry(first, second);
            PublishGeometry(state);
            var canvas = Canvas(first, state.ImageBounds(true), viewWidth, viewHeight);
            var target2 = Canvas(second, state.ImageBounds(false), viewWidth, viewHeight);
            // With no source inspection and a BlueYellow base display, the sources and their
            // canvases are swapped before submission.
            bool swapped = owner.sourceInspection == 0
                && ComparisonRaster.BaseDisplay(owner.alignmentDisplay)
                    == ComparisonDisplay.BlueYellow;
            bool preview = target.TrySubmitComparisonPicture(
                swapped ? second : first, swapped ? first : second,
                swapped ? target2 : canvas, swapped ? canvas : target2,
                viewWidth, viewHeight,
                owner.InspectionDisplay(owner.alignmentDisplay), VideoChannelView.Rgb,
                default);
            if (preview) // Only drawn frames may become selection candidates.
            {
                RememberPending(first, second, state, stamp);
            }
            return preview;
        }
        /// <summary>
        /// Publishes directly on the UI thread; from other threads it queues the call with
        /// BeginInvoke and does not wait for it.
        /// </summary>
        private void PublishGeometry(ComparisonAlignment state)
        {
            if (Dispatcher.CheckAccess())
            {
                owner.PublishAlignmentGeometry(state);
                return;
            }
            _ = Dispatcher.BeginInvoke(() => owner.PublishAlignmentGeometry(state));
        }
    }
}

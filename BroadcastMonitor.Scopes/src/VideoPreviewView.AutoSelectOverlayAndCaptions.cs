/*
 * Computes and shows an automatic subject-selection overlay on the video preview, runs a
 * click-to-sample white-balance picker, and drives a caption overlay from per-source metadata.
 * Auto selection is computed once per frame identity and options object and cached in
 * preparedAutoSelection. Presentation then picks between a frozen paused result, that cached
 * result and the previously displayed one, and the histogram selection reads whichever was picked.
 * Captions flow from a metadata subscription created in SetCaptionSource, through a 16 ms timer
 * that drains samples into the decoder, to the overlay text and its layout. Suspending the display
 * pauses overlay updates and transcription requests but keeps the subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using BroadcastMonitor.Core;
using NAudio.Wave;

namespace BroadcastMonitor.Scopes;

internal sealed partial class VideoPreviewView : RealtimeScopeView, IScopeControls, IPictureWhiteBalanceTarget,
    IScopeWhiteBalanceRequest, IDisposable, ISeparateAudioScope, IPictureInspection, IAudioPlaybackScope,
    IPlaybackScope, IScopeResumeRequest, IScopeToolbarActions, IPictureTools
{
    private void PrepareAutoSelectOverlay(VideoFrame frame)
    {
        // Snapshots autoSelect so the result is tagged with the options it was computed from; the
        // reference check before storing drops the result if the options were replaced during the
        // read.
        var options = autoSelect;
        if (!NeedsInlineAutoSelectOverlay(frame, options))
            return;
        using var input = frame.AcquireAnalysisInput();
        var prepared = preparedAutoSelection;
        // Options are compared by reference, so a new but equal options object forces
        // recomputation even for the same frame identity.
        if (prepared?.Identity == input.Identity && ReferenceEquals(prepared.Options, options))
            return;
        using var developed = frame.AcquireDevelopedAnalysisInput();
        // A frozen analysis frame gets no temporal state, so repeating a still frame does not
        // advance stabilization history or the tracker.
        var regions = ReadAutoRegions(developed, options, frame.IsAnalysisFrozen ? null : autoAnalysis);
        if (ReferenceEquals(options, autoSelect))
            preparedAutoSelection = new(input.Identity, options,
                PictureAutoSelect.Overlay(regions, options.Categories, options.Model), regions, null);
    }
    private void ResetAutoAnalysis()
    {
        var options = autoSelect;
        // Temporal state exists only when selection is enabled, no model is set, and stabilization
        // or subject detail is on; each of the two state objects is created only when its option
        // is set. Every call discards any earlier state.
        autoAnalysis = options.Enabled && options.Model == null &&
            (options.Stabilize || options.SubjectDetail)
            ? new(options, options.Stabilize ? new() : null, options.SubjectDetail ? new() : null)
            : null;
    }
    private void OnCameraBaseChanged()
    {
        // The event may be raised off the UI thread; it re-posts itself to the dispatcher and
        // returns, so the restart always runs on the UI thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(OnCameraBaseChanged);
            return;
        }
        // Checked after marshalling because the view can be disposed between posting and running.
        if (disposed)
            return;
        StopAutoRoute();
        StartAutoRoute();
    }
    private static PictureExposedSkin.Regions ReadAutoRegions(
        VideoFrame input, AutoSelectOptions options, AutoSelectAnalysis? analysis)
    {
        // A configured model takes precedence and bypasses all history and tracker state.
        if (options.Model is { } model)
            return model.Read(input, options.RefineEdges);
        // State built for a different options object, or any frozen frame, falls back to stateless
        // detection.
        if (!ReferenceEquals(analysis?.Options, options) || input.IsAnalysisFrozen)
            analysis = null;
        var history = analysis?.History;
        var tracker = analysis?.Tracker;
        if (history == null)
            return PictureExposedSkin.ReadRegions(
                input, options.RefineEdges, options.SubjectDetail, false, tracker);
        // With RefineEdges off, edges is default, so its Width * Height term is 0 and the cell
        // estimate decides the size.
        var edges = options.RefineEdges
            ? PictureRegionEdges.Size(input.Width, input.Height)
            : default;
        var cells = options.SubjectDetail ? 512 : 256;
        // Example: with SubjectDetail on, cells is 512, giving 512 * 512 * 2 = 524,288 bytes
        // unless the edge buffer for this frame size is larger.
        var bytes = Math.Max((long)edges.Width * edges.Height,
            (long)cells * cells * 2);
        // The resource is requested under a fixed name paired with this history instance, with
        // bytes as its size. The factory detects, stabilizes through history, and optionally
        // refines edges.
        using var lease = input.AcquireResource(
            ("picture.person-stable.v1", history), bytes, frame =>
            {
                // Edge refinement is deliberately off here, so that refinement runs afterwards on
                // the stabilized labels rather than on raw detection.
                var detected = PictureExposedSkin.ReadRegions(
                    frame, false, options.SubjectDetail, true, tracker);
                var stable = history.Apply(frame, detected);
                // Skips the BGRA conversion when refinement is off or nothing was detected.
                if (!options.RefineEdges || stable.Labels.Length == 0)
                    return stable;
                using var edges = VideoFrameConverter.Convert(
                    frame, VideoPixelFormat.Bgra8);
                return PictureRegionEdges.Refine(edges, stable);
            });
        return lease.Value;
    }
    private void PresentAutoSelectOverlay(bool hasSignal)
    {
        if (autoSurface == null)
            return;
        // Losing signal discards temporal state, so history from before a dropout does not shape
        // regions after it.
        if (!hasSignal && autoAnalysis != null)
            ResetAutoAnalysis();
        var frozen = pausedAccessoryPresentation;
        // The frozen paused result is kept only while the picture is paused locally or by the
        // transport.
        if (frozen != null && !localPicturePause && !TransportPause(out _))
            frozen = null;
        var prepared = preparedAutoSelection;
        // The previously displayed result is carried over only in steady playback while locally
        // paused.
        var displayed = steadyAutoSelectPlayback && localPicturePause
            ? displayedAutoSelection
            : null;
        // Cleared before choosing, so any path that matches no candidate leaves the overlay empty.
        displayedAutoSelection = null;
        // Skipped entirely when the source supplies its own analysis mask.
        if (hasSignal && source?.HasAnalysisMask != true &&
            (frozen != null || prepared != null || displayed != null))
        {
            using var presented = AcquirePresentedFrame();
            using var input = presented?.AcquireAnalysisInput();
            if (presented != null && input != null)
            {
                // Priority is frozen result, then prepared result, then the previous one. Frozen
                // is used only for the exact frame, current options, a live frame and no source
                // snapshot.
                if (frozen != null && input.Identity == frozen.Identity &&
                    ReferenceEquals(frozen.Options, autoSelect) &&
                    !presented.IsAnalysisFrozen &&
                    source?.HasAnalysisSnapshot != true)
                    displayedAutoSelection = frozen;
                else if (prepared != null && ReferenceEquals(prepared.Options, autoSelect) &&
                    CanShowPrepared(prepared, presented, input))
                    displayedAutoSelection = prepared;
                else if (displayed != null)
                    displayedAutoSelection = displayed;
            }
            if (displayedAutoSelection?.Error is { } error)
                autoNote.Text = error;
        }
        // Invalidated even when nothing was chosen, so a cleared selection disappears from the
        // surface.
        autoSurface.InvalidateVisual();
    }
    private bool CanShowPrepared(AutoSelectPresentation prepared,
        VideoFrame presented, VideoFrame input)
    {
        // Without steady playback or freshness data, only an exact frame identity match qualifies.
        if (!steadyAutoSelectPlayback || prepared.Freshness == null)
            return input.Identity == prepared.Identity;
        var playback = autoSelectPlayback?.PlaybackState;
        // A pending seek or a changed seek version rejects the result, so regions from before a
        // seek are never shown after it.
        if (playback?.SeekTarget != null ||
            playback?.SeekVersion != prepared.Freshness.SeekVersion)
            return false;
        if (input.Identity == prepared.Identity)
            return true;
        // A result from an older frame may be reused only during live, unpaused playback when its
        // freshness data matches the input. A missing playback state counts as playing.
        return !localPicturePause &&
            (playback?.IsPlaying ?? true) &&
            !presented.IsAnalysisFrozen &&
            source?.HasAnalysisSnapshot != true &&
            prepared.Freshness.Matches(input);
    }
    internal LutCurveHistogram.Selection CurveHistogramSelection(VideoFrame frame)
    {
        // The analysis region clips only when its source dimensions equal the frame's, so a region
        // sized for another resolution is ignored.
        var clip = source?.AnalysisRegion is { } region &&
            region.SourceWidth == frame.Width && region.SourceHeight == frame.Height
            ? region.Bounds : null;
        var mask = frame.SampleMask;
        // Priority is the frame's sample mask, then the displayed auto regions, then the frame's
        // sample colors.
        if (mask != null)
            return new(clip, mask, null, null, 0);
        var displayed = displayedAutoSelection;
        // Auto regions apply only with at least one label, non-zero categories and the current
        // options object.
        if (displayed?.Regions is { Labels.Length: > 0 } regions &&
            displayed.Options is { Categories: not 0 } options &&
            ReferenceEquals(displayed.Options, autoSelect))
            return new(clip, null, null, regions, options.Categories);
        return new(clip, null, frame.SampleColors, null, 0);
    }

    public ButtonBase? WhiteBalanceButton => pictureWhiteBalanceButton;

    public void SetWhiteBalanceAction(Func<WhiteBalanceReference, Task>? action)
    {
        // Any pick in progress is cancelled before the action is swapped, so a pending pick cannot
        // call a replaced action; a null action also hides the button.
        CancelWhiteBalancePick();
        pictureWhiteBalanceAction = action;
        pictureWhiteBalanceButton.Visibility = action == null
            ? Visibility.Collapsed : Visibility.Visible;
    }

    private void InitializePictureWhiteBalance()
    {
        Children.Add(pictureWhiteBalancePrompt);
        // Z-index 10 keeps the prompt above the picture children.
        Panel.SetZIndex(pictureWhiteBalancePrompt, 10);
        pictureWhiteBalanceButton.Click += (_, _) =>
        {
            // A second click on the button cancels an active pick, because the cancel call returns
            // true only when picking was on.
            if (CancelWhiteBalancePick() || pictureWhiteBalanceAction == null)
                return;
            // Ends drag, stroke and pan gestures so they do not compete with the pick click.
            EndRegionDrag();
            EndObjectStroke(false);
            EndPicturePan();
            pickingWhiteBalance = true;
            pictureWhiteBalancePrompt.Text = "Click an evenly lit neutral patch to start Auto WB. Keep the camera and subject still. Esc cancels.";
            pictureWhiteBalancePrompt.Visibility = Visibility.Visible;
            presenter.Cursor = Cursors.Cross;
        };
        PreviewMouseLeftButtonDown += async (_, e) =>
        {
            if (!pickingWhiteBalance || !presenter.IsMouseOver)
                return;
            // The click is always marked handled while picking over the picture, but a click with
            // any modifier held is swallowed without sampling.
            e.Handled = true;
            if (Keyboard.Modifiers == ModifierKeys.None)
                await PickWhiteBalanceAsync(e.GetPosition(presenter));
        };
        pictureWhiteBalanceButton.PreviewKeyDown += (_, e) =>
        {
            // Escape is seen only through the button's key handler.
            if (e.Key == Key.Escape && CancelWhiteBalancePick())
                e.Handled = true;
        };
        Unloaded += (_, _) => CancelWhiteBalancePick();
    }

    public bool CancelWhiteBalancePick()
    {
        // Returns whether a pick was active, letting callers tell a real cancel from a no-op.
        if (!pickingWhiteBalance)
            return false;
        pickingWhiteBalance = false;
        pictureWhiteBalancePrompt.Visibility = Visibility.Collapsed;
        presenter.Cursor = PictureToolCursor;
        return true;
    }

    internal async Task PickWhiteBalanceAsync(Point pointer)
    {
        if (!pickingWhiteBalance || pictureWhiteBalanceAction == null)
            return;
        var bounds = PictureImageBounds();
        var viewport = PresentationViewport.Crop;
        // Clicks outside the drawn image, or with degenerate bounds, are ignored and picking stays
        // active.
        if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0 ||
            !bounds.Contains(pointer))
            return;
        WhiteBalanceReference reference;
        using (var retained = AcquirePresentedFrame())
        {
            var displayed = retained?.BeforeCameraBaseLut;
            // Rejects no signal, non-BGRA, frozen, masked or PQ/HLG pictures. The prompt changes
            // but picking stays active, so the user can retry after resuming.
            if (displayed is not
                { HasSignal: true, PixelFormat: VideoPixelFormat.Bgra8,
                  IsAnalysisFrozen: false } ||
                retained!.SampleMask != null ||
                retained.TransferFunction is VideoTransferFunction.Pq or
                    VideoTransferFunction.Hlg)
            {
                pictureWhiteBalancePrompt.Text =
                    "Resume a live, unmasked SDR picture, then click a neutral patch. Esc cancels.";
                return;
            }
            // Maps the pointer from screen bounds into the crop viewport. Example: bounds X 100
            // and width 800 with pointer X 500 gives 0.5; viewport X 200 and width 1000 then gives
            // x = 700.
            var x = viewport.X + (pointer.X - bounds.X) / bounds.Width * viewport.Width;
            var y = viewport.Y + (pointer.Y - bounds.Y) / bounds.Height * viewport.Height;
            var creative = retained.BeforeCreativeLut;
            // Samples the picture from before the camera base LUT. Retained's SourceLut is passed
            // only when retained is not the camera-base stage, and the creative stage's SourceLut
            // only when that stage is.
            reference = CameraWhiteBalanceSampler.PicturePatch(
                displayed, retained.IsCameraBaseLut ? null : retained.SourceLut, x, y,
                creative.IsCameraBaseLut ? creative.SourceLut : null);
        }
        // Picking ends and the frame is released before awaiting the action, so the action runs
        // outside pick mode and without holding the frame.
        CancelWhiteBalancePick();
        await pictureWhiteBalanceAction(reference);
    }

    /// <summary>
    /// Transcription reads the audio source; every other channel reads the video source.
    /// </summary>
    private SharedFrameSource? CaptionSource =>
        (string?)captionChannelSelector.SelectedItem == "Audio transcription"
            ? audioSource : source;

    private void SeedOutputCaptions(SharedFrameSource seedSource, string channel,
        string text, DateTimeOffset capturedAt)
    {
        // Seeds at most once per source and channel pair, until the decoder is reset.
        if (outputCaptionSeeded && ReferenceEquals(outputCaptionSeedSource, seedSource) &&
            outputCaptionSeedChannel == channel)
            return;
        outputCaptionSeeded = true;
        outputCaptionSeedSource = seedSource;
        outputCaptionSeedChannel = channel;
        // The seed is dropped when a caption newer than its capture time was already received, so
        // older text never replaces newer text.
        outputCaptionSeed = lastCaptionReceipt > capturedAt ? null : text;
        outputCaptionSeedAt = capturedAt;
        UpdateCaptionOverlay();
    }

    internal FrameworkElement? OutputCaptionOverlay => captionOverlay;
    internal string OutputCaptionText => captionText.Text;
    /// <summary>
    /// Fits the display aspect inside the view, centered. Example: PictureWidth 1920, ActualHeight
    /// 1200, aspect 16:9 gives height 1080 and width 1920 at (0, 60).
    /// </summary>
    internal Rect OutputPictureBounds => new(
        (PictureWidth - Math.Min(ActualHeight, PictureWidth / DisplayAspectRatio) *
            DisplayAspectRatio) / 2,
        (ActualHeight - Math.Min(ActualHeight, PictureWidth / DisplayAspectRatio)) / 2,
        Math.Min(ActualHeight, PictureWidth / DisplayAspectRatio) *
            DisplayAspectRatio,
        Math.Min(ActualHeight, PictureWidth / DisplayAspectRatio));

    private void InitializeCaptionOverlay()
    {
        captionOverlay = new Border {
            Name = "PictureCaptionOverlay", Child = captionText,
            Background = new SolidColorBrush(Color.FromArgb(190, 0, 0, 0)),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Visibility = Visibility.Collapsed, IsHitTestVisible = false };
        Children.Add(captionOverlay);
        for (var channel = 1; channel <= 4; channel++)
            captionChannelSelector.Items.Add($"608 CC{channel}");
        for (var service = 1; service <= 63; service++)
            captionChannelSelector.Items.Add($"708 Service {service}");
        // Index 0 is selected before transcription is appended, so the default is "608 CC1" among
        // 4 CC channels, 63 services and transcription.
        captionChannelSelector.SelectedIndex = 0;
        captionChannelSelector.Items.Add("Audio transcription");
        AutomationProperties.SetName(captionChannelSelector,
            "Picture caption channel or service");
        captionTranscriptionOptions.SetConfigurationEnabled(false);
        captionChannelSelector.SelectionChanged += (_, _) =>
        {
            SetCaptionSource(CaptionSource);
            speechCaptionDisplay.Clear();
            if ((string?)captionChannelSelector.SelectedItem == "Audio transcription")
                speechCaptionDisplay.Publish(captionDecoder.GetText("Audio transcription"));
            captionTranscriptionOptions.SetConfigurationEnabled(
                (string?)captionChannelSelector.SelectedItem == "Audio transcription");
            captionTranscriptionOptions.SetSource(audioSource);
            UpdateCaptionOverlay();
            AudioSelectorVisibilityChanged?.Invoke();
        };
        captionToggle.Checked += (_, _) =>
        {
            SetCaptionSource(CaptionSource);
            AudioSelectorVisibilityChanged?.Invoke();
        };
        captionToggle.Unchecked += (_, _) =>
        {
            SetCaptionSource(null);
            AudioSelectorVisibilityChanged?.Invoke();
        };
        // A background-priority 16 ms timer polls the subscription, about 60 drains per second.
        captionTimer = new DispatcherTimer(DispatcherPriority.Background)
            { Interval = TimeSpan.FromMilliseconds(16) };
        captionTimer.Tick += (_, _) => ProcessCaptionMetadata();
        Loaded += (_, _) => SetCaptionSource(CaptionSource);
        Unloaded += (_, _) =>
        {
            captionTranscriptionOptions.CloseConfiguration();
            SetCaptionSource(null);
        };
        // The caption controls are added only when the edition allows the overlay.
        if (EditionPolicy.AllowsCaptionOverlay(edition))
        {
            var controls = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            controls.ColumnDefinitions.Add(new ColumnDefinition
            { Width = GridLength.Auto });
            controls.ColumnDefinitions.Add(new ColumnDefinition
            { Width = new GridLength(1, GridUnitType.Star) });
            controls.ColumnDefinitions.Add(new ColumnDefinition
            { Width = GridLength.Auto });
            captionToggle.Margin = new Thickness(0, 0, 8, 0);
            captionToggle.VerticalAlignment = VerticalAlignment.Center;
            controls.Children.Add(captionToggle);
            Grid.SetColumn(captionChannelSelector, 1);
            controls.Children.Add(captionChannelSelector);
            var gear = new Image { Width = 16, Height = 16 };
            gear.SetResourceReference(Image.SourceProperty,
                "video-gear-small");
            var settingsButton = captionTranscriptionOptions.Launcher;
            settingsButton.Content = gear;
            settingsButton.Width = settingsButton.Height = 32;
            settingsButton.Padding = new Thickness(6);
            settingsButton.Margin = new Thickness(6, 0, 0, 0);
            settingsButton.ToolTip = "Configure audio transcription";
            ToolTipService.SetShowOnDisabled(settingsButton, true);
            AutomationProperties.SetName(settingsButton,
                "Configure audio transcription");
            Grid.SetColumn(settingsButton, 2);
            controls.Children.Add(settingsButton);
            var content = new StackPanel();
            content.Children.Add(controls);
            options.Children.Add(CollapsibleOptions("Captions", content, captionToggle));
        }
    }

    private void SetCaptionSource(SharedFrameSource? value)
    {
        // Same source with a live subscription only refreshes the transcription request and
        // restarts the timer, keeping decoder state intact.
        if (ReferenceEquals(captionMetadataSource, value) && captionSubscription != null)
        {
            captionSubscription.SetTranscriptionRequested(IsLoaded &&
                !captionsSuspended && (string?)captionChannelSelector.SelectedItem ==
                    "Audio transcription");
            if (IsLoaded)
                captionTimer.Start();
            return;
        }
        captionMetadataSource = value;
        captionTimer?.Stop();
        captionSubscription?.Dispose();
        captionSubscription = null;
        ResetCaptionDecoder();
        captionChannelSelector.IsEnabled = captionToggle.IsChecked ?? false;
        captionTranscriptionOptions.SetSource(disposed ? null : audioSource);
        // No subscription is made when disposed, with no source, while mirroring another view's
        // captions, with the toggle off, or when the edition disallows it.
        if (disposed || value == null || captionOutputSource != null ||
            !(captionToggle.IsChecked ?? false) ||
            !EditionPolicy.AllowsCaptionOverlay(edition))
            return;
        captionSubscription = value.SubscribeMetadata(IsLoaded && !captionsSuspended &&
            (string?)captionChannelSelector.SelectedItem == "Audio transcription");
        // Drains once immediately so pending metadata shows without waiting a timer tick.
        ProcessCaptionMetadata();
        if (IsLoaded)
            captionTimer.Start();
    }

    private void ResetCaptionDecoder()
    {
        outputCaptionSeeded = false;
        outputCaptionSeed = null;
        // Clearing the receipt time keeps later seeds from being rejected against captions from
        // the previous source.
        lastCaptionReceipt = default;
        captionDecoder.Reset();
        speechCaptionDisplay.Clear();
        captionText.Text = string.Empty;
        if (captionOverlay != null)
            captionOverlay.Visibility = Visibility.Collapsed;
    }

    private void ProcessCaptionMetadata()
    {
        if (disposed)
            return;
        if (captionSubscription == null)
            return;
        // A reset reported by the drain clears the decoder and any seed, since earlier caption
        // state no longer applies.
        var samples = captionSubscription.Drain(out var reset);
        if (reset)
        {
            outputCaptionSeed = null;
            captionDecoder.Reset();
            speechCaptionDisplay.Clear();
        }
        foreach (var sample in samples)
        {
            // In transcription mode only derived samples count; other channels accept all samples.
            if ((string?)captionChannelSelector.SelectedItem ==
                    "Audio transcription" && !sample.IsDerived)
                continue;
            // A no-signal sample clears all caption state, so stale text does not outlive the
            // signal.
            if (!sample.HasSignal)
            {
                outputCaptionSeed = null;
                captionDecoder.Reset();
                speechCaptionDisplay.Clear();
                continue;
            }
            foreach (var data in sample.AncillaryData.Captions)
            {
                // The receipt time advances only for samples that actually carry captions.
                if (sample.ReceivedAt > lastCaptionReceipt)
                    lastCaptionReceipt = sample.ReceivedAt;
                // Live captions newer than the seed replace it from here on.
                if (sample.ReceivedAt > outputCaptionSeedAt)
                    outputCaptionSeed = null;
                captionDecoder.Decode(data);
                if (sample.IsDerived &&
                    data.Format == VideoCaptionFormat.AudioTranscription &&
                    !captionsSuspended &&
                    (string?)captionChannelSelector.SelectedItem ==
                        "Audio transcription")
                    speechCaptionDisplay.Publish(Encoding.UTF8.GetString(data.Payload.Span));
            }
        }
        // While suspended, samples are still decoded but the overlay is left untouched.
        if (!captionsSuspended)
            UpdateCaptionOverlay();
    }

    private void UpdateCaptionOverlay()
    {
        if (captionOverlay == null || captionsSuspended)
            return;
        // When mirroring another view, its text is copied only if both use the same caption
        // source, otherwise nothing is shown. Locally, a seed takes precedence over live decoded
        // or transcribed text.
        var selectedCaption = captionOutputSource == null
                ? outputCaptionSeed ?? (((string?)captionChannelSelector.SelectedItem
                    == "Audio transcription")
                        ? speechCaptionDisplay.Read()
                        : captionDecoder.GetText(
                            captionChannelSelector.SelectedItem as string))
                : ReferenceEquals(CaptionSource, captionOutputSource.CaptionSource)
                    ? captionOutputSource.captionText.Text
                    : string.Empty;
        captionText.Text = selectedCaption;
        captionOverlay.Visibility = (captionToggle.IsChecked ?? false) &&
            EditionPolicy.AllowsCaptionOverlay(edition) && captionText.Text.Length > 0
            ? Visibility.Visible : Visibility.Collapsed;
        captionOverlay.ToolTip = (captionChannelSelector.SelectedItem as string) ==
            "Audio transcription" ? audioSource?.Transcription?.Status
                : captionDecoder.Status;
        UpdateCaptionLayout();
    }

    private void UpdateCaptionLayout()
    {
        if (captionOverlay == null)
            return;
        // Example: view height 1080 at full width gives inset 27, font size 48.6, and a bottom
        // margin of 27 plus the letterbox, plus 75.6 more when the timecode overlay is visible.
        var height = Math.Min(ActualHeight, PictureWidth / DisplayAspectRatio);
        var width = Math.Min(PictureWidth, height * DisplayAspectRatio);
        var inset = height * 0.025;
        captionText.FontSize = Math.Max(1, height * 0.045);
        captionOverlay.MaxWidth = Math.Max(0, width * 0.90);
        captionOverlay.MaxHeight = Math.Max(0, height * 0.75);
        captionOverlay.Padding = new Thickness(inset * 0.6, inset * 0.2,
            inset * 0.6, inset * 0.2);
        captionOverlay.Margin = new Thickness(0, 0, 0,
            Math.Max(0, (ActualHeight - height) / 2) + inset +
            (timecodeOverlay.Visibility == Visibility.Visible ? height * 0.07 : 0));
    }

    private void RestoreCaptionSettings(IReadOnlyDictionary<string, string> settings)
    {
        captionTranscriptionOptions.RestoreSettings(settings);
        if (settings.TryGetValue("captionChannel", out var channel))
            captionChannelSelector.SelectedItem =
                captionChannelSelector.Items.Contains(channel)
                    ? channel : "608 CC1";
        // A captionSource of "Transcribed audio" overrides the stored channel.
        if (settings.GetValueOrDefault("captionSource") == "Transcribed audio")
            captionChannelSelector.SelectedItem = "Audio transcription";
        // An unparsable value leaves the toggle unchanged; a disallowing edition forces it off.
        if (settings.TryGetValue("showCaptions", out var shown) &&
            bool.TryParse(shown, out var visible))
            captionToggle.IsChecked =
                EditionPolicy.AllowsCaptionOverlay(edition) && visible;
    }

    public override void SetDisplaySuspended(bool suspended)
    {
        base.SetDisplaySuspended(suspended);
        captionsSuspended = suspended;
        // Transcription is requested only while loaded, unsuspended and on the transcription
        // channel.
        captionSubscription?.SetTranscriptionRequested(IsLoaded && !suspended &&
            (string?)captionChannelSelector.SelectedItem == "Audio transcription");
        // On resume the speech display is rebuilt from decoder text, and metadata queued during
        // suspension is drained at once.
        if (!suspended)
        {
            speechCaptionDisplay.Clear();
            if ((string?)captionChannelSelector.SelectedItem == "Audio transcription")
                speechCaptionDisplay.Publish(captionDecoder.GetText("Audio transcription"));
            ProcessCaptionMetadata();
            UpdateCaptionOverlay();
        }
    }

    public void SetPictureInspection(VideoChannelView? channel, bool monochrome,
        bool invert, int tone, RgbChannels channels = RgbChannels.None)
    {
        // Object selection forces monochrome and invert off.
        if (ActivePictureTool == PictureTool.ObjectSelection)
            monochrome = invert = false;
        // Luminance falls back to no channel when the edition disallows it.
        if (channel == VideoChannelView.Luminance &&
            !EditionPolicy.AllowsPictureChannel(edition, "Luminance"))
            channel = null;
        var next = new Inspection(channel, monochrome, invert, tone, channels);
        // An inspection equal to the current one skips the re-render.
        if (inspection == next)
            return;
        inspection = next;
        InvalidateRender();
    }
}

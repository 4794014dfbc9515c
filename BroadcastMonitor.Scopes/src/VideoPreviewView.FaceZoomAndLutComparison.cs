/*
 * Runs face-detection zoom and the source-LUT comparison for the picture viewport, plus its hover
 * readouts and LUT remote controls. A background timer starts detection on the frame ahead of the
 * creative LUT. Detection runs on the thread pool inside an analysis slot, and its results update
 * the overlay and yield a crop that a separate 16 ms motion timer eases the camera toward. A
 * generation counter makes detections still in flight discard their results after any setting or
 * source change, a busy flag allows one detection at a time, and a failure flag halts retries
 * until state is reset. Every comparison change goes through SetGradeComparison, which lays out
 * the draggable split guides, re-renders or moves the split, and raises the mode event, while
 * JoinGradeComparison builds the composite pixels.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BroadcastMonitor.Core;
using WpfPoint = System.Windows.Point;

namespace BroadcastMonitor.Scopes;

/// <summary>A display-rate source video viewport.</summary>
internal sealed partial class VideoPreviewView : RealtimeScopeView, IScopeControls, IPictureWhiteBalanceTarget, IScopeWhiteBalanceRequest, IDisposable, ISeparateAudioScope, IPictureInspection, IAudioPlaybackScope, IPlaybackScope, IScopeResumeRequest, IScopeToolbarActions, IPictureTools
{
    /// <summary>Readies the face-zoom timers and their load and unload handling.</summary>
    private void InitializeFaceZoom()
    {
        // Background priority at 1/15 s (about 67 ms) caps detection attempts at roughly fifteen
        // per second; DetectFaceZoomAsync still skips ticks while a detection is running or the
        // frame is unchanged.
        faceZoomTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromSeconds(1d / 15) };
        faceZoomTimer.Tick += (_, _) =>
        {
            // The overlay repaints on every tick, even when the detection below returns early.
            faceOverlay?.InvalidateVisual();
            DetectFaceZoomAsync();
        };
        // Render priority at 16 ms gives about one camera step per 60 Hz display frame; this timer
        // runs only between AimFaceCamera starting motion and StopFaceCamera.
        faceZoomMotionTimer = new DispatcherTimer(DispatcherPriority.Render, Dispatcher) { Interval = TimeSpan.FromMilliseconds(16) };
        faceZoomMotionTimer.Tick += (_, _) => AdvanceFaceCamera();
        Loaded += RestartFaceZoom;
        Unloaded += (_, _) =>
        {
            // With immediate set, any easing motion stops first, and the viewport returns to the
            // fixed crop even when zoom was already off with the same face number.
            SetPictureFaceZoom(false, 0, true);
            // The timer is stopped unconditionally here, even if the faces overlay would otherwise
            // keep it running.
            faceZoomTimer.Stop();
            ClearFaceOverlay();
        };
    }

    /// <summary>Whether the protected picture is available to the face-detection zoom feature for the active edition.</summary>
    public bool FaceZoomAvailable => EditionPolicy.AllowsScope(edition, "faces");

    /// <summary>Starts or stops face-detection zoom. Faces are always evaluated directly from the protected frame.</summary>
    public void SetPictureFaceZoom(bool enabled, int faceNumber = 0, bool immediate = false)
    {
        // The range check comes before the disposal check, so an out-of-range face number throws
        // even after disposal.
        if (faceNumber is < 0 or > 9) throw new ArgumentOutOfRangeException(nameof(faceNumber));
        // Only enabling is blocked by the edition policy; disabling always proceeds.
        if (disposed || (enabled && !FaceZoomAvailable)) return;
        if (immediate)
        {
            StopFaceCamera();
        }
        // An unchanged request leaves the generation alone, so a detection already in flight still
        // applies its result.
        if (pictureFaceZoom == enabled && pictureFaceNumber == faceNumber)
        {
            if (immediate && !enabled) SetTemporaryPictureViewport(FixedPictureCrop);
            return;
        }
        // Any real change bumps the generation so in-flight results are dropped, sets identity to
        // -1 so the next frame is analysed even if unchanged, and clears the failure flag so
        // detection is retried.
        StopFaceCamera();
        faceZoomFirstCrop = true;
        pictureFaceZoom = enabled;
        pictureFaceNumber = faceNumber;
        faceZoomGeneration++;
        faceZoomIdentity = -1;
        faceZoomFailed = false;
        if (enabled)
        {
            // The camera starts from what is on screen; faceZoomFirstCrop then makes the first
            // detected crop install without motion.
            faceCamera.Reset(PictureNavigation);
            faceZoomTimer.Start();
            // One detection runs at once instead of waiting up to one tick interval.
            DetectFaceZoomAsync();
            return;
        }
        // The timer keeps running while the faces overlay still needs detections.
        if (!FacesOverlayEnabled) faceZoomTimer.Stop();
        SetTemporaryPictureViewport(FixedPictureCrop);
        // A detector busy in DetectFaceZoomAsync is left alone here; that method's finally block
        // releases it once the detection ends.
        if (!faceZoomBusy && !FacesOverlayEnabled) DisposeFaceZoomDetector();
    }

    /// <summary>
    /// Resets per-source face state: the overlay is cleared, the camera returns to the fitted
    /// picture, pending detections are invalidated, and grid and upper-third framing are cleared,
    /// while the zoom setting itself survives unless the view is disposed.
    /// </summary>
    private void ResetFaceZoomSource()
    {
        ClearFaceOverlay();
        StopFaceCamera();
        faceZoomFirstCrop = true;
        faceCamera.Reset(PictureViewport.Fit);
        faceZoomGeneration++;
        faceZoomIdentity = -1;
        faceZoomFailed = false;
        pictureGridSection = 0;
        pictureGridSections = 0;
        pictureUpperThirdZoom = false;
        if (disposed)
        {
            pictureFaceZoom = false;
            // The null-conditional stop tolerates a timer that was never created.
            faceZoomTimer?.Stop();
            if (!faceZoomBusy && !FacesOverlayEnabled) DisposeFaceZoomDetector();
        }
    }

    /// <summary>Detects faces in the current frame, updates the overlay and pursues the selected face.</summary>
    private async void DetectFaceZoomAsync()
    {
        // A failed detection stays off until SetPictureFaceZoom or ResetFaceZoomSource clears
        // faceZoomFailed, so a broken detector is not retried on every tick.
        if (disposed || (!pictureFaceZoom && !FacesOverlayEnabled) || faceZoomBusy || faceZoomFailed) return;
        using VideoFrame? presented = AcquirePresentedFrame();
        // Faces are sought in the presented frame's pre-creative-LUT version when there is one,
        // otherwise in the inspector frame; this acquired frame has its own lifetime and is
        // disposed on every path below.
        VideoFrame? frame = presented?.BeforeCreativeLut.Acquire() ?? AcquireInspectorFrame();
        // Without a frame only the overlay is cleared; the camera keeps its current framing.
        if (frame is null)
        {
            ClearFaceOverlay();
            return;
        }
        if (!frame.HasSignal)
        {
            frame.Dispose();
            ClearFaceOverlay();
            StopFaceCamera();
            if (pictureFaceZoom) SetTemporaryPictureViewport(null);
            // A broken source must not freeze the camera where it broke: it
            // returns to the whole picture first, so when signal comes back the
            // first change starts from a sensible origin.
            faceZoomFirstCrop = true;
            faceCamera.Reset(PictureNavigation);
            return;
        }
        // A frame already analysed is released and skipped, which keeps repeated ticks on a paused
        // or slow source from redoing the same detection.
        if (frame.Identity == faceZoomIdentity) { frame.Dispose(); return; }

        faceZoomIdentity = frame.Identity;
        // Generation and face number are captured before the await, so results are applied only if
        // nothing changed meanwhile and the crop matches the face chosen when detection began.
        int generation = faceZoomGeneration;
        int selectedFace = pictureFaceNumber;
        faceZoomBusy = true;
        try
        {
            // The outer await has no ConfigureAwait(false), so code after it resumes on the
            // dispatcher thread, while the detector is created lazily on the worker thread inside
            // the analysis slot.
            FaceDetection[] faces = await Task.Run(async () =>
            {
                using IDisposable slot = await AnalysisRenderSlots.EnterAsync().ConfigureAwait(false);
                faceZoomDetector ??= new FacesDetector(EvaluatorConsumer.Other);
                return faceZoomDetector.Detect(frame, enrich: false);
            });
            // The overlay follows detections whenever the generation is current, even with zoom
            // off, so the faces overlay can run on its own.
            if (!disposed && generation == faceZoomGeneration) UpdateFaceOverlay(faces, frame.Width, frame.Height);
            PictureViewport? desired = PictureViewport.FrameFaces(faces.Select(static face => face.Bounds), frame.Width, frame.Height, selectedFace);
            if (!disposed && pictureFaceZoom && generation == faceZoomGeneration)
            {
                // Without a selected face the view drops its temporary crop and re-arms
                // faceZoomFirstCrop, so a face that reappears is framed at once instead of eased
                // toward.
                if (desired is { } target) AimFaceCamera(target);
                else
                {
                    StopFaceCamera();
                    if (pictureFaceZoom) SetTemporaryPictureViewport(null);
                    faceZoomFirstCrop = true;
                    faceCamera.Reset(PictureNavigation);
                }
            }
        }
        catch (Exception)
        {
            // A stale generation's exception is ignored, because a setting change has already
            // reset state and cleared the failure flag.
            if (generation == faceZoomGeneration)
            {
                StopFaceCamera();
                faceZoomFailed = true;
                ClearFaceOverlay();
                if (pictureFaceZoom) SetTemporaryPictureViewport(null);
            }
        }
        finally
        {
            frame.Dispose();
            faceZoomBusy = false;
            // This releases the detector that SetPictureFaceZoom could not dispose while the
            // detection was busy.
            if (disposed || (!pictureFaceZoom && !FacesOverlayEnabled)) DisposeFaceZoomDetector();
        }
    }

    /// <summary>Steers the camera toward a selected face's crop. The first crop for a source becomes the origin and is installed without motion; every later one eases in. If the motion timer is already running, the new target supersedes the old one and the movement continues from exactly where it is.</summary>
    private void AimFaceCamera(PictureViewport target)
    {
        if (faceZoomFirstCrop)
        {
            faceZoomFirstCrop = false;
            faceCamera.Reset(target);
            SetTemporaryPictureViewport(target);
            return;
        }
        // Dead band of 0.002 on both centre coordinates and on 1/zoom, the visible fraction,
        // measured against the camera's current aim: zoom 2 to 2.01 changes 1/zoom by about 0.0025
        // and retargets, while detection jitter below the band is ignored.
        if (Math.Abs(target.CenterX - faceCamera.Target.CenterX) < 0.002
            && Math.Abs(target.CenterY - faceCamera.Target.CenterY) < 0.002
            && Math.Abs(1 / target.Zoom - 1 / faceCamera.Target.Zoom) < 0.002) return;
        faceCamera.Aim(target);
        // While motion is running the next tick picks up the new aim; restarting would reset the
        // time base.
        if (faceZoomAnimating) return;
        faceZoomAnimating = true;
        // The timestamp starts now, so the first step measures time from this aim and not from an
        // earlier run.
        faceZoomMotionTime = Stopwatch.GetTimestamp();
        faceZoomMotionTimer.Start();
    }

    private void AdvanceFaceCamera()
    {
        if (disposed || !pictureFaceZoom) { StopFaceCamera(); return; }
        long now = Stopwatch.GetTimestamp();
        // Real elapsed time, not the nominal 16 ms, drives the easing, so a late tick of 33 ms
        // advances the camera by 33 ms of motion.
        double elapsed = Stopwatch.GetElapsedTime(faceZoomMotionTime, now).TotalSeconds;
        faceZoomMotionTime = now;
        SetTemporaryPictureViewport(faceCamera.Advance(elapsed));
        // Motion stops once the camera reports it has settled on its target.
        if (faceCamera.Settled) StopFaceCamera();
    }

    private void StopFaceCamera()
    {
        faceZoomMotionTimer?.Stop();
        faceZoomAnimating = false;
    }

    /// <summary>Releases the face-zoom detector's model.</summary>
    private void DisposeFaceZoomDetector()
    {
        faceZoomDetector?.Dispose();
        faceZoomDetector = null;
    }

    /// <summary>Raised when the comparison layout changes.</summary>
    internal event Action? LutComparisonModeChanged;

    /// <summary>The current comparison selection: the source LUT off, the two split orientations and the side-by-side pair.</summary>
    internal (bool Before, bool HorizontalSplit, bool VerticalSplit, bool SideBySide) LutComparisonMode => (gradeComparison.Before, gradeComparison.Split.Horizontal, gradeComparison.Split.Vertical, gradeComparison.SideBySide);

    /// <summary>Whether there is a source LUT to compare against.</summary>
    internal bool CanCompareLut => EditionPolicy.AllowsLut(edition) && lutSource?.Lut is not null;

    /// <summary>
    /// Side by side the picture occupies two columns.
    /// </summary>
    protected override int PictureColumns => presenter.IsGradeSideBySide ? 2 : 1;

    /// <summary>Repaints the overlays when the side-by-side pair is shown or withdrawn.</summary>
    private void RefreshGradePairOverlays()
    {
        // Overlays repaint only when side by side is entered or left, not on every call.
        if (lastGradePairPresented == presenter.IsGradeSideBySide) return;
        lastGradePairPresented = presenter.IsGradeSideBySide;
        curveHighlightSurface?.InvalidateVisual();
        faceOverlay?.InvalidateVisual();
    }

    private void InitializeLutComparisonOptions()
    {
        lutComparisonOptions = ScopeOptionsLayout.Section("LUT comparison", new PictureLutComparisonControls(this),
            new TextBlock { Text = "C cycles comparison views when Picture has focus.", TextWrapping = TextWrapping.Wrap });
        options.Children.Add(lutComparisonOptions);
        RefreshLutComparisonAvailability();
    }

    private void RefreshLutComparisonAvailability()
    {
        if (lutComparisonOptions is null) return;
        // The guides are laid out again because they hide whenever the options section exists and
        // there is no LUT to compare.
        lutComparisonOptions.Visibility = CanCompareLut ? Visibility.Visible : Visibility.Collapsed;
        LayoutGradeSplitGuides();
    }

    /// <summary>Cycles the comparison layout: none, horizontal split, vertical split, both splits, side by side, and back to none, keeping the Before choice.</summary>
    internal void CycleLutComparison()
    {
        if (!CanCompareLut) return;
        var (before, horizontal, vertical, sideBySide) = LutComparisonMode;
        // Order of the cycle: side by side → none, no split → horizontal, horizontal only →
        // vertical, vertical only → both, both → side by side; Before is carried through
        // unchanged.
        if (sideBySide) SetGradeComparison(before, false, false, false);
        else if (!horizontal && !vertical) SetGradeComparison(before, true, false, false);
        else if (horizontal && !vertical) SetGradeComparison(before, false, true, false);
        else if (!horizontal) SetGradeComparison(before, true, true, false);
        else SetGradeComparison(before, false, false, true);
    }

    /// <summary>Sets how the graded picture is compared with its source.</summary>
    internal void SetGradeComparison(bool before, bool horizontal, bool vertical, bool sideBySide = false)
        => SetGradeComparison(new GradeComparison(before, gradeComparison.Split with { Horizontal = !sideBySide && horizontal, Vertical = !sideBySide && vertical }, PresentationViewport.Crop, sideBySide));

    /// <summary>
    /// With positionOnly the presenter is first asked to move the split in place, and the view
    /// falls back to a full re-render only if it declines.
    /// </summary>
    private void SetGradeComparison(GradeComparison next, bool positionOnly = false)
    {
        // An identical state returns early, so repeated drags to a clamped edge do no work.
        if (gradeComparison == next) return;
        // Split positions and crop are left out, so dragging a guide or reframing never raises
        // LutComparisonModeChanged.
        bool commandsChanged = gradeComparison.Before != next.Before || gradeComparison.SideBySide != next.SideBySide
            || gradeComparison.Split.Horizontal != next.Split.Horizontal || gradeComparison.Split.Vertical != next.Split.Vertical;
        gradeComparison = next;
        // The guide overlay is created lazily, the first time a split is selected.
        if (next.IsSplit && gradeSplitOverlay is null) InitializeGradeSplitGuides();
        LayoutGradeSplitGuides();
        if (!positionOnly || !presenter.TryMoveGradeSplit(next.Split)) InvalidateRender();
        if (commandsChanged) LutComparisonModeChanged?.Invoke();
    }

    /// <summary>Re-anchors the composite's split to the current framing.</summary>
    private void RefreshGradeComparisonViewport()
    {
        GradeComparison state = gradeComparison;
        // Only split layouts depend on the crop, and only the position is updated.
        if (state.IsSplit) SetGradeComparison(state with { Crop = PresentationViewport.Crop }, true);
    }

    private void InitializeGradeSplitGuides()
    {
        gradeSplitOverlay = new Canvas { ClipToBounds = true };
        gradeHorizontalGuide = AddGuide(false);
        gradeVerticalGuide = AddGuide(true);
        // Guides are laid out again when the image bounds move; comparing with the stored
        // gradeGuideBounds stops layout from looping, since laying out stores the new bounds.
        gradeSplitOverlay.LayoutUpdated += (_, _) =>
        {
            if (gradeComparison.IsSplit && OverlayImageBounds(gradeSplitOverlay) != gradeGuideBounds) LayoutGradeSplitGuides();
        };

        Thumb AddGuide(bool vertical)
        {
            string direction = vertical ? "Vertical" : "Horizontal";
            Thumb thumb = new() { Cursor = vertical ? Cursors.SizeWE : Cursors.SizeNS, Focusable = true, ToolTip = "Drag the " + direction.ToLowerInvariant() + " split. Double-click to center it." };
            AutomationProperties.SetName(thumb, direction + " Picture split guide");
            AutomationProperties.SetHelpText(thumb, "Use the arrow keys to move the guide, or Home to center it.");
            FrameworkElementFactory factory = new(typeof(Grid));
            // The transparent background makes the whole hit strip draggable; the white 1-pixel
            // stroke is drawn over the 3-pixel black one, so the line shows on light and dark
            // pictures.
            factory.SetValue(BackgroundProperty, Brushes.Transparent);
            factory.AppendChild(Stroke(3, Brushes.Black));
            factory.AppendChild(Stroke(1, Brushes.White));
            thumb.Template = new ControlTemplate(typeof(Thumb)) { VisualTree = factory };
            thumb.DragDelta += (_, e) =>
            {
                GradeComparison state = gradeComparison;
                double current = vertical ? state.Split.X : state.Split.Y;
                // The pixel drag is turned into a fraction of the view's own size, with Max(1, …)
                // guarding a zero size before layout; a 40-pixel drag across an 800-pixel-wide
                // view moves the split by 0.05.
                double delta = (vertical ? e.HorizontalChange : e.VerticalChange) / (vertical ? Math.Max(1, ActualWidth) : Math.Max(1, ActualHeight));
                MoveGradeSplit(vertical, current + delta);
            };
            // Double-click centres the split and returns focus to the view.
            thumb.PreviewMouseDoubleClick += (_, e) => { MoveGradeSplit(vertical, 0.5); Focus(); e.Handled = true; };
            thumb.KeyDown += (_, e) =>
            {
                if (e.Key is not (Key.Left or Key.Right or Key.Up or Key.Down or Key.Home)) return;
                GradeComparison state = gradeComparison;
                double current = vertical ? state.Split.X : state.Split.Y;
                // Home centres the split, Left and Down subtract 0.02, and Right and Up add 0.02;
                // MoveGradeSplit clamps the result to 0..1.
                MoveGradeSplit(vertical, e.Key == Key.Home ? 0.5 : current + (e.Key is Key.Left or Key.Down ? -0.02 : 0.02));
                e.Handled = true;
            };
            gradeSplitOverlay.Children.Add(thumb);
            return thumb;

            // A line along the guide, centred in the thumb's hit area.
            FrameworkElementFactory Stroke(double thickness, Brush brush)
            {
                FrameworkElementFactory line = new(typeof(Border));
                line.SetValue(Border.BackgroundProperty, brush);
                line.SetValue(vertical ? WidthProperty : HeightProperty, thickness);
                line.SetValue(HorizontalAlignmentProperty, vertical ? HorizontalAlignment.Center : HorizontalAlignment.Stretch);
                line.SetValue(VerticalAlignmentProperty, vertical ? VerticalAlignment.Stretch : VerticalAlignment.Center);
                return line;
            }
        }

        // The overlay shares the presenter's grid column, so guides line up over the picture.
        Grid.SetColumn(gradeSplitOverlay, Grid.GetColumn(presenter));
        Children.Add(gradeSplitOverlay);
    }

    /// <summary>Moves one split divider, kept inside the picture, without changing the mode.</summary>
    private void MoveGradeSplit(bool vertical, double position)
    {
        GradeComparison state = gradeComparison;
        double bounded = Math.Clamp(position, 0, 1);
        // Only the dragged axis changes, and positionOnly lets the presenter move the split
        // without a full render.
        SetGradeComparison(state with { Split = vertical ? state.Split with { X = bounded } : state.Split with { Y = bounded } }, true);
    }

    private void LayoutGradeSplitGuides()
    {
        if (gradeSplitOverlay is null) return;
        ComparisonSplit split = gradeComparison.Split;
        gradeGuideBounds = OverlayImageBounds(gradeSplitOverlay);
        Rect bounds = gradeGuideBounds;
        // Guides hide on empty bounds, and they also hide once the options section exists but no
        // LUT can be compared.
        bool visible = !bounds.IsEmpty && bounds.Width > 0 && bounds.Height > 0 && (lutComparisonOptions is null || CanCompareLut);
        gradeHorizontalGuide.Visibility = visible && split.Horizontal ? Visibility.Visible : Visibility.Collapsed;
        gradeVerticalGuide.Visibility = visible && split.Vertical ? Visibility.Visible : Visibility.Collapsed;
        if (!visible) return;
        gradeHorizontalGuide.Width = bounds.Width;
        gradeHorizontalGuide.Height = GradeGuideHitWidth;
        Canvas.SetLeft(gradeHorizontalGuide, bounds.Left);
        // Each guide is a strip GradeGuideHitWidth thick centred on the split: bounds top 100,
        // height 400 and split.Y 0.25 give a top edge of 200 minus half the hit width.
        Canvas.SetTop(gradeHorizontalGuide, bounds.Top + split.Y * bounds.Height - GradeGuideHitWidth / 2);
        gradeVerticalGuide.Width = GradeGuideHitWidth;
        gradeVerticalGuide.Height = bounds.Height;
        Canvas.SetLeft(gradeVerticalGuide, bounds.Left + split.X * bounds.Width - GradeGuideHitWidth / 2);
        Canvas.SetTop(gradeVerticalGuide, bounds.Top);
    }

    /// <summary>Builds the comparison frame from the source and graded frames: the two side by side, or divided at the split within the crop.</summary>
    private static ScopeFrame JoinGradeComparison(ScopeFrame before, ScopeFrame after, GradeComparison state)
    {
        if (state.SideBySide)
        {
            // The pair frame is twice as wide, with twice the display aspect ratio, and takes the
            // graded frame's metadata.
            ScopeFrame pair = ScopeFrame.Rent(after.Width * 2, after.Height, after.DisplayAspectRatio * 2,
                after.SourceSequence, after.SourceTimestamp, after.HasSignal, after.ColorSpace, after.TransferFunction);
            pair.SetAlphaMode(after.AlphaMode);
            pair.PictureSideBySide = true;
            for (int y = 0; y < pair.Height; y++)
            {
                Span<byte> target = pair.WritableBuffer.AsSpan(y * pair.RowBytes, pair.RowBytes);
                before.Pixels.Span.Slice(y * before.RowBytes, before.RowBytes).CopyTo(target);
                // Each row holds the source row first and the graded row right after it, at byte
                // offset before.RowBytes.
                after.Pixels.Span.Slice(y * after.RowBytes, after.RowBytes).CopyTo(target[before.RowBytes..]);
            }
            return pair;
        }
        ScopeFrame composite = ScopeFrame.Rent(after.Width, after.Height, after.DisplayAspectRatio,
            after.SourceSequence, after.SourceTimestamp, after.HasSignal, after.ColorSpace, after.TransferFunction);
        composite.SetAlphaMode(after.AlphaMode);
        // The split is first mapped into the current crop, so the divider tracks the framed
        // region.
        ComparisonSplit split = state.Split.InCrop(state.Crop);
        // The 4 turns a pixel column into a byte offset: split.X 0.5 on a 1920-wide frame gives
        // column 960, so byte 3840.
        int dividerX = Math.Clamp((int)Math.Round(split.X * after.Width), 0, after.Width) * 4;
        int dividerY = Math.Clamp((int)Math.Round(split.Y * after.Height), 0, after.Height);
        ReadOnlySpan<byte> beforePixels = before.Pixels.Span, afterPixels = after.Pixels.Span;
        Span<byte> pixels = composite.WritableBuffer.AsSpan(0, after.Height * after.RowBytes);
        for (int y = 0; y < after.Height; y++)
        {
            // Rows above dividerY, or every row without a horizontal split, show the source
            // picture left of the divider and the graded picture right of it; rows below are
            // swapped.
            bool upper = !split.Horizontal || y < dividerY;
            int offset = y * after.RowBytes;
            ReadOnlySpan<byte> row = upper ? beforePixels : afterPixels;
            // Without a vertical split, whole rows come from one frame, so with neither split the
            // composite is the source picture throughout.
            if (!split.Vertical) row.Slice(offset, after.RowBytes).CopyTo(pixels.Slice(offset, after.RowBytes));
            else
            {
                ReadOnlySpan<byte> other = upper ? afterPixels : beforePixels;
                row.Slice(offset, dividerX).CopyTo(pixels.Slice(offset, dividerX));
                other.Slice(offset + dividerX, after.RowBytes - dividerX).CopyTo(pixels.Slice(offset + dividerX, after.RowBytes - dividerX));
            }
        }
        return composite;
    }

    /// <summary>Raised with the hovered Picture position, or null when it is withdrawn.</summary>
    internal event Action<WpfPoint?>? PicturePixelHovered;

    protected override void ClearHoverReadout()
    {
        // Withdrawing the readout clears the status line, the hover event and the highlight
        // together.
        ScopeHoverStatus.SetText(this, "");
        PicturePixelHovered?.Invoke(null);
        PublishPictureHoverHighlight(null);
    }

    protected override void RefreshHoverReadout()
    {
        if (!TryGetHoverPosition(out WpfPoint point))
        {
            ClearHoverReadout();
            return;
        }
        // The highlight and the hover event use a second position query with the extra flag,
        // separate from the readout position.
        PublishPictureHoverHighlight(TryGetHoverPosition(out WpfPoint highlightPosition, true) ? highlightPosition : null);
        Action<WpfPoint?>? pictureHover = PicturePixelHovered;
        if (pictureHover is not null) pictureHover(TryGetHoverPosition(out WpfPoint spotlightPosition, true) ? spotlightPosition : null);
        using VideoFrame? frame = AcquireInspectorFrame();
        if (frame?.HasSignal is not true)
        {
            ClearHoverReadout();
            return;
        }
        // Normalised positions are truncated and clamped to the frame, so X = 1.0 on a 1920-wide
        // frame samples column 1919.
        int x = Math.Clamp((int)(point.X * frame.Width), 0, frame.Width - 1);
        int y = Math.Clamp((int)(point.Y * frame.Height), 0, frame.Height - 1);
        ScopeHoverStatus.SetText(this, FormatHoverSample(PointInspectorSample.Read(frame, x, y, inspectorSampleSize)));
    }

    /// <summary>Samples the picture location ahead of the creative LUT as the input of the given curve; null without a usable frame, or for a hue chart when the sample shows no visible hue.</summary>
    internal double? ReadCurveInput(WpfPoint position, LutCurveKind kind, LutGlobalGrade global, CubeLut? originalLut, LutBuilderGrade? adjustments = null)
    {
        using VideoFrame? presented = AcquirePresentedFrame();
        VideoFrame? source = presented?.BeforeCreativeLut;
        // For a camera base LUT, signal and pixel readiness are checked on the unprocessed source,
        // but the sampler below reads the pre-creative-LUT frame.
        VideoFrame? frame = source is { IsCameraBaseLut: true } ? source.UnprocessedSource : source;
        // A frame whose pixels are deferred and not yet materialised cannot be sampled, so it
        // counts as unusable.
        if (frame is not { HasSignal: true } || frame.HasDeferredPixels && !frame.PixelsMaterialized) return null;
        int x = Math.Clamp((int)(position.X * source!.Width), 0, source.Width - 1);
        int y = Math.Clamp((int)(position.Y * source.Height), 0, source.Height - 1);
        LutCurveFrameSampler sampler = new(source, global, Math.Max(source.Width, source.Height), originalLut: originalLut, adjustments: adjustments);
        LutBuilderGrade.CurveInput value = sampler.Read(sampler.Row(y), x);
        // Hue curves return null when the sample's visible hue is at or below the 0.05 threshold;
        // other curves return the sample's key value for the curve kind.
        return LutBuilderGrade.UsesHue(kind) ? value.HasVisibleHue(0.05f) ? value.Hue : null : value.Key(kind);
    }

    /// <summary>Formats a protected-picture point sample for the normal status line.</summary>
    internal static string FormatHoverSample(PointInspectorSample? sample) => sample is null ? "Outside selection"
        : string.Create(CultureInfo.InvariantCulture, $"X:{sample.X} Y:{sample.Y}  R:{sample.Red:0.##} G:{sample.Green:0.##} B:{sample.Blue:0.##}  Y′:{sample.YPrime:0.##} Cr:{sample.Cr:0.##} Cb:{sample.Cb:0.##}  H:{sample.Hue:0.0}° S:{sample.Saturation * 100:0.0}%");

    /// <summary>
    /// Ids hash the cube text of the original LUT, so a LUT and the inverse built from it share one
    /// id; results are cached per LUT object in LutIds, so each LUT is hashed only once.
    /// </summary>
    private static string LutId(CubeLut? lut) => lut is null ? "none" :
        LutIds.GetValue(lut.OriginalLut ?? lut, static original =>
            "lut-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(original.CubeText))).ToLowerInvariant());

    /// <summary>Remote controls for the viewer-only source input and its two correction toggles.</summary>
    private IEnumerable<ScopeControl> LutAutomationControls()
    {
        // There are no controls until the LUT selector exists.
        if (lutSelector is null) yield break;
        yield return new ScopeControl(
            () => new(Id: "source-lut", Label: "Source 3D LUT", Kind: "choice", Available: lutSource is not null,
                Value: LutId(lutSource?.Lut),
                Choices: new[] { new ScopeControlChoice("none", NoLut) }
                    .Concat(LutLibrary.Loaded.Append(lutSource?.Lut?.OriginalLut ?? lutSource?.Lut).Where(static lut => lut is not null).DistinctBy(LutId)
                        .Select(lut => new ScopeControlChoice(LutId(lut), lut!.Name))).ToArray()),
            value =>
            {
                string id = (string)value;
                // An id matching neither the loaded library nor the current source LUT gives null,
                // which removes the source LUT while keeping the current invert setting.
                CubeLut? lut = LutLibrary.Loaded.Append(lutSource?.Lut?.OriginalLut ?? lutSource?.Lut).FirstOrDefault(lut => lut is not null && LutId(lut) == id);
                ApplyLutSelectionAsync(lut, lutSource?.Lut?.IsInverse ?? false);
            });
        yield return new ScopeControl(
            () => new(Id: "source-lut-enabled", Label: "Source LUT enabled", Kind: "boolean", Available: lutSource is not null && (lutSource.Lut is not null || LastSourceLuts.TryGetValue(lutSource, out _)), Value: lutSource?.Lut is not null),
            value =>
            {
                SharedFrameSource? source = lutSource;
                // Enabling reinstalls the remembered LUT for this source directly and advances
                // lutRequest first; enabling with nothing remembered does nothing.
                if ((bool)value && LastSourceLuts.TryGetValue(source!, out RememberedLut remembered))
                {
                    Interlocked.Increment(ref lutRequest);
                    source!.SetLut(remembered.Effective, LutFrameProcessor.Apply, deferPixels: true);
                    SetLutStatus("");
                }
                else if (!(bool)value) ApplyLutSelectionAsync(null, false);
            });
        yield return new ScopeControl(
            () => new(Id: "source-lut-invert", Label: "Invert source LUT", Kind: "boolean", Available: lutSource?.Lut is not null, Value: lutSource?.Lut?.IsInverse ?? false),
            value => ApplyLutSelectionAsync(lutSource?.Lut, (bool)value));
    }
}

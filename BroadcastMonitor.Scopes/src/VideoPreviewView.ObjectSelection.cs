/*
 * Adds point-and-click and brush-painted object masks to the video preview, plus the skin-tone
 * zebra controls. A segmenter from ObjectSelectionServices, allowed only by the edition, is
 * wrapped in a FrozenObjectSelection controller. A click freezes the presented frame, sends a
 * prompt to the controller and publishes the resulting mask as an owned analysis snapshot on the
 * shared frame source. A 150 ms timer and source events keep the status text, buttons and mask
 * overlay in step. objectEpoch is bumped on every release, so late async results and queued LUT
 * callbacks can tell they are stale and drop themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BroadcastMonitor.Core;
using BroadcastMonitor.Segmentation;
using SystemPath = System.IO.Path;
using MediaColor = System.Windows.Media.Color;
using MediaPoint = System.Windows.Point;

namespace BroadcastMonitor.Scopes;

internal sealed partial class VideoPreviewView : RealtimeScopeView, IScopeControls, IPictureWhiteBalanceTarget, IScopeWhiteBalanceRequest, IDisposable, ISeparateAudioScope, IPictureInspection, IAudioPlaybackScope, IPlaybackScope, IScopeResumeRequest, IScopeToolbarActions, IPictureTools
{
private void InitializeObjectSelection()
{
    // The surface ignores hit testing, so clicks and drags pass through to the presenter that owns
    // the selection handlers.
    objectSurface = new SelectionSurface(this) { IsHitTestVisible = false };
    Children.Add(objectSurface);
    objectBadge = new Border
    {
        Child = objectBadgeText,
        Background = new SolidColorBrush(MediaColor.FromArgb(210, 15, 35, 45)),
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Top,
        Margin = new Thickness(8), Visibility = Visibility.Collapsed, IsHitTestVisible = false
    };
    Children.Add(objectBadge);
    presenter.PreviewMouseLeftButtonDown += ObjectMouseDown;
    presenter.PreviewMouseMove += (_, args) => {
        // Points are added only while a stroke is in progress and only when the pointer maps
        // inside the picture. The 4096-point cap bounds the size of the stroke handed to
        // PaintStroke.
        if (objectDrawing && MapObjectPoint(args.GetPosition(presenter), out ObjectSelectionPoint p) && objectStroke.Count < 4096)
        { objectStroke.Add(p); objectSurface.InvalidateVisual(); }
    };
    // Releasing the button commits the stroke. Losing capture any other way cancels it.
    // EndObjectStroke clears objectDrawing before it releases capture, so its own release finds no
    // stroke here and does not cancel twice.
    presenter.PreviewMouseLeftButtonUp += (_, args) => { if (objectDrawing) { EndObjectStroke(true); args.Handled = true; } };
    presenter.LostMouseCapture += (_, _) =>
    {
        if (objectDrawing)
            EndObjectStroke(false);
    };
    // Background priority keeps the 150 ms polling refresh behind input and rendering work.
    objectTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(150) };
    objectTimer.Tick += (_, _) => RefreshObjectSelection();
    // The static SegmenterChanged event is joined on Loaded and left on Unloaded, so a view that
    // is not loaded is not updated and is not kept referenced by it. A stopped view never joins
    // again.
    Loaded += (_, _) =>
    {
        if (objectStopped)
            return;
        ObjectSelectionServices.SegmenterChanged += OnObjectSegmenterChanged;
        // Polling only starts when a controller exists. A null segmenter means there is nothing to
        // refresh.
        UpdateObjectSegmenter(); if (objectController is not null) objectTimer.Start();
    };
    Unloaded += (_, _) =>
    {
        ObjectSelectionServices.SegmenterChanged -= OnObjectSegmenterChanged;
        objectTimer.Stop();
        // Unloading releases the frozen selection and its snapshot on the source, but keeps the
        // source subscriptions made by ResetObjectSelectionSource.
        ReleaseObjectSelection();
    };
    // Runs before the view is loaded, so the controller is built now, but the timer waits for
    // Loaded because IsLoaded is still false.
    UpdateObjectSegmenter();
}
/// <summary>
/// The segmenter may change on another thread. The update is marshalled at Send priority unless the
/// dispatcher is shutting down. IsLoaded and objectStopped are checked again when it runs, because
/// either can change while the call is queued.
/// </summary>
private void OnObjectSegmenterChanged()
{
    if (!Dispatcher.CheckAccess())
    {
        if (!Dispatcher.HasShutdownStarted)
            Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(ApplyIfLoaded));
        return;
    }
    ApplyIfLoaded();

    void ApplyIfLoaded()
    {
        if (IsLoaded && !objectStopped)
            UpdateObjectSegmenter();
    }
}
private void UpdateObjectSegmenter()
{
    // Editions without object selection get a null segmenter, which tears the feature down below
    // just as an unset service would.
    IObjectSegmenter? next = EditionPolicy.AllowsObjectSelection(edition) ? ObjectSelectionServices.Segmenter : null;
    // The same instance means the controller and any current selection stay as they are.
    if (ReferenceEquals(next, objectSegmenter))
        return;
    // The old source is detached while the old segmenter is still set, because
    // ResetObjectSelectionSource returns early when objectSegmenter is null. The new source is
    // attached below, after the new segmenter is in place.
    ResetObjectSelectionSource(null);
    objectController?.Dispose();
    objectSegmenter = next;
    objectController = next is null ? null : new FrozenObjectSelection(next);
    if (next is null)
    {
        objectTimer.Stop();
        objectBadge.Visibility = Visibility.Collapsed;
        // With no segmenter the object tool cannot work, so an active object tool falls back to
        // Pan.
        if (ActivePictureTool == PictureTool.ObjectSelection)
            SetPictureTool(PictureTool.Pan);
    }
    else
    {
        ResetObjectSelectionSource(source);
        if (IsLoaded)
            objectTimer.Start();
    }
    RefreshPictureTools();
    RefreshObjectSelection();
}
/// <summary>
/// Does nothing without a segmenter, after stop, or when already attached to the same source.
/// Otherwise it releases the current selection before moving the LutChanged and
/// AnalysisSelectionChanged subscriptions, so the snapshot owned on the old source is cleared
/// first.
/// </summary>
private void ResetObjectSelectionSource(SharedFrameSource? next)
{
    if (objectSegmenter is null || objectStopped || ReferenceEquals(observedObjectSource, next))
        return;
    ReleaseObjectSelection();
    if (observedObjectSource is not null)
    {
        observedObjectSource.LutChanged -= ObjectLutChanged;
        observedObjectSource.AnalysisSelectionChanged -= ObjectSelectionChanged;
    }
    observedObjectSource = objectStopped ? null : next;
    if (observedObjectSource is not null)
    {
        observedObjectSource.LutChanged += ObjectLutChanged;
        observedObjectSource.AnalysisSelectionChanged += ObjectSelectionChanged;
    }
}
/// <summary>
/// Selection changes may be raised off the UI thread. They are marshalled at normal priority unless
/// the dispatcher is shutting down.
/// </summary>
private void ObjectSelectionChanged()
{
    if (Dispatcher.CheckAccess())
        RefreshObjectSelection();
    else if (!Dispatcher.HasShutdownStarted)
        Dispatcher.BeginInvoke(new Action(RefreshObjectSelection));
}
private void ObjectLutChanged()
{
    // The epoch is captured when the event is raised. If a release happens before the
    // Send-priority callback runs, the epochs differ and the callback skips a second release.
    // Otherwise a LUT change drops the frozen selection and refreshes.
    int epoch = objectEpoch;
    Dispatcher.BeginInvoke(new Action(() => { if (!objectStopped && epoch == objectEpoch)
        { ReleaseObjectSelection(); RefreshObjectSelection(); } }), DispatcherPriority.Send);
}
private void ReleaseObjectSelection()
{
    if (objectStopped)
        return;
    // The epoch is bumped first, so an awaiting SelectObjectAsync and any queued LUT callback see
    // a mismatch and discard their results.
    objectEpoch++;
    EndObjectStroke(false);
    // objectSource is cleared before the source is told to drop the owned snapshot (null snapshot,
    // no ownership), so a refresh raised from that call finds no selection to release again.
    SharedFrameSource? owner = objectSource; objectSource = null; owner?.TrySetOwnedAnalysisSnapshot(objectOwner, null, false, true);
    objectController?.Resume();
    // The cached mask and overlay are cleared, so the next refresh rebuilds them from scratch.
    drawnObjectMask = null; objectOverlay = null; objectSurface?.InvalidateVisual();
}

/// <summary>
/// Stopping is one-way: a stopped view never rejoins in Loaded. objectStopped is set only after
/// ReleaseObjectSelection, because that method returns early once the flag is set.
/// </summary>
private void StopObjectSelection()
{
    if (objectStopped)
        return;
    ObjectSelectionServices.SegmenterChanged -= OnObjectSegmenterChanged;
    ReleaseObjectSelection();
    objectStopped = true;
    objectTimer?.Stop();
    if (observedObjectSource is not null)
    {
        observedObjectSource.LutChanged -= ObjectLutChanged;
        observedObjectSource.AnalysisSelectionChanged -= ObjectSelectionChanged;
    }
    observedObjectSource = null;
    objectController?.Dispose();
}
private bool FreezeObjectSelection()
{
    if (!ObjectSelectionAvailable) return false;
    // An existing owned selection is reused rather than frozen again on a newer frame.
    if (OwnsObjectSelection) return true;
    (VideoFrame? unprocessed, VideoFrame? display) = AcquirePresentedSelectionFrames();
    using (unprocessed) using (display)
    {
        // When unprocessed is non-null, display is the presented frame itself, so the
        // null-forgiving display below holds. Both frames are disposed when the using block ends,
        // after Freeze has been given them.
        if (source is null || unprocessed is null) return false;
        // Auto-pause is on when the setting asks for it, or when the source's analysis is already
        // paused.
        objectAutoPause = ObjectSelectionServices.PauseOnSelection || source.IsAnalysisPaused;
        objectController.Freeze(new[] { unprocessed }, new[] { display! });
        // Size and pixel format are recorded, so a later frame of another shape can be detected
        // and the selection dropped.
        objectWidth = unprocessed.Width; objectHeight = unprocessed.Height; objectFormat = unprocessed.PixelFormat; objectSource = source;
        return PublishObjectSelection(true);
    }
}
/// <summary>
/// Succeeds only with exactly one snapshot and a current objectSource that accepts it. Every
/// acquired snapshot is disposed in any case.
/// </summary>
private bool PublishObjectSelection(bool takeOwnership = false)
{
    VideoAnalysisSnapshot[] snapshots = objectController.AcquireSnapshots();
    try { return snapshots.Length == 1 && objectSource?.TrySetOwnedAnalysisSnapshot(objectOwner, snapshots[0], takeOwnership, objectAutoPause) == true; }
    finally { foreach (VideoAnalysisSnapshot snapshot in snapshots) snapshot.Dispose(); }
}
/// <summary>
/// Maps a presenter point to a pixel of the frozen frame through the normalized crop. Example:
/// image X 100, width 400, crop X 0.25, width 0.5, pointer X 300 gives 0.25 + 200/400 × 0.5 = 0.5,
/// which is pixel 960 of a 1920-wide frame. Points outside the image, or outside [0, 1) after
/// cropping, fail.
/// </summary>
private bool MapObjectPoint(MediaPoint pointer, out ObjectSelectionPoint point)
{
    point = default; Rect image = PictureImageBounds(); Rect crop = PresentationViewport.Crop;
    if (image.Width <= 0 || image.Height <= 0 || !image.Contains(pointer)) return false;
    double sourceX = crop.X + (pointer.X - image.X) / image.Width * crop.Width;
    double sourceY = crop.Y + (pointer.Y - image.Y) / image.Height * crop.Height;
    if (sourceX < 0 || sourceY < 0 || sourceX >= 1 || sourceY >= 1) return false;
    point = new((int)(sourceX * objectWidth), (int)(sourceY * objectHeight));
    return true;
}
internal async Task<bool> SelectObjectAsync(MediaPoint pointer, ModifierKeys modifiers)
{
    // Only no modifier, Alt alone or Control alone is accepted. Alt+Control, or Shift or any other
    // key held, rejects the click.
    if (objectStopped || objectController is null || EffectivePictureTool != PictureTool.ObjectSelection || PictureInteractionBlocked || (modifiers & ~(ModifierKeys.Alt | ModifierKeys.Control)) != 0 || (modifiers & (ModifierKeys.Alt | ModifierKeys.Control)) == (ModifierKeys.Alt | ModifierKeys.Control)) return false;
    // This first mapping only checks that the pointer is on the picture, so a click outside it
    // does not freeze anything. Before a freeze, objectWidth and objectHeight may not match the
    // frame.
    if (!MapObjectPoint(pointer, out ObjectSelectionPoint gesture))
        return false;
    // The point is mapped again after freezing, so it uses the frozen frame's size.
    if (!FreezeObjectSelection() || !MapObjectPoint(pointer, out ObjectSelectionPoint point)) return false;
    // A plain click on an existing non-empty mask runs no segmentation. A click inside keeps the
    // mask; a click outside clears and republishes it.
    if (modifiers == ModifierKeys.None)
    {
        VideoAnalysisSnapshot[] current = objectController.AcquireSnapshots();
        try
        {
            VideoSampleMask? mask = current[0].Mask;
            if (mask is not null && mask.IncludedPixels > 0)
            {
                if (!mask.Includes(point.X, point.Y))
                {
                    objectController.Clear();
                    PublishObjectSelection();
                    RefreshObjectSelection();
                }
                return true;
            }
        }
        finally { foreach (VideoAnalysisSnapshot snapshot in current) snapshot.Dispose(); }
    }
    // The epoch is captured before the await, so a release during segmentation can be detected
    // afterwards.
    int epoch = objectEpoch;
    // Alt wins over Control: Alt removes, Control adds, and a plain click replaces.
    ObjectSelectionOperation operation = modifiers.HasFlag(ModifierKeys.Alt) ? ObjectSelectionOperation.Remove : modifiers.HasFlag(ModifierKeys.Control) ? ObjectSelectionOperation.Add : ObjectSelectionOperation.Replace;
    Task<bool> selection;
    // When auto-paused, the prompt runs on frozen frame 0. Otherwise it runs on the current live
    // display frame, which is rejected if its size or format differs from the frozen one.
    if (objectAutoPause)
        selection = objectController.SelectAsync(new[] { new ObjectSelectionEdit(0, new ObjectSelectionPrompt(point.X, point.Y, operation)) });
    else
    {
        (VideoFrame? unprocessed, VideoFrame? display) = AcquirePresentedSelectionFrames();
        using (unprocessed) using (display)
        {
            if (unprocessed is null || unprocessed.Width != objectWidth || unprocessed.Height != objectHeight || unprocessed.PixelFormat != objectFormat)
                return false;
            selection = objectController.SelectLiveAsync(display!, new ObjectSelectionPrompt(point.X, point.Y, operation));
        }
    }
    // Refreshes before awaiting, so the status can show the Processing state while segmentation
    // runs.
    RefreshObjectSelection();
    bool applied = await selection;
    // The result is discarded if the view stopped, the selection was released, or ownership was
    // lost during the await.
    if (objectStopped || epoch != objectEpoch || !OwnsObjectSelection)
        return false;
    // Ownership was already taken by the freeze, so the successful result is republished without
    // taking it again.
    if (applied)
        PublishObjectSelection(false);
    RefreshObjectSelection();
    return applied;
}
/// <summary>
/// Exceptions from freezing or segmentation are caught here and shown in the status line, because
/// nothing awaits this async void handler.
/// </summary>
private async void ObjectMouseDown(object sender, MouseButtonEventArgs args)
{
    if (EffectivePictureTool != PictureTool.ObjectSelection || objectStopped || PictureInteractionBlocked)
        return;
    ModifierKeys modifiers = Keyboard.Modifiers;
    MediaPoint pointer = args.GetPosition(presenter);
    if ((modifiers & ~(ModifierKeys.Alt | ModifierKeys.Control)) != 0 || modifiers == (ModifierKeys.Alt | ModifierKeys.Control))
        return;
    try
    {
        // Mode index 1 paints instead of clicking. It freezes the frame, starts a stroke at the
        // mapped point and captures the mouse. Alt makes the stroke erase. The event is marked
        // handled only if capture succeeded.
        if (objectMode.SelectedIndex == 1)
        {
            if (!MapObjectPoint(pointer, out ObjectSelectionPoint gesture))
                return;
            if (!FreezeObjectSelection() || !MapObjectPoint(pointer, out ObjectSelectionPoint initial)) return;
            objectStroke.Clear(); objectStroke.Add(initial);
            objectErase = modifiers.HasFlag(ModifierKeys.Alt); objectDrawing = presenter.CaptureMouse();
            args.Handled = objectDrawing; return;
        }
        args.Handled = true;
        await SelectObjectAsync(pointer, modifiers);
    }
    catch (Exception exception) { objectStatus.Text = "Selection failed • " + exception.Message; }
}
private void EndObjectStroke(bool apply)
{
    if (!objectDrawing) return;
    objectDrawing = false; if (presenter.IsMouseCaptured) presenter.ReleaseMouseCapture();
    // A stroke is painted only when it is committed and the selection is still owned. The brush
    // radius is the slider value truncated to an int.
    if (apply && OwnsObjectSelection) { objectController.PaintStroke(0, objectStroke, (int)objectRadius.Value, objectErase); PublishObjectSelection(false); }
    objectStroke.Clear(); objectSurface?.InvalidateVisual();
    if (apply && !objectStopped) RefreshObjectSelection();
}
private void RefreshObjectSelection()
{
    // The clear button is shown only for an owned selection whose source has an analysis mask. It
    // is evaluated even when the controller is null.
    objectClearToolbar.Visibility = !objectStopped && OwnsObjectSelection && objectSource!.HasAnalysisMask ? Visibility.Visible : Visibility.Collapsed;
    if (objectController is null || objectStopped) return;
    // A remembered source that is no longer owned, or a live frame whose size or format differs
    // from the frozen one, releases the selection before the status is built.
    if (objectSource is not null && !OwnsObjectSelection) ReleaseObjectSelection();
    if (OwnsObjectSelection)
        using (VideoFrame? current = objectSource!.AcquireUnprocessed())
            if (current is not null && (current.Width != objectWidth || current.Height != objectHeight || current.PixelFormat != objectFormat)) ReleaseObjectSelection();
    bool paused = source?.IsAnalysisPaused == true, owned = OwnsObjectSelection;
    objectResume.IsEnabled = source?.HasAnalysisSnapshot == true; objectClear.IsEnabled = owned; objectUndo.IsEnabled = owned && objectController.UndoCount > 0;
    string state = owned ? objectController.Status switch
    {
        ObjectSelectionStatus.Processing => "Frozen • selecting…",
        ObjectSelectionStatus.Failed => "Frozen • selection failed: " + objectController.Error,
        ObjectSelectionStatus.Empty => "Frozen • empty selection • no samples",
        ObjectSelectionStatus.Ready => "Frozen • object selected",
        _ => "Frozen • no selection restriction",
    } : paused ? "Frozen by another pane • Resume returns this input to live" : "Live • click an object to freeze and select";
    // Without a pause the owned mask is applied to live video. For example, "Frozen • object
    // selected" becomes "Live • fixed mask • object selected".
    if (owned && !paused) state = state.Replace("Frozen", "Live • fixed mask", StringComparison.Ordinal);
    if (!owned && !paused && !ObjectSelectionServices.PauseOnSelection) state = "Live • click an object to select a fixed mask";
    objectStatus.Text = state; objectBadgeText.Text = state + (paused ? "\nInput-wide video analysis • capture/audio remain live" : owned ? "\nFixed source-space mask • no object tracking" : "");
    // The badge shows only while analysis is paused or a selection is owned. Its second line
    // explains which of the two states applies.
    objectBadge.Visibility = paused || owned ? Visibility.Visible : Visibility.Collapsed;
    if (owned)
    {
        VideoAnalysisSnapshot[] snapshots = objectController.AcquireSnapshots();
        try
        {
            VideoSampleMask? current = snapshots[0].Mask;
            // The overlay bitmap is rebuilt only when the mask reference changes, so the 150 ms
            // polling does not redraw an unchanged mask.
            if (!ReferenceEquals(current, drawnObjectMask)) { drawnObjectMask = current; objectOverlay = MaskOverlay(current); }
        }
        finally { foreach (VideoAnalysisSnapshot snapshot in snapshots) snapshot.Dispose(); }
    }
    else
    {
        using VideoFrame? display = source?.AcquireForViewing();
        // When not owned, the live frame's sample mask is drawn, except for auto-selected frames,
        // which get no overlay here.
        VideoSampleMask? current = display?.IsAutoSelected == true ? null : display?.SampleMask;
        if (!ReferenceEquals(current, drawnObjectMask)) { drawnObjectMask = current; objectOverlay = MaskOverlay(current); }
    }
    objectSurface.InvalidateVisual();
}
/// <summary>
/// Returns null for a missing or empty mask. Masks are scaled by nearest-neighbour integer division
/// so the longest side is at most 1024; for example, 3840×2160 becomes 1024×576. The default tint
/// is B 255, G 230, R 0.
/// </summary>
internal static BitmapSource? MaskOverlay(VideoSampleMask? mask, MediaColor? tint = null)
{
    if (mask is null || mask.IncludedPixels == 0) return null;
    double scale = Math.Min(1, 1024.0 / Math.Max(mask.Width, mask.Height));
    int width = Math.Max(1, (int)(mask.Width * scale)), height = Math.Max(1, (int)(mask.Height * scale));
    bool Included(int x, int y) => x >= 0 && y >= 0 && x < width && y < height && mask.Includes(x * mask.Width / width, y * mask.Height / height);
    byte[] pixels = new byte[width * height * 4];
    for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            if (!Included(x, y))
                continue;
            int offset = (y * width + x) * 4;
            pixels[offset] = tint?.B ?? 255;
            pixels[offset + 1] = tint?.G ?? 230;
            pixels[offset + 2] = tint?.R ?? 0;
            // A pixel with any excluded four-neighbour, including one off the bitmap edge, is an
            // outline pixel at alpha 220. Interior pixels get alpha 45, giving a faint fill with a
            // strong edge.
            bool interior = Included(x - 1, y) && Included(x + 1, y) && Included(x, y - 1) && Included(x, y + 1);
            pixels[offset + 3] = interior ? (byte)45 : (byte)220;
        }
    BitmapSource image = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
    // Freezing makes the bitmap read-only and usable from any thread.
    image.Freeze();
    return image;
}
/// <summary>
/// The caller owns and must dispose both frames. Display is the presented frame itself, and
/// Unprocessed comes from its BeforeCameraBaseLut. With nothing presented or no signal, both are
/// null and the presented frame is disposed. If acquiring throws, it is disposed before the
/// exception is rethrown.
/// </summary>
internal (VideoFrame? Unprocessed, VideoFrame? Display) AcquirePresentedSelectionFrames()
{
    VideoFrame? presented = AcquirePresentedFrame();
    if (presented is null)
    {
        return (null, null);
    }

    try
    {
        if (!presented.HasSignal)
        {
            presented.Dispose();
            return (null, null);
        }

        return (presented.BeforeCameraBaseLut.Acquire(), presented);
    }
    catch
    {
        presented.Dispose();
        throw;
    }
}
/// <summary>
/// Overlays drawn over picture coordinates must be redrawn when the viewport's pan or zoom changes.
/// </summary>
protected override void OnPresentationViewportChanged()
{
    shotOverlay?.InvalidateVisual();
    autoSurface?.InvalidateVisual();
    curveHighlightSurface?.InvalidateVisual();
    scopeHighlightSurface?.InvalidateVisual();
    faceOverlay?.InvalidateVisual();
    RefreshGradeComparisonViewport();
}
internal Rect OverlayImageBounds(FrameworkElement overlay)
{
    Rect bounds = PictureImageBounds();
    // The picture bounds are in presenter coordinates. Offsetting them by the presenter's origin
    // as seen from the overlay expresses them in the overlay's space.
    Point offset = presenter.TranslatePoint(new Point(), overlay);
    bounds.Offset(offset.X, offset.Y);
    return bounds;
}
internal void SetShotEvaluator(ShotEvaluatorView? evaluator)
{
    if (ReferenceEquals(shotEvaluator, evaluator))
        return;
    if (shotOverlay is not null)
    {
        // The old guides are removed through the previous evaluator before the field is replaced,
        // so they leave the evaluator that made them.
        shotEvaluator.RemovePictureGuides(shotOverlay);
        Children.Remove(shotOverlay);
    }
    shotEvaluator = evaluator;
    shotOverlay = evaluator?.AddPictureGuides(this);
    if (shotOverlay is null)
        return;
    Grid.SetColumn(shotOverlay, 1);
    Children.Add(shotOverlay);
}
/// <summary>
/// Only editions allowed the "faces" scope can use the active Auto-Select model for skin matching.
/// </summary>
private AutoSelectExperiment? SkinModel => EditionPolicy.AllowsScope(edition, "faces") ? AutoSelectExperiment.Active : null;
/// <summary>
/// The skin guide applies only with zebras and skin zebra on, a mode narrower than the whole
/// picture, and a channel that is not false colour.
/// </summary>
private bool UsesSkinGuide => zebrasEnabled && skinZebra && skinGuideMode != PictureSkinGuideMode.WholePicture && !PictureFalseColor.IsFalseColor(inspection.Channel ?? channel);
private StackPanel InitializeSkinZebra()
{
    var panel = ZebraOptions(skinZebraToggle, null, null);
    panel.Children.Add(skinDisplaySelector);
    panel.Children.Add(skinGuideSelector);
    panel.Children.Add(skinGuideNote);
    panel.Children.Add(skinModelSetup);
    // The shared Auto-Select model setup serves the skin guide too.
    skinModelSetup.Click += (_, _) => OpenAutoSelectModelSetup?.Invoke();
    AutomationProperties.SetName(skinGuideSelector, "Skin tone match area");
    skinGuideSelector.ItemsSource = Enum.GetValues<PictureSkinGuideMode>();
    // A selected item that is not a guide mode falls back to ExposedSkin.
    skinGuideSelector.SelectionChanged += (_, _) => SetSkinGuideMode(skinGuideSelector.SelectedItem is PictureSkinGuideMode mode ? mode : PictureSkinGuideMode.ExposedSkin);
    AutomationProperties.SetName(skinDisplaySelector, "Skin tones display mode");
    // Ignored while loadingSettings is set, so restoring the selector does not change the display
    // mode.
    skinDisplaySelector.SelectionChanged += (_, _) => { if (!loadingSettings) SetHighlightMode(skinDisplaySelector.SelectedItem is PictureSkinDisplay mode ? mode : PictureSkinDisplay.Zebras); };
    skinZebraToggle.Checked += (_, _) => SetSkinZebra(true);
    skinZebraToggle.Unchecked += (_, _) => SetSkinZebra(false);
    PictureSkinZebra defaults = PictureSkinZebra.Default;
    // Hue is the only wrapping range. Min 350 and Max 20 are passed as they are, while a
    // saturation of Min 80 and Max 30 is passed as 30 and 80.
    SkinRangeControls("skinHueLow", "skinHueHigh", 0, 360, defaults.HueLow, defaults.HueHigh, "HSV hue", "°", SetSkinHue, true);
    SkinRangeControls("skinSaturationLow", "skinSaturationHigh", 0, 150, defaults.SaturationLow, defaults.SaturationHigh, "Saturation (% at 50 IRE)", "%", SetSkinSaturation, false);
    panel.Children.Add(skinLuminosityToggle);
    SkinRangeControls("skinLuminosityLow", "skinLuminosityHigh", -20, 120, defaults.LuminosityLow, defaults.LuminosityHigh, "Luminosity", " IRE", SetSkinLuminosity, false);
    skinLuminosityToggle.Checked += (_, _) => SetSkinLuminosityGate(true);
    skinLuminosityToggle.Unchecked += (_, _) => SetSkinLuminosityGate(false);
    UpdateSkinRangeSummary();
    panel.Children.Add(new TextBlock
    {
        Text = "Defaults match Faces guides. Saturation compensates brightness to 50 IRE; luminosity uses encoded Y′. Hue minimum above maximum wraps through 0° (red); for example, 350°–20°.",
        FontSize = GradeGuideHitWidth, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20, 3, 0, 0)
    });
    // The ModelChanged subscription follows Loaded and Unloaded, and each load starts a model
    // check.
    Loaded += (_, _) => { PictureExposedSkin.ModelChanged += OnSkinModelChanged; CheckSkinModelAsync(); };
    Unloaded += (_, _) => PictureExposedSkin.ModelChanged -= OnSkinModelChanged;
    return panel;

    // Two sliders per range, kept under their setting names; a range that cannot wrap passes its
    // bounds in order.
    void SkinRangeControls(string lowKey, string highKey, double minimum, double maximum, double low, double high,
        string label, string unit, Action<double, double> apply, bool wraps)
    {
        panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(20, 6, 0, 0) });
        Slider Add(string key, double value, string bound)
        {
            var slider = new Slider { Minimum = minimum, Maximum = maximum, Value = value, TickFrequency = 1, IsSnapToTickEnabled = true,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 0, 5, 0) };
            AutomationProperties.SetName(slider, label + " " + bound);
            var readout = ZebraReadout($"{bound} {value:0}{unit}");
            slider.ValueChanged += (_, _) => readout.Text = $"{bound} {slider.Value:0}{unit}";
            // Sliders are kept in skinSliders under their setting keys, so they can be looked up
            // by setting name.
            skinSliders[key] = slider;
            panel.Children.Add(ZebraThreshold(slider, readout));
            return slider;
        }
        Slider lower = Add(lowKey, low, "Min"), upper = Add(highKey, high, "Max");
        void Changed() => apply(wraps ? lower.Value : Math.Min(lower.Value, upper.Value), wraps ? upper.Value : Math.Max(lower.Value, upper.Value));
        lower.ValueChanged += (_, _) => Changed();
        upper.ValueChanged += (_, _) => Changed();
    }
}
private void SetSkinHue(double low, double high) => SetSkinRanges(skinRanges with { HueLow = low, HueHigh = high });
private void SetSkinSaturation(double low, double high) => SetSkinRanges(skinRanges with { SaturationLow = low, SaturationHigh = high });
private void SetSkinLuminosity(double low, double high) => SetSkinRanges(skinRanges with { LuminosityLow = low, LuminosityHigh = high });
private void SetSkinLuminosityGate(bool enabled) => SetSkinRanges(skinRanges with { LuminosityEnabled = enabled });
private void SetHighlightMode(PictureSkinDisplay display) => SetSkinRanges(skinRanges with { Display = display });
/// <summary>
/// The with expressions build a new settings value from the current one. The tooltip summary and
/// the rendering are both refreshed after each change.
/// </summary>
private void SetSkinRanges(PictureSkinZebra next)
{
    skinRanges = next;
    UpdateSkinRangeSummary();
    InvalidateRender();
}
private void SetSkinZebra(bool enabled)
{
    skinZebra = enabled;
    CheckSkinModelAsync();
    InvalidateRender();
}
/// <summary>The Free edition matches skin tones over the whole picture only.</summary>
private void SetSkinGuideMode(PictureSkinGuideMode mode)
{
    skinGuideMode = edition == ProductEdition.Free ? PictureSkinGuideMode.WholePicture : mode;
    UpdateSkinModelNote();
    CheckSkinModelAsync();
    InvalidateRender();
}
/// <summary>
/// Invariant culture keeps the tooltip's number formatting the same in every locale. The luminosity
/// part appears only while its gate is on.
/// </summary>
private void UpdateSkinRangeSummary() => skinZebraToggle.ToolTip = string.Create(System.Globalization.CultureInfo.InvariantCulture,
    $"Hue {skinRanges.HueLow:0}°–{skinRanges.HueHigh:0}° · saturation {skinRanges.SaturationLow:0}–{skinRanges.SaturationHigh:0}%")
    + (skinRanges.LuminosityEnabled ? string.Create(System.Globalization.CultureInfo.InvariantCulture,
        $" · luminosity {skinRanges.LuminosityLow:0}–{skinRanges.LuminosityHigh:0} IRE") : "");
private void UpdateSkinModelNote()
{
    AutoSelectExperiment? model = SkinModel;
    // The setup button is hidden in Express. Otherwise it is shown in ExposedSkin mode when a
    // model is active or the exposed-skin model is not ready.
    skinModelSetup.Visibility = edition != ProductEdition.Express && skinGuideMode == PictureSkinGuideMode.ExposedSkin && (model is not null || !PictureExposedSkin.IsReady) ? Visibility.Visible : Visibility.Collapsed;
    skinGuideNote.Text = skinGuideMode switch
    {
        PictureSkinGuideMode.FaceGuided => "Check detected cheeks and forehead. If no face is detected, nothing matches.",
        PictureSkinGuideMode.ExposedSkin => model is not null ? (model.Profile.SkinBits != 0 ? "Check labels mapped to Face skin or Body skin in the selected model." : "This model has no skin mapping. Add one in model setup.") : PictureExposedSkin.IsReady ? "Check skin on the face and body. Small or obscured areas may be missed." : PictureExposedSkin.SetupError ?? "Set up the shared Auto-Select model to check exposed skin.",
        _ => "Check matching colors anywhere in the picture."
    };
}
/// <summary>
/// The exposed-skin model is prepared only when it is needed and can be prepared: loaded, skin
/// zebra on, ExposedSkin mode, no Auto-Select model, installed but not ready, and no earlier setup
/// error. Once the await finishes, the note updates only if the view is still loaded.
/// </summary>
private async void CheckSkinModelAsync()
{
    if (!IsLoaded || !skinZebra || skinGuideMode != PictureSkinGuideMode.ExposedSkin || SkinModel is not null || PictureExposedSkin.IsReady || !PictureExposedSkin.IsInstalled || PictureExposedSkin.SetupError is not null)
        return;
    skinGuideNote.Text = "Checking the model and DirectML…";
    await PictureExposedSkin.PrepareAsync(false);
    if (IsLoaded)
        OnSkinModelChanged();
}
private void OnSkinModelChanged()
{
    // After disposal, model-change notifications no longer touch the controls or rendering.
    if (disposed)
        return;
    UpdateSkinModelNote();
    InvalidateRender();
}
}

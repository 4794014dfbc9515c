/*
 * Handles dragging and resizing a scope pane on a Canvas workspace, and builds the pane's format
 * and status readout. Move drags clamp the pane to the canvas, snap it against other visible
 * panes, then raise BoundsChanged. Resize drags either change this pane alone, using the edge
 * named by the thumb's Tag, or, when Alt is held at drag start, pass every visible non-maximized
 * pane to a PaneSplitter that recomputes all their bounds. DragStarted sets the splitter state
 * that DragDelta reads, and DragCompleted clears it and ends the resize previews.
 * UpdateFormatReadout describes the current native frame and logs the format whenever it, the
 * measured path or the route session changes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

public partial class ScopePane : UserControl
{
    private void MoveThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        // Positions come from Canvas attached properties, so the drag does nothing while the pane
        // is maximized, detached or not hosted directly in a Canvas.
        if (maximized || IsDetached || Parent is not Canvas canvas) return;
        // Only an explicit false blocks the move; a null callback or true lets it go ahead.
        if (CanMoveWithinWorkspace?.Invoke() == false) return;
        BringToFront();
        // An unset Canvas.Left reads as NaN and Normalize turns it into 0, so an unset left with
        // HorizontalChange 12 gives 12.
        var left = Normalize(Canvas.GetLeft(this)) + e.HorizontalChange;
        var top = Normalize(Canvas.GetTop(this)) + e.VerticalChange;
        // Math.Max(0, …) keeps the upper bound from falling below zero, so a pane larger than the
        // canvas pins at 0 instead of giving Math.Clamp a max below its min.
        var proposed = new Rect(
            Math.Clamp(left, 0, Math.Max(0, canvas.ActualWidth - ActualWidth)),
            Math.Clamp(top, 0, Math.Max(0, canvas.ActualHeight - ActualHeight)),
            ActualWidth,
            ActualHeight);
        // The empty edge string tells PaneSnapping that the pane is moving rather than being
        // resized.
        var snapped = SnapBounds(proposed, canvas, "");
        // The bounds are clamped again because snapping can move them past the canvas edges.
        Canvas.SetLeft(this, Math.Clamp(snapped.Left, 0, Math.Max(0, canvas.ActualWidth - ActualWidth)));
        Canvas.SetTop(this, Math.Clamp(snapped.Top, 0, Math.Max(0, canvas.ActualHeight - ActualHeight)));
        BoundsChanged?.Invoke(this);
    }

    private void BeginResizePreview()
    {
        // No preview starts while outputImageUsers is non-zero.
        if (outputImageUsers != 0) return;
        // The presentation is held only when BeginResize reports true, which matches the
        // IsResizing check in EndResizePreview.
        if (resizePresenter?.BeginResize() == true) ((AudioScopeView)view).SetResizePresentationHeld(true);
    }

    private void EndResizePreview()
    {
        // Returns early when there is no presenter or no resize in progress, so calling it without
        // a matching begin does nothing.
        if (resizePresenter?.IsResizing != true) return;
        resizePresenter.EndResize();
        ((AudioScopeView)view).SetResizePresentationHeld(false);
    }

    private void EndResizePreviews()
    {
        foreach (var pane in resizingPanes) pane.EndResizePreview();
        // Clearing the list makes a second call do nothing.
        resizingPanes = [];
    }

    private void ResizeThumb_DragStarted(object sender, DragStartedEventArgs e)
    {
        // Clears any previews and splitter state left by a drag that never reached DragCompleted.
        EndResizePreviews();
        splitter = null;
        splitterPanes = null;
        if (maximized || Parent is not Canvas canvas || sender is not Thumb { Tag: string edge }) return;
        // Without Alt only this pane previews; with Alt every visible, non-maximized pane on the
        // canvas does.
        resizingPanes = (Keyboard.Modifiers & ModifierKeys.Alt) == 0
            ? [this]
            : canvas.Children.OfType<ScopePane>()
                .Where(pane => !pane.maximized && pane.Visibility == Visibility.Visible)
                .ToArray();
        foreach (var pane in resizingPanes) pane.BeginResizePreview();
        if ((Keyboard.Modifiers & ModifierKeys.Alt) == 0) return;
        splitterPanes = canvas.Children.OfType<ScopePane>()
            .Where(pane => !pane.maximized && pane.Visibility == Visibility.Visible)
            .ToArray();
        // bounds and minimums use the same order as splitterPanes, so index i of the splitter's
        // result belongs to splitterPanes[i].
        var bounds = splitterPanes.Select(pane => new Rect(
            Normalize(Canvas.GetLeft(pane)),
            Normalize(Canvas.GetTop(pane)),
            pane.ActualWidth,
            pane.ActualHeight)).ToArray();
        var minimums = splitterPanes.Select(pane => new Size(pane.MinWidth, pane.MinHeight)).ToArray();
        // The index of this pane tells the splitter whose edge is being dragged.
        splitter = new PaneSplitter(bounds, minimums, Array.IndexOf(splitterPanes, this), edge, canvas.RenderSize);
        splitterHorizontal = splitterVertical = 0;
    }

    private void ResizeThumb_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        EndResizePreviews();
        splitter = null;
        splitterPanes = null;
    }

    private void ResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        if (maximized || Parent is not Canvas canvas || sender is not Thumb { Tag: string edge }) return;
        if (splitter is not null)
        {
            // Deltas are summed from drag start, so Resize gets the total offset rather than the
            // change from each event.
            splitterHorizontal += e.HorizontalChange;
            splitterVertical += e.VerticalChange;
            var resized = splitter.Resize(splitterHorizontal, splitterVertical);
            // splitterPanes is assigned together with splitter in DragStarted, so it is set
            // whenever this branch runs.
            for (var index = 0; index < splitterPanes!.Length; index++)
            {
                var pane = splitterPanes[index];
                Canvas.SetLeft(pane, resized[index].Left);
                Canvas.SetTop(pane, resized[index].Top);
                pane.Width = resized[index].Width;
                pane.Height = resized[index].Height;
                pane.BoundsChanged?.Invoke(pane);
            }
            return;
        }
        BringToFront();
        var left = Normalize(Canvas.GetLeft(this));
        var top = Normalize(Canvas.GetTop(this));
        var right = left + ActualWidth;
        var bottom = top + ActualHeight;
        // A corner tag that contains two edge names changes both axes.
        if (edge.Contains("Left", StringComparison.Ordinal))
            left = Math.Clamp(left + e.HorizontalChange, 0, Math.Max(0, right - MinWidth));
        if (edge.Contains("Right", StringComparison.Ordinal))
            right = left + Math.Clamp(ActualWidth + e.HorizontalChange, MinWidth, Math.Max(MinWidth, canvas.ActualWidth - left));
        if (edge.Contains("Top", StringComparison.Ordinal))
            top = Math.Clamp(top + e.VerticalChange, 0, Math.Max(0, bottom - MinHeight));
        if (edge.Contains("Bottom", StringComparison.Ordinal))
            bottom = top + Math.Clamp(ActualHeight + e.VerticalChange, MinHeight, Math.Max(MinHeight, canvas.ActualHeight - top));
        var prospective = new Rect(left, top, right - left, bottom - top);
        var snapped = SnapBounds(prospective, canvas, edge);
        Canvas.SetLeft(this, snapped.Left);
        Canvas.SetTop(this, snapped.Top);
        Width = snapped.Width;
        Height = snapped.Height;
        BoundsChanged?.Invoke(this);
    }

    private Rect SnapBounds(Rect proposed, Canvas surface, string edge)
    {
        // Holding Control skips snapping for this drag event.
        if (!SnappingEnabled || (Keyboard.Modifiers & ModifierKeys.Control) != 0) return proposed;
        // Only other panes that are visible and not minimized can be snap targets.
        var others = surface.Children.OfType<ScopePane>()
            .Where(pane => !ReferenceEquals(pane, this) && pane.Visibility == Visibility.Visible && !pane.IsMinimized)
            .Select(pane => new Rect(Normalize(Canvas.GetLeft(pane)), Normalize(Canvas.GetTop(pane)), pane.ActualWidth, pane.ActualHeight));
        // The last argument is one device pixel in DIPs; a 1.5 scale gives about 0.667, and
        // without a presentation source it is 1.
        return PaneSnapping.Apply(proposed, new Rect(surface.RenderSize), others, edge,
            new Size(MinWidth, MinHeight), 8, 1 / (PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M11 ?? 1.0));
    }

    internal void BringToFront()
    {
        if (maximized || Parent is not Canvas canvas) return;
        // With no other children, the maximum is 0. The pane is raised only when something is at or
        // above its level, so repeated clicks do not keep raising the z-index.
        int nextZ = canvas.Children.OfType<UIElement>().Where(child => !ReferenceEquals(child, this)).Select(Panel.GetZIndex).DefaultIfEmpty(0).Max();
        if (Panel.GetZIndex(this) <= nextZ) Panel.SetZIndex(this, nextZ + 1);
    }

    /// <summary>
    /// Unset Canvas.Left and Canvas.Top values read as NaN.
    /// </summary>
    private static double Normalize(double value) => double.IsNaN(value) ? 0 : value;

    private void UpdateFormatReadout()
    {
        if (updatesSuspended || disposed) return;
        // In LUT mode the readout comes from RefreshLutPaneFormat instead.
        if (lutPaneMode != LutPaneMode.None)
        {
            RefreshLutPaneFormat();
            return;
        }
        UpdateSecondStatus();
        UpdateAudioStatus();
        UpdateAudioTracks();
        // Views that need no video source stop after the status lines are updated.
        if (view is IOptionalVideoSourceScope { RequiresVideoSource: false }) return;
        if (route is not null)
        {
            ShowStatus(route.Status);
            if (viewUnavailable)
            {
                FormatText.Text = "INPUT UNAVAILABLE";
                FormatText.ToolTip = null;
                return;
            }
        }
        // The audio module shows its performance text, or "NO AUDIO" when there is none, and never
        // acquires a frame.
        if (ModuleId == "audio")
        {
            if (route is not null)
            {
                FormatText.ToolTip = view?.PerformanceText;
                FormatText.Text = ScopeStatusPresentation.Performance(ModuleId, view?.PerformanceText ?? "NO AUDIO");
            }
            return;
        }
        // The frame is null when there is no route or no frame is available, and the using
        // declaration disposes it when the method exits.
        using var frame = route?.Frames.AcquireNative();
        if (frame is null)
        {
            // If there is no route and the selected input has video, the text is left unchanged.
            if (InputSelector.SelectedItem is VideoInputDescriptor { HasVideo: false })
            {
                FormatText.ToolTip = view?.PerformanceText;
                FormatText.Text = "AUDIO ONLY";
            }
            else if (route is not null)
            {
                FormatText.Text = "NO FRAMES RECEIVED";
                FormatText.ToolTip = null;
            }
            return;
        }
        ViewAspect.AspectRatio = ContentAspectRatio;
        ViewAspect.ContentInsets = view.DisplayInsets;
        // Formats without a mapping here fall back to their enum name in upper case.
        var format = frame.PixelFormat switch
        {
            VideoPixelFormat.V210 => "V210",
            VideoPixelFormat.Rgb10 => "R210",
            VideoPixelFormat.Rgb12 => "R12L",
            VideoPixelFormat.Bgra16 => "BGRA16",
            VideoPixelFormat.Gbrp16 => "PLANAR RGB16",
            VideoPixelFormat.BgraFloat => "FLOAT BGRA",
            _ => frame.PixelFormat.ToString().ToUpperInvariant()
        };
        var space = frame.ColorSpace switch
        {
            VideoColorSpace.Rec601 => "REC.601",
            VideoColorSpace.Rec709 => "REC.709",
            VideoColorSpace.Rec2020 => "REC.2020",
            VideoColorSpace.DisplayP3 => "Display P3",
            _ => "COLOR UNKNOWN"
        };
        var transfer = frame.TransferFunction switch
        {
            VideoTransferFunction.Pq => "PQ",
            VideoTransferFunction.Hlg => "HLG",
            VideoTransferFunction.Sdr => "SDR",
            VideoTransferFunction.Srgb => "sRGB",
            _ => "TRANSFER UNKNOWN"
        };
        // Rec.2020 with PQ or HLG is shown as REC.2100, so Rec2020 with Pq reads "REC.2100 PQ".
        if (frame.ColorSpace == VideoColorSpace.Rec2020 &&
            frame.TransferFunction is VideoTransferFunction.Pq or VideoTransferFunction.Hlg)
            space = "REC.2100";
        var performance = view?.PerformanceText ?? "-- FPS";
        // The format name appears in semantic and the tooltip but not in the visible text.
        var semantic = $"{frame.Width} × {frame.Height} • {frame.BitDepth}-BIT {format} • {space} {transfer}";
        // measuredPath is the text before the first '•'; the fallback "-- FPS" gives "-- FPS".
        var measuredPath = performance.Split('•')[0].Trim();
        FormatText.ToolTip = semantic + " • " + performance;
        var modeText = ScopeStatusPresentation.Performance(ModuleId, performance);
        FormatText.Text = $"{frame.Width} × {frame.Height} • {frame.BitDepth}-BIT • {space} {transfer}" +
            (modeText.Length == 0 ? "" : " • " + modeText);
        // A log entry is written only when the format, measured path or session id changes, so
        // repeated refreshes of an unchanged signal add nothing to the log.
        if (semantic != loggedFormat || measuredPath != loggedMethod || route?.DiagnosticId != loggedFormatSession)
        {
            loggedFormat = semantic;
            loggedMethod = measuredPath;
            loggedFormatSession = route?.DiagnosticId;
            DiagnosticLog.Write("Signal", $"Session {route?.DiagnosticId}; {ModuleId}: {semantic}; {performance}");
        }
    }
}

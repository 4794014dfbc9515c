/*
 * Implements the alignment pane and split controls of the comparison scope. It draws the source
 * outlines and the analysis-area outline and handles, and handles mouse drags that move a source
 * or draw, move or resize the area. It also handles wheel resizing of a source, split toggle
 * buttons and draggable split thumbs, and saving and restoring these settings in a string
 * dictionary. Positions are kept in unit coordinates (0..1 of the overlay) and scaled to pixels
 * only when drawing. BeginAlignmentDrag must run before MoveAlignmentDrag because it records
 * dragStart, dragKind, dragBounds and areaEdges. Edits are ignored while subjectsEnabled is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using BroadcastMonitor;
namespace BroadcastMonitor.Scopes;
internal sealed partial class ComparisonScopeView : RealtimeScopeView, IComparisonScope, IPlaybackScope, IScopeResumeRequest, IScopeSelectionPause, IScopeControls
{
    internal Action? OpenAutoSelectModelSetup { get; set; }
    /// <summary>
    /// Lays out the outlines and handles on alignmentOverlay, which must already exist. Each
    /// unit-space rect goes through AlignmentPreviewBounds for the selected source and is then
    /// multiplied by the overlay's actual pixel size.
    /// </summary>
    private void DrawAlignment()
    {
        // Converts unit bounds to canvas pixels and clips the shape to its preview cell, passing
        // the pixel size so the clip matches the shape.
        void Place(System.Windows.Shapes.Rectangle shape, Rect bounds)
        {
            Canvas.SetLeft(shape, bounds.X * alignmentOverlay!.ActualWidth);
            Canvas.SetTop(shape, bounds.Y * alignmentOverlay.ActualHeight);
            shape.Width = bounds.Width * alignmentOverlay.ActualWidth;
            shape.Height = bounds.Height * alignmentOverlay.ActualHeight;
            shape.Clip = AlignmentCellClip(bounds, selectedSource == 0, shape.Width, shape.Height);
        }
        Place(sourceOutline, AlignmentPreviewBounds(alignment.ImageBounds(selectedSource == 0), selectedSource == 0));
        Place(areaOutline, AlignmentPreviewBounds(alignment.Area, selectedSource == 0));
        // The area outline only appears while area analysis is enabled; gold marks it as the
        // current drag target.
        areaOutline.Visibility = alignment.UseArea ? Visibility.Visible : Visibility.Collapsed;
        areaOutline.Stroke = areaSelected ? System.Windows.Media.Brushes.Gold : System.Windows.Media.Brushes.White;
        for (var i = 0; i < areaHandles.Length; i++)
        {
            var h = areaHandles[i];
            if (h is null)
            {
                continue;
            }
            // A zero-size rect is mapped so only its top-left corner is used, turning a single
            // area point into preview coordinates.
            var p = AlignmentPreviewBounds(new Rect(AreaHandlePoint(i), new Size(0, 0)), selectedSource == 0).TopLeft;
            // Subtracting 4 pixels centres the 8x8 handle on its point.
            Canvas.SetLeft(h, p.X * alignmentOverlay!.ActualWidth - 4); Canvas.SetTop(h, p.Y * alignmentOverlay.ActualHeight - 4);
            // Converts the handle's pixel box back to unit space so AlignmentCellClip gets the
            // same kind of bounds as in Place. For example, with a 400 px overlay and p.X 0.5, the
            // left edge is 196 px, giving 0.49 and a width of 0.02. Math.Max(1, …) avoids dividing
            // by zero before layout.
            var handleBounds = new Rect((p.X * alignmentOverlay.ActualWidth - 4) / Math.Max(1, alignmentOverlay.ActualWidth), (p.Y * alignmentOverlay.ActualHeight - 4) / Math.Max(1, alignmentOverlay.ActualHeight),
                8 / Math.Max(1, alignmentOverlay.ActualWidth), 8 / Math.Max(1, alignmentOverlay.ActualHeight));
            h.Clip = AlignmentCellClip(handleBounds, selectedSource == 0, 8, 8);
            // Handles show only while the area is both enabled and selected.
            h.Visibility = alignment.UseArea && areaSelected ? Visibility.Visible : Visibility.Collapsed;
        }
    }
    /// <summary>
    /// Row 1 (alignment pane) takes sourcePaneShare stars and row 4 the rest. When hidden, row 1
    /// collapses to zero and row 4 takes the whole star space.
    /// </summary>
    private void SetAlignmentVisibility()
    {
        var visible = showAlignment.IsChecked == true;
        alignmentPane!.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        RowDefinitions[1].Height = visible ? new GridLength(sourcePaneShare, GridUnitType.Star) : new GridLength(0);
        RowDefinitions[4].Height = new GridLength(visible ? (1 - sourcePaneShare) : 1, GridUnitType.Star);
        // A UIElement stored in the checkbox Tag follows the pane's visibility.
        if (showAlignment.Tag is UIElement tagged)
        {
            tagged.Visibility = alignmentPane.Visibility;
        }
    }
    /// <summary>
    /// Moves the splitter between the alignment pane and the lower row by a pixel amount. It does
    /// nothing while the pane is hidden or the amount is NaN or infinite.
    /// </summary>
    internal void ResizeComparisonPanes(double movement)
    {
        if (showAlignment.IsChecked != true || !double.IsFinite(movement))
        {
            return;
        }
        var available = RowDefinitions[1].ActualHeight + RowDefinitions[4].ActualHeight;
        // Before layout both rows measure zero; returning here avoids dividing by zero below.
        if (available <= 0)
        {
            return;
        }
        // The top pane keeps at least 120 px and the bottom at least 80 px, each capped at half
        // the space. With 600 px available the range is 120..520, so a result of 550 becomes 520
        // and the share becomes about 0.867. With 200 px both limits are 100, pinning the split at
        // half.
        var sourceHeight = Math.Clamp(RowDefinitions[1].ActualHeight + movement,
            Math.Min(120, available / 2), available - Math.Min(80, available / 2));
        sourcePaneShare = sourceHeight / available;
        RowDefinitions[1].Height = new GridLength(sourcePaneShare, GridUnitType.Star);
        RowDefinitions[4].Height = new GridLength(1 - sourcePaneShare, GridUnitType.Star);
    }
    /// <summary>
    /// Builds the six split toggle buttons and the drag thumbs for the split position. tooltips and
    /// icons are indexed by button, so each needs an entry for every splitControls element. The
    /// order matches UpdateSplitButtons: horizontal, vertical, swap horizontal, swap vertical, flip
    /// horizontal, flip vertical.
    /// </summary>
    private void InitializeSplits()
    {
        var tooltips = new[]
        {
            "Toggle horizontal split",
            "Toggle vertical split",
            "Swap horizontal split sources",
            "Swap vertical split sources",
            "Flip right source horizontally about split",
            "Flip bottom source vertically about split"
        };
        var icons = new[]
        {
            "M 2,2 H 18 V 18 H 2 Z M 2,10 H 18",
            "M 2,2 H 18 V 18 H 2 Z M 10,2 V 18",
            "M 6,2 V 18 M 2,6 L 6,2 L 10,6 M 14,18 V 2 M 10,14 L 14,18 L 18,14",
            "M 2,6 H 18 M 6,2 L 2,6 L 6,10 M 18,14 H 2 M 14,10 L 18,14 L 14,18",
            "M 10,1 V 19 M 2,4 L 7,10 L 2,16 Z M 18,4 L 13,10 L 18,16 Z",
            "M 1,10 H 19 M 4,2 L 10,7 L 16,2 Z M 4,18 L 10,13 L 16,18 Z"
        };
        for (var i = 0; i < splitControls.Length; i++)
        {
            // Copies the loop variable so each handler captures its own button index.
            var index = i;
            var button = splitControls[i];
            ConfigureAlignmentButton(button, tooltips[i]);
            button.Content = AlignmentButtonIcon(button, icons[i]);
            scopeActionToolbar.Children.Add(button);
            // Checking and unchecking both go through ApplySplitToggle with the button's index.
            button.Checked += (_, _) => ApplySplitToggle(button, index);
            button.Unchecked += (_, _) => ApplySplitToggle(button, index);
        }
        // Handlers are already attached, so setting IsChecked here raises Checked or Unchecked for
        // any button whose state changes.
        UpdateSplitButtons();
        // A null background keeps the empty parts of the canvas out of hit testing, so only the
        // thumbs take mouse input.
        var overlay = new Canvas { Background = null };
        var splitX = new Thumb { Width = 8, Cursor = System.Windows.Input.Cursors.SizeWE, Opacity = 0.65 };
        var splitY = new Thumb { Height = 8, Cursor = System.Windows.Input.Cursors.SizeNS, Opacity = 0.65 };
        var vectorX = new Thumb { Width = 8, Cursor = System.Windows.Input.Cursors.SizeWE, Opacity = 0.65 };
        vectorX.Template = SplitHandleTemplate(vertical: true);
        splitX.Template = SplitHandleTemplate(vertical: true);
        splitY.Template = SplitHandleTemplate(vertical: false);
        overlay.Children.Add(splitX);
        overlay.Children.Add(splitY);
        overlay.Children.Add(vectorX);
        // Converts the pixel drag into a unit offset and clamps to 0..1. On an 800 px overlay, a
        // 40 px drag moves X by 0.05.
        splitX.DragDelta += (_, args) =>
        {
            splitSettings = splitSettings with { X = Math.Clamp(splitSettings.X + args.HorizontalChange / Math.Max(1, overlay.ActualWidth), 0, 1) };
            UpdateSplitLayout?.Invoke(); InvalidateRender();
        };
        // This thumb drives the same splitSettings.X as splitX.
        vectorX.DragDelta += (_, args) =>
        {
            splitSettings = splitSettings with { X = Math.Clamp(splitSettings.X + args.HorizontalChange / Math.Max(1, overlay.ActualWidth), 0, 1) };
            UpdateSplitLayout?.Invoke(); InvalidateRender();
        };
        splitY.DragDelta += (_, args) =>
        {
            splitSettings = splitSettings with { Y = Math.Clamp(splitSettings.Y + args.VerticalChange / Math.Max(1, overlay.ActualHeight), 0, 1) };
            UpdateSplitLayout?.Invoke(); InvalidateRender();
        };
        // Stored as a delegate so restore code and resizes can reposition the thumbs. Positions
        // are derived from the unit split values, and 4 px is subtracted to centre each 8 px thumb
        // on its line.
        UpdateSplitLayout = () =>
        {
            var width = Math.Max(1, overlay.ActualWidth); var height = Math.Max(1, overlay.ActualHeight);
            // The vectorscope thumb is positioned only while it is attached to a parent.
            if (vectorX.Parent is not null)
            {
                Canvas.SetLeft(vectorX, splitSettings.X * width - 4); Canvas.SetTop(vectorX, height / 2 - 4);
            }
            Canvas.SetLeft(splitX, splitSettings.X * width - 4); Canvas.SetTop(splitX, height / 2 - 4);
            Canvas.SetLeft(splitY, width / 2 - 4); Canvas.SetTop(splitY, splitSettings.Y * height - 4);
        };
        // Pixel positions depend on overlay size, so the thumbs are re-laid out on every resize.
        overlay.SizeChanged += (_, _) => UpdateSplitLayout();
        Grid.SetRow(overlay, 3); Children.Add(overlay);
        AutomationProperties.SetName(vectorX, "Vectorscope vertical comparison split");
        AutomationProperties.SetName(splitX, "Vertical comparison split");
        AutomationProperties.SetName(splitY, "Horizontal comparison split");
    }
    /// <summary>
    /// Builds a thumb template whose transparent grid makes the whole 8 px strip hit-testable. A 2
    /// px light-gray line runs along its length, vertical or horizontal as requested.
    /// </summary>
    private static ControlTemplate SplitHandleTemplate(bool vertical)
    {
        var visual = new FrameworkElementFactory(typeof(Grid));
        visual.SetValue(Panel.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
        var track = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
        track.SetValue(System.Windows.Controls.Border.BackgroundProperty, System.Windows.Media.Brushes.LightGray);
        track.SetValue(vertical ? FrameworkElement.WidthProperty : FrameworkElement.HeightProperty, 2.0);
        track.SetValue(FrameworkElement.HorizontalAlignmentProperty, vertical ? HorizontalAlignment.Center : HorizontalAlignment.Stretch);
        track.SetValue(FrameworkElement.VerticalAlignmentProperty, vertical ? VerticalAlignment.Stretch : VerticalAlignment.Center);
        visual.AppendChild(track);
        return new ControlTemplate(typeof(Thumb)) { VisualTree = visual };
    }
    /// <summary>
    /// Mirrors splitSettings into the toggle buttons, using the index order set in
    /// InitializeSplits.
    /// </summary>
    private void UpdateSplitButtons()
    {
        splitControls[0].IsChecked = splitSettings.Horizontal;
        splitControls[1].IsChecked = splitSettings.Vertical;
        splitControls[2].IsChecked = splitSettings.SwapHorizontal;
        splitControls[3].IsChecked = splitSettings.SwapVertical;
        splitControls[4].IsChecked = splitSettings.FlipHorizontal;
        splitControls[5].IsChecked = splitSettings.FlipVertical;
    }
    public override void SetDisplaySuspended(bool suspended)
    {
        base.SetDisplaySuspended(suspended);
        // The alignment preview is suspended with the view if it has been created.
        alignmentPreview?.SetDisplaySuspended(suspended);
    }
    /// <summary>
    /// Writes alignment and split state as strings that RestoreAlignment can parse. Booleans use
    /// bool.ToString, which bool.TryParse reads back. Numbers and rects use the invariant culture,
    /// so a rect becomes "x,y,w,h" with '.' decimals, the form UnitRect splits. An empty Rect
    /// formats as "Empty", which restores to the fallback.
    /// </summary>
    private void CaptureAlignment(Dictionary<string, string> settings)
    {
        settings["alignment.visible"] = (showAlignment.IsChecked == true).ToString();
        settings["alignment.overlapOnly"] = alignment.OverlapOnly.ToString();
        settings["alignment.areaEnabled"] = alignment.UseArea.ToString();
        settings["alignment.display"] = alignmentDisplay.ToString();
        settings["alignment.first"] = alignment.First.ToString(System.Globalization.CultureInfo.InvariantCulture);
        settings["alignment.second"] = alignment.Second.ToString(System.Globalization.CultureInfo.InvariantCulture);
        settings["alignment.area"] = alignment.Area.ToString(System.Globalization.CultureInfo.InvariantCulture);
        settings["split.flipHorizontal"] = splitSettings.FlipHorizontal.ToString();
        settings["split.flipVertical"] = splitSettings.FlipVertical.ToString();
        // Always written as true, so settings saved here restore the split axes from
        // split.vertical and split.horizontal.
        settings["split.axesControlView"] = bool.TrueString;
        settings["split.x"] = splitSettings.X.ToString(System.Globalization.CultureInfo.InvariantCulture);
        settings["split.y"] = splitSettings.Y.ToString(System.Globalization.CultureInfo.InvariantCulture);
        settings["split.vertical"] = splitSettings.Vertical.ToString();
        settings["split.horizontal"] = splitSettings.Horizontal.ToString();
        settings["split.swapVertical"] = splitSettings.SwapVertical.ToString();
        settings["split.swapHorizontal"] = splitSettings.SwapHorizontal.ToString();
    }
    /// <summary>
    /// Rebuilds alignment, display mode and split settings from saved strings, falling back per
    /// value when a key is missing or unparseable. It then updates the checkboxes, toolbar and
    /// layout and calls AlignmentChanged last, once all state is set.
    /// </summary>
    private void RestoreAlignment(IReadOnlyDictionary<string, string> settings)
    {
        var defaultAlignment = ComparisonAlignment.Default;
        // Older settings stored only horizontalOffset/verticalOffset. When those keys are absent,
        // the default second rect is used as the fallback.
        var legacyX = Bounded("horizontalOffset"); var legacyY = Bounded("verticalOffset");
        // Both legacy offsets must parse; together they give a 1x1 rect at that offset.
        var legacyOffset = double.IsNaN(legacyX) || double.IsNaN(legacyY) ? defaultAlignment.Second : new Rect(legacyX, legacyY, 1, 1);
        // Area enablement comes from alignment.areaEnabled. OverlapOnly is applied afterwards with
        // a with-expression.
        alignment = new ComparisonAlignment(UnitRect("alignment.first", defaultAlignment.First), UnitRect("alignment.second", legacyOffset), UnitRect("alignment.area", defaultAlignment.Area),
            Bool("alignment.areaEnabled"), 0, 0, false) with { OverlapOnly = Bool("alignment.overlapOnly") };
        analyzeFullArea.IsChecked = !alignment.OverlapOnly;
        analyzeOverlap.IsChecked = alignment.OverlapOnly;
        areaEnabled.IsChecked = alignment.UseArea;
        showAlignment.IsChecked = Bool("alignment.visible", true);
        // Enum.TryParse also accepts numeric strings, so IsDefined rejects unknown values. Split
        // is never restored as the display mode; it falls back to the default.
        alignmentDisplay = Enum.TryParse<ComparisonDisplay>(settings.GetValueOrDefault("alignment.display"), out var display) && display != ComparisonDisplay.Split && Enum.IsDefined(display)
            ? display : default;
        // Split axes are honoured when the flag was saved or when an older comparisonDisplay value
        // was Split.
        var axesControlView = Bool("split.axesControlView") || settings.GetValueOrDefault("comparisonDisplay") == nameof(ComparisonDisplay.Split);
        // Missing split.x/split.y keep the current split position.
        var savedSplitX = Bounded("split.x"); var savedSplitY = Bounded("split.y");
        // Both split axes are forced off unless axesControlView holds. With no split.vertical key,
        // a legacy Split display turns the vertical split on.
        splitSettings = new ComparisonSplit(double.IsNaN(savedSplitX) ? splitSettings.X : savedSplitX, double.IsNaN(savedSplitY) ? splitSettings.Y : savedSplitY,
            axesControlView && Bool("split.vertical", settings.GetValueOrDefault("comparisonDisplay") == nameof(ComparisonDisplay.Split)),
            axesControlView && Bool("split.horizontal"), Bool("split.swapVertical"), Bool("split.swapHorizontal"), Bool("split.flipHorizontal"), Bool("split.flipVertical"));
        sourceModeToolbar.SelectedMode = alignmentDisplay;
        UpdateSplitButtons();
        UpdateSplitLayout?.Invoke();
        UpdateAlignmentPreviewLayout();
        AlignmentChanged();
        // Bool returns the fallback when the key is missing or is not "True"/"False".
        bool Bool(string name, bool fallback = default) => bool.TryParse(settings.GetValueOrDefault(name), out var value) ? value : fallback;
        // NaN marks a missing or unparseable number, so callers can tell it apart from any stored
        // value.
        double Bounded(string name) => double.TryParse(settings.GetValueOrDefault(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : double.NaN;
        // Needs exactly four comma-separated invariant numbers; anything else yields the fallback
        // rect.
        Rect UnitRect(string name, Rect fallback)
        { var value = settings.GetValueOrDefault(name); var parts = value?.Split(','); return parts?.Length is 4 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var w) && double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var h) ? new Rect(x, y, w, h) : fallback; }
    }
    /// <summary>
    /// Wheel input is refused when it starts inside the alignment pane or the scope settings
    /// controls, leaving it to those controls. Sources that are not Visuals are always accepted.
    /// </summary>
    protected override bool AcceptWheelInput(MouseWheelEventArgs args) =>
        args.OriginalSource is not System.Windows.Media.Visual source ||
        ((alignmentPane is null || !alignmentPane.IsAncestorOf(source)) && !scopeSettingsControls.IsAncestorOf(source));
    /// <summary>
    /// Creates one gold 8x8 handle per areaHandles slot on the overlay, then draws them. They are
    /// not hit-testable; area hits are computed by AreaHitEdges instead.
    /// </summary>
    private void InitializeAreaHandles()
    {
        for (var i = 0; i < areaHandles.Length; i++)
        {
            var handle = new System.Windows.Shapes.Rectangle
            {
                Width = 8,
                Height = 8,
                Fill = System.Windows.Media.Brushes.Gold,
                Stroke = System.Windows.Media.Brushes.Black,
                StrokeThickness = 1,
                IsHitTestVisible = false
            };
            areaHandles[i] = handle;
            alignmentOverlay!.Children.Add(handle);
        }
        DrawAlignment();
    }
    /// <summary>
    /// Handle points run clockwise from top-left: corners on even indices, edge midpoints on odd
    /// ones. Index 7 and any other value give the left midpoint.
    /// </summary>
    private Point AreaHandlePoint(int index)
    {
        var r = alignment.Area;
        return index switch
        {
            0 => r.TopLeft,
            1 => new Point(r.X + r.Width / 2, r.Top),
            2 => r.TopRight,
            3 => new Point(r.Right, r.Y + r.Height / 2),
            4 => r.BottomRight,
            5 => new Point(r.X + r.Width / 2, r.Bottom),
            6 => r.BottomLeft,
            _ => new Point(r.Left, r.Y + r.Height / 2)
        };
    }
    /// <summary>
    /// Returns an edge bitmask for a point near the area border: 1 left, 2 right, 4 top, 8 bottom,
    /// 0 when area analysis is off or the point is outside the grab zone. The tolerance is 8 px (16
    /// px horizontally when sources are side by side), converted to unit space. With a 400 px
    /// overlay, outerX is 0.02, so X 0.31 against Left 0.3 sets bit 1.
    /// </summary>
    private int AreaHitEdges(Point point)
    {
        if (!alignment.UseArea)
        {
            return 0;
        }
        var rectangle = alignment.Area;
        var outerX = (SourceSideBySide ? 16.0 : 8.0) / Math.Max(1, alignmentOverlay!.ActualWidth);
        var outerY = 8.0 / Math.Max(1, alignmentOverlay.ActualHeight);
        var hit = rectangle;
        hit.Inflate(outerX, outerY);
        if (!hit.Contains(point))
        {
            return 0;
        }
        // On a very narrow area, left wins over right, and top over bottom, when both are within
        // tolerance.
        return (Math.Abs(point.X - rectangle.Left) <= outerX ? 1 : Math.Abs(point.X - rectangle.Right) <= outerX ? 2 : 0)
            | (Math.Abs(point.Y - rectangle.Top) <= outerY ? 4 : Math.Abs(point.Y - rectangle.Bottom) <= outerY ? 8 : 0);
    }
    private Cursor AreaCursor(Point point)
    {
        var edges = AreaHitEdges(point);
        // Combined masks 5 (left and top) and 10 (right and bottom) are the NW–SE corners; 6 and 9
        // use the NE–SW cursor.
        if ((edges & 3) != 0 && (edges & 12) != 0)
        {
            return edges is 5 or 10 ? System.Windows.Input.Cursors.SizeNWSE : System.Windows.Input.Cursors.SizeNESW;
        }
        if ((edges & 3) != 0)
        {
            return System.Windows.Input.Cursors.SizeWE;
        }
        if ((edges & 12) != 0)
        {
            return System.Windows.Input.Cursors.SizeNS;
        }
        // Inside the area but away from its edges, the move cursor signals a whole-area drag.
        return alignment.UseArea && alignment.Area.Contains(point) ? System.Windows.Input.Cursors.SizeAll : System.Windows.Input.Cursors.Arrow;
    }
    /// <summary>
    /// Chooses the drag kind, in priority order: drawing a new area, resizing or moving the
    /// existing area when the point hits it, otherwise dragging a source. The starting bounds are
    /// recorded so each move applies the total offset from the start.
    /// </summary>
    internal void BeginAlignmentDrag(Point point, bool drawArea = false)
    {
        if (subjectsEnabled)
        {
            return;
        }
        dragStart = point;
        areaEdges = AreaHitEdges(point);
        if (alignment.UseArea && drawArea)
        {
            dragKind = AlignmentDrag.DrawArea;
            dragBounds = Rect.Empty;
            areaSelected = true;
        }
        else if (alignment.UseArea && (areaEdges != 0 || alignment.Area.Contains(point)))
        {
            dragKind = areaEdges != 0 ? AlignmentDrag.ResizeArea : AlignmentDrag.MoveArea;
            dragBounds = alignment.Area;
            areaSelected = true;
        }
        else
        {
            dragKind = AlignmentDrag.Source;
            areaSelected = false;
            var firstHit = alignment.ImageBounds(true).Contains(point);
            var secondHit = alignment.ImageBounds(false).Contains(point);
            // When sources overlap, the point hits both images, or it hits neither, the current
            // selection is kept. Selection by click only happens when sources are not side by
            // side.
            if (!SourceSideBySide && firstHit != secondHit)
            {
                SelectAlignmentSource(firstHit ? 0 : 1);
            }
            dragBounds = selectedSource == 0 ? alignment.First : alignment.Second;
        }
        DrawAlignment();
    }
    internal void MoveAlignmentDrag(Point point)
    {
        if (subjectsEnabled)
        {
            return;
        }
        // Offset measured from the drag start, not the previous move, and applied to the bounds
        // saved at the start.
        var delta = point - dragStart;
        if (dragKind == AlignmentDrag.DrawArea)
        {
            // Both corners are clamped to 0..1 and ordered, so dragging in any direction gives a
            // valid rect.
            var startX = Math.Clamp(dragStart.X, 0, 1); var startY = Math.Clamp(dragStart.Y, 0, 1);
            var endX = Math.Clamp(point.X, 0, 1); var endY = Math.Clamp(point.Y, 0, 1);
            var drawn = new Rect(new Point(Math.Min(startX, endX), Math.Min(startY, endY)), new Point(Math.Max(startX, endX), Math.Max(startY, endY)));
            // A drawn rect narrower or shorter than 0.005 is ignored, leaving the previous area in
            // place.
            if (drawn.Width >= 0.005 && drawn.Height >= 0.005)
            {
                alignment = alignment with { Area = drawn };
            }
        }
        else if (dragKind == AlignmentDrag.MoveArea)
        {
            var rect = dragBounds;
            // Keeps the moved area inside the unit square; Math.Max(0, …) keeps the upper limit
            // valid when the area is wider or taller than 1.
            rect.X = Math.Clamp(rect.X + delta.X, 0, Math.Max(0, 1 - rect.Width));
            rect.Y = Math.Clamp(rect.Y + delta.Y, 0, Math.Max(0, 1 - rect.Height));
            alignment = alignment with { Area = rect };
        }
        else if (dragKind == AlignmentDrag.ResizeArea)
        {
            // Only the edges flagged at drag start move. Each stays within 0..1 and at least 0.005
            // from its opposite edge.
            var left = dragBounds.Left; var right = dragBounds.Right; var top = dragBounds.Top; var bottom = dragBounds.Bottom;
            if ((areaEdges & 1) != 0)
            {
                left = Math.Clamp(left + delta.X, 0, right - 0.005);
            }
            if ((areaEdges & 2) != 0)
            {
                right = Math.Clamp(right + delta.X, left + 0.005, 1);
            }
            if ((areaEdges & 4) != 0)
            {
                top = Math.Clamp(top + delta.Y, 0, bottom - 0.005);
            }
            if ((areaEdges & 8) != 0)
            {
                bottom = Math.Clamp(bottom + delta.Y, top + 0.005, 1);
            }
            alignment = alignment with { Area = new Rect(left, top, right - left, bottom - top) };
        }
        else
        {
            // Source offsets are not clamped, so a source can be dragged partly or fully outside
            // the unit square.
            var rect = dragBounds;
            rect.Offset(delta.X, delta.Y);
            alignment = selectedSource == 0 ? alignment with { First = rect } : alignment with { Second = rect };
        }
        AlignmentChanged();
    }
    /// <summary>
    /// Scales the selected source about its centre by 10% per 120 wheel units, keeping its aspect
    /// ratio. Width is clamped to 0.05..8 and height follows the same ratio. With width 0.5 and
    /// delta 120, the width becomes 0.55, the scale 1.1, and X shifts left by 0.025.
    /// </summary>
    internal void ResizeAlignmentSource(int delta)
    {
        if (subjectsEnabled)
        {
            return;
        }
        var current = selectedSource == 0 ? alignment.First : alignment.Second;
        var width = Math.Clamp(current.Width * Math.Pow(1.10, delta / 120.0), 0.05, 8.0);
        var scale = width / current.Width;
        var next = new Rect(current.X + (current.Width - width) / 2, current.Y + current.Height * (1 - scale) / 2, width, current.Height * scale);
        alignment = selectedSource == 0 ? alignment with { First = next } : alignment with { Second = next };
        AlignmentChanged();
    }
}

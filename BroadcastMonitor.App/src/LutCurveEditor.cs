/*
 * A WPF element that draws and edits one LUT adjustment curve, with input from 0 to 1 across the
 * plot's width and signed output within ±range up and down its height. Behind the curve sit a
 * colour map from LutBuilderGrade, cached until the range or preview sample changes, an optional
 * histogram, a colour ramp and a crosshair for a picture input. Mouse and keyboard handlers build
 * new LutAdjustmentCurve values through its Move, Insert, Remove and handle methods and pass them
 * to Update, which stores the curve, redraws and raises Changed. A drag opens with EditStarted in
 * BeginDrag and closes with EditFinished in EndDrag, which runs when mouse capture is lost.
 */
using System;
using System.Numerics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.App;

// LUT editors

internal sealed partial class LutCurveEditor : FrameworkElement
{
    /// <summary>
    /// EditStarted fires when a press grabs a point, a handle or a newly inserted point, and
    /// EditFinished fires once that drag ends, so listeners see them as a pair around a run of
    /// Changed events.
    /// </summary>
    internal event Action? EditStarted;
    internal event Action? EditFinished;
    /// <summary>
    /// Raised only by Update, once per new curve, and not when an edit returns the same curve
    /// instance.
    /// </summary>
    internal event Action<LutAdjustmentCurve>? Changed;

    // Hovered input (0..1) over the plot or its ramp; null when the pointer is elsewhere
    internal event Action<double?>? InputHovered;

    internal LutCurveKind Kind { get { return kind; } }
    internal ReadOnlyMemory<float> Histogram { get { return histogram; } }
    internal LutAdjustmentCurve Curve { get { return curve; } }

    /// <summary>
    /// Screen position of the picture's input on the curve. The evaluated output is clamped to
    /// ±range so the crosshair stops at the plot's top or bottom edge instead of leaving it. It is
    /// null when no picture input is set.
    /// </summary>
    internal Point? PictureCrosshair =>
        pictureInput is { } value
            ? PlotPoint(value, Math.Clamp(curve.Evaluate(value), -range, range))
            : null;

    /// <summary>
    /// Initial half-height of the output axis, so the plot runs from -range at the bottom to +range
    /// at the top.
    /// </summary>
    internal const double DefaultRange = 0.25;
    const double CrosshairRadius = 10;
    static readonly Brush HistogramFill = HistogramBrush(68, 30, 44, 58);
    static readonly Pen HistogramEdge = new(HistogramBrush(142, 219, 232, 244), 1);
    static readonly Pen CrosshairOutline = new(Brushes.Black, 5);
    static readonly Pen CrosshairLine = new(Brushes.Gold, 2.5);
    /// <summary>
    /// Axis names. A value of "Hue" switches the labels to degrees, and both names go into the
    /// automation name.
    /// </summary>
    readonly string input, output;
    readonly LutCurveKind kind;
    ReadOnlyMemory<float> histogram;
    /// <summary>
    /// Cached colour map and its one-row ramp. mapRange and mapSample record the range and preview
    /// sample they were built for.
    /// </summary>
    BitmapSource? colorMap, ramp;
    double range = DefaultRange, mapRange;
    float previewSample = -1, mapSample;
    LutAdjustmentCurve curve;
    double? pictureInput;
    /// <summary>
    /// Index into curve.Points of the selected point, or -1 for none.
    /// </summary>
    int selected = -1;
    DragPart drag;
    /// <summary>
    /// Offset from the cursor to the grabbed target, taken at press time.
    /// </summary>
    System.Windows.Vector dragOffset;

    internal LutCurveEditor(LutCurveKind kind, string input, string output, LutAdjustmentCurve initial)
    {
        (this.kind, this.input, this.output, curve) = (kind, input, output, initial);
        previewSample = LutBuilderGrade.DefaultPreviewSample(kind);
        Focusable = true;
        MinHeight = 145;
        Cursor = Cursors.Cross;
        AutomationProperties.SetName(this, $"{input} vs {output} curve");
        ToolTip = "Click the curve to add a point. Drag square handles in either direction. "
            + "Double-click to reset, or right-click a point to reset or remove it.";
        MenuItem reset = new() { Header = "Reset to zero" };
        MenuItem remove = new() { Header = "Remove point", InputGestureText = "Delete" };
        ContextMenu = new() { Items = { reset, remove } };
        // A menu opened from the keyboard has a negative CursorLeft and acts on the current
        // selection, while a mouse-opened menu acts on the point or handle under the cursor. With
        // nothing there, the menu is suppressed.
        ContextMenuOpening += delegate(object? _, ContextMenuEventArgs args)
        {
            int hitIndex = args.CursorLeft < 0 ? selected : HitAt(Mouse.GetPosition(this)).Item1;
            if (hitIndex < 0) { args.Handled = true; return; }
            selected = hitIndex;
            // Reset is offered only when the point is off zero, and removal only for interior
            // points, because the endpoints must stay.
            reset.IsEnabled = curve.Points[hitIndex].Y != 0;
            remove.IsEnabled = hitIndex > 0 && hitIndex < curve.Points.Count - 1;
            InvalidateVisual();
        };
        reset.Click += delegate { ResetSelectedPoint(); };
        remove.Click += delegate { RemoveSelected(); };
    }

    void EnsureColorMap()
    {
        // A rebuild costs 257 × 129 preview evaluations, so it runs only when the range or preview
        // sample has changed since the last build.
        if (colorMap is not null && mapRange == range && mapSample == previewSample) { return; }
        var pixels = new byte[257 * 129 * 4];
        for (var row = 0; row < 129; row++)
        {
            // Rows map drive from +range at row 0 through 0 at row 64 to -range at row 128. With
            // range 0.25, row 32 gets drive 0.125.
            var drive = (1f - (2f * row / 128f)) * (float)range;
            for (var column = 0; column < 257; column++)
            {
                var color = Vector3.Clamp(LutBuilderGrade.PreviewCurveColor(kind, column / 256f, drive, previewSample),
                    Vector3.Zero, Vector3.One);
                // Bgr32 stores blue, green, red and then an unused byte, hence the Z, Y, X order.
                // The fourth byte stays 0.
                pixels[(row * 257 + column) * 4] = (byte)MathF.Round(color.Z * 255);
                pixels[(row * 257 + column) * 4 + 1] = (byte)MathF.Round(color.Y * 255);
                pixels[(row * 257 + column) * 4 + 2] = (byte)MathF.Round(color.X * 255);
            }
        }
        colorMap = BitmapSource.Create(257, 129, 96, 96, PixelFormats.Bgr32, null, pixels, 257 * 4);
        colorMap.Freeze();
        // The ramp is row 64, the zero-drive row, so it shows the input colours with no
        // adjustment.
        ramp = new CroppedBitmap(colorMap, new Int32Rect(0, 64, 257, 1));
        ramp.Freeze();
        (mapRange, mapSample) = (range, previewSample);
    }
    internal void SetPreviewSample(double value)
    {
        if (previewSample == (float)value) { return; }
        previewSample = (float)value;
        InvalidateVisual();
    }

    /// <summary>
    /// The colour map is not rebuilt here; EnsureColorMap notices the changed range at the next
    /// render.
    /// </summary>
    internal void SetRange(double value) { if (range != value) { (range, value) = (value, range); InvalidateVisual(); } }

    internal void SetHistogram(ReadOnlyMemory<float> values)
    {
        // Contents are compared rather than the memory reference, so passing an equal copy causes
        // no redraw.
        if (histogram.Span.SequenceEqual(values.Span)) { return; }
        histogram = values;
        InvalidateVisual();
    }

    internal void SetPictureInput(double? value)
    {
        if (pictureInput == value) { return; }
        pictureInput = value;
        InvalidateVisual();
    }

    internal void SetCurve(LutAdjustmentCurve value)
    {
        (curve, value) = (value, curve);
        // A selection past the new curve's point count is dropped so later indexing stays in
        // range.
        if (selected >= curve.Points.Count) { selected = -1; }
        InvalidateVisual();
    }

    /// <summary>
    /// The plot leaves 50 px on the left, 12 on the right, 15 above and 40 below for labels and the
    /// ramp. For a 400 × 200 control it is 338 × 145 at (50, 15).
    /// </summary>
    Rect Plot => new(50, 15, Math.Max(1, ActualWidth - 62), Math.Max(1, ActualHeight - 55));
    Rect CurveClip { get { var r = Plot; r.Inflate(5, 5); return r; } }
    /// <summary>
    /// Input x in 0..1 maps across the width, and output y in ±range maps down the height. With
    /// range 0.25 and height 100, y = 0.125 lands 25 px below the top and y = 0 at the middle.
    /// </summary>
    internal Point PlotPoint(double x, double y) { var p = Plot; return new(p.Left + x * p.Width, p.Top + (1 - y / range) * .5 * p.Height); }
    Point Handle(int index, bool incoming) { var handle = curve.HandlePosition(index, incoming); return PlotPoint(handle.Item1, handle.Item2); }

    protected override void OnRender(DrawingContext drawing)
    {
        base.OnRender(drawing);
        var p = Plot;
        var background = (Brush)FindResource("PreviewBrush");
        var foreground = (Brush)FindResource("TextBrush");
        var accent = Brushes.DeepSkyBlue;
        var grid = new Pen(new SolidColorBrush(Color.FromArgb(125, 0, 0, 0)), 1);
        var gridLight = new Pen(new SolidColorBrush(Color.FromArgb(95, 255, 255, 255)), .6);
        var border = new Pen((Brush)FindResource("BorderBrush"), 1);
        EnsureColorMap();
        // Filling the whole render area with a transparent brush makes every part of the element
        // hit-testable, so mouse events arrive outside the plot too.
        drawing.DrawRectangle(Brushes.Transparent, null, new(RenderSize));
        drawing.DrawImage(colorMap, p);
        DrawHistogram(drawing, p);
        drawing.DrawRectangle(null, border, p);
        // This draws vertical lines at inputs 0.25, 0.5 and 0.75 and horizontal lines at -range/2,
        // 0 and +range/2. Each line is drawn dark and then light so it shows on any colour.
        for (var i = 1; i <= 3; i++)
        {
            GridLine(PlotPoint(i / 4.0, -range), PlotPoint(i / 4.0, range));
            GridLine(PlotPoint(0, (i - 2) * range / 2), PlotPoint(1, (i - 2) * range / 2));
        }
        var ribbon = new Rect(p.Left, p.Bottom + 5, p.Width, CrosshairRadius);
        drawing.DrawImage(ramp, ribbon);
        drawing.DrawRectangle(null, border, ribbon);
        var path = new StreamGeometry();
        using (var context = path.Open())
        {
            // The figure starts at input 0 at the first point's output, then adds one cubic Bézier
            // per segment, from each point's outgoing handle to the next point's incoming handle.
            context.BeginFigure(PlotPoint(0, curve.Points[0].Y), false, false);
            for (var i = 1; i < curve.Points.Count; i++)
                context.BezierTo(Handle(i - 1, false), Handle(i, true), PlotPoint(curve.Points[i].X, curve.Points[i].Y), true, false);
        }
        // Curve, points and handles are clipped to the plot grown by 5 px, the same region HitAt
        // accepts, so nothing hidden by the clip can be grabbed.
        drawing.PushClip(new RectangleGeometry(CurveClip));
        drawing.DrawGeometry(null, new(Brushes.Black, 4), path);
        drawing.DrawGeometry(null, new(Brushes.White, 2), path);
        if (selected >= 0)
        {
            var point = PlotPoint(curve.Points[selected].X, curve.Points[selected].Y);
            foreach (var incoming in new[] { true, false })
                if (selected != (incoming ? 0 : curve.Points.Count - 1))
                {
                    var handle = Handle(selected, incoming);
                    drawing.DrawLine(new(Brushes.Black, 3), point, handle);
                    drawing.DrawLine(new(Brushes.White, 1), point, handle);
                }
        }
        for (var i = 0; i < curve.Points.Count; i++)
        {
            var point = curve.Points[i];
            drawing.DrawEllipse(i == selected ? accent : background, new(accent, 1.5), PlotPoint(point.X, point.Y), 4.5, 4.5);
        }
        if (selected > 0) { DrawHandle(true); }
        if (selected >= 0 && selected < curve.Points.Count - 1) { DrawHandle(false); }
        drawing.Pop();
        // The crosshair is drawn after Pop so it is not clipped: the black outline first, then the
        // gold line on top.
        if (PictureCrosshair is { } crosshair)
        {
            DrawCrosshair(CrosshairOutline);
            DrawCrosshair(CrosshairLine);
        }
        // With range 0.25 the labels read ±45° for a hue output and ±25% otherwise.
        var labelRange = output == "Hue" ? $"{range * 180:0.#}°" : $"{range * 100:0.#}%";
        Label("+" + labelRange, 2, p.Top - 8);
        Label("0", 25, p.Top + p.Height / 2 - 8);
        Label("−" + labelRange, 2, p.Bottom - 8);
        Label(input == "Hue" ? "0°" : "0%", p.Left, p.Bottom + 17);
        Label(input == "Hue" ? "360°" : "100%", p.Right - 30, p.Bottom + 17);
        Label(input, p.Left + p.Width / 2 - 20, p.Bottom + 17);
        if (IsKeyboardFocused)
            drawing.DrawRectangle(null, new(accent, 1), new(.5, .5, Math.Max(0, ActualWidth - 1), Math.Max(0, ActualHeight - 1)));

        void DrawCrosshair(Pen pen)
        {
            var c = crosshair;
            drawing.DrawLine(pen, new(c.X - CrosshairRadius, c.Y), new(c.X + CrosshairRadius, c.Y));
            drawing.DrawLine(pen, new(c.X, c.Y - CrosshairRadius), new(c.X, c.Y + CrosshairRadius));
        }
        void DrawHandle(bool incoming)
        {
            var p = Handle(selected, incoming);
            drawing.DrawRectangle(background, new(accent, 1), new(p.X - 4, p.Y - 4, 8, 8));
        }
        void GridLine(Point from, Point to) { drawing.DrawLine(grid, from, to); drawing.DrawLine(gridLight, from, to); }
        void Label(string value, double x, double y) => drawing.DrawText(new(value, System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, new("Segoe UI"), 11, foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip), new(x, y));
    }

    void DrawHistogram(DrawingContext drawing, Rect plot)
    {
        var values = histogram.Span;
        // A single value gives no width to step across, so fewer than two values draw nothing.
        if (values.Length < 2) { return; }
        var curve = new StreamGeometry();
        using (var context = curve.Open())
        {
            context.BeginFigure(plot.BottomLeft, true, false);
            var step = plot.Width / (values.Length - 1);
            var height = plot.Height * .9;
            // Values are spaced evenly across the width, and a value of 1 reaches 90% of the plot
            // height, with taller values cut off by the clip. The segments to and from the bottom
            // corners are not stroked, so the edge pen outlines only the histogram's top.
            for (var index = 0; index < values.Length; index++)
                context.LineTo(new(plot.Left + step * index,
                    plot.Bottom - values[index] * height), index > 0, true);
            context.LineTo(plot.BottomRight, false, false);
        }
        drawing.PushClip(new RectangleGeometry(plot));
        drawing.DrawGeometry(HistogramFill, HistogramEdge, curve);
        drawing.Pop();
    }

    static Brush HistogramBrush(byte alpha, byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromArgb(alpha, red, green, blue));
        brush.Freeze();
        return brush;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        Focus();
        var mouse = e.GetPosition(this);
        // The second click of a double-click resets whatever is under it instead of starting a
        // drag. If nothing is there, the press falls through and is handled as a normal one.
        if (e.ClickCount == 2 && ResetAt(mouse)) { e.Handled = true; return; }
        if (!BeginDrag(mouse)) { return; }
        // If capture fails, no release will arrive, so the drag is ended at once to keep
        // EditStarted and EditFinished paired.
        if (!CaptureMouse()) { EndDrag(); }
        e.Handled = true;
    }

    internal bool ResetAt(Point mouse)
    {
        var hit = HitAt(mouse);
        if (hit.Index < 0) { return false; }
        // Any drag still running is closed first so EditFinished fires before the reset edit.
        EndDrag();
        selected = hit.Index;
        InvalidateVisual();
        if (hit.Part == DragPart.Point) { ResetSelectedPoint(); }
        else { Update(curve.ResetHandle(hit.Index, hit.Part == DragPart.Incoming)); }
        return true;
    }

    // The nearest point or handle resolved together with its `target` position, so beginning a drag can
    //   record the grab offset without hit-testing a second time.
    (int Index, DragPart Part, Point Target) HitAt(Point mouse)
    {
        // Pickup radius in pixels. Because the comparison is <=, a later candidate at equal
        // distance wins, so the selected point's handles beat any points they overlap.
        double closest = 8;
        var hitIndex = -1;
        var hit = DragPart.None;
        var target = mouse;
        for (var i = 0; i < curve.Points.Count; i++)
            Consider(i, DragPart.Point, PlotPoint(curve.Points[i].X, curve.Points[i].Y));
        if (selected > 0)
            Consider(selected, DragPart.Incoming, Handle(selected, true));
        if (selected >= 0 && selected < curve.Points.Count - 1)
            Consider(selected, DragPart.Outgoing, Handle(selected, false));
        return (hitIndex, hit, target);

        void Consider(int index, DragPart part, Point position)
        {
            // Targets outside CurveClip are not drawn and so cannot be picked.
            if (!CurveClip.Contains(position)) { return; }
            var distance = (mouse - position).Length;
            if (distance <= closest) { closest = distance; hitIndex = index; hit = part; target = position; }
        }
    }

    internal bool BeginDrag(Point mouse)
    {
        var hit = HitAt(mouse);
        if (hit.Part != DragPart.None)
        {
            selected = hit.Index;
            Start(hit.Part, hit.Target);
            return true;
        }
        var input = InputAt(mouse);
        // When no point or handle is hit, a press within 9 px vertically of the curve inserts a
        // point at that input. The drag target is read from the inserted curve before Update
        // stores it.
        if (Plot.Contains(mouse) && Math.Abs(mouse.Y - PlotPoint(input, curve.Evaluate(input)).Y) <= 9)
        {
            var inserted = curve.Insert(input, out selected);
            Start(DragPart.Point, PlotPoint(inserted.Points[selected].X, inserted.Points[selected].Y));
            Update(inserted);
            return true;
        }
        // A press anywhere else clears the selection and starts no drag.
        selected = -1;
        InvalidateVisual();
        return false;

        void Start(DragPart part, Point position)
        {
            drag = part;
            // Storing target minus mouse lets DragTo add it back, so the grabbed item keeps its
            // position relative to the cursor.
            dragOffset = position - mouse;
            EditStarted?.Invoke();
            InvalidateVisual();
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var position = e.GetPosition(this);
        DragTo(position);
        ReportInputHover(position);
    }
    protected override void OnMouseLeave(MouseEventArgs e) { base.OnMouseLeave(e); InputHovered?.Invoke(null); }

    internal void ReportInputHover(Point point)
    {
        var plot = Plot;
        var ribbon = new Rect(plot.Left, plot.Bottom + 5, plot.Width, CrosshairRadius);
        // Both the plot and the ramp strip below it report the input under the pointer, and
        // anywhere else reports null.
        InputHovered?.Invoke(plot.Contains(point) || ribbon.Contains(point)
            ? Math.Clamp(InputAt(point), 0, 1) : null);
    }
    internal void DragTo(Point mouse)
    {
        // Nothing happens unless a press started a drag on a selected point.
        if (drag == DragPart.None || selected < 0) { return; }
        // Apply the press-time grab offset so the point stays under the cursor instead of jumping to it.
        mouse += dragOffset;
        // This is the inverse of PlotPoint for the output, clamped to ±range: the plot top gives
        // +range, the middle 0 and the bottom -range. The input is not clamped here.
        var output = Math.Clamp(1 - 2 * (mouse.Y - Plot.Top) / Plot.Height, -1, 1) * range;
        var input = InputAt(mouse);
        Update(drag == DragPart.Point
            ? curve.Move(selected, input, output)
            : curve.MoveHandle(selected, drag == DragPart.Incoming, input, output));
    }
    /// <summary>
    /// Releasing capture leads to OnLostMouseCapture, which ends the drag.
    /// </summary>
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) { base.OnMouseLeftButtonUp(e); if (IsMouseCaptured) { ReleaseMouseCapture(); e.Handled = true; } }
    /// <summary>
    /// This also covers capture taken away by the system, so a drag never stays open after capture
    /// is gone.
    /// </summary>
    protected override void OnLostMouseCapture(MouseEventArgs e) { base.OnLostMouseCapture(e); EndDrag(); }
    internal void EndDrag() { if (drag != DragPart.None) { drag = DragPart.None; EditFinished?.Invoke(); } }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Only unmodified keys are handled, which leaves shortcuts to other handlers.
        if (Keyboard.Modifiers != ModifierKeys.None) { return; }
        switch (e.Key)
        {
            case Key.PageUp or Key.PageDown:
                // Steps the selection through the points and stops at the ends. With nothing
                // selected, either key selects point 0, because -2 and 0 both clamp to 0.
                selected = Math.Clamp(selected + (e.Key == Key.PageUp ? -1 : 1), 0, curve.Points.Count - 1);
                InvalidateVisual();
                e.Handled = true;
                return;
            default:
                if (selected < 0) { return; }
                if (e.Key == Key.Delete)
                {
                    RemoveSelected();
                    e.Handled = true;
                    return;
                }
                var point = curve.Points[selected];
                // Arrow keys nudge the point by 0.01 of input or by range/40 of output, which is
                // 0.00625 when range is 0.25. Other keys fall through unhandled.
                var next = e.Key switch
                {
                    Key.Left => curve.Move(selected, point.X - .01, point.Y),
                    Key.Right => curve.Move(selected, point.X + .01, point.Y),
                    Key.Up => curve.Move(selected, point.X, point.Y + range / 40),
                    Key.Down => curve.Move(selected, point.X, point.Y - range / 40),
                    _ => null
                };
                if (next is null) { return; }
                Update(next);
                e.Handled = true;
                break;
        }
    }

    protected override void OnIsKeyboardFocusedChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnIsKeyboardFocusedChanged(e);
        InvalidateVisual();
    }
    /// <summary>
    /// Not clamped, so positions left or right of the plot give values below 0 or above 1.
    /// </summary>
    double InputAt(Point point) => (point.X - Plot.Left) / Plot.Width;

    /// <summary>
    /// Keeps the point's input and sets its output to zero.
    /// </summary>
    void ResetSelectedPoint() { if (selected >= 0) { Update(curve.Move(selected, curve.Points[selected].X, 0)); } }
    void RemoveSelected()
    {
        // An empty selection and the endpoints are ignored, so the curve's first and last points
        // are never removed here.
        if (selected <= 0 || selected >= curve.Points.Count - 1) { return; }
        var removed = curve.Remove(selected);
        // The selection is cleared before Update so it is not left on whichever point now holds
        // that index.
        selected = -1;
        Update(removed);
    }
    /// <summary>
    /// An edit that returns the same instance means no change, so neither a redraw nor Changed
    /// follows.
    /// </summary>
    void Update(LutAdjustmentCurve next) { if (ReferenceEquals(curve, next)) { return; } SetCurve(next); Changed?.Invoke(next); }

    // Which point or handle was grabbed on press. The endpoints expose only the handle that exists.
    enum DragPart { None, Point, Incoming, Outgoing }
}

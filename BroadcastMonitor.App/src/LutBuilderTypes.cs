using System.Numerics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.App;

/// <summary>A named, editable grade as saved in a .bmlook file.</summary>
internal sealed record LutBuilderLook(string Name, LutBuilderGrade Grade);

/// <summary>One look saved in the local look catalog.</summary>
internal sealed record LutBuilderCatalogEntry(string Name, string Path);

/// <summary>What Picture shows in the LUT Builder: the graded image, the original, or both.</summary>
internal enum ViewingMode { After, Before, BeforeAfter, SideBySide }

/// <summary>
/// A Shadows, Midtones or Highlights colour wheel: the point's angle is the tint hue and its
/// distance from the centre the strength, within the unit circle.
/// </summary>
internal sealed class LutToneWheel : FrameworkElement
{
    private static readonly BitmapSource Disc = CreateDisc(129);
    private Vector2 point;
    private bool dragging;

    internal event Action? EditStarted;
    internal event Action? EditFinished;
    internal event Action<Vector2>? Changed;

    internal LutToneWheel(string name)
    {
        MinWidth = MinHeight = 80;
        Focusable = true;
        Cursor = Cursors.Cross;
        AutomationProperties.SetName(this, name + " color wheel");
        ToolTip = $"Drag toward a color to tint the {name.ToLowerInvariant()}. Double-click to return to neutral.";
    }

    internal Vector2 Point => point;
    private double Radius => Math.Max(1, Math.Min(ActualWidth, ActualHeight) / 2 - 4);
    private Point Centre => new(ActualWidth / 2, ActualHeight / 2);

    /// <summary>Shows a point without raising Changed, for refreshes from the grade.</summary>
    internal void SetPoint(Vector2 value)
    {
        if (point == value) return;
        point = value;
        InvalidateVisual();
    }

    internal void Reset()
    {
        EditStarted?.Invoke();
        Move(Vector2.Zero);
        EditFinished?.Invoke();
    }

    /// <summary>The position of a wheel value inside this element.</summary>
    internal Point WheelPoint(Vector2 value) => new(Centre.X + value.X * Radius, Centre.Y - value.Y * Radius);

    internal void BeginDrag(Point position)
    {
        dragging = true;
        EditStarted?.Invoke();
        DragTo(position);
    }

    internal void DragTo(Point position)
    {
        if (!dragging) return;
        var value = new Vector2((float)((position.X - Centre.X) / Radius), (float)((Centre.Y - position.Y) / Radius));
        Move(value.Length() > 1 ? Vector2.Normalize(value) : value);
    }

    internal void EndDrag()
    {
        if (!dragging) return;
        dragging = false;
        EditFinished?.Invoke();
    }

    private void Move(Vector2 value)
    {
        if (point == value) return;
        point = value;
        InvalidateVisual();
        Changed?.Invoke(value);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        if (e.Handled || e.ClickCount != 1) return;
        Focus();
        CaptureMouse();
        BeginDrag(e.GetPosition(this));
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        DragTo(e.GetPosition(this));
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonUp(e);
        if (IsMouseCaptured) ReleaseMouseCapture();
        EndDrag();
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        EndDrag();
    }

    protected override void OnRender(DrawingContext drawing)
    {
        var radius = Radius;
        drawing.DrawImage(Disc, new Rect(Centre.X - radius, Centre.Y - radius, radius * 2, radius * 2));
        drawing.DrawEllipse(null, new Pen(Brushes.Gray, 1), Centre, radius, radius);
        var marker = WheelPoint(point);
        drawing.DrawEllipse(null, new Pen(Brushes.Black, 3), marker, 5, 5);
        drawing.DrawEllipse(null, new Pen(Brushes.White, 1.5), marker, 5, 5);
    }

    /// <summary>A hue disc: the angle is the hue (red at 0°, counter-clockwise) and the radius the saturation.</summary>
    private static BitmapSource CreateDisc(int size)
    {
        var pixels = new byte[size * size * 4];
        var half = (size - 1) / 2f;
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                float dx = (x - half) / half, dy = (half - y) / half, radius = MathF.Sqrt(dx * dx + dy * dy);
                if (radius > 1) continue;
                var color = LutBuilderGrade.Hsv(MathF.Atan2(dy, dx) / (2 * MathF.PI), radius, 0.85f);
                var offset = (y * size + x) * 4;
                (pixels[offset], pixels[offset + 1], pixels[offset + 2], pixels[offset + 3]) =
                    ((byte)(color.Z * 255), (byte)(color.Y * 255), (byte)(color.X * 255), 255);
            }
        var disc = BitmapSource.Create(size, size, 96, 96, PixelFormats.Bgra32, null, pixels, size * 4);
        disc.Freeze();
        return disc;
    }
}

/*
 * Captures a WPF element tree into a frozen bitmap at an exact pixel size. Each visible
 * PhysicalDrawingSurface temporarily gets its CaptureVisualBitmap as its Image source, and all of
 * them are restored afterwards. IsReady lets callers poll before calling Capture, which throws
 * instead of waiting. Both must run on the element's UI thread.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BroadcastMonitor.Scopes;

public static class ScopeVisualSnapshot
{
    public static bool IsReady(FrameworkElement root)
    {
        root.Dispatcher.VerifyAccess();
        return Surfaces(root).All(surface => surface.CaptureReady);
    }

    public static BitmapSource Capture(FrameworkElement root, int width, int height)
    {
        root.Dispatcher.VerifyAccess();
        // Both sides must lie in 1..4096; the exception names width even when height is out of
        // range.
        if (width < 1 || height < 1 || width > 4096 || height > 4096) throw new ArgumentOutOfRangeException(nameof(width));
        var dpi = VisualTreeHelper.GetDpi(root);
        // A 96 DPI render target matches screen pixels only when the display scale is 1, within
        // 0.001.
        if (Math.Abs(dpi.DpiScaleX - 1.0) > 0.001 || Math.Abs(dpi.DpiScaleY - 1.0) > 0.001)
            throw new InvalidOperationException("Website capture requires a display at 100% (96 DPI). Move the capture window to that display and retry.");
        // Layout is flushed first so ActualWidth and ActualHeight reflect pending changes; they
        // must match the request within 0.01.
        root.UpdateLayout();
        if (Math.Abs(root.ActualWidth - width) > 0.01 || Math.Abs(root.ActualHeight - height) > 0.01)
            throw new InvalidOperationException($"Capture layout is {root.ActualWidth} × {root.ActualHeight}, expected {width} × {height}. No scaling was performed.");
        // Original sources are recorded so the finally block can restore them even if a later
        // surface or the render throws.
        var replaced = new List<(PhysicalDrawingSurface Surface, ImageSource Source)>();
        try
        {
            foreach (var surface in Surfaces(root))
            {
                if (!surface.CaptureReady) throw new InvalidOperationException("A GPU viewport has not presented its content.");
                var bitmap = surface.CaptureVisualBitmap();
                replaced.Add((surface, surface.Source));
                // SetCurrentValue changes the value without replacing any binding on Source.
                surface.SetCurrentValue(System.Windows.Controls.Image.SourceProperty, bitmap);
            }
            // Relayout so the swapped bitmaps are in place before rendering.
            root.UpdateLayout();
            var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            target.Render(root);
            // Frozen, so the bitmap is immutable and can be handed to other threads.
            target.Freeze();
            return target;
        }
        finally
        {
            foreach (var (surface, source) in replaced) surface.SetCurrentValue(System.Windows.Controls.Image.SourceProperty, source);
        }
    }

    /// <summary>
    /// Depth-first, parent before children. Hidden surfaces and those under 1 pixel are skipped,
    /// but their descendants are still searched.
    /// </summary>
    private static IEnumerable<PhysicalDrawingSurface> Surfaces(DependencyObject root)
    {
        if (root is PhysicalDrawingSurface surface && surface.IsVisible &&
            surface.ActualWidth >= 1 && surface.ActualHeight >= 1) yield return surface;
        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
            foreach (var child in Surfaces(VisualTreeHelper.GetChild(root, index))) yield return child;
    }
}

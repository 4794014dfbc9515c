/*
 * Finds the content of every open popup under a root element and renders those layers into a
 * single bitmap. It looks at ordinary Popups, an open SourceSelector documentation menu, and
 * controls whose template holds an open popup named PART_Popup, and it recurses into each layer so
 * that nested menus are found too. CaptureMenus draws only the menu layers, placed by their screen
 * positions on a black canvas. Composite draws them over an existing capture of the root at
 * offsets relative to the root. Both return frozen Pbgra32 bitmaps at 96 DPI.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

internal static class WebsiteCapturePopups {
    internal static BitmapSource CaptureMenus(FrameworkElement root) {
        List<FrameworkElement> layers = [];
        HashSet<FrameworkElement> seen = [];
        // seen.Add returns false for content already collected, which prevents duplicate layers
        // and endless recursion; parents are added before their nested layers, so nested menus are
        // drawn on top.
        void Scan(FrameworkElement element) {
            foreach (FrameworkElement child in WebsiteCaptureActions.Elements(element)) {
                if (child is Popup { IsOpen: true, Child: FrameworkElement content } &&
                    seen.Add(content)) {
                    layers.Add(content);
                    Scan(content);
                }
                if (child is SourceSelector { DocumentationMenu.IsOpen: true } selector &&
                    seen.Add(selector.DocumentationMenu!)) {
                    layers.Add(selector.DocumentationMenu!);
                    Scan(selector.DocumentationMenu!);
                }
                if (child is Control control && control.Template?.FindName("PART_Popup", control) is Popup { IsOpen: true } templatePopup &&
                    templatePopup.Child is FrameworkElement popupContent && seen.Add(popupContent)) {
                    layers.Add(popupContent);
                    Scan(popupContent);
                }
            }
        }
        Scan(root);
        if (layers.Count == 0)
            throw new InvalidOperationException("The source picker did not open.");
        List<(BitmapSource Bitmap, Point Point)> captured = [];
        foreach (FrameworkElement layer in layers) {
            // Layers that are hidden or smaller than a pixel are skipped here, and the method
            // fails only when nothing is left.
            if (!layer.IsVisible || layer.ActualWidth < 1 || layer.ActualHeight < 1) continue;
            // Each layer is snapshotted at its rounded layout size and paired with its top-left
            // corner in screen coordinates.
            captured.Add((ScopeVisualSnapshot.Capture(layer, (int)Math.Round(layer.ActualWidth),
                (int)Math.Round(layer.ActualHeight)), layer.PointToScreen(new Point())));
        }
        if (captured.Count == 0)
            throw new InvalidOperationException("The source picker has no visible menu layers.");
        // The canvas is the union of all layer rectangles: for layers at X 100.4 with width 200
        // and X 290.6 with width 150, left floors to 100 and width is ceil(440.6 - 100) = 341.
        double left = Math.Floor(captured.Min(static item => item.Point.X));
        double top = Math.Floor(captured.Min(static item => item.Point.Y));
        int width = (int)Math.Ceiling(captured.Max(static item => item.Point.X +
            item.Bitmap.PixelWidth) - left);
        int height = (int)Math.Ceiling(captured.Max(static item => item.Point.Y +
            item.Bitmap.PixelHeight) - top);
        if (width > 4096 || height > 4096)
            throw new InvalidOperationException("Source picker exceeded native capture bounds.");
        DrawingVisual visual = new();
        using (DrawingContext drawingContext = visual.RenderOpen()) {
            // The black fill covers the gaps between layers that do not touch.
            drawingContext.DrawRectangle(Brushes.Black, null, new Rect(0, 0, width, height));
            foreach ((BitmapSource bitmap, Point point) in captured)
                drawingContext.DrawImage(bitmap, new Rect(Math.Round(point.X - left),
                    Math.Round(point.Y - top), bitmap.PixelWidth, bitmap.PixelHeight));
        }
        // At 96 DPI one drawing unit equals one pixel, so the pixel-sized rectangles used above
        // map one to one onto the output.
        RenderTargetBitmap all = new(width, height, 96,
            96, PixelFormats.Pbgra32);
        all.Render(visual);
        all.Freeze();
        return all;
    }
    /// <summary>
    /// Returns the clean image unchanged when no popup is open; otherwise every open layer must be
    /// visible and lie fully inside the clean image, or the method throws.
    /// </summary>
    internal static BitmapSource Composite(BitmapSource clean, FrameworkElement root) {
        List<FrameworkElement> layers = [];
        HashSet<FrameworkElement> seen = [];
        void Scan(FrameworkElement element) {
            foreach (FrameworkElement child in WebsiteCaptureActions.Elements(element)) {
                if (child is Popup { IsOpen: true, Child: FrameworkElement content } &&
                    seen.Add(content)) {
                    layers.Add(content);
                    Scan(content);
                }
                if (child is SourceSelector { DocumentationMenu.IsOpen: true } selector &&
                    seen.Add(selector.DocumentationMenu!)) {
                    layers.Add(selector.DocumentationMenu!);
                    Scan(selector.DocumentationMenu!);
                }
                if (child is Control control && control.Template?.FindName("PART_Popup", control) is Popup
                    { IsOpen: true } templatePopup && templatePopup.Child is FrameworkElement templateContent &&
                    seen.Add(templateContent)) {
                    layers.Add(templateContent);
                    Scan(templateContent);
                }
            }
        }
        Scan(root);
        if (layers.Count == 0) return clean;
        // Layer positions are measured from the root's screen origin so that they line up with the
        // clean capture, which starts at the root's top-left corner.
        Point rootScreen = root.PointToScreen(new Point());
        DrawingVisual visual = new();
        using (DrawingContext context = visual.RenderOpen()) {
            context.DrawImage(clean, new Rect(0, 0, clean.PixelWidth, clean.PixelHeight));
            foreach (FrameworkElement layer in layers) {
                if (!layer.IsVisible || layer.ActualWidth < 1 || layer.ActualHeight < 1)
                    throw new InvalidOperationException(
                        "An open documentation popup has no visible layout.");
                BitmapSource image = ScopeVisualSnapshot.Capture(layer,
                    (int)Math.Round(layer.ActualWidth), (int)Math.Round(layer.ActualHeight));
                Point screen = layer.PointToScreen(new Point());
                Point relative = new(Math.Round(screen.X - rootScreen.X),
                    Math.Round(screen.Y - rootScreen.Y));
                // Offsets are rounded before this test, so a layer that is half a pixel outside
                // can still pass, and any layer that overflows an edge rejects the whole
                // composite.
                if (relative.X < 0 || relative.Y < 0 || relative.X + image.PixelWidth >
                    clean.PixelWidth || relative.Y + image.PixelHeight > clean.PixelHeight)
                    throw new InvalidOperationException(
                        "A documentation popup extends outside the native canvas; reposition the parent control.");
                context.DrawImage(image, new Rect(relative, new Size(image.PixelWidth, image.PixelHeight)));
            }
        }
        // The output keeps the clean capture's pixel size.
        RenderTargetBitmap composite = new(clean.PixelWidth, clean.PixelHeight,
            96, 96, PixelFormats.Pbgra32);
        composite.Render(visual);
        composite.Freeze();
        return composite;
    }
}

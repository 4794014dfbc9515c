/*
 * Turns an optional crop description into a pixel rectangle in the root element's coordinates.
 * Anchor finds the element to crop around: by automation name, requiring exactly one match
 * anywhere in the pane's visual tree, or else by XAML name, with "Pane" meaning the pane itself.
 * Resolve scales the crop's fractional position and size by the anchor's bounds, adds padding,
 * clips the result to the root and rejects results that are too small.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using BroadcastMonitor.Core;
using BroadcastMonitor.Segmentation;

namespace BroadcastMonitor.App;

internal static class WebsiteCaptureRegionResolver {
    internal static FrameworkElement Anchor(FrameworkElement pane, string element,
        string? automationName = null) {
        if (automationName is not null) {
            List<FrameworkElement> matches = [];
            // The pane itself is checked as well as all of its visual descendants; zero or several
            // matches both throw.
            void Scan(DependencyObject parent) {
                if (parent is FrameworkElement child && AutomationProperties.GetName(child) == automationName)
                    matches.Add(child);
                for (int index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
                    Scan(VisualTreeHelper.GetChild(parent, index));
            }
            Scan(pane);
            if (matches.Count != 1)
                throw new InvalidOperationException(
                    $"Capture automation anchor '{automationName}' has {matches.Count} matches; expected one.");
            return matches[0];
        }
        FrameworkElement anchor = element == "Pane" ? pane :
            pane.FindName(element) as FrameworkElement ?? throw new InvalidOperationException(
                $"Missing capture anchor: {element}");
        return anchor;
    }
    internal static Int32Rect Resolve(
        FrameworkElement root, IReadOnlyList<FrameworkElement> panes,
        WebsiteCaptureRegion? crop) {
        // Without a crop, the whole root is used and its sizes are truncated to whole pixels.
        if (crop is null)
            return new Int32Rect(0, 0, (int)root.ActualWidth, (int)root.ActualHeight);
        // "Canvas" anchors to the root; any other element is looked up in panes[crop.Pane], and an
        // index out of range throws.
        FrameworkElement anchor = crop.Element switch {
            "Canvas" => root,
            _ => Anchor(panes[crop.Pane], crop.Element)
        };
        if (!anchor.IsVisible || anchor.ActualWidth < 1 || anchor.ActualHeight < 1)
            throw new InvalidOperationException($"Hidden or empty crop anchor: {crop.Element}");
        Rect rect = anchor.TransformToAncestor(root).TransformBounds(new Rect(anchor.RenderSize));
        // Example: anchor X 100 and width 400 with crop X 0.25, width 0.5 and padding 8 give left
        // = floor(200) - 8 = 192 and right = ceil(400) + 8 = 408.
        int left = Math.Max(0, (int)Math.Floor(rect.X + rect.Width * crop.X) - crop.Padding);
        int top = Math.Max(0, (int)Math.Floor(rect.Y + rect.Height * crop.Y) - crop.Padding);
        int right = Math.Min((int)root.ActualWidth, (int)Math.Ceiling(
            rect.X + rect.Width * (crop.X + crop.Width)) + crop.Padding);
        int bottom = Math.Min((int)root.ActualHeight, (int)Math.Ceiling(
            rect.Y + rect.Height * (crop.Y + crop.Height)) + crop.Padding);
        // The 32 by 24 minimum is checked after clipping, so a crop pushed mostly off the root
        // fails here.
        if (right - left < 32 || bottom - top < 24)
            throw new InvalidOperationException("Focused capture is empty or too small after clipping.");
        return new Int32Rect(left, top, right - left, bottom - top);
    }
}

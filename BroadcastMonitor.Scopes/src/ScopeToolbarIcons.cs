/*
 * Builds toolbar button content from path-markup strings and named image resources. Line icons are
 * Path shapes that either take an explicit brush or bind their stroke to the owning control's
 * Foreground, so they follow that control's colour changes. The button factories set size, tooltip
 * and automation name, then attach an icon. The log toggle also takes its style from a resource
 * key.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BroadcastMonitor.Scopes;

internal static class ScopeToolbarIcons
{
    /// <summary>
    /// Coordinates in these path strings are only relative, because CreateLineIcon stretches each
    /// one uniformly into a 20 x 14 box.
    /// </summary>
    public const string LogCurve = "M 0,11 H 24 M 2,10 C 12,10 17,8 22,1";
    internal const string HorizontalPictureSplit = "M 2,1 H 18 V 13 H 2 Z M 2,7 H 18";
    internal const string VerticalPictureSplit = "M 2,1 H 18 V 13 H 2 Z M 10,1 V 13";
    internal const string ClearSelection = "M 2,7 V 2 H 7 M 13,2 H 18 V 7 M 18,13 V 18 H 13 M 7,18 H 2 V 13 M 7,7 L 13,13 M 13,7 L 7,13";
    internal const string Undo = "M 2,2 V 8 H 8 M 2,8 C 5,-1 18,1 18,10 C 18,17 10,20 5,16";
    internal const string Resume = "M 5,2 L 17,10 L 5,18 Z";

    /// <summary>
    /// The icon tracks this button's Foreground. No Style is assigned here, so whatever implicit
    /// style applies is used.
    /// </summary>
    internal static Button CreateSelectionAction(string name, string tooltip, string geometry)
    {
        var button = new Button
        {
            Width = 30, Height = 30, Margin = new Thickness(3), Padding = new Thickness(5),
            ToolTip = tooltip
        };
        AutomationProperties.SetName(button, name);
        button.Content = CreateLineIcon(button, geometry);
        return button;
    }

    /// <summary>
    /// Replaces any existing content. The image source is a dynamic resource reference, so it
    /// follows later redefinitions of that key and stays empty if the key is never found.
    /// </summary>
    internal static void SetResourceIcon(ButtonBase button, string resource, string name, string tooltip)
    {
        var image = new Image { Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center };
        image.SetResourceReference(Image.SourceProperty, resource);
        button.Content = image;
        button.ToolTip = tooltip;
        AutomationProperties.SetName(button, name);
    }

    /// <summary>
    /// Stretch.Uniform keeps the geometry's aspect ratio while fitting it into 20 x 14.
    /// </summary>
    public static Path CreateLineIcon(Control owner, string geometry, Brush? color = null)
    {
        var path = new Path
        {
            Width = 20, Height = 14, Stretch = Stretch.Uniform, StrokeThickness = 1.7,
            StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round, Data = Geometry.Parse(geometry)
        };
        // With no brush given, the stroke is bound to the owner's Foreground; a supplied brush
        // fixes the colour regardless of the owner.
        if (color == null)
            path.SetBinding(Shape.StrokeProperty, new Binding("Foreground") { Source = owner });
        else
            path.Stroke = color;
        return path;
    }

    public static ToggleButton CreateLogToggle(string label, string tooltip, bool isChecked = false)
    {
        var button = new ToggleButton
        {
            Width = 30, Height = 30, Padding = new Thickness(3),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center, ToolTip = tooltip, IsChecked = isChecked
        };
        // Looked up as a dynamic resource, so the toggle keeps its default look until that key
        // resolves.
        button.SetResourceReference(FrameworkElement.StyleProperty, "ToolbarToggleButtonStyle");
        AutomationProperties.SetName(button, label);
        button.Content = CreateLineIcon(button, LogCurve);
        return button;
    }

    internal static Path CreateHighlightIcon(Control owner)
    {
        // The eraser circle sits at the lens centre (12,11). Its radius is 5.5 against the lens
        // radius of 5, so stripes stop half a unit outside the lens outline.
        var highlighter = Geometry.Parse("M 1,5 L 5,1 M 1,10 L 10,1 M 2,15 L 15,2 M 7,15 L 15,7 M 12,15 L 15,12");
        var eraser = new EllipseGeometry(new Point(12, 11), 5.5, 5.5);
        // Widening turns the strokes into filled outlines, and Exclude then cuts the circle out of
        // them.
        var highlighterMask = Geometry.Combine(highlighter.GetWidenedPathGeometry(new Pen(Brushes.White, 1.4)),
            eraser, GeometryCombineMode.Exclude, null);
        var magnifier = Geometry.Parse("M 17,11 A 5,5 0 1 1 7,11 A 5,5 0 1 1 17,11 M 15.5,14.5 L 20,19");
        var combined = new GeometryGroup { Children =
        {
            highlighterMask,
            magnifier.GetWidenedPathGeometry(new Pen(Brushes.White, 1.8)
            { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round })
        } };
        // Frozen, so the combined geometry can no longer be modified.
        combined.Freeze();
        var path = new Path { Width = 20, Height = 20, Data = combined, Stretch = Stretch.Uniform };
        // Fill rather than Stroke is bound, because every part of the icon is already a widened
        // outline.
        path.SetBinding(Shape.FillProperty, new Binding("Foreground") { Source = owner });
        return path;
    }

    public static Image CreateListenIcon()
    {
        var image = new Image { Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center };
        image.SetResourceReference(Image.SourceProperty, "action-sound-high-small");
        return image;
    }
}

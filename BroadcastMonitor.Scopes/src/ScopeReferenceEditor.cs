using System;
using BroadcastMonitor.Core;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace BroadcastMonitor.Scopes;

internal sealed class ScopeReferenceEditor : ContentControl
{
    internal event Action<bool>? Completed;
    internal ScopeReference Reference { get; private set; }
    internal bool DeleteReference { get; private set; }
    internal ScopeReferenceEditor(ScopeReference reference, ReferencePlane plane)
    {
        Reference = reference; HorizontalContentAlignment = HorizontalAlignment.Stretch;
        SetResourceReference(Control.ForegroundProperty, "TextBrush"); var root = new StackPanel { Margin = new(10) }; Content = root;
        root.Children.Add(new TextBlock { Text = "Edit reference · " + plane.Label, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        TextBox Field(string label, string value) { root.Children.Add(new TextBlock { Text = label, Margin = new(0, 6, 0, 2) }); var box = new TextBox { Text = value, Padding = new(6, 4, 6, 4) }; box.SetResourceReference(Control.BackgroundProperty, "ControlBrush"); box.SetResourceReference(Control.ForegroundProperty, "TextBrush"); box.SetResourceReference(Control.BorderBrushProperty, "BorderBrush"); box.SetResourceReference(TextBoxBase.CaretBrushProperty, "TextBrush"); root.Children.Add(box); return box; }
        var name = Field("Name", reference.Name);
        // A horizontal reference gets only a Y field and a vertical one only an X field. Any other
        // shape gets both, because neither flag is set.
        bool horizontal = reference.Shape == ScopeReferenceShape.Horizontal, vertical = reference.Shape == ScopeReferenceShape.Vertical;
        // Numbers are shown with "G" in the current culture so that Read can parse the same text
        // back. The label says Hue only for a point on a plane whose X unit is exactly "degrees
        // hue".
        var x = vertical || !horizontal ? Field((reference.Shape == ScopeReferenceShape.Point && plane.XUnit == "degrees hue" ? "Hue (" : "X location (") + plane.XUnit + ")", reference.X.ToString("G", CultureInfo.CurrentCulture)) : null;
        var y = horizontal || !vertical ? Field((reference.Shape == ScopeReferenceShape.Point && plane.YUnit == "% saturation" ? "Saturation (" : "Y location (") + plane.YUnit + ")", reference.Y.ToString("G", CultureInfo.CurrentCulture)) : null;
        ComboBox? anchor = null;
        if (plane.Picture)
        {
            root.Children.Add(new TextBlock { Text = "Relative to", Margin = new(0, 6, 0, 2) });
            // The selected index is the anchor enum's integer value, and save casts it straight
            // back. The order of the item lists therefore has to follow the enum's values.
            root.Children.Add(anchor = new ComboBox { ItemsSource = horizontal ? new[] { "Top", "Middle", "Bottom" } : new[] { "Left", "Center", "Right" }, SelectedIndex = (int)reference.Anchor });
            root.Children.Add(new TextBlock { Text = "Edge offsets increase inward. Center offsets increase right/down.", TextWrapping = TextWrapping.Wrap });
        }
        // Without a depth unit there is no field, so Read returns the unchanged Z.
        var depth = plane.DepthUnit is null ? null : Field("Depth (" + plane.DepthUnit + ")", reference.Z.ToString("G", CultureInfo.CurrentCulture));
        var radius = reference.Shape == ScopeReferenceShape.Circle ? Field("Radius (" + plane.XUnit + ")", reference.Radius.ToString("G", CultureInfo.CurrentCulture)) : null;
        // The width is in X units for vertical lines and circles, and in Y units for other shapes
        // that are not points.
        var width = reference.Shape == ScopeReferenceShape.Point ? null : Field("Width (" + ((vertical || radius is not null) ? plane.XUnit : plane.YUnit) + ")", reference.Width.ToString("G", CultureInfo.CurrentCulture));
        root.Children.Add(new TextBlock { Text = "Color", Margin = new(0, 6, 0, 2) });
        // The stored Color must be text that ColorConverter accepts, such as the #AARRGGBB form
        // that save writes.
        var color = new ScopeReferenceColorPicker((Color)ColorConverter.ConvertFromString(reference.Color));
        root.Children.Add(color);
        var visible = new CheckBox { Content = "Show reference", IsChecked = reference.Visible, Margin = new(0, 8, 0, 0) }; root.Children.Add(visible);
        // On planes without a picture this is collapsed, and save forces HighlightSamples to false
        // there.
        var highlight = new CheckBox { Content = new TextBlock { Text = "Color these picture samples in scopes using this input", TextWrapping = TextWrapping.Wrap }, IsChecked = reference.HighlightSamples, Margin = new(0, 6, 0, 0), Visibility = plane.Picture ? Visibility.Visible : Visibility.Collapsed }; root.Children.Add(highlight);
        var error = new TextBlock { Foreground = Brushes.OrangeRed, TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 0) }; root.Children.Add(error);
        StackPanel actions = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 10, 0, 0) }; root.Children.Add(actions);
        var deleteButton = new Button { Content = "Delete", Padding = new(10, 4, 10, 4), Margin = new(0, 0, 12, 0) };
        deleteButton.Click += (_, _) => { DeleteReference = true; Completed?.Invoke(true); }; actions.Children.Add(deleteButton);
        var cancel = new Button { Content = "Cancel", Padding = new(10, 4, 10, 4), Margin = new(0, 0, 8, 0) }; cancel.Click += (_, _) => Completed?.Invoke(false); actions.Children.Add(cancel);
        var save = new Button { Content = "Save", Padding = new(10, 4, 10, 4) }; actions.Children.Add(save);
        save.Click += (_, _) =>
        {
            // The checks stop at the first bad field. For example, "abc" in X shows the error and
            // leaves Reference untouched with no event raised.
            if (!Read(x, reference.X, out double nx) || !Read(y, reference.Y, out double ny) || !Read(radius, reference.Radius, out double nr) || !Read(width, reference.Width, out double nw) || !Read(depth, reference.Z, out double nz)) { error.Text = "Enter finite numeric measurements in the displayed units."; return; }
            // Opaque red (A=255, R=255, G=0, B=0) gives "#FFFF0000".
            var c = color.SelectedColor; string hex = $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";
            // When there is no anchor box, the anchor index falls back to 0. Properties that are
            // not listed, such as Shape, carry over from the original.
            var candidate = reference with { Name = name.Text.Trim(), X = nx, Y = ny, Z = nz, Radius = nr, Width = nw, Color = hex, Anchor = (ScopeReferenceAnchor)(anchor?.SelectedIndex ?? 0), Visible = visible.IsChecked == true, HighlightSamples = plane.Picture && highlight.IsChecked == true };
            // The name is trimmed first, so a name of only spaces fails this check and the editor
            // stays open.
            if (!candidate.IsValid || string.IsNullOrWhiteSpace(candidate.Name)) { error.Text = "Use a name, nonnegative radius and width (maximum magnitude 1 billion)."; return; }
            Reference = candidate; Completed?.Invoke(true);
        };
    }
    /// <summary>
    /// A hidden field passes with its fallback. A failed parse sets the value to 0 and returns
    /// false. A parse of "Infinity" or "NaN" succeeds but fails IsFinite, while "1e3" passes as
    /// 1000.
    /// </summary>
    internal static bool Read(TextBox? box, double fallback, out double value) { value = fallback; return box is null || double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) && double.IsFinite(value); }
}

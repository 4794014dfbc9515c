/*
 * Builds a vertical panel of 32-pixel toggle buttons, one per comparison mode in a fixed order,
 * and leaves out Split and Side-by-side unless the constructor allows them. The SelectedMode
 * setter is what keeps each button's checked state, tooltip, accessible name and icon in step with
 * the current mode. A click works out the next mode, assigns it through that setter, and raises
 * ModeChanged only when the value differs. Icons are vector drawings built and frozen on each
 * call, and a palette button draws a staircase overlay while its source-channel variant is active.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace BroadcastMonitor.Scopes;

/// <summary>Comparison mode buttons: Mix, five colour palettes, Difference, then Split and Side-by-side (when allowed).</summary>
internal sealed class ComparisonModeToolbar : WrapPanel
{
    /// <summary>
    /// Holds the full mode, which can be a source-channel variant; buttons and names are keyed by
    /// base mode, so lookups go through ComparisonRaster.BaseDisplay.
    /// </summary>
    private ComparisonDisplay selectedMode;
    /// <summary>
    /// Set while the setter rewrites the buttons; click handlers return at once while it is set, so
    /// the refresh is not taken as user input.
    /// </summary>
    private bool updating;

    private readonly Dictionary<ComparisonDisplay, ToggleButton> buttons = new();
    private readonly Dictionary<ComparisonDisplay, string> names = new();
    /// <summary>
    /// Puts yellow before blue in the Blue/Yellow button's label and icon.
    /// </summary>
    private readonly bool yellowFirst;

    /// <summary>
    /// Raised only from a click that changes the mode; assigning SelectedMode in code does not
    /// raise it.
    /// </summary>
    internal event Action<ComparisonDisplay>? ModeChanged;

    internal ComparisonDisplay SelectedMode
    {
        get => selectedMode;
        set
        {
            // A value whose base mode has no button, such as Split when it was left out, is
            // ignored and the previous selection and visuals stay as they were.
            if (!buttons.ContainsKey(ComparisonRaster.BaseDisplay(value)))
            {
                return;
            }

            selectedMode = value;
            updating = true;
            try
            {
                foreach (var (mode, button) in buttons)
                {
                    button.IsChecked = mode == ComparisonRaster.BaseDisplay(value);
                    string name = names[mode];
                    // True when ChannelDisplay maps the mode to a different value, meaning the
                    // button switches between luminosity and source channels; the other buttons
                    // keep their plain name.
                    bool sourceColours = ComparisonRaster.ChannelDisplay(mode) != mode;
                    // Example: if GreenMagenta is checked in its source-channel variant, the
                    // tooltip reads "Green / Magenta (source channels; click for luminosity)", and
                    // unchecked palette buttons show the luminosity text.
                    string tooltip = name + (sourceColours
                        ? button.IsChecked == true && ComparisonRaster.SourceChannels(value)
                            ? " (source channels; click for luminosity)"
                            : " (luminosity; click again for source channels)" : "");
                    button.ToolTip = tooltip;
                    // The accessible name repeats the tooltip, so assistive tools hear the same
                    // state text.
                    AutomationProperties.SetName(button, tooltip);
                    // Content is rebuilt on every assignment so that only the checked button in
                    // its source-channel state carries the overlay.
                    button.Content = new Image
                    {
                        Source = Icon(mode, yellowFirst, button.IsChecked == true && ComparisonRaster.SourceChannels(value)),
                        Width = 20,
                        Height = 18
                    };
                }
            }
            finally
            {
                // Cleared in finally so that an exception from Icon cannot leave clicks ignored
                // for good.
                updating = false;
            }
        }
    }

    internal ComparisonModeToolbar(
        bool includeSplit,
        bool yellowFirst = false,
        bool includeSideBySide = false)
    {
        this.yellowFirst = yellowFirst;
        // Split and SideBySide come last, so leaving them out does not shift the other buttons.
        ComparisonDisplay[] order =
        [
            ComparisonDisplay.Mix,
            ComparisonDisplay.GreenMagenta,
            ComparisonDisplay.BlueYellow,
            ComparisonDisplay.RedCyan,
            ComparisonDisplay.AmberBlue,
            ComparisonDisplay.RoseTeal,
            ComparisonDisplay.Difference,
            ComparisonDisplay.Split,
            ComparisonDisplay.SideBySide
        ];

        // With vertical orientation the WrapPanel stacks buttons downwards and starts a new column
        // when it runs out of height.
        Orientation = Orientation.Vertical;
        AutomationProperties.SetName(this, "Comparison view mode");

        for (int i = 0; i < order.Length; i++)
        {
            ComparisonDisplay mode = order[i];
            if (!includeSideBySide && mode == ComparisonDisplay.SideBySide)
            {
                continue;
            }
            if (!includeSplit && mode == ComparisonDisplay.Split)
            {
                continue;
            }

            // Every mode in the order list has its own arm except Split, so the default arm names
            // Split.
            string name = mode switch
            {
                ComparisonDisplay.SideBySide => "Side-by-side",
                ComparisonDisplay.Mix => "Mix (50% + 50%)",
                ComparisonDisplay.GreenMagenta => "Green / Magenta",
                ComparisonDisplay.BlueYellow => yellowFirst ? "Yellow / Blue" : "Blue / Yellow",
                ComparisonDisplay.RedCyan => "Red / Cyan",
                ComparisonDisplay.AmberBlue => "Amber / Blue",
                ComparisonDisplay.RoseTeal => "Rose / Teal",
                ComparisonDisplay.Difference => "Difference (gray + 50% source 1 − 50% source 2)",
                _ => "Split"
            };

            var button = new ToggleButton
            {
                Width = 32,
                Height = 32,
                Padding = new Thickness(5),
                Margin = new Thickness(2),
                ToolTip = name,
                Content = new Image { Source = Icon(mode, yellowFirst), Width = 20, Height = 18 },
                Tag = mode
            };
            // The style is looked up by resource key as a dynamic reference, so it is resolved
            // from the surrounding resources.
            button.SetResourceReference(FrameworkElement.StyleProperty, "ToolbarToggleButtonStyle");
            AutomationProperties.SetName(button, name);
            // mode is declared inside the loop, so each handler keeps its own button's mode.
            button.Click += (_, _) =>
            {
                if (updating)
                {
                    return;
                }
                // Clicking a different button selects that button's base mode. Clicking the
                // selected button again switches it: from source channels back to the mode,
                // otherwise to ChannelDisplay(mode). Where ChannelDisplay returns the mode itself,
                // the selection does not change.
                ComparisonDisplay next = ComparisonRaster.BaseDisplay(selectedMode) == mode
                    ? ComparisonRaster.SourceChannels(selectedMode)
                        ? mode
                        : ComparisonRaster.ChannelDisplay(mode)
                    : mode;
                // Worked out before the assignment, because the setter overwrites selectedMode.
                bool changed = selectedMode != next;
                // A click on a checked ToggleButton unchecks it, so going through the setter
                // checks it again even when the mode is unchanged.
                SelectedMode = next;
                if (changed)
                {
                    ModeChanged?.Invoke(next);
                }
            };
            names.Add(mode, name);
            buttons.Add(mode, button);
            Children.Add(button);
        }
        // The initial selection goes through the setter to draw tooltips and icons, and it raises
        // no ModeChanged.
        SelectedMode = ComparisonDisplay.Mix;
    }

    /// <summary>
    /// Draws a 20×16 icon for the mode, with an optional staircase line that marks the
    /// source-channel variant.
    /// </summary>
    private static DrawingImage Icon(
        ComparisonDisplay mode,
        bool yellowFirst,
        bool sourceChannels = false)
    {
        var group = new DrawingGroup();
        var edge = new Pen(Brushes.LightGray, .8);
        if (mode == ComparisonDisplay.Difference)
        {
            // Difference shows a grey tile with a white plus and a black minus, like grey plus
            // source 1 minus source 2.
            group.Children.Add(new GeometryDrawing(Brushes.Gray, edge, new RectangleGeometry(new Rect(0, 0, 20, 16), 2, 2)));
            group.Children.Add(new GeometryDrawing(null, new Pen(Brushes.White, 1.6), Geometry.Parse("M 3,8 H 8 M 5.5,5.5 V 10.5")));
            group.Children.Add(new GeometryDrawing(null, new Pen(Brushes.Black, 1.6), Geometry.Parse("M 12,8 H 17")));
        }
        else if (mode == ComparisonDisplay.SideBySide)
        {
            group.Children.Add(new GeometryDrawing(Brushes.DimGray, edge, new RectangleGeometry(new Rect(0, 0, 9, 16))));
            group.Children.Add(new GeometryDrawing(Brushes.LightGray, edge, new RectangleGeometry(new Rect(11, 0, 9, 16))));
        }
        else if (mode == ComparisonDisplay.Split)
        {
            // Split shows a 2×2 checkerboard of 10×8 cells, with light cells on the diagonal.
            for (int y = 0; y < 2; y++)
            {
                for (int x = 0; x < 2; x++)
                {
                    var shade = (x == y) ? Brushes.LightGray : Brushes.DimGray;
                    group.Children.Add(new GeometryDrawing(shade, edge, new RectangleGeometry(new Rect(x * 10, y * 8, 10, 8))));
                }
            }
        }
        else
        {
            // AmberBlue and RoseTeal take their colours from ComparisonRaster.PaletteBrushes, and
            // the Brush cast gives the tuple its type. Mix falls to the default arm and gets grey
            // circles with a light grey overlap.
            var (first, second, mix) = mode switch
            {
                ComparisonDisplay.AmberBlue or ComparisonDisplay.RoseTeal =>
                    (ComparisonRaster.PaletteBrushes(mode).Primary, ComparisonRaster.PaletteBrushes(mode).Complement, (Brush)Brushes.White),
                ComparisonDisplay.GreenMagenta => (Brushes.Lime, Brushes.Magenta, Brushes.White),
                ComparisonDisplay.BlueYellow => yellowFirst ? (Brushes.Yellow, Brushes.Blue, Brushes.White) : (Brushes.Blue, Brushes.Yellow, Brushes.White),
                ComparisonDisplay.RedCyan => (Brushes.Red, Brushes.Cyan, Brushes.White),
                _ => (Brushes.Gray, Brushes.Gray, Brushes.LightGray)
            };
            var firstCircle = new EllipseGeometry(new Point(7, 8), 6, 7);
            var secondCircle = new EllipseGeometry(new Point(13, 8), 6, 7);
            group.Children.Add(new GeometryDrawing(first, edge, firstCircle));
            group.Children.Add(new GeometryDrawing(second, edge, secondCircle));
            // The overlap is painted last, with no outline, over both circles, so the mix colour
            // shows where the sources meet.
            group.Children.Add(new GeometryDrawing(mix, null, new CombinedGeometry(GeometryCombineMode.Intersect, firstCircle, secondCircle)));
        }
        if (sourceChannels)
        {
            group.Children.Add(new GeometryDrawing(
                null,
                new Pen(Brushes.White, 1.4),
                Geometry.Parse("M 2,16 H 6 V 12 H 10 V 8 H 14 V 4 H 18")));
        }
        var image = new DrawingImage(group);
        // Freezing makes the drawing immutable, so WPF can share it without tracking changes.
        image.Freeze();
        return image;
    }

}

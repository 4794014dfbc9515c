/*
 * Builds the shared option layouts: titled sections, and rows that pair an 82-pixel label column
 * with a stretching control. SliderRow puts a slider and a right-aligned readout in an inner grid
 * and passes that grid through Row. The returned grid therefore has the label TextBlock as its
 * first child, which ScopeMagnification depends on. Row and SliderRow also give their controls an
 * automation name taken from the label.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace BroadcastMonitor.Scopes;

/// <summary>Common people-oriented options grouping for monitor surfaces.</summary>
internal static class ScopeOptionsLayout
{
    public static StackPanel Section(string title, params FrameworkElement[] controls)
    {
        var section = new StackPanel { Margin = new System.Windows.Thickness(0, 0, 0, 12) };
        // The title is stored as attached group data as well as shown in the header below.
        ScopeSettingsGroup.SetTitle(section, title);
        // A section that holds just one CheckBox registers it as the section's toggle and marks
        // the section as having no flyout.
        if (controls.Length == 1 && controls[0] is CheckBox check)
        {
            ScopeSettingsGroup.SetToggle(section, check);
            ScopeSettingsGroup.SetHasFlyout(section, false);
        }
        section.Children.Add(new TextBlock
        {
            Text = title.ToUpperInvariant(), FontSize = 10, FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(181, 181, 181)),
            Margin = new System.Windows.Thickness(0, 0, 0, 6)
        });
        foreach (var control in controls)
        {
            // Replaces any margin the caller set, giving each control 3 pixels above and below.
            control.Margin = new System.Windows.Thickness(0, 3, 0, 3);
            section.Children.Add(control);
        }
        return section;
    }

    public static Grid Row(string label, FrameworkElement control)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(82) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(new TextBlock { Text = label, VerticalAlignment = System.Windows.VerticalAlignment.Center });
        // A NaN width means automatic size, so with stretch alignment the control fills the star
        // column.
        control.Width = double.NaN;
        control.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        control.Margin = new System.Windows.Thickness(0);
        AutomationProperties.SetName(control, label);
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
        return grid;
    }
    public static Grid ToggleRow(string label, System.Windows.Controls.Primitives.ToggleButton toggle)
    {
        // The horizontal panel stretches while the toggle keeps its own width. The automation name
        // that Row sets goes on this panel, not on the toggle.
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row.Children.Add(toggle);
        return Row(label, row);
    }

    public static Grid SliderRow(string label, Slider slider, TextBlock readout)
    {
        // Configured here so every slider row gets the default reset.
        SliderDefaultReset.Configure(slider);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The fixed 48-pixel column keeps readouts aligned across rows whatever their text length.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
        slider.Width = double.NaN;
        slider.Margin = new Thickness(0, 0, 8, 0);
        AutomationProperties.SetName(slider, label);
        readout.Width = double.NaN;
        readout.TextAlignment = TextAlignment.Right;
        Grid.SetColumn(readout, 1);
        grid.Children.Add(slider);
        grid.Children.Add(readout);
        // Row then resets the inner grid's width and margin, but not the slider's 8-pixel gap set
        // above.
        return Row(label, grid);
    }
}

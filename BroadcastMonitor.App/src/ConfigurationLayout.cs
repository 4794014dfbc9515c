/*
 * Builds configuration pages in code: Section adds a titled, bordered group to a parent and
 * returns its inner panel, Field appends a labelled row to such a panel, and Beside pairs a
 * stretching control with a trailing action so the pair can be passed to Field as its control.
 */
using System.Windows.Controls;

namespace BroadcastMonitor.App;

/// <summary>
/// Groups each external resource as one logical row: the flexible control fills
/// the remaining width and the browse button never squeezes its visible label.
/// </summary>
internal static class ConfigurationLayout
{
    internal static StackPanel Section(Panel parent, string title)
    {
        var content = new StackPanel();
        content.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = System.Windows.FontWeights.SemiBold, Margin = new System.Windows.Thickness(0, 0, 0, 12), TextWrapping = System.Windows.TextWrapping.Wrap });
        var border = new Border { Child = content, Padding = new System.Windows.Thickness(14), Margin = new System.Windows.Thickness(0, 12, 0, 0), BorderThickness = new System.Windows.Thickness(1), CornerRadius = new System.Windows.CornerRadius(4) };
        // A resource reference, not a fixed brush, so the border follows any later change to the
        // BorderBrush resource.
        border.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        parent.Children.Add(border);
        // Callers add rows to the inner panel, not the border, so they sit under the title and
        // inside the padding.
        return content;
    }

    internal static Grid Field(Panel parent, string label, System.Windows.FrameworkElement control)
    {
        var row = new Grid { Margin = new System.Windows.Thickness(0, 0, 0, 10) };
        // The fixed label width keeps controls aligned across rows; longer labels wrap instead of
        // widening the column.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(132) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        var labelBlock = new TextBlock { Text = label, TextWrapping = System.Windows.TextWrapping.Wrap, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 0, 12, 0) };
        row.Children.Add(labelBlock);
        System.Windows.Controls.Grid.SetColumn(control, 1);
        row.Children.Add(control);
        parent.Children.Add(row);
        return row;
    }

    internal static Grid Beside(System.Windows.FrameworkElement control, System.Windows.FrameworkElement action)
    {
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        // Auto sizing gives the action its full desired width, so only the star column shrinks
        // when space is short.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
        row.Children.Add(control);
        System.Windows.Controls.Grid.SetColumn(action, 1);
        // This replaces any margin the caller set on the action.
        action.Margin = new System.Windows.Thickness(8, 0, 0, 0);
        row.Children.Add(action);
        return row;
    }
}

/*
 * Lays out an evaluator card as a three-row grid: a header holding the icon and an
 * ellipsis-trimmed title, a details row, and a third row sized only in large mode. Resize sets the
 * Border's size and padding, moves the icon between the header and the outer grid when the large
 * flag flips, and then reapplies every font, margin, alignment and row height on each call, so the
 * result depends only on the current arguments. It also picks the short or full title from the
 * width and height and hides the details on short cards.
 */
using System.Windows;
using System.Windows.Controls;

namespace BroadcastMonitor.Scopes;

internal sealed class EvaluatorCardLayout
{
    private readonly string fullTitle;
    private readonly string shortTitle;
    private readonly TextBlock title, details, icon;
    private readonly Grid header;
    /// <summary>
    /// Records which panel currently holds the icon, so Resize moves it only when the mode actually
    /// changes; a WPF element can have only one parent, so adding it to the second panel before
    /// removing it from the first would throw.
    /// </summary>
    private bool large;

    internal Grid Element { get; } = new();

    internal EvaluatorCardLayout(string fullTitle, string shortTitle,
        TextBlock icon, TextBlock details)
    {
        this.fullTitle = fullTitle;
        this.shortTitle = shortTitle;
        this.details = details;
        this.icon = icon;
        Element.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Element.RowDefinitions.Add(new RowDefinition
        { Height = new GridLength(1, GridUnitType.Star) });
        // The third row stays at zero height until large mode gives it star height.
        Element.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0) });
        header = new Grid { VerticalAlignment = VerticalAlignment.Center };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // These values match the small-mode branch of Resize, so a card looks the same before
        // Resize is first called.
        icon.FontSize = 19; icon.LineHeight = 23;
        icon.Margin = new Thickness(0, 0, 7, 0);
        icon.VerticalAlignment = VerticalAlignment.Center;
        icon.HorizontalAlignment = HorizontalAlignment.Left;
        title = new TextBlock
        {
            Text = fullTitle,
            FontSize = 12,
            Foreground = icon.Foreground,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(title, 1);
        header.Children.Add(icon); header.Children.Add(title);
        details.FontSize = 11; details.LineHeight = 13;
        details.Margin = new Thickness(0, 5, 0, 0);
        details.TextAlignment = TextAlignment.Left;
        details.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetRow(details, 1);
        Element.Children.Add(header);
        Element.Children.Add(details);
    }

    internal void Resize(Border card, double width, double height,
        bool large = false)
    {
        if (this.large != large)
        {
            if (large)
            {
                header.Children.Remove(icon);
                Element.Children.Add(icon);
            }
            else
            {
                Element.Children.Remove(icon);
                header.Children.Add(icon);
            }
            this.large = large;
        }
        card.Width = width;
        card.Height = height;
        card.Padding = new Thickness(large ? 16 : 8);
        // In large mode the icon sits in row 1 of the outer grid and the details move to row 2; in
        // small mode the icon's row and column apply inside the header grid, in column 0 beside
        // the title.
        Grid.SetRow(icon, large ? 1 : 0);
        Grid.SetColumn(icon, 0);
        Grid.SetRow(details, large ? 2 : 1);
        icon.FontSize = large ? 38 : 19;
        icon.LineHeight = large ? 42 : 23;
        icon.Margin = large
            ? new Thickness(0)
            : new Thickness(0, 0, 7, 0);
        icon.HorizontalAlignment = large
            ? HorizontalAlignment.Center
            : HorizontalAlignment.Left;
        title.FontSize = large ? 14 : 12;
        title.TextAlignment = large ? TextAlignment.Center : TextAlignment.Left;
        details.FontSize = large ? 12 : 11;
        details.LineHeight = large ? 14 : 13;
        details.Margin = large
            ? new Thickness(0)
            : new Thickness(0, 5, 0, 0);
        details.TextAlignment = large ? TextAlignment.Center : TextAlignment.Left;
        details.VerticalAlignment = large
            ? VerticalAlignment.Center
            : VerticalAlignment.Top;
        // Large mode fixes the header at 28 and the icon row at 58, and lets the details row take
        // the remaining space.
        Element.RowDefinitions[0].Height = large
            ? new GridLength(28)
            : GridLength.Auto;
        Element.RowDefinitions[2].Height = large
            ? new GridLength(1, GridUnitType.Star)
            : new GridLength(0);
        // Example: a 160 by 100 card is compact because its width is under 170, so it shows the
        // short title.
        bool compact = width < 170 || height < 85;
        title.Text = compact ? shortTitle : fullTitle;
        // Below 70 height the details collapse; outside large mode, row 1 also drops to zero and
        // the grid centers vertically, leaving only the header. Large mode keeps row 1 at 58 even
        // then, because large is tested first.
        details.Visibility = height < 70
            ? Visibility.Collapsed : Visibility.Visible;
        Element.RowDefinitions[1].Height = large ? new GridLength(58)
            : height < 70
                ? new GridLength(0)
                : new GridLength(1, GridUnitType.Star);
        Element.VerticalAlignment = height < 70
            ? VerticalAlignment.Center : VerticalAlignment.Stretch;
    }
}

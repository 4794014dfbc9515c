using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// The Picture's source LUT comparison: LUT off, horizontal and vertical split, side by side. The
/// toggles follow the view's mode, so the C key and remote control keep them in step.
/// </summary>
internal sealed class PictureLutComparisonControls : StackPanel
{
    private readonly VideoPreviewView view;
    private readonly CheckBox before = new() { Content = "Show without source LUT", Margin = new Thickness(0, 3, 0, 3) };
    private readonly CheckBox horizontal = new() { Content = "Horizontal split", Margin = new Thickness(0, 3, 0, 3) };
    private readonly CheckBox vertical = new() { Content = "Vertical split", Margin = new Thickness(0, 3, 0, 3) };
    private readonly CheckBox sideBySide = new() { Content = "Side by side", Margin = new Thickness(0, 3, 0, 3) };
    private bool refreshing;

    internal PictureLutComparisonControls(VideoPreviewView view)
    {
        this.view = view;
        foreach (CheckBox toggle in new[] { before, horizontal, vertical, sideBySide })
        {
            AutomationProperties.SetName(toggle, "LUT comparison: " + toggle.Content);
            toggle.Checked += (_, _) => Apply(toggle);
            toggle.Unchecked += (_, _) => Apply(toggle);
            Children.Add(toggle);
        }
        view.LutComparisonModeChanged += Refresh;
        Refresh();
    }

    private void Apply(CheckBox changed)
    {
        if (refreshing) return;
        // Side by side replaces the splits, and a split replaces side by side.
        bool pair = changed == sideBySide ? sideBySide.IsChecked == true
            : sideBySide.IsChecked == true && changed != horizontal && changed != vertical;
        view.SetGradeComparison(before.IsChecked == true, !pair && horizontal.IsChecked == true,
            !pair && vertical.IsChecked == true, pair);
        Refresh();
    }

    private void Refresh()
    {
        refreshing = true;
        try
        {
            var (showBefore, showHorizontal, showVertical, showPair) = view.LutComparisonMode;
            before.IsChecked = showBefore;
            horizontal.IsChecked = showHorizontal;
            vertical.IsChecked = showVertical;
            sideBySide.IsChecked = showPair;
        }
        finally { refreshing = false; }
    }
}

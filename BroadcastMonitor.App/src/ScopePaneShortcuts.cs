using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

/// <summary>The pane's keyboard map: inspection channels, grid sections, tool cycling and toolbar views.</summary>
internal static class ScopePaneShortcuts
{
    /// <summary>' luma, R/G/B, E hue, A saturation; Y is linear luminance, carried as luma with the luminance flag.</summary>
    internal static VideoChannelView? InspectionChannel(Key key) => key switch
    {
        Key.OemQuotes or Key.Y => VideoChannelView.Luma,
        Key.R => VideoChannelView.Red,
        Key.G => VideoChannelView.Green,
        Key.B => VideoChannelView.Blue,
        Key.E => VideoChannelView.Hue,
        Key.A => VideoChannelView.Saturation,
        _ => null
    };

    internal static bool InspectionUsesLuminance(Key key) => key == Key.Y;

    /// <summary>
    /// Grid sections numbered like the numeric keypad (1 bottom left, 9 top right); the letter rows
    /// 789 / UIO / JKL give the same top, middle and bottom rows. 0 is no section.
    /// </summary>
    internal static int RegionSection(Key key) => key switch
    {
        >= Key.NumPad1 and <= Key.NumPad9 => key - Key.NumPad1 + 1,
        Key.D7 => 7, Key.D8 => 8, Key.D9 => 9,
        Key.U => 4, Key.I => 5, Key.O => 6,
        Key.J => 1, Key.K => 2, Key.L => 3,
        _ => 0
    };

    /// <summary>T cycles the picture tools of a focused picture view.</summary>
    internal static bool CyclePictureTool(IScopeView view, Key key, ModifierKeys modifiers, bool focused, bool repeat)
    {
        if (key != Key.T || modifiers != ModifierKeys.None || !focused || view is not IPictureTools tools) return false;
        if (!repeat) tools.CyclePictureTool();
        return true;
    }

    /// <summary>C cycles the LUT comparison views of a focused picture that has a LUT to compare.</summary>
    internal static bool CyclePictureLutComparison(IScopeView view, Key key, ModifierKeys modifiers, bool focused, bool repeat)
    {
        if (key != Key.C || modifiers != ModifierKeys.None || !focused || view is not VideoPreviewView { CanCompareLut: true } picture) return false;
        if (!repeat) picture.CycleLutComparison();
        return true;
    }

    /// <summary>Alt+1–9 select toolbar view 1–9 and Alt+0 view 10; -1 for any other key.</summary>
    internal static int ViewIndex(Key key, ModifierKeys modifiers) =>
        modifiers != ModifierKeys.Alt ? -1 : key switch
        {
            >= Key.D1 and <= Key.D9 => key - Key.D1,
            Key.D0 => 9,
            _ => -1
        };

    internal static bool SelectView(FrameworkElement? selector, int index)
    {
        if (index < 0 || selector is not Selector { IsEnabled: true } views || index >= views.Items.Count) return false;
        views.SelectedIndex = index;
        return true;
    }

    /// <summary>A click focuses the pane unless it lands in a control that takes the keyboard itself.</summary>
    internal static bool ShouldFocusPane(DependencyObject? source, ScopePane pane)
    {
        for (var element = source; element is not null && !ReferenceEquals(element, pane);
             element = element is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element))
            if (element is TextBoxBase or PasswordBox or ComboBox) return false;
        return true;
    }
}

/// <summary>A tool tip shown only in its own popup, never mirrored into a pane's footer hint.</summary>
internal sealed class PopupOnlyToolTip : System.Windows.Controls.ToolTip;

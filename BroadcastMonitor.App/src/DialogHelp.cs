using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BroadcastMonitor.App;

/// <summary>F1 in a dialog lists what its controls do, from the tool tips the dialog already carries.</summary>
internal static class DialogHelp
{
    internal static void Install(Window window, string topic)
    {
        window.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.F1 || Keyboard.Modifiers != ModifierKeys.None) return;
            e.Handled = true;
            if (e.IsRepeat) return;
            var text = new StringBuilder();
            Collect(window, text);
            MessageBox.Show(window, text.Length == 0 ? "Hover over a control to see what it does." : text.ToString(),
                $"{(string.IsNullOrWhiteSpace(window.Title) ? topic : window.Title)} help", MessageBoxButton.OK, MessageBoxImage.Information);
        };
    }

    private static void Collect(DependencyObject element, StringBuilder text)
    {
        if (element is FrameworkElement { IsVisible: true, ToolTip: string tip } control && !string.IsNullOrWhiteSpace(tip))
            text.Append(control switch { ContentControl { Content: string label } => label + ": ", _ => "" }).AppendLine(tip);
        for (var child = 0; child < VisualTreeHelper.GetChildrenCount(element); child++)
            Collect(VisualTreeHelper.GetChild(element, child), text);
    }
}

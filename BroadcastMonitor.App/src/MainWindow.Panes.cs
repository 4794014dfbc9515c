using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace BroadcastMonitor.App;

/// <summary>The workspace window; these helpers serve the panes it hosts and detaches.</summary>
public partial class MainWindow : Window
{
    /// <summary>Keeps a detached pane's window on the virtual screen, shrinking it to fit when needed.</summary>
    internal static void KeepDetachedWindowVisible(Window window)
    {
        double left = SystemParameters.VirtualScreenLeft, top = SystemParameters.VirtualScreenTop;
        double width = SystemParameters.VirtualScreenWidth, height = SystemParameters.VirtualScreenHeight;
        if (window.Width > width) window.Width = width;
        if (window.Height > height) window.Height = height;
        window.Left = Math.Clamp(window.Left, left, left + width - window.Width);
        window.Top = Math.Clamp(window.Top, top, top + height - window.Height);
    }

    /// <summary>The next element to ask for a hover hint: the visual parent, else the logical one (text runs, popup content).</summary>
    internal static DependencyObject? HintParent(DependencyObject element) =>
        (element is Visual or Visual3D ? VisualTreeHelper.GetParent(element) : null) ?? LogicalTreeHelper.GetParent(element);
}

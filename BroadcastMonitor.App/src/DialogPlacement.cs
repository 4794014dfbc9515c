using System.Windows;

namespace BroadcastMonitor.App;

/// <summary>Opens a dialog over its owner (or the screen centre) and keeps it inside the work area.</summary>
internal static class DialogPlacement
{
    internal static void Install(Window dialog)
    {
        dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        dialog.SourceInitialized += (_, _) =>
        {
            if (dialog.Owner is null) dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        };
        dialog.Loaded += (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            dialog.Left = Math.Max(area.Left, Math.Min(dialog.Left, area.Right - dialog.ActualWidth));
            dialog.Top = Math.Max(area.Top, Math.Min(dialog.Top, area.Bottom - dialog.ActualHeight));
        };
    }
}

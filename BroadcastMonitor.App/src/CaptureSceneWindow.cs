using System.Windows;

namespace BroadcastMonitor.App;

/// <summary>A documentation scene window that owns the scope panes it shows and releases them before it closes.</summary>
internal sealed class CaptureSceneWindow(params ScopePane[] panes) : Window
{
    internal async Task DisposePanesAsync()
    {
        foreach (var pane in panes) await pane.DisposeAsync();
    }
}

using System.Windows;
using System.Windows.Controls;
using Controls = System.Windows.Controls;

namespace BroadcastMonitor.Scopes;

/// <summary>Scope-owned commands appended to the shared workspace-area context menu.</summary>
public static class ScopeWorkAreaMenu
{
    // Any scope may append items to the top context menu of the work area it lives in. The callback
    // is attached to the scope's own element and receives the one shared menu instance, so the text
    // and commands are still defined only by scope code.
    public static readonly DependencyProperty AppendCommandsProperty =
        DependencyProperty.RegisterAttached(nameof(AppendCommandsProperty).Replace("Property", ""), typeof(Action<Controls.ContextMenu>),
            typeof(ScopeWorkAreaMenu), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// The property inherits, so setting it on a scope root reaches every element below it.
    /// </summary>
    public static void SetAppendCommands(DependencyObject element, Action<Controls.ContextMenu>? value) =>
        element.SetValue(AppendCommandsProperty, value);

    public static Action<Controls.ContextMenu>? GetAppendCommands(DependencyObject element) =>
        (Action<Controls.ContextMenu>?)element.GetValue(AppendCommandsProperty);
}

using System.Windows;
using System.Windows.Input;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

/// <summary>Only Shift (monochrome) and Ctrl (inverted) change an inspection; other modifiers are ignored.</summary>
internal sealed class ScopeInspectionModifiers
{
    internal ModifierKeys Filter(ModifierKeys modifiers) => modifiers & (ModifierKeys.Shift | ModifierKeys.Control);
}

/// <summary>
/// Holding 1 or 2 in a focused comparison scope shows only that source in both panes; the key
/// pressed last wins, and releasing it falls back to the other key if it is still held.
/// </summary>
internal sealed class ComparisonSourceInspectionKeys
{
    private readonly List<int> held = [];

    private static int Source(Key key) => key switch { Key.D1 => 1, Key.D2 => 2, _ => 0 };

    internal bool KeyDown(IComparisonScope? scope, Key key, ModifierKeys modifiers, bool focused)
    {
        int source = Source(key);
        if (scope is null || source == 0 || !focused || modifiers != ModifierKeys.None) return false;
        held.Remove(source);
        held.Add(source);
        scope.SetSourceInspection(source);
        return true;
    }

    internal bool KeyUp(IComparisonScope? scope, Key key)
    {
        if (scope is null || !held.Remove(Source(key))) return false;
        scope.SetSourceInspection(held.Count == 0 ? 0 : held[^1]);
        return true;
    }

    internal void Reset(IComparisonScope? scope)
    {
        if (held.Count == 0) return;
        held.Clear();
        scope?.SetSourceInspection(0);
    }
}

/// <summary>
/// Hides and overrides pane chrome for full screen, keeping each element's own value so Restore
/// puts the pane back as it was.
/// </summary>
internal sealed class ScopeFullScreenLayout
{
    private readonly List<(DependencyObject Target, DependencyProperty Property, object Value)> saved = [];

    internal void Hide(UIElement element) => Override(element, UIElement.VisibilityProperty, Visibility.Collapsed);

    internal void Override(DependencyObject target, DependencyProperty property, object value)
    {
        saved.Add((target, property, target.ReadLocalValue(property)));
        target.SetValue(property, value);
    }

    internal void Restore()
    {
        // Undone in reverse so an element overridden twice gets its first value back.
        for (int index = saved.Count - 1; index >= 0; index--)
        {
            var (target, property, value) = saved[index];
            if (value == DependencyProperty.UnsetValue) target.ClearValue(property);
            else target.SetValue(property, value);
        }
        saved.Clear();
    }
}

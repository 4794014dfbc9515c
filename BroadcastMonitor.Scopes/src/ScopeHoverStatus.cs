using System.Windows;

namespace BroadcastMonitor.Scopes;

/// <summary>Attached status text for physical scope rendering; hit-testing remains a WPF/presentation responsibility.</summary>
public static class ScopeHoverStatus
{
    /// <summary>
    /// The default is an empty string, so GetText returns empty rather than null on unset elements.
    /// </summary>
    public static readonly DependencyProperty TextProperty = DependencyProperty.RegisterAttached(
        "Text", typeof(string), typeof(ScopeHoverStatus), new PropertyMetadata(""));

    public static string GetText(DependencyObject element) => (string)element.GetValue(TextProperty);
    public static void SetText(DependencyObject element, string text) => element.SetValue(TextProperty, text);
}

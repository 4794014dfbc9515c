/*
 * Attached properties that label and link a scope settings group: a title, the toggle button it
 * belongs to, whether it has a flyout, and a callback that decides whether enabling the group
 * should reveal it.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace BroadcastMonitor.Scopes;

/// <summary>Settings-panel sensitivity attachments. Do not infer optionality from machine speed.</summary>
public static class ScopeSettingsGroup
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.RegisterAttached(
        "Title", typeof(string), typeof(ScopeSettingsGroup));
    public static string? GetTitle(DependencyObject element) => (string?)element.GetValue(TitleProperty);
    public static void SetTitle(DependencyObject element, string? value) => element.SetValue(TitleProperty, value);
    public static readonly DependencyProperty ToggleProperty = DependencyProperty.RegisterAttached(
        "Toggle", typeof(ToggleButton), typeof(ScopeSettingsGroup));
    public static ToggleButton? GetToggle(DependencyObject element) => (ToggleButton?)element.GetValue(ToggleProperty);
    public static void SetToggle(DependencyObject element, ToggleButton? value) => element.SetValue(ToggleProperty, value);
    /// <summary>
    /// HasFlyout defaults to true, so a group opts out only by setting it explicitly.
    /// </summary>
    public static readonly DependencyProperty HasFlyoutProperty = DependencyProperty.RegisterAttached(
        "HasFlyout", typeof(bool), typeof(ScopeSettingsGroup), new PropertyMetadata(true));
    public static bool GetHasFlyout(DependencyObject element) => (bool)element.GetValue(HasFlyoutProperty);
    public static void SetHasFlyout(DependencyObject element, bool value) => element.SetValue(HasFlyoutProperty, value);
    /// <summary>
    /// Stores a delegate rather than a value, and the metadata registers no change callback.
    /// </summary>
    internal static readonly DependencyProperty RevealOnEnableProperty = DependencyProperty.RegisterAttached(
        "RevealOnEnable", typeof(Func<bool>), typeof(ScopeSettingsGroup), new PropertyMetadata((PropertyChangedCallback?)null));
    internal static void SetRevealOnEnable(DependencyObject element, Func<bool>? value) =>
        element.SetValue(RevealOnEnableProperty, value);
    /// <summary>
    /// An unset or null callback reads as false. The callback is invoked on every query, so its
    /// answer can change between calls.
    /// </summary>
    internal static bool ShouldRevealOnEnable(DependencyObject element) =>
        ((Func<bool>?)element.GetValue(RevealOnEnableProperty))?.Invoke() ?? false;
}

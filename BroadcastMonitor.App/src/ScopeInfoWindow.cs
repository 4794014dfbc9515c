using System.Windows;
using System.Windows.Controls;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

/// <summary>The scope guide opened from a pane's i button (F1): what the scope shows and how to read it.</summary>
internal sealed class ScopeInfoWindow : Window
{
    internal ScopeInfoWindow(IScopeModule module)
    {
        Title = module.DisplayName;
        Width = 520;
        Height = 420;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "WindowBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);
        var text = new StackPanel { Margin = new Thickness(16) };
        text.Children.Add(new TextBlock { Text = module.DisplayName, FontSize = 18, FontWeight = FontWeights.SemiBold });
        text.Children.Add(new TextBlock { Text = module.Description, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) });
        Content = new ScrollViewer { Content = text, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
}

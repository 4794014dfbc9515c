using System.Windows;
using System.Windows.Controls;

namespace BroadcastMonitor.App;

/// <summary>
/// The changes between the installed version and a prepared update. Install returns true, so the
/// caller applies the update when the program exits.
/// </summary>
internal sealed class UpdateNotesWindow : Window
{
    internal UpdateNotesWindow(string installed, string target, string? markdown)
    {
        Title = $"{AppIdentity.ProductName} {target}";
        Width = 560;
        Height = 520;
        MinHeight = 300;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "WindowBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);

        var notes = UpdateReleaseNotes.Between(installed, target, markdown ?? "");
        var panel = new DockPanel { Margin = new Thickness(20) };
        var header = new TextBlock { Text = $"Version {target} is ready to install. You have version {installed}.", FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);

        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        var install = new Button { Content = "Install when I close the app", Margin = new Thickness(4), Padding = new Thickness(10, 3, 10, 3), IsDefault = true,
            ToolTip = "The update is installed after Broadcast Monitor closes, and the app starts again." };
        install.Click += (_, _) => DialogResult = true;
        var later = new Button { Content = "Later", MinWidth = 90, Margin = new Thickness(4), IsCancel = true };
        buttons.Children.Add(install);
        buttons.Children.Add(later);
        DockPanel.SetDock(buttons, Dock.Bottom);
        panel.Children.Add(buttons);

        var list = new StackPanel();
        if (notes.Notice is not null)
            list.Children.Add(new TextBlock { Text = notes.Notice, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), FontStyle = FontStyles.Italic });
        foreach (var release in notes.Releases)
        {
            list.Children.Add(new TextBlock { Text = "Version " + release.Version, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 4) });
            foreach (var item in release.Items)
                list.Children.Add(new TextBlock { Text = "•  " + item, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 2, 0, 2) });
        }
        panel.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = panel;
        DialogHelp.Install(this, nameof(UpdateNotesWindow));
    }
}

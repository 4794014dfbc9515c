using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace BroadcastMonitor.App;

/// <summary>
/// Installs, updates or removes the editor plug-ins shipped in the Plugins folder beside the
/// program: the Premiere Pro panel and the DaVinci Resolve workflow integration.
/// </summary>
internal sealed class PluginsWindow : Window
{
    private sealed record Plugin(string Host, string Package, string Destination, PluginBundleInstallation Installation);

    private static readonly Plugin[] Plugins =
    [
        new("Premiere Pro", "Premiere.zip",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Adobe", "CEP", "extensions", "com.broadcastmonitor.panel"),
            new("Premiere Pro", "CSXS/manifest.xml", "bridge", ["index.html"], ".broadcastmonitor-premiere-")),
        new("DaVinci Resolve", "Resolve.zip",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Blackmagic Design", "DaVinci Resolve", "Support",
                "Workflow Integration Plugins", "BroadcastMonitor"),
            new("DaVinci Resolve", "manifest.xml", "bridge", ["index.html"], ".broadcastmonitor-resolve-"))
    ];

    internal PluginsWindow()
    {
        Title = "Plug-ins";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "WindowBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);

        var content = new StackPanel { Margin = new Thickness(20) };
        content.Children.Add(new TextBlock { Text = "Editor plug-ins send the selected clip to Broadcast Monitor. Close the editor before installing or removing a plug-in.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        foreach (var plugin in Plugins)
        {
            var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
            var install = new Button { Content = "Install or update", Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(0, 0, 6, 0), ToolTip = $"Copy the bundled {plugin.Host} plug-in into the editor's plug-in folder." };
            var remove = new Button { Content = "Remove", Padding = new Thickness(10, 3, 10, 3), ToolTip = $"Remove the {plugin.Host} plug-in folder." };
            void Refresh()
            {
                try
                {
                    using var package = OpenPackage(plugin);
                    status.Text = !Directory.Exists(plugin.Destination) ? "Not installed."
                        : plugin.Installation.MatchesPackage(plugin.Destination, package) ? "Installed and up to date." : "Installed; differs from this version.";
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { status.Text = ex.Message; }
                remove.IsEnabled = Directory.Exists(plugin.Destination);
            }
            void Run(bool removing)
            {
                try
                {
                    using var package = removing ? null : OpenPackage(plugin);
                    plugin.Installation.Apply(plugin.Destination, package, removing);
                    Refresh();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
                { status.Text = ex.Message; }
            }
            install.Click += (_, _) => Run(false);
            remove.Click += (_, _) => Run(true);
            content.Children.Add(new TextBlock { Text = plugin.Host, FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0) });
            content.Children.Add(status);
            content.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { install, remove } });
            Refresh();
        }
        var close = new Button { Content = "Close", MinWidth = 90, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0), IsCancel = true };
        close.Click += (_, _) => Close();
        content.Children.Add(close);
        Content = content;
        DialogHelp.Install(this, nameof(PluginsWindow));
    }

    /// <summary>The bundled package, or null when this build doesn't include it.</summary>
    private static FileStream? OpenPackage(Plugin plugin)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Plugins", plugin.Package);
        return File.Exists(path) ? File.OpenRead(path) : null;
    }
}

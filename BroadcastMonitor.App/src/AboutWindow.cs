using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace BroadcastMonitor.App;

/// <summary>Product, version, edition and runtime, with the way to the local support log.</summary>
internal sealed class AboutWindow : Window
{
    internal AboutWindow()
    {
        Title = "About " + AppIdentity.ProductName;
        Width = 460;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "WindowBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);

        var content = new StackPanel { Margin = new Thickness(20) };
        content.Children.Add(new TextBlock { Text = AppIdentity.ProductName, FontSize = 22, FontWeight = FontWeights.SemiBold });
        foreach (var line in new[]
        {
            "Version " + ProductVersion.Current,
            AppLicensing.EditionDisplayName + " edition",
            $".NET {Environment.Version} · {Environment.OSVersion} · {Environment.ProcessorCount} processors"
        })
            content.Children.Add(new TextBlock { Text = line, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap });

        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        var diagnostics = new Button { Content = "Open diagnostics folder", Margin = new Thickness(4), Padding = new Thickness(10, 3, 10, 3),
            ToolTip = "Open the folder with the local support log, which you can attach to a support request." };
        diagnostics.Click += (_, _) =>
        {
            System.IO.Directory.CreateDirectory(SupportDiagnostics.Directory);
            Process.Start(new ProcessStartInfo(SupportDiagnostics.Directory) { UseShellExecute = true });
        };
        var close = new Button { Content = "Close", MinWidth = 90, Margin = new Thickness(4), IsCancel = true, IsDefault = true };
        close.Click += (_, _) => Close();
        buttons.Children.Add(diagnostics);
        buttons.Children.Add(close);
        content.Children.Add(buttons);
        Content = content;
        DialogHelp.Install(this, nameof(AboutWindow));
    }
}

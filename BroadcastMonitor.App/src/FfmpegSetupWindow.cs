using System.Windows;
using System.Windows.Controls;
using BroadcastMonitor.CommonInputs;
using Microsoft.Win32;

namespace BroadcastMonitor.App;

/// <summary>
/// Chooses the FFmpeg program that network, conversion and AV sync sources run: the one found, a
/// file picked by hand, or one installed with winget. Checks it for the protocol the caller needs.
/// </summary>
internal sealed class FfmpegSetupWindow : Window
{
    /// <summary>Raised with the executable whenever a choice is applied, so open scopes re-check FFmpeg.</summary>
    internal static event Action<string>? ExecutableApplied;

    private readonly string protocol;
    private readonly bool requireReceiver;
    private readonly TextBox path = new() { IsReadOnly = true, Margin = new Thickness(0, 4, 0, 0) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly Button use = new() { Content = "Use this FFmpeg", IsDefault = true, MinWidth = 110, IsEnabled = false };
    private CancellationTokenSource? check;

    private FfmpegSetupWindow(string protocol, string? executable, bool requireReceiver)
    {
        this.protocol = protocol;
        this.requireReceiver = requireReceiver;
        Title = "FFmpeg setup";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "WindowBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);

        var browse = new Button { Content = "Browse…", MinWidth = 80, Margin = new Thickness(4), ToolTip = "Choose ffmpeg.exe" };
        browse.Click += (_, _) =>
        {
            var dialog = new OpenFileDialog { Title = "Choose FFmpeg", Filter = "FFmpeg (ffmpeg.exe)|ffmpeg.exe|Programs (*.exe)|*.exe" };
            if (dialog.ShowDialog(this) == true) _ = CheckAsync(dialog.FileName);
        };
        var install = new Button { Content = "Install with winget", MinWidth = 80, Margin = new Thickness(4), ToolTip = $"Install {FfmpegInstallation.PackageId} with the Windows package manager, then check again" };
        install.Click += async (_, _) =>
        {
            install.IsEnabled = false;
            status.Text = "Installing FFmpeg…";
            try
            {
                using var process = FfmpegInstallation.Start();
                await process.WaitForExitAsync();
                await CheckAsync(null);
            }
            catch (Exception ex) { status.Text = "FFmpeg could not be installed: " + ex.Message; }
            finally { install.IsEnabled = true; }
        };
        use.Click += (_, _) =>
        {
            FfmpegRuntime.PreferredExecutable = path.Text;
            ExecutableApplied?.Invoke(path.Text);
            DialogResult = true;
        };
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        buttons.Children.Add(browse);
        buttons.Children.Add(install);
        buttons.Children.Add(use);
        buttons.Children.Add(new Button { Content = "Cancel", IsCancel = true, MinWidth = 80, Margin = new Thickness(4) });
        var content = new StackPanel { Margin = new Thickness(20) };
        content.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(protocol) ? "FFmpeg program" : $"FFmpeg program for {protocol.ToUpperInvariant()} sources" });
        content.Children.Add(path);
        content.Children.Add(status);
        content.Children.Add(buttons);
        Content = content;
        Loaded += (_, _) => _ = CheckAsync(executable);
        Closed += (_, _) => check?.Cancel();
        DialogHelp.Install(this, nameof(FfmpegSetupWindow));
    }

    private async Task CheckAsync(string? executable)
    {
        check?.Cancel();
        var current = check = new CancellationTokenSource();
        use.IsEnabled = false;
        status.Text = "Checking FFmpeg…";
        var availability = await Task.Run(() => FfmpegRuntime.CheckAsync(protocol, executable, requireReceiver, current.Token));
        if (current.IsCancellationRequested) return;
        path.Text = availability.Executable ?? "";
        status.Text = availability.Message;
        use.IsEnabled = availability.IsCompatible && availability.Executable is not null;
    }

    /// <summary>True when the user applied an FFmpeg; FfmpegRuntime.PreferredExecutable then names it.</summary>
    internal static bool ShowFor(Window? owner, string protocol, string? executable, bool requireReceiver) =>
        new FfmpegSetupWindow(protocol, executable, requireReceiver) { Owner = owner }.ShowDialog() == true;
}

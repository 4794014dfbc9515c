using System.Windows;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

/// <summary>The shot evaluator's spoken advice settings in their own window; Save returns true with Result.</summary>
internal sealed class ShotSpeechWindow : Window
{
    internal ShotSpeechSettings? Result { get; private set; }

    internal ShotSpeechWindow(ShotSpeechSettings settings, string status)
    {
        Title = "Shot speech announcements";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "WindowBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);
        var options = new ShotSpeechOptions(settings, status, includeEnable: true) { Margin = new Thickness(16) };
        options.Saved += saved => { Result = saved; DialogResult = true; };
        options.Cancelled += Close;
        Closed += (_, _) => options.Dispose();
        Content = options;
        DialogHelp.Install(this, nameof(ShotSpeechWindow));
    }
}

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.App;

/// <summary>What a reference source is kept for: the scope module it was captured in.</summary>
internal sealed record SourceReferenceIntent(string ModuleId)
{
    internal static SourceReferenceIntent ForModule(string moduleId) => new(moduleId);
}

/// <summary>The source's current picture, shown so the user can confirm it before it becomes the reference.</summary>
internal sealed record SourceReferenceCapture(BitmapSource? Image, string ModuleId, DateTimeOffset CapturedAt)
{
    internal static SourceReferenceCapture ForOutput(SharedFrameSource output, string moduleId)
    {
        using var frame = output.AcquireNative();
        return new(frame is null ? null : AiCapture.SourceImage(frame), moduleId, DateTimeOffset.Now);
    }
}

/// <summary>The reference source: the input a capture was confirmed for, by every identity it is known by, with its label and confirmed picture.</summary>
internal sealed record SourceReference(string? ProviderId, string? DeviceId, string? InputId, string? StableIdentity, string? RouteIdentity, SourceReferenceIntent Intent, string Label, BitmapSource? Image);

internal static class SourceReferenceStore
{
    /// <summary>The most recently confirmed reference, kept for the session.</summary>
    internal static SourceReference? Active { get; private set; }

    internal static void Set(string? providerId, string? deviceId, string? inputId, string? stableIdentity, string? routeIdentity, SourceReferenceIntent intent, string label, BitmapSource? image) =>
        Active = new(providerId, deviceId, inputId, stableIdentity, routeIdentity, intent, label, image);
}

/// <summary>Shows the captured picture and asks whether to keep this source as the reference.</summary>
internal sealed class SourceReferenceWindow : Window
{
    private SourceReferenceWindow(string label, SourceReferenceCapture capture)
    {
        Title = "Capture reference · " + label;
        Width = 560;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "WindowBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);
        var content = new StackPanel { Margin = new Thickness(20) };
        content.Children.Add(capture.Image is null
            ? new TextBlock { Text = "No picture has been received from this source yet.", TextWrapping = TextWrapping.Wrap }
            : new Image { Source = capture.Image, MaxHeight = 300, Stretch = Stretch.Uniform });
        content.Children.Add(new TextBlock { Text = $"Use {label} as the reference source for the {capture.ModuleId} scope? Captured {capture.CapturedAt:T}.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) });
        var keep = new Button { Content = "Use as reference", IsDefault = true, MinWidth = 100, IsEnabled = capture.Image is not null };
        keep.Click += (_, _) => DialogResult = true;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        buttons.Children.Add(keep);
        buttons.Children.Add(new Button { Content = "Cancel", IsCancel = true, MinWidth = 80, Margin = new Thickness(8, 0, 0, 0) });
        content.Children.Add(buttons);
        Content = content;
        DialogHelp.Install(this, nameof(SourceReferenceWindow));
    }

    internal static Task<bool> ShowAsync(Window? owner, string label, SourceReferenceCapture capture) =>
        Task.FromResult(new SourceReferenceWindow(label, capture) { Owner = owner }.ShowDialog() == true);
}

using System.Windows;
using System.Windows.Controls;

namespace BroadcastMonitor.App;

/// <summary>Asks for the image size of a scope export and whether it goes to a file or the clipboard.</summary>
internal sealed class SaveScopeImageDialog : Window
{
    private readonly TextBox width = new() { Text = "1920", Width = 80 };
    private readonly TextBox height = new() { Text = "1080", Width = 80 };
    private readonly CheckBox clipboard = new() { Content = "Copy to clipboard instead of saving a file", Margin = new Thickness(0, 12, 0, 0) };
    private readonly TextBlock error = new() { Foreground = System.Windows.Media.Brushes.IndianRed, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    internal int PixelWidth { get; private set; }
    internal int PixelHeight { get; private set; }
    internal bool CopyToClipboard { get; private set; }

    internal SaveScopeImageDialog()
    {
        Title = "Save/Copy scope image";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "WindowBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);
        width.ToolTip = height.ToolTip = "Image size in pixels, 16 to 8192";
        var size = new StackPanel { Orientation = Orientation.Horizontal };
        size.Children.Add(new TextBlock { Text = "Size", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        size.Children.Add(width);
        size.Children.Add(new TextBlock { Text = "×", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) });
        size.Children.Add(height);
        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 80 };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 80, Margin = new Thickness(8, 0, 0, 0) };
        ok.Click += (_, _) =>
        {
            if (!int.TryParse(width.Text, out int w) || !int.TryParse(height.Text, out int h) || w is < 16 or > 8192 || h is < 16 or > 8192)
            {
                error.Text = "Enter a width and height from 16 to 8192 pixels.";
                return;
            }
            (PixelWidth, PixelHeight, CopyToClipboard) = (w, h, clipboard.IsChecked == true);
            DialogResult = true;
        };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        var content = new StackPanel { Margin = new Thickness(20) };
        content.Children.Add(size);
        content.Children.Add(clipboard);
        content.Children.Add(error);
        content.Children.Add(buttons);
        Content = content;
        DialogHelp.Install(this, nameof(SaveScopeImageDialog));
    }
}

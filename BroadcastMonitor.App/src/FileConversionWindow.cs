using System.IO;
using System.Windows;
using System.Windows.Controls;
using BroadcastMonitor.CommonInputs;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

/// <summary>
/// Converts a media file with FFmpeg through FileConversion: container, video encoder, pixel
/// format, size, frame rate and bitrate, an optional library LUT, and the audio tracks kept.
/// </summary>
internal sealed class FileConversionWindow : Window
{
    private readonly TextBox input = new() { ToolTip = "The file to convert. It is never replaced." };
    private readonly TextBox output = new() { ToolTip = "The new file. It must not exist yet." };
    private readonly TextBlock details = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly ProgressBar progress = new() { Height = 6, Maximum = 1, Margin = new Thickness(0, 8, 0, 0) };
    private readonly StackPanel audioTracks = new();
    private ConversionMedia? media;
    private CancellationTokenSource? running;

    internal FileConversionWindow()
    {
        Title = "Convert video file";
        Width = 640;
        SizeToContent = SizeToContent.Height;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "WindowBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);

        ComboBox Choices(string tip, params string[] values) => new() { ItemsSource = values, SelectedIndex = 0, ToolTip = tip };
        var container = Choices("The output container.", "matroska", "mp4", "mov");
        var codec = Choices("The video encoder; copy keeps the video stream unchanged.", "copy", "libx264", "libx265", "prores_ks", "ffv1");
        var pixelFormat = Choices("The output pixel format; source keeps it, auto lets the encoder choose.", "source", "auto", "yuv420p", "yuv422p10le", "yuv444p10le");
        var audioCodec = Choices("The audio encoder for every kept track.", "copy", "aac", "pcm_s24le");
        var size = new TextBox { Text = "", ToolTip = "Width × height in even pixels, such as 1920x1080. Empty keeps the source size." };
        var rate = new TextBox { ToolTip = "A frame rate such as 25 or 30000/1001. Empty keeps the source rate." };
        var bitrate = new TextBox { Text = "0", ToolTip = "Video bitrate in kb/s; 0 uses the encoder's default." };
        var lut = new ComboBox { ToolTip = "A LUT from the library applied to the video, or none." };
        lut.Items.Add("None");
        foreach (var cube in LutLibrary.Loaded) lut.Items.Add(cube);
        lut.SelectedIndex = 0;
        var rec709 = new CheckBox { Content = "The LUT outputs Rec.709", ToolTip = "Label the converted video Rec.709 after the LUT." };

        var browse = new Button { Content = "Browse…", Padding = new Thickness(8, 2, 8, 2), ToolTip = "Choose the file to convert." };
        browse.Click += async (_, _) =>
        {
            var open = new Microsoft.Win32.OpenFileDialog { Title = "Convert video file", CheckFileExists = true };
            if (open.ShowDialog(this) == true) await OpenAsync(open.FileName, CancellationToken.None);
        };
        var saveAs = new Button { Content = "Save as…", Padding = new Thickness(8, 2, 8, 2), ToolTip = "Choose where the converted file goes." };
        saveAs.Click += (_, _) =>
        {
            var save = new Microsoft.Win32.SaveFileDialog { FileName = output.Text, OverwritePrompt = false };
            if (save.ShowDialog(this) == true) output.Text = save.FileName;
        };

        var convert = new Button { Content = "Convert", MinWidth = 90, Margin = new Thickness(4), IsDefault = true, ToolTip = "Convert into the new file." };
        var cancel = new Button { Content = "Close", MinWidth = 80, Margin = new Thickness(4), IsCancel = true };
        cancel.Click += (_, e) => { if (running is not null) { running.Cancel(); e.Handled = true; } else Close(); };
        Closing += (_, e) => { if (running is not null) { running.Cancel(); e.Cancel = true; } };
        convert.Click += async (_, _) =>
        {
            if (media is null || running is not null) return;
            try
            {
                var dimensions = size.Text.Trim().Split('x', 'X', '×');
                var settings = new FileConversionSettings(output.Text.Trim(), (string)container.SelectedItem, (string)codec.SelectedItem, (string)pixelFormat.SelectedItem,
                    size.Text.Trim().Length == 0 ? 0 : int.Parse(dimensions[0]), size.Text.Trim().Length == 0 ? 0 : int.Parse(dimensions[^1]),
                    rate.Text.Trim(), lut.SelectedItem as CubeLut, rec709.IsChecked == true,
                    [.. audioTracks.Children.OfType<WrapPanel>().Where(track => track.Children[0] is CheckBox { IsChecked: true }).Select(track => new ConversionAudio((int)((CheckBox)track.Children[0]).Tag,
                        (string)audioCodec.SelectedItem, (string)((ComboBox)track.Children[1]).SelectedItem,
                        [.. ((TextBox)track.Children[2]).Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(int.Parse)]))],
                    int.Parse(bitrate.Text.Trim()));
                var executable = FfmpegRuntime.FindExecutable(FfmpegRuntime.PreferredExecutable) ?? throw new FileNotFoundException("FFmpeg was not found. Set it up in App settings.");
                using var cancellation = new CancellationTokenSource();
                running = cancellation;
                convert.IsEnabled = false;
                cancel.Content = "Cancel";
                status.Text = "Converting…";
                await FileConversion.ConvertAsync(executable, media, settings, AppLicensing.Edition,
                    new Progress<double>(value => progress.Value = value), cancellation.Token);
                status.Text = "Converted to " + settings.Destination;
            }
            catch (OperationCanceledException) { status.Text = "Conversion cancelled."; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or FormatException or OverflowException or InvalidOperationException or InvalidDataException)
            { status.Text = ex.Message; }
            finally
            {
                running = null;
                convert.IsEnabled = true;
                cancel.Content = "Close";
            }
        };

        var content = new StackPanel { Margin = new Thickness(20) };
        ConfigurationLayout.Field(content, "Input", ConfigurationLayout.Beside(input, browse));
        content.Children.Add(details);
        ConfigurationLayout.Field(content, "Output", ConfigurationLayout.Beside(output, saveAs));
        ConfigurationLayout.Field(content, "Container", container);
        ConfigurationLayout.Field(content, "Video encoder", codec);
        ConfigurationLayout.Field(content, "Pixel format", pixelFormat);
        ConfigurationLayout.Field(content, "Size", size);
        ConfigurationLayout.Field(content, "Frame rate", rate);
        ConfigurationLayout.Field(content, "Bitrate (kb/s)", bitrate);
        ConfigurationLayout.Field(content, "LUT", lut);
        content.Children.Add(rec709);
        ConfigurationLayout.Field(content, "Audio encoder", audioCodec);
        content.Children.Add(audioTracks);
        content.Children.Add(progress);
        content.Children.Add(status);
        content.Children.Add(new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0), Children = { convert, cancel } });
        Content = content;
        DialogHelp.Install(this, nameof(FileConversionWindow));
    }

    /// <summary>Documentation captures open a prepared fixture file the same way Browse does.</summary>
    internal Task ConfigureDocumentationFileAsync(string path, CancellationToken token) => OpenAsync(path, token);

    private async Task OpenAsync(string path, CancellationToken token)
    {
        try
        {
            var executable = FfmpegRuntime.FindExecutable(FfmpegRuntime.PreferredExecutable) ?? throw new FileNotFoundException("FFmpeg was not found. Set it up in App settings.");
            media = await FileConversion.ProbeAsync(executable, path, token);
            input.Text = path;
            output.Text = Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path) + " converted.mkv");
            details.Text = $"{media.Format} · {TimeSpan.FromSeconds(media.Duration):hh\\:mm\\:ss} · {media.Video.Codec} {media.Video.Width} × {media.Video.Height} {media.Video.PixelFormat} · {media.Video.FrameRate} fps";
            audioTracks.Children.Clear();
            foreach (var track in media.Audio)
            {
                // Changing the channels needs an audio encoder other than copy.
                var mode = new ComboBox { ItemsSource = new[] { "Keep channels", "Select channels", "Stereo downmix" }, SelectedIndex = 0, Margin = new Thickness(8, 0, 0, 0), ToolTip = "Keep this track's channels, select some, or mix them down to stereo." };
                var channels = new TextBox { Width = 90, Margin = new Thickness(8, 0, 0, 0), IsEnabled = false, ToolTip = "The channels kept, one-based and in output order, such as 1,2." };
                mode.SelectionChanged += (_, _) => channels.IsEnabled = mode.SelectedIndex == 1;
                audioTracks.Children.Add(new WrapPanel { Margin = new Thickness(0, 2, 0, 2), Children = { new CheckBox { Content = $"Audio {track.Index}: {track.Codec}, {track.Channels} channels {track.Layout} {track.Language}", IsChecked = true, Tag = track.Index, VerticalAlignment = VerticalAlignment.Center }, mode, channels } });
            }
            status.Text = "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException or ArgumentException)
        {
            media = null;
            status.Text = "Could not read the file: " + ex.Message;
        }
    }
}

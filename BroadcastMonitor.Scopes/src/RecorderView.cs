using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using BroadcastMonitor.Core;
using Microsoft.Win32;

namespace BroadcastMonitor.Scopes;

// Records the pane's source through ffmpeg (RecorderEncoding.RecordAsync) with the codecs and
// containers the installed ffmpeg offers (RecorderCodecDiscovery.Shared).
internal sealed class RecorderView : IScopeView, IScopeFrameSource, IDisposable
{
    static readonly string[] Modes = ["Encoder default", "Average bitrate", "Constrained bitrate"];
    readonly StackPanel root = new() { Margin = new Thickness(10) };
    readonly ComboBox videoCodec = new() { MinWidth = 220 };
    readonly ComboBox container = new() { MinWidth = 220 };
    readonly ComboBox audioCodec = new() { MinWidth = 120 };
    readonly ComboBox mode = new() { ItemsSource = Modes, SelectedIndex = 0 };
    readonly TextBox bitRate = new() { Text = "20000", Width = 80 };
    readonly CheckBox scale = new() { Content = "Scale output" };
    readonly TextBox outputWidth = new() { Text = "1920", Width = 60 }, outputHeight = new() { Text = "1080", Width = 60 };
    readonly TextBox filename = new() { MinWidth = 260 };
    readonly Button start = new() { Content = "Record", MinWidth = 80 };
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    SharedFrameSource? source;
    CancellationTokenSource? recording;
    // The choices restored before discovery finished, applied once the lists arrive.
    string wantedVideo = "", wantedContainer = "matroska", wantedAudio = "pcm";
    string state = "idle", message = "Looking for FFmpeg…";
    bool discovered, disposed;

    public RecorderView()
    {
        var browse = new Button { Content = "Browse…", Margin = new Thickness(6, 0, 0, 0) };
        browse.Click += (_, _) =>
        {
            var dialog = new SaveFileDialog { FileName = Path.GetFileName(filename.Text), Filter = "All files|*.*" };
            if (dialog.ShowDialog() == true) filename.Text = dialog.FileName;
        };
        var refresh = new Button { Content = "Refresh FFmpeg", Margin = new Thickness(0, 6, 0, 0) };
        refresh.Click += async (_, _) => await RefreshFfmpegAsync();
        start.Click += (_, _) => { if (ExecuteRecorderControl(recording is null ? "start" : "stop") is var result && result != "ok") status.Text = result; };
        // The codec list is the pane's primary selector, shown in its toolbar.
        root.Children.Add(ScopeOptionsLayout.Section("Video",
            ScopeOptionsLayout.Row("Rate control", mode), ScopeOptionsLayout.Row("Bitrate (kb/s)", bitRate),
            scale, ScopeOptionsLayout.Row("Width", outputWidth), ScopeOptionsLayout.Row("Height", outputHeight)));
        root.Children.Add(ScopeOptionsLayout.Section("Audio", ScopeOptionsLayout.Row("Codec", audioCodec)));
        root.Children.Add(ScopeOptionsLayout.Section("File", ScopeOptionsLayout.Row("Format", container),
            ScopeOptionsLayout.Row("Destination", filename), browse, refresh));
        root.Children.Add(start);
        root.Children.Add(status);
        filename.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Recording.mkv");
        videoCodec.SelectionChanged += (_, _) => { if (videoCodec.SelectedItem is RecorderCodec codec) wantedVideo = codec.Id; Show(); };
        container.SelectionChanged += async (_, _) =>
        {
            if (container.SelectedItem is not RecorderContainer format) return;
            wantedContainer = format.Id;
            Show();
            // A Destination whose extension the format does not list takes the format's first one, unless another format was chosen meanwhile.
            if (RecorderEncoding.FindExecutable() is not { } executable) return;
            try
            {
                var extensions = await RecorderEncoding.ExtensionsAsync(executable, format.Id, CancellationToken.None);
                if (extensions.Length > 0 && wantedContainer == format.Id
                    && !extensions.Contains(Path.GetExtension(filename.Text).TrimStart('.'), StringComparer.OrdinalIgnoreCase))
                    filename.Text = Path.ChangeExtension(filename.Text, extensions[0]);
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or IOException or OperationCanceledException) { }
        };
        audioCodec.SelectionChanged += (_, _) => { if (audioCodec.SelectedItem is string codec) wantedAudio = codec; Show(); };
        filename.TextChanged += (_, _) => Show();
        root.Loaded += async (_, _) => { if (!discovered) await RefreshFfmpegAsync(false); };
        Show();
    }

    public FrameworkElement Element => root;
    public FrameworkElement PrimarySelector => videoCodec;
    public FrameworkElement? OptionsElement => null;
    public double DisplayAspectRatio => 0;
    public string PerformanceText => state == "recording" ? "REC" : "";
    event Action<ScopeFrame> IScopeFrameSource.FrameReady { add { } remove { } }

    public void SetSource(SharedFrameSource source) { this.source = source; Show(); }
    public void SetDisplaySuspended(bool suspended) { }

    bool CanStart => discovered && recording is null && source is not null && videoCodec.SelectedItem is RecorderCodec { Available: true }
        && container.SelectedItem is RecorderContainer && filename.Text.Trim().Length > 0;

    internal RecorderControlState ReadRecorderControl() => new(state, filename.Text, message, CanStart);

    /// <summary>
    /// "start" and "stop" as from the button; returns "ok" or why the command was refused.
    /// </summary>
    internal string ExecuteRecorderControl(string command)
    {
        switch (command)
        {
            case "start":
                if (!CanStart) return "The recorder cannot start: " + message;
                Start();
                return "ok";
            case "stop":
                if (recording is null) return "The recorder is not recording.";
                recording.Cancel();
                Set("stopping", "Finishing the file…");
                return "ok";
            default:
                return "Unknown recorder command.";
        }
    }

    /// <summary>Stops a documentation recording as the Stop button does and waits until the file is saved or the recorder faults.</summary>
    internal async Task FinishDocumentationRecordingAsync()
    {
        if (ExecuteRecorderControl("stop") is var result && result != "ok") throw new InvalidOperationException(result);
        while (state is not ("saved" or "faulted")) await Task.Delay(50);
    }

    /// <summary>Lists the encoders and containers of the configured ffmpeg again.</summary>
    internal async Task RefreshFfmpegAsync(bool refresh = true)
    {
        var executable = RecorderEncoding.FindExecutable();
        if (executable is null) { discovered = false; Set("unavailable", "FFmpeg was not found."); return; }
        try
        {
            Set("idle", "Looking for FFmpeg…");
            var (encoders, audio) = await RecorderCodecDiscovery.Shared.GetAsync(executable, CancellationToken.None, true, refresh);
            var containers = await RecorderEncoding.ContainersAsync(executable, CancellationToken.None);
            videoCodec.ItemsSource = encoders;
            videoCodec.SelectedItem = encoders.FirstOrDefault(codec => codec.Id == wantedVideo) ?? encoders.FirstOrDefault(codec => codec.Available);
            container.ItemsSource = containers;
            container.SelectedItem = containers.FirstOrDefault(format => format.Id == wantedContainer) ?? containers.FirstOrDefault();
            string[] audioChoices = ["None", .. audio];
            audioCodec.ItemsSource = audioChoices;
            audioCodec.SelectedItem = audioChoices.Contains(wantedAudio) ? wantedAudio : audioChoices[0];
            discovered = encoders.Length > 0 && containers.Length > 0;
            Set(state is "saved" or "faulted" ? state : "idle", discovered ? "Ready" : "FFmpeg offers no video encoder or container.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or IOException or OperationCanceledException)
        {
            discovered = false;
            Set("unavailable", "FFmpeg is unavailable: " + ex.Message);
        }
    }

    internal RecorderSettings ReadSettings() => new(
        ((RecorderCodec)videoCodec.SelectedItem).Id, (string)mode.SelectedItem,
        int.TryParse(bitRate.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var rate) ? rate : 0,
        scale.IsChecked == true && int.TryParse(outputWidth.Text, out var w) ? w : 0,
        scale.IsChecked == true && int.TryParse(outputHeight.Text, out var h) ? h : 0,
        audioCodec.SelectedItem as string ?? "None", 0, 24,
        Container: ((RecorderContainer)container.SelectedItem).Id);

    async void Start()
    {
        var path = filename.Text.Trim();
        var stop = new CancellationTokenSource();
        recording = stop;
        Set("starting", "Starting…");
        try
        {
            var settings = ReadSettings();
            // The file must be new: ffmpeg is told never to overwrite.
            if (File.Exists(path)) throw new IOException("The destination already exists.");
            await RecorderEncoding.RecordAsync(RecorderEncoding.FindExecutable()!, path, settings, source!, stop.Token,
                firstFrameWritten: () => root.Dispatcher.BeginInvoke(new Action(() => { if (recording == stop) Set("recording", "Recording " + path); })));
            Set("saved", "Saved " + path);
        }
        catch (Exception ex) when (!disposed)
        {
            Set("faulted", ex.Message);
        }
        finally
        {
            if (recording == stop) recording = null;
            stop.Dispose();
            Show();
        }
    }

    void Set(string next, string text)
    {
        state = next;
        message = text;
        Show();
    }

    void Show()
    {
        status.Text = message;
        start.Content = recording is null ? "Record" : "Stop";
        start.IsEnabled = recording is not null || CanStart;
    }

    public IReadOnlyDictionary<string, string> CaptureSettings() => new Dictionary<string, string>
    {
        ["videoCodec"] = wantedVideo,
        ["container"] = wantedContainer,
        ["audioCodec"] = wantedAudio,
        ["mode"] = (string)mode.SelectedItem,
        ["bitRate"] = bitRate.Text,
        ["scale"] = (scale.IsChecked == true).ToString(),
        ["width"] = outputWidth.Text,
        ["height"] = outputHeight.Text,
        ["filename"] = filename.Text,
    };

    public void RestoreSettings(IReadOnlyDictionary<string, string> settings)
    {
        wantedVideo = settings.GetValueOrDefault("videoCodec") ?? wantedVideo;
        wantedContainer = settings.GetValueOrDefault("container") ?? wantedContainer;
        wantedAudio = settings.GetValueOrDefault("audioCodec") ?? wantedAudio;
        if (settings.GetValueOrDefault("mode") is { } rateMode && Modes.Contains(rateMode)) mode.SelectedItem = rateMode;
        bitRate.Text = settings.GetValueOrDefault("bitRate") ?? bitRate.Text;
        scale.IsChecked = bool.TryParse(settings.GetValueOrDefault("scale"), out var scaled) && scaled;
        outputWidth.Text = settings.GetValueOrDefault("width") ?? outputWidth.Text;
        outputHeight.Text = settings.GetValueOrDefault("height") ?? outputHeight.Text;
        filename.Text = settings.GetValueOrDefault("filename") ?? filename.Text;
        if (videoCodec.ItemsSource is RecorderCodec[] codecs)
            videoCodec.SelectedItem = codecs.FirstOrDefault(codec => codec.Id == wantedVideo) ?? videoCodec.SelectedItem;
        if (container.ItemsSource is RecorderContainer[] containers)
            container.SelectedItem = containers.FirstOrDefault(format => format.Id == wantedContainer) ?? container.SelectedItem;
        if (audioCodec.ItemsSource is string[] audio && audio.Contains(wantedAudio)) audioCodec.SelectedItem = wantedAudio;
        Show();
    }

    public void Dispose()
    {
        disposed = true;
        recording?.Cancel();
    }
}

using System.Diagnostics;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BroadcastMonitor.CommonInputs;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

/// <summary>
/// Local media files for website captures, made on first use in the run's fixtures/media folder from
/// the built-in scenes with FFmpeg and played through the common media input, so file playback,
/// conversion and recording show real files. The recorded file is only ever written by the
/// recorder scenes.
/// </summary>
internal sealed class WebsiteCaptureMediaProvider : IVideoInputProvider
{
    /// <summary>
    /// Shared by every instance of the run, because the scenes create their own providers over the
    /// same folder; a file is made once and then reused.
    /// </summary>
    private static readonly SemaphoreSlim Creation = new(1, 1);
    internal const string BriefingText = "Welcome to the production briefing. Please take your seats.";
    private static readonly (string Kind, string File, string Name)[] Files =
    [
        ("history", "ScopeHistory.mkv", "Scope history example"),
        ("converted", "ScopeHistory720.mkv", "Converted scope history · 720p"),
        ("recorded", "WebsiteRecording.mkv", "Website recording"),
        ("street-motion", "StreetMotion.mkv", "Street motion example"),
        ("multiview", "Multiview.mkv", "Multiview example"),
        ("briefing", "Briefing.mkv", "Spoken briefing example")
    ];
    private readonly MediaInputProvider media = new() { LoopFilesByDefault = true };

    internal WebsiteCaptureMediaProvider(string output) => DirectoryPath = Path.Combine(output, "fixtures", "media");

    internal string DirectoryPath { get; }
    public string Id => "fixture-file";
    public string DisplayName => "Local media examples";

    /// <summary>Every example is listed before it exists; its file is made when a source opens it.</summary>
    public Task<IReadOnlyList<VideoInputDescriptor>> DiscoverAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<VideoInputDescriptor>>([.. Files.Select(file => new VideoInputDescriptor(Id, file.Kind, "File · " + file.Name, []) { HasAudio = true })]);

    public async Task<IVideoInputSource> CreateAsync(VideoInputDescriptor descriptor, CancellationToken cancellationToken = default)
    {
        var registration = media.Register(await EnsureAsync(descriptor.DeviceId, cancellationToken), descriptor.DisplayName);
        return new Source(descriptor, await media.CreateAsync(descriptor with { ProviderId = media.Id, DeviceId = registration.Id }, cancellationToken));
    }

    /// <summary>Returns the example's path, making the file first when it does not exist yet.</summary>
    internal async Task<string> EnsureAsync(string kind, CancellationToken token)
    {
        await Creation.WaitAsync(token);
        try { return await EnsureLockedAsync(kind, token); }
        finally { Creation.Release(); }
    }

    private async Task<string> EnsureLockedAsync(string kind, CancellationToken token)
    {
        var file = Files.FirstOrDefault(item => item.Kind == kind).File ?? throw new ArgumentException("Unknown capture media: " + kind);
        var path = Path.Combine(DirectoryPath, file);
        if (File.Exists(path)) return path;
        if (kind == "recorded") throw new FileNotFoundException("Capture the recorder scenes before the website recording is played.", path);
        Directory.CreateDirectory(DirectoryPath);
        var ffmpeg = FfmpegRuntime.PreferredExecutable ?? throw new InvalidOperationException("Install FFmpeg before capturing the media examples.");
        if (kind == "converted")
        {
            var history = await FileConversion.ProbeAsync(ffmpeg, await EnsureLockedAsync("history", token), token);
            await FileConversion.ConvertAsync(ffmpeg, history, new(path, "matroska", "mpeg4", "yuv420p", 1280, 720,
                Audio: [new(history.Audio[0].Index, "aac")], VideoBitrateKbps: 8000), AppLicensing.Edition, null, token);
            return path;
        }
        // The examples are made in a private folder and moved into place complete, so a cancelled
        // run never leaves a half-written example behind to be reused.
        var work = Path.Combine(DirectoryPath, ".work-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            string[] encode = ["-c:v", "mpeg4", "-q:v", "2", "-pix_fmt", "yuv420p", "-r", "30", "-c:a", "pcm_s16le", "-ar", "48000", "-ac", "2", "-t", "20", "example.mkv"];
            switch (kind)
            {
                case "history":
                    // The exposure drifts slowly up and down, so the scope history has a visible trace.
                    await WriteStillAsync("scene-practice-neutral", 1920, 1080, Path.Combine(work, "scene.png"), token);
                    await RunAsync(ffmpeg, work, token, ["-loop", "1", "-framerate", "30", "-i", "scene.png", "-f", "lavfi", "-i", "sine=frequency=440:sample_rate=48000",
                        "-vf", "eq=brightness='0.12*sin(2*PI*t/10)':eval=frame", .. encode]);
                    break;
                case "street-motion":
                    await WriteStillAsync("scene-street", 1920, 1080, Path.Combine(work, "scene.png"), token);
                    await RunAsync(ffmpeg, work, token, ["-loop", "1", "-framerate", "30", "-i", "scene.png", "-f", "lavfi", "-i", "anoisesrc=color=pink:amplitude=0.05:sample_rate=48000",
                        "-vf", "scale=2304:1296,crop=1920:1080:'(iw-ow)*t/20':'(ih-oh)/2'", .. encode]);
                    break;
                case "multiview":
                    // Four scenes in a 2 × 2 grid; the cropped documentation cells A to D split it again.
                    string[] scenes = ["scene-studio", "scene-concert", "scene-soccer", "scene-market"];
                    for (var index = 0; index < scenes.Length; index++) await WriteStillAsync(scenes[index], 960, 540, Path.Combine(work, $"cell{index}.png"), token);
                    await RunAsync(ffmpeg, work, token, ["-loop", "1", "-framerate", "30", "-i", "cell0.png", "-loop", "1", "-framerate", "30", "-i", "cell1.png",
                        "-loop", "1", "-framerate", "30", "-i", "cell2.png", "-loop", "1", "-framerate", "30", "-i", "cell3.png", "-f", "lavfi", "-i", "anullsrc=sample_rate=48000",
                        "-filter_complex", "[0:v][1:v][2:v][3:v]xstack=inputs=4:layout=0_0|w0_0|0_h0|w0_h0[v]", "-map", "[v]", "-map", "4:a", .. encode]);
                    break;
                case "briefing":
                    // Spoken with the first local Windows voice, then padded with two seconds of silence.
                    await WriteStillAsync("scene-event-press", 1920, 1080, Path.Combine(work, "scene.png"), token);
                    var voice = TextToSpeechServices.LocalVoices().FirstOrDefault() ?? throw new InvalidOperationException("Install a Windows voice before capturing the spoken briefing.");
                    await File.WriteAllBytesAsync(Path.Combine(work, "speech.wav"), await TextToSpeechServices.GenerateLocalAsync(new(voice, BriefingText, 1, ""), token), token);
                    await RunAsync(ffmpeg, work, token, ["-loop", "1", "-framerate", "30", "-i", "scene.png", "-i", "speech.wav", "-af", "apad=pad_dur=2", "-shortest",
                        .. encode[..^3], "example.mkv"]);
                    break;
            }
            File.Move(Path.Combine(work, "example.mkv"), path);
            return path;
        }
        finally { Directory.Delete(work, true); }
    }

    private static async Task WriteStillAsync(string pattern, int width, int height, string path, CancellationToken token)
    {
        using var preview = TestPatternInputProvider.CreatePreview(pattern, width, height);
        using var frame = VideoFrameConverter.Convert(preview, VideoPixelFormat.Bgra8);
        var image = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, frame.Pixels.ToArray(), frame.RowBytes);
        await File.WriteAllBytesAsync(path, ScopeImageExport.EncodePng(image), token);
    }

    private static async Task RunAsync(string ffmpeg, string work, CancellationToken token, string[] arguments)
    {
        var start = new ProcessStartInfo(ffmpeg) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, WorkingDirectory = work };
        foreach (var argument in (string[])["-hide_banner", "-nostdin", "-v", "error", .. arguments]) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new IOException("Could not start FFmpeg.");
        var errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
        try { await process.WaitForExitAsync(token); }
        catch (OperationCanceledException) { process.Kill(true); throw; }
        if (process.ExitCode != 0) throw new IOException("FFmpeg could not make a capture example: " + (await errors).Trim());
    }

    /// <summary>
    /// Reports the example's descriptor while the common media source does the playing, so the
    /// session, its transport and its audio all belong to the example's input id.
    /// </summary>
    private sealed class Source(VideoInputDescriptor descriptor, IVideoInputSource source)
        : IVideoInputSource, IAudioInputSource, IVideoPlayback
    {
        private IVideoPlayback Playback => (IVideoPlayback)source;
        public VideoInputDescriptor Descriptor => descriptor;
        public VideoInputStatus Status => source.Status;
        public event Action<VideoFrame>? FrameArrived { add => source.FrameArrived += value; remove => source.FrameArrived -= value; }
        public event Action<VideoInputStatus>? StatusChanged { add => source.StatusChanged += value; remove => source.StatusChanged -= value; }
        public event Action<AudioPacket>? AudioArrived { add => ((IAudioInputSource)source).AudioArrived += value; remove => ((IAudioInputSource)source).AudioArrived -= value; }
        public VideoPlaybackState PlaybackState => Playback.PlaybackState;
        public bool IsSeekable => Playback.IsSeekable;
        public bool NeedsDecodeHeadroom => Playback.NeedsDecodeHeadroom;
        public IDisposable? DeferStartup() => Playback.DeferStartup();
        public void SetLooping(bool enabled) => Playback.SetLooping(enabled);
        public void Play() => Playback.Play();
        public void Pause() => Playback.Pause();
        public void StopPlayback() => Playback.StopPlayback();
        public void Seek(TimeSpan position) => Playback.Seek(position);
        public Task StartAsync(CancellationToken cancellationToken = default) => source.StartAsync(cancellationToken);
        public Task StopAsync(CancellationToken cancellationToken = default) => source.StopAsync(cancellationToken);
        public ValueTask DisposeAsync() => source.DisposeAsync();
    }
}

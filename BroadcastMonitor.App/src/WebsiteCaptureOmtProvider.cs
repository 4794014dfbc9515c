/*
 * Publishes one loopback video input that, on first creation, opens an OMT output and streams a
 * 1920x1080 colour-bar pattern with a 1 kHz stereo tone through it. It then polls the OMT receiver
 * until the sender appears under its generated name, and wraps the received source. A semaphore
 * serializes creation, so the sender and its background send loop are started once and shared by
 * later calls. Disposal cancels the loop, waits for it, then disposes the sender and
 * synchronization objects.
 */
using BroadcastMonitor.CommonInputs;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.App;

internal sealed class WebsiteCaptureOmtProvider : IVideoInputProvider, IAsyncDisposable {
    private readonly SemaphoreSlim startup = new(1, 1);
    private readonly CancellationTokenSource stop = new();
    private readonly OmtInputProvider receiver = new(static () => EditionPolicy.AllowsOmt(AppLicensing.Edition));
    /// <summary>
    /// The 12-character prefix plus the first 8 hex digits of a fresh GUID gives a 20-character
    /// name, which CreateAsync searches for in the receiver's discovered display names.
    /// </summary>
    private readonly string name = $"Website SDR {Guid.NewGuid():N}"[..20];
    private IVideoOutput? sender;
    private Task? sending;
    public string Id => "fixture-omt";
    public string DisplayName => "Local OMT examples";
    private VideoInputDescriptor Descriptor => new(Id, "loopback", "OMT · Website SDR", [])
        { HasAudio = true, IsNetworkSource = true };
    public Task<IReadOnlyList<VideoInputDescriptor>> DiscoverAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<VideoInputDescriptor>>([Descriptor]);

    /// <summary>
    /// The caller's descriptor is only carried onto the returned wrapper; the actual input is
    /// whichever discovered OMT source contains the generated name.
    /// </summary>
    public async Task<IVideoInputSource> CreateAsync(VideoInputDescriptor descriptor, CancellationToken cancellationToken = default) {
        await startup.WaitAsync(cancellationToken);
        try {
            if (sender is null) {
                OmtOutputProvider provider = new(static () => EditionPolicy.AllowsOmt(AppLicensing.Edition));
                VideoOutputDescriptor output = provider.Discover().Single();
                // Single throws unless the output offers exactly one 1920x1080 mode at 30/1
                // timing.
                VideoMode mode = output.Modes.Single(static mode => mode.Width == 1920 && mode.Height == 1080 &&
                    mode.TimeScale == 30 && mode.FrameDuration == 1);
                sender = provider.Open(output, mode, name, audio: true);
                sending = Task.Run(SendAsync);
            }
            VideoInputDescriptor? found = null;
            while (found is null) {
                // Awaiting a faulted send task rethrows its exception, so a broken sender ends the
                // wait instead of polling forever.
                if (sending!.IsFaulted) await sending;
                IReadOnlyList<VideoInputDescriptor> inputs = await receiver.DiscoverAsync(cancellationToken);
                found = inputs.FirstOrDefault(input => input.DisplayName.Contains(name, StringComparison.Ordinal));
                // There is no timeout other than the cancellation token; discovery is retried
                // every 100 ms.
                if (found is null) await Task.Delay(100, cancellationToken);
            }
            return new Source(descriptor, await receiver.CreateAsync(found, cancellationToken));
        } finally { startup.Release(); }
    }

    private async Task SendAsync() {
        using VideoFrame pattern = TestPatternInputProvider.CreatePreview("bars-hd", 1920, 1080);
        using VideoFrame frame = VideoFrameConverter.Convert(pattern, VideoPixelFormat.Bgra8);
        byte[] pixels = frame.Pixels.ToArray();
        // 1600 interleaved stereo frames per tick equals 48000 Hz divided by 30 video frames per
        // second.
        float[] audio = new float[1600 * 2];
        long samples = 0;
        try {
            using PeriodicTimer cadence = new(TimeSpan.FromSeconds(1d / 30));
            while (await cadence.WaitForNextTickAsync(stop.Token)) {
                // Using the running sample count in the phase keeps the sine continuous across
                // buffers; left and right channels receive identical values.
                for (int index = 0; index < 1600; index++) audio[index * 2] = audio[index * 2 + 1] =
                    0.1f * (float)Math.Sin(2 * Math.PI * 1000 * (samples + index) / 48000); // -20 dBFS
                sender!.SendAudio(audio);
                sender.SendVideo(pixels);
                samples += 1600;
            }
        } catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
    }

    public async ValueTask DisposeAsync() {
        stop.Cancel();
        // A fault from the send loop is rethrown here, but the finally block still releases the
        // sender, token source and semaphore.
        try { if (sending is not null) await sending; }
        finally {
            sender?.Dispose();
            stop.Dispose();
            startup.Dispose();
        }
    }

    /// <summary>
    /// Forwards all members to the received source while reporting the descriptor passed to
    /// CreateAsync; the AudioArrived accessors cast the inner source, which throws if it does not
    /// implement IAudioInputSource.
    /// </summary>
    private sealed class Source(VideoInputDescriptor descriptor, IVideoInputSource source)
        : IVideoInputSource, IAudioInputSource {
        public VideoInputDescriptor Descriptor => descriptor;
        public VideoInputStatus Status => source.Status;
        public event Action<VideoFrame>? FrameArrived { add => source.FrameArrived += value; remove => source.FrameArrived -= value; }
        public event Action<VideoInputStatus>? StatusChanged { add => source.StatusChanged += value; remove => source.StatusChanged -= value; }
        public event Action<AudioPacket>? AudioArrived { add => ((IAudioInputSource)source).AudioArrived += value; remove => ((IAudioInputSource)source).AudioArrived -= value; }
        public Task StartAsync(CancellationToken cancellationToken = default) => source.StartAsync(cancellationToken);
        public Task StopAsync(CancellationToken cancellationToken = default) => source.StopAsync(cancellationToken);
        public ValueTask DisposeAsync() => source.DisposeAsync();
    }
}

using System.Buffers.Binary;
using System.Diagnostics;
using System.Runtime.InteropServices;
using BroadcastMonitor.CommonInputs;
using BroadcastMonitor.Core;
using OpenCvSharp;

namespace BroadcastMonitor.Tests.CommonInputs;

public sealed class NetworkAndConversionTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("bm-convert-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>A source whose start fails with the stream address in its message.</summary>
    private sealed class FailingSource(string location) : IVideoInputSource
    {
        public VideoInputDescriptor Descriptor { get; } = new("media", "test", "Test", []);
        public VideoInputStatus Status { get; private set; } = new(VideoInputState.Stopped, "Stopped");
        public event Action<VideoFrame>? FrameArrived { add { } remove { } }
        public event Action<VideoInputStatus>? StatusChanged;
        public Task StartAsync(CancellationToken cancellationToken = default)
        {
            Status = new(VideoInputState.Faulted, $"Could not open {location}: 401 for user:s3cret-pass");
            StatusChanged?.Invoke(Status);
            return Task.CompletedTask;
        }
        public Task StopAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    [Fact]
    public async Task NetworkTestFaultHidesAddressAndCredentials()
    {
        var options = new NetworkSourceTestOptions("rtsp://user:s3cret-pass@camera.local:554/live?token=abc123");
        await using var test = await NetworkSourceTest.OpenAsync(options, (settings, _) => Task.FromResult<IVideoInputSource>(new FailingSource(settings.Location)), default);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => test.WaitForVideoAsync(TimeSpan.FromSeconds(5)));

        Assert.Equal("Could not open [source URL]: 401 for [redacted]:[redacted]", error.Message);
        Assert.DoesNotContain("abc123", NetworkSourceTest.Redact("token abc123", options.Location));
    }

    /// <summary>An FFmpeg folder laid out as on Windows: the program and its companion ffprobe.exe.</summary>
    private string Ffmpeg()
    {
        string tools = Directory.CreateDirectory(Path.Combine(folder, "ffmpeg")).FullName;
        File.CreateSymbolicLink(Path.Combine(tools, "ffprobe.exe"), "/usr/bin/ffprobe");
        return File.CreateSymbolicLink(Path.Combine(tools, "ffmpeg"), "/usr/bin/ffmpeg").FullName;
    }

    [Fact]
    public async Task FileIsProbedAndConverted()
    {
        string ffmpeg = Ffmpeg(), source = Path.Combine(folder, "source.mkv"), destination = Path.Combine(folder, "out.mkv");
        using (var make = Process.Start("/usr/bin/ffmpeg", ["-v", "error", "-f", "lavfi", "-i", "testsrc=size=64x48:rate=10", "-f", "lavfi", "-i", "sine=frequency=1000",
            "-ac", "1", "-t", "1", "-c:v", "ffv1", "-c:a", "pcm_s16le", source])) await make.WaitForExitAsync();
        var media = await FileConversion.ProbeAsync(ffmpeg, source, default);
        Assert.Equal((64, 48, 1), (media.Video.Width, media.Video.Height, Assert.Single(media.Audio).Channels));
        var settings = new FileConversionSettings(destination, "matroska", "ffv1", "source", 32, 24,
            Audio: [new ConversionAudio(media.Audio[0].Index, "pcm_s16le", "Stereo downmix")]);
        await Assert.ThrowsAsync<InvalidOperationException>(() => FileConversion.ConvertAsync(ffmpeg, media, settings, ProductEdition.Free, null, default));
        double progress = 0;

        await FileConversion.ConvertAsync(ffmpeg, media, settings, ProductEdition.Professional, new Progress<double>(value => progress = value), default);

        var converted = await FileConversion.ProbeAsync(ffmpeg, destination, default);
        Assert.Equal((32, 24, 2), (converted.Video.Width, converted.Video.Height, Assert.Single(converted.Audio).Channels));
        Assert.Equal(["ffmpeg", "out.mkv", "source.mkv"], Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).Order());
        await Assert.ThrowsAsync<IOException>(() => FileConversion.ConvertAsync(ffmpeg, media, settings, ProductEdition.Professional, null, default));
    }

    [Fact]
    public async Task OmtReceiverFindsSenderAndGetsItsFrame()
    {
        var output = new OmtOutputProvider(() => true);
        var destination = output.Discover().Single();
        var mode = destination.Modes.First(mode => mode.Width == 1280);
        string name = "Test " + Guid.NewGuid().ToString("N")[..8];
        using var sender = output.Open(destination, mode, name, false);
        var provider = new OmtInputProvider(() => true);
        var found = (await provider.DiscoverAsync()).Single(input => input.DisplayName.Contains(name));
        await using var source = await provider.CreateAsync(found);
        var arrived = new TaskCompletionSource<(int, int, byte)>(TaskCreationOptions.RunContinuationsAsynchronously);
        source.FrameArrived += frame => { using (frame) arrived.TrySetResult((frame.Width, frame.Height, frame.Pixels[2])); };
        await source.StartAsync();
        byte[] bgra = new byte[1280 * 720 * 4];
        for (int index = 0; index < bgra.Length; index += 4) (bgra[index], bgra[index + 1], bgra[index + 2], bgra[index + 3]) = (1, 2, 200, 255);

        var clock = Stopwatch.StartNew();
        while (!arrived.Task.IsCompleted && clock.Elapsed < TimeSpan.FromSeconds(10)) { sender.SendVideo(bgra); await Task.Delay(30); }

        Assert.Equal((1280, 720, (byte)200), await arrived.Task);
        await Assert.ThrowsAsync<InvalidOperationException>(() => new OmtInputProvider(() => false).CreateAsync(found));
    }

    [Fact]
    public void NdiPlanarFloatAudioIsCopied()
    {
        // Two channels of three samples, one row per channel, tagged "FLTp" as NDI stores it.
        float[] planar = [0.1f, 0.2f, 0.3f, -0.1f, -0.2f, -0.3f];
        var pinned = GCHandle.Alloc(planar, GCHandleType.Pinned);
        try
        {
            var packet = NdiInputSource.CopyAudio(new NdiAudioFrame
            {
                SampleRate = 48_000, Channels = 2, Samples = 3, Timecode = long.MaxValue,
                FourCc = BinaryPrimitives.ReadUInt32LittleEndian("FLTp"u8), Data = pinned.AddrOfPinnedObject(), ChannelStrideBytes = 3 * sizeof(float)
            });
            Assert.Equal((2, 3), (packet.Channels, packet.FrameCount));
        }
        finally { pinned.Free(); }
    }
}

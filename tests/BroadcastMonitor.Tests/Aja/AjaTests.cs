using System.Text.Json;
using BroadcastMonitor.Aja;
using BroadcastMonitor.Core;
using BroadcastMonitor.Tests.Core;

namespace BroadcastMonitor.Tests.Aja;

public class AjaTests
{
    /// <summary>A test's own card: one SDI input and one output, 12×2 v210 at 29.97 fps.</summary>
    private sealed class FakeCard : IAjaApi
    {
        public static readonly AjaMode Mode = new() { Id = 7, Width = 12, Height = 2, RowBytes = 32, Scan = 0, Duration = 1001, Scale = 30000, Name = "12×2p29.97" };
        public Func<int, (int Result, AjaFrame Frame)> Reads { get; set; } = _ => (2, default);
        public List<(byte[] Video, int[] Audio)> Written { get; } = [];
        public List<nint> Closed { get; } = [];
        private int reads;

        public AjaPort[] Ports() =>
        [
            new() { Serial = 0x10, Connector = 1, Output = 0, Name = "SDI 1" },
            new() { Serial = 0x10, Connector = 2, Output = 1, Busy = 1, Name = "SDI 2 out" }
        ];
        public AjaMode[] Modes(ulong serial) => [Mode];
        public nint Open(AjaPort port, int format, bool audio) => 5;
        public int Read(nint handle, byte[] video, byte[] audio, out AjaFrame frame)
        {
            var (result, value) = Reads(Interlocked.Increment(ref reads));
            frame = value;
            if (result == 0)
            {
                for (var i = 0; i < 64; i++) video[i] = (byte)(i + 1);
                BitConverter.TryWriteBytes(audio.AsSpan(0), 1 << 30);
                BitConverter.TryWriteBytes(audio.AsSpan(4), -(1 << 30));
            }
            return result;
        }
        public void Write(nint handle, byte[] video, int[] audio) => Written.Add((video, audio));
        public void Close(nint handle) => Closed.Add(handle);
    }

    private static AjaFrame Frame(uint videoBytes = 64) => new() { Mode = FakeCard.Mode, VideoBytes = videoBytes, AudioBytes = 16, AudioChannels = 2 };

    [Fact]
    public async Task CapturedFramesReachTheSessionAndStayReadableAfterTheCallback()
    {
        var card = new FakeCard { Reads = read => read == 1 ? (0, Frame()) : (2, default) };
        var catalog = new InputCatalog([new AjaInputProvider(card)]);
        await catalog.RefreshAsync();
        var input = Assert.Single(catalog.Inputs, input => input.ProviderId == "aja");
        Assert.Equal(("aja:0000000000000010/1", "SDI 1", "7"), (input.Id, input.DisplayName, Assert.Single(input.Modes).Id));
        await using var sessions = new InputSessionCoordinator(catalog);
        await using var route = await sessions.AcquireAsync(input);

        using var frame = await InputSessionTests.NextFrameAsync(route.Frames);

        Assert.Equal((12, 2, VideoPixelFormat.V210), (frame.Width, frame.Height, frame.PixelFormat));
        Assert.Equal(Enumerable.Range(1, 64).Select(i => (byte)i), frame.Pixels[..64].ToArray());
    }

    [Fact]
    public async Task AudioIsScaledFromThirtyTwoBitAndABadRasterClosesTheSessionAndRetries()
    {
        var retried = new TaskCompletionSource();
        var card = new FakeCard { Reads = read => read == 1 ? (0, Frame()) : read == 2 ? (0, Frame(videoBytes: 60)) : Retry(read) };
        (int, AjaFrame) Retry(int read) { if (read == 3) retried.TrySetResult(); return (2, default); }
        var provider = new AjaInputProvider(card);
        var descriptor = Assert.Single(await provider.DiscoverAsync());
        await using var source = await provider.CreateAsync(descriptor);
        var audio = new TaskCompletionSource<double[]>();
        var failed = new TaskCompletionSource<string>();
        ((IAudioInputSource)source).AudioArrived += packet => audio.TrySetResult(packet.Samples.ToArray());
        source.FrameArrived += frame => frame.Dispose();
        source.StatusChanged += status => { if (status.State == VideoInputState.Faulted) failed.TrySetResult(status.Message); };

        await source.StartAsync();

        var samples = await audio.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal([0.5, -0.5, 0, 0], samples);
        Assert.Contains("Invalid AJA capture raster", await failed.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        await retried.Task.WaitAsync(TimeSpan.FromSeconds(5));
        await source.StopAsync();
        Assert.Equal(VideoInputState.Stopped, source.Status.State);
        Assert.Equal([5, 5], card.Closed);
    }

    [Fact]
    public async Task AConnectorThatIsGoneIsRefused()
    {
        var provider = new AjaInputProvider(new FakeCard());
        var gone = new VideoInputDescriptor("aja", "0000000000000010/9", "SDI 9", []);
        await Assert.ThrowsAsync<InvalidOperationException>(() => provider.CreateAsync(gone));
    }

    [Fact]
    public async Task WithoutTheBridgeDiscoveryAndInventorySaySo()
    {
        var provider = new AjaInputProvider();
        Assert.Empty(await provider.DiscoverAsync());
        Assert.StartsWith("AJA unavailable: ", provider.DiscoveryStatus);

        using var inventory = JsonDocument.Parse(AjaDiagnostics.InventoryJson());
        Assert.Equal("18.0.0", inventory.RootElement.GetProperty("sdkVersion").GetString());
        Assert.Contains("BroadcastMonitor.Aja.Native", inventory.RootElement.GetProperty("error").GetString());
    }

    [Fact]
    public void OutputCarriesOneFramesShareOfAudioAtTheFrameCadence()
    {
        var card = new FakeCard();
        var provider = new AjaOutputProvider(card);
        var destination = Assert.Single(provider.Discover());
        Assert.True(destination.IsBusy);
        var mode = Assert.Single(destination.Modes);
        Assert.Throws<ArgumentException>(() => provider.Open(destination, mode with { Width = 24 }, "Program", true));
        var output = provider.Open(destination, mode, "Program", true);
        var picture = new byte[12 * 2 * 4];

        output.SendAudio([0.5f, -0.5f, 2f, float.NaN]);
        for (var i = 0; i < 5; i++) output.SendVideo(picture);
        output.Dispose();
        output.Dispose();

        Assert.Equal([1601, 1602, 1601, 1602, 1602], card.Written.Select(write => write.Audio.Length / 2));
        Assert.Equal([1 << 30, -(1 << 30), int.MaxValue, 0, 0], card.Written[0].Audio[..5]);
        Assert.All(card.Written[1].Audio, sample => Assert.Equal(0, sample));
        Assert.Equal([5], card.Closed);
        Assert.Throws<ObjectDisposedException>(() => output.SendVideo(picture));
        Assert.Throws<ArgumentException>(() => provider.Open(destination, mode, "Program", true).SendVideo(new byte[8]));
    }
}

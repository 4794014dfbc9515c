using BroadcastMonitor.Core;
using BroadcastMonitor.Sony;
using OpenCvSharp;

namespace BroadcastMonitor.Tests.Sony;

public class SonyInputSourceTests
{
    private static readonly SonyCameraInfo Camera = new("cam-1", "PXW-Z200", "192.0.2.10");
    private static readonly SonyConnectionSettings Settings = new("admin", "secret", "SHA256:fingerprint", "127.0.0.1");

    /// <summary>A test camera: live view is one JPEG, controls are kept in a dictionary.</summary>
    private sealed class FakeCamera : ISonyApi
    {
        internal byte[] Jpeg = [];
        internal Exception? OpenFailure;
        internal readonly Dictionary<string, ulong> Controls = new() { ["iso"] = 800 };
        internal uint Frame;

        public IReadOnlyList<SonyCameraInfo> Discover() => [Camera];
        public string Fingerprint(SonyCameraInfo camera) => Settings.Fingerprint!;
        public void Shutdown() { }
        public bool IsMonitoringPortPairAvailable(uint port) => true;
        public nint Open(SonyCameraInfo camera, SonyConnectionSettings settings, uint port) => OpenFailure is null ? 42 : throw OpenFailure;
        public int Read(nint handle, byte[] jpeg, out SonyImage image)
        {
            image = new SonyImage { Length = (uint)Jpeg.Length, Frame = ++Frame };
            Jpeg.CopyTo(jpeg, 0);
            // Each read carries a new frame number, so every read is a new frame.
            return 0;
        }
        public bool IsMonitoringDeliveryActive(nint handle) => true;
        public void SetQuality(nint handle, int level) { }
        public void Close(nint handle) { }
        public string DescribeConnection(nint handle) => "connected";
        public ulong ControlRevision(nint handle) => 1;
        public IReadOnlyList<CameraParameter> ReadParameters(nint handle) =>
            [.. Controls.Select(control => new CameraParameter(control.Key, control.Key, control.Value, control.Value.ToString(), true, []))];
        public void SetParameter(nint handle, string id, ulong value) => Controls[id] = value;
        public SonyLutAvailability ReadLutAvailability(nint handle) => SonyLutAvailability.Ready;
        public void BeginLutUpload(nint handle, string path, int slot) { }
        public SonyLutImportState PollLutUpload(nint handle) => SonyLutImportState.Imported;
        public void RequestBaseLookNames(nint handle) { }
        public SonyLookSnapshot ReadLookSnapshot(nint handle) => default;
        public (SonyLutNameStatus Status, string? Name) ReadBaseLookName(nint handle, uint value) => (SonyLutNameStatus.Found, "Look");
        public (SonyLutNameStatus Status, uint Value) FindBaseLook(nint handle, string name) => (SonyLutNameStatus.Found, 1);
        public (SonyBaseLookState State, bool Mutated) SelectBaseLook(nint handle, uint value, bool request) => (default, false);
    }

    private static async Task<IVideoInputSource> OpenAsync(FakeCamera camera, Func<SonyCameraInfo, SonyConnectionSettings?>? settings = null)
    {
        var provider = new SonyInputProvider([Camera], settings ?? (_ => Settings), camera);
        var descriptor = (await provider.DiscoverAsync()).Single();
        return await provider.CreateAsync(descriptor);
    }

    private static async Task<T> WithinAsync<T>(TaskCompletionSource<T> completion) =>
        await completion.Task.WaitAsync(TimeSpan.FromSeconds(10));

    [Fact]
    public async Task LiveViewJpegArrivesAsBgraFrame()
    {
        using var picture = new Mat(36, 64, MatType.CV_8UC3, new Scalar(200, 40, 10));
        var camera = new FakeCamera { Jpeg = picture.ImEncode(".jpg") };
        await using var source = await OpenAsync(camera);
        var arrived = new TaskCompletionSource<(int Width, int Height, byte Blue, byte Red)>(TaskCreationOptions.RunContinuationsAsynchronously);
        source.FrameArrived += frame =>
        {
            using (frame) arrived.TrySetResult((frame.Width, frame.Height, frame.Pixels[0], frame.Pixels[2]));
        };
        await source.StartAsync();

        var (width, height, blue, red) = await WithinAsync(arrived);

        Assert.Equal((64, 36), (width, height));
        Assert.InRange(blue, 190, 210);
        Assert.InRange(red, 0, 20);
        Assert.Equal("sony", source.Descriptor.ProviderId);
    }

    [Fact]
    public async Task CameraParametersAreReadAndSetThroughTheLiveConnection()
    {
        using var picture = new Mat(8, 8, MatType.CV_8UC3, Scalar.All(128));
        var camera = new FakeCamera { Jpeg = picture.ImEncode(".jpg") };
        await using var source = await OpenAsync(camera);
        var control = Assert.IsAssignableFrom<ICameraControl>(source);
        // Controls need a live connection.
        await Assert.ThrowsAsync<InvalidOperationException>(() => control.ReadParametersAsync());
        var running = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        source.StatusChanged += status => { if (status.State == VideoInputState.Running) running.TrySetResult(true); };
        await source.StartAsync();
        await WithinAsync(running);

        await control.SetParameterAsync("iso", 3200);
        var parameters = await control.ReadParametersAsync();

        Assert.Equal(3200UL, Assert.Single(parameters).Value);
    }

    [Fact]
    public async Task RefusedConnectionFaultsTheSource()
    {
        var camera = new FakeCamera { OpenFailure = new SonyConnectionRejectedException("Authentication failed.") };
        await using var source = await OpenAsync(camera);
        var failed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        source.StatusChanged += status => { if (status.State == VideoInputState.Faulted) failed.TrySetResult(status.Message); };

        await source.StartAsync();

        Assert.Equal("Authentication failed.", await WithinAsync(failed));
    }

    [Fact]
    public async Task CameraWithoutSavedSettingsOrAddressIsRefused()
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() => OpenAsync(new FakeCamera(), _ => null));
        await using var source = await OpenAsync(new FakeCamera(), _ => Settings with { LocalAddress = "0.0.0.0" });
        await Assert.ThrowsAsync<ArgumentException>(() => source.StartAsync());
    }
}

using System.Diagnostics;
using BroadcastMonitor.CommonInputs;
using BroadcastMonitor.Core;
using OpenCvSharp;

namespace BroadcastMonitor.Tests.CommonInputs;

public sealed class MediaInputTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("bm-media-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>Registers the location and opens it the way the program's catalog does.</summary>
    private static Task<IVideoInputSource> OpenAsync(MediaInputProvider provider, string location, bool hasAudio = false)
    {
        var registration = provider.Register(location);
        return provider.CreateAsync(new VideoInputDescriptor(provider.Id, registration.Id, registration.DisplayName, []) { HasAudio = hasAudio });
    }

    private static TaskCompletionSource<T> Completion<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    [Fact]
    public async Task ImageFileIsShownWithItsPixels()
    {
        string path = Path.Combine(folder, "still.png");
        using (var image = new Mat(20, 30, MatType.CV_8UC3, new Scalar(10, 120, 250))) Cv2.ImWrite(path, image);
        await using var source = await OpenAsync(new MediaInputProvider(), path);
        var arrived = Completion<(int Width, int Height, byte[] Pixel)>();
        source.FrameArrived += frame => { using (frame) arrived.TrySetResult((frame.Width, frame.Height, frame.Pixels[..4].ToArray())); };

        await source.StartAsync();
        var (width, height, pixel) = await arrived.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal((30, 20), (width, height));
        Assert.Equal(new byte[] { 10, 120, 250, 255 }, pixel);
    }

    [Fact]
    public async Task VideoFilePlaysAndLoops()
    {
        string path = Path.Combine(folder, "clip.avi");
        using (var writer = new VideoWriter(path, FourCC.MJPG, 20, new Size(32, 24)))
            for (int index = 0; index < 10; index++)
            {
                using var picture = new Mat(24, 32, MatType.CV_8UC3, Scalar.All(index * 20));
                writer.Write(picture);
            }
        await using var source = await OpenAsync(new MediaInputProvider(), path);
        int frames = 0;
        source.FrameArrived += frame => { Interlocked.Increment(ref frames); frame.Dispose(); };

        await source.StartAsync();
        var playback = Assert.IsAssignableFrom<IVideoPlayback>(source);
        var clock = Stopwatch.StartNew();
        while (playback.PlaybackState.RestartVersion == 0 && clock.Elapsed < TimeSpan.FromSeconds(20)) await Task.Delay(50);

        Assert.True(playback.PlaybackState.RestartVersion > 0, source.Status.Message);
        Assert.True(Volatile.Read(ref frames) > 10);
        Assert.Equal(TimeSpan.FromSeconds(0.5), playback.PlaybackState.Duration);
    }

    [Fact]
    public async Task MissingFileFailsTheSource()
    {
        await using var source = await OpenAsync(new MediaInputProvider(), Path.Combine(folder, "gone.mp4"));
        var failed = Completion<string>();
        source.StatusChanged += status => { if (status.State == VideoInputState.Failed) failed.TrySetResult(status.Message); };

        await source.StartAsync();

        Assert.Contains("could not be opened", await failed.Task.WaitAsync(TimeSpan.FromSeconds(20)));
    }

    [Theory]
    [InlineData("omt://user:password@host:6400")]
    [InlineData("omt://host")]
    [InlineData("rtsp://")]
    public void UnusableNetworkAddressesAreRefused(string location) =>
        Assert.Throws<ArgumentException>(() => new MediaInputProvider().Register(location));
}

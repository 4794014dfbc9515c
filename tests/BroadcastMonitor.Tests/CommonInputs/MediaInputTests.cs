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

    /// <summary>A 2×2 red PNG tagged with a matrix profile of sRGB primaries and linear curves.</summary>
    private static byte[] LinearSrgbRedPng()
    {
        static byte[] Be(int value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];
        static byte[] Xyz(double x, double y, double z) => [.. "XYZ "u8, 0, 0, 0, 0, .. Be((int)Math.Round(x * 65536)), .. Be((int)Math.Round(y * 65536)), .. Be((int)Math.Round(z * 65536))];
        byte[] curve = [.. "curv"u8, 0, 0, 0, 0, 0, 0, 0, 0];
        (string Tag, byte[] Body)[] tags = [("rXYZ", Xyz(0.4360747, 0.2225045, 0.0139322)), ("gXYZ", Xyz(0.3850649, 0.7168786, 0.0971045)),
            ("bXYZ", Xyz(0.1430804, 0.0606169, 0.7141733)), ("rTRC", curve), ("gTRC", curve), ("bTRC", curve)];
        var header = new byte[128];
        "RGB XYZ "u8.CopyTo(header.AsSpan(16));
        List<byte> table = [.. Be(tags.Length)], bodies = [];
        foreach (var (tag, body) in tags)
        {
            table.AddRange([.. System.Text.Encoding.ASCII.GetBytes(tag), .. Be(132 + 12 * tags.Length + bodies.Count), .. Be(body.Length)]);
            bodies.AddRange(body);
        }
        using var compressed = new MemoryStream();
        using (var zlib = new System.IO.Compression.ZLibStream(compressed, System.IO.Compression.CompressionLevel.Optimal, true)) zlib.Write([.. header, .. table, .. bodies]);
        using var image = new Mat(2, 2, MatType.CV_8UC3, new Scalar(0, 0, 255));
        byte[] png = image.ImEncode(".png");
        // The iCCP chunk goes right after IHDR (8-byte signature + 25-byte chunk).
        byte[] typeAndData = [.. "iCCPtest"u8, 0, 0, .. compressed.ToArray()];
        uint crc = uint.MaxValue;
        foreach (byte value in typeAndData)
        {
            crc ^= value;
            for (int bit = 0; bit < 8; bit++) crc = (crc >> 1) ^ ((crc & 1) != 0 ? 0xEDB88320u : 0);
        }
        return [.. png[..33], .. Be(typeAndData.Length - 4), .. typeAndData, .. Be((int)~crc), .. png[33..]];
    }

    [Fact]
    public async Task EmbeddedProfileIsConvertedToDisplayP3()
    {
        string path = Path.Combine(folder, "tagged.png");
        File.WriteAllBytes(path, LinearSrgbRedPng());
        await using var source = await OpenAsync(new MediaInputProvider(), path);
        var arrived = Completion<(VideoColorSpace, byte[])>();
        source.FrameArrived += frame => { using (frame) arrived.TrySetResult((frame.ColorSpace, frame.Pixels[..4].ToArray())); };

        await source.StartAsync();

        // Linear sRGB red is (0.82, 0.03, 0.02) in linear Display P3, which the sRGB curve encodes as 234, 51, 35.
        var (colorSpace, pixel) = await arrived.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(VideoColorSpace.DisplayP3, colorSpace);
        Assert.Equal(new byte[] { 35, 51, 234, 255 }, pixel);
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

    /// <summary>Makes a 320×240 clip with FFmpeg from the given input and encoding arguments.</summary>
    private string Clip(string name, params string[] arguments)
    {
        string path = Path.Combine(folder, name);
        using (var make = Process.Start("/usr/bin/ffmpeg", ["-v", "error", "-f", "lavfi", .. arguments, "-c:v", "ffv1", path])) make.WaitForExit();
        return path;
    }

    private static FfmpegFileVideoReader PipeReader(string path, VideoPixelFormat format, VideoCodeRange range, CancellationToken token = default) =>
        new("/usr/bin/ffmpeg", path, 320, 240, 30, 1, TimeSpan.Zero, token, format, VideoAlphaMode.Opaque, VideoColorSpace.Rec709,
            VideoTransferFunction.Sdr, null, range, 1, 1, null);

    [Fact]
    public async Task CancelledPipeReadIsACancellationNotTheEndOfTheFile()
    {
        string path = Clip("clip.mkv", "-i", "testsrc=size=320x240:rate=30", "-frames:v", "30");
        using var stop = new CancellationTokenSource();
        using var reader = PipeReader(path, VideoPixelFormat.Bgra8, VideoCodeRange.Unknown, stop.Token);

        // Cancelling kills FFmpeg: a 300 KB frame cannot be whole in the pipe, so the read is cut short.
        await stop.CancelAsync();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => reader.ReadAsync(1, TimeSpan.Zero));
    }

    [Fact]
    public async Task PipeKeepsEachFrameOfAVariableRateFile()
    {
        // 30 frames: 20 at a tenth of a second, then 10 at a thirtieth.
        string path = Clip("variable.mkv", "-i", "testsrc=size=320x240:rate=30", "-frames:v", "30",
            "-vf", "setpts='if(lt(N,20),N*3,60+(N-20))'", "-fps_mode", "passthrough", "-pix_fmt", "yuv422p10le");
        using var reader = PipeReader(path, VideoPixelFormat.Bgra8, VideoCodeRange.Unknown);
        int frames = 0;
        while (await reader.ReadAsync(frames + 1, TimeSpan.Zero) is { } frame) { frame.Dispose(); frames++; }

        Assert.Equal(30, frames);
    }

    [Fact]
    public async Task PipeKeepsFullRangeYuvCodes()
    {
        string path = Clip("full.mkv", "-i", "color=black:size=320x240", "-frames:v", "1", "-vf", "format=yuv420p10le,geq=lum=1020:cb=512:cr=512",
            "-color_range", "pc", "-colorspace", "bt709");
        using var reader = PipeReader(path, VideoPixelFormat.V210, VideoCodeRange.Full);
        using var frame = await reader.ReadAsync(1, TimeSpan.Zero);

        // v210's first word holds Cb0, Y0 and Cr0; limited-range white would be 940.
        Assert.Equal(1020u, System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(frame!.Pixels) >> 10 & 1023);
    }

    [Fact]
    public async Task MissingFileFaultsTheSource()
    {
        await using var source = await OpenAsync(new MediaInputProvider(), Path.Combine(folder, "gone.mp4"));
        var failed = Completion<string>();
        source.StatusChanged += status => { if (status.State == VideoInputState.Faulted) failed.TrySetResult(status.Message); };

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

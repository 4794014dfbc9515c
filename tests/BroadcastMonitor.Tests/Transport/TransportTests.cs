using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using BroadcastMonitor.PluginBridge;
using Zenvarex.Transport;

namespace BroadcastMonitor.Tests.Transport;

public class TransportTests
{
    internal static TrackDescriptor Video(VideoFormat format, Guid? id = null) => new()
    {
        TrackId = id ?? Guid.NewGuid(), Name = "Picture", Kind = TrackKind.Video, ClockId = Guid.NewGuid(), ClockEpoch = Guid.NewGuid(), Video = format,
    };

    internal static TransportSource Publish(Guid id, params TrackDescriptor[] tracks) => new(id, "Test source", "zenvarex.tests", "Tests", tracks);

    internal static byte[] Opaque(VideoFormat format)
    {
        var pixels = new byte[format.PayloadBytes];
        for (var i = 0; i < pixels.Length; i++) pixels[i] = (byte)(i % 4 == 3 ? 255 : i);
        return pixels;
    }

    internal static async Task<T> UntilAsync<T>(Func<T?> probe) where T : class
    {
        for (var attempt = 0; attempt < 1000; attempt++) { if (probe() is { } value) return value; await Task.Delay(20); }
        throw new TimeoutException();
    }

    static SourceDescriptor Discover(Guid id) => TransportDiscovery.GetSources().Single(source => source.SourceId == id);

    [Fact]
    public async Task PublishedSourceIsDiscoveredDescribedAndWithdrawn()
    {
        var id = Guid.NewGuid();
        var track = Video(VideoFormat.Bgra(4, 2));
        await using (var source = Publish(id, track))
        {
            var found = Discover(id);
            Assert.True(found.IsAvailable);
            var described = await TransportSubscription.DescribeAsync(found);
            Assert.Equal(("Test source", 1L, SourceState.Ready), (described.Name, described.Revision, described.State));
            Assert.Equal(track, described.Tracks.Single());
        }
        Assert.DoesNotContain(TransportDiscovery.GetSources(), source => source.SourceId == id);
    }

    [Fact]
    public async Task SecondPublisherOfOneIdIsRefusedUntilTheFirstCloses()
    {
        var id = Guid.NewGuid();
        var first = Publish(id, Video(VideoFormat.Bgra(2, 1)));
        var refused = Assert.Throws<TransportException>(() => Publish(id, Video(VideoFormat.Bgra(2, 1))));
        Assert.Equal("identityCollision", refused.Code);
        await first.DisposeAsync();
        await using var second = Publish(id, Video(VideoFormat.Bgra(2, 1)));
        Assert.Equal(second.Descriptor.InstanceId, Discover(id).InstanceId);
    }

    [Fact]
    public async Task SubscriberReadsPublishedVideoAndAudio()
    {
        var video = Video(VideoFormat.Bgra(4, 2));
        var audio = new TrackDescriptor { TrackId = Guid.NewGuid(), Name = "Audio", Kind = TrackKind.Audio, ClockId = video.ClockId, ClockEpoch = video.ClockEpoch, Audio = new() };
        var id = Guid.NewGuid();
        await using var source = Publish(id, video, audio);
        Assert.Equal(0, source.PublishVideo(video.TrackId, Opaque(video.Video!), 1));
        await using var subscription = await TransportSubscription.ConnectAsync(Discover(id));
        Assert.Equal((1, 1), (source.SubscriberCount, source.VideoSubscriberCount));

        var pixels = Opaque(video.Video!);
        Assert.Equal(1, source.PublishVideo(video.TrackId, pixels, 100, 5));
        var frame = Assert.Single(subscription.ReadAvailable(video.TrackId));
        Assert.Equal(pixels, frame.Payload);
        Assert.Equal((2UL, 100L, 5L, video.Video), (frame.Sequence, frame.TimestampQpc, frame.DurationQpc, frame.Video));

        float[] samples = [.. Enumerable.Range(0, 960).Select(i => i / 1000f)];
        source.PublishAudio(audio.TrackId, samples, 200);
        source.PublishAudio(audio.TrackId, samples.AsSpan(0, 20), 300);
        var packets = subscription.ReadAvailable(audio.TrackId);
        Assert.Equal([(0UL, 480, true), (480UL, 10, false)], packets.Select(packet => (packet.SampleIndex, packet.FrameCount, packet.Discontinuity)));
        Assert.Equal(samples, MemoryMarshal.Cast<byte, float>(packets[0].Payload).ToArray());
    }

    [Fact]
    public async Task ReconfiguredTrackReachesTheSubscriberAsANewGeneration()
    {
        var id = Guid.NewGuid();
        var track = Video(VideoFormat.Bgra(4, 2));
        await using var source = Publish(id, track);
        await using var subscription = await TransportSubscription.ConnectAsync(Discover(id));
        source.PublishVideo(track.TrackId, Opaque(track.Video!), 1);
        var before = Assert.Single(subscription.ReadAvailable(track.TrackId)).GenerationId;

        var wider = track with { Video = VideoFormat.Bgra(8, 2) };
        await source.ReconfigureAsync(wider);
        await UntilAsync(() => subscription.Tracks.Single().Video!.Width == 8 ? subscription : null);
        source.PublishVideo(track.TrackId, Opaque(wider.Video!), 2);
        var after = Assert.Single(subscription.ReadAvailable(track.TrackId));
        Assert.Equal((8, 1UL, true), (after.Video!.Width, after.Sequence, after.Discontinuity));
        Assert.NotEqual(before, after.GenerationId);
        Assert.Equal(2, source.Descriptor.Revision);
    }

    [Fact]
    public async Task PausedSourceSendsNothingUntilItRunsAgain()
    {
        var id = Guid.NewGuid();
        var track = Video(VideoFormat.Bgra(2, 1));
        await using var source = Publish(id, track);
        await using var subscription = await TransportSubscription.ConnectAsync(Discover(id));
        await source.UpdateStatusAsync("Paused source", SourceState.Paused);
        Assert.Equal(0, source.PublishVideo(track.TrackId, Opaque(track.Video!), 1));
        await UntilAsync(() => subscription.Descriptor.State == SourceState.Paused ? subscription : null);
        await source.UpdateStatusAsync("Running source", SourceState.Running);
        Assert.Equal(1, source.PublishVideo(track.TrackId, Opaque(track.Video!), 2));
        Assert.Equal("Running source", Discover(id).Name);
    }

    [Fact]
    public async Task FloatVideoIsConvertedForAReceiverOfTenBitRgb()
    {
        var id = Guid.NewGuid();
        var track = Video(VideoFormat.BgraFloat(1, 1));
        await using var source = Publish(id, track);
        var capabilities = new ReceiverCapabilities { PixelFormats = [4] };
        var result = capabilities.Evaluate(Discover(id), track);
        Assert.Equal(CompatibilityStatus.CompatibleWithConversion, result.Status);
        Assert.True(result.ZenvarexConversionCost!.MayClipExcursions);
        await using var subscription = await TransportSubscription.ConnectAsync(Discover(id), capabilities: capabilities);

        // B, G, R, A: blue below 0 and red above 1 clip; green 0.5 becomes 512 of 1023.
        source.PublishVideo(track.TrackId, MemoryMarshal.AsBytes<float>([-0.25f, 0.5f, 1.5f, 1f]), 1);
        var packet = Assert.Single(subscription.ReadAvailable(track.TrackId));
        Assert.Equal((4u, AlphaMode.None), (packet.Video!.PixelFormat, packet.Video.Alpha));
        Assert.Equal(1023u << 20 | 512u << 10, BinaryPrimitives.ReadUInt32BigEndian(packet.Payload));
    }

    [Fact]
    public void UyvyConvertsToV210AndBackWithoutLoss()
    {
        var uyvy = VideoFormat.Uyvy(6, 1);
        Assert.True(VideoFormatConverter.TryGetFormat(uyvy, 3, out var v210));
        byte[] pixels = [128, 16, 129, 235, 100, 50, 200, 60, 90, 70, 160, 80];
        var packed = VideoFormatConverter.Convert(pixels, uyvy, v210);
        Assert.Equal(v210.PayloadBytes, packed.Length);
        // The first word holds Cb0, Y0 and Cr0 as 10-bit values.
        Assert.Equal(128u << 2 | 16u << 12 | 129u << 22, BinaryPrimitives.ReadUInt32LittleEndian(packed));
        Assert.Equal(pixels, VideoFormatConverter.Convert(packed, v210, uyvy));
        Assert.False(VideoConversionCosts.GetOptions(uyvy).Single(cost => cost.Destination == v210).MayLosePrecision);
        Assert.False(VideoFormatConverter.TryGetFormat(uyvy, 1, out _));
    }

    [Fact]
    public void SixteenBitRgbTakes32768AsWhite()
    {
        var wide = VideoFormat.Packed(8, 1, 1);
        Assert.True(VideoFormatConverter.TryGetFormat(wide, 1, out var bgra));
        Assert.Equal(new byte[] { 255, 255, 255, 255 }, VideoFormatConverter.Convert(MemoryMarshal.AsBytes<ushort>([32768, 32768, 32768, 32768]).ToArray(), wide, bgra));
        Assert.True(VideoFormatConverter.TryGetFormat(VideoFormat.BgraFloat(1, 1), 8, out wide));
        var white = VideoFormatConverter.Convert(MemoryMarshal.AsBytes<float>([1f, 1f, 1f, 1f]).ToArray(), VideoFormat.BgraFloat(1, 1), wide);
        Assert.Equal(new ushort[] { 32768, 32768, 32768, 32768 }, MemoryMarshal.Cast<byte, ushort>(white).ToArray());
    }

    [Fact]
    public async Task ReceiverInAnotherUnixSessionGetsFrames()
    {
        // The plug-in bridge's probe runs under setsid, in a session of its own, and subscribes for 15 seconds.
        var track = Video(VideoFormat.BgraFloat(2, 1), BridgeServer.VideoId);
        var id = Guid.NewGuid();
        await using var source = new TransportSource(id, "Other session", "zenvarex.resolve.prototype", "Tests", [track]);
        var start = new ProcessStartInfo("setsid", ["--wait", "dotnet", typeof(BridgeServer).Assembly.Location, "--resolve-probe", id.ToString()])
            { RedirectStandardOutput = true, RedirectStandardError = true };
        using var probe = Process.Start(start)!;
        var output = probe.StandardOutput.ReadToEndAsync();
        var errors = probe.StandardError.ReadToEndAsync();
        for (long frame = 1; !probe.HasExited; frame++)
        {
            source.PublishVideo(track.TrackId, MemoryMarshal.AsBytes<float>([0.25f, 0.5f, 0.75f, 1f, 1f, 0.5f, 0f, 1f]).ToArray(), frame);
            await Task.Delay(40);
        }
        Assert.True(probe.ExitCode == 0, await errors);
        Assert.Contains("Received", await output);
    }

    [Fact]
    public async Task ReceiverThatCannotTakeTheFormatIsRefused()
    {
        var id = Guid.NewGuid();
        await using var source = Publish(id, Video(VideoFormat.Bgra(2, 1)));
        var refused = await Assert.ThrowsAsync<TransportException>(() => TransportSubscription.ConnectAsync(Discover(id), capabilities: new() { PixelFormats = [2] }));
        Assert.Equal("unsupportedFormat", refused.Code);
        Assert.Equal(0, source.SubscriberCount);
    }

    [Fact]
    public async Task OpaqueVideoWithTransparentPixelsIsRefused()
    {
        var track = Video(VideoFormat.Bgra(2, 1));
        await using var source = Publish(Guid.NewGuid(), track);
        Assert.Throws<ArgumentException>(() => source.PublishVideo(track.TrackId, new byte[8], 1));
    }

    [Fact]
    public async Task PublisherAnswersAnUnknownProtocolVersionWithAnError()
    {
        var id = Guid.NewGuid();
        await using var source = Publish(id, Video(VideoFormat.Bgra(2, 1)));
        using var pipe = new NamedPipeClientStream(".", Discover(id).ControlEndpoint, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(5000);
        var hello = JsonSerializer.SerializeToUtf8Bytes(new { type = "Hello", requestId = Guid.NewGuid(), body = new { major = 2, minor = 0, requiredFeatures = Array.Empty<string>(), qpcFrequency = TransportClock.Frequency } });
        await pipe.WriteAsync(BitConverter.GetBytes(hello.Length).Concat(hello).ToArray());
        var length = new byte[4];
        await pipe.ReadExactlyAsync(length);
        var reply = new byte[BinaryPrimitives.ReadInt32LittleEndian(length)];
        await pipe.ReadExactlyAsync(reply);
        using var json = JsonDocument.Parse(reply);
        Assert.Equal("Error", json.RootElement.GetProperty("type").GetString());
        Assert.Equal("versionMismatch", json.RootElement.GetProperty("body").GetProperty("code").GetString());
        Assert.Null(source.BackgroundError);
    }

    [Fact]
    public async Task DiscoveryDropsEntriesOfExitedPublishersAndFlagsSilentOnes()
    {
        var id = Guid.NewGuid();
        await using var source = Publish(id, Video(VideoFormat.Bgra(2, 1)));
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZENVAREX", "Transport", "Sources");
        var entry = Discover(id) with { SourceId = Guid.NewGuid(), HeartbeatQpc = TransportClock.Timestamp - 10 * TransportClock.Frequency };
        var silent = Path.Combine(folder, $"{entry.SourceId:N}.{entry.InstanceId:N}.json");
        var exited = Path.Combine(folder, $"{Guid.NewGuid():N}.{entry.InstanceId:N}.json");
        File.WriteAllText(silent, JsonSerializer.Serialize(entry, JsonSerializerOptions.Web));
        File.WriteAllText(exited, JsonSerializer.Serialize(entry with { SourceId = Guid.NewGuid(), ProcessId = int.MaxValue }, JsonSerializerOptions.Web));
        try
        {
            Assert.False(TransportDiscovery.GetSources().Single(source => source.SourceId == entry.SourceId).IsAvailable);
            Assert.False(File.Exists(exited));
        }
        finally { File.Delete(silent); File.Delete(exited); }
    }
}

using BroadcastMonitor.Core;
using BroadcastMonitor.Transport;
using Zenvarex.Transport;

namespace BroadcastMonitor.Tests.Transport;

public class ZenvarexProviderTests
{
    [Fact]
    public async Task InputProviderDiscoversAPublishedSourceAndReceivesItsFrames()
    {
        var id = Guid.NewGuid();
        var track = TransportTests.Video(VideoFormat.Bgra(4, 2) with { Primaries = "rec709", Transfer = "rec709" });
        await using var source = TransportTests.Publish(id, track);
        var provider = new ZenvarexInputProvider();
        var input = (await provider.DiscoverAsync()).Single(input => input.DeviceId == $"{id:N}/{track.TrackId:N}");
        Assert.True(input.IsCompatible);

        await using var receiver = await provider.CreateAsync(input);
        var arrived = new TaskCompletionSource<(int Width, VideoPixelFormat Format, byte[] Pixels)>(TaskCreationOptions.RunContinuationsAsynchronously);
        receiver.FrameArrived += frame => { arrived.TrySetResult((frame.Width, frame.PixelFormat, frame.Pixels.ToArray())); frame.Dispose(); };
        await receiver.StartAsync();
        await TransportTests.UntilAsync(() => source.VideoSubscriberCount == 1 ? source : null);
        var pixels = TransportTests.Opaque(track.Video!);
        source.PublishVideo(track.TrackId, pixels, 1);
        var (width, format, received) = await arrived.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal((4, VideoPixelFormat.Bgra8), (width, format));
        Assert.Equal(pixels, received);
        Assert.Equal(VideoInputState.Running, receiver.Status.State);
    }

    [Fact]
    public async Task InputProviderRemapsStraightAlphaSrgbWithoutDividingByAlpha()
    {
        var id = Guid.NewGuid();
        var track = TransportTests.Video(VideoFormat.Bgra(1, 1) with { Transfer = "srgb", Alpha = AlphaMode.Straight });
        await using var source = TransportTests.Publish(id, track);
        var provider = new ZenvarexInputProvider();
        await using var receiver = await provider.CreateAsync((await provider.DiscoverAsync()).Single(input => input.DeviceId == $"{id:N}/{track.TrackId:N}"));
        var arrived = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        receiver.FrameArrived += frame => { arrived.TrySetResult(frame.Pixels.ToArray()); frame.Dispose(); };
        await receiver.StartAsync();
        await TransportTests.UntilAsync(() => source.VideoSubscriberCount == 1 ? source : null);
        source.PublishVideo(track.TrackId, [64, 64, 64, 128], 1);
        // sRGB code 64 is Rec.709 code 48 whatever the straight alpha beside it.
        Assert.Equal([48, 48, 48, 128], await arrived.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task InputProviderTakesUyvyAndRefusesArgb()
    {
        var uyvy = TransportTests.Video(VideoFormat.Uyvy(4, 2));
        var argb = TransportTests.Video(VideoFormat.Packed((uint)VideoFormatId.Argb8, 4, 2));
        Guid first = Guid.NewGuid(), second = Guid.NewGuid();
        await using var yuvSource = TransportTests.Publish(first, uyvy);
        await using var argbSource = TransportTests.Publish(second, argb);
        var inputs = await new ZenvarexInputProvider().DiscoverAsync();
        Assert.True(inputs.Single(input => input.DeviceId.StartsWith($"{first:N}/")).IsCompatible);
        Assert.False(inputs.Single(input => input.DeviceId.StartsWith($"{second:N}/")).IsCompatible);
    }

    [Fact]
    public async Task OutputRoutedBackIntoItsOwnInputIsRefused()
    {
        Guid upstream = Guid.NewGuid(), output = Guid.NewGuid();
        var track = TransportTests.Video(VideoFormat.Bgra(2, 1));
        await using var source = TransportTests.Publish(upstream, track);
        source.UpdateDependencies([output]);
        string[] inputs = [$"zenvarex:{upstream:N}/{track.TrackId:N}", "test:bars"];
        Assert.Equal([upstream], ZenvarexRouting.SourceIds(inputs));
        var loop = Assert.Throws<TransportException>(() => ZenvarexRouting.Validate($"zenvarex:{output}", inputs));
        Assert.Equal("feedbackLoop", loop.Code);
        ZenvarexRouting.Validate($"zenvarex:{Guid.NewGuid()}", inputs);
    }

    [Fact]
    public async Task OutputProviderPublishesAConfiguredOutput()
    {
        var id = Guid.NewGuid();
        var provider = new ZenvarexOutputProvider(() => [($"zenvarex:{id}", "Program")]);
        var destination = provider.Discover().Single(output => output.DeviceId == id.ToString("N"));
        using var output = provider.Open(destination, ZenvarexOutputProvider.Modes[0], "Program", true);
        var published = TransportDiscovery.GetSources().Single(source => source.SourceId == id);
        Assert.Equal(("Program", 2), (published.Name, published.Tracks.Length));
        await using var subscription = await TransportSubscription.ConnectAsync(published);
        output.SendAudio(new float[1920 * 2]);
        Assert.Equal([960, 960], subscription.ReadAvailable(ZenvarexOutputProvider.AudioTrackId).Select(packet => packet.FrameCount));
        Assert.Throws<ArgumentException>(() => ZenvarexOutputProvider.Describe("zenvarex:not-a-guid", "Bad"));
    }
}

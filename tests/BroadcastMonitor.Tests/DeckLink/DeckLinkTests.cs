using System.Runtime.InteropServices;
using BroadcastMonitor.Core;
using BroadcastMonitor.DeckLink;
using DeckLinkAPI;

namespace BroadcastMonitor.Tests.DeckLink;

public class DeckLinkTests
{
    private const int Mode1080p5994 = 0x48703539;
    private static readonly VideoInputDescriptor Descriptor = new("decklink", "00000000000000AB", "DeckLink Test",
        [new("1215313200", "1080p25", 1920, 1080, 1, 25), new(Mode1080p5994.ToString(), "1080p59.94", 1920, 1080, 1001, 60000)])
    { HasAudio = true, VideoConnections = DeckLinkCaptureSettings.Connections(3) };

    private static async Task Until(Func<bool> condition)
    {
        for (var attempt = 0; attempt < 1000 && !condition(); attempt++) await Task.Delay(20);
        Assert.True(condition());
    }

    [Fact]
    public async Task CaptureCopiesPictureTimecodeCaptionsAndAudioThroughTheReconnectingSource()
    {
        var card = new FakeDeckLink();
        await using var source = new ReconnectingDeckLinkSource(Descriptor, () => new DeckLinkInputSource(Descriptor, card, card));
        VideoFrame? picture = null;
        AudioPacket? sound = null;
        source.FrameArrived += frame => picture = frame;
        ((IAudioInputSource)source).AudioArrived += packet => sound = packet;

        await source.StartAsync();
        Assert.StartsWith("Capturing 1080p59.94 · 10-bit · format detection on · audio 32-bit/16 ch", source.Status.Message);
        Assert.Contains($"video {Mode1080p5994} bmdFormat10BitYUV bmdVideoInputEnableFormatDetection", card.Calls);
        Assert.Equal(0x4101, card.Configuration[_BMDDeckLinkConfigurationID.bmdDeckLinkConfigHANCInputFilter1]);

        using (var native = new FakeFrame())
        using (var audio = new FakeAudio())
            card.Callback!.VideoInputFrameArrived(native, audio);

        using (picture)
        {
            Assert.NotNull(picture);
            Assert.Equal((12, 2, VideoPixelFormat.V210, true), (picture.Width, picture.Height, picture.PixelFormat, picture.HasSignal));
            Assert.Equal(Enumerable.Range(0, 64).Select(i => (byte)(i * 3)), picture.Pixels[..64].ToArray());
            Assert.Equal((VideoColorSpace.Rec709, 59.94, TimeSpan.FromSeconds(2)), (picture.ColorSpace, Math.Round(picture.FramesPerSecond, 2), picture.SynchronizationTimestamp));
            var ancillary = picture.AncillaryData!;
            var timecode = Assert.Single(ancillary.Timecodes);
            Assert.Equal((VideoTimecodeSource.Rp188Ltc, (byte)10, (byte)12, VideoTimecodeFlags.DropFrame), (timecode.Source, timecode.Hours, timecode.Frames, timecode.Flags));
            Assert.Equal(FakeFrame.Caption, Assert.Single(ancillary.Captions).Payload.ToArray());
            Assert.Equal((byte)0x61, Assert.Single(ancillary.Packets).Did);
            Assert.Equal("Read from each frame", ancillary.SignalMetadata!.VancCapture);
            Assert.StartsWith("ST 352 HANC filter requested", ancillary.SignalMetadata.HancCapture);
        }
        Assert.NotNull(sound);
        Assert.Equal((16, 2, 0.5, -0.5), (sound.Channels, sound.FrameCount, sound.Samples[0], sound.Samples[16]));

        await source.StopAsync();
        Assert.Equal(["stop", "callback off", "disable video", "disable audio"], card.Calls.TakeLast(5).Where(call => !call.StartsWith("set")));
        Assert.Equal(0, card.Configuration[_BMDDeckLinkConfigurationID.bmdDeckLinkConfigHANCInputFilter1]);
    }

    [Fact]
    public async Task ADetectedFormatChangeRestartsTheStreamsAndLostSignalPublishesNothingAtFirst()
    {
        var card = new FakeDeckLink();
        await using var source = new DeckLinkInputSource(Descriptor, card, card);
        var frames = 0;
        source.FrameArrived += frame => { frames++; frame.Dispose(); };
        await source.StartAsync();

        card.Callback!.VideoInputFormatChanged(_BMDVideoInputFormatChangedEvents.bmdVideoInputDisplayModeChanged, new FakeDisplayMode((_BMDDisplayMode)0x68703530),
            _BMDDetectedVideoInputFormatFlags.bmdDetectedVideoInputRGB444 | _BMDDetectedVideoInputFormatFlags.bmdDetectedVideoInput8BitDepth);
        await Until(() => source.Status.Message.StartsWith("Input format changed; capture restarted · bmdFormat8BitBGRA"));
        Assert.Equal(["pause", $"video {0x68703530} bmdFormat8BitBGRA bmdVideoInputEnableFormatDetection", "flush", "start"], card.Calls.TakeLast(4));

        using (var dark = new FakeFrame { Flags = _BMDFrameFlags.bmdFrameHasNoInputSource }) card.Callback.VideoInputFrameArrived(dark, null);
        Assert.Equal((VideoInputState.NoSignal, 0), (source.Status.State, frames));
        using (var lit = new FakeFrame()) card.Callback.VideoInputFrameArrived(lit, null);
        Assert.Equal((VideoInputState.Running, 1), (source.Status.State, frames));
    }

    [Fact]
    public async Task AFailedStartPutsTheInputConnectionBackAndBadSettingsAreRefused()
    {
        var card = new FakeDeckLink { Accepts = _ => false };
        await using var source = new DeckLinkInputSource(Descriptor, card, card);
        await Assert.ThrowsAsync<ArgumentException>(() => source.ApplySettingsAsync(new Dictionary<string, string> { ["audioBits"] = "24" }));
        await source.ApplySettingsAsync(new Dictionary<string, string> { ["connection"] = "hdmi", ["format"] = "1215313200" });

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => source.StartAsync());

        Assert.Contains("Could not start DeckLink Test: format not supported", error.Message);
        Assert.Equal(["set 7669636E 2", "set 7669636E 1"], card.Calls.Where(call => call.StartsWith("set 7669636E")));
        Assert.Equal(1, card.Configuration[FakeDeckLink.InputConnection]);
        Assert.Equal(["video 1215313200 bmdFormat10BitYUV bmdVideoInputFlagDefault", "disable video", "video 1215313200 bmdFormat8BitYUV bmdVideoInputFlagDefault"],
            card.Calls.Where(call => call.Contains("video")).Take(3));
        Assert.Contains("callback off", card.Calls);
    }

    private sealed class ManualClock : TimeProvider
    {
        public long Now { get; set; }
        public override long GetTimestamp() => Now;
        public override long TimestampFrequency => 1000;
    }

    private sealed class QuietSource(VideoInputDescriptor descriptor) : IVideoInputSource
    {
        public VideoInputDescriptor Descriptor => descriptor;
        public VideoInputStatus Status { get; private set; } = new(VideoInputState.Stopped, "Stopped");
        public bool Disposed { get; private set; }
        public event Action<VideoFrame>? FrameArrived { add { } remove { } }
        public event Action<VideoInputStatus>? StatusChanged;
        public Task StartAsync(CancellationToken cancellationToken = default) { Status = new(VideoInputState.Running, "Running"); StatusChanged?.Invoke(Status); return Task.CompletedTask; }
        public Task StopAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public ValueTask DisposeAsync() { Disposed = true; return default; }
    }

    [Fact]
    public async Task ASilentDeviceIsReopenedAfterSixSecondsAndAFailedReopenKeepsRetrying()
    {
        var clock = new ManualClock();
        var opened = new List<QuietSource>();
        var unplugged = false;
        await using var source = new ReconnectingDeckLinkSource(Descriptor,
            () => { if (unplugged) throw new InvalidOperationException("unplugged"); opened.Add(new(Descriptor)); return opened[^1]; }, clock);
        var states = new List<VideoInputState>();
        source.StatusChanged += status => states.Add(status.State);
        await source.StartAsync();

        clock.Now += 5_000;
        await source.RecoverAsync();
        Assert.Single(opened);
        clock.Now += 2_000;
        await source.RecoverAsync();
        Assert.Equal((2, true, false), (opened.Count, opened[0].Disposed, opened[1].Disposed));
        Assert.Equal([VideoInputState.Running, VideoInputState.Starting, VideoInputState.Running], states.Where((state, i) => i == 0 || state != states[i - 1]));

        unplugged = true;
        clock.Now += 7_000;
        await source.RecoverAsync();
        Assert.Equal(("Waiting for 'DeckLink Test' to reconnect: unplugged", true), (source.Status.Message, opened[1].Disposed));
        unplugged = false;
        await source.RecoverAsync();
        Assert.Equal((3, VideoInputState.Running), (opened.Count, source.Status.State));
    }

    [Fact]
    public async Task TheRuntimeCheckGatesDiscoveryAndThisMachineHasNoDesktopVideo()
    {
        Assert.Equal((DeckLinkRuntimeState.Compatible, "Blackmagic Desktop Video 14.4 detected"), Check((14L << 24) | (4L << 16)));
        var outdated = DeckLinkRuntime.Check(() => (14L << 24) | (3L << 16) | (1L << 8));
        Assert.Equal(DeckLinkRuntimeState.Outdated, outdated.State);
        Assert.StartsWith("Blackmagic Desktop Video 14.3.1 is too old", outdated.Message);
        Assert.Equal(DeckLinkRuntimeState.Unknown, Check(0).Item1);
        Assert.Equal(DeckLinkRuntimeState.NotInstalled, DeckLinkRuntime.Check(() => throw new COMException("", unchecked((int)0x80040154))).State);

        var old = new DeckLinkInputProvider(() => outdated, _ => throw new InvalidOperationException("not reached"));
        var upgrade = Assert.Single(await old.DiscoverAsync());
        Assert.False(upgrade.IsCompatible);
        await Assert.ThrowsAsync<NotSupportedException>(() => old.CreateAsync(upgrade));

        var installed = new DeckLinkInputProvider();
        Assert.Empty(await installed.DiscoverAsync());
        Assert.StartsWith("Blackmagic Desktop Video is not installed", installed.DiscoveryStatus);
        Assert.Empty(new DeckLinkOutputProvider().Discover());

        static (DeckLinkRuntimeState, string) Check(long version) { var status = DeckLinkRuntime.Check(() => version); return (status.State, status.Message); }
    }

    [Fact]
    public void TheHancFilterTakesOneFreeSlotAndGivesBackOnlyItsOwnValue()
    {
        var card = new FakeDeckLink();
        card.Configuration[_BMDDeckLinkConfigurationID.bmdDeckLinkConfigHANCInputFilter1] = 0x4102;
        var filter = new DeckLinkHancCapture(card);
        Assert.Equal(0x4101, card.Configuration[_BMDDeckLinkConfigurationID.bmdDeckLinkConfigHANCInputFilter2]);
        card.Configuration[_BMDDeckLinkConfigurationID.bmdDeckLinkConfigHANCInputFilter2] = 0x4103;
        filter.Dispose();
        Assert.Equal(0x4103, card.Configuration[_BMDDeckLinkConfigurationID.bmdDeckLinkConfigHANCInputFilter2]);

        foreach (var slot in new[] { 1, 2, 3, 4 }) card.Configuration[(_BMDDeckLinkConfigurationID)(0x68696630 + slot)] = 0x4100 + slot;
        Assert.StartsWith("ST 352 HANC filter already configured", new DeckLinkHancCapture(card).Status);
        card.Configuration[_BMDDeckLinkConfigurationID.bmdDeckLinkConfigHANCInputFilter1] = 0x4105;
        Assert.StartsWith("All HANC filter slots occupied", new DeckLinkHancCapture(card).Status);
    }

    [Fact]
    public void NativeOutputCopiesOnlyTheActiveV210BytesOfEachRow()
    {
        using var frame = VideoFrame.Rent(40, 6, 2, 20, VideoPixelFormat.V210, 1, TimeSpan.Zero, true, VideoColorSpace.Rec709, VideoTransferFunction.Sdr);
        for (var i = 0; i < 40; i++) frame.WritablePixels[i] = (byte)(i + 1);
        var mode = new VideoMode("1", "6x2", 6, 2, 1, 50);
        Assert.True(DeckLinkOutputProvider.CanSendV210(frame, mode));
        Assert.False(DeckLinkOutputProvider.CanSendV210(frame, mode with { Width = 12 }));
        var destination = Enumerable.Repeat((byte)0xEE, 48).ToArray();

        DeckLinkOutputProvider.CopyV210(frame, destination, 24);

        Assert.Equal(Enumerable.Range(1, 16).Select(i => (byte)i), destination[..16]);
        Assert.All(destination[16..24], value => Assert.Equal(0, value));
        Assert.Equal(Enumerable.Range(21, 16).Select(i => (byte)i), destination[24..40]);
        Assert.Throws<ArgumentException>(() => DeckLinkOutputProvider.CopyV210(frame, destination, 12));
    }
}

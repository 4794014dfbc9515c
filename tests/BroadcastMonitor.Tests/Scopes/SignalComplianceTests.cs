using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.Tests.Scopes;

// The level/gamut check the compliance monitor runs on each frame of a source.
public class SignalComplianceTests
{
    // 8-bit UYVY (Cb Y Cr Y), limited range: every pixel gets the same luma and chroma.
    private static VideoFrame Uyvy(byte luma, byte cb = 128, byte cr = 128, bool signal = true)
    {
        const int width = 64, height = 16;
        var pixels = new byte[width * 2 * height];
        for (int i = 0; i < pixels.Length; i += 4)
        {
            pixels[i] = cb; pixels[i + 1] = luma; pixels[i + 2] = cr; pixels[i + 3] = luma;
        }
        return VideoFrame.FromOwnedPixels(pixels, width, height, width * 2, VideoPixelFormat.Uyvy8,
            hasSignal: signal, colorSpace: VideoColorSpace.Rec709, transferFunction: VideoTransferFunction.Sdr,
            framesPerSecond: 25, codeRange: VideoCodeRange.Limited);
    }

    [Fact]
    public void LegalGreyPassesAndSuperWhiteIsFlagged()
    {
        var analysis = new SignalComplianceAnalysis();
        using var legal = Uyvy(126);
        var passed = analysis.Video(legal);
        Assert.Empty(passed.Issues);
        Assert.True(passed.HasEvidence);
        Assert.Equal("Rec.709 / SDR / 8-bit limited YCbCr", passed.Profile);

        using var superWhite = Uyvy(250);
        var failed = analysis.Video(superWhite);
        Assert.Contains(failed.Issues, issue => issue.Code == "codes");
        Assert.Contains(failed.Issues, issue => issue.Code == "rgb-high");
    }

    [Fact]
    public void PlanarSixteenBitGreyPasses()
    {
        // Gbrp16: green, blue and red planes of 16-bit words, every word 0xC000 (75% grey).
        const int width = 64, height = 16;
        var pixels = new byte[width * 2 * height * 3];
        for (int i = 1; i < pixels.Length; i += 2) pixels[i] = 0xC0;
        using var grey = VideoFrame.FromOwnedPixels(pixels, width, height, width * 2, VideoPixelFormat.Gbrp16, framesPerSecond: 25);
        Assert.Empty(new SignalComplianceAnalysis().Video(grey).Issues);
    }

    [Fact]
    public void MissingSignalCarriesNoEvidence()
    {
        using var dark = Uyvy(16, signal: false);
        var observation = new SignalComplianceAnalysis().Video(dark);
        Assert.False(observation.HasEvidence);
        Assert.Equal("no-signal", Assert.Single(observation.Issues).Code);
    }

    private sealed class Playback : IVideoPlayback
    {
        private volatile bool playing;
        public VideoPlaybackState PlaybackState => new(playing, TimeSpan.Zero, TimeSpan.Zero);
        public void SetLooping(bool enabled) { }
        public void Play() => playing = true;
        public void Pause() => playing = false;
        public void StopPlayback() => playing = false;
        public void Seek(TimeSpan position) { }
    }

    [Fact]
    public async Task ResumingAfterALongPauseReportsNoAbsentDelivery()
    {
        using var hub = new VideoFrameHub();
        var playback = new Playback();
        var history = new SignalComplianceHistory();
        using (SignalComplianceMonitor.Subscribe(new SharedFrameSource(hub), history, "Input", true, true, playback))
        {
            // Paused for three seconds, then playing again before the next frame or packet.
            await Task.Delay(3000);
            playback.Play();
            await Task.Delay(500);
            Assert.Empty(history.Read(2).Issues);
        }
    }
}

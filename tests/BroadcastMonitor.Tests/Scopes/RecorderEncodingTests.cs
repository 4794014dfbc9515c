using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.Tests.Scopes;

// The recorder asks the installed ffmpeg what it can encode, as the recorder pane does before it
// offers codecs. Runs against Debian's ffmpeg (installed by .ci/run).
public class RecorderEncodingTests
{
    private const string Ffmpeg = "ffmpeg";

    [Fact]
    public async Task EncoderListingOffersSoftwareCodecsAndPcm()
    {
        var (video, audio) = await RecorderEncoding.DiscoverAsync(Ffmpeg, CancellationToken.None);
        var x264 = Assert.Single(video, codec => codec.Id == "libx264");
        Assert.True(x264.Available);
        Assert.False(x264.Hardware);
        // The usual families sort first: libx264 leads the list.
        Assert.Equal("libx264", video[0].Id);
        Assert.Contains("pcm", audio);
        Assert.Contains("flac", audio);
        // A listed hardware encoder that cannot start here stays listed, marked unavailable.
        Assert.All(video.Where(codec => codec.Hardware && !codec.Available),
            codec => Assert.False(string.IsNullOrEmpty(codec.AvailabilityDetail)));
    }

    [Fact]
    public async Task AutoPixelFormatFollowsWhatTheEncoderTakes()
    {
        string[] formats = await RecorderEncoding.PixelFormatsAsync(Ffmpeg, "libx264", CancellationToken.None);
        Assert.Equal("auto", formats[0]);
        Assert.Contains("yuv420p", formats);
        // A layout the encoder takes is kept; otherwise depth, then chroma, decide.
        Assert.Equal("yuv422p10le", RecorderVideoInput.ChooseOutput("yuv422p10le", formats, false));
        Assert.Equal("yuv422p", RecorderVideoInput.ChooseOutput("uyvy422", formats, false));
        Assert.Equal("yuv444p", RecorderVideoInput.ChooseOutput("bgra", formats, true));
        Assert.Equal("auto", RecorderVideoInput.ChooseOutput("bgra", ["auto"], true));
    }

    [Fact]
    public async Task UnusableListingAndMissingToolAreRefused()
    {
        Assert.Empty(RecorderEncoding.ParseEncoders("Encoders:\n ------\n garbage\n", 'V'));
        Assert.Equal(["auto"], await RecorderEncoding.PixelFormatsAsync(Ffmpeg, "x264; rm", CancellationToken.None));
        await Assert.ThrowsAnyAsync<Exception>(() =>
            RecorderEncoding.DiscoverAsync("/nonexistent/ffmpeg", CancellationToken.None));
    }
}

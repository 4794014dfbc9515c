using System.Runtime.InteropServices;
using System.Threading.Channels;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.Tests.Scopes;

// The logic the inspection, vectorscope, 3D picture and tone generator views hand their
// frames and settings to, fed small frames built here.
public class ScopeViewLogicTests
{
    private static VideoFrame Bgra(int width, int height, Func<int, int, (byte R, byte G, byte B)> color,
        VideoColorSpace space, VideoTransferFunction transfer, bool hasSignal = true)
    {
        var pixels = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                var (red, green, blue) = color(x, y);
                int at = (y * width + x) * 4;
                (pixels[at], pixels[at + 1], pixels[at + 2], pixels[at + 3]) = (blue, green, red, 255);
            }
        return VideoFrame.FromOwnedPixels(pixels, width, height, width * 4, VideoPixelFormat.Bgra8,
            hasSignal: hasSignal, colorSpace: space, transferFunction: transfer);
    }

    [Fact]
    public void HdrLineReadsPqNitsLikeTheScalarFormula()
    {
        byte[] levels = [0, 64, 130, 200, 240, 255];
        using var frame = Bgra(levels.Length, 1, (x, _) => (levels[x], levels[x], levels[x]),
            VideoColorSpace.Rec2020, VideoTransferFunction.Pq);
        var row = new VideoInspectionRow();
        row.ReadHdr(frame, frame.Pixels, true);
        var kernel = new VideoInspectionKernel(VideoColorSpace.Rec2020, VideoTransferFunction.Pq, 1000,
            ChromaticityGamut.Rec2020, ChromaticityGamut.Rec2020, true);
        kernel.Analyze(row, levels.Length, true, 0, null, null, 0, false);
        // The first four pixels go through the vector path, the last two through the scalar one.
        var table = VideoInspectionAnalysis.LightTable(VideoTransferFunction.Pq);
        for (int x = 0; x < levels.Length; x++)
        {
            double expected = VideoInspectionAnalysis.Nits(row.Sample(x), VideoColorSpace.Rec2020, VideoTransferFunction.Pq, 1000, table);
            Assert.Equal(expected, row.Light[x], 1e-6 * Math.Max(1, expected));
        }
        Assert.Equal(0, row.Light[0], 1e-9);
        Assert.InRange(row.Light[5], 9999.0, 10000.5);

        // HLG for the plot lookup is scene light, before the display gamma.
        var hlg = new VideoInspectionKernel(VideoColorSpace.Rec2020, VideoTransferFunction.Hlg, 1000,
            ChromaticityGamut.Rec2020, ChromaticityGamut.Rec2020, false);
        hlg.Analyze(row, levels.Length, true, 0, null, null, 0, true);
        Assert.Equal(1, row.Light[5], 1e-6);
    }

    [Fact]
    public void ViolationLineFlagsOnlyIncludedColoursOutsideTheTargetGamut()
    {
        (byte, byte, byte)[] colors = [(128, 128, 128), (0, 255, 0), (0, 255, 0)];
        using var frame = Bgra(colors.Length, 1, (x, _) => colors[x], VideoColorSpace.Rec2020, VideoTransferFunction.Sdr);
        var row = new VideoInspectionRow();
        row.Read(frame, frame.Pixels, true);
        var kernel = new VideoInspectionKernel(VideoColorSpace.Rec2020, VideoTransferFunction.Sdr, 1000,
            ChromaticityGamut.Rec2020, ChromaticityGamut.Rec709, true);
        // Rec.2020 green lies outside Rec.709; grey never does; the masked-out pixel is not judged.
        kernel.Analyze(row, colors.Length, false, 0.01, null, (x, _) => x != 2, 0, false);
        Assert.Equal(new byte[] { 0, 1, 0 }, row.Outside[..3]);
        kernel.Analyze(row, colors.Length, false, 0.01, null, null, 0, false);
        Assert.Equal(1, row.Outside[2]);
    }

    [Fact]
    public void FixedPointHsvPlansLandWhereTheExactProjectionDoes()
    {
        // Every plan variant the vectorscope caches (quarter table, cached guard, reciprocal,
        // wide multiply) must put a pixel's density in the same cell as the exact HSV projection.
        const int radius = 275;
        (int R, int G, int B)[] colors = [(65535, 0, 0), (65535, 65535, 0), (0, 40000, 65535), (52000, 30000, 9000), (30000, 30000, 30000)];
        int accepted = 0;
        foreach (var (quarter, cached, reciprocal, wide) in new[] { (false, false, false, false), (true, false, false, false),
            (false, true, false, false), (true, true, false, false), (false, false, true, false), (false, false, false, true) })
        {
            var plan = new NativeFixedHsv(radius, 1.5, quarter, cached, reciprocal, wide);
            foreach (var (r, g, b) in colors)
            {
                var (x, y) = VectorscopeHsv.Project(r / 65535.0, g / 65535.0, b / 65535.0);
                // A declined pixel goes to the exact projection instead, so only accepted ones count.
                if (!plan.TryProject(r, g, b, out long fixedX, out long fixedY)) continue;
                accepted++;
                Assert.Equal(Math.Round(x * 2 * radius * 1.5 * 65536), fixedX, 1.0);
                Assert.Equal(Math.Round(y * 2 * radius * 1.5 * 65536), fixedY, 1.0);
            }
        }
        Assert.True(accepted > colors.Length * 4);
        Assert.False(new NativeFixedHsv(radius, double.PositiveInfinity, false, false, false).TryProject(65535, 0, 0, out _, out _));
    }

    [Fact]
    public void VectorscopeClustersSuggestTheNeutralPatch()
    {
        // Grey on the left half, orange top right, blue bottom right.
        using var frame = Bgra(64, 64, (x, y) => x < 32 ? ((byte)128, (byte)128, (byte)128)
            : y < 32 ? ((byte)220, (byte)120, (byte)40) : ((byte)40, (byte)80, (byte)200),
            VideoColorSpace.Rec709, VideoTransferFunction.Sdr);
        var result = VectorscopeClusters.Analyze(frame, -1, 10, 90);
        Assert.Equal(3, result.Clusters.Length);
        var neutral = result.Clusters[result.Suggested];
        Assert.InRange(neutral.Radius, 0, 0.01);
        Assert.Equal(2048, neutral.Count);
        Assert.All(neutral.WhiteBalanceReference.Points, point => Assert.True(point.X < 32));
        Assert.Equal("Near neutral. No adjustment needed.", VectorscopeClusters.Guidance(neutral));
        // The coloured clusters sit off centre and are never suggested.
        Assert.All(result.Clusters.Where(cluster => cluster != neutral), cluster => Assert.Equal(0, cluster.NeutralScore));

        // Limited to shadows (below 10% luma) nothing is left; without signal nothing is read.
        Assert.Equal(-1, VectorscopeClusters.Analyze(frame, 0, 10, 90).Suggested);
        using var dark = Bgra(8, 8, (_, _) => (128, 128, 128), VideoColorSpace.Rec709, VideoTransferFunction.Sdr, hasSignal: false);
        Assert.Empty(VectorscopeClusters.Analyze(dark, -1, 10, 90).Clusters);
    }

    [Fact]
    public void ToneFeedCarriesTheGeneratedToneUntilStopped()
    {
        var feed = new ToneAudioFeed();
        var channel = Channel.CreateUnbounded<ToneAudioFeed.Delivery>();
        feed.Attach(channel.Writer);
        var provider = new ToneSignalProvider(new ToneSettings(), feed, feed.Begin());
        var buffer = new byte[4800 * 8];
        Assert.Equal(buffer.Length, provider.Read(buffer, 0, buffer.Length));
        Assert.True(channel.Reader.TryRead(out var delivery));
        // The default tone is 1 kHz at −12 dBFS on both channels.
        Assert.Equal((2, 48_000, 4800), (delivery.Packet.Channels, delivery.Packet.SampleRate, delivery.Packet.FrameCount));
        Assert.InRange(delivery.Packet.Samples.ToArray().Max(), 0.24, 0.26);

        // After Stop the generation is stale, so packets from the old provider are dropped.
        feed.Stop();
        provider.Read(buffer, 0, buffer.Length);
        Assert.False(channel.Reader.TryRead(out _));
    }

    [Fact]
    public void ChannelIdentificationSpeaksTheBundledLeftAnnouncementOnTheLeftOnly()
    {
        var voices = ToneChannelAnnouncements.Load();
        var provider = new ToneSignalProvider(new ToneSettings(ChannelIdentification: true), announcements: voices);
        var buffer = new byte[voices.Left.Length * 8];
        provider.Read(buffer, 0, buffer.Length);
        var samples = MemoryMarshal.Cast<byte, float>(buffer).ToArray();
        // The voice is scaled to a peak of 1, then to the −12 dBFS level.
        Assert.InRange(samples.Where((_, index) => index % 2 == 0).Max(Math.Abs), 0.2, 0.26);
        Assert.All(samples.Where((_, index) => index % 2 == 1), sample => Assert.Equal(0, sample));
        Assert.NotEmpty(voices.Right);
    }

    [Fact]
    public void ThreeDimensionalPicturePlanesHoldRedGreenBlueAsBothDrawersReadThem()
    {
        using var frame = Bgra(4, 4, (_, _) => (230, 20, 10), VideoColorSpace.Rec709, VideoTransferFunction.Sdr);
        var image = TemporalScopeAnalysis.Picture(frame, new PictureHistoryMode("rgb", "RGB"));
        Assert.Equal(new byte[] { 230, 20, 10, 1 }, new[] { image[0], image[24576], image[49152], image[73728] });
    }

    [Fact]
    public void VectorscopeColourWheelTintsARedChromaRed()
    {
        // Rec. 709 red as 10-bit Cb, Cr; FromChroma's tuple is (blue, green, red).
        uint cell = VectorscopeTraceColor.WheelCell(VectorscopeTraceColor.FromChroma(409, 960, 1023));
        Assert.Equal((255u, 74u), (cell >> 16 & 255, cell & 255));
    }

    [Fact]
    public void CircularVectorscopeWithHueFocusUnprojectsALeftHalfPointToItsChroma()
    {
        var transform = new VectorscopeLayoutTransform(VectorscopeLayout.Circular, 0, false, 1, HueFocus: 0.3);
        var (x, y) = transform.Project(-0.2, 0.1);
        Assert.True(x < 0.5);
        var (u, v) = transform.Unproject(x, y);
        Assert.Equal(-0.2, u, 6);
        Assert.Equal(0.1, v, 6);
    }
}

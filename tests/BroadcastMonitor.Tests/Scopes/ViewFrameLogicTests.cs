using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.Tests.Scopes;

// The logic the comparison, preview and audio views hand their frames and packets to, fed
// small frames built here.
public class ViewFrameLogicTests
{
    private static VideoFrame Bgra(int width, int height, Func<int, int, byte> gray, VideoCodeRange codeRange = VideoCodeRange.Full)
    {
        var pixels = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                pixels.AsSpan((y * width + x) * 4, 4).Fill(gray(x, y));
        return VideoFrame.FromOwnedPixels(pixels, width, height, width * 4, VideoPixelFormat.Bgra8,
            colorSpace: VideoColorSpace.Rec709, transferFunction: VideoTransferFunction.Sdr, codeRange: codeRange);
    }

    // Blue bytes of a 4×2 comparison: the first source holds its column, the second 100 + column.
    private static byte[] Split(ComparisonSplit split)
    {
        byte[] first = new byte[32], second = new byte[32];
        for (int i = 0; i < 8; i++) (first[i * 4], second[i * 4]) = ((byte)(i % 4), (byte)(100 + i % 4));
        ComparisonComposition.Split(first, second, 4, 2, split);
        return [.. Enumerable.Range(0, 8).Select(i => first[i * 4])];
    }

    [Fact]
    public void SplitTakesEachSideFromItsSourceAndMirrorsTheSecondWhenFlipped()
    {
        Assert.Equal([0, 1, 102, 103, 0, 1, 102, 103], Split(new ComparisonSplit(.5)));
        Assert.Equal([100, 101, 2, 3, 100, 101, 2, 3], Split(new ComparisonSplit(SwapVertical: true)));
        // Vertical and horizontal together: the first source keeps the top left and bottom right.
        Assert.Equal([0, 1, 102, 103, 100, 101, 2, 3], Split(new ComparisonSplit(Horizontal: true)));
        // Past the line, the second source is read reflected about it.
        Assert.Equal([0, 1, 101, 100, 0, 1, 101, 100], Split(new ComparisonSplit(FlipHorizontal: true)));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SurroundWindowCorrelatesChannelPairs(bool simd)
    {
        var analysis = new AudioSurroundAnalysis(simd);
        var samples = new double[9_600 * 3];
        for (int i = 0; i < 9_600; i++)
        {
            double value = 0.1 * Math.Sin(2 * Math.PI * 997 * i / 48_000);
            (samples[i * 3], samples[i * 3 + 1], samples[i * 3 + 2]) = (value, -value, 0);
        }
        analysis.Process(new AudioPacket(samples, 3, 48_000), 0, 0);
        var reading = analysis.Reading;
        Assert.Equal(-23.0, reading.Levels[0], 0.1);
        Assert.Equal(1, reading.Correlations[0][0], 6);
        Assert.Equal(-1, reading.Correlations[0][1], 6);
        // A silent channel has no correlation.
        Assert.True(double.IsNaN(reading.Correlations[0][2]));
    }

    // RGB is read over its full range whatever its tag, as the GPU does: 230 is 90 IRE, not 98.
    [Theory]
    [InlineData(VideoCodeRange.Full)]
    [InlineData(VideoCodeRange.Limited)]
    public void HighZebraStripesOnlyPixelsAtOrAboveTheLevel(VideoCodeRange codeRange)
    {
        using var frame = Bgra(8, 1, (x, _) => x < 4 ? (byte)250 : (byte)230, codeRange);
        var pixels = new byte[8 * 4];
        PictureOverlays.Render(frame, pixels, true, false, 95, 0, false, 0, 0, false, 0, 0, false, 0, false, null);
        Assert.Equal([255, 255, 255, 255, 0, 0, 0, 0], Enumerable.Range(0, 8).Select(x => (int)pixels[x * 4 + 2]));
    }

    [Fact]
    public void FalseColorTakesEveryCodeOfSixteenBitAndFloatFrames()
    {
        // Two pixels each: Bgra16 code 40000 (over full scale) and 0; float 1.5 and -0.5 (below black).
        var sixteen = new byte[16];
        var single = new byte[32];
        for (int i = 0; i < 3; i++)
        {
            BitConverter.GetBytes((ushort)40000).CopyTo(sixteen, i * 2);
            BitConverter.GetBytes(1.5f).CopyTo(single, i * 4);
            BitConverter.GetBytes(-0.5f).CopyTo(single, 16 + i * 4);
        }
        foreach (var (bytes, format) in new[] { (sixteen, VideoPixelFormat.Bgra16), (single, VideoPixelFormat.BgraFloat) })
        {
            using var frame = VideoFrame.FromOwnedPixels(bytes, 2, 1, bytes.Length, format, codeRange: VideoCodeRange.Full);
            var pixels = new byte[8];
            PictureFalseColor.Render(frame, pixels);
            // Over range is the red clip band; black and below take the palette's colour for code 0.
            Assert.Equal(new byte[] { 0, 0, 255, 255 }, pixels[..4]);
            Assert.Equal(PictureFalseColor.Map(0, 0, 32768), (pixels[4], pixels[5], pixels[6]));
        }
    }
}

using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.Tests.Scopes;

// Where samples of a known frame land in the waveform and vectorscope accumulators.
public class ScopeAccumulationTests
{
    private static VideoFrame Bgra(byte blue, byte green, byte red, int width = 8, int height = 4)
    {
        var pixels = new byte[width * height * 4];
        for (int i = 0; i < pixels.Length; i += 4)
        {
            pixels[i] = blue; pixels[i + 1] = green; pixels[i + 2] = red; pixels[i + 3] = 255;
        }
        return VideoFrame.FromOwnedPixels(pixels, width, height, width * 4, VideoPixelFormat.Bgra8,
            colorSpace: VideoColorSpace.Rec709, transferFunction: VideoTransferFunction.Sdr);
    }

    [Fact]
    public void WaveformSamplesOfAKnownFrameLandOnTheirLevels()
    {
        using var frame = Bgra(blue: 0, green: 128, red: 255);
        Span<WaveformSample> samples = stackalloc WaveformSample[4];
        Assert.Equal(3, new RgbParadeWaveformMode().ReadSamples(frame, 3, 2, samples));
        Assert.Equal((255, 255, 0), (samples[0].Level, samples[0].Scale, samples[0].Lane));
        Assert.Equal((128, 1), (samples[1].Level, samples[1].Lane));
        Assert.Equal((0, 2), (samples[2].Level, samples[2].Lane));

        using var white = Bgra(255, 255, 255);
        Assert.Equal(1, new LumaWaveformMode().ReadSamples(white, 0, 0, samples));
        Assert.Equal(samples[0].Scale, samples[0].Level);
        using var black = Bgra(0, 0, 0);
        new LumaWaveformMode().ReadSamples(black, 0, 0, samples);
        Assert.Equal(0, samples[0].Level);
    }

    [Fact]
    public void VectorscopeDepositsLandInTheExpectedCells()
    {
        const int size = 32;
        var density = new long[size * size];
        // On a cell: the whole weight lands there.
        VectorscopeDensity.Add(density, size, 10L << 16, 20L << 16);
        Assert.Equal(VectorscopeDensity.Weight, density[20 * size + 10]);
        // Half way between four cells: a quarter each.
        Array.Clear(density);
        VectorscopeDensity.Add(density, size, (5L << 16) + 0x8000, (6L << 16) + 0x8000);
        Assert.All(new[] { 6 * size + 5, 6 * size + 6, 7 * size + 5, 7 * size + 6 },
            cell => Assert.Equal(VectorscopeDensity.Weight / 4, density[cell]));
        // Off the grid: the sample is dropped, not wrapped.
        Array.Clear(density);
        VectorscopeDensity.Add(density, size, -(3L << 16), 4L << 16);
        Assert.Equal(0, density.Sum());

        // Grey projects onto the centre; pure red goes up the vertical axis only.
        var projection = new NativeFixedVectorscope(opponent: true, radius: 100, magnification: 1);
        Assert.True(projection.TryProject(500, 500, 500, out long greyX, out long greyY));
        Assert.Equal((0L, 0L), (greyX, greyY));
        Assert.True(projection.TryProject(1000, 0, 0, out long redX, out long redY));
        Assert.Equal(0, redX);
        Assert.True(redY > 0);
    }
}

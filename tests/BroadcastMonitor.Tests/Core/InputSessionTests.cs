using BroadcastMonitor.Core;

namespace BroadcastMonitor.Tests.Core;

public class InputSessionTests
{
    internal static async Task<VideoFrame> NextFrameAsync(SharedFrameSource frames, Func<VideoFrame, bool>? accept = null)
    {
        for (var attempt = 0; attempt < 1000; attempt++)
        {
            var frame = frames.AcquireNative();
            if (frame is not null && (accept is null || accept(frame))) return frame;
            frame?.Dispose();
            await Task.Delay(20);
        }
        throw new TimeoutException("No frame arrived.");
    }

    [Fact]
    public async Task TestPatternReachesSharedFrameSourceWithItsPixels()
    {
        var catalog = new InputCatalog([new TestPatternInputProvider()]);
        await catalog.RefreshAsync();
        var bars = catalog.Inputs.Single(input => input.Id == "test:bars");
        await using var sessions = new InputSessionCoordinator(catalog);
        await using var route = await sessions.AcquireAsync(bars);

        using var frame = await NextFrameAsync(route.Frames);

        Assert.Equal((1920, 1080, VideoPixelFormat.V210), (frame.Width, frame.Height, frame.PixelFormat));
        var expected = TestPatternInputSource.CreatePattern(frame.Width, frame.Height, "bars");
        Assert.True(frame.Pixels[..expected.Length].SequenceEqual(expected));
        // The leftmost bar of "bars" is 75% white: luma 720 in the second 10-bit field of the first word.
        Assert.Equal(720, (int)(BitConverter.ToUInt32(expected, 0) >> 10 & 1023));
    }

    [Fact]
    public void UnknownPatternIdIsRefused()
    {
        Assert.Throws<ArgumentException>(() => TestPatternInputProvider.CreatePreview("no-such-pattern"));
    }

    [Fact]
    public void CroppedPlanarFrameKeepsItsPlaybackRestart()
    {
        // Three 16-bit planes of 4 x 2 pixels, cut to their left half.
        using var frame = VideoFrame.Rent(48, 4, 2, 8, VideoPixelFormat.Gbrp16);
        frame.PlaybackRestartVersion = 3;

        using var cropped = VideoCrop.Extract(frame, new CropRectangle(0, 0, 2, 2));

        Assert.Equal(3L, cropped.PlaybackRestartVersion);
    }

    [Fact]
    public async Task CroppedInputCutsAGridCellOfAnotherInput()
    {
        // An 8x8 BGRA picture whose top-right quadrant is red and the rest blue.
        var pixels = new byte[8 * 8 * 4];
        for (var y = 0; y < 8; y++)
            for (var x = 0; x < 8; x++)
                (x >= 4 && y < 4 ? new byte[] { 0, 0, 255, 255 } : [255, 0, 0, 255]).CopyTo(pixels, (y * 8 + x) * 4);
        var reference = new ReferenceFrame
        {
            Id = Guid.NewGuid(), Name = "Grid", Width = 8, Height = 8, RowBytes = 32,
            PixelFormat = VideoPixelFormat.Bgra8, HasSignal = true, FramesPerSecond = 25, Pixels = pixels
        };
        var references = new ReferenceFrameInputProvider(() => true);
        references.SetFrames([reference]);
        var crops = new CroppedInputProvider(() => true);
        var catalog = new InputCatalog([references, crops]);
        await using var sessions = new InputSessionCoordinator(catalog);
        crops.Catalog = catalog;
        crops.Sessions = sessions;
        crops.Register(new CroppedSourceRegistration
        {
            Id = "cell", InputId = "reference:" + reference.Id.ToString("N"), Columns = 2, Rows = 2, Column = 2, Row = 1
        });
        await catalog.RefreshAsync();

        await using var route = await sessions.AcquireAsync(catalog.Inputs.Single(input => input.Id == "crop:cell"));
        using var frame = await NextFrameAsync(route.Frames);

        Assert.Equal((4, 4), (frame.Width, frame.Height));
        for (var y = 0; y < 4; y++)
            Assert.True(frame.Pixels.Slice(y * frame.RowBytes, 16).ToArray().Chunk(4).All(pixel => pixel.SequenceEqual(new byte[] { 0, 0, 255, 255 })));
    }

    [Fact]
    public void NarrowTwelveBitRgbBlackAndWhiteReadAsZeroAndOne()
    {
        // Packed 12-bit RGB, two components in three bytes: pixel 0 at narrow black 256, pixel 1 at
        // narrow white 3760.
        var row = new byte[9];
        int[] codes = [256, 256, 256, 3760, 3760, 3760];
        for (var c = 0; c < codes.Length; c++)
        {
            int b = c * 3 / 2, word = codes[c] << (c & 1) * 4;
            row[b] |= (byte)word; row[b + 1] |= (byte)(word >> 8);
        }
        var reader = new PixelBufferReader(PixelBufferFormat.Rgb12LittleEndian, 2, 1, new PixelPlane(row, row.Length),
            VideoColorSpace.Rec709, PixelBufferRange.VideoLimited);

        Assert.Equal(new SignalRgba(0, 0, 0, 1), reader.ReadEncoded(0, 0));
        Assert.Equal(new SignalRgba(1, 1, 1, 1), reader.ReadEncoded(1, 0));
    }
}

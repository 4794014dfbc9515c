using System.Buffers.Binary;
using BroadcastMonitor.PluginBridge;
using Zenvarex.Transport;

namespace BroadcastMonitor.Tests.Transport;

public class BridgeTests
{
    static byte[] Frame(int version, int width, int height, int stride, int profile = 1, int length = -1)
    {
        var extension = version == 2 ? 16 : 0;
        var frame = new byte[40 + extension + stride * height];
        int[] header = [0x3150_4A44, version, width, height, stride, 30000, 1001, length < 0 ? stride * height : length];
        for (var i = 0; i < header.Length; i++) BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(i * 4), header[i]);
        BinaryPrimitives.WriteInt64LittleEndian(frame.AsSpan(32), 1234);
        if (version == 2) { BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(40), profile); BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(44), 4); BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(48), 3); }
        for (var i = 40 + extension; i < frame.Length; i++) frame[i] = (byte)i;
        return frame;
    }

    [Fact]
    public async Task FrameIngressReadsPackedFramesAndMakesOpaqueBgraOpaque()
    {
        using var frame = await BridgeFrame.ReadAsync(new MemoryStream(Frame(1, 17, 2, 68)), default);
        Assert.Equal((17, 2, 30000, 1001, 1234L), (frame.Width, frame.Height, frame.RateNumerator, frame.RateDenominator, frame.Timestamp));
        for (var i = 0; i < frame.Pixels.Length; i++) Assert.Equal(i % 4 == 3 ? 255 : (byte)(40 + i), frame.Pixels[i]);

        using var v210 = await BridgeFrame.ReadAsync(new MemoryStream(Frame(2, 6, 2, 16, profile: 5)), default);
        Assert.Equal((3u, "rec601_525", "rec601", 4, 3), (v210.Format.PixelFormat, v210.Format.Primaries, v210.Format.Matrix, v210.Format.PixelAspectNumerator, v210.Format.PixelAspectDenominator));
    }

    [Fact]
    public async Task EveryPluginProfileMapsToAValidTransportFormat()
    {
        foreach (var profile in PremiereProfiles.All)
        {
            var stride = profile.Format(6, 2).ActiveRowBytes;
            using var frame = await BridgeFrame.ReadAsync(new MemoryStream(Frame(2, 6, 2, stride, profile.Id)), default);
            Assert.Equal((profile.Layout, profile.Alpha), (frame.Format.PixelFormat, frame.Format.Alpha));
            Assert.NotEmpty(VideoConversionCosts.GetOptions(frame.Format));
        }
    }

    [Fact]
    public async Task FrameIngressRejectsMalformedTruncatedAndMispackedFrames()
    {
        var header = Frame(1, 2, 1, 8);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(8), int.MaxValue);
        await Assert.ThrowsAsync<InvalidDataException>(() => BridgeFrame.ReadAsync(new MemoryStream(header), default));
        await Assert.ThrowsAsync<EndOfStreamException>(() => BridgeFrame.ReadAsync(new MemoryStream([1, 2]), default));
        await Assert.ThrowsAsync<InvalidDataException>(() => BridgeFrame.ReadAsync(new MemoryStream(Frame(1, 2, 1, 12)), default));
        await Assert.ThrowsAsync<InvalidDataException>(() => BridgeFrame.ReadAsync(new MemoryStream(Frame(2, 2, 1, 8, profile: 99)), default));
        await Assert.ThrowsAsync<EndOfStreamException>(() => BridgeFrame.ReadAsync(new MemoryStream(Frame(1, 2, 1, 8)[..44]), default));
    }

    [Fact]
    public async Task AudioIngressReadsPcmWithItsLayoutAndEpoch()
    {
        using var audio = await BridgeAudio.ReadAsync(new MemoryStream(BridgeAudioChecks.Pcm(7, 0.25f)), default);
        Assert.Equal((48000, 2, 3u, 7u, false), (audio.Format.SampleRate, audio.Format.Channels, audio.Format.ChannelMask, audio.Epoch, audio.Discontinuity));
        Assert.Equal(["frontLeft", "frontRight"], audio.Format.ChannelLabels);
        Assert.Equal(Enumerable.Repeat(0.25f, 8), audio.Samples.ToArray());

        // Front right before front left is out of speaker order, so the mask is dropped.
        var swapped = BridgeAudioChecks.Pcm(7, 0.25f);
        BinaryPrimitives.WriteInt32LittleEndian(swapped.AsSpan(32), 101);
        BinaryPrimitives.WriteInt32LittleEndian(swapped.AsSpan(36), 100);
        using var unordered = await BridgeAudio.ReadAsync(new MemoryStream(swapped), default);
        Assert.Equal(0u, unordered.Format.ChannelMask);
    }

    [Fact]
    public async Task AudioIngressRejectsMalformedTruncatedAndNonFinitePcm()
    {
        var malformed = new byte[104];
        BinaryPrimitives.WriteUInt32LittleEndian(malformed, BridgeAudio.Magic);
        await Assert.ThrowsAsync<InvalidDataException>(() => BridgeAudio.ReadAsync(new MemoryStream(malformed), default));
        await Assert.ThrowsAsync<EndOfStreamException>(() => BridgeAudio.ReadAsync(new MemoryStream([1]), default));
        var nan = BridgeAudioChecks.Pcm(1, float.NaN);
        await Assert.ThrowsAsync<InvalidDataException>(() => BridgeAudio.ReadAsync(new MemoryStream(nan), default));
    }

    [Fact]
    public void WritePremiereCostsWritesTheCostAndProfileHeaders()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var path = Path.Combine(folder, "include", "ZenvarexCosts.h");
            // The entry point of an async Main waits for it to finish.
            typeof(BridgeServer).Assembly.EntryPoint!.Invoke(null, [new[] { "--write-premiere-costs", path }]);
            var costs = File.ReadAllText(path);
            // Float BGRA (profile 9) may be delivered as 10-bit RGB, losing precision and clipping.
            Assert.Contains("{ 9, 4, 10, 4, 1, false, 3840, 768, true, true },", costs);
            Assert.Contains("{ PrPixelFormat_V210_422_10u_601, 7, 5 },", costs);
            var profiles = File.ReadAllLines(Path.Combine(folder, "include", "ZenvarexIngressProfiles.h"));
            Assert.Equal(26, profiles.Count(line => line.StartsWith("{ ")));
            Assert.Contains("{ 14, 6, 8, 4, 1, 2, 1 },", profiles);
        }
        finally { Directory.Delete(folder, true); }
    }
}

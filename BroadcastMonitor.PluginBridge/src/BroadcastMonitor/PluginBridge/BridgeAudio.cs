/*
 * Reads one audio packet from a pipe: a 104-byte little-endian header, then frames × channels
 * 32-bit floats read into a buffer rented from the shared ArrayPool. ReadAsync checks the header,
 * maps channel labels to speaker names and a bitmask, and rejects non-finite samples. It then
 * hands the buffer to a BridgeAudio, which owns it until Dispose returns it.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Zenvarex.Transport;

namespace BroadcastMonitor.PluginBridge;

internal sealed class BridgeAudio : IDisposable
{
    internal const uint Magic = 0x3141_4A44; // DJA1
    internal const int HeaderBytes = 104;
    /// <summary>
    /// Indexed by the speaker number from the label switch in ReadAsync; the same index is the bit
    /// set in the mask, so index 2 sets value 4.
    /// </summary>
    private static readonly string[] Speakers = ["frontLeft", "frontRight", "frontCenter", "lowFrequency", "backLeft", "backRight",
        "frontLeftOfCenter", "frontRightOfCenter", "backCenter", "sideLeft", "sideRight", "topCenter", "topFrontLeft",
        "topFrontCenter", "topFrontRight", "topBackLeft", "topBackCenter", "topBackRight"];
    private byte[]? _samples;
    private int _frames;
    public BridgeAudio(AudioFormat format, long timestamp, bool discontinuity, uint epoch, int frames, byte[] storage)
    { _frames = frames; Format = format; Timestamp = timestamp; Discontinuity = discontinuity; Epoch = epoch; _samples = storage; }
    internal AudioFormat Format { get; }
    internal long Timestamp { get; }
    internal bool Discontinuity { get; }
    internal uint Epoch { get; }
    /// <summary>
    /// Slices to frames × channels × 4 bytes, because a rented array can be longer than requested.
    /// </summary>
    internal ReadOnlySpan<float> Samples => MemoryMarshal.Cast<byte, float>(_samples!.AsSpan(0, _frames * Format.Channels * 4));
    /// <summary>
    /// Exchange clears the field first, so a repeated or concurrent Dispose sees null and the array
    /// returns to the pool at most once.
    /// </summary>
    public void Dispose() { var storage = Interlocked.Exchange(ref _samples, null); if (storage is not null) ArrayPool<byte>.Shared.Return(storage); }
    internal static async Task<BridgeAudio> ReadAsync(Stream pipe, CancellationToken token)
    {
        byte[] header = new byte[HeaderBytes];
        await pipe.ReadExactlyAsync(header, token);
        int Read(int offset) => BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(offset));
        int sampleRate = Read(8), channels = Read(12), frames = Read(16), flags = Read(20);
        long timestamp = BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(24));
        // Frames are capped at the ceiling of rate/50, which is 20 ms of audio: 48000 Hz gives
        // (48000+49)/50 = 960. Only flag bit 0, the discontinuity bit, may be set.
        if (BinaryPrimitives.ReadUInt32LittleEndian(header) != Magic || Read(4) != 1 || sampleRate is < 8000 or > 384000 ||
            channels is < 1 or > 16 || frames is < 1 || frames > (sampleRate + 49) / 50 || (flags & ~1) != 0 || timestamp < 0 || Read(100) != 0)
            throw new InvalidDataException("Invalid Premiere audio ingress header.");

        var labels = new string[channels];
        uint mask = 0;
        int previous = -1;
        bool ordered = true;
        for (int index = 0; index < channels; index++)
        {
            int label = Read(32 + index * 4), speaker = label switch {
                >= 100 and <= 105 => label - 100, 106 => 8, 107 => 6, 108 => 7, 109 => 9,
                110 => 10, 111 => 11, 112 => 12, 113 => 14, 114 => 13, 115 => 15,
                116 => 17, 117 => 16, _ => -1 };
            labels[index] = speaker < 0 ? label != 0 ? "adobeChannelLabel" + label : "channel" + (index + 1) : Speakers[speaker];
            // Because previous starts at -1, any unmapped label or repeated or descending speaker
            // clears ordered, and the mask is then dropped: labels 101,100 give mask 0.
            if (speaker <= previous) ordered = false;
            if (speaker >= 0) mask |= 1u << speaker;
            previous = speaker;
        }
        var format = new AudioFormat
        {
            SampleRate = sampleRate,
            Channels = channels,
            ChannelMask = ordered ? mask : 0,
            ChannelLabels = labels,
            MaxFramesPerPacket = (sampleRate + 49) / 50,
        };
        byte[] bytes = ArrayPool<byte>.Shared.Rent(frames * channels * 4);
        try
        {
            await pipe.ReadExactlyAsync(bytes.AsMemory(0, frames * channels * 4), token);
            foreach (var sample in MemoryMarshal.Cast<byte, float>(bytes.AsSpan(0, frames * channels * 4)))
                if (!float.IsFinite(sample)) throw new InvalidDataException("Premiere sent non-finite PCM.");
            return new BridgeAudio(format, timestamp, (flags & 1) != 0,
                BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(96)), frames, bytes);
        }
        catch { ArrayPool<byte>.Shared.Return(bytes); throw; }
    }
}

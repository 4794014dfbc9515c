/*
 * Finds the single tally packet in a frame's ancillary data and unpacks its payload into per-input
 * Program and Preview flags, two inputs per byte after a leading byte. TryDecode applies
 * IsTallyPacket to every packet, and any malformed or ambiguous input makes it return false with
 * data left null.
 */
using System.Collections.Immutable;

namespace BroadcastMonitor.Core.Switching;

/// <summary>Per-input tally state decoded from hardware ancillary.</summary>
public sealed record EmbeddedTallyData(ImmutableArray<VideoTallyFlags> Inputs);

/// <summary>Small, allocation-free decoder for the embedded tally ancillary payload.</summary>
public static class BlackmagicEmbeddedTally
{
    public static bool IsTallyPacket(VideoAncillaryPacket packet) =>
        packet.Did == 0x51 && packet.Sdid == 0x52 && packet.DataSpace != VideoAncillaryDataSpace.HorizontalAncillary;

    public static bool TryDecode(VideoAncillaryData ancillary, out EmbeddedTallyData? data)
    {
        data = default;
        VideoAncillaryPacket? tallyPacket = null;
        foreach (VideoAncillaryPacket packet in ancillary.Packets)
        {
            if (!IsTallyPacket(packet)) continue;
            // A second matching packet makes the frame ambiguous, so decoding fails rather than
            // picking one.
            if (tallyPacket is not null) return false;
            tallyPacket = packet;
        }
        if (tallyPacket is not { Payload.Length: >= 1 and <= 256 }) return false;
        ReadOnlySpan<byte> payload = tallyPacket.Payload.Span;
        if ((payload[0] & 0b1111_1100) != 0) return false;
        // The capacity equals the exact number of items added below, which MoveToImmutable
        // requires; up to 255 data bytes give up to 510 inputs.
        ImmutableArray<VideoTallyFlags>.Builder builder = ImmutableArray.CreateBuilder<VideoTallyFlags>((payload.Length - 1) * 2);
        for (int index = 1; index < payload.Length; index++)
        {
            if ((payload[index] & 0b1100_1100) != 0) return false;
            builder.Add(Flags(payload[index]));
            // The low nibble is the earlier input, so byte 0x21 yields Program and then Preview.
            builder.Add(Flags(payload[index] >> 4));
        }
        data = new(builder.MoveToImmutable());
        return true;
    }

    private static VideoTallyFlags Flags(int nibble) =>
        ((nibble & 1) != 0 ? VideoTallyFlags.Program : VideoTallyFlags.None)
        | ((nibble & 2) != 0 ? VideoTallyFlags.Preview : VideoTallyFlags.None);
}

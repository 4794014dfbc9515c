/*
 * Turns Blackmagic ancillary packets into named text fields for display. Decode filters by DID and
 * SDID, rejects horizontal-ancillary placement, and decodes the tally SDID through
 * BlackmagicEmbeddedTally plus the monitor's own flag bits, sending the other SDID to
 * DecodeCamera. DecodeCamera walks the payload's padded commands, TryValues formats typed values,
 * and Interpret and ParameterName add names and units for a few known parameters. A malformed
 * packet yields a single "decode status" field instead of partial output, while a valid one yields
 * a status field first and then one field per item.
 */
using System.Buffers.Binary;
using System.Text;
using BroadcastMonitor.Core.Switching;

namespace BroadcastMonitor.Core;

// Strict decoders for the protocol-specified VANC SDIDs which FFmpeg names "CAMERA".
public static class BlackmagicAncillaryDecoder
{
    public static IReadOnlyList<AncillaryDecodedField> Decode(VideoAncillaryPacket packet)
    {
        string OrNone(string value) => value.Length == 0 ? "None" : value;
        // Packets with other identifiers produce no fields at all rather than an error.
        if (packet.Did != 0x51 || packet.Sdid is not (0x52 or 0x53)) return [];
        if (packet.DataSpace == VideoAncillaryDataSpace.HorizontalAncillary)
            return [new AncillaryDecodedField("decode status", "Unsupported placement: Blackmagic protocol specifies VANC")];
        if (packet.Sdid == 0x52)
        {
            if (!BlackmagicEmbeddedTally.TryDecode(new(null, null, null, [packet], null), out var tally))
                return [new AncillaryDecodedField("decode status", "Malformed or unsupported Blackmagic tally packet")];
            // Bit 0 of the first payload byte gives the monitor's program tally and bit 1 its
            // preview tally, read only after TryDecode has accepted the packet.
            var flags = (packet.Payload.Span[0] & 1u) != 0 ? VideoTallyFlags.Program : VideoTallyFlags.None;
            if ((packet.Payload.Span[0] & 2u) != 0) flags |= VideoTallyFlags.Preview;
            // Lists 1-based input numbers whose flags include the given one; inputs 0 and 2 with
            // Program give "1, 3", and an empty list is shown as "None".
            string Inputs(VideoTallyFlags flag) => string.Join(
                ", ",
                tally.Inputs.Select((value, index) => (value, index))
                    .Where(item => (item.value & flag) != 0)
                    .Select(item => item.index + 1));
            return
            [
                new AncillaryDecodedField("decode status", "Blackmagic tally v1.0 (wire version 0)"),
                new AncillaryDecodedField("monitor tally", flags.ToString()),
                new AncillaryDecodedField("input count", tally.Inputs.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                new AncillaryDecodedField("program inputs", OrNone(Inputs(VideoTallyFlags.Program))),
                new AncillaryDecodedField("preview inputs", OrNone(Inputs(VideoTallyFlags.Preview))),
            ];
        }
        return DecodeCamera(packet.Payload.Span);
    }

    private static IReadOnlyList<AncillaryDecodedField> DecodeCamera(ReadOnlySpan<byte> bytes)
    {
        IReadOnlyList<AncillaryDecodedField> Invalid(string reason) =>
            [new("decode status", $"Malformed camera-control packet: {reason}")];
        var fields = new List<AncillaryDecodedField>();
        // Lengths outside 4–255 bytes are rejected before any command is parsed.
        if (bytes.Length is < 4 or > 255) return Invalid("invalid payload length");
        var offset = 0;
        var commands = 0;
        while (offset < bytes.Length)
        {
            // Each command needs a 4-byte header of destination, data length, command id and a
            // zero reserved byte; more than 32 commands also rejects the packet.
            if (++commands > 32 || bytes.Length - offset < 4) return Invalid("truncated header or too many commands");
            var length = bytes[offset + 1];
            // Header plus data, rounded up to a multiple of four: length 5 gives (5+7)&~3 = 12,
            // that is 4 header, 5 data and 3 padding bytes; length 4 gives 8 with no padding.
            var total = (length + 7) & ~3;
            // A failure in any command discards every field already decoded for this packet.
            if (length > 60 || total > bytes.Length - offset || bytes[offset + 3] != 0) return Invalid("length or reserved header byte");
            for (var i = 4 + length; i < total; i++) if (bytes[offset + i] != 0) return Invalid("nonzero alignment padding");
            var destination = bytes[offset];
            var command = bytes[offset + 2];
            var data = bytes.Slice(offset + 4, length);
            var target = destination == 255 ? "All devices" : $"Device {destination}";
            string summary;
            if (command != 0) summary = $"Unsupported command {command}; {length} data bytes";
            else
            {
                // Configuration commands start with category, parameter, data type and operation
                // bytes; the typed values follow from byte 4.
                if (length < 4) return Invalid("configuration header is incomplete");
                var cat = data[0]; var param = data[1]; var type = data[2]; var op = data[3];
                var operation = op switch { 0 => "Assign/trigger", 1 => "Offset/toggle", _ => $"Unsupported operation {op}" };
                if (!TryValues(data.Slice(4), type, out var decoded)) return Invalid("invalid typed value length or UTF-8");
                var name = ParameterName(cat, param);
                var value = Interpret(cat, param, type, op, data.Slice(4), decoded);
                summary = $"{operation} · {name} ({cat}.{param}) · {value} · data type {type}";
            }
            // Each field reports what was sent, which need not match what the camera applied.
            fields.Add(new($"command {commands}", $"{target} · {summary} · observed command, not confirmed camera state"));
            offset += total;
        }
        // After a clean loop, commands equals the number of commands parsed, and the status line
        // goes first.
        fields.Insert(0, new("decode status", $"{commands} observed Blackmagic camera-control command(s)"));
        return fields;
    }

    /// <summary>
    /// Throws on invalid UTF-8 instead of substituting replacement characters, which lets TryValues
    /// report the string as malformed.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    private static bool TryValues(ReadOnlySpan<byte> bytes, byte type, out string result)
    {
        result = "";
        if (type == 5)
        {
            try { result = StrictUtf8.GetString(bytes); return true; }
            catch (DecoderFallbackException) { return false; }
        }
        // Element size per type; unknown types are still accepted and shown as raw hex.
        var size = type switch { 0 or 1 => 1, 2 or 128 => 2, 3 => 4, 4 => 8, _ => 0 };
        if (size == 0) { result = "Unsupported type; raw " + Convert.ToHexString(bytes); return true; }
        // The value area must hold whole elements, so 3 bytes of type 2 fail.
        if (bytes.Length % size != 0) return false;
        var values = new List<string>();
        for (var offset = 0; offset < bytes.Length; offset += size)
        {
            var value = bytes.Slice(offset);
            // Integers are little-endian; type 128 is a signed 16-bit value divided by 2048, so
            // 1024 becomes 0.5 and -2048 becomes -1.
            values.Add(type switch
            {
                0 => value[0] == 0 ? "False" : "True",
                1 => ((sbyte)value[0]).ToString(System.Globalization.CultureInfo.InvariantCulture),
                2 => BinaryPrimitives.ReadInt16LittleEndian(value).ToString(System.Globalization.CultureInfo.InvariantCulture),
                3 => BinaryPrimitives.ReadInt32LittleEndian(value).ToString(System.Globalization.CultureInfo.InvariantCulture),
                4 => BinaryPrimitives.ReadInt64LittleEndian(value).ToString(System.Globalization.CultureInfo.InvariantCulture),
                _ => (BinaryPrimitives.ReadInt16LittleEndian(value) / 2048.0)
                    .ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture),
            });
        }
        // An empty value area, as triggers use, still succeeds.
        result = values.Count == 0 ? "No value (trigger/empty)" : string.Join(", ", values);
        return true;
    }

    private static string Interpret(byte category, byte parameter, byte type, byte operation, ReadOnlySpan<byte> bytes, string fallback)
    {
        // Only assign operations (0) get special formatting; other operations keep the generic
        // value text.
        if (operation != 0) return fallback;
        // Video mode needs exactly five single-byte values: frame rate, a flag that divides the
        // rate by 1.001, an index into systems, an interlace flag and a zero byte.
        if (category == 1 && parameter == 0 && type == 1 && bytes.Length == 5)
        {
            string[] systems =
            [
                "NTSC", "PAL", "720", "1080",
                "2K DCI", "2K 16:9", "UHD", "3K anamorphic",
                "4K DCI", "4K 16:9", "4.6K 2.4:1", "4.6K",
            ];
            if (bytes[1] > 1 || bytes[2] >= systems.Length || bytes[3] > 1 || bytes[4] != 0)
                return "Unrecognized video mode values: " + fallback;
            // Bytes 30 and 1 give 30 / 1.001, shown as 29.97 fps.
            var rate = bytes[0] / (bytes[1] == 1 ? 1.001 : 1);
            return $"{systems[bytes[2]]} {(bytes[3] == 1 ? "interlaced" : "progressive")} · {rate.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} fps · YCbCr";
        }
        // Two int16 values, printed as colour temperature in kelvin and a tint.
        if (category == 1 && parameter == 2 && type == 2 && bytes.Length == 4)
            return $"{BinaryPrimitives.ReadInt16LittleEndian(bytes)} K · tint {BinaryPrimitives.ReadInt16LittleEndian(bytes[2..])}";
        // Exposure keeps the generic int32 text and gains a microsecond unit; absolute zoom
        // likewise gains millimetres.
        if (category == 1 && parameter == 5 && type == 3 && bytes.Length == 4) return fallback + " µs";
        if (category == 0 && parameter == 7 && type == 2 && bytes.Length == 2) return fallback + " mm";
        if (category == 1 && parameter == 7 && type == 1 && bytes.Length == 1)
            return bytes[0] switch { 0 => "Film", 1 => "Video", 2 => "Extended video", _ => $"Unknown dynamic range mode {bytes[0]}" };
        return fallback;
    }

    /// <summary>
    /// Names for known category/parameter pairs; any other pair reads "Uninterpreted parameter"
    /// while its numbers still appear in the summary.
    /// </summary>
    private static string ParameterName(byte category, byte parameter) => category switch
    {
        0 => parameter switch { 0 => "Focus", 1 => "Autofocus", 2 => "Aperture (AV)", 3 => "Aperture (normalized)", 4 => "Aperture (ordinal)", 5 => "Auto aperture", 6 => "Optical image stabilization", 7 => "Absolute zoom", 8 => "Zoom (normalized)", 9 => "Zoom speed", _ => "Uninterpreted parameter" },
        1 => parameter switch { 0 => "Video mode", 1 => "Gain", 2 => "White balance", 3 => "Auto white balance", 4 => "Restore auto white balance", 5 => "Exposure", 6 => "Exposure (ordinal)", 7 => "Dynamic range mode", 8 => "Sharpening", 9 => "Recording format", 10 => "Auto exposure mode", _ => "Uninterpreted parameter" },
        8 => parameter switch { 0 => "Lift", 1 => "Gamma", 2 => "Gain correction", 3 => "Offset correction", 4 => "Contrast", 5 => "Luma mix", 6 => "Hue/saturation", 7 => "Reset color correction", _ => "Uninterpreted parameter" },
        10 => parameter switch { 0 => "Codec", 1 => "Transport mode", 2 => "Playback control", _ => "Uninterpreted parameter" },
        11 => parameter switch { 0 => "Pan/tilt velocity", 1 => "PTZ preset", _ => "Uninterpreted parameter" },
        _ => "Uninterpreted parameter",
    };
}

/// <summary>
/// One name/value line of decoded output; any non-empty result from Decode starts with "decode
/// status".
/// </summary>
public sealed record AncillaryDecodedField(string Name, string Value);

/*
 * Reads a four-byte ancillary payload, identified by DID 0x41 and SDID 1, into a
 * VideoPayloadIdentifier record, then turns it into labelled display rows. TryDecode checks the
 * packet in a fixed order: packet identity, payload length, the supported standard bytes, reserved
 * bits and field combinations, picture rate, and sampling and colorimetry. It returns false with a
 * status message at the first check that fails. Otherwise it derives every field and returns true.
 * Describe calls TryDecode, so a rejected packet still produces a row that explains why.
 */
using System.Globalization;

namespace BroadcastMonitor.Core;

/// <summary>
/// Immutable decode result. Standard keeps the raw first byte, StandardName holds the label the
/// decoder chose for it, and Sampling is the label for SamplingCode.
/// </summary>
public sealed record VideoPayloadIdentifier(
    byte Standard, string StandardName, int Width, int Height, double FramesPerSecond, VideoScanType ScanType,
    int SamplingCode, string Sampling, int BitDepth, VideoColorSpace ColorSpace, VideoTransferFunction Transfer,
    VideoCodeRange Range, bool IsIctcp, bool RequiresColorVanc);

public static class VideoPayloadIdentifierDecoder
{
    public static bool IsPacket(VideoAncillaryPacket packet) => packet.Did == 0x41 && packet.Sdid == 1;

    public static bool TryDecode(VideoAncillaryPacket packet,
        out VideoPayloadIdentifier? result, out string status)
    {
        // Both outputs are set before any check, so every false return leaves result null. The
        // initial status covers the non-packet case.
        result = null; status = "Not a payload identifier";
        if (!IsPacket(packet)) return false;
        ReadOnlySpan<byte> v = packet.Payload.Span;
        // The payload must be exactly four bytes. A shorter or longer one is rejected, never
        // truncated or padded.
        if (v.Length != 4) { status = "Malformed ST 352: expected four payload bytes"; return false; }
        byte standardByte = v[0], transport = v[1], sampling = v[2], depth = v[3];
        string? name = standardByte switch
        {
            0x84 => "HD-SDI · 720-line (ST 292-1)", 0x85 => "HD-SDI · 1080-line (ST 292-1)",
            0x88 => "3G-SDI Level A · 720-line (ST 425-1)", 0x89 => "3G-SDI Level A · 1080-line (ST 425-1)",
            0xC0 => "6G-SDI · 2160-line (ST 2081-10)", 0xC1 => "6G-SDI · 1080-line (ST 2081-10)",
            0xCE => "12G-SDI · 2160-line (ST 2082-10)", 0xCF => "12G-SDI · 1080-line (ST 2082-10)", _ => null
        };
        // A first byte outside the switch's eight values stops decoding here. The status shows it
        // in hex; for example, 0x86 appears as "0x86".
        if (name is null) { status = $"Unsupported ST 352 standard/layout 0x{standardByte:X2}; raw payload retained"; return false; }
        bool hd720 = standardByte == 0x84, hd1080 = standardByte == 0x85;
        bool hdSd = hd720 || hd1080;
        bool uhd = standardByte == 0xC0 || standardByte == 0xCE;
        bool dualLink1080 = standardByte == 0xC1 || standardByte == 0xCF;
        // The low nibble of the third byte selects the sampling label. The low two bits of the
        // fourth byte drive bit depth and range further down.
        int multiLink = sampling & 0x0F, linkControl = depth & 0x03;
        bool alpha = (transport & 0x40) != 0, twoSampleInterleave = (transport & 0x80) != 0;
        // This is the per-standard mask of fourth-byte bits that must be zero. Any set bit under
        // the mask makes the combined check below fail.
        int reserved = standardByte switch
        {
            0x84 => 0xFE, 0x85 => 0x40 | 0xEC, 0x88 => 0x40 | 0xEC, 0x89 => 0x40 | 0xEC, _ => 0xE8
        };
        // Each clause is independent, so a single matching clause is enough to reject the packet.
        if ((depth & reserved) != 0 ||
            (hd720 && ((transport & 0xB0) != 0 || sampling != 0 || !alpha)) ||
            (standardByte == 0x85 && (multiLink != 0 || linkControl == 2)) ||
            (standardByte == 0xC0 && linkControl > 1) ||
            (!hd720 && twoSampleInterleave && !alpha) ||
            ((uhd || dualLink1080) && (!alpha || !twoSampleInterleave)))
        {
            status = "Unsupported/reserved ST 352 field combination"; return false;
        }
        // Rate codes 1 and 12–15 give a rate only for 0xC1 and 0xCF. For any other standard they
        // fall through to 0 and are rejected. For example, code 10 gives 60000/1001, about 59.94.
        int rateCode = transport & 0x0F;
        double rate = rateCode switch
        {
            2 => 24000.0 / 1001, 3 => 24, 4 => 48000.0 / 1001, 5 => 25,
            6 => 30000.0 / 1001, 7 => 30, 8 => 48, 9 => 50,
            10 => 60000.0 / 1001, 11 => 60,
            1 when dualLink1080 => 96000.0 / 1001, 12 when dualLink1080 => 96, 13 when dualLink1080 => 100,
            14 when dualLink1080 => 120000.0 / 1001, 15 when dualLink1080 => 120,
            _ => 0
        };
        if (rate == 0) { status = "Unspecified/reserved ST 352 picture rate"; return false; }
        // For 0x85 and 0xC0, the 30.001 limit admits 30000/1001 and 30 but rejects 48 and higher.
        if (((standardByte == 0x85 || standardByte == 0xC0) && rate > 30.001) ||
            (hd720 && (rateCode == 4 || rateCode == 8)) || (standardByte == 0x88 && ((sampling & 0x40) != 0 || !alpha)))
        { status = "Unsupported ST 352 picture rate/scan combination for this interface"; return false; }
        string? samplingName = multiLink switch
        {
            0 => "YCbCr 4:2:2", 1 => "YCbCr 4:4:4", 2 => "RGB 4:4:4",
            3 => "YCbCr 4:2:0", 4 => "YCbCr+A 4:2:2:4", 5 => "YCbCr+A 4:4:4:4",
            6 => "RGB+A 4:4:4:4", 7 => "ST 2048-2 full-scale RGB (Color VANC required)",
            8 => "YCbCr+data 4:2:2:4", 9 => "YCbCr+data 4:4:4:4",
            10 => "RGB+data 4:4:4:4", 14 => "XYZ 4:4:4", _ => null
        };
        if (samplingName is null) { status = $"Unsupported/reserved ST 352 sampling code {multiLink}"; return false; }
        // Because & binds tighter than |, hd1080 moves sampling bit 7 into bit 1 and bit 4 into
        // bit 0. Other standards read bits 4–5 directly. For example, sampling 0x80 on 0x85 gives
        // 2, which is Rec2020.
        int colorimetry = hd1080 ? (sampling >> 6) & 0x02 | ((sampling >> 4) & 0x01) : (sampling >> 4) & 0x03;
        if (hd1080 && colorimetry == 1) { status = "Reserved ST 292-1 colorimetry code"; return false; }
        // Sampling code 7, or colorimetry 1 outside HD-SDI, marks the record as needing Color
        // VANC. Color space and transfer are then reported as Unknown.
        bool requiresVanc = multiLink == 7 || (!hdSd && colorimetry == 1);
        VideoColorSpace color = hd720 ? VideoColorSpace.Unknown :
            colorimetry switch { 0 => VideoColorSpace.Rec709, 2 => VideoColorSpace.Rec2020, _ => VideoColorSpace.Unknown };
        VideoTransferFunction transfer = hd720 || requiresVanc ? VideoTransferFunction.Unknown :
            ((transport >> 4) & 0x03) switch
            { 0 => VideoTransferFunction.Sdr, 1 => VideoTransferFunction.Hlg, 2 => VideoTransferFunction.Pq, _ => VideoTransferFunction.Unknown };
        // On HD-SDI, link control 0 gives 8 bits and any other value gives 10. On the faster
        // interfaces, 0 or 1 gives 10 bits and 2 or 3 gives 12.
        int depthValue = hdSd ? (linkControl == 0 ? 8 : 10) :
            ((linkControl == 0 || linkControl == 1) ? 10 : 12);
        VideoCodeRange range = hd720 ? VideoCodeRange.Limited :
            hd1080 ? (linkControl == 3 ? VideoCodeRange.Full : VideoCodeRange.Limited) :
            (linkControl == 0 || linkControl == 3 ? VideoCodeRange.Full : VideoCodeRange.Limited);
        int lines = uhd ? 2160 : standardByte is 0x84 or 0x88 ? 720 : 1080;
        // 720-line pictures are 1280 wide. Otherwise sampling bit 6 picks 1920 or 2048, and the
        // width is doubled for the 2160-line standards, so 0xC0 with bit 6 set gives 4096 × 2160.
        int activeWidth = lines == 720 ? 1280 : ((sampling & 0x40) == 0 ? 1920 : 2048) * (uhd ? 2 : 1);
        // Scan is Progressive when the standard is 0x84 or the interleave flag (transport bit 7)
        // is set. Otherwise transport bit 6 gives Interlaced, and without it the scan is
        // PerPicture.
        var scan = hd720 || twoSampleInterleave ? VideoScanType.Progressive : alpha ? VideoScanType.Interlaced : VideoScanType.PerPicture;
        bool ictcp = !hd720 && (depth & 0x10) != 0;
        // Only the YCbCr prefix is rewritten. RGB and XYZ labels stay unchanged.
        if (ictcp) samplingName = samplingName.Replace("YCbCr", "ICtCp", StringComparison.Ordinal);
        result = new VideoPayloadIdentifier(standardByte, name, activeWidth, lines, rate, scan, multiLink, samplingName, depthValue,
            requiresVanc ? VideoColorSpace.Unknown : color, transfer, range, ictcp, requiresVanc);
        status = "Decoded supported ST 352 fields; not a complete conformance check";
        return true;
    }

    /// <summary>
    /// Returns no rows for a non-packet and a single status row for a failed decode. A successful
    /// decode gives ten rows, starting with the status.
    /// </summary>
    public static IReadOnlyList<AncillaryDecodedField> Describe(VideoAncillaryPacket packet)
    {
        if (!IsPacket(packet)) return [];
        if (!TryDecode(packet, out var decoded, out var status))
            return [new AncillaryDecodedField("decode status", status)];
        return
        [
            new AncillaryDecodedField("decode status", status),
            new AncillaryDecodedField("interface / picture", decoded!.StandardName),
            new AncillaryDecodedField("picture dimensions", $"{decoded.Width} × {decoded.Height}"),
            new AncillaryDecodedField("picture scan", decoded.ScanType.ToString()),
            new AncillaryDecodedField("picture cadence", decoded.FramesPerSecond.ToString("0.######", CultureInfo.InvariantCulture) + " frames/s"),
            new AncillaryDecodedField("sampling", decoded.Sampling),
            new AncillaryDecodedField("signal bit depth", decoded.BitDepth.ToString(CultureInfo.InvariantCulture)),
            new AncillaryDecodedField("colorimetry", decoded.RequiresColorVanc ? "Color VANC required; not decoded" : decoded.ColorSpace.ToString()),
            new AncillaryDecodedField("transfer", decoded.Transfer.ToString()),
            new AncillaryDecodedField("signal range", decoded.Range == VideoCodeRange.Full ? "Full (protected-code mapping applies)" : decoded.Range.ToString())
        ];
    }
}

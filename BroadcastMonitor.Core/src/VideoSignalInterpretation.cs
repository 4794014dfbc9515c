/*
 * Chooses a color space, transfer function and code range for a captured signal, each with a text
 * origin, plus a joined list of notes. ST 352 packets are decoded first and checked against the
 * capture's size, cadence and scan. Any decode failure, disagreement or unsupported feature
 * discards the identifier entirely. Device metadata then wins over a surviving identifier, which
 * wins over fixed defaults, and conflicts are only recorded as notes. Range stays Unknown unless
 * the identifier says limited and matches the capture format.
 */
namespace BroadcastMonitor.Core;

/// <summary>
/// Decoder-facing encoding contract. Device metadata, ST 352 and resolution
/// fallbacks include transparent provenance; scene brightness is never inferred.
/// </summary>
public sealed record VideoSignalInterpretation(
    VideoColorSpace ColorSpace, VideoTransferFunction Transfer, VideoCodeRange Range,
    string ColorSpaceOrigin, string TransferOrigin, string RangeOrigin, string Notes);

/// <summary>
/// Resolves a complete decoder contract from device metadata first, SMPTE ST
/// 352 secondarily, and explicit resolution defaults last. Device HDR metadata
/// without a supported EOTF leaves the transfer unknown unless ST 352 supplies
/// it, and is noted. Conflicting ST 352 cannot select wrong primaries.
/// </summary>
public static class VideoSignalInterpreter
{
    public static VideoSignalInterpretation Resolve(VideoSignalMetadata signal,
        IReadOnlyList<VideoAncillaryPacket> packets)
    {
        var notes = new List<string>();
        VideoPayloadIdentifier? payload = null;
        // Any rejected or inconsistent identifier clears this flag; once false, nothing from ST
        // 352 is used, though its notes remain.
        bool safe = true;
        foreach (var packet in packets)
        {
            if (!VideoPayloadIdentifierDecoder.IsPacket(packet)) continue;
            if (!VideoPayloadIdentifierDecoder.TryDecode(packet, out var decoded, out var detail))
            {
                safe = false; notes.Add(detail); continue;
            }
            // The last decoded identifier is kept, but any difference from an earlier one disables
            // automatic use.
            if (payload is not null && decoded != payload)
            {
                safe = false; notes.Add("Conflicting ST 352 picture identifiers; automatic use disabled");
            }
            payload = decoded;
        }
        // Frame rates must agree within 0.001. A nonpositive capture rate or any size mismatch
        // rejects the identifier, while an unknown or absent capture scan type skips the scan
        // check.
        if (payload is not null &&
            (payload.Width != signal.Width || payload.Height != signal.Height ||
             signal.FramesPerSecond <= 0 ||
             Math.Abs(payload.FramesPerSecond - signal.FramesPerSecond) > 0.001 ||
             signal.ScanType is { } signalScan and not VideoScanType.Unknown &&
                 signalScan != payload.ScanType))
        {
            safe = false;
            notes.Add("ST 352 picture does not match capture dimensions/cadence/scan; automatic use disabled");
        }
        if (payload is not null && (payload.IsIctcp || payload.SamplingCode is 7 or 14 || payload.RequiresColorVanc))
        {
            safe = false;
            notes.Add("ST 352 requires unsupported ICtCp/XYZ/Color VANC interpretation; automatic use disabled");
        }
        var safePayload = safe ? payload : null;

        // Only these three device codes are recognized; any other code leaves the color space to
        // ST 352 or the height fallback.
        var deviceColorSpace = signal.ColorSpaceCode switch
        {
            842019376 => VideoColorSpace.Rec2020,
            1916153905 => VideoColorSpace.Rec601,
            1916219449 => VideoColorSpace.Rec709,
            _ => VideoColorSpace.Unknown
        };
        // Without HDR metadata the device supplies no transfer at all, and EOTF codes other than
        // 0, 2 and 3 stay Unknown.
        var deviceTransfer = !signal.HasHdrMetadata
            ? VideoTransferFunction.Unknown
            : signal.EotfCode switch
            {
                0 => VideoTransferFunction.Sdr,
                2 => VideoTransferFunction.Pq,
                3 => VideoTransferFunction.Hlg,
                _ => VideoTransferFunction.Unknown
            };

        var colorSpace = deviceColorSpace != VideoColorSpace.Unknown
            ? deviceColorSpace : safePayload?.ColorSpace ?? VideoColorSpace.Unknown;
        string colorOrigin = deviceColorSpace != VideoColorSpace.Unknown ? "Device metadata"
            : colorSpace != VideoColorSpace.Unknown ? "ST 352 picture identifier"
            : "Resolution fallback (inferred)";
        // For example, an untagged 720×576 capture becomes Rec601 and an untagged 1920×1080
        // capture becomes Rec709.
        if (colorSpace == VideoColorSpace.Unknown)
            colorSpace = signal.Height <= 576 ? VideoColorSpace.Rec601 : VideoColorSpace.Rec709;

        var transfer = deviceTransfer != VideoTransferFunction.Unknown
            ? deviceTransfer : safePayload?.Transfer ?? VideoTransferFunction.Unknown;
        string transferOrigin = deviceTransfer != VideoTransferFunction.Unknown ? "Device HDR metadata"
            : transfer != VideoTransferFunction.Unknown ? "ST 352 picture identifier"
            : signal.HasHdrMetadata ? "Unsupported/missing device EOTF"
            : "Untagged SDR fallback (inferred)";
        // HDR metadata with an unusable EOTF and no identifier transfer leaves the transfer
        // Unknown instead of assuming SDR.
        if (transfer == VideoTransferFunction.Unknown && !signal.HasHdrMetadata)
            transfer = VideoTransferFunction.Sdr;

        bool colorSpaceConflict = safePayload is not null && deviceColorSpace != VideoColorSpace.Unknown &&
            safePayload.ColorSpace != VideoColorSpace.Unknown && deviceColorSpace != safePayload.ColorSpace;
        if (colorSpaceConflict)
            notes.Add("Device colorspace conflicts with ST 352; device metadata retained");
        if (safePayload is not null && deviceTransfer != VideoTransferFunction.Unknown &&
            safePayload.Transfer != VideoTransferFunction.Unknown && deviceTransfer != safePayload.Transfer)
            notes.Add("Device EOTF conflicts with ST 352; device metadata retained");

        var range = VideoCodeRange.Unknown;
        string rangeOrigin = "Capture-format default";
        if (safePayload is not null)
        {
            // Sampling codes 2, 6 and 10 must pair with Bgra8, Rgb10 or Rgb12, and all other codes
            // with the remaining formats. The bit depth must also equal the format's depth (8, 10
            // or 12, otherwise 0). A code outside that set must also be 0 with Uyvy8 or V210. For
            // example, code 0 on V210 at depth 10 passes all three checks.
            bool flagCompatible = safePayload.SamplingCode
                is 2 or 6 or 10;
            bool formatCompatible = flagCompatible ==
                    signal.PixelFormat is VideoPixelFormat.Bgra8 or
                        VideoPixelFormat.Rgb10 or VideoPixelFormat.Rgb12 &&
                safePayload.BitDepth ==
                    signal.PixelFormat switch
                    {
                        VideoPixelFormat.Uyvy8 or VideoPixelFormat.Bgra8 => 8,
                        VideoPixelFormat.V210 or VideoPixelFormat.Rgb10 => 10,
                        VideoPixelFormat.Rgb12 => 12,
                        _ => 0
                    } &&
                (flagCompatible ||
                    safePayload.SamplingCode == 0 &&
                        signal.PixelFormat is VideoPixelFormat.Uyvy8 or
                            VideoPixelFormat.V210);
            // Only a limited-range identifier on a compatible format with no colorspace conflict
            // changes the range; full range is only noted and never applied.
            if (safePayload.Range == VideoCodeRange.Limited && formatCompatible && !colorSpaceConflict)
            {
                range = VideoCodeRange.Limited; rangeOrigin = "ST 352; matching capture sampling/precision";
            }
            else if (safePayload.Range == VideoCodeRange.Full)
                notes.Add("ST 352 full range uses protected-code mapping; automatic range change is not supported");
            else
                notes.Add(colorSpaceConflict
                    ? "Conflicting colorspace may indicate capture conversion; range default retained"
                    : "Capture sampling/precision differs from ST 352; range default retained");
        }
        if (signal.ColorSpaceCode is not null && deviceColorSpace == VideoColorSpace.Unknown)
            notes.Add("Unknown device colorspace code retained in source details");
        if (signal.HasHdrMetadata && deviceTransfer == VideoTransferFunction.Unknown)
            notes.Add("Device HDR EOTF is missing or unsupported");
        // Duplicate notes are removed before joining.
        return new(colorSpace, transfer, range, colorOrigin, transferOrigin, rangeOrigin,
            string.Join(" · ", notes.Distinct()));
    }
}

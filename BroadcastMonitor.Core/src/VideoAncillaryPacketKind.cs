/*
 * Ancillary packets are classified by blanking area, vertical or horizontal, and by payload type;
 * Unknown is zero in both enums, so a default value means unclassified.
 */
namespace BroadcastMonitor.Core;

public enum VideoAncillaryDataSpace
{
    Unknown = 0,
    VerticalAncillary = 1,
    HorizontalAncillary = 2,
}

public enum VideoAncillaryPacketKind
{
    Unknown = 0,
    Timecode = 1,
    Caption = 2,
    ActiveFormatDescription = 3,
    BarData = 4,
    Scte104 = 5,
    Scte35 = 6,
    KlvMetadata = 7,
    PayloadIdentifier = 8,
    AudioMetadata = 9,
    DynamicHdrMetadata = 10,
    CameraMetadata = 11,
    Teletext = 12,
    SourceMetadata = 13,
    VendorSpecific = 14,
}

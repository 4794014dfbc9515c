/*
 * Where a timecode was read from, and flag bits that combine; None means no flag is set.
 */
namespace BroadcastMonitor.Core;

public enum VideoTimecodeSource
{
    Unknown,
    Ltc,
    Vitc,
    VitcField2,
    Rp188Ltc,
    Rp188Vitc1,
    Rp188Vitc2,
    Rp188HighFrameRate,
    Serial,
    Ndi,
    Generated,
}

[Flags]
public enum VideoTimecodeFlags
{
    None = 0,
    DropFrame = 1 << 0,
    FieldMark = 1 << 1,
    ColorFrame = 1 << 2,
    RecordingTriggerPresent = 1 << 3,
    RecordingTriggered = 1 << 4,
}

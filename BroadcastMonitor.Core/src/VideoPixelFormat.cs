namespace BroadcastMonitor.Core;

/// <summary>
/// These values carry no explicit numbers, so reordering changes stored values.
/// </summary>
public enum VideoPixelFormat
{
    Uyvy8,
    V210,
    Bgra8,
    Rgb10,
    Rgb12,
    Bgra16,
    BgraFloat,
    Gbrp16
}

/// <summary>Scan topology of an encoded video signal.</summary>
public enum VideoScanType
{
    Progressive,
    Interlaced,
    /// <summary>Progressive transport divided into field-like planes, such as PsF or segmented frames.</summary>
    ProgressiveSegmentedFrame,
    /// <summary>Scan signalled by each picture rather than by the interface.</summary>
    PerPicture,
    /// <summary>
    /// Unknown comes last, so it is not the default value.
    /// </summary>
    Unknown
}

namespace BroadcastMonitor.Core;

/// <summary>Concrete SDK wire layout. Add a format here and in every selected provider.</summary>
public enum PixelBufferFormat
{
    /// <summary>
    /// Numeric values are explicit and keep existing numbers stable, so append new formats rather
    /// than renumbering.
    /// </summary>
    Uyvy8 = 0,
    V210 = 1,
    R210 = 2,
    Rgb12LittleEndian = 3,
    Bgra8 = 4,
    Bgra16Adobe = 5,
    BgraFloat = 6,
    Gbrp16 = 7,
    Yuyv8 = 8,
    Rgba8 = 9,
    Argb8 = 10,
    Rgba16LittleEndian = 11,
    RgbaHalf = 12,
    RgbaFloat = 13,
    Nv12 = 14,

    /// <summary>Semiplanar 420 with 10 significant bits in each little-endian 16-bit code.</summary>
    P010 = 15,

    /// <summary>Semiplanar 420 stored in the most-significant bits of each little-endian 16-bit code.</summary>
    P016 = 16,

    /// <summary>
    /// Fully planar 420, as opposed to the semiplanar Nv12, P010 and P016.
    /// </summary>
    Yuv420P8 = 17,
    Yuv420P10LittleEndian = 18,
    Yuv420P16LittleEndian = 19
}

public enum VideoColorSpace
{
    Unknown,
    Rec601,
    Rec709,
    Rec2020,
    DisplayP3
}

/// <summary>
/// Limited uses reduced code values, Full uses the whole code range.
/// </summary>
public enum VideoCodeRange { Unknown, Limited, Full }

/// <summary>How RGB is derived when the input color space is not RGB.</summary>
public enum PixelBufferRange
{
    /// <summary>
    /// Full maps the complete code range to RGB.
    /// </summary>
    Full,
    VideoLimited,

    /// <summary>16..235 RGB.</summary>
    SmpteRgb
}

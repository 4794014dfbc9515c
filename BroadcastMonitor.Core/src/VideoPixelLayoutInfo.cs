/*
 * Classifies pixel formats as RGB or not, gives the code treated as full scale for each, and maps
 * each to a shader format number. The frame overload returns 7 or 8 for opaque Bgra16 and
 * BgraFloat, numbers the format-only overload never produces.
 */
namespace BroadcastMonitor.Core;

/// <summary>
/// Code scale and shader format selector for each pixel format.
/// </summary>
public static class VideoPixelLayoutInfo
{
    public static bool IsRgb(VideoPixelFormat format) => format is
        VideoPixelFormat.Bgra8 or VideoPixelFormat.Rgb10 or
        VideoPixelFormat.Rgb12 or VideoPixelFormat.Bgra16 or
        VideoPixelFormat.BgraFloat or VideoPixelFormat.Gbrp16;

    /// <summary>
    /// Bgra16 and BgraFloat use 32768, matching ExtendedRgbReader's normalisation. Gbrp16 uses
    /// 65535, and Bgra8, Uyvy8 and any unlisted format fall to 255.
    /// </summary>
    public static int Scale(VideoPixelFormat format) => format switch {
        VideoPixelFormat.V210 or VideoPixelFormat.Rgb10 => 1023,
        VideoPixelFormat.Rgb12 => 4095,
        VideoPixelFormat.Gbrp16 => 65535,
        VideoPixelFormat.Bgra16 or VideoPixelFormat.BgraFloat => 32768,
        _ => 255
    };

    /// <summary>Shader-visible format selector.</summary>
    public static int GpuFormat(VideoPixelFormat format) => format switch {
        VideoPixelFormat.Bgra8 => 0,
        VideoPixelFormat.Uyvy8 => 1,
        VideoPixelFormat.V210 => 2,
        VideoPixelFormat.Rgb10 => 3,
        VideoPixelFormat.Rgb12 => 4,
        VideoPixelFormat.Bgra16 => 5,
        VideoPixelFormat.BgraFloat => 6,
        VideoPixelFormat.Gbrp16 => 9,
        _ => throw new NotSupportedException()
    };

    /// <summary>Selects distinct shader formats for opaque 16-bit and float BGRA.</summary>
    public static int GpuFormat(VideoFrame frame)
    {
        // Opaque frames get their own selectors. Formats with no shader number still throw
        // NotSupportedException through the fallback call.
        if (frame.PixelFormat == VideoPixelFormat.Bgra16 &&
            frame.AlphaMode == VideoAlphaMode.Opaque) return 7;
        if (frame.PixelFormat == VideoPixelFormat.BgraFloat &&
            frame.AlphaMode == VideoAlphaMode.Opaque) return 8;
        return GpuFormat(frame.PixelFormat);
    }
}

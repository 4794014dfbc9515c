using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Inverts a decoded chroma pair into display R'G'B' trace colour.
/// </summary>
public static class VectorscopeTraceColor
{
    /// <summary>
    /// Converts limited-range chroma samples at <paramref name="scale"/> into display R'G'B'.
    /// </summary>
    public static (byte Blue, byte Green, byte Red) FromChroma(
        int cb,
        int cr,
        int scale,
        VideoColorSpace colorSpace = VideoColorSpace.Rec709)
    {
        // 10-bit samples centre on 512 with a 896-code span; everything else is treated as 8-bit,
        // centred on 128 with a 224 span.
        var center = scale == 1023 ? 512 : 128;
        var chromaRange = scale == 1023 ? 896 : 224;
        return FromChromaCore(cb, cr, center, chromaRange, colorSpace);
    }

    /// <summary>Converts chroma samples sharing <paramref name="scale"/> as both centre and peak.</summary>
    public static (byte Blue, byte Green, byte Red) FromFullRangeChroma(
        int cb,
        int cr,
        int scale,
        VideoColorSpace colorSpace = VideoColorSpace.Rec709)
    {
        // Centre is half of scale rounded up, e.g. a scale of 255 gives a centre of 128.
        var center = (scale + 1) / 2;
        return FromChromaCore(cb, cr, center, scale, colorSpace);
    }

    /// <summary>
    /// A cell of the vectorscope's colour-wheel background: a trace colour tuple, which holds blue,
    /// green, red in that order (see FromChromaCore), as B8G8R8 with blue in the low byte and 1 in
    /// the top byte marking the cell as tinted.
    /// </summary>
    internal static uint WheelCell((byte, byte, byte) color)
    {
        var (blue, green, red) = color;
        return (uint)(blue | green << 8 | red << 16) | 0x0100_0000;
    }

    static (byte Blue, byte Green, byte Red) FromChromaCore(
        int cb,
        int cr,
        int center,
        int chromaRange,
        VideoColorSpace colorSpace)
    {
        // Per-space chroma-to-RGB weights in 16.16 fixed point; the default row serves BT.709 and
        // Unspecified.
        var (rv, gu, gv, bu) = colorSpace switch
        {
            VideoColorSpace.Rec601 => (91881, -22553, -46802, 116130),
            VideoColorSpace.Rec2020 => (96639, -10784, -37444, 123299),
            _ => (103206, -12275, -30677, 121609)
        };
        var u = cb - center;
        var v = cr - center;
        // A long keeps sample × weight × 255 from overflowing an int; dividing by span × 65536
        // removes both the range and the fixed-point scale.
        var denominator = (long)chromaRange * 65536;
        var red = 128 + ComponentReader.DivideRoundSigned((long)v * rv * 255, denominator);
        var green = 128 + ComponentReader.DivideRoundSigned(
            ((long)u * gu + (long)v * gv) * 255,
            denominator);
        // The tuple holds blue, green, red in that order; callers rely on that ordering.
        return ((byte)Math.Clamp(128 + ComponentReader.DivideRoundSigned(
                (long)u * bu * 255,
                denominator), 0, 255),
            (byte)Math.Clamp(green, 0, 255), (byte)Math.Clamp(red, 0, 255));
    }
}

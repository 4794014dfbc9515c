/*
 * Renders one row of a video frame as opaque 32-bit BGRA pixels for the chosen channel view, using
 * AVX2. It handles 8 pixels per step, or 6 for V210, and returns how many pixels it wrote, so the
 * caller finishes the rest. A return of 0 means the format or channel is not handled here. UYVY
 * and V210 give Y, Cb and Cr directly; other formats are read as RGB, and luma and chroma are then
 * derived with fixed-point weights. Coloured Cb and Cr views look each level up in a cached
 * palette built from vectorscope trace colours.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Runtime.InteropServices;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal static class PictureAnalysisSimd
{
    /// <summary>
    /// Holds one palette per combination of colour space, Cb or Cr, level scale and full range.
    /// GetOrAdd lets concurrent renders share a palette once it is built.
    /// </summary>
    private static readonly ConcurrentDictionary<(VideoColorSpace Color, bool Cb, int Scale, bool FullRange), uint[]> ChromaColors = new();

    public static int Render(
        ReadOnlySpan<byte> input,
        Span<byte> output,
        int width,
        VideoFrame frame,
        VideoChannelView channel,
        bool grayscale,
        LuminanceTransform transform)
    {
        if (channel == VideoChannelView.HueSaturation)
            return PictureHueSaturationSimd.Render(input, output, frame);
        // A return of 0 means no pixels were produced, so the caller renders the whole row by its
        // own path.
        if (!LuminanceTransform.SupportsSimd(frame.PixelFormat) ||
            channel is not (VideoChannelView.Luminance or (>= VideoChannelView.Hue and <= VideoChannelView.Alpha)))
            return 0;

        // For UYVY and V210 the read returns luma, Cb and Cr in the red, green and blue vectors,
        // which is how the luminance branch below picks them.
        bool native = frame.PixelFormat is VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210;
        // V210 packs six pixels into each 16-byte block, so it advances by 6 pixels, while the
        // other formats fill all 8 lanes.
        int stride = frame.PixelFormat == VideoPixelFormat.V210 ? 6 : 8;
        int scale = transform.Scale;
        uint[]? palette = null;
        // The pattern binds to channel, so the test reads as "not grayscale, and channel is Cb or
        // Cr". Only coloured chroma views use a palette.
        if (!grayscale && channel is VideoChannelView.Cb or VideoChannelView.Cr)
        {
            // Every colour space other than Rec709 and Rec2020 falls back to the Rec601 palette.
            VideoColorSpace color = frame.ColorSpace is VideoColorSpace.Rec709 or VideoColorSpace.Rec2020 ? frame.ColorSpace : VideoColorSpace.Rec601;
            // Chroma derived from RGB is treated as full range, so the full-range flag is simply
            // the inverse of native.
            palette = ChromaColors.GetOrAdd((color, channel == VideoChannelView.Cb, scale, !native), static key => BuildPalette(key.Color, key.Cb, key.Scale, key.FullRange));
        }
        int x = 0;
        // The loop stops when fewer than stride pixels remain, and the returned x tells the caller
        // where the leftover tail starts.
        for (; x <= width - stride; x += stride)
        {
            Vector256<int> red;
            Vector256<int> green;
            Vector256<int> blue;
            // Hue and saturation need RGB even for native YUV formats, so those views go through
            // the transform's RGB readers.
            if (native && channel is not (VideoChannelView.Hue or VideoChannelView.Saturation))
                NativeYuvSimd.Read(input, x, frame.PixelFormat, out red, out green, out blue);
            else if (stride == 6)
                transform.ReadV210Rgb(input, x / 6, out red, out green, out blue);
            else
                transform.ReadEightRgb(input, x, frame.PixelFormat, out red, out green, out blue);

            if (channel is VideoChannelView.Hue or VideoChannelView.Saturation)
            {
                HsvSimd.Convert(red, green, blue, scale, out Vector256<int> hue, out Vector256<int> saturation);
                if (channel == VideoChannelView.Saturation)
                    red = green = blue = HsvSimd.Divide(Avx2.MultiplyLow(saturation, Vector256.Create(255)) + Vector256.Create(scale / 2), Vector256.Create(scale));
                else if (grayscale)
                    red = green = blue = HsvSimd.Divide(Avx2.MultiplyLow(hue, Vector256.Create(255)) + Vector256.Create(767), Vector256.Create(1535));
                else
                {
                    // Each channel of the hue colour is multiplied by saturation over scale, so
                    // zero saturation gives black and full saturation the pure hue.
                    HsvSimd.Color(hue, out red, out green, out blue);
                    red = HsvSimd.Divide(Avx2.MultiplyLow(red, saturation), Vector256.Create(scale));
                    green = HsvSimd.Divide(Avx2.MultiplyLow(green, saturation), Vector256.Create(scale));
                    blue = HsvSimd.Divide(Avx2.MultiplyLow(blue, saturation), Vector256.Create(scale));
                }
            }
            else
            {
                Vector256<int> luminance;
                if (native)
                    luminance = channel == VideoChannelView.Cb ? green : channel == VideoChannelView.Cr ? blue : red;
                else
                {
                    // The weights 13933, 46871 and 4732 sum to 65536 and match the BT.709 luma
                    // coefficients in 16.16 fixed point, with 32768 added for rounding. Equal R, G
                    // and B return that same value.
                    Vector256<int> converted = Avx2.ShiftRightLogical(Avx2.MultiplyLow(red, Vector256.Create(13933)) + Avx2.MultiplyLow(green, Vector256.Create(46871))
                        + Avx2.MultiplyLow(blue, Vector256.Create(4732)) + Vector256.Create(32768), 16);
                    // Scales B−Y or R−Y by 35318/65536 or 41615/65536. It rounds the magnitude,
                    // then restores the sign with Sign, which also keeps zero at zero. It then
                    // adds the midpoint (scale+1)/2 and clamps to 0..scale. With scale 255 and B−Y
                    // = 100: (3531800 + 32768) >> 16 = 54, and 54 + 128 = 182.
                    luminance = channel is VideoChannelView.Cb or VideoChannelView.Cr
                        ? Avx2.Min(Avx2.Max(Avx2.Sign(Vector256.AsInt32(Avx2.ShiftRightLogical(Avx2.Abs(Avx2.MultiplyLow(
                            (channel == VideoChannelView.Cb ? blue : red) - converted, Vector256.Create(channel == VideoChannelView.Cb ? 35318 : 41615))) + Vector256.Create(32768u), 16)),
                            Avx2.MultiplyLow((channel == VideoChannelView.Cb ? blue : red) - converted, Vector256.Create(channel == VideoChannelView.Cb ? 35318 : 41615))) + Vector256.Create((scale + 1) / 2), Vector256<int>.Zero), Vector256.Create(scale))
                        : converted;
                }
                // Without a palette the level is rescaled to 0..255. With a palette the raw level
                // in 0..scale becomes the index, because the palette has scale+1 entries.
                red = palette is null ? HsvSimd.Divide(Avx2.MultiplyLow(luminance, Vector256.Create(255)) + Vector256.Create(scale / 2), Vector256.Create(scale)) : luminance;
                green = red;
                blue = red;
            }

            // Packs B, G and R into the low three bytes and sets alpha to 255, giving BGRA order
            // in little-endian memory.
            Vector256<uint> value = palette is null
                ? Vector256.AsUInt32(blue) | Avx2.ShiftLeftLogical(Vector256.AsUInt32(green), 8) | Avx2.ShiftLeftLogical(Vector256.AsUInt32(red), 16) | Vector256.Create(0xFF000000)
                : Gather(palette, red);
            // Eight-pixel steps store all 32 bytes at once. V210 steps write only the six valid
            // lanes, so the two spare lanes do not overwrite the next pixels.
            if (stride == 8)
                Vector256.StoreUnsafe(Vector256.AsByte(value), ref MemoryMarshal.GetReference(output), (nuint)(x * 4));
            else
                for (int i = 0; i < 6; i++)
                    BinaryPrimitives.WriteUInt32LittleEndian(output.Slice((x + i) * 4, 4), value.GetElement(i));
        }
        return x;
    }

    /// <summary>
    /// Pins the palette and gathers one 32-bit entry per lane, using a scale of 4 bytes per index.
    /// The indices must lie in 0..scale; the RGB path clamps them to that range.
    /// </summary>
    private static unsafe Vector256<uint> Gather(uint[] palette, Vector256<int> indices)
    {
        fixed (uint* source = palette)
            return Avx2.GatherVector256(source, indices, 4);
    }

    /// <summary>
    /// Builds scale+1 colours, one for each level of the chosen chroma component, while the other
    /// component stays at the midpoint (scale+1)/2. For example, with scale 1023 a Cb palette
    /// varies Cb from 0 to 1023 with Cr fixed at 512.
    /// </summary>
    private static uint[] BuildPalette(VideoColorSpace color, bool cb, int scale, bool fullRange)
    {
        uint[] result = new uint[scale + 1];
        for (int level = 0; level <= scale; level++)
        {
            int fixedLevel = (scale + 1) / 2;
            int chromaCb = cb ? level : fixedLevel;
            int chromaCr = cb ? fixedLevel : level;
            (byte blue, byte green, byte red) = fullRange
                ? VectorscopeTraceColor.FromFullRangeChroma(chromaCb, chromaCr, scale, color)
                : VectorscopeTraceColor.FromChroma(chromaCb, chromaCr, scale, color);
            // Blue sits in the low byte, so little-endian memory holds B, G, R, A.
            result[level] = blue | (uint)green << 8 | (uint)red << 16 | 0xFF000000U;
        }
        return result;
    }
}

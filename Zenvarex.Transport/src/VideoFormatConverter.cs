using System.Buffers.Binary;

namespace Zenvarex.Transport;

/// <summary>
/// Converts rasters between layouts of one color model: any RGB layout to any other, and 8-bit
/// UYVY to and from 10-bit v210. Integer samples are scaled to the destination's bit depth with
/// rounding, 16-bit RGB with 32768 as full scale, as Core reads it; float samples are clipped to
/// 0..1 (NaN to 0) when written to an integer layout.
/// </summary>
public static class VideoFormatConverter
{
    /// <summary>
    /// Gives the format that converting source to layout produces: the same raster, rate and color
    /// description at the layout's packed stride, without alpha for 10-bit RGB. False when the
    /// layout is unknown, of the other color model, or would make an invalid format.
    /// </summary>
    public static bool TryGetFormat(VideoFormat source, uint layout, out VideoFormat destination)
    {
        destination = source;
        if (layout == source.PixelFormat) return true;
        try
        {
            if (VideoFormats.Layouts.FirstOrDefault(info => info.Id == layout) is not { } target || target.ColorModel != VideoFormats.Get(source).ColorModel)
                return false;
            var converted = source with
            {
                PixelFormat = layout, Stride = VideoFormat.Packed(layout, source.Width, source.Height).Stride,
                Alpha = layout == (uint)VideoFormatId.R210 ? AlphaMode.None : source.Alpha,
            };
            converted.Validate();
            destination = converted;
            return true;
        }
        catch (Exception error) when (error is ArgumentException or OverflowException) { return false; }
    }

    /// <summary>Converts one raster of from into to, which must be the format TryGetFormat gives.</summary>
    public static byte[] Convert(byte[] payload, VideoFormat from, VideoFormat to)
    {
        if (payload.Length != from.PayloadBytes || !TryGetFormat(from, to.PixelFormat, out var expected) || expected != to)
            throw new ArgumentException("The raster or the conversion does not match its formats.");
        if (from == to) return payload;
        var output = new byte[to.PayloadBytes];
        if (VideoFormats.Get(from).ColorModel == VideoColorModel.YCbCr)
        {
            // UYVY and v210 carry the same component order (Cb Y Cr Y ...); v210 packs three
            // 10-bit components into each little-endian 32-bit word.
            var components = new int[from.Width * 2];
            for (int y = 0; y < from.Height; y++)
            {
                var source = payload.AsSpan(y * from.Stride);
                var destination = output.AsSpan(y * to.Stride);
                for (int i = 0; i < components.Length; i++)
                    components[i] = from.PixelFormat == (uint)VideoFormatId.Uyvy8 ? source[i] << 2
                        : (int)(BinaryPrimitives.ReadUInt32LittleEndian(source[(i / 3 * 4)..]) >> (i % 3 * 10)) & 1023;
                for (int i = 0; i < components.Length; i++)
                    if (to.PixelFormat == (uint)VideoFormatId.Uyvy8) destination[i] = (byte)Math.Min(255, (components[i] + 2) >> 2);
                    else
                    {
                        var word = destination[(i / 3 * 4)..];
                        BinaryPrimitives.WriteUInt32LittleEndian(word, BinaryPrimitives.ReadUInt32LittleEndian(word) | (uint)components[i] << (i % 3 * 10));
                    }
            }
            return output;
        }
        var pixel = new float[4];
        int fromBytes = VideoFormats.Get(from).BytesPerPixel, toBytes = VideoFormats.Get(to).BytesPerPixel;
        for (int y = 0; y < from.Height; y++)
            for (int x = 0; x < from.Width; x++)
            {
                Read(from, payload.AsSpan(y * from.Stride + x * fromBytes, fromBytes), pixel);
                Write(to, pixel, output.AsSpan(y * to.Stride + x * toBytes, toBytes));
            }
        return output;
    }

    /// <summary>Positions of R, G, B and A within a pixel: BGRA layouts, or ARGB layouts.</summary>
    private static int[] Order(uint layout) => layout is (uint)VideoFormatId.Argb8 or (uint)VideoFormatId.Argb16 or (uint)VideoFormatId.ArgbFloat ? [1, 2, 3, 0] : [2, 1, 0, 3];

    /// <summary>Reads one pixel as R, G, B, A; a format without alpha reads as opaque.</summary>
    private static void Read(VideoFormat format, ReadOnlySpan<byte> source, float[] rgba)
    {
        if (format.PixelFormat == (uint)VideoFormatId.R210)
        {
            // 10-bit RGB (r210): one big-endian word of 2 unused bits, then R, G and B.
            uint word = BinaryPrimitives.ReadUInt32BigEndian(source);
            rgba[0] = (word >> 20 & 1023) / 1023f; rgba[1] = (word >> 10 & 1023) / 1023f; rgba[2] = (word & 1023) / 1023f; rgba[3] = 1;
            return;
        }
        int bits = VideoFormats.Get(format).BitsPerComponent, size = bits / 8;
        var order = Order(format.PixelFormat);
        for (int c = 0; c < 4; c++)
        {
            var sample = source[(order[c] * size)..];
            rgba[c] = bits switch
            {
                8 => sample[0] / 255f,
                16 => BinaryPrimitives.ReadUInt16LittleEndian(sample) / 32768f,
                _ => BinaryPrimitives.ReadSingleLittleEndian(sample),
            };
        }
        if (format.Alpha == AlphaMode.None) rgba[3] = 1;
    }

    private static void Write(VideoFormat format, float[] rgba, Span<byte> destination)
    {
        if (format.PixelFormat == (uint)VideoFormatId.R210)
        {
            BinaryPrimitives.WriteUInt32BigEndian(destination, Quantize(rgba[0], 1023) << 20 | Quantize(rgba[1], 1023) << 10 | Quantize(rgba[2], 1023));
            return;
        }
        int bits = VideoFormats.Get(format).BitsPerComponent, size = bits / 8;
        var order = Order(format.PixelFormat);
        for (int c = 0; c < 4; c++)
        {
            var sample = destination[(order[c] * size)..];
            if (bits == 8) sample[0] = (byte)Quantize(rgba[c], 255);
            else if (bits == 16) BinaryPrimitives.WriteUInt16LittleEndian(sample, (ushort)Quantize(rgba[c], 32768));
            else BinaryPrimitives.WriteSingleLittleEndian(sample, rgba[c]);
        }
    }

    private static uint Quantize(float value, uint maximum) => float.IsNaN(value) ? 0 : (uint)MathF.Round(Math.Clamp(value, 0f, 1f) * maximum);
}

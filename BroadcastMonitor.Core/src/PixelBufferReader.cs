/*
 * Decodes individual pixels from caller-supplied planes in packed, planar and 4:2:0 layouts into
 * normalized signal values. The constructor validates the format, range and alpha mode, rejects
 * YCbCr that is non-opaque or uses SmpteRgb, and passes each plane the height and minimum row
 * bytes that Layout derives. ReadCodes extracts the raw integer or float codes together with their
 * full-scale value. ReadEncoded removes the code-range offset and gain, converts YCbCr through the
 * matrix and un-premultiplies alpha, and the Copy methods run ReadEncoded over every pixel in
 * row-major order. PlanarRgb16Reader separately reads Gbrp16 frames whose green, blue and red
 * planes sit back to back in one buffer.
 */
namespace BroadcastMonitor.Core;

using System.Buffers.Binary;
using System.Runtime.CompilerServices;

/// <summary>
/// CoreVideo-style pixel-buffer view. The reader names each plane,
/// row pitch, width, height, code range and matrix explicitly. Rows are padded
/// as supplied, and YCbCr arithmetic is selected by format rather than inferred
/// from byte counts. Float buffers retain their native signal encoding.
/// </summary>
public readonly ref struct PixelBufferReader
{
    /// <summary>
    /// Single-plane layouts use only first. The 4:2:0 formats keep chroma in second (interleaved
    /// CbCr for Nv12, P010 and P016, Cb alone for the three-plane ones) and Cr in third, while
    /// Gbrp16 stores green, blue and red in first, second and third.
    /// </summary>
    private readonly PixelPlane first, second, third;
    private readonly VideoColorSpace matrix;
    private readonly PixelBufferRange range;
    private readonly VideoAlphaMode alphaMode;

    public PixelBufferFormat Format { get; }
    public int Width { get; }
    public int Height { get; }
    public bool IsYuv => Format is PixelBufferFormat.Uyvy8 or PixelBufferFormat.V210 or PixelBufferFormat.Yuyv8 or PixelBufferFormat.Nv12 or PixelBufferFormat.P010 or PixelBufferFormat.P016 or PixelBufferFormat.Yuv420P8 or PixelBufferFormat.Yuv420P10LittleEndian or PixelBufferFormat.Yuv420P16LittleEndian;

    public PixelBufferReader(PixelBufferFormat format, int width, int height, PixelPlane first,
        VideoColorSpace matrix, PixelBufferRange range, VideoAlphaMode alphaMode = VideoAlphaMode.Opaque,
        PixelPlane second = default, PixelPlane third = default)
    {
        // Enum.IsDefined rejects integers cast to an undefined member; the matrix is consulted
        // only for YCbCr formats, below.
        if (width <= 0 || height <= 0 || !Enum.IsDefined(format) || !Enum.IsDefined(range) || !Enum.IsDefined(alphaMode))
            throw new ArgumentException("Pixel layout, dimensions, range and alpha mode must be explicit and valid.");
        Format = format; Width = width; Height = height; this.first = first; this.second = second; this.third = third;
        this.matrix = matrix; this.range = range; this.alphaMode = alphaMode;
        if (IsYuv)
        {
            // The weights themselves are discarded; calling here makes any failure for this matrix
            // surface at construction rather than on the first ReadEncoded.
            _ = SignalColorConversion.MatrixWeights(matrix);
            if (range == PixelBufferRange.SmpteRgb || alphaMode != VideoAlphaMode.Opaque)
                throw new ArgumentException("YCbCr requires a YUV code range and opaque alpha for these layouts.");
        }

        (int p1h, int p1r, int p2h, int p2r, int n) = Layout(format, width, height);
        // Tuple element n is the plane count, so second and third are validated only when the
        // layout uses them; both get the plane-1 dimensions, which for Gbrp16 equal the full-size
        // plane's.
        first.Validate(p1h, p1r);
        if (n >= 2) second.Validate(p2h, p2r);
        if (n == 3) third.Validate(p2h, p2r);
    }

    /// <summary>
    /// Maps the frame-level pixel format to the buffer layout the reader decodes, and any other
    /// value throws; Rgb10 becomes big-endian R210 and Bgra16 the 32768-scaled layout.
    /// </summary>
    public static PixelBufferFormat FromVideoFormat(VideoPixelFormat format) => format switch
    {
        VideoPixelFormat.Uyvy8 => PixelBufferFormat.Uyvy8,
        VideoPixelFormat.V210 => PixelBufferFormat.V210,
        VideoPixelFormat.Rgb10 => PixelBufferFormat.R210,
        VideoPixelFormat.Rgb12 => PixelBufferFormat.Rgb12LittleEndian,
        VideoPixelFormat.Bgra8 => PixelBufferFormat.Bgra8,
        VideoPixelFormat.Bgra16 => PixelBufferFormat.Bgra16Adobe,
        VideoPixelFormat.BgraFloat => PixelBufferFormat.BgraFloat,
        VideoPixelFormat.Gbrp16 => PixelBufferFormat.Gbrp16,
        _ => throw new ArgumentOutOfRangeException(nameof(format)),
    };

    /// <summary>
    /// Returns the row count and minimum bytes per row for plane 0 and for the remaining planes,
    /// plus the plane count; checked arithmetic turns an overflowing width into OverflowException.
    /// Unlisted formats such as Bgra8, Rgba8, Argb8 and R210 fall to 4 bytes per pixel.
    /// </summary>
    internal static (int plane0Height, int plane0RowBytes, int plane1Height, int plane1RowBytes, int planes) Layout(PixelBufferFormat format, int width, int height)
    {
        // cw and ch round up, so odd sizes keep a chroma sample for the last column or row: width
        // 1921 gives cw 961 and a UYVY row of 3844 bytes.
        int cw = width / 2 + width % 2, ch = height / 2 + height % 2;
        // V210 packs six pixels into 16 bytes rounded up to whole blocks (width 1920 needs 320
        // blocks, 5120 bytes); Rgb12 needs 36 bits per pixel rounded up to a byte (width 3 is 108
        // bits, 14 bytes).
        return format switch
        {
            PixelBufferFormat.Uyvy8 or PixelBufferFormat.Yuyv8 => (height, checked(cw * 4), 0, 0, 1),
            PixelBufferFormat.V210 => (height, checked(((width / 6) + (width % 6 != 0 ? 1 : 0)) * 16), 0, 0, 1),
            PixelBufferFormat.Rgb12LittleEndian => (height, checked((int)(((long)width * 36 + 7) / 8)), 0, 0, 1),
            PixelBufferFormat.Bgra16Adobe or PixelBufferFormat.Rgba16LittleEndian or PixelBufferFormat.RgbaHalf => (height, checked(width * 8), 0, 0, 1),
            PixelBufferFormat.BgraFloat or PixelBufferFormat.RgbaFloat => (height, checked(width * 16), 0, 0, 1),
            PixelBufferFormat.Gbrp16 => checked((height, width * 2, height, width * 2, 3)),
            PixelBufferFormat.Nv12 => (height, width, ch, checked(cw * 2), 2),
            PixelBufferFormat.P010 or PixelBufferFormat.P016 => checked((height, width * 2, ch, cw * 4, 2)),
            PixelBufferFormat.Yuv420P8 => (height, width, ch, cw, 3),
            PixelBufferFormat.Yuv420P10LittleEndian or PixelBufferFormat.Yuv420P16LittleEndian => checked((height, width * 2, ch, cw * 2, 3)),
            _ => (height, checked(width * 4), 0, 0, 1),
        };
    }

    /// <summary>
    /// Returns the stored codes at (x, y) with no range or matrix conversion, plus the code that
    /// represents full scale and whether the codes are Y, Cb, Cr. Where the layout has no alpha,
    /// alpha is the format's maximum code.
    /// </summary>
    public PixelComponents ReadCodes(int x, int y)
    {
        // The uint casts make negative coordinates fail the same test as too-large ones.
        if ((uint)x >= Width || (uint)y >= Height) throw new ArgumentOutOfRangeException(nameof(x), "Pixel coordinates must be inside the frame.");
        var row = first.Row(y);
        switch (Format)
        {
            case PixelBufferFormat.Uyvy8 or PixelBufferFormat.Yuyv8:
            {
                // Two pixels share one 4-byte group that holds a single Cb and Cr; for x = 3 the
                // group starts at byte 4, and UYVY luma is byte 7, Cb byte 4 and Cr byte 6.
                int block = x / 2 * 4;
                return Format == PixelBufferFormat.Uyvy8
                    ? new PixelComponents(row[block + 1 + (x % 2) * 2], row[block], row[block + 2], 255, 255, true) // Cb Y Cr Y
                    : new PixelComponents(row[block + (x % 2) * 2], row[block + 1], row[block + 3], 255, 255, true); // Y Cb Y Cr
            }
            case PixelBufferFormat.V210:
            {
                // Each 16-byte block holds four little-endian words of three 10-bit components
                // ordered Cb Y Cr Y Cb Y Cr Y Cb Y Cr Y. Pixel k in the block has luma at
                // component 2k+1 and shares chroma from component (k/2)*4, so for local pixel 3 Y
                // is component 7 (word 2, bits 10-19), Cb is 4 and Cr is 6.
                int block = x / 6 * 16; int local = x % 6;
                return new PixelComponents(Ten(row, block, local * 2 + 1), Ten(row, block, local / 2 * 4), Ten(row, block, local / 2 * 4 + 2), 1023, 1023, true);
            }
            case PixelBufferFormat.R210:
            {
                // Red, green and blue are the 10-bit fields at bits 20, 10 and 0 of a big-endian
                // word; the top two bits are ignored.
                uint v = BinaryPrimitives.ReadUInt32BigEndian(row.Slice(x * 4, 4));
                return new PixelComponents(v >> 20 & 1023, v >> 10 & 1023, v & 1023, 1023, 1023, false);
            }
            // Components are numbered x*3 + channel across a bit-packed row.
            case PixelBufferFormat.Rgb12LittleEndian:
                return new PixelComponents(Twelve(row, x * 3), Twelve(row, x * 3 + 1), Twelve(row, x * 3 + 2), 4095, 4095, false);
            case PixelBufferFormat.Bgra8:
                return new PixelComponents(row[x * 4 + 2], row[x * 4 + 1], row[x * 4], row[x * 4 + 3], 255, false);
            case PixelBufferFormat.Rgba8:
                return new PixelComponents(row[x * 4], row[x * 4 + 1], row[x * 4 + 2], row[x * 4 + 3], 255, false);
            case PixelBufferFormat.Argb8:
                return new PixelComponents(row[x * 4 + 1], row[x * 4 + 2], row[x * 4 + 3], row[x * 4], 255, false);
            case PixelBufferFormat.Bgra16Adobe:
                // Memory order is blue, green, red, alpha at two bytes each, with 32768 as the
                // full-scale code.
                return new PixelComponents(U16(row, x * 8 + 4), U16(row, x * 8 + 2), U16(row, x * 8), U16(row, x * 8 + 6), 32768, false);
            case PixelBufferFormat.Rgba16LittleEndian:
                return new PixelComponents(U16(row, x * 8), U16(row, x * 8 + 2), U16(row, x * 8 + 4), U16(row, x * 8 + 6), 65535, false);
            case PixelBufferFormat.BgraFloat:
                return new PixelComponents(F32(row, x * 16 + 8), F32(row, x * 16 + 4), F32(row, x * 16), F32(row, x * 16 + 12), 1, false);
            case PixelBufferFormat.RgbaFloat:
                return new PixelComponents(F32(row, x * 16), F32(row, x * 16 + 4), F32(row, x * 16 + 8), F32(row, x * 16 + 12), 1, false);
            case PixelBufferFormat.RgbaHalf:
                return new PixelComponents(Half(row, x * 8), Half(row, x * 8 + 2), Half(row, x * 8 + 4), Half(row, x * 8 + 6), 1, false);
            case PixelBufferFormat.Gbrp16:
                // Plane order is green, blue, red, so red comes from third and blue from second;
                // there is no alpha plane.
                return new PixelComponents(U16(third.Row(y), x * 2), U16(first.Row(y), x * 2), U16(second.Row(y), x * 2), 65535, 65535, false);
            default:
                return Read420(row, x, y);
        }
    }

    /// <summary>
    /// One chroma sample covers a 2x2 block, so chroma is read from row y/2 and column x/2.
    /// </summary>
    private PixelComponents Read420(ReadOnlySpan<byte> row, int x, int y)
    {
        var chroma = second.Row(y / 2);
        // Nv12 interleaves Cb and Cr bytes, so chroma pair x/2 starts at byte x/2*2.
        if (Format == PixelBufferFormat.Nv12) return new PixelComponents(row[x], chroma[x / 2 * 2], chroma[x / 2 * 2 + 1], 255, 255, true);
        if (Format == PixelBufferFormat.Yuv420P8) return new PixelComponents(row[x], chroma[x / 2], third.Row(y / 2)[x / 2], 255, 255, true);

        if ((Format is PixelBufferFormat.P010 or PixelBufferFormat.P016))
        {
            // P010 keeps its 10 bits at the top of each 16-bit word, hence the 6-bit shift, while
            // P016 uses the whole word; chroma is interleaved Cb, Cr words, 4 bytes per pair.
            int shift = Format == PixelBufferFormat.P010 ? 6 : 0;
            int scale = shift == 6 ? 1023 : 65535;
            return new PixelComponents(U16(row, x * 2) >> shift, U16(chroma, x / 2 * 4) >> shift, U16(chroma, x / 2 * 4 + 2) >> shift, scale, scale, true);
        }

        // Only the three-plane 10- and 16-bit formats reach this point.
        int localScale = Format == PixelBufferFormat.Yuv420P10LittleEndian ? 1023 : 65535;
        int py = U16(row, x * 2), pcb = U16(chroma, x / 2 * 2), pcr = U16(third.Row(y / 2), x / 2 * 2);
        // No 16-bit word can exceed 65535, so only the 10-bit format can throw here, when a sample
        // has bits set above the low ten.
        if (((py | pcb | pcr) > localScale)) throw new ArgumentException("Planar 10-bit samples must use the low ten bits of each word.");
        return new PixelComponents(py, pcb, pcr, localScale, localScale, true);
    }

    /// <summary>
    /// Converts codes to encoded signal values where 0 is black and 1 is white, without clamping.
    /// For a 10-bit narrow YCbCr pixel the offset is 64, luma gain 876 and chroma gain 896 around
    /// 512, so Y 940 maps to 1.0 and Cb 512 to 0.
    /// </summary>
    public SignalRgba ReadEncoded(int x, int y)
    {
        var codes = ReadCodes(x, y); double scale = codes.Scale;
        bool narrow = range != PixelBufferRange.Full;
        // black is one 8-bit code step in this format's units: 1 for 8-bit, 4 for 10-bit, 256 for
        // the 65535-scaled RGB formats, and 65535/256 for P016 and the planar 16-bit YCbCr.
        double black = Format is PixelBufferFormat.Yuv420P16LittleEndian or PixelBufferFormat.P016 ? scale / 256d : (scale + 1) / 256d;
        // Any range other than Full subtracts a 16-step offset; SmpteRgb spans 224 steps and the
        // other narrow ranges 219, while full range divides by the full-scale code.
        double offset = narrow ? 16 * black : 0, gain = narrow ? (range == PixelBufferRange.SmpteRgb ? 224d : 219d) * black : scale;
        SignalRgba rgb;
        if (codes.IsYuv)
        {
            // Chroma is centred on (scale+1)/2, for example 128 for 8-bit, and narrow chroma spans
            // 224 steps.
            double half = (scale + 1) / 2, chromaGain = narrow ? 224d * black : scale;
            rgb = SignalColorConversion.YuvToRgb((codes.First - offset) / gain, (codes.Second - half) / chromaGain, (codes.Third - half) / chromaGain, matrix);
        }
        else rgb = new((codes.First - offset) / gain, (codes.Second - offset) / gain, (codes.Third - offset) / gain, 1);
        // Opaque ignores the stored alpha; otherwise alpha is normalized by the same full-scale
        // code.
        double alpha = alphaMode == VideoAlphaMode.Opaque ? 1 : codes.Alpha / scale;
        // Premultiplied colour is divided back by alpha, and a zero alpha yields transparent black
        // instead of a division by zero.
        if (alphaMode == VideoAlphaMode.Premultiplied) rgb = alpha == 0 ? new(0, 0, 0, 0) : new(rgb.Red / alpha, rgb.Green / alpha, rgb.Blue / alpha, alpha);
        return rgb with { Alpha = alpha };
    }

    /// <summary>Fills non-premultiplied RGBA without clamping, preserving supers and out-of-range values; NaN/infinity remain exact sample values.</summary>
    public void CopyEncodedRgbaFloat(Span<float> destination)
    {
        // Output is row-major with four floats per pixel at (y*Width+x)*4; the checked product
        // keeps the size test from overflowing, which also bounds the offsets in the loop.
        if (destination.Length < checked(Width * Height * 4)) throw new ArgumentException("RGBA destination is too small.", nameof(destination));
        for (int y = 0; y < Height; y++) for (int x = 0; x < Width; x++)
            {
                var value = ReadEncoded(x, y); int o = (y * Width + x) * 4;
                destination[o] = (float)value.Red; destination[o + 1] = (float)value.Green; destination[o + 2] = (float)value.Blue; destination[o + 3] = (float)value.Alpha;
            }
    }

    /// <summary>Quantizes encoded float samples to 8-bit BGRA by explicit round-half-up (no .NET banker's rounding).</summary>
    public void CopyEncodedBgra8(Span<byte> destination)
    {
        if (destination.Length < checked(Width * Height * 4)) throw new ArgumentException("BGRA destination is too small.", nameof(destination));
        for (int y = 0; y < Height; y++) for (int x = 0; x < Width; x++)
            {
                // A nonfinite value throws, and the pixels before it have already been written.
                var value = ReadEncoded(x, y); if (!value.IsFinite) throw new ArgumentException("Nonfinite native samples cannot be quantized.");
                int offset = (y * Width + x) * 4;
                // Bytes go out in blue, green, red, alpha order.
                destination[offset] = (byte)Quantize(value.Blue, 255); destination[offset + 1] = (byte)Quantize(value.Green, 255);
                destination[offset + 2] = (byte)Quantize(value.Red, 255); destination[offset + 3] = (byte)Quantize(value.Alpha, 255);
            }
    }

    public void CopyEncodedRgba16(Span<ushort> destination)
    {
        if (destination.Length < checked(Width * Height * 4)) throw new ArgumentException("RGBA16 destination is too small.", nameof(destination));
        for (int y = 0; y < Height; y++) for (int x = 0; x < Width; x++)
            {
                var value = ReadEncoded(x, y); if (!value.IsFinite) throw new ArgumentException("Nonfinite native samples cannot be quantized.");
                int offset = (y * Width + x) * 4;
                // Unlike the BGRA copy, this writes red, green, blue, alpha order.
                destination[offset] = (ushort)Quantize(value.Red, 65535); destination[offset + 1] = (ushort)Quantize(value.Green, 65535);
                destination[offset + 2] = (ushort)Quantize(value.Blue, 65535); destination[offset + 3] = (ushort)Quantize(value.Alpha, 65535);
            }
    }

    /// <summary>Floor of value*maximum+0.5, explicitly avoiding .NET banker's rounding.</summary>
    private static int Quantize(double value, int maximum) => (int)Math.Floor(Math.Clamp(value, 0, 1) * maximum + 0.5);
    /// <summary>
    /// Every multi-byte sample in the reader is little-endian except R210.
    /// </summary>
    private static int U16(ReadOnlySpan<byte> row, int at) => BinaryPrimitives.ReadUInt16LittleEndian(row.Slice(at, 2));
    private static double F32(ReadOnlySpan<byte> row, int at) => BinaryPrimitives.ReadSingleLittleEndian(row.Slice(at, 4));
    /// <summary>
    /// Reinterprets the 16 bits as an IEEE half-precision value.
    /// </summary>
    private static double Half(ReadOnlySpan<byte> row, int at) => (double)BitConverter.UInt16BitsToHalf((ushort)U16(row, at));
    /// <summary>
    /// Component c of a V210 block is in word c/3 at bit (c%3)*10.
    /// </summary>
    private static int Ten(ReadOnlySpan<byte> row, int start, int component) => (int)(BinaryPrimitives.ReadUInt32LittleEndian(row.Slice(start + component / 3 * 4, 4)) >> component % 3 * 10 & 1023);

    /// <summary>
    /// Twelve-bit components are packed back to back, so component c starts at byte c*3/2. Even
    /// components take the low 12 bits of that little-endian byte pair and odd ones the high 12;
    /// component 1, for example, is bits 4-15 of bytes 1-2.
    /// </summary>
    private static int Twelve(ReadOnlySpan<byte> row, int component)
    {
        int b = component * 3 / 2;
        return (row[b] | row[b + 1] << 8) >> (component & 1) * 4 & 4095;
    }
}

/// <summary>Exact-coordinate RGB48 reads for a packed `VideoFrame`: three complete `WxH` UInt16 code planes.</summary>
public static class PlanarRgb16Reader
{
    /// <summary>
    /// Full-scale code for the 16-bit samples returned by Read and ReadRow.
    /// </summary>
    public const int SourceScale = 65535;
    /// <summary>
    /// Only y is checked here; x is checked in ReadRow.
    /// </summary>
    public static void Read(VideoFrame frame, int x, int y, out int red, out int green, out int blue)
    {
        if ((uint)y >= (uint)frame.Height) throw new ArgumentOutOfRangeException(nameof(y));
        ReadRow(frame, frame.Pixels.Slice(y * frame.RowBytes, frame.RowBytes), x, out red, out green, out blue);
    }

    /// <summary>Reads one complete native row without repeating row arithmetic for every QC scope sample.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void ReadRow(VideoFrame frame, ReadOnlySpan<byte> row, int x, out int red, out int green, out int blue)
    {
        // The row passed in must be a row of the green plane inside frame.Pixels.
        if (frame.PixelFormat != VideoPixelFormat.Gbrp16 || (uint)x >= (uint)frame.Width) throw new ArgumentException("Expected a native planar RGB16 pixel.");
        // checkedPlanes is the byte size of one plane: the blue plane starts that far after green,
        // and red twice that far.
        int checkedPlanes = checked(frame.RowBytes * frame.Height); ReadOnlySpan<byte> pixels = frame.Pixels;
        // Overlaps gives the row's byte offset within Pixels, and requiring that offset to fall
        // inside the first plane lets the same offset index the other two planes.
        if (!pixels.Overlaps(row, out int start) || start < 0 || start >= checkedPlanes || row.Length < frame.Width * 2) throw new ArgumentException("The green row must belong to this frame.", nameof(row));
        // One safe Span bounds-check establishes the shared plane sizes before only the three required fixed offsets are read.
        start += x * 2;
        // For x = 10 and row offset s, all three channels read bytes s+20 and s+21 of their own
        // plane.
        green = BinaryPrimitives.ReadUInt16LittleEndian(pixels.Slice(start, 2));
        blue = BinaryPrimitives.ReadUInt16LittleEndian(pixels.Slice(checkedPlanes + start, 2));
        red = BinaryPrimitives.ReadUInt16LittleEndian(pixels.Slice(checkedPlanes * 2 + start, 2));
    }
}

/*
 * Converts video frames to tightly packed 8-bit BGRA and reads single pixels from packed RGB and
 * packed 4:2:2 YCbCr frames. Convert either hands back another reference to the source or asks the
 * frame for a conversion through AcquireConversion. ConvertUncached rents a BGRA frame, copies the
 * source metadata and fills the pixels through ConvertToBgra. ConvertToBgra dispatches on pixel
 * format, and its row loops run in parallel: a SIMD helper converts a prefix of each row where the
 * CPU allows it, and scalar code finishes the rest. The scalar packed-RGB path reads each pixel
 * through PackedRgbReader, and PackedYuvReader exposes the same V210 and UYVY layouts for
 * single-pixel reads.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace BroadcastMonitor.Core;

public static class VideoFrameConverter
{
    /// <summary>
    /// Returns a caller-owned frame in the requested format without changing frame dimensions.
    /// </summary>
    public static VideoFrame Convert(VideoFrame source, VideoPixelFormat destination)
    {
        // A matching format returns a new reference from Acquire rather than a converted copy, so
        // the caller still has one reference to dispose.
        if(source.PixelFormat == destination) return source.Acquire();
        // Formats handled by ExtendedRgbReader are accepted for BGRA before the fixed list below
        // is checked.
        if(destination == VideoPixelFormat.Bgra8 && ExtendedRgbReader.Supports(source.PixelFormat)) return source.AcquireConversion(destination);
        // Any destination other than Bgra8, or a source outside this list, throws; a Bgra8 source
        // asking for Bgra8 never reaches here because the first check returns it.
        if(destination != VideoPixelFormat.Bgra8 || source.PixelFormat is not (VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210 or VideoPixelFormat.Rgb10 or VideoPixelFormat.Rgb12))
            throw new NotSupportedException($"Conversion from {source.PixelFormat} to {destination} is not registered.");
        return source.AcquireConversion(destination);
    }

    internal static VideoFrame ConvertUncached(VideoFrame source, VideoPixelFormat destination)
    {
        var sample = (OperationPerformanceCollector.Shared.IsEnabled ? OperationPerformanceCollector.Shared.Begin(new PerformanceWorkload("Video conversion to BGRA", "CPU", source.Width, source.Height, source.PixelFormat.ToString())) : default);
        try
        {
            // The output stride is always Width * 4, whatever the source RowBytes is; for
            // 1920x1080 that rents 8,294,400 bytes with 7,680-byte rows. The checked product
            // throws on overflow instead of renting a short buffer.
            var output = VideoFrame.Rent(
                checked(source.Width * source.Height * 4), source.Width, source.Height, source.Width * 4, destination, source.Sequence, source.Timestamp,
                source.HasSignal, source.ColorSpace, source.TransferFunction, source.PixelAspectRatio, source.AncillaryData, source.FramesPerSecond,
                source.SynchronizationTimestamp, source.AlphaMode);
            // Timing, color, ancillary and analysis data are carried over so the converted frame
            // can stand in for the source.
            output.PlaybackRestartVersion = source.PlaybackRestartVersion;
            output.CopyAnalysisFrom(source);
            // PixelMemory is handed out read-only, and AsMemory gives a writable view of the same
            // rented buffer so the conversion fills it in place. If the conversion fails, the
            // rented frame is disposed before rethrowing so the caller never receives it.
            try { ConvertToBgra(source, MemoryMarshal.AsMemory(output.PixelMemory)); }
            catch { output.Dispose(); throw; }
            return output;
        }
        catch { sample = default; throw; }
        finally { sample.Complete(); }
    }

    /// <summary>
    /// The destination is treated as rows of exactly Width * 4 bytes with no padding. It must hold
    /// at least that many bytes, and any extra bytes are left untouched.
    /// </summary>
    public static void ConvertToBgra(VideoFrame source, Memory<byte> destination)
    {
        if(destination.Length < checked(source.Width * source.Height * 4))
            throw new ArgumentException("The BGRA destination is too small.", nameof(destination));
        if(ExtendedRgbReader.Supports(source.PixelFormat)) { ExtendedRgbToBgra.Convert(source, destination); return; }
        if(source.PixelFormat == VideoPixelFormat.Bgra8)
        {
            // Rows are copied one at a time because source rows may be padded (RowBytes larger
            // than Width * 4), and only the pixel bytes of each row are copied.
            for(var row = 0; row < source.Height; row++)
                source.Pixels.Slice(row * source.RowBytes, source.Width * 4).CopyTo(destination.Span.Slice(row * source.Width * 4, source.Width * 4));
            return;
        }
        if(source.PixelFormat is not (VideoPixelFormat.V210 or VideoPixelFormat.Uyvy8 or VideoPixelFormat.Rgb10 or VideoPixelFormat.Rgb12))
            throw new NotSupportedException($"Conversion from {source.PixelFormat} to BGRA is not registered.");
        if(source.PixelFormat is VideoPixelFormat.Rgb10 or VideoPixelFormat.Rgb12)
        {
            PackedRgbToBgra(source, destination);
            return;
        }

        // The coefficients are fixed-point with 8 fractional bits, e.g. 409 / 256 ≈ 1.598 for Cr
        // to red under Rec601. Every color space other than Rec601 and Rec2020 uses the third set.
        var (bCb, gCb, gCr, rCr) = source.ColorSpace switch
        {
            VideoColorSpace.Rec601 => (516, -100, -208, 409),
            VideoColorSpace.Rec2020 => (548, -48, -166, 430),
            _ => (541, -55, -136, 459)
        };
        if(source.PixelFormat == VideoPixelFormat.V210)
        {
            ConvertV210(source, destination, bCb, gCb, gCr, rCr);
            return;
        }
        // Each 4-byte UYVY group holds two pixels. The SIMD helper returns how many columns it
        // finished, and the scalar loop continues from that column two pixels at a time.
        Parallel.For(0, source.Height, row =>
        {
            var pixels = source.Pixels.Slice(row * source.RowBytes, source.RowBytes);
            var output = destination.Span.Slice(row * source.Width * 4, source.Width * 4);
            var column = YuvToBgraSimd.IsSupported
                ? YuvToBgraSimd.Uyvy(pixels, output, source.Width, bCb, gCb, gCr, rCr) : 0;
            for(; column < source.Width; column += 2)
            {
                var index = column * 2;
                // The local named cb holds byte 1 and is passed as Y. luma0 (byte 0) is passed as
                // Cb and luma1 (byte 2) as Cr, which is the byte order PackedYuvReader uses.
                int luma0 = pixels[index], cb = pixels[index + 1], luma1 = pixels[index + 2];
                WritePixel(output, column * 4, cb, luma0, luma1, 8, 16, 128, bCb, gCb, gCr, rCr);
                // For an odd width the final pair writes only its first pixel.
                if(column + 1 < source.Width)
                    WritePixel(output, (column + 1) * 4, pixels[index + 3], luma0, luma1, 8, 16, 128, bCb, gCb, gCr, rCr);
            }
        });
    }

    /// <summary>
    /// Each V210 group is 16 bytes, four little-endian words with 10-bit fields at bits 0, 10 and
    /// 20, and it carries six pixels. groups rounds up, so width 1280 gives 214 groups. The SIMD
    /// pixel count divided by 6 rounds down, so the scalar loop resumes at the start of a group.
    /// </summary>
    private static void ConvertV210(VideoFrame source, Memory<byte> destination,
        int bCb, int gCb, int gCr, int rCr) => Parallel.For(0, source.Height, row =>
        {
            ReadOnlySpan<byte> input = source.Pixels;
            var output = destination.Span.Slice(row * source.Width * 4, source.Width * 4);
            var groups = (source.Width + 5) / 6;
            var group = (YuvToBgraSimd.IsSupported
                ? YuvToBgraSimd.V210(input.Slice(row * source.RowBytes, source.RowBytes), output, source.Width, bCb, gCb, gCr, rCr) : 0) / 6;
            var pixel = group * 6;
            for(; group < groups; group++, pixel += 6)
            {
                var offset = row * source.RowBytes + group * 16;
                var first = ReadWord(input, offset);
                var second = ReadWord(input, offset + 4);
                var third = ReadWord(input, offset + 8);
                var fourth = ReadWord(input, offset + 12);
                // Each Cb/Cr pair is shared by two neighboring pixels: pair 0 comes from word 0,
                // pair 1 from words 1 and 2, and pair 2 from words 2 and 3.
                var u0 = Ten(first); var v0 = Ten(first >> 20);
                var u1 = Ten(second >> 10); var v1 = Ten(third);
                var u2 = Ten(third >> 20); var v2 = Ten(fourth >> 10);
                // WriteV210IfPresent returns false once a pixel lies past the row's width. The
                // short-circuit then stops the row, e.g. at width 1280 the last group writes
                // pixels 1278 and 1279 and stops at 1280.
                if(!WriteV210IfPresent(output, source.Width, pixel, Ten(first >> 10), u0, v0, bCb, gCb, gCr, rCr)
                    || !WriteV210IfPresent(output, source.Width, pixel + 1, Ten(second), u0, v0, bCb, gCb, gCr, rCr)
                    || !WriteV210IfPresent(output, source.Width, pixel + 2, Ten(second >> 20), u1, v1, bCb, gCb, gCr, rCr)
                    || !WriteV210IfPresent(output, source.Width, pixel + 3, Ten(third >> 10), u1, v1, bCb, gCb, gCr, rCr)
                    || !WriteV210IfPresent(output, source.Width, pixel + 4, Ten(fourth), u2, v2, bCb, gCb, gCr, rCr))
                    break;
                if(!WriteV210IfPresent(output, source.Width, pixel + 5, Ten(fourth >> 20), u2, v2, bCb, gCb, gCr, rCr))
                    break;
            }
        });
    private static bool WriteV210IfPresent(Span<byte> output, int width, int pixel,
        int y, int cb, int cr, int bCb, int gCb, int gCr, int rCr)
    {
        if(pixel >= width) return false;
        // 10-bit samples use black 64, chroma center 512 and shift 10. The extra two bits of shift
        // also bring the 10-bit range down to 8 bits.
        WritePixel(output, pixel * 4, y, cb, cr, 10, 64, 512, bCb, gCb, gCr, rCr);
        return true;
    }

    private static void WritePixel(Span<byte> output, int offset, int y, int u, int v,
        int shift, int black, int center, int bCb, int gCb, int gCr, int rCr)
    {
        // round is half of the final divisor. Luma below black is clamped to 0 before scaling by
        // 298/256.
        var round = 1 << (shift - 1);
        var luma = Math.Max(0, y - black) * 298;
        var chromaU = u - center;
        var chromaV = v - center;
        // The addition binds tighter than the shift, so (sum + round) >> shift rounds to nearest.
        // With 8-bit Y 235 and neutral chroma, (219 * 298 + 128) >> 8 = 255.
        output[offset] = Clamp(luma + bCb * chromaU + round >> shift);
        output[offset + 1] = Clamp(luma + gCb * chromaU + gCr * chromaV + round >> shift);
        output[offset + 2] = Clamp(luma + rCr * chromaV + round >> shift);
        output[offset + 3] = 255;
    }

    private static uint ReadWord(ReadOnlySpan<byte> source, int offset)
        => BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(offset));
    private static int Ten(uint value) => (int)value & 1023;

    /// <summary>
    /// Negative sums stay negative after the arithmetic shift and clamp to 0; sums above 255 clamp
    /// to 255.
    /// </summary>
    private static byte Clamp(int value) => (byte)Math.Clamp(value, 0, 255);

    private static void PackedRgbToBgra(VideoFrame source, Memory<byte> destination)
        => Parallel.For(0, source.Height, row =>
    {
        var output = destination.Span.Slice(row * source.Width * 4, source.Width * 4);
        var input = source.Pixels.Slice(row * source.RowBytes, source.RowBytes);
        // The SIMD path is used only when AVX2 is available; it returns the number of columns it
        // finished.
        var column = !System.Runtime.Intrinsics.X86.Avx2.IsSupported
            ? 0
            : source.PixelFormat == VideoPixelFormat.Rgb10
                ? PackedRgbToBgraSimd.R210(input, output, source.Width)
                : PackedRgbToBgraSimd.R12L(input, output, source.Width);
        for(; column < source.Width; column++)
        {
            PackedRgbReader.Read(source, column, row,
                out var red, out var green, out var blue, out var scale);
            // Round to nearest and give 10/12-bit full scale to 255
            // rather than leaving a small gap of unreachable values.
            var offset = column * 4;
            // For 10-bit, 1023 gives (260865 + 511) / 1023 = 255 and 512 gives 128.
            output[offset] = (byte)((blue * 255 + scale / 2) / scale);
            output[offset + 1] = (byte)((green * 255 + scale / 2) / scale);
            output[offset + 2] = (byte)((red * 255 + scale / 2) / scale);
            output[offset + 3] = 255;
        }
    });
}

/// <summary>
/// Reads individual samples directly from packed RGB frames, preserving the bit
/// depth rather than scaling an intermediate image first.
/// </summary>
public static class PackedRgbReader
{
    /// <summary>
    /// The unsigned casts also reject negative coordinates. The returned values are raw code
    /// levels, and scale is their maximum code value.
    /// </summary>
    public static void Read(VideoFrame frame, int x, int y, out int red, out int green, out int blue,
        out int scale)
    {
        if((uint)x >= (uint)frame.Width)
            throw new ArgumentOutOfRangeException(nameof(x), x, "The pixel column must be within the frame.");
        if((uint)y >= (uint)frame.Height)
            throw new ArgumentOutOfRangeException(nameof(y), y, "The pixel row must be within the frame.");

        var pixels = frame.Pixels;
        var offset = y * frame.RowBytes;
        if(ExtendedRgbReader.Supports(frame.PixelFormat))
        {
            ExtendedRgbReader.ReadLevels(frame, pixels.Slice(offset, frame.RowBytes), x,
                frame.PixelFormat, out red, out green, out blue);
            // Extended formats take their maximum code value from the frame's SampleScale.
            scale = frame.SampleScale;
        }
        else if(frame.PixelFormat == VideoPixelFormat.Rgb10)
        {
            // Each Rgb10 pixel is one big-endian 32-bit word, with red in bits 20–29, green in
            // bits 10–19 and blue in bits 0–9. The top two bits are ignored.
            var word = BinaryPrimitives.ReadUInt32BigEndian(pixels.Slice(offset + x * 4, 4));
            red = (int)(word >> 20) & 1023;
            green = (int)(word >> 10) & 1023;
            blue = (int)word & 1023;
            scale = 1023;
        }
        else if(frame.PixelFormat == VideoPixelFormat.Rgb12)
        {
            // Rgb12 packs 12-bit components back to back, three per pixel, so pixel x starts at
            // component x * 3.
            var component = x * 3;
            red = ReadTwelve(pixels, offset, component);
            green = ReadTwelve(pixels, offset, component + 1);
            blue = ReadTwelve(pixels, offset, component + 2);
            scale = 4095;
        }
        else throw new NotSupportedException($"{frame.PixelFormat} is not packed RGB.");
    }

    private static int ReadTwelve(ReadOnlySpan<byte> source, int row, int component)
    {
        // Components are read little-endian from bit component * 12. Component 1 starts at bit 12,
        // which is byte 1 with shift 4, so bytes 1 and 2 are combined, shifted right by 4 and
        // masked to 12 bits.
        var bit = component * 12;
        var byteOffset = row + (bit >> 3);
        var shift = bit & 7;
        uint word = source[byteOffset] | ((uint)source[byteOffset + 1] << 8);
        if(shift > 4) word |= (uint)source[byteOffset + 2] << 16;
        return (int)(word >> shift) & 4095;
    }
}

/// <summary>
/// Reads a presentation Y/Cb/Cr triple from packed 4:2:2 frames.
/// </summary>
public static class PackedYuvReader
{
    /// <summary>
    /// Reads only the native luma sample.
    /// </summary>
    internal static int ReadLuma(VideoFrame frame, int x, int y)
    {
        if((uint)x >= (uint)frame.Width)
            throw new ArgumentOutOfRangeException(nameof(x), x, "The pixel column must be within the frame.");
        if((uint)y >= (uint)frame.Height)
            throw new ArgumentOutOfRangeException(nameof(y), y, "The pixel row must be within the frame.");
        var pixels = frame.Pixels;
        var rowOffset = y * frame.RowBytes;
        // For UYVY, x * 2 + 1 lands on byte 1 of the pair for even x and on byte 3 for odd x.
        if(frame.PixelFormat == VideoPixelFormat.Uyvy8) return pixels[rowOffset + x * 2 + 1];
        if(frame.PixelFormat != VideoPixelFormat.V210) throw new NotSupportedException("Frame is not packed YCbCr.");
        // Luma for slot s is the (2s + 1)th 10-bit field of the group, counted three fields per
        // word. For x = 9 that is group 1, field 7, which is word 2 at bits 10–19.
        var group = x / 6;
        var index = (x - group * 6) * 2 + 1;
        return Ten(ReadWord(pixels, rowOffset + group * 16 + (index / 3) * 4) >> ((index % 3) * 10));
    }
    public static void Read(VideoFrame frame, int x, int y, out int luma, out int cb, out int cr,
        out int scale)
    {
        if((uint)x >= (uint)frame.Width)
            throw new ArgumentOutOfRangeException(nameof(x), x, "The pixel column must be within the frame.");
        if((uint)y >= (uint)frame.Height)
            throw new ArgumentOutOfRangeException(nameof(y), y, "The pixel row must be within the frame.");

        var pixels = frame.Pixels;
        if(frame.PixelFormat == VideoPixelFormat.Uyvy8)
        {
            // x & ~1 finds the start of the two-pixel pair, whose bytes 0 and 2 hold the shared Cb
            // and Cr.
            var offset = y * frame.RowBytes + (x & ~1) * 2;
            cb = pixels[offset];
            cr = pixels[offset + 2];
            luma = pixels[offset + ((x & 1) == 0 ? 1 : 3)];
            scale = 255;
            return;
        }
        if(frame.PixelFormat != VideoPixelFormat.V210)
            throw new NotSupportedException($"{frame.PixelFormat} is not packed YCbCr.");

        var group = x / 6;
        var slot = x - group * 6;
        var rowOffset = y * frame.RowBytes + group * 16;
        // slot >> 1 picks which of the three chroma pairs the pixel shares. The word and bit
        // positions match the layout ConvertV210 decodes.
        switch(slot >> 1)
        {
            case 0:
                var first = ReadWord(pixels, rowOffset);
                luma = Ten(slot == 0 ? first >> 10 : ReadWord(pixels, rowOffset + 4));
                cb = Ten(first);
                cr = Ten(first >> 20);
                break;
            case 1:
                var second = ReadWord(pixels, rowOffset + 4);
                var third = ReadWord(pixels, rowOffset + 8);
                luma = Ten(slot == 2 ? second >> 20 : third >> 10);
                cb = Ten(second >> 10);
                cr = Ten(third);
                break;
            default:
                var fourth = ReadWord(pixels, rowOffset + 12);
                luma = Ten(slot == 4 ? fourth : fourth >> 20);
                cb = Ten(ReadWord(pixels, rowOffset + 8) >> 20);
                cr = Ten(fourth >> 10);
                break;
        }
        // Values are raw 10-bit codes, not rescaled from limited range.
        scale = 1023;
    }

    private static uint ReadWord(ReadOnlySpan<byte> source, int offset)
        => BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(offset));
    private static int Ten(uint value) => (int)value & 1023;
}

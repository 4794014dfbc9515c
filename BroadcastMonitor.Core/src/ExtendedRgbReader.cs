/*
 * Reads single pixels of Bgra16, BgraFloat and Gbrp16 frames, either as doubles or as integer
 * levels. For Bgra16, 32768 counts as 1.0, so larger codes read above 1; Gbrp16 uses 65535. Float
 * samples become levels on the same 32768 scale through PlotLevel, so interleaved formats share
 * one level scale. Frame overloads hand planar data to PlanarRgb16Reader; row overloads decode
 * interleaved little-endian pixels themselves.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;

namespace BroadcastMonitor.Core;

/// <summary>
/// Reader for expanded 16-bit, float and planar 16-bit RGB frames that keeps
/// their native precision for level checks and waveform levels.
/// </summary>
public static class ExtendedRgbReader
{
    public static bool SupportsInterleaved(VideoPixelFormat format) =>
        format is VideoPixelFormat.Bgra16 or VideoPixelFormat.BgraFloat;

    public static bool Supports(VideoPixelFormat format) =>
        format is VideoPixelFormat.Bgra16 or VideoPixelFormat.BgraFloat or VideoPixelFormat.Gbrp16;

    public static void ReadNormalized(
        VideoFrame frame, int x, int y,
        out double red, out double green, out double blue, out double alpha)
    {
        ReadNormalized(frame,
            frame.Pixels.Slice(y * frame.RowBytes, frame.RowBytes),
            x, frame.PixelFormat,
            out red, out green, out blue, out alpha);
        // Opaque frames report alpha 1 whatever value the pixel stores.
        if (frame.AlphaMode == VideoAlphaMode.Opaque) alpha = 1;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void ReadNormalized(
        VideoFrame frame, ReadOnlySpan<byte> row, int x,
        VideoPixelFormat format,
        out double red, out double green, out double blue, out double alpha)
    {
        if (format != VideoPixelFormat.Gbrp16) {
            ReadNormalized(row, x, format, out red, out green, out blue, out alpha);
            return;
        }
        PlanarRgb16Reader.ReadRow(frame, row, x, out var r, out var g, out var b);
        // Full code 65535 maps to exactly 1.0 here, unlike Bgra16's 32768.
        red = r / 65535.0;
        green = g / 65535.0;
        blue = b / 65535.0;
        alpha = 1;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void ReadLevels(VideoFrame frame, ReadOnlySpan<byte> row, int x,
        VideoPixelFormat format, out int red, out int green, out int blue)
    {
        if (format != VideoPixelFormat.Gbrp16) {
            ReadLevels(row, x, format, out red, out green, out blue);
            return;
        }
        PlanarRgb16Reader.ReadRow(frame, row, x, out red, out green, out blue);
    }

    public static void ReadNormalized(
        ReadOnlySpan<byte> row, int x, VideoPixelFormat format,
        out double red, out double green, out double blue, out double alpha)
    {
        if (format == VideoPixelFormat.Bgra16) {
            // Each pixel is 8 bytes: B, G, R and A as little-endian 16-bit codes.
            var offset = x * 8;
            blue = BinaryPrimitives.ReadUInt16LittleEndian(row.Slice(offset, 2)) / 32768.0;
            green = BinaryPrimitives.ReadUInt16LittleEndian(row.Slice(offset + 2, 2)) / 32768.0;
            red = BinaryPrimitives.ReadUInt16LittleEndian(row.Slice(offset + 4, 2)) / 32768.0;
            alpha = BinaryPrimitives.ReadUInt16LittleEndian(row.Slice(offset + 6, 2)) / 32768.0;
            return;
        }
        // Gbrp16 also lands here, because only the frame overloads handle planar data.
        if (format != VideoPixelFormat.BgraFloat)
            throw new NotSupportedException("Expected native 16-bit or float BGRA.");
        // Each pixel is 16 bytes: four little-endian float32 values in B, G, R, A order.
        var pixel = x * 16;
        blue = BinaryPrimitives.ReadSingleLittleEndian(row.Slice(pixel, 4));
        green = BinaryPrimitives.ReadSingleLittleEndian(row.Slice(pixel + 4, 4));
        red = BinaryPrimitives.ReadSingleLittleEndian(row.Slice(pixel + 8, 4));
        alpha = BinaryPrimitives.ReadSingleLittleEndian(row.Slice(pixel + 12, 4));
    }

    public static void ReadLevels(
        ReadOnlySpan<byte> row, int x, VideoPixelFormat format,
        out int red, out int green, out int blue)
    {
        if (format == VideoPixelFormat.Bgra16) {
            var offset = x * 8;
            // Bgra16 codes are used directly as levels, already on the 32768-per-unit scale.
            blue = BinaryPrimitives.ReadUInt16LittleEndian(row.Slice(offset, 2));
            green = BinaryPrimitives.ReadUInt16LittleEndian(row.Slice(offset + 2, 2));
            red = BinaryPrimitives.ReadUInt16LittleEndian(row.Slice(offset + 4, 2));
            return;
        }
        ReadNormalized(
            row, x, format,
            out var unclampedRed,
            out var unclampedGreen,
            out var unclampedBlue,
            out _);
        red = PlotLevel(unclampedRed);
        green = PlotLevel(unclampedGreen);
        blue = PlotLevel(unclampedBlue);
    }

    /// <summary>Levels of the sixteen interleaved pixels from x; false for other formats or a row too short.</summary>
    public static bool TryReadSixteenInts(ReadOnlySpan<byte> row, int x, VideoPixelFormat format,
        out Vector512<int> red, out Vector512<int> green, out Vector512<int> blue)
    {
        red = green = blue = default;
        // The size is checked in long arithmetic before any read. For example, x = 100 in Bgra16
        // needs 116*8 = 928 bytes of row.
        if (!SupportsInterleaved(format) || (x + 16L) * (format == VideoPixelFormat.Bgra16 ? 8 : 16) > row.Length) return false;
        Span<int> r = stackalloc int[16], g = stackalloc int[16], b = stackalloc int[16];
        // Lanes are filled one pixel at a time through the scalar reader, so the values equal
        // ReadLevels for each pixel.
        for (int i = 0; i < 16; i++) ReadLevels(row, x + i, format, out r[i], out g[i], out b[i]);
        red = Vector512.Create<int>(r); green = Vector512.Create<int>(g); blue = Vector512.Create<int>(b);
        return true;
    }

    /// <summary>
    /// NaN reads as 0. Clamping to ±16 caps levels at ±524288, which fits in int. For example, 0.5
    /// gives 16384 and -0.25 gives -8192.
    /// </summary>
    private static int PlotLevel(double value) =>
        double.IsNaN(value)
            ? 0
            : (int)Math.Round(Math.Clamp(value, -16, 16) * 32768.0,
                MidpointRounding.AwayFromZero);

    /// <summary>
    /// Clamps to 0..255 and rounds half up, so 0.5 gives 128.
    /// </summary>
    public static byte DisplayCode(double value) => value <= 0
        ? (byte)0
        : value >= 1
            ? (byte)255
            : (byte)(value * 255.0 + 0.5);
}

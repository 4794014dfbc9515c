using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>AVX2 helpers shared by the picture renderers: BT.709 luma, BGRA stores and false colour.</summary>
internal static class PictureNativeSimd
{
    /// <summary>
    /// Eight BT.709 Y′ values from 8-bit R′G′B′, with the scalar path's weights (they sum to
    /// 65536) and rounding.
    /// </summary>
    internal static Vector256<int> Luma(Vector256<int> red, Vector256<int> green, Vector256<int> blue) =>
        Avx2.ShiftRightArithmetic(Avx2.MultiplyLow(red, Vector256.Create(13933))
            + Avx2.MultiplyLow(green, Vector256.Create(46871))
            + Avx2.MultiplyLow(blue, Vector256.Create(4732)) + Vector256.Create(32768), 16);

    /// <summary>Stores the first batch BGRA words of pixels at column x.</summary>
    internal static void Store(Span<byte> output, int x, int batch, Vector256<uint> pixels)
    {
        var words = MemoryMarshal.Cast<byte, uint>(output);
        if (batch == Vector256<uint>.Count) pixels.CopyTo(words.Slice(x, batch));
        else for (int lane = 0; lane < batch; lane++) words[x + lane] = pixels.GetElement(lane);
    }

    /// <summary>
    /// The false-colour BGRA word for every native luma code of the frame, from its black level
    /// and range (limited-range Y′CbCr unless the frame says otherwise).
    /// </summary>
    internal static uint[] FalseColorPalette(VideoFrame frame, bool preserveDetail,
        VideoChannelView channel, int targetLower, int targetUpper)
    {
        int scale = Math.Max(1, frame.SampleScale);
        bool yuv = frame.PixelFormat is VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210;
        var (black, range, _, _) = VideoInspectionAnalysis.Range(scale, yuv, frame.CodeRange);
        // Bgra16 codes run past full scale to 65535, and float levels to 16 × full scale.
        int codes = frame.PixelFormat switch { VideoPixelFormat.Bgra16 => ushort.MaxValue, VideoPixelFormat.BgraFloat => 16 * scale, _ => scale };
        var colors = new uint[codes + 1];
        for (int luma = 0; luma <= codes; luma++)
        {
            // Map returns blue first.
            var (blue, green, red) = PictureFalseColor.Map(luma, black, range, preserveDetail,
                channel, targetLower, targetUpper, frame.ColorSpace);
            colors[luma] = 0xFF000000u | (uint)red << 16 | (uint)green << 8 | blue;
        }
        return colors;
    }

    /// <summary>
    /// False colour for whole groups of eight 8-bit BGRA pixels; returns the first column left for
    /// the scalar loop (0 for other formats or without AVX2).
    /// </summary>
    internal static int FalseColor(ReadOnlySpan<byte> row, Span<byte> destination, VideoFrame frame, uint[] colors)
    {
        if (!Avx2.IsSupported || frame.PixelFormat != VideoPixelFormat.Bgra8 || colors.Length < 256) return 0;
        var words = MemoryMarshal.Cast<byte, uint>(destination);
        var source = MemoryMarshal.Cast<byte, uint>(row);
        var mask = Vector256.Create(0xFF);
        int x = 0;
        for (; x <= frame.Width - 8; x += 8)
        {
            var pixels = Vector256.Create<uint>(source.Slice(x, 8)).AsInt32();
            var blue = pixels & mask;
            var green = Avx2.ShiftRightLogical(pixels, 8) & mask;
            var red = Avx2.ShiftRightLogical(pixels, 16) & mask;
            var luma = Luma(red, green, blue);
            for (int lane = 0; lane < 8; lane++) words[x + lane] = colors[luma.GetElement(lane)];
        }
        return x;
    }
}

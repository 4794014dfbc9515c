/*
 * Converts pixels from packed RGB, UYVY8 and v210 rows into R′G′B′ code values and a weighted
 * luminance, one pixel at a time or eight at a time with AVX2. For returns a shared instance keyed
 * by scale, colour space, transfer and YUV range, and the constructor builds every lookup table
 * once. YUV decoding adds a luma term to red and blue chroma tables and derives green from two
 * chroma products, rounded symmetrically about zero. Luminance, LinearBatch and the plot paths
 * look up transfer-decoded tables premultiplied by luma weights and sum them in 16.16 fixed point.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal sealed partial class LuminanceTransform
{
    /// <summary>
    /// Per-code linear light premultiplied by each channel's luma weight. At scale 65535 these are
    /// allocated but never filled, and Luminance reads nativeLinear instead.
    /// </summary>
    private readonly int[] redLight;
    private readonly int[] greenLight;
    private readonly int[] blueLight;
    /// <summary>
    /// Set only at scale 65535: the unweighted linear table and the three weights, multiplied in
    /// 64-bit when read.
    /// </summary>
    private readonly int[] nativeLinear;
    private readonly int nativeRw;
    private readonly int nativeGw;
    private readonly int nativeBw;
    /// <summary>
    /// Display-transfer values times the luma weights, as floats, read by PlotLuminance and
    /// PlotLinearBatch.
    /// </summary>
    private readonly float[] plotRed;
    private readonly float[] plotGreen;
    private readonly float[] plotBlue;
    /// <summary>
    /// The YUV tables exist only for scales below 4095, so at other scales they stay null. yTerm is
    /// yTermUnclamped limited to 0..Scale.
    /// </summary>
    private readonly int[] yTerm;
    private readonly int[] yTermUnclamped;
    private readonly int[] redChroma;
    private readonly int[] blueChroma;
    /// <summary>
    /// Unrounded green numerators per chroma code. ReadRgb adds the Cb and Cr entries before
    /// dividing, so green is rounded only once.
    /// </summary>
    private readonly long[] greenCb;
    private readonly long[] greenCr;
    /// <summary>
    /// Scale times the green coefficients, used by the double-precision GreenDelta in the batch
    /// path.
    /// </summary>
    private readonly double greenCbMultiplier;
    private readonly double greenCrMultiplier;
    /// <summary>
    /// The chroma range times 65536, which is the fixed-point unit of the coefficients.
    /// </summary>
    private readonly int chromaDivisor;
    public int Scale { get; }
    public static bool IsSimdSupported => Avx2.IsSupported;
    /// <summary>
    /// Batch reading applies only to formats that ExtendedRgbReader does not handle.
    /// </summary>
    public static bool SupportsSimd(VideoPixelFormat format) => IsSimdSupported && !ExtendedRgbReader.Supports(format);
    public Vector256<int> ReadBgraBatch(System.ReadOnlySpan<byte> row, int x, out Vector256<int> red, out Vector256<int> green, out Vector256<int> blue) => ReadEightBatch(row, x, VideoPixelFormat.Bgra8, out red, out green, out blue);
    public Vector256<int> ReadEightBatch(System.ReadOnlySpan<byte> row, int x, VideoPixelFormat format, out Vector256<int> red, out Vector256<int> green, out Vector256<int> blue) { ReadEightRgb(row, x, format, out red, out green, out blue); return LinearBatch(red, green, blue); }
    /// <summary>
    /// UYVY8 goes through the YUV tables, and every other format is handed to PackedRgbSimd.
    /// </summary>
    public void ReadEightRgb(System.ReadOnlySpan<byte> row, int x, VideoPixelFormat format, out Vector256<int> red, out Vector256<int> green, out Vector256<int> blue, bool unclamped = false)
    {
        if (format != VideoPixelFormat.Uyvy8) { PackedRgbSimd.Read(row, x, format, out red, out green, out blue); return; }
        NativeYuvSimd.Read(row, x, format, out var y, out var cb, out var cr); ConvertYuvBatch(y, cb, cr, out red, out green, out blue, unclamped);
    }
    public Vector256<int> ReadV210Batch(System.ReadOnlySpan<byte> row, int group, out Vector256<int> red, out Vector256<int> green, out Vector256<int> blue) { ReadV210Rgb(row, group, out red, out green, out blue); return LinearBatch(red, green, blue); }
    /// <summary>
    /// group counts v210 blocks of six pixels, so the block's first pixel index is group * 6.
    /// </summary>
    public void ReadV210Rgb(System.ReadOnlySpan<byte> row, int group, out Vector256<int> red, out Vector256<int> green, out Vector256<int> blue, bool unclamped = false)
    { NativeYuvSimd.Read(row, group * 6, VideoPixelFormat.V210, out var y, out var cb, out var cr); ConvertYuvBatch(y, cb, cr, out red, out green, out blue, unclamped); }
    /// <summary>
    /// Computes green offsets for four lanes in double: the weighted chroma sum divided by the
    /// limited-range divisor for the scale (58720256 at 10-bit, 14680064 otherwise). Adding 0.5 or
    /// -0.5 by sign and then truncating rounds half away from zero, like the magnitude rounding in
    /// ReadRgb.
    /// </summary>
    private Vector128<int> GreenDelta(Vector128<int> cb, Vector128<int> cr)
    {
        var d = Avx.Divide(Avx.Add(Avx.Multiply(Avx.ConvertToVector256Double(cb), Vector256.Create(greenCbMultiplier)), Avx.Multiply(Avx.ConvertToVector256Double(cr), Vector256.Create(greenCrMultiplier))), Vector256.Create(Scale == 1023 ? 58720256d : 14680064d));
        var bias = Avx.BlendVariable(Vector256.Create(0.5), Vector256.Create(-0.5), Avx.Compare(d, Vector256<double>.Zero, FloatComparisonMode.OrderedLessThanNonSignaling));
        return Avx.ConvertToVector128Int32WithTruncation(Avx.Add(d, bias));
    }
    /// <summary>
    /// Eight Y′CbCr samples to R′G′B′ through the same tables as ReadRgb (ReadRgbUnclamped when
    /// unclamped): luma and red/blue chroma are gathered, green comes from GreenDelta on the
    /// centred chroma.
    /// </summary>
    internal unsafe void ConvertYuvBatch(Vector256<int> y, Vector256<int> cb, Vector256<int> cr,
        out Vector256<int> red, out Vector256<int> green, out Vector256<int> blue, bool unclamped)
    {
        Vector256<int> luma, redOffset, blueOffset;
        // The gathers use a 4-byte element size, so every lane of y, cb and cr must lie within
        // 0..Scale. The tables are pinned only while gathering.
        fixed (int* lumaTable = unclamped ? yTermUnclamped : yTerm, redTable = redChroma, blueTable = blueChroma)
        {
            luma = Avx2.GatherVector256(lumaTable, y, 4);
            redOffset = Avx2.GatherVector256(redTable, cr, 4);
            blueOffset = Avx2.GatherVector256(blueTable, cb, 4);
        }
        // Chroma is centred on half the code range (128 at 8-bit, 512 at 10-bit). GreenDelta
        // handles four lanes, so the lower and upper halves are converted separately.
        var half = Vector256.Create((Scale + 1) / 2);
        Vector256<int> centredCb = cb - half, centredCr = cr - half;
        var greenOffset = Vector256.Create(GreenDelta(centredCb.GetLower(), centredCr.GetLower()),
            GreenDelta(centredCb.GetUpper(), centredCr.GetUpper()));
        red = luma + redOffset;
        green = luma + greenOffset;
        blue = luma + blueOffset;
        // Unclamped output keeps values below black and above white, such as the negative luma
        // from code 0 at 8-bit limited range.
        if (unclamped) return;
        red = Clamp(red);
        green = Clamp(green);
        blue = Clamp(blue);
    }
    private Vector256<int> Clamp(Vector256<int> value) => Avx2.Min(Avx2.Max(value, Vector256<int>.Zero), Vector256.Create(Scale));

    internal Vector256<int> ReadEightPlotBatch(System.ReadOnlySpan<byte> row, int x, VideoPixelFormat format, out Vector256<int> red, out Vector256<int> green, out Vector256<int> blue)
    { ReadEightRgb(row, x, format, out red, out green, out blue); return PlotLinearBatch(red, green, blue); }
    internal Vector256<int> ReadV210PlotBatch(System.ReadOnlySpan<byte> row, int group, out Vector256<int> red, out Vector256<int> green, out Vector256<int> blue)
    { ReadV210Rgb(row, group, out red, out green, out blue); return PlotLinearBatch(red, green, blue); }
    /// <summary>
    /// Sums the gathered weighted display values, halves the total and adds 0.5 before truncating,
    /// so nonnegative results round to nearest.
    /// </summary>
    internal unsafe Vector256<int> PlotLinearBatch(Vector256<int> red, Vector256<int> green, Vector256<int> blue)
    { fixed (float* r = plotRed, gr = plotGreen, b = plotBlue) return Avx.ConvertToVector256Int32WithTruncation((Avx2.GatherVector256(r, red, 4) + Avx2.GatherVector256(gr, green, 4) + Avx2.GatherVector256(b, blue, 4)) * Vector256.Create(.5f) + Vector256.Create(.5f)); }
    /// <summary>
    /// Vector form of Luminance without index clamping, so inputs must already be in 0..Scale.
    /// Adding 32768 and shifting right by 16 as unsigned rounds the 16.16 sum to nearest.
    /// </summary>
    internal unsafe Vector256<int> LinearBatch(Vector256<int> red, Vector256<int> green, Vector256<int> blue)
    { fixed (int* red1 = redLight, gr = greenLight, b = blueLight) return ((Avx2.GatherVector256(red1, red, 4) + Avx2.GatherVector256(gr, green, 4) + Avx2.GatherVector256(b, blue, 4) + Vector256.Create(32768)).AsUInt32() >> 16).AsInt32(); }

    public static LuminanceTransform For(VideoFrame frame, bool lutInput = false)
    {
        // The largest code value follows the format: 1023 for 10-bit, 4095 for 12-bit, 65535 for
        // Gbrp16, 32768 for Bgra16 and float, and 255 otherwise.
        var scale = frame.PixelFormat is VideoPixelFormat.V210 or VideoPixelFormat.Rgb10 ? 1023
            : frame.PixelFormat == VideoPixelFormat.Rgb12 ? 4095
            : frame.PixelFormat == VideoPixelFormat.Gbrp16 ? 65535 : frame.PixelFormat is VideoPixelFormat.Bgra16 or VideoPixelFormat.BgraFloat ? 32768 : 255;
        // Colour spaces and transfers not listed fall back to Rec709 and Sdr.
        var color = frame.ColorSpace is VideoColorSpace.Rec601 or VideoColorSpace.Rec2020 or VideoColorSpace.DisplayP3 ? frame.ColorSpace : VideoColorSpace.Rec709;
        var transfer = frame.TransferFunction is VideoTransferFunction.Pq or VideoTransferFunction.Hlg or VideoTransferFunction.Srgb ? frame.TransferFunction : VideoTransferFunction.Sdr;
        // Full-range YUV decoding is used only for LUT input from v210 or UYVY8 frames flagged
        // full range. All other YUV is decoded as limited range.
        var fullYuv = lutInput && frame.CodeRange == VideoCodeRange.Full && frame.PixelFormat is VideoPixelFormat.V210 or VideoPixelFormat.Uyvy8;
        // Under contention GetOrAdd may run the factory more than once, but it keeps a single
        // instance per key, which all callers then share.
        return Cache.GetOrAdd((scale, color, transfer, fullYuv), key => new LuminanceTransform(key.Scale, key.Color, key.Transfer, key.FullYuv));
    }
    private LuminanceTransform(int scale, VideoColorSpace color, VideoTransferFunction transfer, bool fullYuv)
    {
        Scale = scale;
        var linear = ComponentReader.GetLinearLightTable(transfer, scale);
        var (rw, gw, bw) = VectorscopeReference.LumaWeights(color);
        if (scale == 65535) { nativeLinear = linear; nativeRw = rw; nativeGw = gw; nativeBw = bw; }
        redLight = new int[scale + 1]; greenLight = new int[scale + 1]; blueLight = new int[scale + 1];
        for (var value = 0; value <= scale; value++) if (scale != 65535) { redLight[value] = linear[value] * rw; greenLight[value] = linear[value] * gw; blueLight[value] = linear[value] * bw; }
        var display = ScopeCalculations.LinearTable(transfer, scale);
        plotRed = new float[scale + 1]; plotGreen = new float[scale + 1]; plotBlue = new float[scale + 1];
        for (var value = 0; value <= scale; value++) { plotRed[value] = display[value] * rw; plotGreen[value] = display[value] * gw; plotBlue[value] = display[value] * bw; }
        // For maps v210 and UYVY8 only to 1023 or 255, so larger scales skip the YUV tables.
        if (scale >= 4095) return;
        yTerm = new int[scale + 1]; yTermUnclamped = new int[scale + 1]; redChroma = new int[scale + 1]; blueChroma = new int[scale + 1]; greenCb = new long[scale + 1]; greenCr = new long[scale + 1];
        // Limited range uses black 16/64, a luma span of 219/876 and a chroma span of 224/896 at
        // 8/10-bit. Full range uses 0 and the whole scale.
        var blackLevel = fullYuv ? 0 : scale == 1023 ? 64 : 16;
        var lumaRange = fullYuv ? scale : scale == 1023 ? 876 : 219;
        var half = (scale + 1) / 2;
        var chromaRange = fullYuv ? scale : scale == 1023 ? 896 : 224;
        chromaDivisor = chromaRange * 65536;
        // 16.16 fixed-point coefficients for Cr to red, Cb to green, Cr to green and Cb to blue.
        // Spaces not listed use the Rec709 set.
        var (redCrgb, greenCbgb, greenCrgb, blueCbgb) = color switch
        {
            VideoColorSpace.Rec601 => (91881, -22553, -46802, 116130),
            VideoColorSpace.Rec2020 => (96639, -10784, -37444, 123299),
            _ => (103206, -12275, -30677, 121609)
        };
        greenCbMultiplier = (double)scale * greenCbgb;
        greenCrMultiplier = (double)scale * greenCrgb;
        var divisor = (long)chromaDivisor;
        for (var value = 0; value <= scale; value++)
        {
            // At 8-bit limited range, code 235 gives 219 * 255 / 219 = 255 and code 16 gives 0.
            // Code 0 gives -4080 / 219, about -18.6, which yTerm clamps to 0.
            yTermUnclamped[value] = ComponentReader.DivideRoundSigned((long)(value - blackLevel) * scale, lumaRange);
            yTerm[value] = Math.Clamp(yTermUnclamped[value], 0, scale);
            // Example at 8-bit limited Rec709 with Cr 240: 112 * 255 * 103206 / 14680064 is about
            // 200.8, added to luma before clamping.
            redChroma[value] = ComponentReader.DivideRoundSigned((long)(value - half) * scale * redCrgb, divisor);
            blueChroma[value] = ComponentReader.DivideRoundSigned((long)(value - half) * scale * blueCbgb, divisor);
            greenCb[value] = (long)(value - half) * scale * greenCbgb;
            greenCr[value] = (long)(value - half) * scale * greenCrgb;
        }
    }
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(int Scale, VideoColorSpace Color, VideoTransferFunction Transfer, bool FullYuv), LuminanceTransform> Cache = new();
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int Luminance(int red, int green, int blue) => Scale == 65535
        ? (int)(((long)nativeLinear[red] * nativeRw + (long)nativeLinear[green] * nativeGw + (long)nativeLinear[blue] * nativeBw + 32768) >> 16)
        : (int)(((long)redLight[Math.Clamp(red, 0, Scale)] + greenLight[Math.Clamp(green, 0, Scale)] + blueLight[Math.Clamp(blue, 0, Scale)] + 32768L) >> 16);
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal int PlotLuminance(int red, int green, int blue) => ScopeCalculations.Plot((plotRed[Math.Clamp(red, 0, Scale)] + plotGreen[Math.Clamp(green, 0, Scale)] + plotBlue[Math.Clamp(blue, 0, Scale)]) / 65536f);
    public void ReadRgb(VideoFrame frame, System.ReadOnlySpan<byte> row, int x, VideoPixelFormat format, out int red, out int green, out int blue)
    {
        // Gbrp16 needs the frame, so it uses the frame-aware ExtendedRgbReader overload. Other
        // formats use the row-only reader.
        if (format == VideoPixelFormat.Gbrp16)
            ExtendedRgbReader.ReadLevels(frame, row, x, format, out red, out green, out blue);
        else ReadRgb(row, x, format, out red, out green, out blue);
    }
    public void ReadRgbUnclamped(VideoFrame frame, System.ReadOnlySpan<byte> row, int x, VideoPixelFormat format, out int red, out int green, out int blue)
    {
        if (format == VideoPixelFormat.Gbrp16)
            ExtendedRgbReader.ReadLevels(frame, row, x, format, out red, out green, out blue);
        else ReadRgbUnclamped(row, x, format, out red, out green, out blue);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void ReadRgb(System.ReadOnlySpan<byte> row, int x, VideoPixelFormat format, out int red, out int green, out int blue)
    {
        if (ExtendedRgbReader.Supports(format)) { ExtendedRgbReader.ReadLevels(row, x, format, out red, out green, out blue); return; }
        // Bgra8 stores blue, green, red and alpha bytes in that order.
        if (format == VideoPixelFormat.Bgra8) { var offset = x * 4; blue = row[offset]; green = row[offset + 1]; red = row[offset + 2]; return; }
        // Rgb10 is a big-endian 32-bit word with red in bits 20-29, green in 10-19 and blue in
        // 0-9.
        if (format == VideoPixelFormat.Rgb10) { var v = BinaryPrimitives.ReadUInt32BigEndian(row.Slice(x * 4)); red = (int)(v >>> 20) & 1023; green = (int)(v >>> 10) & 1023; blue = (int)v & 1023; return; }
        // Rgb12 packs three 12-bit components per pixel, so the component index is x * 3 plus the
        // channel.
        if (format == VideoPixelFormat.Rgb12) { red = Twelve(row, x * 3); green = Twelve(row, x * 3 + 1); blue = Twelve(row, x * 3 + 2); return; }
        int y, cb, cr;
        // In UYVY8 two pixels share one Cb/Cr pair: (x & ~1) * 2 is the pair's Cb byte, Cr is two
        // bytes later and Y is at x * 2 + 1. v210 packs six pixels in 16 bytes in Cb Y Cr Y order,
        // so pixel 3 reads Y component 7 (word 2, bits 10-19), Cb 4 and Cr 6.
        if (format == VideoPixelFormat.Uyvy8) { var pair = (x & ~1) * 2; y = row[x * 2 + 1]; cb = row[pair]; cr = row[pair + 2]; }
        else { var first = (x / 6) * 16; var phase = x % 6; var yPhase = phase * 2 + 1; var chromaPhase = (phase >> 1) * 4; var crPhase = chromaPhase + 2; y = Component(row, first, yPhase); cb = Component(row, first, chromaPhase); cr = Component(row, first, crPhase); }
        var luma = yTerm[y];
        red = Math.Clamp(luma + redChroma[cr], 0, Scale);
        blue = Math.Clamp(luma + blueChroma[cb], 0, Scale);
        var delta = greenCb[cb] + greenCr[cr];
        var magnitude = delta < 0 ? -delta : delta;
        // Rounds the magnitude and then restores the sign so the result is symmetric about zero.
        // For 10-bit limited range, adding 29360128 (half of chromaDivisor, 58720256) gives
        // round-half-up on the absolute value.
        var rounded = (int)((magnitude + chromaDivisor / 2) / chromaDivisor);
        green = Math.Clamp(luma + (delta < 0 ? -rounded : rounded), 0, Scale);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void ReadRgbUnclamped(System.ReadOnlySpan<byte> row, int x, VideoPixelFormat format, out int red, out int green, out int blue)
    {
        // Packed RGB formats have no out-of-range decode, so they read exactly as in ReadRgb.
        if (format is VideoPixelFormat.Bgra8 or VideoPixelFormat.Rgb10 or VideoPixelFormat.Rgb12 or VideoPixelFormat.Bgra16 or VideoPixelFormat.BgraFloat) { ReadRgb(row, x, format, out red, out green, out blue); return; }
        int y, cb, cr;
        if (format == VideoPixelFormat.Uyvy8) { var pair = (x & ~1) * 2; y = row[x * 2 + 1]; cb = row[pair]; cr = row[pair + 2]; }
        else { var first = (x / 6) * 16; var phase = x % 6; var yPhase = phase * 2 + 1; var chromaPhase = (phase >> 1) * 4; var crPhase = chromaPhase + 2; y = Component(row, first, yPhase); cb = Component(row, first, chromaPhase); cr = Component(row, first, crPhase); }
        // Same decoding as ReadRgb, but from yTermUnclamped and without clamping, so results can
        // fall below 0 or above Scale.
        var luma = yTermUnclamped[y];
        red = luma + redChroma[cr];
        blue = luma + blueChroma[cb];
        var delta = greenCb[cb] + greenCr[cr];
        // Uses chromaDivisor here, so full-range input divides by scale * 65536. ReadRgb uses
        // the same divisor.
        green = luma + (int)(((delta < 0 ? -delta : delta) + chromaDivisor / 2) / chromaDivisor * (delta < 0 ? -1 : 1));
    }
    /// <summary>
    /// Reads the little-endian 32-bit word that holds the component (three per word) and extracts
    /// its 10-bit field.
    /// </summary>
    private static int Component(System.ReadOnlySpan<byte> row, int first, int component) => (int)(BinaryPrimitives.ReadUInt32LittleEndian(row.Slice(first + (component / 3) * 4)) >> (component % 3 * 10)) & 1023;
    /// <summary>
    /// Component c starts at bit c * 12, which is byte c * 3 / 2, shifted by 4 when c is odd.
    /// Component 1, for example, reads bytes 1 and 2 and drops the low 4 bits.
    /// </summary>
    private static int Twelve(System.ReadOnlySpan<byte> row, int component) { var index = component * 3 / 2; return (row[index] | row[index + 1] << 8) >> ((component & 1) * 4) & 4095; }
}

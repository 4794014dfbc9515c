/*
 * Turns a pixel's RGB code values into normalized plot values for a chosen scope channel. For
 * packed UYVY and V210 frames, the native Y/Cb/Cr codes are read from the frame instead. For
 * caches one instance per pixel format, colour space and transfer function, and the constructor
 * precomputes luma weights, chroma factors, a linear-light table and range constants. Value
 * computes one channel. Pair computes two channels, sharing the min/max, HSV or YUV work when both
 * need it. ExtendedChromaLevels gives vectorized Cb, Cr or chroma magnitude for eight pixels as
 * fixed-point integers scaled by 32768.
 */
using System.Collections.Concurrent;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>Cached per-sample calculator for the current frame format and analysis scale.</summary>
internal sealed class ChannelValueCalculator
{
    /// <summary>
    /// The key leaves out frame size, so every frame sharing these three properties reuses the
    /// Transform and tables built from the first such frame.
    /// </summary>
    private static readonly ConcurrentDictionary<(VideoPixelFormat, VideoColorSpace, VideoTransferFunction), ChannelValueCalculator> Cache = new();

    private readonly int[] linear;
    private readonly double inverseScale;
    private readonly double kr, kb, kg, cbFactor, crFactor, inverseLumaRange, inverseChromaRange;
    private readonly int black, center;

    internal LuminanceTransform Transform { get; }
    internal int Scale => Transform.Scale;
    /// <summary>
    /// The static lambda receives the frame as state, so no closure is allocated. Under contention
    /// ConcurrentDictionary may run the factory more than once, but only one instance is stored and
    /// returned.
    /// </summary>
    internal static ChannelValueCalculator For(VideoFrame frame)
        => Cache.GetOrAdd((frame.PixelFormat, frame.ColorSpace, frame.TransferFunction), static (_, source) => new ChannelValueCalculator(source), frame);
    private ChannelValueCalculator(VideoFrame frame)
    {
        Transform = LuminanceTransform.For(frame, false);
        linear = ScopeCalculations.LinearCodeTable(frame.TransferFunction, Scale);
        inverseScale = 1.0 / Scale;
        (kr, kb) = VideoInspectionAnalysis.Weights(frame.ColorSpace);
        kg = 1 - kr - kb;
        // These factors scale the colour differences to ±0.5. For pure blue, bb − luma equals 1 −
        // kb, so cb comes out at exactly 0.5.
        cbFactor = .5 / (1 - kb);
        crFactor = .5 / (1 - kr);
        // A Scale of 1023 means 10-bit codes, which multiply the 8-bit legal-range constants by 4.
        // That gives black 64, center 512, luma span 876 and chroma span 896.
        int rangeScale = Scale == 1023 ? 4 : 1;
        black = 16 * rangeScale;
        center = 128 * rangeScale;
        inverseLumaRange = 1.0 / (219 * rangeScale);
        inverseChromaRange = 1.0 / (224 * rangeScale);
    }

    internal static bool IsNativeYuv(PlotChannel channel)
        => channel is PlotChannel.Luma or PlotChannel.Cb or PlotChannel.Cr or PlotChannel.ChromaMagnitude;
    internal static bool IsExtrema(PlotChannel channel)
        => channel is >= PlotChannel.Minimum and <= PlotChannel.Chroma;
    internal static bool NeedsLinear(PlotChannel channel)
        => channel == PlotChannel.Y || channel is >= PlotChannel.LinearR and <= PlotChannel.LinearB;
    internal double Value(PlotChannel channel, VideoFrame frame, int x, int y, int red, int green, int blue)
    {
        // Plain R, G and B are the code value divided by Scale, so 255 at 8-bit maps to 1.0.
        if (channel is PlotChannel.R or PlotChannel.G or PlotChannel.B)
            return (channel == PlotChannel.R ? red : channel == PlotChannel.G ? green : blue) * inverseScale;
        if (IsExtrema(channel))
            return Extrema(channel, Math.Min(red, Math.Min(green, blue)), Math.Max(red, Math.Max(green, blue)));
        // PlotLuminance returns fixed-point values, and dividing by 32768 brings them to the same
        // unit range as the other channels.
        if (channel == PlotChannel.Y)
            return Transform.PlotLuminance(red, green, blue) / 32768.0;
        if (channel is >= PlotChannel.LinearR and <= PlotChannel.LinearB)
        {
            int[] table = linear;
            // The index is clamped to 0..Scale, so out-of-range codes read the table's end
            // entries.
            return table[Math.Clamp(channel == PlotChannel.LinearR ? red : channel == PlotChannel.LinearG ? green : blue, 0, Scale)] / 32768.0;
        }
        if (channel == PlotChannel.HslSaturation)
            return Hsl(Math.Min(red, Math.Min(green, blue)), Math.Max(red, Math.Max(green, blue)));
        if (channel is PlotChannel.H or PlotChannel.S)
        {
            red = Math.Clamp(red, 0, Scale); green = Math.Clamp(green, 0, Scale); blue = Math.Clamp(blue, 0, Scale);
            int maximum = Math.Max(red, Math.Max(green, blue)), minimum = Math.Min(red, Math.Min(green, blue));
            // Grey pixels have no defined hue, so both H and S return 0 before Hsv is called.
            if (maximum == minimum) return 0;
            ScopeCalculations.Hsv(red, green, blue, out int hue, out int saturation);
            return (channel == PlotChannel.S ? saturation : hue) / 32768.0;
        }
        // For packed YUV frames, the stored codes are used directly rather than rebuilt from the
        // RGB arguments. Luma reads only the Y sample.
        if (frame.PixelFormat is VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210)
        {
            if (channel == PlotChannel.Luma)
                return (PackedYuvReader.ReadLuma(frame, x, y) - black) * inverseLumaRange;
            PackedYuvReader.Read(frame, x, y, out int yy, out int cbCode, out int crCode, out _);
            return NativeValue(channel, yy, cbCode, crCode);
        }
        // For other formats, luma and chroma are derived from normalized RGB with the colour-space
        // weights.
        double rr = red * inverseScale, gg = green * inverseScale, bb = blue * inverseScale;
        double luma = kr * rr + kg * gg + kb * bb;
        if (channel == PlotChannel.Luma) return luma;
        double cb = (bb - luma) * cbFactor, cr = (rr - luma) * crFactor;
        // Cb and Cr are offset by 0.5, so a neutral grey sits at the center. With rr = gg = bb,
        // luma equals rr because kr + kg + kb = 1, so cb = cr = 0 and the result is 0.5.
        return channel == PlotChannel.ChromaMagnitude ? Math.Sqrt(cb * cb + cr * cr) : .5 + (channel == PlotChannel.Cr ? cr : cb);
    }
    private double NativeValue(PlotChannel channel, int yy, int cb, int cr)
    {
        if (channel == PlotChannel.Luma)
            return (yy - black) * inverseLumaRange;
        // A code equal to center gives 0, which plots at 0.5. Codes at center ± 112 (8-bit) reach
        // 0 or 1.
        double u = (cb - center) * inverseChromaRange, v = (cr - center) * inverseChromaRange;
        return channel == PlotChannel.ChromaMagnitude
            ? Math.Sqrt(u * u + v * v)
            : .5 + (channel == PlotChannel.Cr ? v : u);
    }
    /// <summary>
    /// Each 128-bit half holds four ints, which widen to four doubles filling one 256-bit register,
    /// so the eight lanes are processed in two passes. The Avx calls require hardware AVX support.
    /// </summary>
    internal Vector256<int> ExtendedChromaLevels(
        PlotChannel channel,
        Vector256<int> r,
        Vector256<int> g,
        Vector256<int> b)
        => Vector256.Create(
            ChromaLevels(channel, r.GetLower(), g.GetLower(), b.GetLower()),
            ChromaLevels(channel, r.GetUpper(), g.GetUpper(), b.GetUpper()));
    private Vector128<int> ChromaLevels(PlotChannel channel,Vector128<int> red, Vector128<int> green, Vector128<int> blue)
    {
        Vector256<double> scale = Vector256.Create(inverseScale);
        Vector256<double> rr = Avx.ConvertToVector256Double(red) * scale, gg = Avx.ConvertToVector256Double(green) * scale,
            bb = Avx.ConvertToVector256Double(blue) * scale, luma = Vector256.Create(kr) * rr + Vector256.Create(kg) * gg + Vector256.Create(kb) * bb,
            result;
        if (channel == PlotChannel.Cb)
            result = Vector256.Create(.5) + (bb - luma) * Vector256.Create(cbFactor);
        else if (channel == PlotChannel.Cr)
            result = Vector256.Create(.5) + (rr - luma) * Vector256.Create(crFactor);
        else
        {
            Vector256<double> cb = (bb - luma) * Vector256.Create(cbFactor), cr = (rr - luma) * Vector256.Create(crFactor);
            result = Avx.Sqrt(cb * cb + cr * cr);
        }
        // Scaling by 32768, rounding and truncating gives the same fixed-point convention that
        // Value divides out.
        return Avx.ConvertToVector128Int32WithTruncation(Avx.RoundToNearestInteger(result * Vector256.Create(32768.0)));
    }
    private double Extrema(PlotChannel channel, int minimum, int maximum) => channel switch
    {
        PlotChannel.Minimum => minimum * inverseScale, PlotChannel.Maximum => maximum * inverseScale,
        PlotChannel.Midrange => (maximum + minimum) * (.5 * inverseScale), _ => (maximum - minimum) * inverseScale,
    };
    private double Hsl(int minimum, int maximum)
    {
        minimum = Math.Clamp(minimum, 0, Scale); maximum = Math.Clamp(maximum, 0, Scale);
        // This is HSL saturation on integer codes. At Scale 255, max 200 and min 100 give 100 /
        // (255 − |300 − 255|) = 100 / 210 ≈ 0.476. Max 255 and min 0 give 1.
        return maximum == minimum ? 0 : (maximum - minimum) / (double)(Scale - Math.Abs(maximum + minimum - Scale));
    }
    internal void Pair(PlotChannel xc, PlotChannel yc, VideoFrame frame, int x, int y, int r, int g, int b, out double px, out double py)
    {
        // With identical channels, one computation fills both outputs.
        if (xc == yc)
        {
            px = py = Value(xc, frame, x, y, r, g, b);
            return;
        }
        if (IsExtrema(xc) && IsExtrema(yc))
        {
            int mn = Math.Min(r, Math.Min(g, b));
            int mx = Math.Max(r, Math.Max(g, b));
            px = Extrema(xc, mn, mx);
            py = Extrema(yc, mn, mx);
            return;
        }
        // This case covers mixes of an extrema channel with HslSaturation. Both reuse a single
        // min/max of the three components.
        if ((IsExtrema(xc) || xc == PlotChannel.HslSaturation) && (IsExtrema(yc) || yc == PlotChannel.HslSaturation))
        {
            int mn = Math.Min(r, Math.Min(g, b));
            int mx = Math.Max(r, Math.Max(g, b));
            px = xc == PlotChannel.HslSaturation ? Hsl(mn, mx) : Extrema(xc, mn, mx);
            py = yc == PlotChannel.HslSaturation ? Hsl(mn, mx) : Extrema(yc, mn, mx);
            return;
        }
        if ((xc is PlotChannel.H or PlotChannel.S) && yc is PlotChannel.H or PlotChannel.S)
        {
            // Hsv runs once and supplies both axes. The components are clamped first, as in Value.
            ScopeCalculations.Hsv(Math.Clamp(r, 0, Scale), Math.Clamp(g, 0, Scale), Math.Clamp(b, 0, Scale), out int h, out int s);
            px = (xc == PlotChannel.H ? h : s) / 32768.0;
            py = (yc == PlotChannel.H ? h : s) / 32768.0;
            return;
        }
        if (IsNativeYuv(xc) && IsNativeYuv(yc))
        {
            // Packed frames are read once, and both axes come from the same Y/Cb/Cr codes.
            if (frame.PixelFormat is VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210)
            {
                PackedYuvReader.Read(frame, x, y, out int yy, out int cbCode, out int crCode, out _);
                px = NativeValue(xc, yy, cbCode, crCode);
                py = NativeValue(yc, yy, cbCode, crCode);
                return;
            }
            double rr = r * inverseScale, gg = g * inverseScale, bb = b * inverseScale;
            double luma = kr * rr + kg * gg + kb * bb, cb = (bb - luma) * cbFactor, cr = (rr - luma) * crFactor;
            // This local function captures the luma and chroma values already computed, so each
            // axis only selects a value.
            double Select(PlotChannel channel) => channel == PlotChannel.ChromaMagnitude
                ? Math.Sqrt(cb * cb + cr * cr)
                : channel == PlotChannel.Luma
                    ? luma
                    : .5 + (channel == PlotChannel.Cr ? cr : cb);
            px = Select(xc);
            py = Select(yc);
            return;
        }
        // Any other combination is computed independently through Value, with no shared work.
        px = Value(xc, frame, x, y, r, g, b);
        py = Value(yc, frame, x, y, r, g, b);
    }
}

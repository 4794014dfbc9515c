/*
 * Reads eight pixels at a time from wide-range RGB rows and turns them into integer levels for
 * waveform channels, on a scale where 32768 is nominal full scale. Supports names the channels
 * this path can produce. Read picks either a single packed component, optionally mapped through a
 * linear lookup table, or all three components from which luma, chroma, saturation and extrema are
 * derived with AVX2. ReadScalar is the one-pixel counterpart, going through the mode's own level
 * calculation or Rec. 709 luma.
 */
using System;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

static class ComponentExtendedLevels
{
    internal static bool Supports(PlotChannel channel) =>
        channel is PlotChannel.Luma or PlotChannel.R or PlotChannel.G or PlotChannel.B or
            PlotChannel.HslSaturation or PlotChannel.LinearR or PlotChannel.LinearG or PlotChannel.LinearB ||
        ChannelValueCalculator.IsExtrema(channel) || IsChroma(channel);

    static bool IsChroma(PlotChannel channel) =>
        channel is PlotChannel.Cr or PlotChannel.Cb or PlotChannel.ChromaMagnitude;

    internal static unsafe Vector256<int> Read(
        ReadOnlySpan<byte> row, int x, VideoPixelFormat format, PlotChannel channel, int[]? linear,
        ChannelValueCalculator calculator)
    {
        if (channel is not (PlotChannel.Luma or PlotChannel.HslSaturation) &&
            !ChannelValueCalculator.IsExtrema(channel) && !IsChroma(channel))
        {
            // Component index 0, 1 or 2 selects red, green or blue for both encoded and linear
            // channels.
            var codes = PackedRgbSimd.ReadExtendedChannel(row, x, format,
                channel is PlotChannel.R or PlotChannel.LinearR ? 0 : channel is PlotChannel.G or PlotChannel.LinearG ? 1 : 2);
            if (linear == null) return codes;
            // Clamps codes to 0..32768 before the gather, so the table needs at least 32769
            // entries.
            codes = Nominal(codes);
            // Gather scale 4 is the byte size of each int entry.
            fixed (int* table = linear) return Avx2.GatherVector256(table, codes, 4);
        }

        Vector256<int> red = default, green = default, blue = default;
        // Any format other than float BGRA goes through the 16-bit reader.
        if (format == VideoPixelFormat.BgraFloat)
            PackedRgbSimd.ReadFloatCodes(row, x, out red, out green, out blue);
        else
            PackedRgbSimd.ReadBgra16Codes(row, x, out red, out green, out blue);
        if (channel == PlotChannel.Luma) return Luma(red, green, blue);
        if (IsChroma(channel)) return calculator.ExtendedChromaLevels(channel, red, green, blue);
        var minimum = Avx2.Min(red, Avx2.Min(green, blue));
        var maximum = Avx2.Max(red, Avx2.Max(green, blue));
        if (channel == PlotChannel.HslSaturation)
        {
            minimum = Nominal(minimum); maximum = Nominal(maximum);
            var delta = maximum - minimum;
            var denominator = Vector256.Create(32768);
            // Divisor is 32768 − |max + min − 32768|, kept at least 1 so black and white do not
            // divide by zero. For max 32768 and min 16384 it is 16384, and delta 16384 gives full
            // saturation 32768.
            var divisor = Avx2.Max(denominator - Vector256.AsInt32(Avx2.Abs(maximum + minimum - denominator)),
                Vector256.Create(1));
            // The division runs in double, four lanes per half.
            return Vector256.Create(HslLevels(delta.GetLower(), divisor.GetLower()),
                HslLevels(delta.GetUpper(), divisor.GetUpper()));
        }

        if (channel == PlotChannel.Minimum) return minimum;
        if (channel == PlotChannel.Maximum) return maximum;
        if (channel == PlotChannel.Chroma) return maximum - minimum;
        // Midpoint rounds halves to even: total 3 gives 2, total 5 gives 2, total −3 gives −2.
        var total = minimum + maximum;
        var middle = Avx2.ShiftRightArithmetic(total, 1);
        return middle + (total & middle & Vector256.Create(1));
    }

    static Vector256<int> Nominal(Vector256<int> codes) =>
        Avx2.Min(Avx2.Max(codes, Vector256<int>.Zero), Vector256.Create(32768));

    static Vector128<int> HslLevels(Vector128<int> delta, Vector128<int> divisor) =>
        Avx.ConvertToVector128Int32WithTruncation(Avx.RoundToNearestInteger(Avx.Divide(Avx.ConvertToVector256Double(delta),
            Avx.ConvertToVector256Double(divisor)) * Vector256.Create(32768d)));

    internal static int ReadScalar(VideoFrame frame, ReadOnlySpan<byte> row, int x, int y, IWaveformMode mode,
        ChannelValueCalculator calculator)
    {
        ExtendedRgbReader.ReadLevels(frame, row, x, frame.PixelFormat, out var r, out var g, out var b);
        return mode is ComponentWaveformMode component
            ? component.Level(calculator, frame, x, y, r, g, b)
            : ComponentReader.Rec709Luma(r, g, b);
    }

    internal static Vector256<int> Luma(Vector256<int> red, Vector256<int> green, Vector256<int> blue)
    {
        // AVX2 multiplies only the even 32-bit lanes, so odd lanes are shifted down into even
        // slots.
        static Vector256<int> Odd(Vector256<int> codes) =>
            Vector256.AsInt32(Vector256.AsUInt64(codes) >> 32);
        // These are the Rec. 709 weights scaled to sum to 65536, and 32768 rounds the shift by 16.
        // Equal inputs of 32768 give 32768.
        var wr = Vector256.Create(13933); var wg = Vector256.Create(46871); var wb = Vector256.Create(4732);
        var rounding = Vector256.Create(32768L);
        var evenSum = Avx2.Multiply(red, wr) + Avx2.Multiply(green, wg) + Avx2.Multiply(blue, wb) + rounding;
        var oddSum = Avx2.Multiply(Odd(red), wr) + Avx2.Multiply(Odd(green), wg) + Avx2.Multiply(Odd(blue), wb) + rounding;
        // Even results sit in the low half of each 64-bit lane, odd results are moved to the high
        // half, and mask 0b1010_1010 takes the odd lanes from the second vector.
        return Avx2.Blend(Vector256.AsInt32(Vector256.AsUInt64(evenSum) >> 16),
            Vector256.AsInt32(Vector256.AsUInt64(oddSum) >> 16 << 32), 0b1010_1010);
    }
}

/*
 * Reads eight pixels from a video row into 256-bit integer lanes and turns them into the values a
 * waveform scope plots. Each lane gets a plotted level and, for colorized kinds, a display colour.
 * Kind picks the mode, and SupportsSimd says whether Read can handle a format for that kind. Read
 * fetches the samples with the format's reader: native YUV, packed RGB, or extended interleaved
 * RGB. It then forms luma, chroma, RGB, hue or saturation, plus the scale the levels are expressed
 * in. Extended formats use separate helpers that also handle negative codes.
 */
using System;
using BroadcastMonitor.Core;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Up-to-eight SIMD result lanes corresponding to <see cref="ScopeSample8"/>.
/// </summary>
internal readonly record struct ScopeSampleVectors(
    Vector256<int> A,
    Vector256<int> B,
    Vector256<int> C,
    Vector256<int> R,
    Vector256<int> G,
    Vector256<int> Blue,
    int Scale,
    int PrimaryScale = 0)
{
    /// <summary>
    /// Prefers PrimaryScale when it was set; records built with the default 0 fall back to Scale.
    /// </summary>
    internal int FirstScale => PrimaryScale != 0 ? PrimaryScale : Scale;
    /// <summary>
    /// The Colorized arms are tested before the plain Hue and Saturation arms. The exact-type
    /// guards mean a subclass of HueWaveformMode or SaturationWaveformMode that no earlier arm
    /// matched gets -1.
    /// </summary>
    public static int Kind(IWaveformMode mode) => mode switch
    {
        LumaWaveformMode => 0,
        YCrCbParadeWaveformMode => 1,
        RgbParadeWaveformMode => 2,
        ColorizedLumaWaveformMode => 3,
        ColorizedHueWaveformMode => 4,
        ColorizedSaturationWaveformMode => 5,
        HueWaveformMode when mode.GetType() == typeof(HueWaveformMode) => 4,
        SaturationWaveformMode when mode.GetType() == typeof(SaturationWaveformMode) => 5,
        _ => -1
    };
    /// <summary>
    /// Whether a vector read exists for the format and waveform kind.  Formats
    /// the luminance transform vectorises are always supported; extended
    /// interleaved RGB is supported for kinds 1 through 5.
    /// </summary>
    internal static bool SupportsSimd(VideoPixelFormat format, int kind) =>
        kind >= 0 && (
            LuminanceTransform.SupportsSimd(format) ||
            ((uint)(kind - 1) <= 4u &&
                LuminanceTransform.IsSimdSupported &&
                ExtendedRgbReader.SupportsInterleaved(format)));

    /// <summary>
    /// Fills A, B and C with the plotted levels. R, G and Blue carry a display colour only for
    /// kinds 3 to 5. A kind-2 read of an extended format returns early, as do kind-3 reads of
    /// extended formats and kind-1 reads of formats other than Uyvy8 and V210. All other reads go
    /// through the shared RGB path below.
    /// </summary>
    public static ScopeSampleVectors Read(
        ReadOnlySpan<byte> row,
        int x,
        VideoPixelFormat format,
        LuminanceTransform transform,
        int kind,
        bool brightness)
    {
        Vector256<int> r = default, g = default, b = default, y = default, cb = default, cr = default;
        int scale = transform.Scale;
        // Luma, Cr and Cb come straight from the RGB source here, so the native YUV formats skip
        // this branch and keep their own components.
        if (kind == 1 &&
            format is not (VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210))
        {
            if (ExtendedRgbReader.SupportsInterleaved(format))
                ReadExtendedYCrCb(row, x, format, out y, out cr, out cb);
            else
            {
                PackedRgbSimd.Read(row, x, format, out r, out g, out b);
                ScopeCalculations.Chroma(r, g, b, scale, out y, out cr, out cb);
            }
            // Scale is 32768 for both readers, including the packed-RGB path that passes the
            // transform's scale to Chroma.
            return new(y, cr, cb, default, default, default,
                32768);
        }
        // The RGB parade reads extended formats as nominal levels, not the raw codes the other
        // kinds use.
        if (kind == 2 && ExtendedRgbReader.SupportsInterleaved(format))
        {
            if (format is VideoPixelFormat.Bgra16)
                PackedRgbSimd.ReadBgra16Nominal(row, x, out r, out g, out b);
            else
                PackedRgbSimd.ReadFloatNominal(row, x, out r, out g, out b);
            return new(r, g, b, default, default, default, scale);
        }
        // From here r, g and b hold RGB for every case except native YUV at kind 0 or 1.
        if (ExtendedRgbReader.SupportsInterleaved(format))
        {
            if (format is VideoPixelFormat.BgraFloat)
                PackedRgbSimd.ReadFloatCodes(row, x, out r, out g, out b);
            else
                PackedRgbSimd.ReadBgra16Codes(row, x, out r, out g, out b);
            if (kind == 3) return ColorizedExtendedLuma(r, g, b, brightness);
        }
        else if (format is VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210)
        {
            NativeYuvSimd.Read(row, x, format, out y, out cb, out cr);
            // Kinds 0 and 1 plot the native Y, Cb and Cr, so RGB is only derived for the kinds
            // that need it.
            if (kind > 1) transform.ConvertYuvBatch(y, cb, cr, out r, out g, out b, false);
        }
        else PackedRgbSimd.Read(row, x, format, out r, out g, out b);
        int hsvScale = scale;
        if (!ExtendedRgbReader.SupportsInterleaved(format) &&
            format != VideoPixelFormat.Uyvy8 &&
            format != VideoPixelFormat.V210 &&
            kind is 0 or 3)
        {
            // The weights sum to 65536 and match the BT.709 luma coefficients. Dividing by 2*scale
            // puts the result on a 32768 scale with rounding: for grey v, (65536v + scale) /
            // (2*scale) is 32768v/scale + 0.5.
            y = HsvSimd.Divide(r * Vector256.Create(13933) +
                g * Vector256.Create(46871) +
                b * Vector256.Create(4732) +
                Vector256.Create(scale),
                Vector256.Create(2 * scale));
            hsvScale = 32768;
        }
        if (kind == 0)
            return new(y, default, default, default, default, default, hsvScale);
        // Only Uyvy8 and V210 reach this, so hsvScale still equals scale.
        if (kind == 1) return new(y, cr, cb, default, default, default,
            scale, hsvScale);
        if (kind == 2) return new(r, g, b, default, default, default,
            scale);

        if (kind == 3)
        {
            scale = hsvScale;
            // Scales the colour so its largest component becomes 255, rounding by half the
            // maximum. For r=100, g=50, b=0, S=100 the result is r=(25500+50)/100=255,
            // g=(12750+50)/100=128, b=50/100=0. Black lanes become white.
            Vector256<int> S = Avx2.Max(r, Avx2.Max(g, b));
            Vector256<int> A = Avx2.ShiftRightLogical(S, 1);
            Vector256<int> nominal = Vector256.Create(255);
            Vector256<int> isZero = Avx2.CompareEqual(S, Vector256<int>.Zero);
            r = Avx2.BlendVariable(HsvSimd.Divide(
                Avx2.MultiplyLow(r, nominal) + A, S), nominal, isZero);
            g = Avx2.BlendVariable(HsvSimd.Divide(
                Avx2.MultiplyLow(g, nominal) + A, S), nominal, isZero);
            b = Avx2.BlendVariable(HsvSimd.Divide(
                Avx2.MultiplyLow(b, nominal) + A, S), nominal, isZero);
            if (brightness)
            {
                // The multiplier runs from 13 at zero luma to 255 at full luma. At y=16384, 13 +
                // 16384*242/32768 = 134, so a 255 component becomes (255*134+127)/255 = 134.
                Vector256<int> scale8 =
                    Vector256.Create(13) +
                    HsvSimd.Divide(Avx2.MultiplyLow(y, Vector256.Create(242)),
                        Vector256.Create(scale));
                r = HsvSimd.DivideBy255(Avx2.MultiplyLow(r, scale8) +
                    Vector256.Create(127));
                g = HsvSimd.DivideBy255(Avx2.MultiplyLow(g, scale8) +
                    Vector256.Create(127));
                b = HsvSimd.DivideBy255(Avx2.MultiplyLow(b, scale8) +
                    Vector256.Create(127));
            }
            return new(y, default, default, r, g, b, hsvScale);
        }

        Vector256<int> h, s;
        // Lane A uses the hue and saturation from ScopeCalculations. The display colour is built
        // from the separate HsvSimd conversion.
        ScopeCalculations.Hsv(r, g, b, out Vector256<int> hue, out Vector256<int> saturation);
        if (ExtendedRgbReader.SupportsInterleaved(format))
            HsvSimd.ConvertExtended(r, g, b, out h, out s);
        else HsvSimd.Convert(r, g, b, scale, out h, out s);
        HsvSimd.Color(h, out r, out g, out b);
        if (kind == 4)
        {
            if (ExtendedRgbReader.SupportsInterleaved(format))
            {
                // Extended conversion yields saturation on a 32768 scale, so a shift replaces the
                // division by scale.
                r = (r * s) >> 15;
                g = (g * s) >> 15;
                b = (b * s) >> 15;
            }
            else
            {
                r = HsvSimd.Divide(Avx2.MultiplyLow(r, s), Vector256.Create(scale));
                g = HsvSimd.Divide(Avx2.MultiplyLow(g, s), Vector256.Create(scale));
                b = HsvSimd.Divide(Avx2.MultiplyLow(b, s), Vector256.Create(scale));
            }
        }
        else
        {
            // Lanes with zero saturation have no meaningful hue and are shown white.
            Vector256<int> valid = Avx2.CompareEqual(s, Vector256<int>.Zero);
            Vector256<int> nominal = Vector256.Create(255);
            r = Avx2.BlendVariable(r, nominal, valid);
            g = Avx2.BlendVariable(g, nominal, valid);
            b = Avx2.BlendVariable(b, nominal, valid);
        }
        // Levels are reported on a 32768 scale.
        return new(kind == 4 ? hue : saturation, default, default, r, g, b,
            32768);
    }

    internal static void ReadExtendedYCrCb(ReadOnlySpan<byte> row, int x,
        VideoPixelFormat format,
        out Vector256<int> y, out Vector256<int> cr, out Vector256<int> cb)
    {
        Vector256<int> r = default, g = default, b = default;
        if (format is VideoPixelFormat.BgraFloat)
            PackedRgbSimd.ReadFloatCodes(row, x, out r, out g, out b);
        else PackedRgbSimd.ReadBgra16Codes(row, x, out r, out g, out b);
        // The codes from either reader are treated as 32768-scale values, whatever the transform
        // uses.
        ScopeCalculations.Chroma(r, g, b, 32768,
            out y, out cr, out cb);
    }

    private static ScopeSampleVectors ColorizedExtendedLuma(
        Vector256<int> red, Vector256<int> green, Vector256<int> blue, bool brightness)
    {
        Vector256<int> luma = ComponentExtendedLevels.Luma(red, green, blue);
        Vector256<int> unit = Vector256.Create(255);
        Vector256<int> max = Avx2.Max(red, Avx2.Max(green, blue));
        // Extended codes can be negative, so any lane whose maximum is below 1 is treated as black
        // and turned white.
        Vector256<int> zero = Avx2.CompareGreaterThan(Vector256.Create(1), max);
        // Clamping keeps the rounding term non-negative, and the later clamp of max to 1 keeps the
        // divisor nonzero.
        Vector256<int> rounding = Avx2.ShiftRightLogical(Avx2.Max(max,
            Vector256<int>.Zero), 1);
        max = Avx2.Max(max, Vector256.Create(1));
        red = Avx2.BlendVariable(DivideColor(red * unit + rounding, max), unit, zero);
        green = Avx2.BlendVariable(DivideColor(green * unit + rounding, max), unit, zero);
        blue = Avx2.BlendVariable(DivideColor(blue * unit + rounding, max), unit, zero);
        if (brightness)
        {
            // Adding 32767 to negative products makes the arithmetic shift truncate toward zero,
            // like a true division by 32768.
            Vector256<int> product = luma * Vector256.Create(242);
            Vector256<int> extendedScale = Vector256.Create(13) +
                ((product + ((product >> 31) & Vector256.Create(32767))) >> 15);
            Vector256<int> half = Vector256.Create(127);
            red = DivideBy255Signed(red * extendedScale + half);
            green = DivideBy255Signed(green * extendedScale + half);
            blue = DivideBy255Signed(blue * extendedScale + half);
        }
        return new(luma, default, default, red, green, blue,
            32768);
    }
    private static Vector256<int> DivideColor(Vector256<int> numerator,
        Vector256<int> denominator)
    {
        // Converts each group of four ints to doubles, divides, and truncates back. This gives
        // division truncated toward zero, which is exact for any int32 pair.
        static Vector128<int> Four(Vector128<int> n, Vector128<int> d) =>
            Avx.ConvertToVector128Int32WithTruncation(Avx.Divide(
                Avx.ConvertToVector256Double(n),
                Avx.ConvertToVector256Double(d)));
        return Vector256.Create(
            Four(numerator.GetLower(), denominator.GetLower()),
            Four(numerator.GetUpper(), denominator.GetUpper()));
    }
    private static Vector256<int> DivideBy255Signed(Vector256<int> numerator)
    {
        Vector256<uint> magnitude = Avx2.Abs(numerator);
        // This is ceil(2^39/255), which overshoots 2^39 by 127 when multiplied by 255. Because 127
        // * 2^32 < 2^39, the product shifted right by 39 equals the magnitude divided by 255 for
        // every 32-bit magnitude.
        Vector256<uint> reciprocal = Vector256.Create(2155905153u);
        Vector256<ulong> q = Avx2.Multiply(magnitude, reciprocal) >> 39;
        // Avx2.Multiply only uses the even 32-bit lanes, so odd lanes are shifted down, divided
        // separately, and blended back into the odd positions.
        Vector256<ulong> odd = Avx2.Multiply(
            (magnitude.AsUInt64() >> 32).AsUInt32(), reciprocal) >> 39;
        Vector256<int> unsigned = Avx2.Blend(q.AsInt32(), (odd << 32).AsInt32(),
            0b1010_1010);
        // Restores the numerator's sign; zero numerators stay zero.
        return Avx2.Sign(unsigned, numerator);
    }
}

/*
 * Tests skin tone in fixed-point integers, either for eight pixels at once or for one pixel with
 * overflow checks, where scale = 1 << bits stands for 1.0. The constructor turns the frame's
 * sample range, colour matrix and zebra settings into fixed-point coefficients once. Match and
 * MatchNativeChecked normalise Y'CbCr or RGB samples to luma near [0, scale] and opponent chroma,
 * then pass them to MatchMask or MatchesChecked. Those reject on saturation and optional
 * luminosity first, then rebuild clamped RGB and compare the hue, scaled by chroma, with the hue
 * range without dividing. The vector and checked paths follow the same steps and the same tie
 * order.
 */
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Executes skin detection entirely in fixed point so equal programme samples cannot
/// straddle a floating-point boundary between two machines.
/// </summary>
internal readonly struct PictureSkinFixedMatcher
{
    private readonly VideoPixelFormat format;
    /// <summary>
    /// Every coefficient below is a fraction multiplied by scale, so the product of two such values
    /// is shifted right by bits to return to that unit.
    /// </summary>
    private readonly int bits, scale, sourceScale, factor;
    private readonly int normalizeRgb, normalizeLuma, normalizeChroma;
    private readonly int kr, kg, kb, rCr, bCb, greenScale;
    private readonly int cbReciprocal, crReciprocal;
    private readonly int hueLow, hueHigh, saturationLow, saturationHigh;
    private readonly int luminosityLow, luminosityHigh;
    private readonly bool luminosityEnabled;
    private readonly Vector128<int> shift;
    private readonly Vector256<int> half;

    internal PictureSkinFixedMatcher(VideoFrame frame, PictureSkinZebra settings, int bits = 14)
    {
        // SaturationHigh is capped at 150 percent so that, with bits 14 and luma up to scale, the
        // squared maximum in MatchMask (1.5 × 16384 = 24576, squared 603,979,776) fits in an int.
        if (bits is not (10 or 12 or 14) || settings.SaturationHigh > 150d)
            throw new ArgumentOutOfRangeException(nameof(bits));
        this.bits = bits;
        scale = 1 << bits;
        shift = Vector128.CreateScalar(bits);
        // Added before each right shift so that products round to nearest instead of truncating.
        half = Vector256.Create(scale / 2);
        format = frame.PixelFormat;
        sourceScale = frame.SampleScale;
        // Counts steps of 256 in the sample range: 255 gives 1 and 1023 gives 4, so the 8-bit
        // offsets 16 and 128 scale to deeper samples; below 255 it is 0 and both YUV normalisers
        // stay zero.
        factor = (sourceScale + 1) / 256;
        normalizeRgb = Quantize(scale / (double)sourceScale);
        // Maps the nominal luma span to scale: with bits 14 and factor 1 the coefficient is about
        // 1,225,733, and 219 times it, rounded and shifted by 14, gives exactly 16384.
        normalizeLuma = factor > 0 ? Quantize(scale / (double)(219 * factor)) : 0;
        normalizeChroma = factor > 0 ? Quantize(scale / (double)(224 * factor)) : 0;
        var (luma, blue, red, blueChroma) = VectorscopeReference.Matrix(frame.ColorSpace);
        kr = Quantize(luma);
        kb = Quantize(blue);
        // Taking green as the remainder makes the three weights sum to exactly scale, so a grey
        // sample with equal R, G and B yields that same value as luma.
        kg = scale - kr - kb;
        rCr = Quantize(red);
        bCb = Quantize(blueChroma);
        greenScale = Quantize(1d / (1d - luma - blue));
        cbReciprocal = Quantize(1d / (2 * (1d - blue)));
        crReciprocal = Quantize(1d / (2 * (1d - luma)));
        // Hue bounds are held in sextants (degrees / 60) times scale so they can be compared with
        // hue scaled by chroma; 30° becomes 0.5 × 16384 = 8192 with bits 14.
        hueLow = Quantize((float)settings.HueLow / 60d);
        hueHigh = Quantize((float)settings.HueHigh / 60d);
        saturationLow = Quantize((float)(settings.SaturationLow / 100d));
        saturationHigh = Quantize((float)(settings.SaturationHigh / 100d));
        // Luminosity bounds stay in percent times scale and are matched against luma times 100.
        luminosityLow = Quantize((float)settings.LuminosityLow);
        luminosityHigh = Quantize((float)settings.LuminosityHigh);
        luminosityEnabled = settings.LuminosityEnabled;
    }

    /// <summary>
    /// Rounds half up to a multiple of 1/scale; the checked conversion throws OverflowException
    /// when a value does not fit an int.
    /// </summary>
    internal int Quantize(double value) => checked((int)Math.Floor(value * scale + 0.5));

    /// <summary>
    /// Vector lanes wrap silently on overflow, unlike MultiplyChecked.
    /// </summary>
    private Vector256<int> Multiply(Vector256<int> value, int coefficient) =>
        Avx2.ShiftRightArithmetic(value * Vector256.Create(coefficient) + half, shift);
    private int MultiplyChecked(int value, int coefficient) =>
        checked(value * coefficient + scale / 2) >> bits;

    /// <summary>
    /// Returns one mask lane per pixel from x onward, all bits set where the pixel matches.
    /// </summary>
    internal Vector256<int> Match(ReadOnlySpan<byte> row, int x)
    {
        Vector256<int> y, cb, cr;
        if (format is VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210)
        {
            NativeYuvSimd.Read(row, x, format, out y, out cb, out cr);
            // Removes the black and mid-chroma offsets for the sample depth, mapping luma to about
            // [0, scale] and chroma to about ±scale/2.
            y = Multiply(y - Vector256.Create(16 * factor), normalizeLuma);
            cb = Multiply(cb - Vector256.Create(128 * factor), normalizeChroma);
            cr = Multiply(cr - Vector256.Create(128 * factor), normalizeChroma);
        }
        else
        {
            Vector256<int> red = default, green = default, blue = default;
            PackedRgbSimd.Read(row, x, format, out red, out green, out blue);
            int input = normalizeRgb;
            red = Multiply(red, input);
            green = Multiply(green, input);
            blue = Multiply(blue, input);
            y = Avx2.ShiftRightArithmetic(red * Vector256.Create(kr) + green * Vector256.Create(kg)
                + blue * Vector256.Create(kb) + half, shift);
            // Dividing each colour difference by 2(1 − weight) keeps Cb and Cr in about ±scale/2,
            // the same range as the YUV branch.
            cb = Multiply(blue - y, cbReciprocal);
            cr = Multiply(red - y, crReciprocal);
        }
        return MatchMask(y, cb, cr);
    }

    /// <summary>Tests already normalised, luma-scaled opponent samples.</summary>
    internal Vector256<int> MatchMask(Vector256<int> y, Vector256<int> cb, Vector256<int> cr)
    {
        Vector256<int> zero = Vector256<int>.Zero, one = Vector256.Create(scale);
        // Comparing squared chroma length with squared luma-scaled limits tests |chroma| / luma
        // without a square root or a division.
        var length = cb * cb + cr * cr;
        var minimum = Multiply(y, saturationLow);
        var maximum = Multiply(y, saturationHigh);
        var mask = Vector256.GreaterThan(y, zero) & Vector256.GreaterThan(length, zero)
            & Vector256.GreaterThanOrEqual(length, minimum * minimum)
            & Vector256.LessThanOrEqual(length, maximum * maximum);
        if (luminosityEnabled)
            mask &= Vector256.GreaterThanOrEqual(y * Vector256.Create(100), Vector256.Create(luminosityLow))
                & Vector256.LessThanOrEqual(y * Vector256.Create(100), Vector256.Create(luminosityHigh));
        // A lane never regains bits once cleared, so when no lane passes the hue stage is skipped.
        if (Avx.MoveMask(mask.AsSingle()) == 0) return mask;

        // Inverts the colour matrix to rebuild RGB; clamping to [0, scale] keeps out-of-gamut
        // samples from inflating chroma and hue.
        var red = y + Multiply(cr, rCr);
        var blue = y + Multiply(cb, bCb);
        var green = Multiply(y - Multiply(red, kr) - Multiply(blue, kb), greenScale);
        red = Vector256.Min(one, Vector256.Max(zero, red));
        green = Vector256.Min(one, Vector256.Max(zero, green));
        blue = Vector256.Min(one, Vector256.Max(zero, blue));
        var max = Vector256.Max(red, Vector256.Max(green, blue));
        var chroma = max - Vector256.Min(red, Vector256.Min(green, blue));
        // Hue times chroma in sextants: a red maximum gives G − B, green adds 2·chroma and blue
        // 4·chroma; ties pick red, then green.
        var hue = Vector256.ConditionalSelect(
            Vector256.Equals(max, red), green - blue,
            Vector256.ConditionalSelect(
                Vector256.Equals(max, green), chroma * Vector256.Create(2) + blue - red,
                chroma * Vector256.Create(4) + red - green));
        // Negative values wrap by a full turn of 6·chroma, leaving hue in [0, 6·chroma).
        hue = Vector256.ConditionalSelect(Vector256.LessThan(hue, zero),
            hue + chroma * Vector256.Create(6), hue);
        // Cross-multiplying avoids dividing by chroma; with bits 14, hue × scale stays below 6 ×
        // 16384 × 16384 ≈ 1.61e9, within int range.
        var low = Vector256.GreaterThanOrEqual(hue * one, chroma * Vector256.Create(hueLow));
        var high = Vector256.LessThanOrEqual(hue * one, chroma * Vector256.Create(hueHigh));
        // A low bound above the high bound marks a range wrapping through 0°, so passing either
        // bound is enough.
        mask &= hueLow > hueHigh ? low | high : low & high;
        // Neutral samples read as hue zero, so they pass only when the range covers zero.
        if (!(hueLow > hueHigh ? hueLow <= 0 || hueHigh >= 0 : hueLow <= 0 && hueHigh >= 0))
            mask &= Vector256.GreaterThan(chroma, zero);
        return mask;
    }

    /// <summary>
    /// Scalar counterpart of Match for the pixel at x, y; any overflow throws OverflowException
    /// instead of wrapping.
    /// </summary>
    internal bool MatchNativeChecked(ReadOnlySpan<byte> row, int x, int y, VideoFrame frame,
        LuminanceTransform transform)
    {
        int y0, cb0, cr0;
        if (format is VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210)
        {
            PackedYuvReader.Read(frame, x, y, out var yv, out var cb, out var cr, out _);
            y0 = MultiplyChecked(checked(yv - 16 * factor), normalizeLuma);
            cb0 = MultiplyChecked(checked(cb - 128 * factor), normalizeChroma);
            cr0 = MultiplyChecked(checked(cr - 128 * factor), normalizeChroma);
        }
        else
        {
            transform.ReadRgb(row, x, format, out var red, out var green, out var blue);
            red = MultiplyChecked(red, normalizeRgb);
            green = MultiplyChecked(green, normalizeRgb);
            blue = MultiplyChecked(blue, normalizeRgb);
            y0 = checked(red * kr + green * kg + blue * kb + scale / 2) >> bits;
            cb0 = MultiplyChecked(checked(blue - y0), cbReciprocal);
            cr0 = MultiplyChecked(checked(red - y0), crReciprocal);
        }
        return MatchesChecked(y0, cb0, cr0);
    }

    /// <summary>
    /// Follows MatchMask step for step, including the rejection order and the hue ties.
    /// </summary>
    internal bool MatchesChecked(int y, int cb, int cr)
    {
        var length = checked(cb * cb + cr * cr);
        int min = MultiplyChecked(y, saturationLow), max = MultiplyChecked(y, saturationHigh);
        if (checked(y <= 0 || length <= 0 || length < min * min || length > max * max
            || (luminosityEnabled && (y * 100 < luminosityLow || y * 100 > luminosityHigh))))
            return false;
        int red = checked(y + MultiplyChecked(cr, rCr));
        int blue = checked(y + MultiplyChecked(cb, bCb));
        int green = MultiplyChecked(checked(y - MultiplyChecked(red, kr) - MultiplyChecked(blue, kb)), greenScale);
        red = Math.Clamp(red, 0, scale);
        green = Math.Clamp(green, 0, scale);
        blue = Math.Clamp(blue, 0, scale);
        int largest = Math.Max(red, Math.Max(green, blue));
        int chroma = checked(largest - Math.Min(red, Math.Min(green, blue)));
        int hue = largest == red ? checked(green - blue) : largest == green
            ? checked(chroma * 2 + blue - red) : checked(chroma * 4 + red - green);
        if (hue < 0) hue = checked(hue + chroma * 6);
        bool low = checked(hue * scale >= chroma * hueLow), high = checked(hue * scale <= chroma * hueHigh);
        if (!(hueLow > hueHigh ? low || high : low && high)) return false;
        if (chroma > 0) return true;
        // Like the vector comparison, a neutral sample passes only when the range covers zero.
        return hueLow > hueHigh ? hueLow <= 0 || hueHigh >= 0 : hueLow <= 0 && hueHigh >= 0;
    }
}

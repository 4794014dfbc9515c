/*
 * Reads one pixel of a VideoFrame as integer components for the waveform modes. Each reader picks
 * a path by pixel format: packed RGB formats go through PackedRgbReader and BGRA bytes are read
 * directly. Packed YCbCr goes through PackedYuvReader, with limited-range expansion where R′G′B′
 * is needed. Each *Native reader also returns a scale, either the source's native maximum or the
 * fixed 32768 trace scale, and callers must plot against that returned scale. Arithmetic uses
 * 16-bit fixed-point fractions with symmetric rounding, and linear-light decoding uses tables
 * built once when the type initializes.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>Fixed-point readers for the component waveform modes.</summary>
internal static class ComponentReader
{
    /// <summary>
    /// The value 1.0 for the 16-bit fixed-point Cb and Cr factors in YCrCbNative and the matrix
    /// coefficients in YuvToRgb.
    /// </summary>
    private const int Precision = 65536;

    /// <summary>Rec.709 luma of R′G′B′, rescaled to the 32768 trace scale.</summary>
    internal static int DerivedLuma(int red, int green, int blue, int scale)
    {
        // The three weights sum to 65536, so the weighted sum is luma × 65536 in input units.
        // Dividing by 2·scale instead of shifting by 16 rescales it to 32768 in one step, and
        // adding scale rounds to nearest. For 8-bit white 255: (16711680 + 255) / 510 = 32768.
        if (scale != 32768)
        {
            return (int)((13933L * red + 46871L * green + 4732L * blue + scale)
                / (2L * scale));
        }
        // At scale 32768 no rescaling is needed, and Rec709Luma's shift gives the same rounding as
        // the division above.
        return Rec709Luma(red, green, blue);
    }

    /// <summary>
    /// Rounds the 16-bit fixed-point sum to nearest and keeps the input's scale. Because the
    /// weights sum to 65536, equal R′, G′ and B′ of value v return v.
    /// </summary>
    public static int Rec709Luma(int red, int green, int blue) =>
        (int)((13933L * red + 46871L * green + 4732L * blue + 32768) >> 16);

    /// <summary>
    /// Unlike LinearLuminanceTraceNative, this decodes through the linear-light tables and stays on
    /// the reader's native scale.
    /// </summary>
    public static void LinearLuminanceNative(
        VideoFrame frame,
        int x,
        int y,
        out int luminance,
        out int scale)
    {
        RgbNative(frame, x, y, out var red, out var green, out var blue, out scale);
        luminance = LinearLuminance(frame, red, green, blue, scale);
    }

    /// <summary>
    /// The reader's scale is ignored; the level comes from the frame's LuminanceTransform and is
    /// reported against 32768.
    /// </summary>
    internal static void LinearLuminanceTraceNative(
        VideoFrame frame,
        int x,
        int y,
        out int level,
        out int scale)
    {
        RgbNative(frame, x, y, out var red, out var green, out var blue, out _);
        level = LuminanceTransform.For(frame).PlotLuminance(red, green, blue);
        scale = 32768;
    }

    /// <summary>Decodes full-range RGB by its declared transfer function, then weights it with the color space's luma coefficients.</summary>
    public static int LinearLuminance(VideoFrame frame, int red, int green, int blue, int scale)
    {
        // Each component is clamped to [0, scale] before indexing, because a built table holds
        // exactly scale + 1 entries.
        var linearLight = GetLinearLightTable(frame.TransferFunction, scale);
        var linearRed = linearLight[Math.Clamp(red, 0, scale)];
        var linearGreen = linearLight[Math.Clamp(green, 0, scale)];
        var linearBlue = linearLight[Math.Clamp(blue, 0, scale)];
        // The weighted sum is rounded and shifted down 16 bits, so the weights act as 16-bit
        // fractions. The long arithmetic keeps the products from overflowing int at the 65535
        // scale.
        var (wr, wg, wb) =
            VectorscopeReference.LumaWeights(frame.ColorSpace);
        return (int)(((long)wr * linearRed
            + (long)wg * linearGreen
            + (long)wb * linearBlue
            + 32768)
            >> 16);
    }

    /// <summary>Cached decode table for the transfer function and sample scale, falling back to SDR and the 8-bit table.</summary>
    internal static int[] GetLinearLightTable(VideoTransferFunction transfer, int scale)
    {
        // Any transfer function not listed decodes as SDR through group 1.
        var group = transfer switch
        {
            VideoTransferFunction.Pq => 2,
            VideoTransferFunction.Hlg => 3,
            VideoTransferFunction.Srgb => 4,
            _ => 1,
        };
        // A scale of 255, or any scale not listed, selects column 0, the 8-bit table.
        var column = scale switch
        {
            1023 => 1,
            4095 => 2,
            32768 => 3,
            ushort.MaxValue => 4,
            _ => 0,
        };
        return LinearLightLookup[group][column];
    }

    /// <summary>
    /// Builds five groups of five tables, each with one entry per code from 0 to scale, so the
    /// largest tables hold 65536 entries. Groups 0 and 1 both use the SDR decode. This runs once,
    /// through the LinearLightLookup initializer.
    /// </summary>
    private static int[][][] BuildLinearLightLookup()
    {
        int[] scales = [byte.MaxValue /*8*/, 1023 /*10*/, 4095 /*12*/,
            32768, ushort.MaxValue];
        var lookup = new int[5][][];
        for (var g = 0; g < lookup.Length; g++)
        {
            lookup[g] = new int[scales.Length][];
            for (var s = 0; s < scales.Length; s++)
            {
                var scale = scales[s];
                var table = new int[scale + 1];
                for (var i = 0; i <= scale; i++)
                {
                    // Each code is normalized to [0, 1], decoded, then scaled back and rounded, so
                    // the output stays on the input's scale. The clamp absorbs rounding past
                    // either end.
                    var encoded = (double)i / scale;
                    var decoded = g switch
                    {
                        2 => DecodePq(encoded),
                        3 => DecodeHlg(encoded),
                        4 => VideoInspectionAnalysis.DecodeSrgb(encoded),
                        _ => DecodeSdr(encoded),
                    };
                    table[i] = Math.Clamp((int)Math.Round(decoded * scale), 0, scale);
                }
                lookup[g][s] = table;
            }
        }
        return lookup;
    }

    /// <summary>Inverse BT.709 OETF.</summary>
    private static double DecodeSdr(double encoded) => encoded < 0.081
        ? encoded / 4.5
        : Math.Pow((encoded + 0.099) / 1.099, 1 / 0.45);

    /// <summary>SMPTE ST 2084 PQ EOTF.</summary>
    private static double DecodePq(double encoded)
    {
        var root = Math.Pow(encoded, 1 / 78.84375);
        // The Max keeps the base from going negative when root is below 0.8359375, so those codes
        // decode to 0 instead of NaN. Code 0 decodes to 0 and code 1 decodes to 1.
        return Math.Pow(Math.Max(root - 0.8359375, 0) / (18.8515625 - 18.6875 * root),
            1 / 0.1593017578125);
    }

    /// <summary>ITU-R BT.2100 HLG inverse OETF.</summary>
    private static double DecodeHlg(double encoded) => encoded <= 0.5
        ? encoded * encoded / 3
        : (Math.Exp((encoded - 0.55991073) / 0.17883277) + 0.28466892) / 12;

    /// <summary>
    /// Hue ∈ [0, 1536), the six HSV sextants starting at pure red; saturation ∈ [0, scale],
    /// 0 for any gray or black.
    /// </summary>
    public static void HueSaturation(
        int red,
        int green,
        int blue,
        int scale,
        out int hue,
        out int saturation)
    {
        // Negative inputs count as 0 before the extremes and chroma are taken.
        red = Math.Max(0, red);
        green = Math.Max(0, green);
        blue = Math.Max(0, blue);
        var maximum = Math.Max(red, Math.Max(green, blue));
        var minimum = Math.Min(red, Math.Min(green, blue));
        var chroma = maximum - minimum;
        // Chroma 0 covers every gray and black, so returning here avoids dividing by a zero chroma
        // or a zero maximum below.
        if (chroma == 0)
        {
            hue = saturation = 0;
            return;
        }
        // Each sextant spans 256 hue units, with red at 0, green at 512 and blue at 1024. When
        // components tie for the maximum, red is checked before green and green before blue.
        // Example: R 200, G 50, B 100 gives chroma 150, and (50 − 100)·256/150 rounds to −85.
        if (maximum == red)
        {
            hue = DivideRoundSigned((green - blue) * 256L, chroma);
        }
        else if (maximum == green)
        {
            hue = 512 + DivideRoundSigned((blue - red) * 256L, chroma);
        }
        else
        {
            hue = 1024 + DivideRoundSigned((red - green) * 256L, chroma);
        }
        // Only the red branch can go negative, on the magenta side of red; in the example −85
        // becomes 1451.
        if (hue < 0)
        {
            hue += 1536;
        }
        else if (hue >= 1536)
        {
            hue -= 1536;
        }
        // HSV saturation is chroma divided by maximum, rounded to nearest and expressed on the
        // input scale. In the example, (150·255 + 100)/200 = 191 at scale 255.
        saturation = (int)(((long)chroma * scale + maximum / 2) / maximum);
    }

    /// <summary>Pure hue ramp at full value and saturation, components in [0, 255].</summary>
    public static void HueColor(int hue, out int red, out int green, out int blue)
    {
        // The double modulo maps any integer, negatives included, into [0, 1536).
        hue = (hue % 1536 + 1536) % 1536;
        // The high bits select sextant 0–5 and the low 8 bits ramp one component 0–255 across it.
        // Hue 1451 gives sextant 5 and fraction 171, so the color is (255, 0, 84).
        var sextant = hue >> 8;
        var fraction = hue & 255;
        switch (sextant)
        {
            case 0: red = 255; green = fraction; blue = 0; break;
            case 1: red = 255 - fraction; green = 255; blue = 0; break;
            case 2: red = 0; green = 255; blue = fraction; break;
            case 3: red = 0; green = 255 - fraction; blue = 255; break;
            case 4: red = fraction; green = 0; blue = 255; break;
            default: red = 255; green = 0; blue = 255 - fraction; break;
        }
    }

    public static void LumaNative(VideoFrame frame, int x, int y, out int luma, out int scale)
    {
        var format = frame.PixelFormat;
        // For packed RGB formats, luma is derived from the reader's R′G′B′ and stays on the
        // reader's native scale.
        if (format is VideoPixelFormat.Rgb10 or VideoPixelFormat.Rgb12
            or VideoPixelFormat.Bgra16 or VideoPixelFormat.BgraFloat
            or VideoPixelFormat.Gbrp16)
        {
            PackedRgbReader.Read(frame, x, y, out var red, out var green, out var blue, out scale);
            luma = Rec709Luma(red, green, blue);
        }
        else if (format is VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210)
        {
            // For packed YCbCr, the stored Y code is returned without level expansion, together
            // with the reader's scale.
            PackedYuvReader.Read(frame, x, y, out luma,
                out _, out _, out scale);
        }
        else
        {
            // Any other format is read as 4 bytes per pixel in B, G, R, A order at the 8-bit
            // scale.
            var index = y * frame.RowBytes + x * 4;
            var pixels = frame.Pixels;
            luma = Rec709Luma(pixels[index + 2], pixels[index + 1], pixels[index]);
            scale = byte.MaxValue;
        }
    }

    public static void LumaTraceNative(VideoFrame frame, int x, int y, out int luma, out int scale)
    {
        var format = frame.PixelFormat;
        // Uses the same format split as LumaNative, but luma derived from RGB is rescaled to
        // 32768. Packed YCbCr keeps its native Y and scale.
        if (format is VideoPixelFormat.Rgb10 or VideoPixelFormat.Rgb12
            or VideoPixelFormat.Bgra16 or VideoPixelFormat.BgraFloat
            or VideoPixelFormat.Gbrp16)
        {
            PackedRgbReader.Read(frame, x, y, out var red, out var green, out var blue, out scale);
            // DerivedLuma needs the reader's scale to rescale, so the scale output is overwritten
            // only after this call.
            luma = DerivedLuma(red, green, blue, scale);
            scale = 32768;
        }
        else if (format is VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210)
        {
            PackedYuvReader.Read(frame, x, y, out luma,
                out _, out _, out scale);
        }
        else
        {
            var index = y * frame.RowBytes + x * 4;
            var pixels = frame.Pixels;
            luma = DerivedLuma(pixels[index + 2], pixels[index + 1], pixels[index],
                byte.MaxValue);
            scale = 32768;
        }
    }

    internal static void YCrCbTraceNative(VideoFrame frame, int x, int y, out int luma, out int cr, out int cb, out int scale)
    {
        // Packed YCbCr keeps its native codes and scale.
        if (frame.PixelFormat is VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210)
        {
            YCrCbNative(frame, x, y, out luma, out cr, out cb, out scale);
            return;
        }
        // Other formats pass their native RGB scale to ScopeCalculations.Chroma, and the results
        // are reported against 32768.
        RgbNative(frame, x, y, out var red, out var green, out var blue, out var rgbScale);
        ScopeCalculations.Chroma(red, green, blue, rgbScale, out luma, out cr, out cb);
        scale = 32768;
    }

    /// <summary>
    /// BT.709 Y′CbCr, read directly from packed YCbCr frames and derived from the
    /// returned R′G′B′ otherwise.
    /// </summary>
    public static void YCrCbNative(VideoFrame frame, int x, int y, out int luma, out int cr, out int cb, out int scale)
    {
        if (frame.PixelFormat is VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210)
        {
            // PackedYuvReader returns Cb before Cr, the reverse of this method's output order.
            PackedYuvReader.Read(frame, x, y, out luma, out cb, out cr, out scale);
            return;
        }
        RgbNative(frame, x, y, out var red, out var green, out var blue, out scale);
        luma = Rec709Luma(red, green, blue);
        // Zero color difference sits at (scale + 1) / 2, which is 128 at 8-bit and 512 at 10-bit.
        var midpoint = (scale + 1) / 2;
        // The color differences are multiplied by 16-bit fixed factors, rounded symmetrically and
        // clamped. For 8-bit pure blue, Y is 18 and Cb is 128 + 128 = 256, which clamps to 255.
        cb = Math.Clamp(midpoint + DivideRoundSigned((blue - luma) * 35318L, Precision),
            0, scale);
        cr = Math.Clamp(midpoint + DivideRoundSigned((red - luma) * 41615L, Precision),
            0, scale);
    }

    /// <summary>
    /// R′G′B′ from packed RGB, from 8-bit BGRA, or from packed YCbCr expanded to full range.
    /// </summary>
    public static void RgbNative(VideoFrame frame, int x, int y, out int red, out int green, out int blue, out int scale)
    {
        var format = frame.PixelFormat;
        // Packed RGB formats are returned exactly as the reader decodes them.
        if (format is VideoPixelFormat.Rgb10 or VideoPixelFormat.Rgb12
            or VideoPixelFormat.Bgra16 or VideoPixelFormat.BgraFloat
            or VideoPixelFormat.Gbrp16)
        {
            PackedRgbReader.Read(frame, x, y, out red, out green, out blue, out scale);
            return;
        }
        // For Bgra8, the bytes are read in B, G, R order, alpha is ignored and the scale is 255.
        if (frame.PixelFormat == VideoPixelFormat.Bgra8)
        {
            var offset = y * frame.RowBytes + x * 4;
            var pixels = frame.Pixels;
            blue = pixels[offset];
            green = pixels[offset + 1];
            red = pixels[offset + 2];
            scale = byte.MaxValue;
            return;
        }
        // Every other format is read as packed YCbCr and converted to full-range R′G′B′ at the
        // reader's scale.
        PackedYuvReader.Read(frame, x, y, out var luma, out var cb, out var cr,
            out scale);
        YuvToRgb(frame.ColorSpace, luma, cb, cr, scale, out red, out green, out blue);
    }

    public static void RgbAndLumaNative(VideoFrame frame, int x, int y, out int red, out int green, out int blue, out int luma, out int scale)
    {
        // Packed YCbCr is read once. The stored Y code is returned alongside the converted R′G′B′,
        // so this luma is not level-expanded like the color values. Other formats derive luma with
        // Rec709Luma.
        if (frame.PixelFormat is VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210)
        {
            PackedYuvReader.Read(frame, x, y, out luma, out var cb, out var cr,
                out scale);
            YuvToRgb(frame.ColorSpace, luma, cb, cr, scale, out red, out green, out blue);
            return;
        }
        RgbNative(frame, x, y, out red, out green, out blue, out scale);
        luma = Rec709Luma(red, green, blue);
    }

    /// <summary>
    /// R′G′B′ from limited-range YCbCr: levels expanded to full range, then the stream's
    /// BT.601, BT.709 or BT.2020 matrix.
    /// </summary>
    private static void YuvToRgb(
        VideoColorSpace colorSpace,
        int yy,
        int cb,
        int cr,
        int scale,
        out int red,
        out int green,
        out int blue)
    {
        // These are the limited-range constants: black code, luma span, neutral chroma and half
        // chroma span. They take 10-bit values when scale is 1023 and 8-bit values for any other
        // scale.
        var floor = scale == 1023 ? 64 : 16;
        var width = scale == 1023 ? 876 : 219;
        var neutral = scale == 1023 ? 512 : 128;
        var chromaMax = scale == 1023 ? 448 : 112;
        // Expands luma to full range; for 8-bit, Y 16 gives 0 and Y 235 gives 255.
        var luma = Math.Clamp(DivideRoundSigned((long)(yy - floor) * scale, width), 0, scale);
        var (redCr, greenCb, greenCr, blueCb) = colorSpace switch
        {
            VideoColorSpace.Rec601 => (91881, -22553, -46802, 116130),
            VideoColorSpace.Rec2020 => (96639, -10784, -37444, 123299),
            _ => (103206, -12275, -30677, 121609),
        };
        var deltaCb = cb - neutral;
        var deltaCr = cr - neutral;
        // Dividing by 2·chromaMax normalizes each color difference, and the coefficients are
        // 16-bit fractions, so all scaling folds into one rounded division. For BT.709 at 8-bit
        // with Y 16 and Cr 240, 112·255·103206 / 14680064 rounds to 201, giving red 201. Green's
        // negative term clamps to 0.
        var chroma = chromaMax * 2L * Precision;
        red = Math.Clamp(
            luma + DivideRoundSigned((long)deltaCr * scale * redCr, chroma),
            0,
            scale);
        green = Math.Clamp(
            luma + DivideRoundSigned(
                (long)deltaCb * scale * greenCb + (long)deltaCr * scale * greenCr,
                chroma),
            0,
            scale);
        blue = Math.Clamp(
            luma + DivideRoundSigned((long)deltaCb * scale * blueCb, chroma),
            0,
            scale);
    }

    /// <summary>
    /// Rounds half away from zero, the same for both signs, so 7/2 gives 4 and −7/2 gives −4. It
    /// expects a positive denominator, which every call here passes.
    /// </summary>
    public static int DivideRoundSigned(long numerator, long denominator) =>
        (int)(numerator >= 0
            ? (numerator + denominator / 2) / denominator
            : -((-numerator + denominator / 2) / denominator));

    /// <summary>
    /// Applies the same symmetric rounding to a division by 65536; −98304 (−1.5 in 16-bit fixed
    /// point) gives −2.
    /// </summary>
    public static int RoundShift16(long value) =>
        (int)(value >= 0 ? (value + 32768) >> 16 : -((-value + 32768) >> 16));

    /// <summary>
    /// Indexed as [transfer group][scale column][code]; built once when the type initializes and
    /// shared by all calls.
    /// </summary>
    private static readonly int[][][] LinearLightLookup = BuildLinearLightLookup();
}

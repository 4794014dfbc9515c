/*
 * Reads one pixel from a raw frame row in any of several packed RGB, planar or YUV layouts and
 * returns its native code values along with normalized RGB. YUV pixels are converted to RGB using
 * Kr/Kb weights chosen by colour space. The remaining helpers turn normalized components into
 * linear light through lookup tables cached per transfer function, convert to nits for HLG and PQ,
 * and test whether a colour lies outside a target chromaticity triangle. A sample from Read and a
 * table from LightTable are the inputs that Nits and OutsideGamut consume.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using BroadcastMonitor.Segmentation;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// For RGB samples First, Second and Third hold the red, green and blue codes; for YUV samples they
/// hold Y, Cb and Cr, in the order Read passes them.
/// </summary>
internal readonly record struct NativeVideoSample( int First,  int Second,  int Third,  int Scale,  bool Yuv,  double Red,  double Green,  double Blue)
{
    /// <summary>
    /// Red, Green and Blue may fall below 0 or above 1, and OutsideGamut checks the extremes below
    /// against that range.
    /// </summary>
    public double MinimumRgb => Math.Min( Red, Math.Min( Green, Blue));

    public double MaximumRgb => Math.Max( Red, Math.Max( Green, Blue));

    public bool IllegalCodes
    {
        get
        {
            // A 10-bit sample scales the 8-bit legal limits by four: luma must lie in 64..940 and
            // chroma in 64..960. Samples that are not YUV are never flagged.
            int multiplier = Scale == 1023 ? 4 : 1;
            return Yuv && ( First < 16 * multiplier || First > 235 * multiplier
                || Second < 16 * multiplier || Second > 240 * multiplier
                || Third < 16 * multiplier || Third > 240 * multiplier);
        }
    }
}

internal static class VideoInspectionAnalysis
{
    /// <summary>
    /// Read elsewhere in this file only uses ushort.MaxValue as the code count, so each transfer
    /// function ends up with a single 65536-entry table.
    /// </summary>
    private static readonly ConcurrentDictionary<(VideoTransferFunction Transfer, int Codes), double[]> LightTables = new();

    /// <summary>
    /// True only when every pixel in the square window around (x, y), clipped to the frame, passes
    /// the mask; a null mask accepts everything. size / 2 rounds down, so size 3 gives a 3x3 window
    /// and size 4 gives a 5x5 one.
    /// </summary>
    internal static bool IncludesNeighborhood( VideoFrame frame,  int x,  int y,  int size)
    {
        if( frame.SampleMask is null)
        {
            return true;
        }

        for( int sampleY = Math.Max( 0, y - size / 2);  sampleY <= Math.Min( frame.Height - 1, y + size / 2);  sampleY++)
        {
            for( int sampleX = Math.Max( 0, x - size / 2);  sampleX <= Math.Min( frame.Width - 1, x + size / 2);  sampleX++)
            {
                if( !frame.SampleMask.Includes( sampleX, sampleY))
                {
                    return false;
                }
            }
        }

        return true;
    }

    internal static bool IllegalExtendedRgb( double minimum,  double maximum)
    {
        // Both tests are negated comparisons, so a NaN minimum or maximum also counts as illegal.
        return !( minimum >= 0.0004730224609375) || !( maximum < 0.0071868896484375);
    }

    /// <summary>
    /// Three paths: 16-bit planar RGB, formats handled by ExtendedRgbReader, and the packed formats
    /// decoded inline below. Each path returns both raw codes and normalized RGB.
    /// </summary>
    public static NativeVideoSample Read(VideoFrame frame, ReadOnlySpan<byte> row, int x, bool useSignalRange = false)
    {
        if( frame.PixelFormat == VideoPixelFormat.Gbrp16)
        {
            PlanarRgb16Reader.ReadRow( frame, row, x, out int planarR, out int planarG, out int planarB);
            double planarRed = planarR / (double)ushort.MaxValue;
            double planarGreen = planarG / (double)ushort.MaxValue;
            double planarBlue = planarB / (double)ushort.MaxValue;

            // The component is scaled back to 8-bit steps and then limited range is removed, so
            // 16/256 maps to 0 and 235/256 maps to 1.
            if( useSignalRange && frame.CodeRange == VideoCodeRange.Limited)
            {
                planarRed = (planarRed * 256.0 - 16.0) / 219.0;
                planarGreen = (planarGreen * 256.0 - 16.0) / 219.0;
                planarBlue = (planarBlue * 256.0 - 16.0) / 219.0;
            }

            return new NativeVideoSample( planarR, planarG, planarB, 65535, false, planarRed, planarGreen, planarBlue);
        }

        if( ExtendedRgbReader.Supports( frame.PixelFormat))
        {
            ExtendedRgbReader.ReadNormalized( frame, row, x, frame.PixelFormat, out double extendedRed, out double extendedGreen, out double extendedBlue, out _);
            ExtendedRgbReader.ReadLevels( frame, row, x, frame.PixelFormat, out int extendedR, out int extendedG, out int extendedB);

            if( useSignalRange && frame.CodeRange == VideoCodeRange.Limited)
            {
                extendedRed = (extendedRed * 256.0 - 16.0) / 219.0;
                extendedGreen = (extendedGreen * 256.0 - 16.0) / 219.0;
                extendedBlue = (extendedBlue * 256.0 - 16.0) / 219.0;
            }

            // These samples are recorded with scale 32768 and are never treated as YUV, so
            // IllegalCodes ignores them.
            return new NativeVideoSample( extendedR, extendedG, extendedB, 32768, false, extendedRed, extendedGreen, extendedBlue);
        }

        // Any format that does not match a case in the switch below throws, which makes the
        // default of 255 unreachable for a returned sample.
        int scale = frame.PixelFormat switch
        {
            VideoPixelFormat.V210 or VideoPixelFormat.Rgb10 => 1023,
            VideoPixelFormat.Rgb12 => 4095,
            VideoPixelFormat.Gbrp16 => ushort.MaxValue,
            VideoPixelFormat.Bgra16 => 32768,
            VideoPixelFormat.BgraFloat => 32768,
            _ => 255
        };
        bool yuv = frame.PixelFormat is VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210;
        int first;
        int second;
        int third;

        switch( frame.PixelFormat)
        {
            case VideoPixelFormat.Bgra8:
                // Bytes are stored B, G, R, A, so second is red, third is green and first is blue.
                second = row[x * 4 + 2];
                third = row[x * 4 + 1];
                first = row[x * 4];
                break;

            case VideoPixelFormat.Rgb10:
            {
                // Red sits in bits 20–29 of the big-endian word, green in bits 10–19 and blue in
                // bits 0–9; the top two bits are ignored.
                uint packed = BinaryPrimitives.ReadUInt32BigEndian( row.Slice( x * 4, 4));
                second = (int)( packed >> 20) & 1023;
                third = (int)( packed >> 10) & 1023;
                first = (int)packed & 1023;
                break;
            }

            case VideoPixelFormat.Rgb12:
                // Each pixel holds three 12-bit components indexed x*3 to x*3+2, packed two to
                // every three bytes.
                second = Twelve( row, x * 3);
                third = Twelve( row, x * 3 + 1);
                first = Twelve( row, x * 3 + 2);
                break;

            case VideoPixelFormat.Uyvy8:
                // Two pixels share four bytes ordered U, Y0, V, Y1. For x = 3, luma is at byte 7
                // and U and V are at bytes 4 and 6.
                second = row[x * 2 + 1];
                third = row[(x & ~1) * 2];
                first = row[(x & ~1) * 2 + 2];
                break;

            case VideoPixelFormat.V210:
                // Six pixels occupy a 16-byte group of twelve 10-bit values ordered Cb Y Cr Y
                // repeatedly. For x = 7, luma is value 3 (word 1, shift 0), Cb is value 0 and Cr
                // is value 2 (word 0, shift 20).
                int group = x / 6 * 16;
                int component = x % 6;
                second = Ten( row, group, component * 2 + 1);
                third = Ten( row, group, component / 2 * 4);
                first = Ten( row, group, component / 2 * 4 + 2);
                break;

            default:
                throw new NotSupportedException( $"Unsupported pixel format {frame.PixelFormat}");
        }

        (int offset, int range, int chromaOffset, int chromaRange) = Range( scale, yuv, useSignalRange ? frame.CodeRange : VideoCodeRange.Unknown);

        // When useSignalRange is false, Range receives Unknown, so YUV is decoded as limited range
        // and RGB as full range.
        if( !yuv)
        {
            return new NativeVideoSample( second, third, first, scale, false, (second - offset) / (double)range, (third - offset) / (double)range, (first - offset) / (double)range);
        }

        double luma = (second - offset) / (double)range;
        double chromaBlue = (third - chromaOffset) / (double)chromaRange;
        double chromaRed = (first - chromaOffset) / (double)chromaRange;
        (double lumaWeightBlue, double lumaWeightRed) = DecodeWeights( frame.ColorSpace);
        // Example: 8-bit Y = 235 with Cb = Cr = 128 gives luma 1 and zero chroma, so R = G = B =
        // 1.
        double red = luma + 2 * (1 - lumaWeightBlue) * chromaRed;
        double blue = luma + 2 * (1 - lumaWeightRed) * chromaBlue;
        double green = (luma - lumaWeightBlue * red - lumaWeightRed * blue) / (1 - lumaWeightBlue - lumaWeightRed);
        return new NativeVideoSample( second, third, first, scale, true, red, green, blue);
    }

    internal static (int Offset, int Range, int ChromaOffset, int ChromaRange) Range(int scale, bool yuv, VideoCodeRange range)
    {
        // The multiplier is 1 for 255, 4 for 1023 and 16 for 4095. At 10-bit limited range this
        // gives offset 64, range 876, chroma offset 512 and chroma range 896.
        int multiplier = (scale + 1) / 256;
        bool limited = range == VideoCodeRange.Limited || (range == VideoCodeRange.Unknown && yuv);
        return (limited ? 16 * multiplier : 0, limited ? 219 * multiplier : scale, 128 * multiplier, limited ? 224 * multiplier : scale);
    }

    private static int Ten(ReadOnlySpan<byte> row, int start, int component)
        => (int)( BinaryPrimitives.ReadUInt32LittleEndian( row.Slice( start + component / 3 * 4, 4)) >> ( component % 3 * 10)) & 1023;

    private static int Twelve(ReadOnlySpan<byte> row, int component)
    {
        // Even components take the low 12 bits of a byte pair, and odd components start one byte
        // later and shift right by 4. Component 1 reads bytes 1–2 shifted by 4.
        int start = component * 3 / 2;
        int shift = ( component & 1) * 4;
        return ( row[start] | row[start + 1] << 8) >> shift & 4095;
    }

    /// <summary>
    /// Returns (Kr, Kb); any colour space not listed falls back to the Rec.709 pair.
    /// </summary>
    public static (double KrNumerator, double KbNumerator) Weights(VideoColorSpace color)
        => color switch
        {
            VideoColorSpace.Rec601 => (0.299, 0.114),
            VideoColorSpace.Rec2020 => (0.2627, 0.0593),
            VideoColorSpace.DisplayP3 => (0.2289746, 0.0792869),
            _ => (0.2126, 0.0722)
        };

    /// <summary>
    /// YUV decoding of DisplayP3 uses Rec.709 matrix weights, while Nits still weights luminance
    /// with the P3-derived pair from Weights.
    /// </summary>
    internal static (double KrNumerator, double KbNumerator) DecodeWeights(VideoColorSpace color)
        => Weights( color == VideoColorSpace.DisplayP3 ? VideoColorSpace.Rec709 : color);

    public static double Decode(double encoded, VideoTransferFunction transfer)
    {
        encoded = Math.Clamp( encoded, 0, 1);
        if( transfer == VideoTransferFunction.Pq)
        {
            // The PQ result is relative to 10000 nits, which Nits multiplies back out.
            double power = Math.Pow( encoded, 0.012683313515655966);
            return Math.Pow( Math.Max( power - 0.8359375, 0) / ( 18.8515625 - 18.6875 * power), 6.277394636015326);
        }

        if( transfer == VideoTransferFunction.Hlg)
        {
            // Both branches give 1/12 at 0.5, and encoded 1 gives 1, so the curve is continuous
            // and normalized.
            return encoded <= 0.5
                ? encoded * encoded / 3
                : ( Math.Exp( ( encoded - 0.55991073) / 0.17883277) + 0.28466892) / 12;
        }

        if( transfer == VideoTransferFunction.Srgb)
        {
            return DecodeSrgb( encoded);
        }

        // BT.709/BT.2020 have short linear toes. Treating the whole 8-bit
        // scale as gamma 2.2 enlarges sub-black noise and shifts borderline
        // near-black components between negative, black and legal stimuli.
        return encoded < 0.081
            ? encoded / 4.5
            : Math.Pow( ( encoded + 0.099) / 1.099, 2.2222222222222223);
    }

    internal static double DecodeSrgb(double encoded)
        => DisplayColor.DecodeSrgb( encoded);

    public static double[] LightTable(VideoTransferFunction transfer)
        => LightTables.GetOrAdd( ( transfer, ushort.MaxValue), static key => Enumerable.Range( 0, key.Codes + 1)
            .Select( code => Decode( code / (double)key.Codes, key.Transfer)).ToArray());

    public static double Linear(double encoded, double[] table)
    {
        // NaN reads as 0 and out-of-range values are clamped, so negative components count as
        // black. For 0.5 the position is 32767.5, halfway between entries 32767 and 32768.
        double position = ( double.IsNaN( encoded) ? 0 : Math.Clamp(encoded, 0, 1)) * (table.Length - 1);
        int lowerIndex = (int)position;
        // At encoded 1 the upper index is clamped to the last entry, so interpolation stays in
        // bounds.
        int upperIndex = Math.Min(lowerIndex + 1, table.Length - 1);
        return table[lowerIndex] + (table[upperIndex] - table[lowerIndex]) * (position - lowerIndex);
    }

    /// <summary>
    /// The table supplies the decoding curve, and transfer only selects the output scaling. With
    /// HLG at a 1000-nit peak the exponent is 1.2, and linear white gives 1000 nits; other
    /// transfers give NaN.
    /// </summary>
    public static double Nits(NativeVideoSample sample, VideoColorSpace color, VideoTransferFunction transfer, double hlgPeak, double[] table)
    {
        (double kr, double kb) = Weights(color);
        double luminance = LinearLuminance(sample.Red, sample.Green, sample.Blue, kr, kb, table);

        return transfer switch
        {
            VideoTransferFunction.Hlg => hlgPeak * Math.Pow( luminance, 1.2 + 0.42 * Math.Log10(hlgPeak / 1000.0)),
            VideoTransferFunction.Pq => luminance * 10000.0,
            _ => double.NaN
         };
    }

    internal static double LinearLuminance(double red, double green, double blue, double kr, double kb, double[] table)
        => kr * Linear( red, table) + (1 - kr - kb) * Linear( green, table) + kb * Linear( blue, table);

    public static bool OutsideGamut(NativeVideoSample sample, ChromaticityGamut source, ChromaticityGamut target, double[] table, double rgbTolerance = 0)
    {
        // The encoded range is checked first, with tolerance plus a tiny epsilon, because the
        // table clamps values and would hide an excursion.
        if( sample.MinimumRgb < -rgbTolerance - 1e-9 || sample.MaximumRgb > 1 + rgbTolerance + 1e-9)
        {
            return true;
        }

        double red = Linear( sample.Red, table);
        double green = Linear( sample.Green, table);
        double blue = Linear( sample.Blue, table);
        double total = red + green + blue;
        // Near black the chromaticity is undefined, so the sample is counted as in gamut.
        if( total < 1e-12)
        {
            return false;
        }

        (double x, double y) = ChromaticityReference.Project( red, green, blue, source);
        IReadOnlyList<(double X, double Y)> primaries = ChromaticityReference.PrimaryCoordinates( target);
        // Barycentric weights of (x, y) relative to the target's first and second primaries; the
        // third weight is 1 minus their sum, and any weight below −1e-5 places the point outside
        // the triangle.
        double denominator = (primaries[1].Y - primaries[2].Y) * (primaries[0].X - primaries[2].X) + (primaries[2].X - primaries[1].X) * (primaries[0].Y - primaries[2].Y);
        double red0 = ((primaries[1].Y - primaries[2].Y) * (x - primaries[2].X) + (primaries[2].X - primaries[1].X) * (y - primaries[2].Y)) / denominator;
        double blue0 = ((primaries[2].Y - primaries[0].Y) * (x - primaries[2].X) + (primaries[0].X - primaries[2].X) * (y - primaries[2].Y)) / denominator;
        return red0 < -1e-5 || blue0 < -1e-5 || red0 + blue0 > 1 + 1e-5;
    }

}

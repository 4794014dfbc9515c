/*
 * Converts pixel values between Y'CbCr, non-linear R'G'B' and linear RGB, and derives the values
 * read out in each component mode. YuvToRgb and RgbToYuv invert each other using the same
 * MatrixWeights. DecodeTransfer and EncodeTransfer mirror each other branch for branch and share
 * ValidateTransferValue, so both reject the same inputs. ConvertLinearPrimaries applies plain
 * matrices, so it expects linear values. Every member is stateless.
 */
namespace BroadcastMonitor.Core;

/// <summary>Conversion between the broadcast-native R'G'B', Y'CbCr and analysis-linear colour domains.</summary>
public static class SignalColorConversion
{
    // ITU-R BT.2100 HLG OETF. The SDR and PQ formulas below follow ITU-R BT.1886 and SMPTE ST 2084.
    private const double HlgA = 0.17883277;
    private const double HlgB = 0.28466892;
    /// <summary>
    /// Chosen so the log branch gives exactly 0.5 at linear 1/12, where the square-root branch also
    /// gives sqrt(3/12) = 0.5: since HlgB = 1 − 4·HlgA, the Log argument there is 4·HlgA and the
    /// log terms cancel.
    /// </summary>
    private static readonly double HlgC = 0.5 - HlgA * Math.Log(4.0 * HlgA);

    /// <summary>Luma weights derived from the broadcast colour matrix. These are not space primaries.</summary>
    public static (double Kr, double Kb) MatrixWeights(VideoColorSpace matrix) => matrix switch
    {
        VideoColorSpace.Rec601 => (0.299, 0.114),
        VideoColorSpace.Rec709 => (0.2126, 0.0722),
        VideoColorSpace.Rec2020 => (0.2627, 0.0593),
        _ => throw new ArgumentException("A YCbCr matrix must be explicit Rec.601, Rec.709 or non-constant-luminance Rec.2020.", nameof(matrix))
    };

    /// <summary>
    /// Red and blue come straight from Cr and Cb, and green is solved from Y = Kr·R + (1 − Kr −
    /// Kb)·G + Kb·B. Example, Rec.709, Y 0.5, Cb 0, Cr 0.1: red ≈ 0.6575, blue 0.5, green = (0.5 −
    /// 0.2126·0.6575 − 0.0722·0.5) / 0.7152 ≈ 0.4532. Alpha is always 1.
    /// </summary>
    public static SignalRgba YuvToRgb(double y, double cb, double cr, VideoColorSpace matrix)
    {
        var (kr, kb) = MatrixWeights(matrix);
        // With both chroma values zero the formulas reduce to R = G = B = Y, so returning Y
        // directly skips the green division and any rounding it could add.
        if (cb == 0d && cr == 0d)
        {
            return new SignalRgba(y, y, y, 1d);
        }
        var red = y + 2d * (1d - kr) * cr;
        var blue = y + 2d * (1d - kb) * cb;
        var green = (y - kr * red - kb * blue) / (1d - kr - kb);
        return new SignalRgba(red, green, blue, 1d);
    }

    public static (double Y, double Cb, double Cr) RgbToYuv(SignalRgba rgb, VideoColorSpace matrix)
    {
        var (kr, kb) = MatrixWeights(matrix);
        var y = kr * rgb.Red + (1d - kr - kb) * rgb.Green + kb * rgb.Blue;
        // Scaled so RGB in 0..1 gives chroma in −0.5..0.5; pure blue (0,0,1) gives Y = Kb and Cb =
        // (1 − Kb)/(2(1 − Kb)) = 0.5.
        return (y, (rgb.Blue - y) / (2d * (1d - kb)), (rgb.Red - y) / (2d * (1d - kr)));
    }

    public static double DecodeTransfer(double encoded, VideoTransferFunction transfer)
    {
        ValidateTransferValue(encoded, transfer);
        // Pins nominal HLG peak to exactly 1 instead of whatever Exp rounds to; EncodeTransfer has
        // the matching shortcut.
        if (transfer == VideoTransferFunction.Hlg && encoded == 1d) return 1d;
        // V210 can carry headroom and footroom outside the calibrated range. Negative values are
        // decoded on their magnitude and keep their sign.
        var e = Math.Abs(encoded);
        // Each curve has a linear segment near black whose threshold meets the other segment: SDR
        // 0.081 = 4.5·0.018, sRGB 0.04045 ≈ 12.92·0.0031308, HLG 0.5 at linear 1/12. Example, SDR
        // 0.5 decodes to (0.599/1.099)^(1/0.45) ≈ 0.260.
        var linear = transfer switch
        {
            VideoTransferFunction.Sdr => e < 0.081 ? e / 4.5 : Math.Pow((e + 0.099) / 1.099, 1d / 0.45),
            VideoTransferFunction.Srgb => e <= 0.04045 ? e / 12.92 : Math.Pow((e + 0.055) / 1.055, 2.4),
            VideoTransferFunction.Pq => DecodePq(e),
            VideoTransferFunction.Hlg => e <= 0.5 ? e * e / 3d : (Math.Exp((e - HlgC) / HlgA) + HlgB) / 12d,
            _ => throw new ArgumentException("Unknown transfer function.", nameof(transfer))
        };
        // Restores the sign removed before the switch, e.g. SDR −0.05 gives −0.05/4.5 ≈ −0.0111.
        // Only SDR and sRGB get here negative, because validation limits PQ and HLG to 0..1.
        return Math.CopySign(linear, encoded);
    }

    public static double EncodeTransfer(double linear, VideoTransferFunction transfer)
    {
        ValidateTransferValue(linear, transfer);
        if (transfer == VideoTransferFunction.Hlg && linear == 1d) return 1d;
        var l = Math.Abs(linear);
        var encoded = transfer switch
        {
            VideoTransferFunction.Sdr => l < 0.018 ? l * 4.5 : 1.099 * Math.Pow(l, 0.45) - 0.099,
            VideoTransferFunction.Srgb => l <= 0.0031308 ? l * 12.92 : 1.055 * Math.Pow(l, 1d / 2.4) - 0.055,
            VideoTransferFunction.Pq => EncodePq(l),
            VideoTransferFunction.Hlg => l <= 1d / 12d ? Math.Sqrt(3d * l) : HlgA * Math.Log(12d * l - HlgB) + HlgC,
            _ => throw new ArgumentException("Unknown transfer function.", nameof(transfer))
        };
        return Math.CopySign(encoded, linear);
    }

    private static void ValidateTransferValue(double value, VideoTransferFunction transfer)
    {
        // Rejecting non-finite samples first keeps NaN and infinity away from Pow, Exp and Log.
        if (!double.IsFinite(value)) throw new ArgumentOutOfRangeException(nameof(value), "Transfer conversion requires finite samples.");
        // Absolute PQ/HLG domains are unsupported and must not enter the reference-normalised curves.
        if (transfer is VideoTransferFunction.Pq or VideoTransferFunction.Hlg && (value < 0d || value > 1d))
            throw new ArgumentOutOfRangeException(nameof(value), "PQ/HLG reference conversion requires nominal 0..1 samples.");
    }

    private static double DecodePq(double value)
    {
        const double m1 = 2610d / 16384d;
        const double m2 = 2523d / 32d;
        const double c1 = 3424d / 4096d;
        const double c2 = 2413d / 128d;
        const double c3 = 2392d / 128d;
        var powered = Math.Pow(value, 1d / m2);
        // The Max clamp turns code values below c1 into 0 instead of giving Pow a negative base,
        // which would yield NaN; encoded 0 therefore decodes to 0.
        return Math.Pow(Math.Max(powered - c1, 0d) / (c2 - c3 * powered), 1d / m1);
    }

    private static double EncodePq(double value)
    {
        const double m1 = 2610d / 16384d;
        const double m2 = 2523d / 32d;
        const double c1 = 3424d / 4096d;
        const double c2 = 2413d / 128d;
        const double c3 = 2392d / 128d;
        var powered = Math.Pow(value, m1);
        return Math.Pow((c1 + c2 * powered) / (1d + c3 * powered), m2);
    }

    /// <summary>
    /// Maps linear RGB to XYZ with the source matrix, then back through the destination matrix
    /// inverted on each call as adjugate over determinant; alpha passes through.
    /// </summary>
    public static SignalRgba ConvertLinearPrimaries(SignalRgba rgb, SignalPrimaries source, SignalPrimaries destination)
    {
        // No chromatic adaptation is applied; the conversion goes through XYZ directly.
        var sourceToXyz = ToXyz(source);
        var destinationToXyz = ToXyz(destination);
        // ToXyz runs first, so unsupported primaries throw even when source and destination match.
        if (source == destination) return rgb; // Same primaries: no adjacent-standard rounding.
        var x = sourceToXyz[0] * rgb.Red + sourceToXyz[1] * rgb.Green + sourceToXyz[2] * rgb.Blue;
        var y = sourceToXyz[3] * rgb.Red + sourceToXyz[4] * rgb.Green + sourceToXyz[5] * rgb.Blue;
        var z = sourceToXyz[6] * rgb.Red + sourceToXyz[7] * rgb.Green + sourceToXyz[8] * rgb.Blue;
        var b = destinationToXyz;
        var det = b[0] * (b[4] * b[8] - b[5] * b[7]) - b[1] * (b[3] * b[8] - b[5] * b[6]) + b[2] * (b[3] * b[7] - b[4] * b[6]);
        return new SignalRgba(
            ((b[4] * b[8] - b[5] * b[7]) * x + (b[2] * b[7] - b[1] * b[8]) * y + (b[1] * b[5] - b[2] * b[4]) * z) / det,
            ((b[5] * b[6] - b[3] * b[8]) * x + (b[0] * b[8] - b[2] * b[6]) * y + (b[2] * b[3] - b[0] * b[5]) * z) / det,
            ((b[3] * b[7] - b[4] * b[6]) * x + (b[1] * b[6] - b[0] * b[7]) * y + (b[0] * b[4] - b[1] * b[3]) * z) / det,
            rgb.Alpha);
    }

    /// <summary>
    /// Each call builds a new array that converts to the returned span; the middle row of each
    /// matrix yields Y.
    /// </summary>
    private static ReadOnlySpan<double> ToXyz(SignalPrimaries primaries) => primaries switch
    {
        // Row-major linear RGB to CIE XYZ matrices for each set of primaries.
        // White adaptation is intentionally outside this transform.
        SignalPrimaries.Rec709 => new double[] {
            0.4123907993, 0.3575843394, 0.1804807884,
            0.2126390059, 0.7151686788, 0.0721923154,
            0.0193308187, 0.1191947798, 0.9505321522 },
        SignalPrimaries.Rec2020 => new double[] {
            0.6369580483, 0.1446169036, 0.1688809752,
            0.262700212, 0.6779980715, 0.0593017165,
            0d, 0.028072693, 1.0609850577 },
        SignalPrimaries.DisplayP3 => new double[] {
            0.4865709486, 0.2656676932, 0.1982172852,
            0.2289745641, 0.6917385218, 0.0792869141,
            0d, 0.0451133819, 1.0439443689 },
        SignalPrimaries.SmpteC => new double[] {
            0.393520903659, 0.365258076718, 0.191676946675,
            0.212376360705, 0.701059856926, 0.0865637823692,
            0.0187390906504, 0.111933926736, 0.958384733373 },
        SignalPrimaries.Ebu3213 => new double[] {
            0.43055381333, 0.341549803531, 0.178352310191,
            0.222004309998, 0.706654765925, 0.0713409240765,
            0.0201822099998, 0.129553373753, 0.939322167007 },
        _ => throw new ArgumentOutOfRangeException(nameof(primaries))
    };
}

/// <summary>Measurement sources exposed by the RGB and YCbCr component modes.</summary>
public static class SignalComponentMeasurements
{
    /// <summary>
    /// Cb and Cr are offset by 0.5 so −0.5..0.5 reads as 0..1, while ChromaMagnitude uses the raw
    /// values as a distance from neutral (cb 0.3, cr 0.4 gives 0.5). For RGB (0.8, 0.4, 0.2),
    /// Lightness is 0.5 and Chroma 0.6.
    /// </summary>
    public static double Measure(SignalComponent component, SignalRgba rgb, double cb, double cr) => component switch
    {
        SignalComponent.EncodedRed => rgb.Red,
        SignalComponent.EncodedGreen => rgb.Green,
        SignalComponent.EncodedBlue => rgb.Blue,
        SignalComponent.Cb => 0.5 + cb,
        SignalComponent.Cr => 0.5 + cr,
        SignalComponent.ChromaMagnitude => Math.Sqrt(cb * cb + cr * cr),
        SignalComponent.Minimum => Math.Min(rgb.Red, Math.Min(rgb.Green, rgb.Blue)),
        SignalComponent.Maximum => Math.Max(rgb.Red, Math.Max(rgb.Green, rgb.Blue)),
        SignalComponent.Lightness => (Math.Max(rgb.Red, Math.Max(rgb.Green, rgb.Blue)) + Math.Min(rgb.Red, Math.Min(rgb.Green, rgb.Blue))) / 2d,
        SignalComponent.Chroma => Math.Max(rgb.Red, Math.Max(rgb.Green, rgb.Blue)) - Math.Min(rgb.Red, Math.Min(rgb.Green, rgb.Blue)),
        _ => throw new ArgumentOutOfRangeException(nameof(component))
    };
}

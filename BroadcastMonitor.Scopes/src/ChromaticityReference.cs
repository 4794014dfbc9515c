using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Standard RGB chromaticity geometry used by the chromaticity scope.
/// </summary>
internal static class ChromaticityReference
{
    /// <summary>Maximum horizontal chromaticity coordinate.</summary>
    public const double XMaximum = 0.8;

    /// <summary>Maximum vertical chromaticity coordinate.</summary>
    public const double YMaximum = 0.9;

    /// <summary>
    /// Resolves the user selection against the source colourimetry.
    /// </summary>
    public static ChromaticityGamut Resolve(ChromaticityGamut selected, VideoColorSpace source) =>
        selected != ChromaticityGamut.Source ? selected : source switch
        {
            VideoColorSpace.Rec601 => ChromaticityGamut.Rec601,
            VideoColorSpace.Rec2020 => ChromaticityGamut.Rec2020,
            VideoColorSpace.DisplayP3 => ChromaticityGamut.DisplayP3,
            _ => ChromaticityGamut.Rec709
        };

    /// <summary>
    /// Gamut choices offered for the chromaticity axes.
    /// </summary>
    public static IReadOnlyList<ChromaticityGamutOption> Options { get; } =
    [
        new(ChromaticityGamut.Source, "Source"),
        new(ChromaticityGamut.Rec601, "Rec.601 (SMPTE-C)"),
        new(ChromaticityGamut.Rec709, "Rec.709"),
        new(ChromaticityGamut.DciP3, "DCI-P3"),
        new(ChromaticityGamut.DisplayP3, "Display P3"),
        new(ChromaticityGamut.AdobeRgb, "Adobe RGB"),
        new(ChromaticityGamut.Rec2020, "Rec.2020")
    ];

    /// <summary>
    /// Rows are indexed by the ChromaticityGamut value, so their order must follow the enum; Source
    /// has no row of its own and has to be resolved first.
    /// </summary>
    static readonly double[][] Matrices =
    [
        [0.3935891, 0.3652497, 0.1916313, 0.2124132, 0.7010437, 0.0865432, 0.0187423, 0.1119313, 0.9581563],
        [0.4123908, 0.3575843, 0.1804808, 0.2126390, 0.7151687, 0.0721923, 0.0193308, 0.1191948, 0.9505322],
        [0.4451698, 0.2771344, 0.1722827, 0.2094917, 0.7215953, 0.0689131, 0.0000000, 0.0470606, 0.9073554],
        [0.4865709, 0.2656677, 0.1982173, 0.2289746, 0.6917385, 0.0792869, 0.0000000, 0.0451134, 1.0439444],
        [0.5767309, 0.1855540, 0.1881852, 0.2973769, 0.6273491, 0.0752741, 0.0270343, 0.0706872, 0.9911085],
        [0.6369580, 0.1446169, 0.1688810, 0.2627002, 0.6779981, 0.0593017, 0.0000000, 0.0280727, 1.0609851]
    ];

    /// <summary>
    /// Each coefficient is rounded to millionths, so 0.4123908 becomes 412391.
    /// </summary>
    static readonly int[][] FixedMatrices = Matrices
        .Select(matrix => matrix.Select(value => (int)Math.Round(value * 1_000_000.0)).ToArray())
        .ToArray();

    /// <summary>
    /// Floating-point RGB-to-CIE XYZ matrix in row-major order.
    /// </summary>
    public static double[] Matrix(ChromaticityGamut gamut) => Matrices[(int)gamut];

    /// <summary>
    /// An all-zero set of nine fixed-point matrix coefficients.
    /// </summary>
    public static int[] EmptyFixedMatrix { get; } = new int[9];

    /// <summary>
    /// Nine RGB-to-CIE XYZ coefficients scaled by one million, in row-major order.
    /// </summary>
    public static int[] FixedMatrix(ChromaticityGamut gamut) => FixedMatrices[(int)gamut];

    /// <summary>
    /// CIE xy red, green and blue primaries in row-major order.
    /// </summary>
    public static IReadOnlyList<(double X, double Y)> PrimaryCoordinates(ChromaticityGamut gamut) => Primaries[(int)gamut];

    /// <summary>
    /// Rows are indexed by the gamut enum in the same order as Matrices, so adding a gamut means
    /// adding a row to both.
    /// </summary>
    static readonly (double X, double Y)[][] Primaries =
    [
        [(0.630, 0.340), (0.310, 0.595), (0.155, 0.070)],
        [(0.640, 0.330), (0.300, 0.600), (0.150, 0.060)],
        [(0.680, 0.320), (0.265, 0.690), (0.150, 0.060)],
        [(0.680, 0.320), (0.265, 0.690), (0.150, 0.060)],
        [(0.640, 0.330), (0.210, 0.710), (0.150, 0.060)],
        [(0.708, 0.292), (0.170, 0.797), (0.131, 0.046)]
    ];

    /// <summary>
    /// Monochromatic spectral locus in CIE xy coordinates.
    /// </summary>
    public static IReadOnlyList<(double X, double Y)> SpectralLocus { get; } =
    [
        (0.1741, 0.0050), (0.1738, 0.0049), (0.1733, 0.0048), (0.1726, 0.0048),
        (0.1714, 0.0051), (0.1689, 0.0069), (0.1644, 0.0109), (0.1566, 0.0177),
        (0.1440, 0.0297), (0.1241, 0.0578), (0.0913, 0.1327), (0.0454, 0.2950),
        (0.0082, 0.5384), (0.0139, 0.7502), (0.0743, 0.8338), (0.1547, 0.8059),
        (0.2296, 0.7543), (0.3016, 0.6923), (0.3731, 0.6245), (0.4441, 0.5547),
        (0.5125, 0.4866), (0.5752, 0.4242), (0.6270, 0.3725), (0.6658, 0.3340),
        (0.6915, 0.3083), (0.7079, 0.2920), (0.7190, 0.2809), (0.7260, 0.2740),
        (0.7300, 0.2700), (0.7320, 0.2680), (0.7334, 0.2666), (0.7344, 0.2656),
        (0.7347, 0.2653)
    ];

    /// <summary>
    /// Projects a destination-gamut RGB triple to its CIE xy chromaticity coordinate.
    /// </summary>
    public static (double X, double Y) Project(double red, double green, double blue, ChromaticityGamut gamut)
    {
        var matrix = Matrix(gamut);
        var x = matrix[0] * red + matrix[1] * green + matrix[2] * blue;
        var y = matrix[3] * red + matrix[4] * green + matrix[5] * blue;
        var z = matrix[6] * red + matrix[7] * green + matrix[8] * blue;
        var sum = x + y + z;
        // Black or near-black input has no defined chromaticity, so it falls back to the white
        // point at x 0.3127, y 0.3290 and is not divided by a zero sum.
        return sum > 1e-12 ? (x / sum, y / sum) : (0.3127, 0.3290);
    }

    /// <summary>
    /// Converts a chromaticity coordinate to a plot pixel, magnified by
    /// <paramref name="magnification"/> around the pan-offset centre.
    /// </summary>
    public static (int X, int Y) Pixel(
        double x,
        double y,
        int width,
        int height,
        double magnification = 1,
        double horizontalPan = 0,
        double verticalPan = 0)
    {
        // The plot spans 84% of the width after an 8% margin and 90% of the height after a 5% top
        // margin.
        var left = width * 0.08;
        var right = width * 0.92;
        var top = height * 0.05;
        var bottom = height * 0.95;
        // Chromaticity is normalised to the axis range, re-centred on 0.5 less the pan, scaled by
        // the magnification and shifted back, so the panned centre stays fixed while zooming.
        var horizontal = (x / XMaximum - 0.5 - horizontalPan) * magnification + 0.5;
        var vertical = (y / YMaximum - 0.5 - verticalPan) * magnification + 0.5;
        var rawX = left + horizontal * (right - left);
        // The y axis is measured up from the bottom margin, so larger y gives a smaller row.
        var rawY = bottom - vertical * (bottom - top);
        // Floor is used rather than truncation so that points left of or above the image still map
        // to consistent negative pixels.
        return ((int)Math.Floor(rawX), (int)Math.Floor(rawY));
    }
}

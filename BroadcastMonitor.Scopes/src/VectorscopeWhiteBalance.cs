/*
 * Computes Cb/Cr vector angles, in degrees from the Cb axis toward Cr, for two reference
 * chromaticity offsets under BT.709 or BT.2020 primaries. Supports accepts only Unknown, Rec709 or
 * Rec2020 colour spaces with Srgb or Sdr transfer. Angles runs the local Angle function on one
 * offset and on that offset turned 90 degrees, (a, b) becoming (−b, a).
 */
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>Achromatic vector-angle references for adjacent chromatic neutral blocks.</summary>
internal static class VectorscopeWhiteBalance
{
    /// <summary>Supports BT.709-family and BT.2020 components with gamma or BT.709 transfer.</summary>
    public static bool Supports(VideoFrame frame) =>
        frame.ColorSpace is VideoColorSpace.Unknown or VideoColorSpace.Rec709 or
            VideoColorSpace.Rec2020 &&
        frame.TransferFunction is VideoTransferFunction.Srgb or VideoTransferFunction.Sdr;

    /// <summary>
    /// Converts the chromaticity of the checker blocks flanking the luminance ramp to YUV angles.
    /// </summary>
    public static (double Left, double Right) Angles(VideoColorSpace space)
    {
        double Angle(double deltaU, double deltaV)
        {
            var red = 1.5 * deltaU / .312213329959194 -
                .2967450099642552 * deltaV / .09747716340420853;
            var green = -.5 * deltaU / .312213329959194 -
                3.8021699933571633 * deltaV / .19495432680841707;
            var matrix = ChromaticityReference
                .Matrix(space == VideoColorSpace.Rec2020
                    ? ChromaticityGamut.Rec2020
                    : ChromaticityGamut.Rec709);
            // Cofactor expansion along the first row, treating the nine entries as a row-major 3×3
            // matrix.
            var determinant = matrix[0] * (matrix[4] * matrix[8] - matrix[5] * matrix[7]) -
                matrix[1] * (matrix[3] * matrix[8] - matrix[5] * matrix[6]) +
                matrix[2] * (matrix[3] * matrix[7] - matrix[4] * matrix[6]);
            // These three expressions apply the inverse matrix, the adjugate over the determinant,
            // to the vector (red, 0, green), so only the first and third adjugate columns appear.
            var linearRed = ((matrix[4] * matrix[8] - matrix[5] * matrix[7]) * red +
                (matrix[1] * matrix[5] - matrix[2] * matrix[4]) * green) / determinant;
            var linearGreen = ((matrix[5] * matrix[6] - matrix[3] * matrix[8]) * red +
                (matrix[2] * matrix[3] - matrix[0] * matrix[5]) * green) / determinant;
            var linearBlue = ((matrix[3] * matrix[7] - matrix[4] * matrix[6]) * red +
                (matrix[0] * matrix[4] - matrix[1] * matrix[3]) * green) / determinant;
            var (kr, kb, redFactor, blueFactor) = VectorscopeReference.Matrix(space);
            var value = kr * linearRed + (1 - kr - kb) * linearGreen + kb * linearBlue;
            // Dividing R−Y and B−Y by the colour space's factors gives Cr and Cb, so atan2
            // measures the angle from the Cb axis toward Cr.
            return Math.Atan2((linearRed - value) / redFactor,
                (linearBlue - value) / blueFactor) * 180 / Math.PI;
        }

        return (Angle(.3220856113095655, .45296165693813056),
            Angle(-.45296165693813056, .3220856113095655));
    }
}

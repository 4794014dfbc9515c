using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>VectorScope's luma-specific YUV-to-RGB reference and guide angles.</summary>
internal static class VectorscopeReference
{
    /// <summary>Primary skin-tone guide range used by VectorScope.</summary>
    public const double SkinMinimumDegrees = 125.27665497440547;
    /// <summary>
    /// The skin guide is drawn between the minimum and maximum degree constants.
    /// </summary>
    public const double SkinMaximumDegrees = 128.75467598329860;

    /// <summary>Returns luma coefficients and reciprocal conversion multipliers.</summary>
    public static (double Red, double Blue, double RedCoefficient, double BlueCoefficient) Matrix(
        VideoColorSpace colorSpace) => colorSpace switch
        {
            VideoColorSpace.Rec601 => (.299, .114, 1.402, 1.772),
            VideoColorSpace.Rec2020 => (.2627, .0593, 1.4746, 1.8814),
            _ => (.2126, .0722, 1.5748, 1.8556)
        };

    /// <summary>
    /// Returns luma coefficients scaled to 16.16 fixed-point weights summing exactly to 65536.
    /// </summary>
    public static (int Red, int Green, int Blue) LumaWeights(VideoColorSpace colorSpace) =>
        colorSpace switch
        {
            VideoColorSpace.Rec601 => (19595, 38470, 7471),
            VideoColorSpace.Rec2020 => (17216, 44433, 3887),
            VideoColorSpace.DisplayP3 => (15006, 45334, 5196),
            _ => (13933, 46871, 4732)
        };

    /// <summary>
    /// Returns VectorScope's V/U-consistent UV-plane angle for the standard SMPTE Cb/I or Cr/Q
    /// solid colours without passing through display-referred color transforms.
    /// </summary>
    public static double IqAngle(bool iAxis, VideoColorSpace colorSpace)
    {
        // Fixed I/Q solid-colour chroma pairs; the fourth line derives luma from the BT.601
        // weights no matter which space is passed in.
        var chromaU = iAxis ? .41 : .27;
        var chromaV = iAxis ? -.48 : .74;
        // Solves G from BT.601 luma = 0, giving a zero-luma colour from the two chroma values.
        var luma = -(.299 * chromaU + .114 * chromaV) / .587;
        var (kr, kb, redFactor, blueFactor) = Matrix(colorSpace);
        var value = kr * chromaU + (1 - kr - kb) * luma + kb * chromaV;
        // Atan2 takes the Cr term as y and the Cb term as x, matching the U/V orientation of the
        // other guides.
        return Math.Atan2((chromaU - value) / redFactor,
            (chromaV - value) / blueFactor) * 180 / Math.PI;
    }

    /// <summary>Returns whether skin-guide geometry is applicable.</summary>
    public static bool SupportsSkinGuide(VideoFrame frame) =>
        frame.ColorSpace is VideoColorSpace.Unknown or VideoColorSpace.Rec709 &&
        frame.TransferFunction is VideoTransferFunction.Srgb or VideoTransferFunction.Sdr;
}

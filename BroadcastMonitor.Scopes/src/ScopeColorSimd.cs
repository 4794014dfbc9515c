/*
 * AVX2 helpers for scope colour conversion. V210 unpacks one 10-bit 4:2:2 v210 group of six pixels
 * into luma and clamped RGB using 16.16 multipliers supplied by the caller, and the chroma helpers
 * return blue and red minus a weighted luma, scaled by 65536. IsSupported reports whether the Avx2
 * instructions these methods use are available.
 */
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace BroadcastMonitor.Scopes;

internal static class ScopeColorSimd
{
    public static bool IsSupported => Avx2.IsSupported;

    /// <summary>
    /// The permutes and per-lane shifts take Y0..Y5 from their 10-bit fields and give each pair of
    /// neighbouring pixels the same Cb and Cr; lanes 6 and 7 are not pixels. Chroma is centred by
    /// subtracting 512 and 64 is removed from luma. Adding 32768 before the 16-bit shift rounds to
    /// nearest, so luma 64 with zero chroma gives 0 in each channel, and results are clamped to
    /// 0..1023.
    /// </summary>
    public static void V210(uint w0, uint w1, uint w2, uint w3,
        int yMultiplier, int rCrMultiplier, int gCbMultiplier, int gCrMultiplier, int bCbMultiplier,
        out Vector256<int> luma, out Vector256<int> red, out Vector256<int> green, out Vector256<int> blue)
    {
        var words = Vector256.Create(w0, w1, w2, w3, 0u, 0u, 0u, 0u);
        var mask = Vector256.Create(1023u);
        luma = Vector256.AsInt32(Avx2.ShiftRightLogicalVariable(
            Vector256.AsUInt32(Avx2.PermuteVar8x32(Vector256.AsInt32(words), Vector256.Create(0, 1, 1, 2, 3, 3, 0, 0))),
            Vector256.Create(10u, 0u, 20u, 10u, 0u, 20u, 0u, 0u)) & mask);
        var chromaBlue = Vector256.AsInt32(Avx2.ShiftRightLogicalVariable(
            Vector256.AsUInt32(Avx2.PermuteVar8x32(Vector256.AsInt32(words), Vector256.Create(0, 0, 1, 1, 2, 2, 0, 0))),
            Vector256.Create(0u, 0u, 10u, 10u, 20u, 20u, 0u, 0u)) & mask) - Vector256.Create(512);
        var chromaRed = Vector256.AsInt32(Avx2.ShiftRightLogicalVariable(
            Vector256.AsUInt32(Avx2.PermuteVar8x32(Vector256.AsInt32(words), Vector256.Create(0, 0, 2, 2, 3, 3, 0, 0))),
            Vector256.Create(20u, 20u, 0u, 0u, 10u, 10u, 0u, 0u)) & mask) - Vector256.Create(512);
        var hundred = Avx2.MultiplyLow(luma - Vector256.Create(64), Vector256.Create(yMultiplier)) + Vector256.Create(32768);
        red = Clamp(Avx2.ShiftRightArithmetic(hundred + Avx2.MultiplyLow(chromaRed, Vector256.Create(rCrMultiplier)), 16));
        green = Clamp(Avx2.ShiftRightArithmetic(hundred + Avx2.MultiplyLow(chromaBlue, Vector256.Create(gCbMultiplier)) + Avx2.MultiplyLow(chromaRed, Vector256.Create(gCrMultiplier)), 16));
        blue = Clamp(Avx2.ShiftRightArithmetic(hundred + Avx2.MultiplyLow(chromaBlue, Vector256.Create(bCbMultiplier)), 16));
    }

    private static Vector256<int> Clamp(Vector256<int> value) => Avx2.Min(Avx2.Max(value, Vector256<int>.Zero), Vector256.Create(1023));

    /// <summary>
    /// Reads byte 0 of each packed value as blue, byte 1 as green and byte 2 as red, and ignores
    /// the fourth byte.
    /// </summary>
    public static void BgraChroma(Vector256<uint> packed, out Vector256<int> blueMinusLuma, out Vector256<int> redMinusLuma)
    {
        var mask = Vector256.Create(255u);
        var blue = packed & mask;
        var green = Avx2.ShiftRightLogical(packed, 8) & mask;
        var red = Avx2.ShiftRightLogical(packed, 16) & mask;
        RgbChroma(Vector256.AsInt32(red), Vector256.AsInt32(green), Vector256.AsInt32(blue), 13933, 46871, 4732, out blueMinusLuma, out redMinusLuma);
    }

    /// <summary>
    /// Each output is a component shifted left by 16 minus the weighted sum. With weights totalling
    /// 65536, as BgraChroma passes, any grey input gives 0 for both outputs.
    /// </summary>
    public static void RgbChroma(
        Vector256<int> r, Vector256<int> g, Vector256<int> b,
        int rw, int gw, int bw,
        out Vector256<int> blueMinusLuma, out Vector256<int> redMinusLuma)
    {
        var lumaCode = Avx2.MultiplyLow(r, Vector256.Create(rw)) + Avx2.MultiplyLow(g, Vector256.Create(gw)) + Avx2.MultiplyLow(b, Vector256.Create(bw));
        blueMinusLuma = Vector256.AsInt32(Avx2.ShiftLeftLogical(b, 16)) - lumaCode;
        redMinusLuma = Vector256.AsInt32(Avx2.ShiftLeftLogical(r, 16)) - lumaCode;
    }
}

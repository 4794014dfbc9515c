/*
 * Projects an RGB triple onto a circular dial in fixed point. TryProject turns the colour into a
 * hue phase (a 40-bit fraction of a turn) and a delta/max saturation, reads sine and cosine from
 * an interpolated table, and scales them by the radius and magnification fixed at construction.
 * Constructor flags choose the quarter-wave or full sine table, reciprocal or hardware division,
 * cached tolerances and the wide multiply. A false result means unusable geometry or a coordinate
 * too near a rounding boundary.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal sealed class NativeFixedHsv
{
    private const int Bits = 40, IndexBits = 18, FractionBits = 22;
    /// <summary>
    /// One is both a full turn of phase and the amplitude 1.0 of the sine tables; Quarter (2^38) is
    /// a quarter turn.
    /// </summary>
    private const long One = 1L << Bits, Mask = One - 1, Quarter = One >> 2;
    private readonly long[] sines;
    private readonly long[]? tolerances;
    private readonly ulong[]? reciprocals;
    private readonly long geometryFixed;
    private readonly double geometry;
    private readonly bool usable, quarter, wide;

    internal int Radius { get; }
    internal double Magnification { get; }

    internal NativeFixedHsv(int radius, double magnification, bool quarter, bool cachedGuard, bool reciprocal, bool wide = false)
    {
        Radius = radius;
        Magnification = magnification;
        this.quarter = quarter;
        this.wide = wide;
        geometry = 2.0 * radius * magnification * 0x10000;
        // Geometry that is NaN, infinite, negative or at least 1e9 makes TryProject always return
        // false; the bound also keeps geometry × 2^24 within a long.
        usable = double.IsFinite(geometry) && geometry >= 0 && geometry < 1e9;
        geometryFixed = usable ? (long)Math.Round(geometry * 0x1000000) : 0;
        sines = usable ? (quarter ? QuarterSines.Value : NativeFixedVectorscope.FullSineTable) : null!;
        reciprocals = usable && reciprocal ? Reciprocals.Value : null;
        if (usable && cachedGuard)
        {
            // Indexed by delta, so delta must stay below 65536; entry 0 is never read because grey
            // returns before the lookup.
            tolerances = new long[65536];
            for (int delta = 1; delta < tolerances.Length; ++delta) tolerances[delta] = Tolerance(delta);
        }
    }

    internal bool TryProject(int r, int g, int b, out long x, out long y)
    {
        x = y = 0;
        if (!usable) return false;
        int max = Math.Max(r, Math.Max(g, b));
        int delta = max - Math.Min(r, Math.Min(g, b));
        // Grey inputs, black included, land at the centre and return before any division by delta
        // or max.
        if (delta == 0) return true;
        // Hue counts in sextants of delta and ends in [0, 6·delta): pure green (0,255,0) gives 510
        // of 1530, a phase of one third of a turn.
        int hue = max == r ? g - b : max == g ? 2 * delta + b - r : 4 * delta + r - g;
        if (hue < 0) hue += 6 * delta;
        // Dividing by delta first and then by 6 gives the same floor as dividing by 6·delta at
        // once.
        long phase = (long)(reciprocals is null
            ? (ulong)(((long)hue << Bits) / (6L * delta))
            : Divide((ulong)hue << Bits, delta) / 6UL);
        long saturation = (long)(reciprocals is null
            ? (ulong)(((long)delta << 39) / max)
            : Divide((ulong)delta << 39, max));
        // Mirrors and rotates the hue so red (phase 0) sits at a quarter turn; x then takes the
        // sine of the hue angle and y its cosine, putting red at x 0 with positive y.
        long dialPhase = (Quarter - phase) & Mask;
        long sin, cos;
        if (quarter) SinCosQuarter(dialPhase, out sin, out cos);
        else
        {
            sin = SinFull(dialPhase);
            cos = SinFull((dialPhase + Quarter) & Mask);
        }
        // With MultiplyWide, these products and the shifts below yield x and y in 16.16 fixed
        // point of radius × magnification × delta/max times that sine or cosine.
        long sinFraction = Multiply(cos, saturation) >> 8;
        long cosFraction = Multiply(sin, saturation) >> 8;
        long tolerance = tolerances is null ? Tolerance(delta) : tolerances[delta];
        if (tolerance < 0) return false;
        return Round(Multiply(sinFraction, geometryFixed), tolerance, out x)
            && Round(Multiply(cosFraction, geometryFixed), tolerance, out y);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private long Multiply(long left, long right) => wide ? MultiplyWide(left, right) : NativeFixedVectorscope.MultiplyShift32(left, right);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static long MultiplyWide(long left, long right) =>
        (Math.BigMul(left, right, out long low) << 32) | (long)((ulong)low >> 32);

    private long Tolerance(int delta)
    {
        // Error bound in units of the rounded coordinate; a bound of a quarter or more returns -1,
        // which makes TryProject fail.
        double propagated = geometry * (1e-10 + 1e-9 / delta) + 1e-4;
        return propagated < 0.25 ? (long)Math.Ceiling(propagated * 4294967296.0) : -1;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private ulong Divide(ulong numerator, int denominator) => Divide(numerator, denominator, reciprocals!);

    internal static ulong Divide(ulong numerator, int denominator, ulong[] table)
    {
        // Since table[d] is floor((2^64-1)/d), the high half of n × table[d] can fall short of
        // n/d; the next line adds one when the remainder still reaches d.
        ulong estimate = Math.BigMul(numerator, table[denominator], out _);
        return estimate + ((numerator - estimate * (uint)denominator) >= (uint)denominator ? (ulong)1 : 0);
    }

    // Exposes the reciprocal table used by the accelerated projector.
    internal static ulong[] ReciprocalTable => Reciprocals.Value;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private long Interpolate(long phase)
    {
        int index = (int)(phase >> FractionBits);
        long fraction = phase & ((1L << FractionBits) - 1);
        return sines[index] + ((sines[index + 1] - sines[index]) * fraction >> FractionBits);
    }

    private long SinFull(long phase)
    {
        return Interpolate(phase);
    }

    private void SinCosQuarter(long phase, out long sine, out long cosine)
    {
        // The top two bits pick the quadrant; the masks swap sine and cosine in odd quadrants and
        // negate without branches, since (m ^ s) - s negates m when s is -1.
        int quadrant = (int)(phase >> (Bits - 2));
        long offset = phase & (Quarter - 1);
        long cosValue = Interpolate(offset), sineValue = Interpolate(Quarter - offset);
        long swapMask = -(long)(quadrant & 1);
        long sineMagnitude = (cosValue & ~swapMask) | (sineValue & swapMask);
        long cosineMagnitude = (sineValue & ~swapMask) | (cosValue & swapMask);
        long signMask = -(long)(quadrant >> 1);
        long cosineSignMask = -(long)(((quadrant + 1) >> 1) & 1);
        sine = (sineMagnitude ^ signMask) - signMask;
        cosine = (cosineMagnitude ^ cosineSignMask) - cosineSignMask;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool Round(long value, long tolerance, out long rounded)
    {
        rounded = 0;
        uint low = (uint)value, threshold = (uint)tolerance;
        // Unsigned wraparound makes this single compare true when the low 32 bits lie within
        // tolerance of exactly one half, where the rounding direction cannot be trusted; tolerance
        // 1000 with low 0x80000100 fails.
        if (low - (0x80000000u - threshold) <= threshold * 2u) return false;
        // Adding 2^31 before the 32-bit shift rounds half up.
        rounded = (value + 0x80000000L) >> 32;
        return true;
    }

    private static readonly Lazy<long[]> QuarterSines = new(() =>
    {
        // Two extra entries let Interpolate read index + 1 at offset Quarter, whose index is 2^16;
        // both final entries hold One.
        long[] table = new long[(1 << 16) + 2];
        for (int i = 0; i < table.Length - 1; ++i)
            table[i] = (long)Math.Round(Math.Sin(i * (Math.PI / 2 / (1 << 16))) * One);
        table[^1] = One;
        return table;
    });

    private static readonly Lazy<ulong[]> Reciprocals = new(() =>
    {
        ulong[] table = new ulong[65536];
        // Entry 0 stays zero; it is never used because delta and max are positive once grey has
        // returned.
        for (int i = 1; i < table.Length; ++i) table[i] = ulong.MaxValue / (uint)i;
        return table;
    });
}

/*
 * Projects integer RGB samples onto vectorscope coordinates in fixed point, and accumulates
 * coordinates into packed density planes. NativeFixedVectorscope has two modes. The opponent mode
 * is a linear mix of channel differences. The HSV mode turns hue and saturation into a cosine/sine
 * pair through an interpolated sine table. Each projection returns false when its result sits too
 * close to a rounding tie for its error bound. NativeHsvDensityLayout stores only the cells near
 * the center, bilinearly splats 16.16 positions into a packed array, and Merge sums several such
 * arrays into one dense square.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Numerics;

namespace BroadcastMonitor.Scopes;

internal readonly struct NativeFixedVectorscope
{
    /// <summary>
    /// A full turn of phase is One = 2^40; the top 18 bits index the sine table and the remaining
    /// 22 bits interpolate between neighbouring entries.
    /// </summary>
    private const int PhaseBits = 40, TableBits = 18, FractionBits = PhaseBits - TableBits;
    private const long One = 1L << PhaseBits, PhaseMask = One - 1, CoefficientScale = 1L << 24;

    internal static long[] FullSineTable => Sines.Value;

    /// <summary>False for the default value, which was never given a geometry.</summary>
    internal bool HasKernel => usable;

    /// <summary>
    /// usable is false for geometries that are non-finite, negative or at least 1e9, and for the
    /// default struct; every projection then returns false with zero outputs.
    /// </summary>
    private readonly bool opponent, usable;
    /// <summary>
    /// horizontal and vertical are axis coefficients with 24 fractional bits; the *Tolerance24
    /// fields bound, in the same units, how far a product built from those rounded coefficients can
    /// stray from the exact one.
    /// </summary>
    private readonly long horizontal, vertical, geometryFixed,
        opponentTolerance, horizontalTolerance24, verticalTolerance24;
    private readonly double geometry;
    /// <summary>
    /// Only HSV mode holds the sine table; it stays null in opponent mode and when the geometry is
    /// unusable.
    /// </summary>
    private readonly long[] sines;

    internal NativeFixedVectorscope(bool opponent, int radius, double magnification)
    {
        this.opponent = opponent;
        geometry = 2d * radius * magnification * 65_536d;
        usable = double.IsFinite(geometry) && geometry >= 0 && geometry < 1_000_000_000;
        horizontal = usable ? (long)Math.Round(geometry * Math.Sqrt(3d) / 262_140d * CoefficientScale) : 0;
        vertical = usable ? (long)Math.Round(geometry / 262_140d * CoefficientScale) : 0;
        geometryFixed = usable ? (long)Math.Round(geometry * CoefficientScale) : 0;
        double errorInCoefficientTicks = geometry * 0.00000000000001 + 0.000001;
        // The coefficient's rounding error is multiplied by the largest difference this tolerance
        // covers (65 535 here, 131 070 for 2r − g − b below), a small margin is added, and the
        // result is scaled to 24 fractional bits and rounded up.
        horizontalTolerance24 = usable ? (long)Math.Ceiling((65_535 * Math.Abs(geometry * Math.Sqrt(3d) / 262_140d - horizontal / (double)CoefficientScale) + errorInCoefficientTicks) * CoefficientScale) : 0;
        verticalTolerance24 = usable ? (long)Math.Ceiling((131_070 * Math.Abs(geometry / 262_140d - vertical / (double)CoefficientScale) + errorInCoefficientTicks) * CoefficientScale) : 0;
        opponentTolerance = usable ? (long)Math.Ceiling((0.015625 + geometry * 0.00000000000001) * (1L << 32)) : 0;
        sines = usable && !opponent ? Sines.Value : null;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal bool TryProject(int r, int g, int b, out long x, out long y)
        => opponent ? TryOpponent(r, g, b, out x, out y) : TryHsv(r, g, b, out x, out y);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private bool TryOpponent(int r, int g, int b, out long x, out long y)
    {
        x = y = 0;
        if (!usable) return false;
        // Gray pixels have both differences zero and land exactly on the origin, so no tie test is
        // needed.
        if (r == g && g == b) return true;
        // The coefficients carry 24 fractional bits, so shifting the product left by 8 gives the
        // 32 fractional bits Round expects.
        return Round((long)(g - b) * horizontal << 8, opponentTolerance, out x)
            && Round((long)(2 * r - g - b) * vertical << 8, opponentTolerance, out y);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal bool TryOpponentTight(int r, int g, int b, out long x, out long y)
    {
        x = y = 0;
        if (!usable) return false;
        if (r == g && g == b) return true;
        return RoundOpponentAxis(g - b, true, out x)
            && RoundOpponentAxis(2 * r - g - b, false, out y);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal bool RoundOpponentAxis(int difference, bool xAxis, out long coordinate)
    {
        coordinate = 0; if (!usable) return false;
        long fixedProduct = (long)difference * (xAxis ? horizontal : vertical);
        uint tolerance = (uint)(xAxis ? horizontalTolerance24 : verticalTolerance24);
        // The low 24 bits are the fraction; the unsigned subtraction wraps for fractions below
        // half − tolerance, so one compare rejects exactly the band [half − tolerance, half +
        // tolerance].
        uint distanceFromTie = (uint)fixedProduct & 0xffffff;
        if (distanceFromTie - (0x80_0000 - tolerance) <= tolerance * 2) return false;
        // Adding one half and shifting arithmetically rounds to nearest for negative products too;
        // exact ties never get here because the band above contains them.
        coordinate = (fixedProduct + 0x80_0000) >> 24;
        return true;
    }

    private bool TryHsv(int r, int g, int b, out long x, out long y)
    {
        x = y = 0; if (!usable) return false;
        int maximum = Math.Max(r, Math.Max(g, b)), delta = maximum - Math.Min(r, Math.Min(g, b));
        if (delta == 0) return true;
        // sector is the hue numerator where a full turn is 6·delta: red counts g − b from 0, green
        // adds 2·delta, blue 4·delta; r is tested first, then g, so tied maxima take the earlier
        // channel, and negative values wrap by 6·delta.
        int sector = maximum == r ? g - b : maximum == g ? 2 * delta + b - r : 4 * delta + r - g;
        if (sector < 0) sector += 6 * delta;
        // hue is the turn fraction with 40 bits, and phase is a quarter turn minus hue, masked
        // into [0, One). Example: (10, 0, 0) gives sector 0, hue 0, phase One/4.
        long hue = ((long)sector << PhaseBits) / (6 * delta);
        long phase = (One / 4 - hue) & PhaseMask;
        // Saturation is stored with 39 bits, i.e. half the saturation in 40-bit units; for (10, 0,
        // 0) it is 2^39.
        long magnitude = ((long)delta << (PhaseBits - 1)) / maximum;
        // Sin of phase plus a quarter turn is cos(phase); with the shifts by 32 and 8 this keeps
        // 40 fractional bits, and the later product with geometryFixed (24 bits) shifted by 32
        // gives the 32-bit fraction Round takes. For (10, 0, 0) this yields x ≈ 0 and y ≈ geometry
        // / 2.
        long inPhase = MultiplyShift32(Sin((phase + One / 4) & PhaseMask), magnitude) >> 8;
        long qn = MultiplyShift32(Sin(phase), magnitude) >> 8;
        // The allowed error grows with geometry and shrinks with delta; at a quarter unit or more
        // the pixel is refused, otherwise it is converted to 2^32 units.
        double errorTicks = geometry * (0.0000000001 + 0.000000001 / delta) + 0.0001;
        if (errorTicks >= 0.25) return false;
        long tolerance = (long)Math.Ceiling(errorTicks * (1 << 20) * (1 << 12));
        return Round(MultiplyShift32(inPhase, geometryFixed), tolerance, out x)
            && Round(MultiplyShift32(qn, geometryFixed), tolerance, out y);
    }

    /// <summary>
    /// Returns floor(left·right / 2^32) without a 128-bit type, as long as the result fits: signed
    /// high half of left times right, plus low half of left times the high half of right, plus the
    /// carry from low times low.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static long MultiplyShift32(long left, long right)
        => (left >> 32) * right + (uint)left * (right >> 32)
            + (long)((ulong)((long)(uint)left * (long)(uint)right) >> 32);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private long Sin(long phase)
    {
        // index + 1 stays in range even at the last index because the table has 2^18 + 1 entries;
        // phase must already be masked into [0, One).
        int index = (int)(phase >> FractionBits); long fraction = phase & ((1L << FractionBits) - 1);
        return sines[index] + ((sines[index + 1] - sines[index]) * fraction >> FractionBits);
    }

    /// <summary>
    /// Refuses values whose 32-bit fraction lies within tolerance of one half, so exact ties always
    /// return false. Example: whole 5, fraction 0x9000_0000, tolerance 2^20 gives distance
    /// 0x1000_0000, so rounded is 6.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool Round(long fixed32, long tolerance, out long rounded)
    {
        rounded = 0; long whole = fixed32 >> 32; uint fraction = (uint)fixed32;
        if ((ulong)Math.Abs((long)fraction - (1L << 31)) <= (ulong)tolerance) return false;
        rounded = whole + (fraction > (1L << 31) || ((fraction == (1L << 31)) && (whole & 1) != 0) ? 1 : 0);
        return true;
    }

    /// <summary>
    /// One full turn sampled at 2^18 + 1 points and scaled by 2^40; the final entry repeats the
    /// start of the cycle so interpolation at the top index has a right neighbour.
    /// </summary>
    private static readonly Lazy<long[]> Sines = new(() =>
    {
        long[] values = new long[(1 << TableBits) + 1];
        for (int i = 0; i < values.Length; i++)
        {
            values[i] = (long)Math.Round(Math.Sin(i * (2d * Math.PI / (1 << TableBits))) * (1L << 40));
        }
        return values;
    });
}

internal sealed class NativeHsvDensityLayout
{
    /// <summary>
    /// For row y the packed cell of column x is rowBases[y] + x, since rowBases[y] = offsets[y] −
    /// starts[y]; rows beyond the support keep length 0.
    /// </summary>
    private readonly int[] starts, lengths, offsets, rowBases;

    internal int Size { get; }
    internal int Center { get; }
    internal int Radius { get; }
    internal double Magnification { get; }
    internal int CellCount { get; }

    private NativeHsvDensityLayout(int size, int center, int radius, double magnification, int support)
    {
        Size = size; Center = center; Radius = radius; Magnification = magnification;
        starts = new int[size]; lengths = new int[size]; offsets = new int[size]; rowBases = new int[size];
        int total = 0;
        for (int y = 0; y < size; y++)
        {
            int distance = y - center;
            if (Math.Abs(distance) <= support)
            {
                // The half-width is the disc chord rounded up plus one column, so a bilinear splat
                // still has its right neighbour; it is then clamped to the image.
                int half = (int)Math.Ceiling(Math.Sqrt((double)support * support - (double)distance * distance)) + 1;
                starts[y] = Math.Max(0, center - half);
                lengths[y] = Math.Min(size - 1, center + half) - starts[y] + 1;
                offsets[y] = total; rowBases[y] = total - starts[y]; total = checked(total + lengths[y]);
            }
        }
        CellCount = total;
    }

    internal static NativeHsvDensityLayout? Create(int size, int center, int radius, double magnification)
    {
        double extent = radius * magnification;
        // The extent plus a 4-pixel margin must fit on both sides of center, else null. Example:
        // radius 100, magnification 1, center 128, size 256 gives 104 < 128 and 232 < 256, so
        // support is 103.
        if (!double.IsFinite(extent) || extent < 0 || extent + 4 >= center || center + extent + 4 >= size) return null;
        return new NativeHsvDensityLayout(size, center, radius, magnification, (int)Math.Ceiling(extent) + 3);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void Add(long[] density, long x16, long y16)
    {
        // x16 and y16 are 16.16 positions; only the top 8 fractional bits feed the weights, which
        // sum to 65 536. Example: xf 64, yf 128 give 24 576, 8 192, 24 576 and 8 192 to the four
        // cells.
        int left = (int)(x16 >> 16), top = (int)(y16 >> 16);
        int index = rowBases[top] + left, lower = rowBases[top + 1] + left;
        int xf = (int)(x16 >> 8) & 255, yf = (int)(y16 >> 8) & 255;
        // A position exactly on the grid touches only its own cell.
        if ((xf | yf) == 0) { density[index] += 65_536; return; }
        int product = xf * yf, xOnly = xf << 8, yOnly = yf << 8;
        density[index] += 65_536 - xOnly - yOnly + product;
        density[index + 1] += xOnly - product;
        density[lower] += yOnly - product;
        density[lower + 1] += product;
    }

    internal void Merge(long[][] workers, long[] output)
    {
        if (output.Length < (long)Size * Size
            || workers.Any(worker => worker.Length < CellCount))
            throw new ArgumentException("Packed HSV planes do not cover their layout.");
        // Cells outside every row's span are never written by the loop, so the whole output is
        // cleared first.
        Array.Clear(output);
        Parallel.For(0, Size, ScopeParallel.Options, y =>
        {
            int length = lengths[y], sourceStart = offsets[y], destinationStart = y * Size + starts[y], column = 0;
            // With AVX2, four longs per step are summed across workers; the scalar loop handles
            // the remainder, or the whole row without AVX2.
            if (Avx2.IsSupported)
            {
                Vector256<long> sum;
                for (; column <= length - 4; column += 4)
                {
                    sum = Vector256<long>.Zero;
                    foreach (long[] worker in workers)
                        sum += Vector256.LoadUnsafe(in worker[0], (nuint)(sourceStart + column));
                    Vector256.StoreUnsafe(sum, ref output[0], (nuint)(destinationStart + column));
                }
            }
            for (; column < length; column++)
            {
                long sum = 0;
                foreach (long[] worker in workers) sum += worker[sourceStart + column];
                output[destinationStart + column] = sum;
            }
        });
    }
}

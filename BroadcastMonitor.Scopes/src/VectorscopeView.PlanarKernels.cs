/*
 * Projects rows of 16-bit little-endian planar RGB samples onto a square vectorscope density grid
 * in 16.16 fixed point, using either a hue/saturation (HSV) mapping or an opponent-colour mapping,
 * and chooses the kernel and worker count for that work. Each row routine reads two bytes per
 * sample and tries a fast projection from a Native* projector. Any lane the projector flags as
 * invalid is redone with the exact VectorscopeHsv or VectorscopeOpponent projection. Every sample
 * is then deposited at center plus x and center minus y. The SIMD routines fall back from
 * eight-wide, to four-wide fused, to the polynomial path when AVX2 or polynomial SIMD support is
 * absent. The platform-compatibility warning CA1416 is disabled for this file, which calls x86
 * intrinsics.
 */
#pragma warning disable CA1416
using System.Buffers.Binary;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal sealed partial class VectorscopeView : RealtimeScopeView, IScopeControls, IColorInspectorScope, IChannelInspection, IScopePaneOverlay, IScopeWhiteBalanceRequest
{
    /// <summary>
    /// Processes eight samples per step: PrepareEight turns the three 8-sample loads into
    /// per-sample inputs, and each half of four goes through TryProjectRatios. Without AVX2 the
    /// whole row goes to AccumulateHsvFusedRow with the divide kernel. Any pixels left over after
    /// the last full group of eight are handed to that same routine.
    /// </summary>
    private static void AccumulateHsvEightRow(
        ReadOnlySpan<byte> red,
        ReadOnlySpan<byte> green,
        ReadOnlySpan<byte> blue,
        long[] density,
        int width,
        int size,
        int center,
        int radius,
        double magnification)
    {
        // Reads 16 bytes, which is eight consecutive 16-bit samples, starting at sample y as two
        // little-endian 64-bit halves. It therefore needs y * 2 + 16 bytes available in the plane.
        static Vector128<ushort> Load(ReadOnlySpan<byte> plane, int y)
        {
            var offset = y * 2;
            return Vector128.AsUInt16(Vector128.Create(
                BinaryPrimitives.ReadUInt64LittleEndian(plane.Slice(offset)),
                BinaryPrimitives.ReadUInt64LittleEndian(plane.Slice(offset + 8))));
        }
        if (!Avx2.IsSupported)
        {
            AccumulateHsvFusedRow(red, green, blue, density, width, size, center, radius, magnification, PlanarVectorKernel.HsvFusedDivide);
            return;
        }
        var projection = new NativeHsvFusedProjection(radius, magnification, false, double.NaN, false);
        // The grid center is moved into 16.16 fixed point. For example, center 256 gives
        // 16,777,216.
        var centerFixed = (long)center << 16;
        var extent = radius * magnification * 65536.0;
        // interior is true only when a full projected extent on either side of the center, plus
        // one, stays between zero and the last-but-one cell and the array holds size × size cells.
        // For example, size 512, center 256, radius 200 and magnification 1 give extent
        // 13,107,200, which fits, while magnification 1.5 gives 19,660,800, which would go below
        // zero.
        var interior = double.IsFinite(extent) && extent >= 0
            && centerFixed - Math.Ceiling(extent) - 1 >= 0
            && centerFixed + Math.Ceiling(extent) + 1 < (long)(size - 1) << 16
            && density.Length >= (long)size * size;
        var x = 0;
        for (; x + 8 <= width; x += 8)
        {
            NativeHsvFusedProjection.PrepareEight(
                Load(red, x),
                Load(green, x),
                Load(blue, x),
                out var rn,
                out var gn,
                out var hn);
            // Each 8-sample vector is split into a lower and an upper group of four, because the
            // double-precision projection works on four lanes at a time.
            for (var half = 0; half < 2; half++)
            {
                var r = half == 0 ? rn.GetLower() : rn.GetUpper();
                var g = half == 0 ? gn.GetLower() : gn.GetUpper();
                var h = half == 0 ? hn.GetLower() : hn.GetUpper();
                // The returned mask has bit n set when lane n could not be projected by the fast
                // path. A value of zero means all four lanes are usable.
                var invalid = projection.TryProjectRatios(
                    Avx.ConvertToVector256Double(r),
                    Avx.ConvertToVector256Double(g),
                    Avx.ConvertToVector256Double(h),
                    out var xx,
                    out var yy);
                // The unrolled AddInterior deposits are used only when every lane is valid and the
                // whole extent fits. Otherwise the per-lane path below runs.
                if (invalid == 0 && interior)
                {
                    VectorscopeDensity.AddInterior(
                        density,
                        size,
                        centerFixed + (long)xx.GetElement(0),
                        centerFixed - (long)yy.GetElement(0));
                    VectorscopeDensity.AddInterior(
                        density,
                        size,
                        centerFixed + (long)xx.GetElement(1),
                        centerFixed - (long)yy.GetElement(1));
                    VectorscopeDensity.AddInterior(
                        density,
                        size,
                        centerFixed + (long)xx.GetElement(2),
                        centerFixed - (long)yy.GetElement(2));
                    VectorscopeDensity.AddInterior(
                        density,
                        size,
                        centerFixed + (long)xx.GetElement(3),
                        centerFixed - (long)yy.GetElement(3));
                    continue;
                }
                // Lanes are deposited one by one through the general Add. Invalid lanes are first
                // replaced with the exact projection.
                for (var lane = 0; lane < 4; lane++)
                {
                    var outX = (long)xx.GetElement(lane);
                    var outY = (long)yy.GetElement(lane);
                    if ((invalid & (1 << lane)) != 0)
                    {
                        // This is the byte offset of the sample in the plane. For x = 8, half 1
                        // and lane 2 it is pixel 14, which is byte 28.
                        var index = ((x + half * 4 + lane) * 2);
                        var (exactX, exactY) = VectorscopeHsv.Project(
                            BinaryPrimitives.ReadUInt16LittleEndian(red.Slice(index)) / 65535.0,
                            BinaryPrimitives.ReadUInt16LittleEndian(green.Slice(index)) / 65535.0,
                            BinaryPrimitives.ReadUInt16LittleEndian(blue.Slice(index)) / 65535.0);
                        // The exact result is scaled by 2 × radius × magnification and by 65536
                        // into the same fixed-point units as the fast path, then rounded.
                        outX = (long)Math.Round(exactX * 2 * radius * magnification * 65536.0);
                        outY = (long)Math.Round(exactY * 2 * radius * magnification * 65536.0);
                    }
                    // y is subtracted, so a positive projected y lands above the center on the
                    // scope.
                    VectorscopeDensity.Add(density, size, centerFixed + outX, centerFixed - outY);
                }
            }
        }
        // The remaining width - x pixels are passed with spans sliced at their byte offset, so the
        // callee counts them from zero.
        if (x < width)
            AccumulateHsvFusedRow(red.Slice(x * 2), green.Slice(x * 2), blue.Slice(x * 2), density, width - x, size, center, radius, magnification, PlanarVectorKernel.HsvFusedDivide);
    }

    /// <summary>
    /// Estimates one shared hue offset for a row. It samples four evenly spread pixels and measures
    /// how far each one's hue lies from the nearest quarter turn, in radians within ±π/4. It
    /// returns NaN when fewer than two samples are saturated enough, or when any two of them
    /// disagree by more than 0.005.
    /// </summary>
    private static double HsvHueAnchor(
        ReadOnlySpan<byte> red,
        ReadOnlySpan<byte> green,
        ReadOnlySpan<byte> blue,
        int width)
    {
        if (width < 1)
            return double.NaN;
        var anchor = double.NaN;
        var count = 0;
        for (var sample = 0; sample < 4; sample++)
        {
            // The sample positions are (width - 1) × sample / 3, using integer division and then
            // converted to bytes. For width 10 these are pixels 0, 3, 6 and 9.
            var x = (width - 1) * sample / 3 * 2;
            var r = BinaryPrimitives.ReadUInt16LittleEndian(red.Slice(x));
            var g = BinaryPrimitives.ReadUInt16LittleEndian(green.Slice(x));
            var b = BinaryPrimitives.ReadUInt16LittleEndian(blue.Slice(x));
            var max = Math.Max(r, Math.Max(g, b));
            var chroma = max - Math.Min(r, Math.Min(g, b));
            // Samples whose chroma is below 64, out of a 0–65535 range, are skipped because their
            // hue is ill-defined. They do not count toward the two samples required.
            if (chroma < 64)
                continue;
            // Hue is measured in units where one full turn equals 6 × chroma, and red wins ties
            // for the maximum. The result is wrapped into the range 0 to 6 × chroma.
            var hue = max == r ? g - b : max == g ? 2 * chroma + b - r : 4 * chroma + r - g;
            if (hue < 0)
                hue += 6 * chroma;
            // hue / (1.5 × chroma) counts quarter turns, from 0 up to 4. For pure red this gives
            // wrapped = 1, and for pure yellow (r = g = max) it gives wrapped ≈ 0.333.
            var wrapped = 1 - hue / (1.5 * chroma);
            // The distance to the nearest whole quarter turn is converted to radians. Yellow gives
            // 0.333 × π/2 ≈ 0.524, and red gives 0.
            var low = (wrapped - Math.Round(wrapped)) * (Math.PI / 2);
            // The first saturated sample sets the anchor. Later samples must match it within
            // 0.005.
            if (count == 0)
                anchor = low;
            else if (Math.Abs(low - anchor) > 0.005)
                return double.NaN;
            count++;
        }
        return count < 2 ? double.NaN : anchor;
    }

    /// <summary>
    /// Projects four samples per step with TryProjectFour. The kernel selects the projector
    /// options: a lookup flag, a hue anchor for the narrow kernels, a tight flag, and pair deposits
    /// for HsvFusedPairs. When a layout is given, every sample goes through layout.Add instead of
    /// the size-based deposits, and interior is not consulted. Pixels after the last full group of
    /// four are always projected with ProjectHsvSampleDirect.
    /// </summary>
    private static void AccumulateHsvFusedRow(
        ReadOnlySpan<byte> red,
        ReadOnlySpan<byte> green,
        ReadOnlySpan<byte> blue,
        long[] density,
        int width,
        int size,
        int center,
        int radius,
        double magnification,
        PlanarVectorKernel kernel,
        NativeHsvDensityLayout? layout = null)
    {
        // Reads four 16-bit samples from 8 bytes and zero-extends them to 32 bits. It then
        // converts them to doubles, so the values stay between 0 and 65535.
        static Vector256<double> Load(ReadOnlySpan<byte> plane, int x) =>
            Avx.ConvertToVector256Double(Sse41.ConvertToVector128Int32(Vector128.AsUInt16(Vector128.CreateScalar(BinaryPrimitives.ReadUInt64LittleEndian(plane.Slice(x * 2))))));
        // Without polynomial SIMD support the row is routed to the polynomial routine with the
        // plain HsvPolynomial kernel. That routine then processes every pixel through its scalar
        // loop.
        if (!NativeHsvPolynomial.IsSimdSupported)
        {
            AccumulateHsvPolynomialRow(red, green, blue, density, width, size, center, radius, magnification, PlanarVectorKernel.HsvPolynomial);
            return;
        }
        // A hue anchor is computed only for the two narrow kernels. HsvHueAnchor scans the row
        // first, and a NaN anchor is passed for all other kernels.
        var projection = new NativeHsvFusedProjection(
            radius,
            magnification,
            kernel == PlanarVectorKernel.HsvFusedLookup,
            kernel == PlanarVectorKernel.HsvFusedNarrow || kernel == PlanarVectorKernel.HsvFusedPackedNarrow ? HsvHueAnchor(red, green, blue, width) : double.NaN,
            kernel == PlanarVectorKernel.HsvFusedTight);
        var centerFixed = (long)center << 16;
        var extent = radius * magnification * 65536.0;
        var interior = double.IsFinite(extent) && extent >= 0
            && centerFixed - Math.Ceiling(extent) - 1 >= 0
            && centerFixed + Math.Ceiling(extent) + 1 < (long)(size - 1) << 16
            && density.Length >= (long)size * size;
        var paired = kernel == PlanarVectorKernel.HsvFusedPairs;
        var x = 0;
        for (; x + 4 <= width; x += 4)
        {
            var invalid = projection.TryProjectFour(Load(red, x), Load(green, x), Load(blue, x), out var xx, out var yy);
            // The layout path overrides the all-valid and interior fast paths, and the four lanes
            // are always deposited one at a time.
            if (layout is not null)
            {
                for (var lane = 0; lane < 4; lane++)
                {
                    var outX = (long)xx.GetElement(lane);
                    var outY = (long)yy.GetElement(lane);
                    if ((invalid & (1 << lane)) != 0)
                        ProjectHsvSampleDirect(red, green, blue, x + lane, radius, magnification, out outX, out outY);
                    layout.Add(density, centerFixed + outX, centerFixed - outY);
                }
            }
            else if (invalid == 0 && interior)
            {
                // AddInteriorPairs replaces AddInterior only for the HsvFusedPairs kernel. Both
                // are used only when all four lanes are valid and the extent fits.
                if (paired)
                {
                    VectorscopeDensity.AddInteriorPairs(density, size, centerFixed + (long)xx.GetElement(0), centerFixed - (long)yy.GetElement(0));
                    VectorscopeDensity.AddInteriorPairs(density, size, centerFixed + (long)xx.GetElement(1), centerFixed - (long)yy.GetElement(1));
                    VectorscopeDensity.AddInteriorPairs(density, size, centerFixed + (long)xx.GetElement(2), centerFixed - (long)yy.GetElement(2));
                    VectorscopeDensity.AddInteriorPairs(density, size, centerFixed + (long)xx.GetElement(3), centerFixed - (long)yy.GetElement(3));
                }
                else
                {
                    VectorscopeDensity.AddInterior(density, size, centerFixed + (long)xx.GetElement(0), centerFixed - (long)yy.GetElement(0));
                    VectorscopeDensity.AddInterior(density, size, centerFixed + (long)xx.GetElement(1), centerFixed - (long)yy.GetElement(1));
                    VectorscopeDensity.AddInterior(density, size, centerFixed + (long)xx.GetElement(2), centerFixed - (long)yy.GetElement(2));
                    VectorscopeDensity.AddInterior(density, size, centerFixed + (long)xx.GetElement(3), centerFixed - (long)yy.GetElement(3));
                }
                continue;
            }
            else
            {
                // This is the mixed or edge case: invalid lanes are recomputed directly, and each
                // lane goes through the general Add.
                for (var lane = 0; lane < 4; lane++)
                {
                    var outX = (long)xx.GetElement(lane);
                    var outY = (long)yy.GetElement(lane);
                    if ((invalid & (1 << lane)) != 0)
                    {
                        ProjectHsvSampleDirect(red, green, blue, x + lane, radius, magnification, out outX, out outY);
                    }
                    VectorscopeDensity.Add(density, size, centerFixed + outX, centerFixed - outY);
                }
            }
        }
        for (; x < width; x++)
        {
            ProjectHsvSampleDirect(red, green, blue, x, radius, magnification, out var outX, out var outY);
            if (layout is not null)
                layout.Add(density, centerFixed + outX, centerFixed - outY);
            else
                VectorscopeDensity.Add(density, size, centerFixed + outX, centerFixed - outY);
        }
    }

    /// <summary>
    /// Projects each pixel with a caller-supplied NativeFixedHsv projector. Pixels it rejects fall
    /// back to the exact projection. A local Plot function does the projection and deposit for
    /// every pixel, both in the four-at-a-time loop and in the tail.
    /// </summary>
    private static void AccumulateHsvRow(
        ReadOnlySpan<byte> red,
        ReadOnlySpan<byte> green,
        ReadOnlySpan<byte> blue,
        long[] density,
        int width,
        int size,
        int center,
        int radius,
        double magnification,
        NativeFixedHsv projection)
    {
        var centerFixed = (long)center << 16;
        // Here the extent is rounded up to whole fixed-point units, plus one, before the bounds
        // test. Unlike the fused routines, this test does not check the density array's length.
        var extent = (long)Math.Ceiling(radius * magnification * 65536.0) + 1;
        var interior = centerFixed - extent >= 0 && centerFixed + extent < (long)(size - 1) << 16;
        // When interior is true, AddInterior is used for every pixel, including those recomputed
        // by the exact fallback.
        void Plot(int r, int g, int b)
        {
            if (!projection.TryProject(r, g, b, out var xFixed, out var yFixed))
            {
                var (x, y) = VectorscopeHsv.Project(r / 65535.0, g / 65535.0, b / 65535.0);
                xFixed = (long)Math.Round(x * 2 * radius * magnification * 65536.0);
                yFixed = (long)Math.Round(y * 2 * radius * magnification * 65536.0);
            }
            var scopeX = centerFixed + xFixed;
            var scopeY = centerFixed - yFixed;
            if (interior)
                VectorscopeDensity.AddInterior(density, size, scopeX, scopeY);
            else
                VectorscopeDensity.Add(density, size, scopeX, scopeY);
        }
        var x = 0;
        for (; x + 4 <= width; x += 4)
        {
            // One 64-bit little-endian read holds four consecutive samples. The lowest 16 bits are
            // the first pixel, so each right shift by 16 moves to the next pixel.
            var r = BinaryPrimitives.ReadUInt64LittleEndian(red.Slice(x * 2));
            var g = BinaryPrimitives.ReadUInt64LittleEndian(green.Slice(x * 2));
            var b = BinaryPrimitives.ReadUInt64LittleEndian(blue.Slice(x * 2));
            // Keep the lane order identical to the scalar path.
            for (var lane = 0; lane < 4; lane++)
            {
                Plot((int)(r & 0xffff), (int)(g & 0xffff), (int)(b & 0xffff));
                r >>= 16;
                g >>= 16;
                b >>= 16;
            }
        }
        // This loop handles the final zero to three pixels that do not fill a 64-bit read.
        for (; x < width; x++)
        {
            Plot(
                BinaryPrimitives.ReadUInt16LittleEndian(red.Slice(x * 2)),
                BinaryPrimitives.ReadUInt16LittleEndian(green.Slice(x * 2)),
                BinaryPrimitives.ReadUInt16LittleEndian(blue.Slice(x * 2)));
        }
    }

    /// <summary>
    /// Projects pixels with NativeHsvPolynomial. When simd is false, x stays at 0 and the whole row
    /// runs through the scalar loop at the end. In the SIMD loop, the five listed kernels use
    /// TryProjectFourCall with a per-lane Write. Every other kernel uses ProjectFour, finishes each
    /// lane with TryFinish, and deposits it through PutHsv.
    /// </summary>
    private static void AccumulateHsvPolynomialRow(
        ReadOnlySpan<byte> red,
        ReadOnlySpan<byte> green,
        ReadOnlySpan<byte> blue,
        long[] density,
        int width,
        int size,
        int center,
        int radius,
        double magnification,
        PlanarVectorKernel kernel)
    {
        static Vector256<double> Load(ReadOnlySpan<byte> plane, int at) =>
            Avx.ConvertToVector256Double(Sse41.ConvertToVector128Int32(Vector128.AsUInt16(Vector128.CreateScalar(BinaryPrimitives.ReadUInt64LittleEndian(plane.Slice(at * 2))))));
        var projection = new NativeHsvPolynomial(radius, magnification);
        var centerFixed = (long)center << 16;
        var extent = (long)Math.Ceiling(radius * magnification * 65536.0) + 1;
        // interior requires the extent to fit on both sides and the array to hold size × size
        // cells. For the TryProjectFourCall kernels, AddInterior is chosen only together with
        // uncheckedDeposit.
        var interior = centerFixed - extent >= 0
            && centerFixed + extent < (long)(size - 1) << 16
            && density.Length >= (long)size * size;
        var uncheckedDeposit = kernel == PlanarVectorKernel.HsvSimdUnchecked;
        // simd is false for HsvPolynomial, and also on hardware without polynomial SIMD support.
        var simd = kernel != PlanarVectorKernel.HsvPolynomial && NativeHsvPolynomial.IsSimdSupported;
        // The FMA form of ProjectFour is requested only for the HsvSimdFma kernel and only when
        // the CPU supports FMA.
        var preparedFma = kernel == PlanarVectorKernel.HsvSimdFma && Fma.IsSupported;
        // Deposits one pixel. Pixels the fast projection rejected are redone exactly from their
        // 16-bit values, and AddInterior is used whenever the extent fits.
        void PutHsv(int r, int g, int b, bool valid, long xFixed, long yFixed)
        {
            if (!valid)
            {
                var (exactX, exactY) = VectorscopeHsv.Project(r / 65535.0, g / 65535.0, b / 65535.0);
                xFixed = (long)Math.Round(exactX * 2 * radius * magnification * 65536.0);
                yFixed = (long)Math.Round(exactY * 2 * radius * magnification * 65536.0);
            }
            if (interior)
                VectorscopeDensity.AddInterior(density, size, centerFixed + xFixed, centerFixed - yFixed);
            else
                VectorscopeDensity.Add(density, size, centerFixed + xFixed, centerFixed - yFixed);
        }
        var x = 0;
        if (simd)
        {
            for (; x + 4 <= width; x += 4)
            {
                var r = Load(red, x);
                var g = Load(green, x);
                var b = Load(blue, x);
                if (kernel is PlanarVectorKernel.HsvSimdPrepared or PlanarVectorKernel.HsvSimdTight or PlanarVectorKernel.HsvSimdUnrolled
                    or PlanarVectorKernel.HsvSimdUnchecked or PlanarVectorKernel.HsvSimdChebyshev)
                {
                    var invalid = projection.TryProjectFourCall(r, g, b, out var xx, out var yy, estrin: kernel != PlanarVectorKernel.HsvSimdFast, reciprocal: 0, chebyshev: kernel == PlanarVectorKernel.HsvSimdChebyshev);
                    // The unrolled, unchecked and Chebyshev kernels call Write once per lane
                    // explicitly. The prepared and tight kernels use a loop, and both produce the
                    // same lane order.
                    if (kernel is PlanarVectorKernel.HsvSimdUnrolled or PlanarVectorKernel.HsvSimdUnchecked or PlanarVectorKernel.HsvSimdChebyshev)
                    {
                        Write(0);
                        Write(1);
                        Write(2);
                        Write(3);
                    }
                    else
                    {
                        for (var lane = 0; lane < 4; lane++)
                            Write(lane);
                    }
                    // Here the lane values are doubles holding the original 16-bit samples, so
                    // dividing by 65535 normalises them exactly as the scalar path does.
                    void Write(int lane)
                    {
                            long outX;
                            long outY;
                            if ((invalid & (1 << lane)) != 0)
                            {
                                var (exactX, exactY) = VectorscopeHsv.Project(r.GetElement(lane) / 65535.0, g.GetElement(lane) / 65535.0, b.GetElement(lane) / 65535.0);
                                outX = (long)Math.Round(exactX * 2 * radius * magnification * 65536.0);
                                outY = (long)Math.Round(exactY * 2 * radius * magnification * 65536.0);
                            }
                            else
                            {
                                outX = (long)xx.GetElement(lane);
                                outY = (long)yy.GetElement(lane);
                            }
                            // Only HsvSimdUnchecked takes the AddInterior deposit, and only when
                            // the extent fits. The other kernels in this branch always use Add.
                            if (uncheckedDeposit && interior)
                                VectorscopeDensity.AddInterior(density, size, centerFixed + outX, centerFixed - outY);
                            else
                                VectorscopeDensity.Add(density, size, centerFixed + outX, centerFixed - outY);
                    }
                }
                else
                {
                    // ProjectFour produces intermediate per-lane values. TryFinish turns each one
                    // into fixed-point coordinates and reports whether the fast result is usable.
                    projection.ProjectFour(r, g, b, preparedFma, out var px, out var py, out var quadrants, out var mixed, false, false, 0, false);
                    for (var lane = 0; lane < 4; lane++)
                    {
                        var valid = projection.TryFinish(
                            px.GetElement(lane),
                            py.GetElement(lane),
                            quadrants.GetElement(lane),
                            mixed.GetElement(lane),
                            out var xFixed,
                            out var yFixed);
                        PutHsv((int)r.GetElement(lane), (int)g.GetElement(lane), (int)b.GetElement(lane), valid, xFixed, yFixed);
                    }
                }
            }
        }
        // This loop handles the tail after the SIMD groups, or every pixel when simd is false.
        for (; x < width; x++)
        {
            var r = BinaryPrimitives.ReadUInt16LittleEndian(red.Slice(x * 2));
            var g = BinaryPrimitives.ReadUInt16LittleEndian(green.Slice(x * 2));
            var b = BinaryPrimitives.ReadUInt16LittleEndian(blue.Slice(x * 2));
            var valid = projection.TryProject(r, g, b, out var xFixed, out var yFixed);
            PutHsv(r, g, b, valid, xFixed, yFixed);
        }
    }

    /// <summary>
    /// Works like AccumulateHsvRow, but uses the opponent mapping. Pixels rejected by
    /// TryOpponentTight fall back to VectorscopeOpponent.Project, and the same interior test
    /// selects AddInterior or Add.
    /// </summary>
    private static void AccumulateOpponentRow(
        ReadOnlySpan<byte> red,
        ReadOnlySpan<byte> green,
        ReadOnlySpan<byte> blue,
        long[] density,
        int width,
        int size,
        int center,
        int radius,
        double magnification,
        NativeFixedVectorscope projection)
    {
        var centerFixed = (long)center << 16;
        var extent = (long)Math.Ceiling(radius * magnification * 65536.0) + 1;
        var interior = centerFixed - extent >= 0 && centerFixed + extent < (long)(size - 1) << 16;
        void Plot(int r, int g, int b)
        {
            if (!projection.TryOpponentTight(r, g, b, out var xFixed, out var yFixed))
            {
                var (x, y) = VectorscopeOpponent.Project(r / 65535.0, g / 65535.0, b / 65535.0);
                xFixed = (long)Math.Round(x * 2 * radius * magnification * 65536.0);
                yFixed = (long)Math.Round(y * 2 * radius * magnification * 65536.0);
            }
            var scopeX = centerFixed + xFixed;
            var scopeY = centerFixed - yFixed;
            if (interior)
                VectorscopeDensity.AddInterior(density, size, scopeX, scopeY);
            else
                VectorscopeDensity.Add(density, size, scopeX, scopeY);
        }
        var x = 0;
        for (; x + 4 <= width; x += 4)
        {
            var r = BinaryPrimitives.ReadUInt64LittleEndian(red.Slice(x * 2));
            var g = BinaryPrimitives.ReadUInt64LittleEndian(green.Slice(x * 2));
            var b = BinaryPrimitives.ReadUInt64LittleEndian(blue.Slice(x * 2));
            // The four samples are taken from the low 16 bits first, which keeps pixel order.
            for (var lane = 0; lane < 4; lane++)
            {
                Plot((int)(r & 0xffff), (int)(g & 0xffff), (int)(b & 0xffff));
                r >>= 16;
                g >>= 16;
                b >>= 16;
            }
        }
        for (; x < width; x++)
        {
            Plot(
                BinaryPrimitives.ReadUInt16LittleEndian(red.Slice(x * 2)),
                BinaryPrimitives.ReadUInt16LittleEndian(green.Slice(x * 2)),
                BinaryPrimitives.ReadUInt16LittleEndian(blue.Slice(x * 2)));
        }
    }

    /// <summary>
    /// Picks a kernel when PlanarKernel is left at Reference. Non-RGB projection uses Unsigned32
    /// and floating arithmetic uses Packed64. Opponent chroma uses FixedRow. HSV uses
    /// HsvAdaptiveSquareParallel for Integer128 arithmetic with polynomial SIMD support, and
    /// HsvQuarter otherwise.
    /// </summary>
    private PlanarVectorKernel ResolvePlanarKernel()
    {
        // Any explicitly chosen kernel is returned unchanged, without checking whether the CPU
        // supports it.
        if (PlanarKernel != PlanarVectorKernel.Reference)
            return PlanarKernel;
        if (!RgbProjection)
            return PlanarVectorKernel.Unsigned32;
        if (cpuArithmetic == VectorCpuArithmetic.Floating)
            return PlanarVectorKernel.Packed64;
        return opponentChroma
            ? PlanarVectorKernel.FixedRow
            : cpuArithmetic == VectorCpuArithmetic.Integer128 && NativeHsvPolynomial.IsSimdSupported
                ? PlanarVectorKernel.HsvAdaptiveSquareParallel
                : PlanarVectorKernel.HsvQuarter;
    }

    /// <summary>
    /// Returns how many workers HSV accumulation should use. The base count is (processors - 2) /
    /// 2, clamped to between 1 and 4: 4 processors give 1, 8 give 3, and 16 or more give 4. That
    /// base count is kept when the work is ineligible, when runs were detected, when there are
    /// fewer than 16 processors, or when there are no cells.
    /// </summary>
    internal static int HsvWorkerDegree(int processors, int cells, bool eligible, bool runs)
    {
        var minimum = Math.Clamp((processors - 2) / 2, 1, 4);
        if (!eligible || runs || processors < 16 || cells <= 0)
            return minimum;
        // This caps the worker count so that count × cells × 8 bytes stays within 33,554,432
        // bytes. A 512 × 512 grid allows 16 workers, and a 1024 × 1024 grid allows 4.
        var cacheBound = 33_554_432L / ((long)cells * sizeof(long));
        // The larger count is capped at 12 and at (processors - 4) / 2, but never drops below the
        // base count. For example, 32 processors with a 512 × 512 grid give min(12, 14, 16) = 12.
        return Math.Max(minimum, (int)Math.Min(12L, Math.Min((processors - 4L) / 2, cacheBound)));
    }

    /// <summary>
    /// Checks four evenly spaced rows and reports runs once two of them contain runs. The frame is
    /// treated as three consecutive planes, each RowBytes × Height bytes long.
    /// </summary>
    private bool HsvFrameHasRuns(VideoFrame frame)
    {
        // If a row is shorter than width 16-bit samples, false is returned before anything is
        // read.
        if (frame.RowBytes < (long)frame.Width * 2)
            return false;
        // rowBytes here is the byte size of one whole plane. checked makes an overflowing product
        // throw instead of wrapping.
        var rowBytes = checked(frame.RowBytes * frame.Height);
        var rows = 0;
        for (var sample = 0; sample < 4; sample++)
        {
            // The sampled rows are (Height - 1) × sample / 3, using integer division, converted to
            // a byte offset. For Height 1080 these are rows 0, 359, 719 and 1079.
            var y = (frame.Height - 1) * sample / 3 * frame.RowBytes;
            // The third plane is passed as red, the first as green and the second as blue. Because
            // && short-circuits, the counter only advances when a row has runs.
            if (HasHsvRuns(frame.Pixels.Slice(rowBytes * 2 + y, frame.Width * 2), frame.Pixels.Slice(y, frame.Width * 2), frame.Pixels.Slice(rowBytes + y, frame.Width * 2), frame.Width) && ++rows == 2)
                return true;
        }
        return false;
    }

    /// <summary>
    /// True for the five fused HSV kernels listed here, and false for every other kernel.
    /// </summary>
    private static bool IsHsvRow(PlanarVectorKernel kernel) => kernel is
    PlanarVectorKernel.HsvFusedDivide or PlanarVectorKernel.HsvFusedNarrow or PlanarVectorKernel.HsvFusedLookup or
        PlanarVectorKernel.HsvFusedTight or PlanarVectorKernel.HsvFusedPairs;
}

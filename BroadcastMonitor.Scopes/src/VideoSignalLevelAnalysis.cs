/*
 * Measures a frame's signal levels: the lowest and highest normalised RGB values that the YCbCr
 * codes decode to, and the code lying furthest outside the nominal 16–235 luma and 16–240 chroma
 * range. Read first consults SharedVideoSignalMeasurements and returns a fixed result for plain
 * RGB formats. It then splits the rows into bands that Scan processes, either on one thread or
 * through Parallel.For, each band writing its own slot of the statistics array, and finally merges
 * the bands and publishes the result. Scan runs an AVX2 path over groups of pixels and a scalar
 * path over leftover columns, and it hands extended RGB formats to ExtendedVideoSignalLevels.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal sealed class VideoSignalLevelAnalysis
{
    /// <summary>
    /// Full scans and cache hits are counted separately; both counters change only inside Read.
    /// </summary>
    internal long Scans { get; private set; }
    internal long SharedReads { get; private set; }

    internal VideoSignalLevels Read(VideoFrame frame, bool useSimd = true, bool useCache = true)
    {
        // A cached result for this frame skips scanning entirely and is counted as a shared read.
        if (useCache && SharedVideoSignalMeasurements.TryGet(frame, out var cached))
        {
            ++SharedReads;
            return cached;
        }

        // These RGB formats have no YCbCr codes to check, so they get a fixed result of minimum 0,
        // maximum 1 and no excursion, neither cached nor counted.
        if (frame.PixelFormat is VideoPixelFormat.Bgra8 or VideoPixelFormat.Rgb10 or VideoPixelFormat.Rgb12 or VideoPixelFormat.Gbrp16)
            return new(0, 1, 0, 0);

        bool extended = ExtendedRgbReader.Supports(frame.PixelFormat);
        ++Scans;
        // Frames under 0xE1000 pixels use one band; larger ones use one band per statistics slot,
        // with band index covering rows Height·index/degree up to Height·(index+1)/degree, so
        // height 1080 split four ways breaks at 0, 270, 540, 810 and 1080.
        int degree = (long)frame.Width * frame.Height < 0xE1000L ? 1 : statistics.Length;
        if (degree == 1) statistics[0] = Scan(frame, 0, frame.Height, useSimd);
        else Parallel.For(0, degree, ScopeParallel.Options, index => statistics[index] = Scan(frame, frame.Height * index / degree, frame.Height * (index + 1) / degree, useSimd));

        // Extended formats can report values outside 0 to 1, so they start from infinities; the
        // others start from the same inverted 1/0 range that Scan uses, so any measured value
        // replaces it.
        double minimum = extended ? double.PositiveInfinity : 1;
        double maximum = extended ? double.NegativeInfinity : 0;
        int excursion = 0, worst = 0;
        for (int index = 0; index < degree; ++index)
        {
            minimum = Math.Min(minimum, statistics[index].Minimum);
            maximum = Math.Max(maximum, statistics[index].Maximum);
            // The comparison is strictly greater, so ties keep the earliest band, and the worst
            // code always comes from the band that owns the largest excursion.
            if (statistics[index].Excursion > excursion)
            {
                excursion = statistics[index].Excursion;
                worst = statistics[index].Code;
            }
        }

        var levels = new VideoSignalLevels(minimum, maximum, excursion, worst);
        if (!useCache) return levels;
        // Publish is called for extended formats too, but only non-extended reads return the value
        // Publish hands back.
        var published = SharedVideoSignalMeasurements.Publish(frame, levels);
        return extended ? levels : published;
    }

    /// <summary>
    /// One slot per possible band, reused by every Read on this instance; each band writes only its
    /// own index.
    /// </summary>
    private readonly Reduction[] statistics = new Reduction[ScopeParallel.MaxDegree];

    private static Reduction Scan(VideoFrame frame, int first, int last, bool useSimd)
    {
        bool simd = useSimd && Avx2.IsSupported;
        if (ExtendedRgbReader.Supports(frame.PixelFormat))
        {
            var (minimum, maximum) = ExtendedVideoSignalLevels.Read(frame, first, last, simd);
            return new(minimum, maximum, 0, 0);
        }

        double colorMinimum = 1, colorMaximum = 0;
        int excursion = 0, worst = 0;
        // V210 carries 10-bit codes, so the 8-bit limits and offsets are multiplied by 4, making
        // nominal luma 64 to 940.
        int depth = frame.PixelFormat == VideoPixelFormat.V210 ? 4 : 1;
        Vector256<double> colorMinOut = Vector256.Create(1d), colorMaxOut = Vector256<double>.Zero;
        // The Lower pair tracks Y and the Upper pair tracks Cb and Cr together; they are seeded at
        // 1023 and 0 so the first SIMD step replaces them.
        Vector256<int> yMinLowerVector = Vector256.Create(1023),
            yMaxLowerVector = Vector256<int>.Zero;
        Vector256<int> yMinUpperVector = yMinLowerVector,
            yMaxUpperVector = yMaxLowerVector;
        var (redWeight, blueWeight) = VideoInspectionAnalysis.DecodeWeights(frame.ColorSpace);
        var mathSimd = new MathSimdParameters(redWeight, blueWeight, depth);
        // Column step of the SIMD loop: 6 for V210 and 8 otherwise, matching the lanes that hold
        // real samples.
        int relationStride = frame.PixelFormat == VideoPixelFormat.V210 ? 6 : 8;
        for (int row = first; row < last; ++row)
        {
            var span = frame.Pixels.Slice(row * frame.RowBytes, frame.RowBytes);
            int column = 0;
            if (simd)
            {
                for (; column <= frame.Width - relationStride; column += relationStride)
                {
                    NativeYuvSimd.Read(span, column, frame.PixelFormat, out var y, out var cb, out var cr);
                    if (relationStride == 6)
                    {
                        // Only six lanes carry V210 samples, so lanes 0 and 1 are copied into 6
                        // and 7; duplicates cannot change a minimum or maximum.
                        var duplicateSamples = Vector256.Create(0, 1, 2, 3, 4, 5, 0, 1);
                        y = Avx2.PermuteVar8x32(y, duplicateSamples);
                        cb = Avx2.PermuteVar8x32(cb, duplicateSamples);
                        cr = Avx2.PermuteVar8x32(cr, duplicateSamples);
                    }

                    // Only per-lane extremes are kept here, and the excursion is checked once
                    // after all rows. That is enough because the largest distance outside a range
                    // is always reached at the smallest or largest code.
                    yMinLowerVector = Avx2.Min(yMinLowerVector, y);
                    yMaxLowerVector = Avx2.Max(yMaxLowerVector, y);
                    yMinUpperVector = Avx2.Min(yMinUpperVector, Avx2.Min(cb, cr));
                    yMaxUpperVector = Avx2.Max(yMaxUpperVector, Avx2.Max(cb, cr));

                    // The eight integer lanes are converted to doubles four at a time.
                    ComputeMathSimd(Vector256.GetLower(y), Vector256.GetLower(cb), Vector256.GetLower(cr),
                        ref colorMinOut, ref colorMaxOut, in mathSimd);
                    ComputeMathSimd(Vector256.GetUpper(y), Vector256.GetUpper(cb), Vector256.GetUpper(cr),
                        ref colorMinOut, ref colorMaxOut, in mathSimd);
                }
            }

            // Columns that do not fill a whole SIMD step, or every column when SIMD is off, go
            // through the scalar reader and have each code checked directly.
            for (; column < frame.Width; ++column)
            {
                var sample = VideoInspectionAnalysis.Read(frame, span, column, false);
                colorMinimum = Math.Min(colorMinimum, sample.MinimumRgb);
                colorMaximum = Math.Max(colorMaximum, sample.MaximumRgb);
                IncludeCode(sample.First, 16 * depth, 235 * depth, ref excursion, ref worst);
                IncludeCode(sample.Second, 16 * depth, 240 * depth, ref excursion, ref worst);
                IncludeCode(sample.Third, 16 * depth, 240 * depth, ref excursion, ref worst);
            }
        }

        // Folds the four lanes of the SIMD colour extremes into the scalar minimum and maximum.
        if (simd)
        {
            for (int i = 0; i < 4; ++i)
            {
                colorMinimum = Math.Min(colorMinimum, Vector256.GetElement(colorMinOut, i));
                colorMaximum = Math.Max(colorMaximum, Vector256.GetElement(colorMaxOut, i));
            }
            // If a row is narrower than one step, the SIMD loop never ran and the vectors still
            // hold their 1023/0 seeds, which would otherwise count as a large excursion.
            if (frame.Width >= relationStride)
            {
                for (int i = 0; i < 8; ++i)
                {
                    IncludeCode(Vector256.GetElement(yMinLowerVector, i),
                        16 * depth, 235 * depth, ref excursion, ref worst);
                    IncludeCode(Vector256.GetElement(yMaxLowerVector, i),
                        16 * depth, 235 * depth, ref excursion, ref worst);
                    IncludeCode(Vector256.GetElement(yMinUpperVector, i),
                        16 * depth, 240 * depth, ref excursion, ref worst);
                    IncludeCode(Vector256.GetElement(yMaxUpperVector, i),
                        16 * depth, 240 * depth, ref excursion, ref worst);
                }
            }
        }

        return new(colorMinimum, colorMaximum, excursion, worst);
    }

    /// <summary>
    /// Uses a fused multiply-add when the CPU has FMA; the fallback rounds twice, so the last bit
    /// can differ between machines.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<double> MultiplyAdd(Vector256<double> left, Vector256<double> right, Vector256<double> addend)
        => Fma.IsSupported ? Fma.MultiplyAdd(left, right, addend) : left * right + addend;

    private readonly record struct Reduction(double Minimum, double Maximum, int Excursion, int Code);

    /// <summary>
    /// Measures how far a code lies outside low..high, which is negative inside the range; for code
    /// 250 with 16..235 the distance is 15. Only a strictly larger distance replaces the stored
    /// one, so callers starting at 0 record nothing for in-range codes.
    /// </summary>
    internal static void IncludeCode(int code, int low, int high, ref int excursion, ref int worst)
    {
        int signed = Math.Max(low - code, code - high);
        if (signed > excursion) (excursion, worst) = (signed, code);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void ComputeMathSimd(Vector128<int> y, Vector128<int> cb, Vector128<int> cr,
        ref Vector256<double> minimums, ref Vector256<double> maximums, in MathSimdParameters p)
    {
        // Y is normalised so that 16·depth maps to 0 and 235·depth maps to 1; Cb and Cr are
        // normalised so that 128·depth maps to 0 and the 16–240 span covers about ±0.5.
        var yDouble = (Avx.ConvertToVector256Double(y) - p.YOffset) * p.YScale;
        var cbDouble = (Avx.ConvertToVector256Double(cb) - p.COffset) * p.CScale;
        var crDouble = (Avx.ConvertToVector256Double(cr) - p.COffset) * p.CScale;

        // Applies the standard YCbCr-to-RGB inversion using the colour space's red and blue
        // weights.
        var red = MultiplyAdd(crDouble, p.RedCr, yDouble);
        var blue = MultiplyAdd(cbDouble, p.BlueCb, yDouble);
        var green = MultiplyAdd(cbDouble, p.GreenCb, MultiplyAdd(crDouble, p.GreenCr, yDouble));
        minimums = Avx.Min(minimums, Avx.Min(red, Avx.Min(green, blue)));
        maximums = Avx.Max(maximums, Avx.Max(red, Avx.Max(green, blue)));
    }

    /// <summary>
    /// Holds broadcast constants built once per Scan; both green coefficients divide by the green
    /// weight 1 − redWeight − blueWeight.
    /// </summary>
    private struct MathSimdParameters(double redWeight, double blueWeight, int depth)
    {
        public Vector256<double> YOffset = Vector256.Create(16.0 * depth);
        public Vector256<double> YScale = Vector256.Create(1.0 / (219 * depth));
        public Vector256<double> COffset = Vector256.Create(128.0 * depth);
        public Vector256<double> CScale = Vector256.Create(1.0 / (224 * depth));
        public Vector256<double> RedCr = Vector256.Create(2 * (1 - redWeight));
        public Vector256<double> BlueCb = Vector256.Create(2 * (1 - blueWeight));
        public Vector256<double> GreenCb = Vector256.Create(-2 * blueWeight * (1 - blueWeight) / (1 - redWeight - blueWeight));
        public Vector256<double> GreenCr = Vector256.Create(-2 * redWeight * (1 - redWeight) / (1 - redWeight - blueWeight));
    }
}

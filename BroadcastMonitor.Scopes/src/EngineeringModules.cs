/*
 * Turns one scanline of a video frame into per-pixel arrays, then derives from them the values the
 * inspection scopes plot. VideoInspectionRow is a reusable per-row buffer. Read, ReadHdr,
 * ReadViolationRgb or ReadLayout fill its native codes and normalised RGB for the frame's pixel
 * format, and ReadLayout also derives luma and two colour-difference values. VideoInspectionKernel
 * is built once per colour setup and then run over a filled row. It writes either display
 * luminance or a target-gamut flag back into the same row. Both classes use AVX2 loops for whole
 * groups of pixels and scalar loops for the remainder.
 */
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal sealed class VideoInspectionRow
{
    /// <summary>
    /// Native code values per pixel: Y, Cb and Cr for YUV formats, or the red, green and blue codes
    /// otherwise; paths that go through the extended RGB readers pass only Red, Green and Blue, so
    /// these are not written there.
    /// </summary>
    public int[] First = Array.Empty<int>();
    public int[] Second = Array.Empty<int>();
    public int[] Third = Array.Empty<int>();
    /// <summary>
    /// Normalised red, green and blue per pixel; Read scales codes with the values from
    /// VideoInspectionAnalysis.Range, while the Gbrp16 path in ReadLayout divides codes by 65535.
    /// </summary>
    public double[] Red = Array.Empty<double>();
    public double[] Green = Array.Empty<double>();
    public double[] Blue = Array.Empty<double>();
    /// <summary>
    /// Luma from ReadLayout, or luminance written by VideoInspectionKernel.Analyze; both writers
    /// share this array.
    /// </summary>
    public double[] Light = Array.Empty<double>();
    /// <summary>
    /// Per-pixel 0 or 1 flag set by the kernel when a pixel falls outside the target gamut.
    /// </summary>
    public byte[] Outside = Array.Empty<byte>();
    /// <summary>
    /// After Read this is true only for Uyvy8 and V210; the RGB-only paths set it to false.
    /// </summary>
    public bool Yuv;
    /// <summary>
    /// Full-scale code of the current format (255, 1023, 4095, 32768 or 65535); the YUV offsets
    /// test for 1023 to pick 10-bit levels.
    /// </summary>
    public int Scale;
    /// <summary>
    /// Colour-difference pair from ReadLayout, kept the same length as Red so one x indexes every
    /// array.
    /// </summary>
    internal double[] LayoutU = Array.Empty<double>();
    internal double[] LayoutV = Array.Empty<double>();
    /// <summary>
    /// RGB rows yield a sample with zero codes, so only its normalised colour carries data; YUV
    /// rows keep their codes for the luma and chroma offsets.
    /// </summary>
    internal NativeVideoSample LayoutSample(int x) => !Yuv
        ? new NativeVideoSample(0, 0, 0, Scale, false, Red[x], Green[x], Blue[x])
        : Sample(x);

    /// <summary>
    /// Reads the row, then derives Light, LayoutU and LayoutV per pixel. YUV input uses the codes
    /// directly with studio offsets. RGB input computes luma from kr and kb and scales the blue and
    /// red differences by bCb and rCr.
    /// </summary>
    internal void ReadLayout(VideoFrame frame, ReadOnlySpan<byte> row, double kr, double kb, double rCr, double bCb)
    {
        EnsureCapacity(frame.Width);
        // LayoutU and LayoutV follow Red's length of width + 8, so vector stores near the end fit
        // as they do for the other arrays.
        if (LayoutU.Length != Red.Length)
        {
            LayoutU = new double[Red.Length];
            LayoutV = new double[Red.Length];
        }
        int x;
        // 16-bit and float BGRA go through the extended reader with Scale 32768 and no native
        // codes.
        if (frame.PixelFormat is VideoPixelFormat.Bgra16 or VideoPixelFormat.BgraFloat)
        {
            Yuv = false;
            Scale = 32768;
            ExtendedInspectionRgbReader.Read(frame, row, Red, Green, Blue, true);
        }
        else if (frame.PixelFormat == VideoPixelFormat.Gbrp16)
        {
            Yuv = false;
            Scale = 65535;
            // Finds where row starts inside frame.Pixels. G is taken from row itself, and B and R
            // come from the same offset in the next two planes, each RowBytes * Height bytes long.
            frame.Pixels.Overlaps(row, out var offset);
            int plane = frame.RowBytes * frame.Height;
            // Width * 2 bytes are reinterpreted as Width 16-bit codes.
            var codesG = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, ushort>(row.Slice(0, frame.Width * 2));
            var codesB = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, ushort>(frame.Pixels.Slice(plane + offset, frame.Width * 2));
            var codesR = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, ushort>(frame.Pixels.Slice(plane * 2 + offset, frame.Width * 2));
            x = 0;
            // Eight codes per step: each 16-byte load is zero-extended to eight ints, which
            // StoreCodes then writes as doubles.
            for (; x <= frame.Width - 8; x += 8)
            {
                StoreCodes(System.Runtime.Intrinsics.X86.Avx2.ConvertToVector256Int32(System.Runtime.Intrinsics.Vector128.LoadUnsafe(in codesR[0], (nuint)x)), Red, x);
                StoreCodes(System.Runtime.Intrinsics.X86.Avx2.ConvertToVector256Int32(System.Runtime.Intrinsics.Vector128.LoadUnsafe(in codesG[0], (nuint)x)), Green, x);
                StoreCodes(System.Runtime.Intrinsics.X86.Avx2.ConvertToVector256Int32(System.Runtime.Intrinsics.Vector128.LoadUnsafe(in codesB[0], (nuint)x)), Blue, x);
            }
            // Remaining width % 8 pixels; e.g. code 65535 gives 1.0 and 32768 gives about 0.50001.
            for (; x < frame.Width; x++)
            {
                Red[x] = codesR[x] / 65535d;
                Green[x] = codesG[x] / 65535d;
                Blue[x] = codesB[x] / 65535d;
            }
        }
        else Read(frame, row, true);
        // Second pass restarts at 0 and converts four pixels per step; YUV reads the codes in
        // First, Second and Third, RGB the normalised Red, Green and Blue.
        x = 0;
        for (; x <= frame.Width - 4; x += 4)
        {
            System.Runtime.Intrinsics.Vector256<double> light, u, v;
            if (Yuv)
            {
                // Chroma offset and span are 512 and 896 for 10-bit, else 128 and 224; e.g. 10-bit
                // Cb 960 gives (960 - 512) / 896 = 0.5.
                double cr = Scale == 1023 ? 512 : 128, cs = Scale == 1023 ? 896 : 224;
                // Luma offset 64 or 16 and span 876 or 219, so 10-bit Y 64 maps to 0 and 940 maps
                // to 1.
                light = (System.Runtime.Intrinsics.X86.Avx.ConvertToVector256Double(System.Runtime.Intrinsics.Vector128.LoadUnsafe(in First[0], (nuint)x))
                    - System.Runtime.Intrinsics.Vector256.Create(Scale == 1023 ? 64d : 16d))
                    / System.Runtime.Intrinsics.Vector256.Create(Scale == 1023 ? 876d : 219d);
                u = (System.Runtime.Intrinsics.X86.Avx.ConvertToVector256Double(System.Runtime.Intrinsics.Vector128.LoadUnsafe(in Second[0], (nuint)x))
                    - System.Runtime.Intrinsics.Vector256.Create(cr))
                    / System.Runtime.Intrinsics.Vector256.Create(cs);
                v = (System.Runtime.Intrinsics.X86.Avx.ConvertToVector256Double(System.Runtime.Intrinsics.Vector128.LoadUnsafe(in Third[0], (nuint)x))
                    - System.Runtime.Intrinsics.Vector256.Create(cr))
                    / System.Runtime.Intrinsics.Vector256.Create(cs);
            }
            else
            {
                var r = System.Runtime.Intrinsics.Vector256.LoadUnsafe(in Red[0], (nuint)x);
                var g = System.Runtime.Intrinsics.Vector256.LoadUnsafe(in Green[0], (nuint)x);
                var b = System.Runtime.Intrinsics.Vector256.LoadUnsafe(in Blue[0], (nuint)x);
                // Luma is the weighted sum with kr, 1 - kr - kb and kb; e.g. with kr 0.2126 and kb
                // 0.0722, green weighs 0.7152.
                light = System.Runtime.Intrinsics.Vector256.Create(kr) * r
                    + System.Runtime.Intrinsics.Vector256.Create(1 - kr - kb) * g
                    + System.Runtime.Intrinsics.Vector256.Create(kb) * b;
                // The blue and red differences are divided by the caller's bCb and rCr, so a zero
                // divisor yields infinity or NaN here.
                u = (b - light) / System.Runtime.Intrinsics.Vector256.Create(bCb);
                v = (r - light) / System.Runtime.Intrinsics.Vector256.Create(rCr);
            }
            System.Runtime.Intrinsics.Vector256.StoreUnsafe(light, ref Light[0], (nuint)x);
            System.Runtime.Intrinsics.Vector256.StoreUnsafe(u, ref LayoutU[0], (nuint)x);
            System.Runtime.Intrinsics.Vector256.StoreUnsafe(v, ref LayoutV[0], (nuint)x);
        }
        // The last width % 4 pixels use the same formulas through LayoutSample.
        for (; x < frame.Width; x++)
        {
            var sample = LayoutSample(x);
            Light[x] = Yuv ? (sample.First - (Scale == 1023 ? 64 : 16)) / (Scale == 1023 ? 876d : 219d)
                : kr * sample.Red + (1 - kr - kb) * sample.Green + kb * sample.Blue;
            LayoutU[x] = Yuv ? (sample.Second - (Scale == 1023 ? 512 : 128)) / (Scale == 1023 ? 896d : 224d)
                : (sample.Blue - Light[x]) / bCb;
            LayoutV[x] = Yuv ? (sample.Third - (Scale == 1023 ? 512 : 128)) / (Scale == 1023 ? 896d : 224d)
                : (sample.Red - Light[x]) / rCr;
        }
    }

    /// <summary>
    /// Splits eight ints into two groups of four doubles, divides them by 65535 and stores them at
    /// x and x + 4.
    /// </summary>
    private static void StoreCodes(System.Runtime.Intrinsics.Vector256<int> codes, double[] destination, int x)
    {
        System.Runtime.Intrinsics.Vector256.StoreUnsafe(
            System.Runtime.Intrinsics.X86.Avx.ConvertToVector256Double(System.Runtime.Intrinsics.Vector256.GetLower(codes)) / System.Runtime.Intrinsics.Vector256.Create(65535d),
            ref destination[0], (nuint)x);
        System.Runtime.Intrinsics.Vector256.StoreUnsafe(
            System.Runtime.Intrinsics.X86.Avx.ConvertToVector256Double(System.Runtime.Intrinsics.Vector256.GetUpper(codes)) / System.Runtime.Intrinsics.Vector256.Create(65535d),
            ref destination[0], (nuint)(x + 4));
    }

    /// <summary>
    /// Every array is sized width + 8 and all are reallocated together only when the width changes,
    /// so buffers are reused across rows of one size. The spare slots absorb eight-lane stores that
    /// start near the end, such as V210, which advances six pixels but stores eight.
    /// </summary>
    private void EnsureCapacity(int width)
    {
        if (Red.Length != width + 8)
        {
            int n = width + 8;
            First = new int[n]; Second = new int[n]; Third = new int[n];
            Red = new double[n]; Green = new double[n]; Blue = new double[n]; Light = new double[n]; Outside = new byte[n];
        }
    }

    /// <summary>
    /// Gbrp16, and formats the extended reader does not support, go through Read with signal range;
    /// the others fill only Red, Green and Blue.
    /// </summary>
    internal void ReadHdr(VideoFrame frame, ReadOnlySpan<byte> row, bool simd)
    {
        if (frame.PixelFormat == VideoPixelFormat.Gbrp16) { Read(frame, row, simd, true); return; }
        if (!ExtendedRgbReader.Supports(frame.PixelFormat)) { Read(frame, row, simd, true); return; }
        EnsureCapacity(frame.Width);
        ExtendedInspectionRgbReader.Read(frame, row, Red, Green, Blue, simd, true);
    }

    internal void ReadViolationRgb(
        VideoFrame frame,
        ReadOnlySpan<byte> row,
        bool simd)
    {
        // Gbrp16 uses Read without signal range; every other format goes to the extended reader as
        // RGB with Scale 32768.
        if (frame.PixelFormat == VideoPixelFormat.Gbrp16)
        {
            Read(frame, row, simd);
            return;
        }
        EnsureCapacity(frame.Width);
        Yuv = false;
        Scale = 32768;
        ExtendedInspectionRgbReader.Read(frame, row, Red, Green, Blue, simd);
    }

    /// <summary>
    /// Fills codes and normalised RGB for one row. With useSignalRange the frame's CodeRange is
    /// passed to the range lookup; without it, Unknown is passed.
    /// </summary>
    public void Read(VideoFrame frame, ReadOnlySpan<byte> row, bool simd, bool useSignalRange = false)
    {
        EnsureCapacity(frame.Width);
        Yuv = frame.PixelFormat is VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210;
        // Scale also serves as the bit mask for the packed RGB fields below.
        Scale = frame.PixelFormat switch
        {
            VideoPixelFormat.V210 or VideoPixelFormat.Rgb10 => 1023,
            VideoPixelFormat.Rgb12 => 4095,
            VideoPixelFormat.Gbrp16 => 65535,
            VideoPixelFormat.Bgra16 or VideoPixelFormat.BgraFloat => 32768,
            _ => 255
        };
        int x = 0;
        // The vector path needs AVX2 and excludes Rgb12 and formats that ExtendedRgbReader
        // supports; those fall through to the per-pixel loop.
        if (simd && System.Runtime.Intrinsics.X86.Avx2.IsSupported &&
            frame.PixelFormat != VideoPixelFormat.Rgb12 &&
            !ExtendedRgbReader.Supports(frame.PixelFormat))
        {
            // V210 advances six pixels per step, other formats eight.
            int step = frame.PixelFormat == VideoPixelFormat.V210 ? 6 : 8;
            for (; x <= frame.Width - step; x += step)
            {
                System.Runtime.Intrinsics.Vector256<int> first, second, third;
                if (Yuv)
                {
                    NativeYuvSimd.Read(row, x, frame.PixelFormat, out first, out second, out third);
                }
                else
                {
                    // 32 bytes hold eight packed 4-byte pixels.
                    var words = System.Runtime.Intrinsics.Vector256.LoadUnsafe(in row[0], (nuint)(x * 4));
                    // Rgb10 words are byte-reversed within each 32-bit lane so that their fields
                    // can be shifted out.
                    if (frame.PixelFormat == VideoPixelFormat.Rgb10)
                        words = System.Runtime.Intrinsics.X86.Avx2.Shuffle(words,
                            System.Runtime.Intrinsics.Vector256.Create((byte)3, 2, 1, 0, 7, 6, 5, 4, 11, 10, 9, 8, 15, 14, 13, 12,
                                3, 2, 1, 0, 7, 6, 5, 4, 11, 10, 9, 8, 15, 14, 13, 12));
                    var u = System.Runtime.Intrinsics.Vector256.AsUInt32(words);
                    var mask = System.Runtime.Intrinsics.Vector256.Create((uint)Scale);
                    // Rgb10 fields sit at bits 20, 10 and 0 with mask 1023; other formats take
                    // bits 16, 8 and 0 masked by Scale.
                    first = System.Runtime.Intrinsics.Vector256.AsInt32(
                        (frame.PixelFormat == VideoPixelFormat.Rgb10
                            ? System.Runtime.Intrinsics.X86.Avx2.ShiftRightLogical(u, 20)
                            : System.Runtime.Intrinsics.X86.Avx2.ShiftRightLogical(u, 16)) & mask);
                    second = System.Runtime.Intrinsics.Vector256.AsInt32(
                        (frame.PixelFormat == VideoPixelFormat.Rgb10
                            ? System.Runtime.Intrinsics.X86.Avx2.ShiftRightLogical(u, 10)
                            : System.Runtime.Intrinsics.X86.Avx2.ShiftRightLogical(u, 8)) & mask);
                    third = System.Runtime.Intrinsics.Vector256.AsInt32(u & mask);
                }
                System.Runtime.Intrinsics.Vector256.StoreUnsafe(first, ref First[0], (nuint)x);
                System.Runtime.Intrinsics.Vector256.StoreUnsafe(second, ref Second[0], (nuint)x);
                System.Runtime.Intrinsics.Vector256.StoreUnsafe(third, ref Third[0], (nuint)x);
            }
            // Tail pixels are decoded one at a time, but only their codes are kept here; their
            // colour is filled by the loops below.
            for (int tail = x; tail < frame.Width; tail++)
            {
                var sample = VideoInspectionAnalysis.Read(frame, row, tail, useSignalRange);
                First[tail] = sample.First;
                Second[tail] = sample.Second;
                Third[tail] = sample.Third;
            }
            // Conversion parameters are fetched once per row, after all codes are in place.
            var (kr, kb) = VideoInspectionAnalysis.DecodeWeights(frame.ColorSpace);
            var (levelLow, levelHigh, chromaLow, chromaScale) = VideoInspectionAnalysis.Range(Scale, Yuv, useSignalRange ? frame.CodeRange : VideoCodeRange.Unknown);
            var low = System.Runtime.Intrinsics.Vector256.Create((double)levelLow);
            var high = System.Runtime.Intrinsics.Vector256.Create((double)levelHigh);
            // The second pass re-reads the stored codes four at a time as doubles.
            x = 0;
            for (; x <= frame.Width - 4; x += 4)
            {
                var first = System.Runtime.Intrinsics.X86.Avx.ConvertToVector256Double(System.Runtime.Intrinsics.Vector128.LoadUnsafe(in First[0], (nuint)x));
                var second = System.Runtime.Intrinsics.X86.Avx.ConvertToVector256Double(System.Runtime.Intrinsics.Vector128.LoadUnsafe(in Second[0], (nuint)x));
                var third = System.Runtime.Intrinsics.X86.Avx.ConvertToVector256Double(System.Runtime.Intrinsics.Vector128.LoadUnsafe(in Third[0], (nuint)x));
                System.Runtime.Intrinsics.Vector256<double> red, green, blue;
                if (Yuv)
                {
                    // Luma and chroma are normalised with the Range values. E.g. with kr 0.2126,
                    // red is Y + 1.5748 Cr, and green is solved from Y = kr R + (1 - kr - kb) G +
                    // kb B.
                    var y = (first - low) / high;
                    var cb = (second - System.Runtime.Intrinsics.Vector256.Create((double)chromaLow)) / System.Runtime.Intrinsics.Vector256.Create((double)chromaScale);
                    var cr = (third - System.Runtime.Intrinsics.Vector256.Create((double)chromaLow)) / System.Runtime.Intrinsics.Vector256.Create((double)chromaScale);
                    red = y + System.Runtime.Intrinsics.Vector256.Create(2 * (1 - kr)) * cr;
                    blue = y + System.Runtime.Intrinsics.Vector256.Create(2 * (1 - kb)) * cb;
                    green = (y - System.Runtime.Intrinsics.Vector256.Create(kr) * red
                        - System.Runtime.Intrinsics.Vector256.Create(kb) * blue) / System.Runtime.Intrinsics.Vector256.Create(1 - kr - kb);
                }
                else
                {
                    // All three RGB codes share one offset and one divisor.
                    red = (first - low) / high;
                    green = (second - low) / high;
                    blue = (third - low) / high;
                }
                System.Runtime.Intrinsics.Vector256.StoreUnsafe(red, ref Red[0], (nuint)x);
                System.Runtime.Intrinsics.Vector256.StoreUnsafe(green, ref Green[0], (nuint)x);
                System.Runtime.Intrinsics.Vector256.StoreUnsafe(blue, ref Blue[0], (nuint)x);
            }
            // Pixels after the last group of four take the full scalar sample, which rewrites
            // their codes as well.
            for (; x < frame.Width; x++) Store(VideoInspectionAnalysis.Read(frame, row, x, useSignalRange), x);
        }
        else
        {
            // Without AVX2, or for excluded formats, every pixel is decoded by
            // VideoInspectionAnalysis.Read.
            for (; x < frame.Width; x++) Store(VideoInspectionAnalysis.Read(frame, row, x, useSignalRange), x);
        }
    }

    private void Store(NativeVideoSample sample, int x)
    {
        First[x] = sample.First; Second[x] = sample.Second; Third[x] = sample.Third;
        Red[x] = sample.Red; Green[x] = sample.Green; Blue[x] = sample.Blue;
    }

    /// <summary>
    /// Packs one pixel's codes, format flags and colour into a sample.
    /// </summary>
    public NativeVideoSample Sample(int x) => new(First[x], Second[x], Third[x], Scale, Yuv, Red[x], Green[x], Blue[x]);
}

/// <summary>
/// Maps a filled row to linear light through a lookup table, then to display luminance or a flag
/// for pixels outside the target gamut; all per-setup constants are computed in the constructor.
/// </summary>
internal sealed class VideoInspectionKernel
{
    /// <summary>
    /// Lookup from encoded to linear values for the transfer function; the SIMD path indexes it
    /// from 0 to 65535, so it needs 65536 entries.
    /// </summary>
    private readonly double[] table;
    /// <summary>
    /// Nine coefficients for the source gamut: rows 0 and 1 give the x and y numerators, and all
    /// three rows summed give the normaliser.
    /// </summary>
    private readonly double[] matrix;
    private readonly double kr, kb, gamma, peak, denominator;
    /// <summary>
    /// Barycentric setup of the target triangle, taken relative to vertex 2 at (px, py).
    /// </summary>
    private readonly double ax, ay, bx, by, px, py;
    private readonly VideoTransferFunction transfer;
    private readonly ChromaticityGamut source, target;
    private readonly bool simd;

    public VideoInspectionKernel(
        VideoColorSpace color,
        VideoTransferFunction transfer,
        double peak,
        ChromaticityGamut source,
        ChromaticityGamut target,
        bool simd)
    {
        this.transfer = transfer; this.peak = peak;
        this.source = source; this.target = target;
        // SIMD is used only if it is requested and AVX2 is present.
        this.simd = simd && System.Runtime.Intrinsics.X86.Avx2.IsSupported;
        table = VideoInspectionAnalysis.LightTable(transfer);
        matrix = ChromaticityReference.Matrix(source);
        (kr, kb) = VideoInspectionAnalysis.Weights(color);
        // HLG display gamma: peak 1000 gives 1.2 and peak 2000 gives about 1.326; a peak of 0 or
        // less yields an infinite or NaN gamma.
        gamma = 1.2 + 0.42 * Math.Log10(peak / 1000d);
        var vertices = ChromaticityReference.PrimaryCoordinates(target);
        // Edge normals of the target triangle. The denominator is their value at vertex 0, so the
        // first weight is 1 at vertex 0 and 0 at vertices 1 and 2.
        ax = vertices[1].Y - vertices[2].Y; ay = vertices[2].X - vertices[1].X;
        bx = vertices[2].Y - vertices[0].Y; by = vertices[0].X - vertices[2].X;
        px = vertices[2].X; py = vertices[2].Y;
        denominator = ax * (vertices[0].X - px) + ay * (vertices[0].Y - py);
    }

    /// <summary>
    /// Fills the row's Light (luminance) or Outside (target-gamut flag) for the first width pixels.
    /// Light is display nits, or scene light when the HLG plot lookup applies the display gamma
    /// itself. Pixels outside either mask get neither.
    /// </summary>
    internal unsafe void Analyze(VideoInspectionRow row, int width, bool light, double rgbTolerance,
        VideoSampleMask? frameMask, Func<int, int, bool>? scopeMask, int y, bool sceneLight)
    {
        int x = 0;
        // The vector path runs only for luminance with no masks, because masks and the gamut flag
        // need per-pixel decisions.
        if (light && simd && frameMask is null && scopeMask is null)
        {
            // Pins the table so its address can feed the AVX2 gathers.
            fixed (double* lookup = table)
                for (; x <= width - 4; x += 4)
                {
                    var luminance = System.Runtime.Intrinsics.Vector256.Create(kr) * Linear(System.Runtime.Intrinsics.Vector256.LoadUnsafe(ref row.Red[0], (nuint)x), lookup)
                        + System.Runtime.Intrinsics.Vector256.Create(1 - kr - kb) * Linear(System.Runtime.Intrinsics.Vector256.LoadUnsafe(ref row.Green[0], (nuint)x), lookup)
                        + System.Runtime.Intrinsics.Vector256.Create(kb) * Linear(System.Runtime.Intrinsics.Vector256.LoadUnsafe(ref row.Blue[0], (nuint)x), lookup);
                    System.Runtime.Intrinsics.Vector256.StoreUnsafe(luminance, ref row.Light[0], (nuint)x);
                    // Display conversion stays scalar because it uses Math.Pow.
                    for (int lane = x; lane < x + 4; lane++) row.Light[lane] = Display(row.Light[lane], sceneLight);
                }
        }
        // The scalar loop covers the vector tail, masked rows and gamut-flag mode.
        for (; x < width; x++)
        {
            // Masked-out pixels get zero in both Light and Outside.
            if (frameMask is not null && !frameMask.Includes(x, y) || scopeMask is not null && !scopeMask(x, y))
            {
                row.Light[x] = 0;
                row.Outside[x] = 0;
                continue;
            }
            double red = VideoInspectionAnalysis.Linear(row.Red[x], table);
            double green = VideoInspectionAnalysis.Linear(row.Green[x], table);
            double blue = VideoInspectionAnalysis.Linear(row.Blue[x], table);
            // Luminance mode writes only Light; otherwise only Outside is written.
            if (light)
            {
                row.Light[x] = Display(kr * red + (1 - kr - kb) * green + kb * blue, sceneLight);
                continue;
            }
            row.Outside[x] = (byte)(OutsideTarget(row.Red[x], row.Green[x], row.Blue[x], red, green, blue, rgbTolerance) ? 1 : 0);
        }
    }

    /// <summary>
    /// Scene light passes through unchanged, and PQ linear 1.0 becomes 10000 nits. HLG scales by
    /// peak after the gamma, e.g. peak 1000 and 0.5 give about 435 nits. Other transfers give NaN.
    /// </summary>
    private double Display(double luminance, bool sceneLight) => sceneLight ? luminance : transfer switch
    {
        VideoTransferFunction.Pq => luminance * 10000,
        VideoTransferFunction.Hlg => peak * Math.Pow(luminance, gamma),
        _ => double.NaN
    };

    /// <summary>
    /// Same test as VideoInspectionAnalysis.OutsideGamut, with the target triangle set up once.
    /// </summary>
    private bool OutsideTarget(double encodedRed, double encodedGreen, double encodedBlue,
        double red, double green, double blue, double rgbTolerance)
    {
        // Encoded values outside [-rgbTolerance, 1 + rgbTolerance] count as outside before any
        // chromaticity test.
        double minimum = Math.Min(encodedRed, Math.Min(encodedGreen, encodedBlue));
        double maximum = Math.Max(encodedRed, Math.Max(encodedGreen, encodedBlue));
        if (minimum < -rgbTolerance - 1e-9 || maximum > 1 + rgbTolerance + 1e-9) return true;
        // A linear sum below 1e-12 has no usable chromaticity and counts as inside.
        if (red + green + blue < 1e-12) return false;
        double x = matrix[0] * red + matrix[1] * green + matrix[2] * blue;
        double y = matrix[3] * red + matrix[4] * green + matrix[5] * blue;
        double sum = x + y + matrix[6] * red + matrix[7] * green + matrix[8] * blue;
        (x, y) = sum > 1e-12 ? (x / sum, y / sum) : (0.3127, 0.3290);
        // first and second are the weights of vertices 0 and 1; a point is inside when both are
        // non-negative and their sum is at most 1, each check with 1e-5 slack.
        double first = (ax * (x - px) + ay * (y - py)) / denominator;
        double second = (bx * (x - px) + by * (y - py)) / denominator;
        return first < -1e-5 || second < -1e-5 || first + second > 1 + 1e-5;
    }

    private static unsafe System.Runtime.Intrinsics.Vector256<double> Linear(
        System.Runtime.Intrinsics.Vector256<double> encoded, double* table)
    {
        // Clamps each lane to [0, 1] and scales it to the range 0 to 65535.
        var x = System.Runtime.Intrinsics.X86.Avx.Min(
            System.Runtime.Intrinsics.X86.Avx.Max(encoded, System.Runtime.Intrinsics.Vector256<double>.Zero),
            System.Runtime.Intrinsics.Vector256.Create(1d)) * System.Runtime.Intrinsics.Vector256.Create(65535d);
        var low = System.Runtime.Intrinsics.X86.Avx.ConvertToVector128Int32WithTruncation(x);
        // The upper index is capped at 65535, so an encoded 1.0 reads the last entry twice.
        var high = System.Runtime.Intrinsics.Vector128.Min(low + System.Runtime.Intrinsics.Vector128.Create(1), System.Runtime.Intrinsics.Vector128.Create(65535));
        // Gather scale 8 is the byte size of a double.
        var a = System.Runtime.Intrinsics.X86.Avx2.GatherVector256(table, low, 8);
        var b = System.Runtime.Intrinsics.X86.Avx2.GatherVector256(table, high, 8);
        // Interpolates linearly by the fractional part; e.g. 0.5 becomes 32767.5, halfway between
        // entries 32767 and 32768.
        return a + (b - a) * (x - System.Runtime.Intrinsics.X86.Avx.ConvertToVector256Double(low));
    }
}

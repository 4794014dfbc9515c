/*
 * Decides whether pixels fall inside a skin-tone window of hue, saturation and optional luminance,
 * and draws an isolation view that keeps matching pixels and greys out or clears the others.
 * RenderIsolation converts the frame to BGRA to get display colours. It then tests the native
 * pixels row by row in parallel, through one Matcher built per frame, and an optional Guide can
 * further limit which pixels count. The Matcher prepares colour-space coefficients and scaled
 * thresholds once. It then matches through a fixed-point matcher, an eight-lane vector mask or a
 * float test on luma and chroma from ReadSignal.
 */
namespace BroadcastMonitor.Scopes;

using System;
using System.Runtime.Intrinsics;
using System.Threading.Tasks;
using BroadcastMonitor.Core;

/// <summary>
/// Selects colours by broadcast hue, saturation and luminance.
/// </summary>
internal sealed record PictureSkinZebra(double HueLow, double HueHigh, double SaturationLow, double SaturationHigh, bool LuminosityEnabled,
    double LuminosityLow, double LuminosityHigh, PictureSkinDisplay Display = PictureSkinDisplay.Zebras)
{
    /// <summary>
    /// Hue is in degrees, and saturation and luminance are in percent. Matcher divides hue by 60
    /// and saturation by 100, and compares luma times 100 with the luminance bounds.
    /// </summary>
    private static readonly FacesTargets Targets = new(
        HueLow: 20, HueHigh: 80, SaturationLow: 10, SaturationHigh: 45, ExposureLow: 10, ExposureHigh: 55);

    public static readonly PictureSkinZebra Default = new(
        HueLow: Targets.HueLow, HueHigh: Targets.HueHigh, SaturationLow: Targets.SaturationLow,
        SaturationHigh: Targets.SaturationHigh, LuminosityEnabled: false,
        LuminosityLow: Targets.ExposureLow, LuminosityHigh: Targets.ExposureHigh,
        Display: PictureSkinDisplay.Zebras);

    public bool IsIsolation => Display != PictureSkinDisplay.Zebras;

    internal PictureSkinGuide? Guide { get; init; }

    /// <summary>
    /// With no Guide, every pixel is included.
    /// </summary>
    internal bool Includes(int x, int y) => Guide?.Includes(x, y) ?? true;

    /// <summary>
    /// Only TransparentIsolation writes zero alpha, for pixels that do not match. Every other mode
    /// writes alpha 255.
    /// </summary>
    public ScopeAlphaMode AlphaMode => Display == PictureSkinDisplay.TransparentIsolation
        ? ScopeAlphaMode.Premultiplied
        : ScopeAlphaMode.Opaque;

    /// <summary>
    /// The output buffer holds tightly packed BGRA rows of Width*4 bytes with no stride padding.
    /// All rows share one Matcher, which is a readonly struct.
    /// </summary>
    public void RenderIsolation(VideoFrame frame, byte[] pixels)
    {
        using var converted = VideoFrameConverter.Convert(frame, VideoPixelFormat.Bgra8);
        var transform = LuminanceTransform.For(frame);
        var matcher = CreateMatcher(frame);
        Parallel.For(0, frame.Height, ScopeParallel.Options, y =>
        {
            // The native row uses the frame's RowBytes stride. The converted row uses its own
            // stride but only reads the visible Width*4 bytes.
            ReadOnlySpan<byte> row = frame.Pixels.Slice(y * frame.RowBytes, frame.RowBytes);
            ReadOnlySpan<byte> original = converted.Pixels.Slice(y * converted.RowBytes, frame.Width * 4);
            Span<byte> output = pixels.AsSpan(y * frame.Width * 4, frame.Width * 4);
            var x = 0;
            // V210 is handled in groups of six pixels and other formats in eight lanes. For
            // example, width 1923 with step 8 covers x 0 to 1919 in vector blocks, and the scalar
            // loop finishes 1920 to 1922.
            var step = frame.PixelFormat == VideoPixelFormat.V210 ? 6 : 8;
            if (LuminanceTransform.SupportsSimd(frame.PixelFormat))
            {
                for (; x <= frame.Width - step; x += step)
                {
                    // A nonzero lane i in the mask means pixel x+i matched. The Guide region is
                    // checked only after that.
                    var mask = PictureSkinSimd.Match(row, x, frame, matcher);
                    for (var lane = 0; lane < step; lane++)
                    {
                        WriteIsolation(original, output, (x + lane) * 4,
                            Vector256.GetElement(mask, lane) != 0 && Includes(x + lane, y));
                    }
                }
            }
            // Resumes at the x where the vector loop stopped, or at 0 when the format has no SIMD
            // path.
            for (; x < frame.Width; x++)
            {
                var offset = x * 4;
                // Includes runs first, so pixels outside the Guide skip the colour test.
                WriteIsolation(original, output, offset, Includes(x, y) && matcher.MatchesPixel(row, x, y, frame, transform));
            }
        });
    }

    /// <summary>
    /// Source is BGRA, so offsets +2, +1 and +0 are red, green and blue. Matched pixels copy the
    /// original colour with full alpha. Other pixels become transparent black or an opaque grey.
    /// </summary>
    private void WriteIsolation(ReadOnlySpan<byte> source, Span<byte> destination, int offset, bool match)
    {
        if (match)
        {
            source.Slice(offset, 3).CopyTo(destination.Slice(offset, 3));
            destination[offset + 3] = 255;
            return;
        }

        if (Display == PictureSkinDisplay.TransparentIsolation)
        {
            destination.Slice(offset, 4).Clear();
            return;
        }

        var grey = (byte)ComponentReader.Rec709Luma(source[offset + 2], source[offset + 1], source[offset]);
        destination[offset] = destination[offset + 1] = destination[offset + 2] = grey;
        destination[offset + 3] = 255;
    }

    /// <summary>
    /// Builds a new Matcher on every call and passes no frame, so the fixed-point path is never
    /// taken here.
    /// </summary>
    public bool Matches(float luma, float cb, float cr, VideoColorSpace colorSpace = VideoColorSpace.Rec709) =>
        CreateMatcher(colorSpace).Matches(luma, cb, cr);

    internal Matcher CreateMatcher(VideoColorSpace colorSpace) => new(this, colorSpace);

    internal Matcher CreateMatcher(VideoFrame frame) => new(this, frame.ColorSpace, frame);

    internal readonly struct Matcher
    {
        private readonly double kr;
        private readonly double kb;
        private readonly double rCr;
        private readonly double bCb;
        private readonly double greenScale;
        private readonly double hueLow;
        private readonly double hueHigh;
        private readonly float saturationLow;
        private readonly float saturationHigh;
        private readonly float luminosityLow;
        private readonly float luminosityHigh;
        private readonly bool luminosityEnabled;
        internal readonly bool UsesFixedPoint;
        internal readonly PictureSkinFixedMatcher FixedPoint;

        /// <summary>
        /// Dividing hue by 60 gives sextant units, in which a full circle is 6: HueLow 20 becomes
        /// 0.333 and HueHigh 80 becomes 1.333. greenScale is 1/kg. For the Rec709 pair 0.2126 and
        /// 0.0722 used in ReadSignal, it is 1/0.7152, about 1.398.
        /// </summary>
        internal Matcher(PictureSkinZebra settings, VideoColorSpace colorSpace, VideoFrame? frame = null)
        {
            (kr, kb, rCr, bCb) = VectorscopeReference.Matrix(colorSpace);
            greenScale = 1 / (1 - kr - kb);
            hueLow = (float)settings.HueLow / 60d;
            hueHigh = (float)settings.HueHigh / 60d;
            saturationLow = (float)(settings.SaturationLow / 100d);
            saturationHigh = (float)(settings.SaturationHigh / 100d);
            luminosityLow = (float)settings.LuminosityLow;
            luminosityHigh = (float)settings.LuminosityHigh;
            luminosityEnabled = settings.LuminosityEnabled;
            // The fixed-point path applies only to a real frame whose format ExtendedRgbReader
            // does not support, and only when hue is within 0 to 360 and every percentage within 0
            // to 150. Otherwise FixedPoint stays at its default and is unused.
            UsesFixedPoint = frame is not null && !ExtendedRgbReader.Supports(frame.PixelFormat) && settings.HueLow is >= 0 and <= 360
                && settings.HueHigh is >= 0 and <= 360 && settings.SaturationLow is >= 0 and <= 150 && settings.SaturationHigh is >= 0 and <= 150
                && settings.LuminosityLow is >= 0 and <= 150 && settings.LuminosityHigh is >= 0 and <= 150;
            FixedPoint = UsesFixedPoint ? new PictureSkinFixedMatcher(frame!, settings, 14) : default;
        }

        internal bool MatchesPixel(ReadOnlySpan<byte> row, int x, int y, VideoFrame frame, LuminanceTransform transform)
        {
            if (UsesFixedPoint) return FixedPoint.MatchNativeChecked(row, x, y, frame, transform);
            ReadSignal(row, x, y, frame, transform, out var luma, out var cb, out var cr);
            return Matches(luma, cb, cr);
        }

        internal bool Matches(float luma, float cb, float cr)
        {
            // Rejects luma at or below zero, colourless pixels and, when the window is enabled,
            // luma outside the percentage bounds.
            if (luma <= 0 || (cb == 0 && cr == 0) || (luminosityEnabled && (luma * 100 < luminosityLow || luma * 100 > luminosityHigh))) return false;
            // Saturation is chroma length relative to luma, compared in squared form to avoid a
            // square root. For luma 0.5 with bounds 10 and 45, the squared bounds are 0.0025 and
            // 0.050625. Cb = Cr = 0.1 gives 0.02, which passes.
            var chroma = cb * cb + cr * cr;
            var low = saturationLow * luma;
            var high = saturationHigh * luma;
            if (chroma < low * low || chroma > high * high) return false;
            // Rebuilds R and B from luma and chroma, then solves Y = kr·R + kg·G + kb·B for G.
            var red = luma + rCr * cr;
            var blue = luma + bCb * cb;
            return HsvHue.InRange(red, (luma - kr * red - kb * blue) * greenScale, blue, hueLow, hueHigh);
        }

        /// <summary>
        /// Applies the same tests to eight pixels at once, with inclusive bounds as in the scalar
        /// path. Each passing lane is all ones. This calls AVX intrinsics directly, so it needs AVX
        /// hardware.
        /// </summary>
        internal Vector256<int> MatchMask(Vector256<float> luma, Vector256<float> cb, Vector256<float> cr)
        {
            var low = luma * Vector256.Create(saturationLow);
            var high = luma * Vector256.Create(saturationHigh);
            var chroma = cb * cb + cr * cr;
            var match = Vector256.AsInt32(Vector256.GreaterThan(luma, Vector256<float>.Zero) & Vector256.GreaterThan(chroma, Vector256<float>.Zero)
                & Vector256.GreaterThanOrEqual(chroma, low * low) & Vector256.LessThanOrEqual(chroma, high * high));
            if (luminosityEnabled)
                match &= Vector256.AsInt32(Vector256.GreaterThanOrEqual(luma * Vector256.Create(100f), Vector256.Create(luminosityLow))
                    & Vector256.LessThanOrEqual(luma * Vector256.Create(100f), Vector256.Create(luminosityHigh)));
            // MoveMask gives one bit per lane. The costly hue test runs only on four-lane halves
            // that still have a candidate.
            if (System.Runtime.Intrinsics.X86.Avx.MoveMask(Vector256.AsSingle(match)) == 0) return match;
            var mask = (System.Runtime.Intrinsics.X86.Avx.MoveMask(Vector256.AsSingle(match)) & 0x0F) == 0 ? 0
                : HueMask(Vector256.GetLower(luma), Vector256.GetLower(cb), Vector256.GetLower(cr));
            if ((System.Runtime.Intrinsics.X86.Avx.MoveMask(Vector256.AsSingle(match)) & 0xF0) != 0) mask |= HueMask(Vector256.GetUpper(luma), Vector256.GetUpper(cb), Vector256.GetUpper(cr)) << 4;
            // Turns the 8-bit hue mask back into lanes: lane i survives when bit 2^i is set. For
            // example, mask 0b101 keeps lanes 0 and 2.
            var bits = Vector256.Create(1, 2, 4, 8, 16, 32, 64, 128);
            return match & Vector256.Equals(Vector256.Create(mask) & bits, bits);
        }

        /// <summary>
        /// Works out HSV hue scaled by range (max minus min) in double precision, then compares it
        /// with range*low and range*high to avoid dividing. For RGB 0.8, 0.6, 0.4, red is max,
        /// range is 0.4 and lane is 0.2, which is 30°. That lies between 0.133 and 0.533.
        /// </summary>
        private int HueMask(Vector128<float> yy, Vector128<float> cbb, Vector128<float> crr)
        {
            var scaleKr = Vector256.Create(kr);
            var scaleKb = Vector256.Create(kb);
            var scaleRCr = Vector256.Create(rCr);
            var scaleBCb = Vector256.Create(bCb);
            var scaleGreen = Vector256.Create(greenScale);
            var ceiling = Vector256.Create(1d);
            var floor = Vector256<double>.Zero;
            var two = Vector256.Create(2d);
            var four = Vector256.Create(4d);
            var six = Vector256.Create(6d);
            var low = Vector256.Create(hueLow);
            var high = Vector256.Create(hueHigh);
            var lumaLane = System.Runtime.Intrinsics.X86.Avx.ConvertToVector256Double(yy);
            var cbLane = System.Runtime.Intrinsics.X86.Avx.ConvertToVector256Double(cbb);
            var crLane = System.Runtime.Intrinsics.X86.Avx.ConvertToVector256Double(crr);
            var red = lumaLane + crLane * scaleRCr;
            var blue = lumaLane + cbLane * scaleBCb;
            var green = (lumaLane - red * scaleKr - blue * scaleKb) * scaleGreen;
            red = Vector256.Min(ceiling, Vector256.Max(floor, red));
            green = Vector256.Min(ceiling, Vector256.Max(floor, green));
            blue = Vector256.Min(ceiling, Vector256.Max(floor, blue));
            var max = Vector256.Max(red, Vector256.Max(green, blue));
            var range = max - Vector256.Min(red, Vector256.Min(green, blue));
            var lane = Vector256.ConditionalSelect(Vector256.Equals(max, red), green - blue,
                Vector256.ConditionalSelect(Vector256.Equals(max, green), range * two + blue - red, range * four + red - green));
            // Negative values from the red sector wrap round by one full turn, 6*range.
            lane = Vector256.ConditionalSelect(Vector256.LessThan(lane, floor), lane + range * six, lane);
            var aboveLow = Vector256.GreaterThanOrEqual(lane, range * low);
            var belowHigh = Vector256.LessThanOrEqual(lane, range * high);
            // When low is above high, the window wraps past 360°, so either bound is enough.
            var accepted = hueLow > hueHigh ? aboveLow | belowHigh : aboveLow & belowHigh;
            // For grey pixels, range and lane are both 0, so both comparisons pass. They are
            // dropped unless the window, as tested here, contains hue zero.
            if (!(hueLow > hueHigh ? hueLow <= 0 || hueHigh >= 0 : hueLow <= 0 && hueHigh >= 0))
                accepted &= Vector256.GreaterThan(range, floor);
            // A four-lane double vector gives four result bits.
            return System.Runtime.Intrinsics.X86.Avx.MoveMask(accepted);
        }
    }

    /// <summary>
    /// Produces luma from 0 to 1 and Cb and Cr from about -0.5 to 0.5.
    /// </summary>
    public static void ReadSignal(ReadOnlySpan<byte> row, int x, int y, VideoFrame frame, LuminanceTransform transform,
        out float luma, out float cb, out float cr)
    {
        if (frame.PixelFormat is VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210)
        {
            PackedYuvReader.Read(frame, x, y, out var storedLuma, out var storedCb, out var storedCr, out var maximum);
            // Scales studio range to the sample depth. Maximum 1023 gives scale 4, so 10-bit Y 940
            // maps to (940-64)/876 = 1.0.
            var scale = (maximum + 1) / 256;
            luma = (storedLuma - (16 * scale)) / (219f * scale);
            cb = (storedCb - (128 * scale)) / (224f * scale);
            cr = (storedCr - (128 * scale)) / (224f * scale);
            return;
        }
        // Other formats are read as RGB, normalised by transform.Scale, and turned into YCbCr.
        // Colour spaces other than Rec601 and Rec2020 use the Rec709 coefficients.
        transform.ReadRgb(frame, row, x, frame.PixelFormat, out var redValue, out var greenValue, out var blueValue);
        var (kr, kb) = frame.ColorSpace switch { VideoColorSpace.Rec601 => (.299f, .114f), VideoColorSpace.Rec2020 => (.2627f, .0593f), _ => (.2126f, .0722f) };
        var red = (float)redValue / (float)transform.Scale;
        var green = (float)greenValue / (float)transform.Scale;
        var blue = (float)blueValue / (float)transform.Scale;
        luma = kr * red + (1 - kr - kb) * green + kb * blue;
        cb = (blue - luma) / (2f * (1 - kb));
        cr = (red - luma) / (2f * (1 - kr));
    }
}

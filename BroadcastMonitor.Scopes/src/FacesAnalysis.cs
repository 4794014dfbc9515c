/*
 * Measures skin tone on detected faces in a video frame and turns the results into camera advice.
 * SkinRegion maps a pixel to a forehead or cheek patch. It uses the face geometry when present;
 * otherwise it uses the eye and mouth landmarks, or a nose-based profile layout when the eyes sit
 * close together. Measure samples the face box on a grid, bins the samples into three regions,
 * keeps a colour-coherent subset chosen by SelectRegions, and may add grown samples. It then
 * reduces the sample lists to median, 10th and 90th percentile ranges through Range. MeasureScene
 * gathers whole-frame luma and a neutral colour cast, and Recommend, QuickGuidance and
 * RecommendCamera compare faces and scene against targets.
 */
using BroadcastMonitor.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows;
using Vector = System.Windows.Vector;

namespace BroadcastMonitor.Scopes;
internal static class FacesAnalysis
{
    /// <summary>
    /// Indexed by a region bitmask from 0 to 7, each entry lists the region indices whose bits are
    /// set; for example, mask 5 gives [0, 2]. Bit i stands for regions[i] in Measure, where index 0
    /// holds forehead samples, 1 the left cheek and 2 the right cheek.
    /// </summary>
    private static readonly int[][] RegionSubsets =
    [
        Array.Empty<int>(),
        [0], [1], [0, 1], [2], [0, 2], [1, 2], [0, 1, 2]
    ];

    /// <summary>
    /// Passing false limits the test to the two cheeks and leaves the forehead out.
    /// </summary>
    internal static bool IsSkinPatch(FaceDetection face, double x, double y, bool includeForehead = true) =>
        IsSkinPatch(face, x, y, includeForehead ? FaceSkinRegion.All : FaceSkinRegion.LeftCheek | FaceSkinRegion.RightCheek);

    /// <summary>
    /// SkinRegion yields at most one region for a point, so this is true only when that region is
    /// among the selected flags.
    /// </summary>
    internal static bool IsSkinPatch(FaceDetection face, double x, double y, FaceSkinRegion selected) =>
        (SkinRegion(face, x, y) & selected) != 0;

    internal static FaceSkinRegion SkinRegion(FaceDetection face, double x, double y)
    {
        // Points outside the detection box are rejected before any landmark math runs.
        if (!face.Bounds.Contains(x, y)) return FaceSkinRegion.None;
        // Face geometry, when present, fully decides the region; the landmark estimate below is
        // used only without it.
        if (face.Geometry is { } geometry) return geometry.Region(x, y);
        // Ordering the eyes by X makes `across` point image-right however the detector labelled
        // them, so a negative relativeX later means the image-left cheek.
        var left = face.EyeLeft.X <= face.EyeRight.X ? face.EyeLeft : face.EyeRight;
        var right = face.EyeLeft.X <= face.EyeRight.X ? face.EyeRight : face.EyeLeft;
        var across = right - left;
        double eyeWidth = across.Length;
        // Eyes closer than 30% of the box width are taken as a turned head and routed to the
        // profile layout; for example, a 200 px box with eyes 50 px apart goes there.
        if (eyeWidth < face.Bounds.Width * 0.3) return ProfileSkinRegion(face, x, y);
        // Eye spans under 4 px or above 80% of the box width are implausible for a frontal face,
        // so no region is returned.
        if (eyeWidth < 4 || eyeWidth > face.Bounds.Width * 0.8) return FaceSkinRegion.None;
        across /= eyeWidth;
        // Rotating the unit across vector by 90 degrees gives a vector that points down the face
        // in image coordinates; across (1, 0) gives down (0, 1).
        var down = new Vector(-across.Y, across.X);
        var center = new Point((left.X + right.X) / 2, (left.Y + right.Y) / 2);
        var offset = new Point(x, y) - center;
        // Both coordinates are in eye-distance units from the eye midpoint. For eyes at (100,100)
        // and (140,100), point (96,116) gives relativeX -0.6 and relativeY 0.4.
        double relativeX = Vector.Multiply(offset, across) / eyeWidth;
        double relativeY = Vector.Multiply(offset, down) / eyeWidth;
        var mouth = new Point((face.MouthLeft.X + face.MouthRight.X) / 2, (face.MouthLeft.Y + face.MouthRight.Y) / 2);
        // The mouth's distance below the eye line, in the same units, caps the cheek band so short
        // faces do not sample the mouth.
        double mouthY = Vector.Multiply(mouth - center, down) / eyeWidth;
        // Forehead: a band 0.55 to 0.85 eye widths above the eye line and within 0.38 to either
        // side. It is tested before the cheeks.
        if (Math.Abs(relativeX) < 0.38 && relativeY is > -0.85 and < -0.55) return FaceSkinRegion.Forehead;
        double lateral = Math.Abs(relativeX);
        // Cheek: 0.55 to 1.0 eye widths to the side, and below 0.35 but above min(0.58, 0.62 ×
        // mouthY). With mouthY 0.9 the upper limit is 0.558, so the point (-0.6, 0.4) above is
        // LeftCheek.
        return lateral is > 0.55 and < 1.0 && relativeY is > 0.35 && relativeY < Math.Min(0.58, mouthY * 0.62)
            ? relativeX < 0 ? FaceSkinRegion.LeftCheek : FaceSkinRegion.RightCheek
            : FaceSkinRegion.None;
    }

    private static FaceSkinRegion ProfileSkinRegion(FaceDetection face, double x, double y)
    {
        // Profile estimates are attempted only with a nose landmark and a detector confidence of
        // at least 0.9.
        if (face.Nose is not { } nose || face.Confidence < 0.9) return FaceSkinRegion.None;
        var bounds = face.Bounds;
        var eyes = new Point((face.EyeLeft.X + face.EyeRight.X) / 2, (face.EyeLeft.Y + face.EyeRight.Y) / 2);
        var mouth = new Point((face.MouthLeft.X + face.MouthRight.X) / 2, (face.MouthLeft.Y + face.MouthRight.Y) / 2);
        // Every landmark must lie inside the box; a landmark that falls outside leaves no region.
        if (!bounds.Contains(nose) || !bounds.Contains(face.EyeLeft) || !bounds.Contains(face.EyeRight)
            || !bounds.Contains(face.MouthLeft) || !bounds.Contains(face.MouthRight)) return FaceSkinRegion.None;
        // The nose-to-mouth vector sets the face's down direction and scale. It must be 8% to 40%
        // of the box height.
        var down = mouth - nose;
        double scale = down.Length;
        if (scale < bounds.Height * 0.08 || scale > bounds.Height * 0.4) return FaceSkinRegion.None;
        down /= scale;
        // A unit down vector whose Y is below 0.85 means the face is tilted more than about 32
        // degrees from vertical, which this layout rejects.
        if (down.Y < 0.85) return FaceSkinRegion.None;
        // Rotating down gives across, which points image-right for an upright face; down (0, 1)
        // gives across (1, 0).
        var across = new Vector(down.Y, -down.X);
        // All three projections are measured from the eye midpoint along the face axes.
        double mouthY = Vector.Multiply(mouth - eyes, down);
        double noseY = Vector.Multiply(nose - eyes, down);
        double noseX = Vector.Multiply(nose - eyes, across);
        // Plausibility gates: the mouth must be 20% to 65% of the box height below the eyes, the
        // nose 20% to 85% of the way to the mouth, and the nose offset sideways by at least 12% of
        // the box width.
        if (mouthY < bounds.Height * 0.2 || mouthY > bounds.Height * 0.65 || noseY < mouthY * 0.2 || noseY > mouthY * 0.85
            || Math.Abs(noseX) < bounds.Width * 0.12) return FaceSkinRegion.None;
        // The sign records which way the nose points. The nose must then sit in the outer 35% of
        // the box on that side; a right-pointing nose needs a normalized X of at least 0.65.
        double sign = Math.Sign(noseX);
        double norm = (nose.X - bounds.Left) / bounds.Width;
        if (sign > 0 ? norm < 0.65 : norm > 0.35) return FaceSkinRegion.None;
        var offset = new Point(x, y) - eyes;
        // Multiplying by sign mirrors the axis, so the band -0.32 to -0.06 always lies on the side
        // away from the nose. relativeY is a fraction of the eye-to-mouth distance.
        double relativeX = Vector.Multiply(offset, across) * sign / bounds.Width;
        double relativeY = Vector.Multiply(offset, down) / mouthY;
        // A right-pointing nose maps the sampled patch to LeftCheek, and a left-pointing nose to
        // RightCheek.
        return relativeX is > -0.32 and < -0.06 && relativeY is > 0.32 and < 0.62
            ? sign > 0 ? FaceSkinRegion.LeftCheek : FaceSkinRegion.RightCheek
            : FaceSkinRegion.None;
    }

    /// <summary>
    /// Returns null when fewer than 24 exposure samples survive. The include callback can veto
    /// individual pixels, and grow enables the FaceSampleGrowth extension.
    /// </summary>
    public static FaceMeasurements? Measure(VideoFrame frame, FaceDetection face, bool grow = true,
        Func<int, int, bool>? include = null)
    {
        // A performance scope is started only while the shared collector is enabled; otherwise the
        // default value is used.
        var scope = OperationPerformanceCollector.Shared.IsEnabled
            ? OperationPerformanceCollector.Shared.Begin(new(
                "Faces native skin measurement", "CPU", frame.Width, frame.Height, frame.PixelFormat.ToString()))
            : default;
        try
        {
            var transform = LuminanceTransform.For(frame);
            // Shared by the grid pass and the grown points, so both obey the frame's sample mask
            // and the include filter. A null include admits every pixel.
            void Accumulate(RegionSamples samples, int px, int py)
            {
                if ((frame.SampleMask is { } coreMask && !coreMask.Includes(px, py)) || include?.Invoke(px, py) == false)
                    return;
                transform.ReadRgbUnclamped(frame, frame.Pixels.Slice(py * frame.RowBytes, frame.RowBytes), px,
                    frame.PixelFormat, out int r, out int g, out int b);
                // Channels are divided by transform.Scale, and exposure and Cb/Cr are derived with
                // the Rec. 709 luma weights and chroma divisors.
                double red = r / (double)transform.Scale, green = g / (double)transform.Scale, blue = b / (double)transform.Scale;
                double exposure = 0.2126 * red + 0.7152 * green + 0.0722 * blue;
                double broadcastCb = (blue - exposure) / 1.8556, broadcastCr = (red - exposure) / 1.5748;
                // For packed YUV formats the native Y, Cb and Cr replace the RGB-derived values,
                // using studio range 16–235 and 128±112, multiplied by 4 for 10-bit V210. For
                // example, 8-bit Y=126 gives (126−16)/219 ≈ 0.502. RGB is still kept for the
                // median colour.
                if (frame.PixelFormat is VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210)
                {
                    PackedYuvReader.Read(frame, px, py, out int y, out int cb, out int cr, out _);
                    int scale = frame.PixelFormat == VideoPixelFormat.V210 ? 4 : 1;
                    exposure = (y - 16.0 * scale) / (219.0 * scale);
                    broadcastCb = (cb - 128.0 * scale) / (224.0 * scale);
                    broadcastCr = (cr - 128.0 * scale) / (224.0 * scale);
                }
                // Exposure is stored on a 0–100 scale, and every admitted pixel contributes
                // exposure and RGB, so these lists are the longest.
                samples.Exposure.Add(exposure * 100);
                samples.Red.Add(red);
                samples.Green.Add(green);
                samples.Blue.Add(blue);
                // Chroma normalized by exposure is kept only between 2% and 98% exposure, which
                // avoids dividing by near-zero luma and ignores clipped pixels.
                if (exposure is >= 0.02 and <= 0.98)
                {
                    samples.NormalizedCb.Add(broadcastCb / exposure);
                    samples.NormalizedCr.Add(broadcastCr / exposure);
                }
                double chroma = Math.Sqrt(broadcastCb * broadcastCb + broadcastCr * broadcastCr);
                // Hue is meaningful only with enough colour, so near-neutral pixels are dropped:
                // chroma under 0.003 or under 3% of exposure. For chroma 0.05 at exposure 0.5,
                // saturation is 10 and guide chroma is 10.
                if (exposure < 0.02 || exposure > 0.98 || chroma < 0.003 || chroma / exposure < 0.03) return;
                double hue = HsvHue.FromRgb(red, green, blue);
                samples.Hue.Add(hue);
                samples.Saturation.Add(chroma * 200);
                samples.GuideChroma.Add(chroma * 100 / exposure);
            }
            var regions = new RegionSamples[] { new(), new(), new() };
            // Clipping to the frame keeps the grid inside the pixel buffer when a face box
            // overhangs an edge.
            var bounds = Rect.Intersect(face.Bounds, new(0, 0, frame.Width, frame.Height));
            // The step aims for about 70 samples across the shorter box side; a 350×420 box gives
            // stride 5, and boxes under 140 px use every pixel.
            int stride = Math.Max(1, (int)(Math.Min(bounds.Width, bounds.Height) / 70));
            for (int py = (int)bounds.Top; py < bounds.Bottom; py += stride)
                for (int px = (int)bounds.Left; px < bounds.Right; px += stride)
                    if (SkinRegion(face, px, py) is { } region and not FaceSkinRegion.None)
                        Accumulate(regions[region == FaceSkinRegion.LeftCheek ? 1 : region == FaceSkinRegion.Forehead ? 0 : 2],
                            px, py);
            // Returns the coherent region mask and whether a single patch had to be chosen by
            // closeness to skin hue.
            var (selected, reference) = SelectRegions(regions);
            var exposure = new List<double>(); var hue = new List<double>(); var saturation = new List<double>();
            var guideChroma = new List<double>(); var red = new List<double>(); var green = new List<double>(); var blue = new List<double>();
            // Bit i of the mask selects regions[i]; only the selected regions feed the combined
            // lists.
            for (int i = 0; i < 3; i++) if ((selected & (FaceSkinRegion)(1 << i)) != 0)
            {
                exposure.AddRange(regions[i].Exposure); hue.AddRange(regions[i].Hue); saturation.AddRange(regions[i].Saturation);
                guideChroma.AddRange(regions[i].GuideChroma);
                red.AddRange(regions[i].Red); green.AddRange(regions[i].Green); blue.AddRange(regions[i].Blue);
            }
            FaceSampleGrowth? grown = null;
            // Growth runs only when it is requested, at least two regions agree, no hue-based
            // fallback was used and there are at least 16 hue samples.
            if (grow && !reference && BitOperations.PopCount((uint)selected) >= 2 && hue.Count >= 16)
            {
                var referenceCb = new List<double>(); var referenceCr = new List<double>();
                for (int i = 0; i < 3; i++) if ((selected & (FaceSkinRegion)(1 << i)) != 0)
                {
                    referenceCb.AddRange(regions[i].NormalizedCb); referenceCr.AddRange(regions[i].NormalizedCr);
                }
                // The medians of the selected regions' normalized Cb and Cr serve as the skin
                // colour reference. Twice the current exposure sample count is passed along as
                // well.
                if (referenceCb.Count >= 16)
                {
                    grown = FaceSampleGrowth.Create(frame, face, selected, bounds, stride,
                        Range(referenceCb).Median, Range(referenceCr).Median, exposure.Count * 2, include);
                    var grownRegion = new RegionSamples();
                    // Grown points go through the same Accumulate filters and are appended to the
                    // combined lists after the region samples.
                    foreach (var (px, py) in grown.Points()) Accumulate(grownRegion, px, py);
                    exposure.AddRange(grownRegion.Exposure); hue.AddRange(grownRegion.Hue); saturation.AddRange(grownRegion.Saturation);
                    guideChroma.AddRange(grownRegion.GuideChroma);
                    red.AddRange(grownRegion.Red); green.AddRange(grownRegion.Green); blue.AddRange(grownRegion.Blue);
                }
            }
            // Hue, saturation and guide chroma ranges each need 16 samples, otherwise they are
            // null. The median colour is the per-channel median, not one sampled pixel.
            return exposure.Count < 24 ? null : new(Range(exposure), hue.Count >= 16 ? HueRange(hue) : null,
                saturation.Count >= 16 ? Range(saturation) : null, exposure.Count, selected, reference,
                System.Windows.Media.Color.FromRgb(MedianByte(red), MedianByte(green), MedianByte(blue)), grown,
                face.Geometry is not null, guideChroma.Count >= 16 ? Range(guideChroma) : null);
        }
        catch
        {
            // The started scope is replaced by its default value before rethrowing, so the finally
            // block calls Complete on the default instead of the started scope.
            scope = default;
            throw;
        }
        finally { scope.Complete(); }
    }

    /// <summary>
    /// Converts a 0–1 channel median to a byte. For example, 0.5 gives 127.5, which Math.Round
    /// rounds to even as 128; clamping guards against unclamped reads.
    /// </summary>
    private static byte MedianByte(List<double> values) =>
        (byte)Math.Clamp(Math.Round(Range(values).Median * 255), 0, 255);

    /// <summary>
    /// A region is valid with at least 24 exposure samples and available with at least 8 normalized
    /// chroma samples. Only available regions take part in the subset search.
    /// </summary>
    private static (FaceSkinRegion Region, bool Reference) SelectRegions(RegionSamples[] regions)
    {
        int available = 0, valid = 0;
        var cb = new double[3]; var cr = new double[3]; var referenceDistance = new double[3];
        // The hue used as the skin reference for tie-breaks and fallback detection, matching the
        // centre used by HueRange.
        double skinHue = 27.5;
        for (int i = 0; i < 3; i++)
        {
            var region = regions[i];
            if (region.Exposure.Count < 24) continue;
            valid |= 1 << i;
            if (region.NormalizedCb.Count < 8) continue;
            available |= 1 << i;
            cb[i] = Range(region.NormalizedCb).Median;
            cr[i] = Range(region.NormalizedCr).Median;
            // A region with fewer than 8 hue samples gets an infinite reference distance, so it
            // never wins a tie on hue.
            referenceDistance[i] = region.Hue.Count >= 8
                ? HueDistance(HueRange(region.Hue).Median, skinHue) : double.PositiveInfinity;
        }
        // With no chroma data anywhere, every valid region is returned without the fallback flag;
        // the mask can be zero.
        if (available == 0) return ((FaceSkinRegion)valid, false);
        // Two regions agree when their normalized Cb/Cr medians are within 0.12 of each other.
        // They must also either have median hues within 20 degrees, or be exempt from the hue
        // check because one of them is near neutral (under 0.03) or has no hue samples. For
        // example, Cb and Cr differences of 0.05 each give 0.071, which passes.
        bool Compatible(int first, int second) =>
            Math.Sqrt(Math.Pow(cb[first] - cb[second], 2) + Math.Pow(cr[first] - cr[second], 2)) <= 0.12 &&
            (Math.Sqrt(cb[first] * cb[first] + cr[first] * cr[first]) < 0.03 ||
             Math.Sqrt(cb[second] * cb[second] + cr[second] * cr[second]) < 0.03 ||
             regions[first].Hue.Count == 0 || regions[second].Hue.Count == 0 ||
             HueDistance(HueRange(regions[first].Hue).Median, HueRange(regions[second].Hue).Median) <= 20);
        // A joint constrained search preserves principled split selections, for example forehead+right-cheek.
        int selectedMask = 0, selectedSize = 0;
        double selectedReference = double.PositiveInfinity;
        // Each nonzero mask is tried in turn. Subsets must use only available regions and be
        // pairwise compatible, and a single region always is.
        for (int mask = 1; mask <= 7; mask++)
        {
            if ((mask & available) != mask) continue;
            var subset = RegionSubsets[mask];
            bool coherent = true;
            for (int i = 0; i < subset.Length && coherent; i++)
                for (int j = i + 1; j < subset.Length && coherent; j++)
                    coherent = Compatible(subset[i], subset[j]);
            if (!coherent) continue;
            double distance = subset.Average(i => referenceDistance[i]);
            // Larger subsets win; at equal size the lower mean hue distance wins, and a strict
            // comparison keeps the earlier mask when distances are equal.
            if (subset.Length > selectedSize || subset.Length == selectedSize && distance < selectedReference)
            {
                selectedMask = mask; selectedSize = subset.Length; selectedReference = distance;
            }
        }
        // The fallback flag is set when only one region could be chosen even though more than one
        // was available.
        return ((FaceSkinRegion)selectedMask, selectedSize == 1 && BitOperations.PopCount((uint)available) > 1);
    }

    /// <summary>
    /// Circular hue distance in degrees; 350 and 10 give |340| then min(340, 20) = 20.
    /// </summary>
    private static double HueDistance(double first, double second)
    {
        double difference = Math.Abs(first - second) % 360;
        return Math.Min(difference, 360 - difference);
    }

    /// <summary>
    /// Returns null when no grid point passes the mask and the include filter.
    /// </summary>
    internal static FacesSceneLuminance? MeasureScene(VideoFrame frame, Func<int, int, bool>? include = null)
    {
        var transform = LuminanceTransform.For(frame);
        var exposure = new List<double>(128 * 72);
        var neutralCast = new List<double>();
        var neutralRegions = new HashSet<int>();
        // Up to 128×72 points sit at cell centres; in a 1920-wide frame column 0 samples x = 7.
        int xSpan = Math.Min(128, frame.Width), ySpan = Math.Min(72, frame.Height);
        int nearBlack = 0, nearClip = 0;
        for (int gy = 0; gy < ySpan; gy++)
            for (int gx = 0; gx < xSpan; gx++)
            {
                int px = (int)((gx + 0.5) * frame.Width / xSpan), py = (int)((gy + 0.5) * frame.Height / ySpan);
                if (frame.SampleMask is { } coreMask && !coreMask.Includes(px, py)) continue;
                if (include?.Invoke(px, py) == false) continue;
                double luma;
                if (frame.PixelFormat is VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210)
                {
                    PackedYuvReader.Read(frame, px, py, out int y, out _, out _, out _);
                    int scale = frame.PixelFormat == VideoPixelFormat.V210 ? 4 : 1;
                    // Packed formats take luma from native Y on the same studio-range scale as
                    // Measure; other formats use Rec. 709 weights on the RGB read.
                    luma = (y - 16.0 * scale) * 100 / (219.0 * scale);
                }
                else
                {
                    var row = frame.Pixels.Slice(py * frame.RowBytes, frame.RowBytes);
                    transform.ReadRgbUnclamped(frame, row, px, frame.PixelFormat, out int r, out int g, out int b);
                    luma = (0.2126 * r + 0.7152 * g + 0.0722 * b) * 100 / transform.Scale;
                }
                exposure.Add(luma);
                // RGB is read for every format, including packed ones, because the neutral-cast
                // test below needs channel values.
                var row2 = frame.Pixels.Slice(py * frame.RowBytes, frame.RowBytes);
                transform.ReadRgbUnclamped(frame, row2, px, frame.PixelFormat, out int red, out int green, out int blue);
                double darkest = Math.Min(red, Math.Min(green, blue));
                double brightest = Math.Max(red, Math.Max(green, blue));
                // Neutral candidates are mid-tone points, between 35 and 90 luma, with no zero
                // channel, below 98% of full scale and with a channel spread of at most 25% of the
                // brightest channel.
                if (luma >= 35 && luma <= 90 && darkest > 0 && brightest < transform.Scale * 0.98 &&
                    (brightest - darkest) / brightest <= 0.25)
                {
                    // Cast is (B − R)/(R + G + B), so positive values mean bluer neutrals. The
                    // region key numbers the point's cell in a 3×3 grid, from 0 to 8.
                    neutralCast.Add((double)(blue - red) / (red + green + blue));
                    neutralRegions.Add((gy * 3 / ySpan) * 3 + gx * 3 / xSpan);
                }
                if (luma <= 2) nearBlack++;
                if (luma >= 98) nearClip++;
            }
        if (exposure.Count == 0) return null;
        // Range sorts exposure in place, and the P99 interpolation below depends on that sorted
        // order.
        var range = Range(exposure);
        double high99Position = (exposure.Count - 1) * 0.99;
        int low = (int)high99Position, high = Math.Min(low + 1, exposure.Count - 1);
        double high99 = exposure[low] + (exposure[high] - exposure[low]) * (high99Position - low);
        // A cast range is reported only with at least 64 neutral samples spread over at least 3 of
        // the 9 grid cells.
        return new(range, high99, nearBlack * 100.0 / exposure.Count, nearClip * 100.0 / exposure.Count,
            neutralCast.Count >= 64 && neutralRegions.Count >= 3 ? Range(neutralCast) : null);
    }

    /// <summary>
    /// Sorts the caller's list in place and interpolates linearly between neighbours. For [1,2,3,4]
    /// the median is 2.5, P10 is 1.3 and P90 is 3.7. Callers must pass at least one value.
    /// </summary>
    internal static FaceRange Range(List<double> values)
    {
        double Quantile(double fraction)
        {
            double position = (values.Count - 1) * fraction;
            int low = (int)position, high = Math.Min(low + 1, values.Count - 1);
            return values[low] + (values[high] - values[low]) * (position - low);
        }
        values.Sort();
        return new(Quantile(.5), Quantile(.1), Quantile(.9));
    }

    internal static FaceRange? HueRange(List<double> values) =>
        HsvHue.Normalize(Range(values.Select(value => HsvHue.Near(value, 27.5)).ToList()))!;

    /// <summary>
    /// Each channel's median is taken separately across faces that have a colour, so the result
    /// need not match any one face; with no colours it returns null.
    /// </summary>
    internal static System.Windows.Media.Color? CombinedMedianColor(IEnumerable<FaceMeasurements> faces)
    {
        var colors = faces.Where(face => face.MedianColor is not null).Select(face => face.MedianColor!.Value).ToArray();
        if (colors.Length == 0) return null;
        byte Median(Func<System.Windows.Media.Color, byte> channel) =>
            (byte)Math.Round(Range(colors.Select(color => (double)channel(color)).ToList()).Median);
        return System.Windows.Media.Color.FromRgb(Median(c => c.R), Median(c => c.G), Median(c => c.B));
    }

    internal static string Recommend(FaceMeasurements sample, FacesTargets targets)
    {
        if (sample is null) return "Insufficient visible skin. Face forward and check the sampled regions.";
        // The hue is re-expressed near the midpoint of the hue targets before it is compared with
        // them.
        sample = sample with { Hue = HsvHue.Near(sample.Hue, (targets.HueLow + targets.HueHigh) / 2) };
        var advice = new List<string>();
        if (sample.ReferenceFallback)
            advice.Add("Regions disagree; one patch was selected by skin-reference hue. Inspect the highlighted patch before adjusting the camera.");
        // At most one exposure line is added: a highlight P90 above 95 takes precedence over the
        // median checks.
        if (sample.Exposure.High > 95) advice.Add("Highlights approach clipping: close iris or add ND; on prosumer gear lower manual exposure/ISO or use negative exposure compensation.");
        else if (sample.Exposure.Median > targets.ExposureHigh) advice.Add("Above the exposure guide: check highlight detail and the intended look; natural complexion and lighting affect brightness. If too bright, consider closing iris or adding ND; on prosumer gear reduce manual exposure/ISO or exposure compensation.");
        else if (sample.Exposure.Median < targets.ExposureLow) advice.Add("Below the exposure guide: check shadow detail and noise; darker skin can naturally read lower. If detail is being lost, consider opening iris or removing ND before adding gain; on prosumer gear open aperture or raise ISO/exposure compensation cautiously.");
        if (sample.Hue is not { } hue) advice.Add("Skin chroma is too weak or clipped for reliable color advice.");
        else if (hue.Median < targets.HueLow || hue.Median > targets.HueHigh)
            advice.Add((hue.Median < targets.HueLow
                ? "Hue is toward red/magenta relative to the guide; this may reflect lighting, makeup or natural undertone. "
                : "Hue is toward yellow/green relative to the guide; this may reflect lighting, makeup or natural undertone. ") +
                "Compare against a trusted reference and verify neutral lighting/white balance first. If a cast is confirmed, broadcast: consider R/B paint or skin-detail hue; prosumer: consider WB temperature/tint or picture-profile hue. Preserve natural complexion differences.");
        // Saturation guidance uses exposure-normalized chroma, so a dark and a bright face with
        // the same colour are judged alike.
        if (sample.ExposureNormalizedChroma is { } chroma &&
            (chroma.Median < targets.SaturationLow || chroma.Median > targets.SaturationHigh))
            advice.Add(chroma.Median > targets.SaturationHigh
                ? "Brightness-compensated chroma is above the selected guide: complexion and lighting can still explain this. Compare against a reference; if color appears excessive, broadcast: consider reducing chroma/skin saturation; prosumer: consider reducing picture-profile saturation."
                : "Brightness-compensated chroma is below the selected guide: natural complexion differences can still explain this. Compare against a reference; if color appears washed out, broadcast: consider increasing chroma; prosumer: consider picture-profile saturation.");
        // RecommendCamera detects this message by its "Within selected guides" prefix, so the two
        // must change together.
        return advice.Count == 0 ? "Within selected guides. Preserve natural tone differences and the intended look; compare against a trusted reference."
            : string.Join("\n", advice);
    }

    internal static FacesQuickGuidance QuickGuidance(IReadOnlyList<FaceMeasurements> faces, FacesTargets targets,
        FacesSceneLuminance? scene = null)
    {
        // Faces without an exposure range are ignored; with none left, hue stays Waiting and
        // exposure is judged from the scene alone.
        var measured = faces.Where(face => face?.Exposure is not null).ToArray();
        FaceAdjustment hue = FaceAdjustment.Waiting;
        if (measured.Length > 0)
        {
            if (measured.Any(face => face.Hue is null || face.ReferenceFallback)) hue = FaceAdjustment.Check;
            else
            {
                double center = (targets.HueLow + targets.HueHigh) / 2;
                double first = measured.Min(face => HsvHue.Near(face.Hue!.Median, center));
                double last = measured.Max(face => HsvHue.Near(face.Hue!.Median, center));
                // A spread of hue medians wider than the target band is a conflict and gives
                // Check. Otherwise the low side is tested first. With targets 20–35 and medians 18
                // and 30, the spread 12 fits, and 18 < 20 gives Decrease.
                hue = last - first > targets.HueHigh - targets.HueLow ? FaceAdjustment.Check
                    : first < targets.HueLow ? FaceAdjustment.Decrease
                    : last > targets.HueHigh ? FaceAdjustment.Increase : FaceAdjustment.Okay;
            }
        }
        var exposure = FaceAdjustment.Waiting;
        // With no scene the lifted nullable comparison is false, so neither limit applies.
        bool clipLimited = scene?.NearClipPercent >= 0.5;
        bool shadowLimited = scene is { Exposure.Median: < 10, NearBlackPercent: >= 10 };
        if (measured.Length == 0) exposure = clipLimited && shadowLimited ? FaceAdjustment.Check :
            clipLimited ? FaceAdjustment.Decrease : shadowLimited ? FaceAdjustment.Increase :
            scene is null ? FaceAdjustment.Waiting : FaceAdjustment.Okay;
        else
        {
            double first = measured.Min(face => face.Exposure.Median);
            double last = measured.Max(face => face.Exposure.Median);
            double peak = measured.Max(face => face.Exposure.High);
            bool lift = first < targets.ExposureLow;
            bool lower = last > targets.ExposureHigh || peak > 95 || clipLimited;
            // A lift turns into Check when it collides with a need to lower. It also does when
            // raising the darkest face to the target would push the worst highlight past 95, or
            // would scale the scene P99 past 95. For example, with low 40, darkest face 30 and P99
            // 80, 80 × 40/30 ≈ 107 gives Check.
            exposure = last - first > targets.ExposureHigh - targets.ExposureLow ||
                lift && (lower || peak + targets.ExposureLow - first > 95 ||
                    (scene is not null && (first <= 0 || scene.High99 * targets.ExposureLow / first > 95)))
                || (lower && scene is { NearBlackPercent: >= 10 })
                ? FaceAdjustment.Check :
                lift ? FaceAdjustment.Increase : lower ? FaceAdjustment.Decrease : FaceAdjustment.Okay;
        }
        double Distance(double hue)
        {
            hue = HsvHue.Near(hue, (targets.HueLow + targets.HueHigh) / 2);
            return hue < targets.HueLow ? targets.HueLow - hue : hue > targets.HueHigh ? hue - targets.HueHigh : 0;
        }
        // Temperature follows the scene's neutral cast only when its P10–P90 spread is at most
        // 0.06. Otherwise it is Check, or Waiting without a scene.
        var temperature = scene is { TemperatureCast: { } cast } && cast.High - cast.Low <= 0.06
            ? cast.Median > 0.025 ? FaceAdjustment.Increase : cast.Median < -0.025 ? FaceAdjustment.Decrease : FaceAdjustment.Okay
            : scene is null ? FaceAdjustment.Waiting : FaceAdjustment.Check;
        if (temperature == FaceAdjustment.Increase || temperature == FaceAdjustment.Decrease)
        {
            int direction = temperature == FaceAdjustment.Increase ? 1 : -1;
            foreach (var face in measured)
            {
                // A face without hue or saturation, or one that used the fallback, cannot be
                // checked, so the advice downgrades to Check.
                if (face.ReferenceFallback || face.Hue is null || face.Saturation is null)
                {
                    temperature = FaceAdjustment.Check;
                    break;
                }
                // An RGB colour is rebuilt for the face: the unit RGB for the median hue is scaled
                // so its Cb/Cr magnitude equals the measured chroma, then offset so its luma
                // equals the median exposure.
                double chroma = face.Saturation.Median / 200;
                HsvHue.UnitRgb(face.Hue.Median, out double red, out double green, out double blue);
                double luma = 0.2126 * red + 0.7152 * green + 0.0722 * blue;
                double cb = (blue - luma) / 1.8556, cr = (red - luma) / 1.5748;
                double scale = chroma / Math.Max(1e-12, Math.Sqrt(cb * cb + cr * cr));
                double pedestal = face.Exposure.Median / 100 - scale * luma;
                red = pedestal + scale * red;
                green = pedestal + scale * green;
                blue = pedestal + scale * blue;
                // The shift simulates a white-balance move of 2% of exposure, adding to red and
                // taking from blue; at exposure 50 and Increase it is 0.01.
                double tolerance = direction * 0.02 * Math.Max(0, face.Exposure.Median / 100);
                double after = Distance(HsvHue.FromRgb(red + tolerance, green, blue - tolerance));
                // If that move pushes the hue more than half a degree further outside the target
                // band, the shared correction would hurt this face.
                if (after > Distance(face.Hue.Median) + 0.5)
                {
                    temperature = FaceAdjustment.Check;
                    break;
                }
            }
        }
        return new(hue, exposure, temperature);
    }

    internal static string RecommendCamera(IReadOnlyList<FaceMeasurements> faces, FacesTargets targets,
        FacesSceneLuminance? scene = null)
    {
        // With no non-null faces the message is fixed.
        var measured = faces.Where(face => face is not null).ToArray();
        if (measured.Length == 0) return "Camera adjustment • no reliable skin samples from visible faces.";
        var advice = new List<string>();
        double minExposure = measured.Min(face => face.Exposure.Median), maxExposure = measured.Max(face => face.Exposure.Median);
        double worstHighlight = measured.Max(face => face.Exposure.High);
        // Additive headroom test: raising the darkest face by (low − darkest) would lift the worst
        // highlight above 95.
        bool liftNeedsHeadroom = minExposure < targets.ExposureLow &&
            worstHighlight + targets.ExposureLow - minExposure > 95;
        // Multiplicative test against the scene: scaling by low/darkest would push the scene P99
        // above 95. A darkest median at or below zero always counts as limited.
        bool liftLimited = scene is not null && minExposure < targets.ExposureLow &&
            (minExposure <= 0 || scene.High99 * targets.ExposureLow / minExposure > 95);
        bool span = maxExposure - minExposure > targets.ExposureHigh - targets.ExposureLow || liftNeedsHeadroom;
        bool limited = span || liftLimited;
        // The exposure sent to Recommend is the darkest face when it is under target, else the
        // brightest when it is over target, else the mean.
        double exposureAdjustment = minExposure < targets.ExposureLow ? minExposure :
            maxExposure > targets.ExposureHigh ? maxExposure : measured.Average(face => face.Exposure.Median);
        if (limited)
        {
            if (span) advice.Add("Face brightness spans the exposure guide: natural complexion differences are expected. Check shadow detail and highlights before changing exposure; if detail is lost, balance lighting first. A shared iris, gain/ISO or exposure compensation change could compromise another face.");
            if (worstHighlight > 95) advice.Add("Skin highlights approach clipping on at least one face; reduce that subject's lighting or reflections while protecting darker faces.");
            // When limited, the midpoint exposure and zero highlight keep Recommend from adding
            // its own exposure line, because the limitation is explained here instead.
            exposureAdjustment = (targets.ExposureLow + targets.ExposureHigh) / 2;
            worstHighlight = 0;
        }
        if (scene is not null)
        {
            // Invariant formatting keeps the decimal separator fixed whatever the UI culture is.
            advice.Add(FormattableString.Invariant($"Scene luma: median {scene.Exposure.Median:0.#} IRE, P10–P90 {scene.Exposure.Low:0.#}–{scene.Exposure.High:0.#}, P99 {scene.High99:0.#}; near black {scene.NearBlackPercent:0.#}%, near clipping {scene.NearClipPercent:0.#}%."));
            if (liftLimited)
                advice.Add("The scene has limited highlight headroom for brighter faces. Check whether bright areas are important detail or intentional lights/reflections; consider subject lighting or fill before raising shared iris/gain/ISO.");
            else if (scene.NearClipPercent >= 0.5)
                advice.Add("Some scene highlights are near clipping. Check important background detail before increasing exposure; lights and reflections may intentionally clip.");
            if (maxExposure > targets.ExposureHigh && scene.NearBlackPercent >= 10)
                advice.Add("Much of the scene is near black: check shadow detail before lowering shared exposure for a bright face; subject lighting may offer a better balance.");
            if (scene.Exposure.Median < 10) advice.Add("The scene is predominantly dark; this may be intentional. Judge useful face/shadow detail rather than lifting the scene toward a standard brightness.");
        }
        var hues = measured.Select(face => (FaceRange?)HsvHue.Near(face.Hue, (targets.HueLow + targets.HueHigh) / 2)).Where(v => v is not null).Select(v => v!).ToArray();
        var chroma = measured.Select(face => face.ExposureNormalizedChroma).Where(value => value is not null).Select(value => value!).ToArray();
        // Merges per-face ranges into one. A conflict is a spread wider than the band (additive),
        // or, for chroma, low/first > high/last, meaning that scaling up to the low limit would
        // overshoot the high limit. With targets 20–40 and medians 15 and 35, 1.33 > 1.14 is a
        // conflict.
        FaceRange? Combine(FaceRange[] values, double low, double high, string conflictAdvice, bool multiplicative)
        {
            if (values.Length == 0) return null;
            double first = values.Min(range => range.Median), last = values.Max(range => range.Median);
            bool conflict = multiplicative ? first <= 0 ? low > 0 && last > 0 : low / first > high / last
                : last - first > high - low;
            // Without a conflict the median is the extreme face outside the band, else the mean,
            // with the outermost P10 and P90.
            if (!conflict) return new(first < low ? first : last > high ? last : values.Average(range => range.Median), values.Min(range => range.Low), values.Max(range => range.High));
            advice.Add(conflictAdvice);
            // On a conflict the advice is recorded and the band midpoint is returned, so Recommend
            // adds no second direction for the same quantity.
            return new((low + high) / 2, first, last);
        }
        var mergedHue = Combine(hues, targets.HueLow, targets.HueHigh,
            "Face hues differ across the selected guide: check natural undertones, mixed lighting, makeup and sampled regions before considering shared R/B paint, white-balance temperature/tint or profile hue.", false);
        var mergedChroma = Combine(chroma, targets.SaturationLow, targets.SaturationHigh,
            "Brightness-compensated face chroma differs across the selected guide: natural complexion differences can explain this. Compare references before considering shared broadcast chroma or prosumer picture-profile saturation.", true);
        var merged = new FaceMeasurements(new(exposureAdjustment, measured.Min(face => face.Exposure.Low), worstHighlight),
            mergedHue, mergedChroma, measured.Sum(face => face.Samples), FaceSkinRegion.All, false, null,
            null, false, mergedChroma);
        string single = Recommend(merged, targets);
        // The generic in-guides sentence is suppressed when more specific advice already exists.
        if (advice.Count == 0 || !single.StartsWith("Within selected guides", StringComparison.Ordinal)) advice.Add(single);
        if (measured.Any(face => face.ReferenceFallback)) advice.Add("At least one face uses a single region selected by skin-reference hue; inspect the highlighted regions before adjusting.");
        if (hues.Length < measured.Length && hues.Length > 0) advice.Add("Some visible faces have unreliable chroma; color guidance uses only the measurable faces.");
        return $"Camera adjustment • {measured.Length} measured visible {(measured.Length == 1 ? "face" : "faces")}\n{string.Join("\n", advice)}";
    }

    /// <summary>
    /// Per-region sample lists. Exposure and RGB hold every admitted pixel, normalized Cb/Cr only
    /// pixels between 2% and 98% exposure, and hue, saturation and guide chroma only chromatic
    /// pixels, so their counts differ.
    /// </summary>
    private sealed class RegionSamples
    {
        public readonly List<double> Exposure = new();
        public readonly List<double> Hue = new();
        public readonly List<double> Saturation = new();
        public readonly List<double> GuideChroma = new();
        public readonly List<double> NormalizedCb = new();
        public readonly List<double> NormalizedCr = new();
        public readonly List<double> Red = new();
        public readonly List<double> Green = new();
        public readonly List<double> Blue = new();
    }
}

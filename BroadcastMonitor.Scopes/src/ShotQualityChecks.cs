/*
 * Turns face detections in a grayscale frame into shot-quality numbers, then maps those numbers
 * and temporal readings to ShotResult verdicts. Measure crops each face from the native-resolution
 * image and takes a Laplacian variance as detail. It samples skin pixels for brightness, clipping
 * and left/right cheek balance. It then compares average face brightness with the face-free area
 * of the small image. Focus, Lighting and Separation read the resulting ShotQuality; Consistency,
 * StyleConsistency and Flicker read a ShotTemporalReading, and ShotStyle softens some failures
 * into "◇" prompts.
 */
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BroadcastMonitor.Scopes;

internal sealed record ShotQuality(
    double? Focus,
    double? LightingDifference,
    double? Separation,
    double FaceClipPercent)
{
    /// <summary>
    /// Per-face measurements in the order the faces were passed in; stays empty when Measure
    /// returns early because there are no faces.
    /// </summary>
    internal IReadOnlyList<ShotFaceQuality> Faces { get; init; } = Array.Empty<ShotFaceQuality>();
}
internal sealed record ShotTemporalReading(
    double? Shake,
    double? ExposureDrift,
    double? ColorDrift,
    bool? Flicker,
    bool? Banding,
    int Samples)
{
    internal IReadOnlyList<ShotLine> Motion { get; init; } = Array.Empty<ShotLine>();
    internal double? MotionSpeed { get; init; }
    internal ShotMask ExposureMask { get; init; }
    internal ShotMask ColorMask { get; init; }
    internal ShotMask FlickerMask { get; init; }
    internal ShotMask BandMask { get; init; }
}
internal static class ShotQualityChecks
{
    /// <summary>
    /// Noise above 3 is tested first, so a noisy frame gets the noise warning whatever the detail
    /// value. Detail below 35 counts as soft, and Creative turns that failure into a "◇" prompt;
    /// for example, detail 20 with noise 2 under General gives "!".
    /// </summary>
    internal static ShotResult Focus(double? focus, double? noise, ShotStyle style = ShotStyle.General)
    {
        if (noise is > 3) return new ShotResult("!", "Noise may mask softness · check eyes", false, false, "Reduce gain; check focus");
        if (focus is not { } detail)
            return new ShotResult("—", "Not enough face detail", false, true);
        if (detail < 35 && style == ShotStyle.Creative)
            return new ShotResult("◇", "Soft face detail · confirm intended focus plane", false, true);
        return detail < 35
            ? new ShotResult("!", "Face detail is soft · check focus / motion blur", false, false, "Check eye focus")
            : new ShotResult("☑", "Face detail present · verify eyes at 1:1", true, false);
    }
    /// <summary>
    /// Clipping in 0.5 percent or more of sampled face pixels outranks any contrast reading.
    /// Contrast above 20 fails, except under Creative, where it only asks for confirmation.
    /// </summary>
    internal static ShotResult Lighting(ShotQuality quality, ShotStyle style)
    {
        if (quality.FaceClipPercent >= 0.5)
            return new ShotResult("↓", "Facial highlights clipped · soften / lower light", false, false, "Reduce face lighting");
        if (quality.LightingDifference is not { } contrast)
            return new ShotResult("—", "No reliable frontal face sample", false, true);
        if (contrast > 20 && style != ShotStyle.Creative)
            return new ShotResult("!", "Strong side contrast · consider fill light", false, false, "Add fill light");
        return contrast > 20
            ? new ShotResult("◇", "Strong side contrast · confirm intended mood", false, true)
            : new ShotResult("☑", "Moderate side-to-side contrast", true, false);
    }
    /// <summary>
    /// Wide and Creative only report the gap and never pass or fail. A gap below 10 fails under the
    /// other styles, except Presenter, which gets an unknown-flagged prompt with no action text.
    /// </summary>
    internal static ShotResult Separation(double? separation, ShotStyle style)
    {
        if (separation is not { } difference)
            return new ShotResult("—", "No usable subject/background sample", false, true);
        if (style is ShotStyle.Wide or ShotStyle.Creative)
            return new ShotResult("◇", $"Brightness gap {difference:0} IRE · judge in context", false, true);
        return difference < 10
            ? new ShotResult(style == ShotStyle.Presenter ? "◇" : "!", style == ShotStyle.Presenter ? "Similar brightness · add separation if subject emphasis is intended" : "Subject blends in · consider background / rim light", false, style == ShotStyle.Presenter, style == ShotStyle.Presenter ? null : "Add rim light")
            : new ShotResult("☑", $"Brightness separation · {difference:0} IRE", true, false);
    }
    /// <summary>
    /// The result changes only for Creative and only when Consistency failed. The message then
    /// blames focus first, then exposure drift above 8, and otherwise colour.
    /// </summary>
    internal static ShotResult StyleConsistency(ShotTemporalReading temporal, bool focusHunting, ShotStyle style)
    {
        var consistency = Consistency(temporal, focusHunting);
        if (style != ShotStyle.Creative || consistency.Good || consistency.Unknown) return consistency;
        var message = focusHunting
            ? "Face detail varies · confirm intended focus pull"
            : (temporal.ExposureDrift is > 8 ? "Brightness varies · confirm intended lighting" : "Color varies · confirm intended palette");
        return new ShotResult("◇", message, false, true);
    }
    /// <summary>
    /// The order sets priority: focus hunting, then exposure drift over 8, then colour drift over
    /// 0.04. A lifted comparison with null is false in C#, so a missing reading falls through; for
    /// example, ExposureDrift 5 with ColorDrift null gives "Collecting".
    /// </summary>
    internal static ShotResult Consistency(ShotTemporalReading temporal, bool focusHunting)
    {
        if (focusHunting)
            return new ShotResult("!", "Face detail fluctuates · check focus hunting", false, false, "Check autofocus hunting");
        if (temporal.ExposureDrift > 8)
            return new ShotResult("!", "Brightness drifting · check auto exposure / lighting", false, false, "Check auto exposure");
        if (temporal.ColorDrift > 0.04)
            return new ShotResult("!", "Color drifting · check auto WB / changing light", false, false, "Check auto white balance");
        return temporal.ExposureDrift is null || temporal.ColorDrift is null
            ? new ShotResult("—", "Collecting stable-shot samples", false, true)
            : new ShotResult("☑", "Sampled brightness / color stable", true, false);
    }
    /// <summary>
    /// Banding true is reported even while flicker is still unknown. A pass with Banding null says
    /// bands were unavailable.
    /// </summary>
    internal static ShotResult Flicker(ShotTemporalReading temporal)
    {
        if (temporal.Banding is true)
            return new ShotResult("!", "Repeating horizontal bands · check lighting / scene", false, false, "Adjust shutter for banding");
        if (temporal.Flicker is null)
            return new ShotResult("—", "Collecting short-interval samples", false, true);
        return temporal.Flicker.Value
            ? new ShotResult("!", "Brightness oscillates · check lights / shutter", false, false, "Adjust shutter for flicker")
            : new ShotResult("☑", temporal.Banding.HasValue ? "No sampled flicker / bands" : "No sampled flicker · bands unavailable", true, false);
    }
    /// <summary>
    /// nativeGray is read with At&lt;byte&gt; in the same width×height coordinates as the face
    /// bounds. smallGray's size relative to width and height is used to scale face boxes onto it.
    /// </summary>
    internal static ShotQuality Measure(Mat nativeGray, Mat smallGray, FaceDetection[] faces, int width, int height, ShotGraphicsMask graphics = null, ShotSubjectSegmentation subject = null)
    {
        // With no faces, all readings are null, the clip is 0 and Faces stays empty.
        if (faces.Length == 0) return new ShotQuality(null, null, null, 0);
        var sharpness = new List<double>();
        var contrasts = new List<double>();
        var background = new List<double>();
        var clip = 0d;
        var measuredFaces = new List<ShotFaceQuality>();
        foreach (var face in faces)
        {
            var bounds = face.Bounds;
            double? localFocus = null;
            double? localContrast = null;
            var faceClip = 0d;
            // The clamps keep right above left and bottom above top, so the crop is never empty,
            // even for boxes partly outside the frame.
            var left = Math.Clamp((int)bounds.Left, 0, width - 1);
            var top = Math.Clamp((int)bounds.Top, 0, height - 1);
            var right = Math.Clamp((int)bounds.Right, left + 1, width);
            var bottom = Math.Clamp((int)bounds.Bottom, top + 1, height);
            // Faces smaller than 64 pixels on a side get no focus reading but still contribute
            // brightness samples.
            if (right - left >= 64 && bottom - top >= 64)
            {
                using var crop = new Mat(nativeGray, new Rect(left, top, right - left, bottom - top));
                using var reduced = new Mat();
                using var laplacian = new Mat();
                // Each side is capped at 256 on its own, so the aspect can change: a 400×300 crop
                // becomes 256×256.
                Cv2.Resize(crop, reduced, new Size(Math.Min(256, crop.Width), Math.Min(256, crop.Height)), 0, 0, InterpolationFlags.Area);
                Cv2.Laplacian(reduced, laplacian, MatType.CV_32F, 1);
                // The mask is only built with segmentation and is sized to the reduced crop, so it
                // lines up with the Laplacian.
                using var focusMask = subject is null ? null : FocusMask(new System.Windows.Rect(left, top, right - left, bottom - top), reduced.Width, reduced.Height, width, height, graphics, subject);
                if (Detail(laplacian, focusMask) is { } focusValue)
                {
                    localFocus = focusValue;
                    sharpness.Add(focusValue);
                }
            }
            var lightSum = 0d;
            var leftSum = 0d; var rightSum = 0d;
            var count = 0; var leftCount = 0; var rightCount = 0; var clipped = 0;
            // The step grows with the larger face side: a 480-pixel face samples every third
            // pixel, and faces under 320 pixels sample every pixel.
            var step = Math.Max(1, (int)(Math.Max(bounds.Width, bounds.Height) / 160));
            for (var y = top; y < bottom; y += step)
                for (var x = left; x < right; x += step)
                {
                    var region = FacesAnalysis.SkinRegion(face, x, y);
                    if (region == FaceSkinRegion.None) continue;
                    // With segmentation, a pixel counts only if it lies on the face and any
                    // graphics mask includes it.
                    if (subject is not null && !(subject.IsFace(x, y) && (graphics is null || graphics.Includes(x, y, width, height)))) continue;
                    var value = nativeGray.At<byte>(y, x);
                    lightSum += value; count++;
                    if (value > 248) clipped++;
                    if (region == FaceSkinRegion.LeftCheek) { leftSum += value; leftCount++; }
                    if (region == FaceSkinRegion.RightCheek) { rightSum += value; rightCount++; }
                }
            // At least 24 skin samples are required; clip keeps the worst face's percentage.
            if (count >= 24)
            {
                contrasts.Add(lightSum / count / 255d * 100);
                faceClip = clipped * 100d / count;
                clip = Math.Max(clip, faceClip);
            }
            // Cheek balance is measured only for near-frontal faces: 12 samples per cheek,
            // confidence 0.9, and the nose within 12 percent of the face width of the eye midpoint
            // (24 pixels for a 200-pixel face).
            if (leftCount >= 12 && rightCount >= 12 && face.Nose is { } nose && face.Confidence >= .9 &&
                Math.Abs(nose.X - (face.EyeLeft.X + face.EyeRight.X) / 2) < bounds.Width * .12)
            {
                // For example, cheek means of 150 and 99 give 51 / 255 × 100 = 20.
                localContrast = Math.Abs(leftSum / leftCount - rightSum / rightCount) / 255 * 100;
                background.Add(localContrast.Value);
            }
            measuredFaces.Add(new ShotFaceQuality(bounds, localFocus, localContrast, faceClip));
        }
        // Starts from the graphics-included area, or from all 255 without a graphics mask. Face
        // boxes are then filled with 0, leaving only background.
        using var patches = graphics?.CreateIncluded(smallGray.Cols, smallGray.Rows) ?? new Mat(smallGray.Rows, smallGray.Cols, MatType.CV_8UC1, Scalar.All(255));
        var patchArea = Cv2.CountNonZero(patches);
        foreach (var face in faces)
        {
            var bounds = face.Bounds;
            Cv2.Rectangle(patches,
                new Point((int)(bounds.Left * smallGray.Width / width), (int)(bounds.Top * smallGray.Height / height)),
                new Point((int)(bounds.Right * smallGray.Width / width), (int)(bounds.Bottom * smallGray.Height / height)),
                Scalar.All(0), -1);
        }
        // Gives no reading if under a quarter of the starting area survives the face removal.
        // Otherwise it is the absolute gap between average face brightness and mean background, in
        // percent.
        double? contrast = contrasts.Count == 0 || Cv2.CountNonZero(patches) < patchArea * .25
            ? null
            : Math.Abs(contrasts.Average() - Cv2.Mean(smallGray, patches).Val0 / 255 * 100);
        // The softest face sets focus, and the largest cheek difference is kept.
        double? focus = sharpness.Count == 0 ? null : sharpness.Min();
        double? separation = background.Count == 0 ? null : background.Max();
        // Positionally, the cheek difference becomes LightingDifference and the face-to-background
        // gap becomes Separation, which is what Lighting and Separation read.
        return new ShotQuality(focus, separation, contrast, clip) { Faces = measuredFaces.ToArray() };
    }
    internal static double? Detail(Mat laplacian, Mat mask)
    {
        // The mask must cover at least 64 pixels and a tenth of its area; for 256×256 that is
        // 6553.
        if (mask != null && Cv2.CountNonZero(mask) < Math.Max(64, mask.Width * mask.Height / 10)) return null;
        Cv2.MeanStdDev(laplacian, out _, out var deviation, mask);
        // Squaring the standard deviation gives the Laplacian variance within the mask.
        return deviation.Val0 * deviation.Val0;
    }
    /// <summary>
    /// Each cell stands for a patch three cells wide centred on it in frame coordinates. The cell
    /// is kept only if segmentation accepts the patch and every covered cell of a 192×108 graphics
    /// grid is included.
    /// </summary>
    internal static Mat FocusMask(System.Windows.Rect bounds, int columns, int rows, int width, int height, ShotGraphicsMask graphics, ShotSubjectSegmentation subject)
    {
        var mask = new Mat(rows, columns, MatType.CV_8UC1, Scalar.All(0));
        for (var y = 0; y < rows; y++)
            for (var x = 0; x < columns; x++)
            {
                var patch = new System.Windows.Rect(bounds.X + (x - 1) * bounds.Width / columns,
                    bounds.Y + (y - 1) * bounds.Height / rows,
                    3 * bounds.Width / columns, 3 * bounds.Height / rows);
                if (subject is not null && !subject.IncludesFacePatch(patch)) continue;
                if (graphics is not null)
                {
                    var included = true;
                    // The patch is mapped onto the 192×108 grid; break leaves the inner loop and
                    // "&& included" stops the outer one.
                    for (var py = (int)Math.Floor(patch.Top * 108 / height); py <= (int)Math.Floor(patch.Bottom * 108 / height) && included; py++)
                        for (var px = (int)Math.Floor(patch.Left * 192 / width); px <= (int)Math.Floor(patch.Right * 192 / width); px++)
                            if (!graphics.Includes(px, py, 192, 108)) { included = false; break; }
                    if (!included) continue;
                }
                mask.Set(y, x, (byte)255);
            }
        return mask;
    }
}

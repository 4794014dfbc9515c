/*
 * Builds the verdicts for a panel of shot-quality checks. Each entry in All turns a context into a
 * ShotResult, which holds an icon, advice text, good and unknown flags and an optional spoken
 * announcement. Shared helpers turn FaceAdjustment guidance into arrows and advice, combine
 * exposure with a noise estimate taken from flat areas, and judge face framing against eye-height
 * and edge margins that depend on the style. SelectedFrame re-runs exposure and white balance on a
 * frozen selection and marks the other checks unavailable. IsTemporal, SelectedFrame's switch,
 * PresentationOrder and SteadinessIndex all find checks by their names in All, so renaming a check
 * means editing all of them.
 */
using System.Windows;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal static class ShotChecks
{
    /// <summary>
    /// Framing considers only faces with at least this share of the largest face's area; for
    /// example, if the largest face covers 10000 px², only faces of 7500 px² or more are kept.
    /// </summary>
    internal const double MinimumFramingAreaRatio = 0.75;

    /// <summary>
    /// These names must match entries in All exactly. SelectedFrame uses this test to report these
    /// checks as unavailable on a frozen frame.
    /// </summary>
    internal static bool IsTemporal(string name) => name is "Steadiness" or "Consistency" or "Flicker / banding";

    /// <summary>
    /// Okay is the only good case. Any value other than the four named ones falls to the unknown
    /// "Insufficient evidence" result. The optional spoken texts become the announcement only for
    /// Increase, Decrease and Check.
    /// </summary>
    internal static ShotResult Adjustment(FaceAdjustment value, string increase, string decrease, string? spokenIncrease = null, string? spokenDecrease = null, string? spokenCheck = null) => value switch
    {
        FaceAdjustment.Okay => new("☑", "Within guide", true),
        FaceAdjustment.Increase => new("↑", increase, false, false, spokenIncrease),
        FaceAdjustment.Decrease => new("↓", decrease, false, false, spokenDecrease),
        FaceAdjustment.Check => new("!", "Check lighting / reference", false, false, spokenCheck),
        _ => new("—", "Insufficient evidence", false, true)
    };

    internal static ShotResult WhiteBalance(FacesQuickGuidance guidance, ShotStyle style)
    {
        // Temperature and tint are judged separately and merged into one result below.
        var temperature = Adjustment(guidance.Temperature, "Warmer camera WB", "Cooler camera WB", "Warm whites", "Cool whites", "Check white reference");
        var tint = Adjustment(guidance.WhiteBalance, "Tint toward magenta", "Tint toward green", "Tint toward magenta", "Tint toward green", "Check tint");
        // Creative style returns an unknown cast estimate and ignores both judgements.
        if (style is ShotStyle.Creative)
        {
            return new("◇", "Color cast estimate · confirm intended palette", false, true);
        }

        // The result is unknown only when at least one part is unknown and neither part is an
        // actionable warning. For example, Okay temperature with unknown tint is unknown, but
        // Increase with unknown tint is not, so the warning still shows.
        var unknown = (temperature.Unknown || tint.Unknown) && (temperature.Good || temperature.Unknown) && (tint.Good || tint.Unknown);
        // Joins the non-blank announcements with ". ". Okay parts carry no announcement, so only
        // the parts that need action are spoken.
        var spoken = string.Join(". ", new[] { temperature.Announcement, tint.Announcement }.Where(text => !string.IsNullOrWhiteSpace(text)));
        // Shows "☑" and is good only when both parts are good. Any other combination shows "!",
        // even if it is also flagged unknown.
        return new(temperature.Good && tint.Good ? "☑" : "!",
            $"WB: {temperature.Advice}\nTint: {tint.Advice}",
            temperature.Good && tint.Good, unknown, spoken);
    }

    /// <summary>
    /// Measures faces and the scene through the optional include predicate. It returns one result
    /// per entry in All, in All's order.
    /// </summary>
    internal static ShotResult[] SelectedFrame(VideoFrame frame, FaceDetection[] detections, ShotStyle style, Func<int, int, bool>? include = null)
    {
        // Faces whose measurement is null are dropped.
        var selected = detections.Select(face => FacesAnalysis.Measure(frame, face, false, include))
            .Where(face => face is not null).ToArray();
        var sceneMeasurement = FacesAnalysis.MeasureScene(frame, include);
        // With neither a scene measurement nor a face measurement, every check gets the same
        // unknown result.
        if (sceneMeasurement is null && selected.Length is 0)
        {
            return All.Select(_ => new ShotResult("—", "No selected samples at analysis resolution", false, true)).ToArray();
        }

        // The first two numbers widen from 20–80 to 10–90 for Wide and Creative, matching the Shot
        // exposure help text. The other four are the same for every style.
        var sceneTargets = style is ShotStyle.Wide or ShotStyle.Creative
            ? new FacesTargets(10, 90, 10, 45, 10, 55)
            : new FacesTargets(20, 80, 10, 45, 10, 55);
        var guidance = FacesAnalysis.QuickGuidance(selected, sceneTargets, sceneMeasurement);
        // Without measured faces, exposure is only descriptive and unknown. It shows the scene
        // median and P10–P90 formatted with the invariant culture. With faces, the face-based
        // guidance sets the arrow.
        var exposure = selected.Length is 0
            ? new ShotResult("◇", sceneMeasurement is null
                ? "No selected exposure reference"
                : FormattableString.Invariant($"Selected median {sceneMeasurement.Exposure.Median:0.0} IRE · P10–P90 {sceneMeasurement.Exposure.Low:0.0}–{sceneMeasurement.Exposure.High:0.0}\nNo skin-based exposure reference"), false, true)
            : Adjustment(guidance.Exposure, "Raise exposure / add light", "Lower exposure / protect highlights", "Raise exposure", "Lower exposure", "Check exposure reference");
        var balance = WhiteBalance(guidance, style);
        // Each check gets a result by name. Checks that are not exposure, white balance or
        // temporal are marked as needing surrounding evidence.
        return All.Select(check => check.Name switch
        {
            "Shot exposure" => exposure with { Advice = $"{exposure.Advice}\nStatic selected samples • noise not evaluated" },
            "White balance / tint" => balance with { Advice = $"{balance.Advice}\nSelected samples • heuristic reference" },
            _ when IsTemporal(check.Name) => new ShotResult("—", "Unavailable on a frozen selection • resume video for temporal evidence", false, true),
            _ => new ShotResult("—", "Unavailable for object selection • needs surrounding or neighborhood evidence", false, true)
        }).ToArray();
    }

    /// <summary>
    /// A null shake means there are not yet enough coherent samples.
    /// </summary>
    internal static ShotResult Steadiness(double? shake, ShotStyle style)
    {
        if (shake is not double value) return new("—", "Collecting coherent motion samples", false, true);
        // The limit is 2.0 for Wide and 1.5 for every other style. For example, shake 1.8 counts
        // as stable in Wide but irregular in General.
        var stable = value <= (style == ShotStyle.Wide ? 2.0 : 1.5);
        // In Creative style, irregular movement becomes unknown with no announcement instead of an
        // actionable warning.
        return stable
            ? new("☑", "Stable / smooth sampled movement", true)
            : style == ShotStyle.Creative
                ? new("◇", "Irregular movement · confirm handheld intent", false, true)
                : new("↔", "Irregular movement · consider stabilization", false, false, "Steady camera");
    }

    /// <summary>
    /// Creative style softens an off-guide exposure to unknown only when noise is known and at most
    /// 3. High or unknown noise keeps Exposure's result. The rewritten advice keeps the noise line,
    /// which is always the second line of Exposure's advice.
    /// </summary>
    internal static ShotResult StyleExposure(FaceAdjustment adjustment, double? noise, ShotStyle style)
    {
        var result = Exposure(adjustment, noise);
        return style is ShotStyle.Creative && adjustment is not FaceAdjustment.Okay && noise is <= 3
            ? result with
            {
                Icon = "◇",
                Advice = $"Exposure outside conventional guide · confirm intent\n{result.Advice.Split('\n')[1]}",
                Unknown = true,
                Good = false
            }
            : result;
    }

    /// <summary>
    /// Appends a noise line to the exposure advice. Noise above 3 on the 0–255 scale forces "!" and
    /// clears the unknown flag. It adds "Reduce camera gain" only when exposure has no announcement
    /// of its own. Good needs both good exposure and a known noise of at most 3.
    /// </summary>
    internal static ShotResult Exposure(FaceAdjustment adjustment, double? noise)
    {
        var result = Adjustment(adjustment, "Raise exposure / add light", "Lower exposure / protect highlights", "Raise exposure", "Lower exposure", "Check exposure reference");
        var noiseText = noise is { } value
            ? value > 3 ? $"Noise: elevated ({value:0.0}/255) · check gain / add light" : $"Noise: low estimate ({value:0.0}/255)"
            : "Noise: insufficient flat areas";
        return result with
        {
            Icon = noise is > 3 ? "!" : result.Icon,
            Advice = $"{result.Advice}\n{noiseText}",
            Announcement = result.Announcement ?? (noise is > 3 ? "Reduce camera gain" : null),
            Good = result.Good && noise is <= 3,
            Unknown = result.Unknown && noise is not > 3
        };
    }

    /// <summary>
    /// Reads luma as a row-major width × height plane and skips the outer border, so that all four
    /// neighbours exist. When a mask is given, a pixel is used only if it and its four neighbours
    /// are all nonzero in the mask.
    /// </summary>
    internal static double? EstimateNoise(byte[] luma, int width, int height, byte[]? included = null)
    {
        // The absolute residual is at most 4 × 255 = 1020, hence 1021 bins.
        Span<int> histogram = stackalloc int[4 * 255 + 1];
        // Clearing keeps the bins zero even where locals are not zero-initialised.
        histogram.Clear();
        var count = 0;
        for (var y = 1; y < height - 1; y++)
        {
            for (var x = 1; x < width - 1; x++)
            {
                var index = (y * width) + x;
                if (included is not null && (included[index] == 0 || included[index - 1] == 0 || included[index + 1] == 0 || included[index - width] == 0 || included[index + width] == 0)) continue;
                var left = luma[index - 1]; var right = luma[index + 1];
                var up = luma[index - width]; var down = luma[index + width];
                // A spread of more than 12 among the four neighbours is treated as an edge or
                // texture and skipped.
                if (Math.Max(Math.Max(left, right), Math.Max(up, down)) - Math.Min(Math.Min(left, right), Math.Min(up, down)) > 12) continue;
                // Pixels near black or white are skipped, because clipping there would hide the
                // noise.
                if (luma[index] is < 8 or > 247) continue;
                // On a differentiable flat field, -4*f(x) + f(x±1) + f(x±w) has variance 20*σ^2
                // when interpolation/blur bias is negligible.
                histogram[Math.Abs((4 * luma[index]) - left - right - up - down)]++;
                count++;
            }
        }
        // At least a tenth of all pixels must be flat samples. For example, 640 × 360 = 230400
        // pixels needs 23040 samples; with fewer, the result is null.
        if (count == 0 || count < (width * height / 10)) return null;
        // Walks the cumulative histogram to the first bin where the running total passes half the
        // count, which is the median residual.
        var medianCount = count / 2; var seen = 0;
        for (var value = 0; value < histogram.Length; value++)
        {
            seen += histogram[value];
            // Scales the median bin into the value reported on the /255 scale. For example, median
            // bin 6 gives 6 / 4 / 0.754 ≈ 1.99, which counts as low noise.
            if (seen > medianCount) return value / 4.0 / 0.754;
        }
        return null;
    }

    /// <summary>
    /// The region is given as fractions of the frame. Faces are shifted into pixel coordinates
    /// local to the region, and the region's size is clamped to at least 1 px. For example, X =
    /// 0.25 on a 1920-wide frame shifts faces 480 px left. Faces outside the region are not
    /// removed, so their shifted bounds fail the edge-margin test if they are candidates.
    /// </summary>
    internal static ShotResult FramingInRegion(FaceDetection[] faces, int width, int height, ShotStyle style, Rect? region)
    {
        if (region is not { } select) return Framing(faces, width, height, style);
        var x = select.X * width; var y = select.Y * height;
        var local = faces.Select(face => face with
        {
            Bounds = new(face.Bounds.X - x, face.Bounds.Y - y, face.Bounds.Width, face.Bounds.Height),
            EyeLeft = new(face.EyeLeft.X - x, face.EyeLeft.Y - y),
            EyeRight = new(face.EyeRight.X - x, face.EyeRight.Y - y),
            Nose = face.Nose is { } nose ? new Point?(new(nose.X - x, nose.Y - y)) : null
        }).ToArray();
        return Framing(local, Math.Max(1, (int)(select.Width * width)), Math.Max(1, (int)(select.Height * height)), style);
    }

    /// <summary>
    /// Returns an empty array for no faces. Otherwise it keeps faces of at least 75% of the largest
    /// area, largest first; all faces tied with the largest are kept.
    /// </summary>
    internal static FaceDetection[] FramingCandidates(FaceDetection[] faces)
    {
        if (faces.Length is 0) return [];
        var largest = faces.Max(face => face.Bounds.Width * face.Bounds.Height);
        return faces.Where(face => face.Bounds.Width * face.Bounds.Height >= largest * MinimumFramingAreaRatio)
            .OrderByDescending(face => face.Bounds.Width * face.Bounds.Height).ToArray();
    }

    /// <summary>
    /// If any candidate is framed well, the result is a single good summary counting those faces.
    /// Otherwise it returns the largest candidate's problem, which is assessed[0] because
    /// candidates are sorted by area, largest first.
    /// </summary>
    internal static ShotResult Framing(FaceDetection[] faces, int width, int height, ShotStyle style = ShotStyle.General)
    {
        if (faces.Length is 0) return new("—", "No faces detected", false, true);
        var assessed = FramingCandidates(faces).Select(face => FaceFraming(face, width, height, style)).ToArray();
        var prominentGood = assessed.Count(result => result.Good);
        return prominentGood > 0
            ? new("☑", $"{prominentGood} prominent face(s) within {style.ToString().ToLowerInvariant()} guide", true)
            : assessed[0];
    }

    /// <summary>
    /// Tests are run in order and the first failure is returned: the 3% edge margin, then eye
    /// height (not for Wide or Creative), then look room (Interview and Presenter only).
    /// </summary>
    private static ShotResult FaceFraming(FaceDetection face, int width, int height, ShotStyle style)
    {
        var rect = face.Bounds;
        if (rect.Left < width * 0.03 || rect.Right > width * 0.97 || rect.Top < height * 0.03 || rect.Bottom > height * 0.97)
            return new("↔", "Give faces room at frame edges", false, false, "Add face edge clearance");
        // Eye height is a fraction of the frame height. For example, eyes at y = 108 in a 1080
        // frame give 0.1, which is below General's 0.15, so the advice is to add headroom. General
        // allows 0.15–0.55 and the other styles checked allow 0.2–0.45.
        var eyeY = (face.EyeLeft.Y + face.EyeRight.Y) / 2.0 / height;
        if (style is not ShotStyle.Wide and not ShotStyle.Creative)
        {
            if (eyeY < (style == ShotStyle.General ? 0.15 : 0.2)) return new("↓", "Lower faces / add headroom", false, false, "Add headroom");
            if (eyeY > (style == ShotStyle.General ? 0.55 : 0.45)) return new("↑", "Raise faces toward upper third", false, false, "Frame faces higher");
        }
        // Look room is judged only when a nose is present and confidence is at least 0.9.
        if (style is ShotStyle.Interview or ShotStyle.Presenter && face.Nose is { } nose && face.Confidence >= 0.9)
        {
            var eyeCenterX = (face.EyeLeft.X + face.EyeRight.X) / 2.0;
            // This is the nose's offset from the eye midpoint, relative to face width. For
            // example, a nose 30 px right on a 200 px face gives 0.15, which counts as turned.
            // That face then needs at least 100 px between its right edge and the frame's right
            // edge.
            var normalizedOffset = (nose.X - eyeCenterX) / face.Bounds.Width;
            if (Math.Abs(normalizedOffset) >= 0.1)
            {
                var toward = normalizedOffset > 0 ? width - face.Bounds.Right : face.Bounds.Left;
                if (toward < face.Bounds.Width * 0.5)
                    return new("↔", "Add look room toward face direction", false, false, "Add look room");
            }
        }
        return new("☑", "Face within framing guide", true);
    }

    /// <summary>
    /// The order of checks here sets the order of SelectedFrame's results and SteadinessIndex.
    /// Level / plumb accepts roll within ±2°. In Creative style, larger tilts become unknown
    /// instead of a correction with an announcement.
    /// </summary>
    internal static IReadOnlyList<IShotCheck> All { get; } =
    [
        new ShotCheck("Shot exposure", "SDR Rec.709: skin guide 20–80 IRE (10–90 for Wide/Creative); check highlight clipping and crushed shadows. Creative low/high key shots may differ. With enabled Sapiens2, held images and qualified fast live backends also sample exposed face/neck, arms, hands, legs and torso; lighting, tattoos and segmentation can mislead. Green mode shows skin samples within the exposure guide. Noise is a spatial residual estimate in flat areas; texture/compression may affect it.", c => StyleExposure(c.Guidance.Exposure, c.Noise, c.Style)),
        new ShotCheck("Subject focus", "Noise-sensitive Laplacian detail score on detected face crops; Sapiens2 excludes non-face regions and mask boundaries when available; small faces are unknown. Green mode shows face patches with measurable detail. This is a softness guide, not proof of correct focus. Verify eyes at 1:1.", c => ShotQualityChecks.Focus(c.Quality.Focus, c.Noise, c.Style)),
        new ShotCheck("Face framing", "Prioritize faces with at least 75% of the largest face area; any correctly framed prominent face suppresses incidental-face warnings. Keep detected faces clear of edges. Interview/Presenter eyes guide: 20–45% image height, with look room estimated from head direction; General: broader 15–55%. Wide/Creative relax eye placement. Sapiens2 can flag hand regions near frame edges; joints, pose and gaze are not independently measured.", c => FramingInRegion(c.Faces, c.Frame.Width, c.Frame.Height, c.Style, c.CameraRegion)),
        new ShotCheck("Face lighting", "Landmark-guided forehead/cheek highlights and cheek brightness differences on frontal faces; conservative geometric patches when mesh is unavailable. Green mode shows reliable cheek comparison samples. Shadows around eyes are not independently diagnosed. Creative contrast may be intentional.", c => ShotQualityChecks.Lighting(c.Quality, c.Style)),
        new ShotCheck("Subject / background", "Brightness difference between face areas and the non-face scene by default. With Sapiens2, compares native exposed skin against segmented background, excluding hair and clothing. Does not assess color, depth or background blur. Advice depends on shot style.", c => ShotQualityChecks.Separation(c.Quality.Separation, c.Style)),
        new ShotCheck("White balance / tint", "Bright near-neutral areas and skin hue are estimates. Green mode shows measured neutral candidates and skin references, not proof of correct white balance; verify with a neutral card under the subject lighting.", c => WhiteBalance(c.Guidance, c.Style)),
        new ShotCheck("Level / plumb", "Dominant near-horizontal/vertical straight edges within 2°. Perspective and intentional Dutch angles can mislead this estimate.", c => c.Roll is { } roll
            ? c.Style is ShotStyle.Creative && Math.Abs(roll) > 2 ? new("◇", $"Edge tilt {roll:0.0}° · confirm intended angle", false, true)
                : Math.Abs(roll) <= 2 ? new("☑", $"Level guide · {roll:0.0}°", true) : new("↶", $"Correct edge tilt · {roll:+0.0;-0.0}°", false, false, "Level camera")
            : new("—", "No consistent straight edges", false, true)),
        new ShotCheck("Steadiness", "Sparse feature flow with robust translation/scale fitting estimates changes in global pan/zoom movement from short-interval samples; smooth pans are tolerated. Picture arrows indicate estimated camera pan/zoom opposite to scene motion (zoom-in inward; zoom-out outward); trails are green for detectable smooth motion and yellow for irregular movement; tiny motion is hidden. Independent subject motion, parallax and rolling shutter can confound it.", c => Steadiness(c.Temporal.Shake, c.Style)),
        new ShotCheck("Consistency", "Within-shot brightness/color range on samples with coherent, low-acceleration movement; face detail fluctuations may indicate focus hunting. Changing light, distance or subjects can also trigger this guide.", c => ShotQualityChecks.StyleConsistency(c.Temporal, c.FocusHunting, c.Style)),
        new ShotCheck("Flicker / banding", "Short-interval brightness oscillation and persistent repeating horizontal structure. 10 Hz sampling can miss or alias mains/LED flicker; stripes in the scene may resemble bands. No sampled flicker is not a guarantee.", c => ShotQualityChecks.Flicker(c.Temporal)),
        new ShotCheck("Body framing", "RTMPose Small estimates COCO-17 joints for up to four detected people. Reliable bodies with at least 75% of the largest eligible person-box area are prominent; a correctly framed prominent body suppresses incidental-body warnings. Connected, sufficiently confident visible joints support edge/crop guidance and skeleton evidence. A schematic head oval and neck connection appear when both eyes and the nose have reliable positions; the oval is a visual marker, not a measured face boundary. Hidden/offscreen joints stay unknown. Occlusion, unusual poses and clothing can mislead; confirm framing intent against the picture. Wide/Creative crops are descriptive. Enable the optional model in Auto-Select setup; Hardware profile selects CPU, DirectML GPU or available OpenVINO Intel GPU/NPU methods.", c => ShotPoseFraming.Evaluate(c.Pose, c.Style, c.Frame.Width, c.Frame.Height, c.Mask, c.CameraRegion, c.Frame.PixelAspectRatio))
    ];

    /// <summary>
    /// Sets the display order by name, using the same names as All.
    /// </summary>
    internal static IReadOnlyList<string> PresentationOrder { get; } = ["Face framing", "Body framing", "Level / plumb", "Shot exposure", "Face lighting", "White balance / tint", "Subject / background", "Subject focus", "Steadiness", "Consistency", "Flicker / banding"];

    /// <summary>
    /// This becomes -1 if no check in All is named "Steadiness".
    /// </summary>
    internal static int SteadinessIndex { get; } = All.ToList().FindIndex(check => check.Name == "Steadiness");
}

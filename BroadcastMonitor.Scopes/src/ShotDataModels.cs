/*
 * Attaches on-screen evidence (masks, lines, face ellipses and a location caption) to a named shot
 * check result, using the samples and readings carried in a ShotContext. Attach routes each check
 * name to its overlay. It hands steadiness to WithMotion and body framing to Included, which clips
 * regions to the context's mask on a 192×108 grid. The trailing records hold per-person pose
 * detections: a bounding box plus scored joint points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

static class ShotLocations
{
    /// <summary>
    /// Speed at or above which a good steadiness result still gets motion arrows; a good result
    /// below it, or with no speed reading, stays bare.
    /// </summary>
    internal const double MotionVisibilityThreshold = .2;
    internal static ShotResult Attach(string name, ShotResult result, ShotContext context)
    {
        // Body framing only needs its regions clipped to the context mask, so no caption or masks
        // are added here.
        if (name == "Body framing") return result with { Regions = Included(context, result.Regions) };
        if (name == "Steadiness") return WithMotion(result, context.Temporal);
        // Unknown results are left untouched unless they carry the diamond icon, which still
        // receives evidence like a normal result.
        if (result.Unknown && result.Icon != "◇") return result;
        // For good results, the four sample-backed checks show the samples that supported the
        // verdict. A good face framing, level or subject/background result yields null and falls
        // through to the switch below. Any other good result is returned as is.
        if (result.Good && (name switch
        {
            "Shot exposure" => result with
            {
                Masks = context.Evidence.ExposureSamples,
                Location = "Selected skin samples within the exposure guide; not a scene-wide exposure guarantee"
            },
            "Subject focus" => result with
            {
                Masks = context.Evidence.FocusSamples,
                Location = "Face patches with measurable detail; not proof of correct focus. Verify eyes at 1:1"
            },
            "Face lighting" => result with
            {
                Masks = context.Evidence.LightingSamples,
                Location = "Reliable cheek samples contributing to the moderate side-to-side contrast estimate"
            },
            "White balance / tint" => result with
            {
                Masks = context.Evidence.ColorSamples,
                Location = "Near-neutral candidates and selected skin reference samples; not known neutral objects or proof of correct white balance"
            },
            _ => null
        } ?? (name is "Face framing" or "Level / plumb" or "Subject / background" ? null : result)) is { } good) return good;
        var evidence = context.Evidence;
        // Here results are not good, or are one of the three fall-through checks. Face framing
        // keeps existing masks; otherwise it outlines, as 0–1 frame fractions, only the candidate
        // faces whose own framing verdict matches the result. Noise masks join focus and exposure
        // only when the noise reading exceeds 3.
        return name switch
        {
            "Face framing" when result.Masks.Count > 0 => result,
            "Face framing" => result with
            {
                FaceEllipses = [.. ShotChecks.FramingCandidates(context.Faces).Where(face => ShotChecks.FramingInRegion([face], context.Frame.Width, context.Frame.Height, context.Style, context.CameraRegion).Good == result.Good).Select(face => new Rect(face.Bounds.X / context.Frame.Width, face.Bounds.Y / context.Frame.Height, face.Bounds.Width / context.Frame.Width, face.Bounds.Height / context.Frame.Height))],
                Location = result.Good ? "Prominent faces within the framing guide" : "Prominent faces outside the framing guide"
            },
            "Subject focus" => result with
            {
                Masks = [.. evidence.Focus, .. context.Noise is > 3 ? evidence.Noise : []],
                Lines = evidence.Eyes,
                Location = "Low-detail face patches; crosses mark eyes to inspect, not diagnosed eye blur. Noise masks show elevated residual samples."
            },
            "Face lighting" => result with { Masks = evidence.Lighting, Location = "Clipped skin samples or the cheek patches driving side contrast" },
            "Shot exposure" => result with
            {
                Masks = [.. evidence.Exposure, .. context.Noise is > 3 ? evidence.Noise : []],
                Location = "Near-clipped / near-black scene samples, out-of-guide skin, and elevated flat-area noise samples"
            },
            "Level / plumb" => result with
            {
                Lines = [.. context.RollLines],
                Location = "Detected edges contributing to the tilt estimate"
            },
            "Subject / background" => result with { Masks = evidence.Separation, Location = context.Subject == null ? "Actual skin and non-face background samples compared for brightness; not subject segmentation" : "Native exposed-skin and Sapiens2 background samples compared for brightness; hair and clothing excluded" },
            "White balance / tint" => result with { Masks = evidence.Color, Location = "Near-neutral candidates and selected skin reference samples; not known neutral objects" },
            "Consistency" => result with
            {
                Masks = context.FocusHunting ? context.FocusChanges : [.. new[] { context.Temporal.ExposureMask, context.Temporal.ColorMask }.Where(mask => mask != null)],
                Location = context.FocusHunting ? "Detail patches fluctuating across aligned face crops" : "Sample patches with within-shot brightness or color variation"
            },
            "Flicker / banding" => result with
            {
                Masks = [.. new[] { context.Temporal.Banding == true ? context.Temporal.BandMask : context.Temporal.FlickerMask }.Where(mask => mask != null)],
                Location = context.Temporal.Banding == true ? "Persistent horizontal band samples" : "Sample patches with repeating brightness oscillation"
            },
            _ => result
        };
    }
    /// <summary>
    /// Motion lines are added to bad results and to good results with visible motion; each line is
    /// flagged smooth exactly when the result is good.
    /// </summary>
    internal static ShotResult WithMotion(ShotResult result, ShotTemporalReading reading) =>
        (result.Unknown && result.Icon != "◇") || (result.Good && reading.MotionSpeed is not >= MotionVisibilityThreshold) ? result :
        result with { Lines = [.. reading.Motion.Select(line => line with { SmoothMotion = result.Good })], Location = "Estimated camera pan/zoom over up to the last second (opposite scene motion; zoom-in inward, zoom-out outward); green = smooth, yellow = irregular; arrowheads show the latest direction" };
    /// <summary>
    /// Returns each area cut down to the mask's included cells, as normalized rectangles. Each
    /// horizontal run of included cells in a row becomes one strip, and strips with identical
    /// columns in consecutive rows merge into taller rectangles.
    /// </summary>
    internal static Rect[] Included(ShotContext context, IEnumerable<Rect> areas)
    {
        var rects = new List<Rect>();
        // Empty or zero-size areas are dropped before any clipping.
        foreach (var area in areas.Where(static area => !area.IsEmpty && area.Width > 0 && area.Height > 0))
        {
            // With no mask, the area passes through whole.
            if (context.Mask == null) { rects.Add(area); continue; }
            // Maps each run (start column, end column exclusive) of the previous row to the
            // rectangle it extended, so the next row can grow it.
            var starts = new Dictionary<(int, int), int>();
            for (var row = 0; row < 108; row++)
            {
                var next = new Dictionary<(int, int), int>();
                for (var column = 0; column < 192; column++)
                {
                    if (!context.Mask.Includes(column, row, 192, 108)) continue;
                    var end = column;
                    while (end < 192 && context.Mask.Includes(end, row, 192, 108)) end++;
                    // Example: a run from column 10 to 20 on row 5 is the strip x=10/192, y=5/108,
                    // width 10/192, height 1/108, then trimmed to the area.
                    var cell = Rect.Intersect(area, new Rect(column / 192.0, row / 108.0, (end - column) / 192.0, 1.0 / 108));
                    var key = (column, end);
                    // Jumps past the run so the loop's increment lands on the first cell after it.
                    column = end - 1;
                    if (cell.IsEmpty || cell.Width <= 0 || cell.Height <= 0) continue;
                    // Merges only when the same column run ended exactly on the row above; the
                    // tolerance absorbs floating-point error in the row edges.
                    if (starts.TryGetValue(key, out var index) && Math.Abs(rects[index].Bottom - cell.Top) < .000001)
                    {
                        rects[index] = Rect.Union(rects[index], cell);
                        next[key] = index;
                    }
                    else { next[key] = rects.Count; rects.Add(cell); }
                }
                // Runs absent from this row stop being extendable.
                starts = next;
            }
        }
        return [.. rects];
    }
}

/// <summary>
/// One detected joint: an image position and its score.
/// </summary>
readonly record struct ShotJoint(System.Windows.Point Position, float Score);
/// <summary>
/// A detected person: bounding box and joint list.
/// </summary>
sealed record ShotPersonPose(Rect Bounds, ShotJoint[] Joints);
/// <summary>
/// All people found in one reading, with the backend string reported alongside.
/// </summary>
sealed record ShotPoseReading(ShotPersonPose[] People, string Backend);

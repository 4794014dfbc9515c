/*
 * Judges how body poses sit in a camera frame. It checks each joint against the camera rectangle
 * and graphics mask, turns visible limbs and a head ring into overlay lines, and flags joints near
 * the edge with part names and highlight regions. Evaluate scores each person separately, keeps
 * reliable poses at least three quarters the size of the largest, and merges their overlays into
 * one result.
 */
namespace BroadcastMonitor.Scopes;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

internal static class ShotPoseFraming {
    internal const float MinimumScore = .5f;
    /// <summary>
    /// Joint-index pairs drawn as limbs; every end lies in 5 to 16, the range the qualification and
    /// edge checks use.
    /// </summary>
    internal static readonly (int A, int B) [] Bones = [(5, 6), (5, 7), (7, 9), (6, 8), (8, 10), (5, 11), (6, 12), (11, 12), (11, 13), (13, 15), (12, 14), (14, 16)];

    internal static ShotResult Evaluate(ShotPoseReading reading, ShotStyle style, int width, int height, ShotGraphicsMask mask, Rect? camera, double pixelAspect = 1) {
        // With no reading the helper explains why pose is unavailable; an empty people list yields
        // no valid person and the no-pose message.
        if (reading is null || reading.People.Length == 0)
            return EvaluatePeople(reading, style, width, height, mask, camera, pixelAspect, out _);

        List<(ShotPersonPose Pose, ShotResult Result)> evaluations = [];
        foreach (var pose in reading.People) {
            // Wrapping each pose in its own reading judges reliability and edge warnings per
            // person.
            var result = EvaluatePeople(new([pose], reading.Backend), style, width, height, mask, camera, pixelAspect, out var reliable);
            if (reliable) evaluations.Add((pose, result));
        }
        if (evaluations.Count == 0) return new("—", "No reliable connected body pose · occluded/offscreen joints are unknown", false, true);
        var largest = evaluations.Max(item => Area(item.Pose));
        // Example: areas 0.20, 0.16 and 0.10 keep the first two, since 0.16 reaches 0.15 but 0.10
        // does not.
        var okay = evaluations.Where(item => Area(item.Pose) >= largest * .75).OrderByDescending(item => Area(item.Pose)).Select(item => item.Result).ToArray();
        var good = okay.Where(result => result.Good).ToArray();
        // Clear poses win even beside a larger edge-warned one; regions need no merging because a
        // clear result never adds any.
        if (good.Length > 0) return good[0] with { Advice = $"{good.Length} prominent body pose(s) · visible joints clear of edges", Lines = [.. good.SelectMany(result => result.Lines)] };
        return okay[0] with { Lines = [.. okay.SelectMany(result => result.Lines)], Regions = [.. okay.SelectMany(result => result.Regions)] };
    }
    static ShotResult EvaluatePeople(ShotPoseReading? reading, ShotStyle style, int width, int height, ShotGraphicsMask mask, Rect? camera, double pixelAspect, out bool hasPose) {
        hasPose = false;
        if (reading is null) return new("—", !ShotPoseInference.Enabled ? "Enable RTMPose Small in Auto-Select model setup" : ShotPoseInference.Readiness.StartsWith("Paused analysis only") ? "Pause source for body pose · re-enable model to retry live" : "Body pose unavailable · collecting reliable joints", false, true);

        var bounds = camera ?? new(0, 0, 1, 1);
        var lines = new List<ShotLine>();
        var regionsBuffer = new List<Rect>();
        var attention = new HashSet<string>();
        var valid = 0;
        bool Inside(Point p) => bounds.Contains(p) && (mask is null || mask.Includes((int)(p.X * width), (int)(p.Y * height), width, height));
        void Line(Point start, Point end) {
            // Samples the segment on a 192 by 108 grid so the whole limb must lie inside; (0.1,
            // 0.1) to (0.2, 0.15) gives max(19.2, 5.4), so 20 steps and 21 points, dropped if any
            // point is outside.
            var steps = Math.Max(1, (int)Math.Ceiling(Math.Max(Math.Abs(start.X - end.X) * 192, Math.Abs(start.Y - end.Y) * 108)));
            if (Enumerable.Range(0, steps + 1).All(step => Inside(start + (end - start) * (step / (double)steps))))
                lines.Add(new(start, end, false));
        }
        foreach (var person in reading.People) {
            // A joint counts only with score at least 0.5, finite coordinates, and a position
            // inside both the camera rectangle and the mask.
            bool Visible(int i) { var j = person.Joints[i]; return j.Score >= .5f && double.IsFinite(j.Position.X) && double.IsFinite(j.Position.Y) && bounds.Contains(j.Position) && (mask is null || mask.Includes((int)(j.Position.X * width), (int)(j.Position.Y * height), width, height)); }
            bool VisibleBone((int A, int B) bone) => Visible(bone.A) && Visible(bone.B);
            // ScreenPoint scales x by width times pixel aspect so head distances are in square
            // pixels; PosePoint undoes it.
            Point ScreenPoint(Point p) => new(p.X * (width * pixelAspect), p.Y * height);
            Point PosePoint(Point p) => new(p.X / (width * pixelAspect), p.Y / height);
            // A person qualifies with 17 joints, both shoulders, at least 4 of joints 5 to 16 and
            // at least 3 complete bones visible.
            if (person.Joints.Length != 17 || !Visible(5) || !Visible(6) || Enumerable.Range(5, 12).Count(Visible) < 4 || Bones.Count(VisibleBone) < 3) continue;
            ++valid;
            foreach (var (a, b) in Bones) if (Visible(a) && Visible(b)) Line(person.Joints[a].Position, person.Joints[b].Position);
            if (Visible(0) && Visible(1) && Visible(2)) {
                var left = ScreenPoint(person.Joints[1].Position); var right = ScreenPoint(person.Joints[2].Position);
                var center = left + (right - left) * .5; var across = right - left;
                var distance = across.Length;
                var shoulderWidth = ScreenPoint(person.Joints[6].Position) - ScreenPoint(person.Joints[5].Position);
                // The head ring needs joints 1 and 2 at least 2 pixels apart and closer than 0.6
                // of the shoulder span.
                if (distance >= 2 && distance < shoulderWidth.Length * .6) {
                    across /= distance;
                    Vector down = new(-across.Y, across.X);
                    // down is perpendicular to the 1–2 axis, flipped toward the side joint 0 lies
                    // on.
                    if (Vector.Multiply(ScreenPoint(person.Joints[0].Position) - center, down) < 0) down = -down;
                    var linkageCenter = center + down * (distance * .4);
                    // For a 20 pixel span the centre shifts 8 pixels down and the half-axes are 26
                    // across and 34 down, drawn as 20 chords.
                    Point site(double angle) => PosePoint(linkageCenter + across * (Math.Cos(angle) * distance * 1.3) + down * (Math.Sin(angle) * distance * 1.7));
                    for (var index = 0; index < 20; ++index) Line(site(index * 2 * Math.PI / 20), site((index + 1) * 2 * Math.PI / 20));
                    var neck = person.Joints[5].Position + (person.Joints[6].Position - person.Joints[5].Position) * .5;
                    Line(site(Math.PI / 2), neck);
                }
            }
            foreach (var joint in Enumerable.Range(5, 12).Where(Visible)) {
                var p = person.Joints[joint].Position;
                // Joints at least 3% of the camera width and height from every edge are clear;
                // others add a part name and a clipped 0.03 square region.
                if (p.X - bounds.Left >= bounds.Width * .03 && bounds.Right - p.X >= bounds.Width * .03 && p.Y - bounds.Top >= bounds.Height * .03 && bounds.Bottom - p.Y >= bounds.Height * .03) continue;
                attention.Add(joint is 9 or 10 ? "wrist" : joint is 7 or 8 ? "elbow" : joint is 13 or 14 ? "knee" : joint is 15 or 16 ? "ankle" : joint is 5 or 6 ? "shoulder" : "hip");
                var red = Rect.Intersect(bounds, new(Math.Max(0, p.X - .015), Math.Max(0, p.Y - .015), .03, .03));
                if (!red.IsEmpty) regionsBuffer.Add(red);
            }
        }
        // hasPose stays false here, so Evaluate drops this reading.
        if (valid == 0) return new("—", "No reliable connected body pose · occluded/offscreen joints are unknown", false, true);
        hasPose = true;
        var okay = attention.Count == 0;
        var machine = !okay && style is ShotStyle.Wide or ShotStyle.Creative;
        // Names are sorted, so the advice is stable and the hint names the alphabetically first
        // part.
        return new(machine ? "◇" : okay ? "☑" : "!", okay ? $"{valid} body pose(s) · visible joints clear of edges" : string.Join(" / ", attention.Order()) + " near frame edge · confirm intended crop", okay, machine, okay ? null : "Clear " + attention.Order().First() + " from edge") {
            Lines = [.. lines], Regions = [.. regionsBuffer], Location = "RTMPose visible-joint estimates; hidden joints and limbs outside the frame are not assessed. Pose does not establish correct posture or creative intent."
        };
    }
    internal static double Area(ShotPersonPose person) => person.Bounds.Width * person.Bounds.Height;
}

/*
 * Turns faces in each comparison source into ComparisonSubject records. Each source has its own
 * detector, tracker and cache, and a frame with the same identity as the previous one gets the
 * cached subjects back. For a new frame, faces are detected and tracked, and tracks that are
 * visible or were seen less than 3 before now are kept. Each kept track gets a thumbnail crop, an
 * anchor at the midpoint of the eyes and an elliptical mask tested per pixel.
 */
using BroadcastMonitor.Core;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BroadcastMonitor.Scopes;


// `Includes` is a pixel-space test against the subject's mask.
internal sealed record ComparisonSubject(int Id, Rect Bounds, Point Anchor, double Size, float[][] Appearance, Func<int, int, bool> Includes, BitmapSource Thumbnail, bool HasMask = true, bool Visible = true, Geometry? MaskOutline = null);

// One face detector and tracker per source, so one source never takes over
// the other source's track ids.
internal sealed class ComparisonFaceProvider : IComparisonSubjectProvider, IDisposable
{
    /// <summary>
    /// Index 0 serves the primary source and index 1 the other source in every one of these arrays.
    /// </summary>
    private readonly FacesDetector[] detectors = { new FacesDetector(EvaluatorConsumer.Other), new FacesDetector(EvaluatorConsumer.Other) };
    private readonly FacesTracker[] trackers = { new FacesTracker(16), new FacesTracker(16) };
    /// <summary>
    /// A lane starts at -1 and then holds the identity of the last frame it processed.
    /// </summary>
    private readonly long[] identities = { -1, -1 };
    private readonly ComparisonSubject[][] cached = { Array.Empty<ComparisonSubject>(), Array.Empty<ComparisonSubject>() };

    /// <summary>
    /// The status text comes from the primary source's detector.
    /// </summary>
    public string Status { get { var face = detectors[0]; return $"{face.DetectionStatus} · {face.AppearanceStatus} · {face.LandmarkStatus}"; } }
    public ComparisonSubject[] Observe(VideoFrame frame, bool primary, double now)
    {
        int lane = primary ? 0 : 1;
        // A frame already seen only renews LastSeen for visible tracks, so they do not age out
        // while the picture holds still.
        if (identities[lane] == frame.Identity)
        {
            foreach (var track in trackers[lane].Slots.OfType<FacesTracker.Track>().Where(track => track.Visible))
                track.LastSeen = now;
            return cached[lane];
        }
        var detections = detectors[lane].Detect(frame, true);
        // A shot change invalidates the tracker's motion state before the new detections are
        // applied.
        if (detectors[lane].ShotChanged) trackers[lane].InvalidateMotion();
        var tracker = trackers[lane];
        tracker.Update(detections, now);
        var result = new List<ComparisonSubject>();
        // Decode once, before the loop.
        using var rgba = VideoFrameConverter.Convert(frame, VideoPixelFormat.Bgra8);
        // A track that has just disappeared stays listed while now - LastSeen is below 3.
        foreach (var track in tracker.Slots.OfType<FacesTracker.Track>().Where(track => track.Visible || now - track.LastSeen < 3))
        {
            var face = track.Face;
            var anchor = new Point((face.EyeLeft.X + face.EyeRight.X) / 2, (face.EyeLeft.Y + face.EyeRight.Y) / 2);
            // Bounds are clamped into the frame: x = -5 becomes 0, and the width is held between 1
            // and the pixels left after x.
            int x = Math.Clamp((int)face.Bounds.X, 0, rgba.Width - 1), y = Math.Clamp((int)face.Bounds.Y, 0, rgba.Height - 1);
            int width = Math.Clamp((int)face.Bounds.Width, 1, rgba.Width - x), height = Math.Clamp((int)face.Bounds.Height, 1, rgba.Height - y);
            using var crop = BroadcastMonitor.Core.VideoCrop.Extract(rgba, new CropRectangle(x, y, width, height));
            var thumbnail = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, crop.Pixels.ToArray(), crop.RowBytes);
            thumbnail.Freeze();
            // A hidden track keeps the thumbnail cached from when it was visible, if one exists.
            if (!track.Visible) thumbnail = cached[lane].FirstOrDefault(subject => subject.Id == track.Id)?.Thumbnail ?? thumbnail;
            // The mask is an ellipse over the slightly padded detected bounds.
            var mask = face.Bounds;
            // Rect.Inflate pads each side, so a 100 × 100 face gives a 112 × 116 mask.
            mask.Inflate(mask.Width * 0.06, mask.Height * 0.08);
            var outline = new EllipseGeometry(mask);
            outline.Freeze();
            // The Includes test checks each pixel's centre, offset by 0.5, against the mask
            // ellipse.
            result.Add(new ComparisonSubject(track.Id, face.Bounds, anchor, face.Bounds.Height, track.Appearance.Select(v => v).ToArray(), (px, py) => InEllipse(mask, px + 0.5, py + 0.5), thumbnail, Visible: track.Visible, MaskOutline: outline));
        }
        // The identity is stored last, so a frame that throws is processed again on the next call.
        identities[lane] = frame.Identity;
        return cached[lane] = result.ToArray();
    }
    public void Dispose() { foreach (var detector in detectors) detector.Dispose(); }
    internal static bool InEllipse(Rect bounds, double x, double y)
    {
        // Maps the bounds to the unit circle: for bounds (0, 0, 10, 20), the point (5, 10) gives u
        // = v = 0 and lies inside, and (10, 10) gives u = 1, which is on the edge and still
        // counts.
        double u = (x - bounds.X) * 2 / bounds.Width - 1, v = (y - bounds.Y) * 2 / bounds.Height - 1;
        return u * u + v * v <= 1;
    }
}

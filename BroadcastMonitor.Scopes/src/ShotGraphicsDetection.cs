/*
 * Finds four-sided panels carrying rows of small glyph-like blobs in a frame and turns them into a
 * coarse exclusion mask. Detect shrinks and grays the frame, then runs several threshold passes.
 * Each pass keeps convex quadrilaterals that pass size, glyph, text-line and fill tests, and
 * returns at most eight outlines in 0..1 frame coordinates. ShotGraphicsMask rasterises those
 * outlines into a 192×108 byte grid, where 0 marks excluded cells and 255 marks included ones. It
 * then answers point, face and pixel-equality queries against that grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using OpenCvSharp;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;

namespace BroadcastMonitor.Scopes
{
    internal sealed record ShotGraphicsRegion(Point[] Outline, bool Manual = false);

    internal sealed class ShotGraphicsMask
    {
        internal const int Width = 192;
        internal const int Height = 108;

        /// <summary>
        /// Row-major grid indexed as row * Width + column; every cell starts at 255 and cells under
        /// any region outline are set to 0.
        /// </summary>
        private readonly byte[] included = new byte[Width * Height];
        internal IReadOnlyList<ShotGraphicsRegion> Regions { get; }
        internal double Coverage { get; }

        internal ShotGraphicsMask(IReadOnlyList<ShotGraphicsRegion> regions)
        {
            // Copies the list into a new array, so later changes to the caller's list do not alter
            // Regions.
            Regions = regions.ToArray();

            using var mask = new Mat(new OpenCvSharp.Size(Width, Height), MatType.CV_8UC1, Scalar.All(255));
            // Outline points are fractions of the frame and are scaled and truncated to grid
            // cells, e.g. (0.5, 0.25) becomes (96, 27).
            foreach (var region in Regions)
                Cv2.FillPoly(mask, new[] { region.Outline.Select(point => new OpenCvSharp.Point((int)(point.X * Width), (int)(point.Y * Height))).ToArray() }, Scalar.All(0));
            Marshal.Copy(mask.Data, included, 0, included.Length);
            // Coverage is the excluded fraction; 2,074 zero cells out of 20,736 give about 0.1.
            Coverage = 1 - (double)Cv2.CountNonZero(mask) / included.Length;
        }

        /// <summary>
        /// Compares rasterised cells rather than outlines, so different region lists that fill the
        /// same cells count as equal.
        /// </summary>
        internal bool SamePixels(ShotGraphicsMask other) => included.AsSpan().SequenceEqual(other.included);

        /// <summary>
        /// Maps a pixel in a width×height frame to its grid cell, clamping out-of-frame points to
        /// the edge cells; x = 960 in a 1920-wide frame gives column 96.
        /// </summary>
        internal bool Includes(double x, double y, int width, int height)
            => included[Math.Clamp((int)(y * Height / height), 0, Height - 1) * Width + Math.Clamp((int)(x * Width / width), 0, Width - 1)] != 0;

        internal bool AllowsFace(FaceDetection face, int width, int height)
        {
            // Samples the centres of a 5×5 grid over the face bounds, and any sample on an
            // excluded cell rejects the face.
            for (var row = 0; row < 5; row++)
                for (var column = 0; column < 5; column++)
                    if (!Includes(face.Bounds.Left + face.Bounds.Width * (column + .5) / 5,
                                  face.Bounds.Top + face.Bounds.Height * (row + .5) / 5, width, height))
                        return false;
            return true;
        }

        internal Mat CreateIncluded(int width = Width, int height = Height)
        {
            using var source = new Mat(Height, Width, MatType.CV_8UC1);
            Marshal.Copy(included, 0, source.Data, included.Length);
            var result = new Mat();
            // Nearest-neighbour resizing keeps every output value at 0 or 255; the caller owns the
            // returned Mat.
            Cv2.Resize(source, result, new OpenCvSharp.Size(width, height), 0, 0, InterpolationFlags.Nearest);
            return result;
        }

        /// <summary>
        /// Corners run top-left, top-right, bottom-right, bottom-left, and manual defaults to true
        /// here, unlike the record's default.
        /// </summary>
        internal static ShotGraphicsRegion Rectangle(Rect rectangle, bool manual = true)
            => new(new[] { new Point(rectangle.Left, rectangle.Top), new Point(rectangle.Right, rectangle.Top), new Point(rectangle.Right, rectangle.Bottom), new Point(rectangle.Left, rectangle.Bottom) }, manual);
    }

    internal static class ShotGraphicsDetection
    {
        internal static ShotGraphicsRegion[] Detect(Mat color)
        {
            using var resized = new Mat();
            using var fullSizeGray = new Mat();
            using var surface = new Mat();
            // Only shrinks: 1920×1080 gets scale 1/3 and becomes 640×360, while frames already
            // within 640 pixels keep their size. The pixel limits below apply to this reduced
            // image.
            var scale = Math.Min(1.0, 640.0 / Math.Max(color.Width, color.Height));
            Cv2.Resize(color, resized, new OpenCvSharp.Size(Math.Max(1, (int)(color.Width * scale)), Math.Max(1, (int)(color.Height * scale))), interpolation: InterpolationFlags.Area);
            Cv2.CvtColor(resized, fullSizeGray, color.Channels() == 4 ? ColorConversionCodes.BGRA2GRAY : ColorConversionCodes.BGR2GRAY);

            var regions = new List<ShotGraphicsRegion>();
            var bounds = new List<Rect>();
            // Shares regions and bounds across every pass. bright looks for light surfaces with
            // dark glyphs, otherwise dark surfaces with light glyphs.
            void Detect(int surfaceLevel, int glyphLevel, bool bright, bool relativeDark = false)
            {
                if (regions.Count == 8)
                    return;
                Cv2.Threshold(fullSizeGray, surface, surfaceLevel, 255, bright ? ThresholdTypes.Binary : ThresholdTypes.BinaryInv);
                Cv2.FindContours(surface, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
                // Only the twelve largest outer contours of each pass are examined.
                foreach (var contour in contours.OrderByDescending(c => Cv2.ContourArea(c)).Take(12))
                {
                    // Needs at least 4% of the reduced image, which is 9,216 pixels at 640×360.
                    if (Cv2.ContourArea(contour) < fullSizeGray.Total() * .04)
                        continue;
                    // Simplifies with a tolerance of 2% of the perimeter; only convex four-point
                    // results continue.
                    var polygon = Cv2.ApproxPolyDP(contour, Cv2.ArcLength(contour, true) * .02, true);
                    if (polygon.Length != 4 || !Cv2.IsContourConvex(polygon))
                        continue;
                    var box = Cv2.BoundingRect(polygon);
                    // Box must be at least 80×24 and its width at least 0.8 times its height.
                    if (box.Width < 80 || box.Height < 24 || box.Width < box.Height * .8)
                        continue;
                    var candidate = new Rect(box.X, box.Y, box.Width, box.Height);
                    // Relative passes skip boxes that mostly overlap an already kept box, and they
                    // require the surroundings to be brighter than the shape along its edges.
                    if (relativeDark && (bounds.Any(previous => Overlaps(previous, candidate)) || !HasDarkerInterior(fullSizeGray, polygon)))
                        continue;
                    using var interior = new Mat(fullSizeGray, box);
                    using var text = new Mat();
                    // Glyphs are thresholded with the opposite polarity to the surface, so text
                    // pixels become nonzero.
                    Cv2.Threshold(interior, text, glyphLevel, 255, bright ? ThresholdTypes.BinaryInv : ThresholdTypes.Binary);
                    Cv2.FindContours(text, out var letters, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
                    var glyphs = letters.Select(Cv2.BoundingRect).Where(b => b.Width >= 2 && b.Height >= 4 &&
                        b.Width < box.Width * .15 && b.Height < Math.Min(40, box.Height * .4) && b.Width < b.Height * 3 &&
                        b.X > 2 && b.Right < box.Width - 2).ToArray();
                    // Glyph centres fall into 12-pixel bands, so a centre at y = 30 lands in band
                    // 2. A band with four or more glyphs counts as a text line.
                    var textLines = glyphs.GroupBy(b => (b.Y + b.Height / 2) / 12).Count(group => group.Count() >= 4);
                    double contrast = Cv2.CountNonZero(text) / (double)interior.Total();
                    // Needs eight glyphs, two lines for boxes taller than 100, and glyph pixels
                    // covering 0.8% to 30% of the box.
                    if (glyphs.Length < 8 || textLines < (box.Height > 100 ? 2 : 1) || contrast < .008 || contrast > .3)
                        continue;
                    // At least 65% of the box must pass the surface threshold.
                    using var black = new Mat(surface, box);
                    if (Cv2.CountNonZero(black) / (double)black.Total() < .65)
                        continue;
                    // Points are divided by the reduced size, so outlines do not depend on the
                    // scale used.
                    regions.Add(new ShotGraphicsRegion(polygon.Select(p => new Point((double)p.X / fullSizeGray.Width, (double)p.Y / fullSizeGray.Height)).ToArray()));
                    bounds.Add(candidate);
                    if (regions.Count == 8)
                        return;
                }
            }

            // Pass order: light surfaces, then dark surfaces, then six graded dark levels with the
            // glyph level 5 above the surface level.
            Detect(185, 130, true);
            Detect(55, 130, false);
            foreach (var threshold in new[] { 72, 88, 104, 120, 136, 152 })
                Detect(threshold, threshold + 5, false, true);
            return regions.ToArray();
        }

        private static bool Overlaps(Rect previous, Rect candidate)
        {
            var intersection = Rect.Intersect(previous, candidate);
            // Counts as overlapping when the shared area reaches 75% of the smaller box.
            return !intersection.IsEmpty && intersection.Width * intersection.Height >=
                .75 * Math.Min(previous.Width * previous.Height, candidate.Width * candidate.Height);
        }

        private static bool HasDarkerInterior(Mat gray, OpenCvSharp.Point[] polygon)
        {
            var darkerSegments = 0;
            for (var a = 0; a < polygon.Length; a++)
            {
                var start = polygon[a];
                var end = polygon[(a + 1) % polygon.Length];
                var edgeX = end.X - start.X;
                var edgeY = end.Y - start.Y;
                var edgeLength = Math.Sqrt(edgeX * edgeX + edgeY * edgeY);
                if (edgeLength == 0)
                    continue;

                // Normal of length 3 pixels, turned toward the vertex two ahead. For a convex
                // quadrilateral, outsideX/outsideY then land inside the shape and insideX/insideY
                // fall beyond the edge.
                var normalX = -edgeY * 3 / edgeLength;
                var normalY = edgeX * 3 / edgeLength;
                var outside = polygon[(a + 2) % polygon.Length];
                if ((outside.X - start.X) * normalX + (outside.Y - start.Y) * normalY < 0)
                {
                    normalX = -normalX;
                    normalY = -normalY;
                }

                var darker = 0;
                // Seven points at eighths along the edge are sampled, and pairs falling off the
                // image are skipped.
                for (var step = 1; step <= 7; step++)
                {
                    var midpointX = start.X + edgeX * step / 8.0;
                    var midpointY = start.Y + edgeY * step / 8.0;
                    int insideX = (int)Math.Round(midpointX - normalX), insideY = (int)Math.Round(midpointY - normalY);
                    int outsideX = (int)Math.Round(midpointX + normalX), outsideY = (int)Math.Round(midpointY + normalY);
                    if ((uint)insideX >= gray.Width || (uint)insideY >= gray.Height ||
                        (uint)outsideX >= gray.Width || (uint)outsideY >= gray.Height)
                        continue;
                    // A point counts when the sample beyond the edge is at least 14 gray levels
                    // brighter than the one within the shape.
                    if (gray.At<byte>(insideY, insideX) - gray.At<byte>(outsideY, outsideX) >= 14)
                        darker++;
                }
                // An edge qualifies with 5 of 7 such points, and three qualifying edges are
                // enough.
                if (darker >= 5 && ++darkerSegments == 3)
                    return true;
            }
            return false;
        }
    }
}

/*
 * Picks a crop around the best-ranked detected faces, then folds a detail label map computed over
 * that crop back into a whole-frame person-region label map. Choose filters and ranks face
 * detections, grows a union of per-face crops outward from the top face, and returns that crop
 * with one anchor per face it includes, or null. Merge resamples the wide 256×256 labels onto a
 * grid sized by how far the crop zooms in. It swaps in a detail label only where ShouldRefine, the
 * crop-edge taper and a neighbourhood check all agree, and it reads six scores per pixel from both
 * maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal static class PictureSubjectDetail
{
    /// <summary>
    /// Anchors holds one point per face merged into Crop, so FaceCount is the number of faces the
    /// crop covers, at most three.
    /// </summary>
    internal readonly record struct Target(CropRectangle Crop, Point[] Anchors)
    {
        internal int FaceCount => Anchors.Length;
    }

    /// <summary>
    /// Upper bound for the side of the grid that Merge builds; the lower bound is the 256 of the
    /// wide map.
    /// </summary>
    internal const int MaximumGridSide = 512;

    internal static Target? Choose(
        int width,
        int height,
        IReadOnlyList<FaceDetection> detections)
    {
        // Keeps faces at least 16×24 with confidence of at least 0.85 whose box centre lies inside
        // the frame, then sorts them best score first.
        var candidates = detections
            .Where(face =>
                face.Bounds.Height >= 24 &&
                face.Bounds.Width >= 16 &&
                face.Confidence >= 0.85 &&
                CenterX(face) >= 0 && CenterX(face) < width &&
                CenterY(face) >= 0 && CenterY(face) < height)
            .Select(face => (Face: face, Score: Score(face, width, height)))
            .OrderByDescending(candidate => candidate.Score)
            .ToArray();
        if (candidates.Length == 0)
            return null;

        // The top face's crop is kept as the fixed reference for every growth test, while union
        // widens as other faces join.
        var cluster = Crop(candidates[0].Face, width, height);
        var union = cluster;
        var anchors = new List<Point>(1) { Anchor(candidates[0].Face) };
        for (var index = 1; index < candidates.Length && anchors.Count < 3; index++)
        {
            // Candidates are sorted, so once one scores under 60% of the top face, none of the
            // rest can pass either.
            if (candidates[index].Score < 0.6 * candidates[0].Score)
                break;
            var margin = Crop(candidates[index].Face, width, height);
            var x = Math.Min(union.X, margin.X);
            var y = Math.Min(union.Y, margin.Y);
            var right = Math.Max(union.X + union.Width, margin.X + margin.Width);
            var bottom = Math.Max(union.Y + union.Height, margin.Y + margin.Height);
            var spanWidth = right - x;
            var spanHeight = bottom - y;
            // A face joins only if the combined box's longer side stays within 1.28× the top
            // crop's longer side, its area within 1.55× the top crop's area, and it is still
            // coverable; a rejected face does not stop the loop.
            if (Math.Max(spanWidth, spanHeight) <= 1.28 * Math.Max(cluster.Width, cluster.Height) &&
                (long)spanWidth * spanHeight <= 1.55 * cluster.Width * cluster.Height &&
                Coverable(spanWidth, spanHeight, width, height))
            {
                union = new CropRectangle(x, y, spanWidth, spanHeight);
                anchors.Add(Anchor(candidates[index].Face));
            }
        }
        return Coverable(union.Width, union.Height, width, height)
            ? new Target(union, [.. anchors])
            : null;
    }

    private static double CenterX(FaceDetection face) =>
        face.Bounds.X + face.Bounds.Width / 2;

    private static double CenterY(FaceDetection face) =>
        face.Bounds.Y + face.Bounds.Height / 2;

    /// <summary>
    /// Uses the nose point when the detector supplies one, otherwise the centre of the box.
    /// </summary>
    private static Point Anchor(FaceDetection face) =>
        face.Nose ?? new Point(CenterX(face), CenterY(face));

    internal static PictureExposedSkin.Regions Merge(
        int sourceWidth,
        int sourceHeight,
        CropRectangle crop,
        PictureExposedSkin.ModelWindow wideWindow,
        PictureExposedSkin.ModelWindow detailWindow,
        PicturePersonRegion[] wideLabels,
        PicturePersonRegion[] detailLabels,
        float[] wideScores,
        float[] detailScores,
        bool keepMargin = false)
    {
        var expanded = wideWindow.Expand(wideLabels);
        var sourceMaximum = Math.Max(sourceWidth, sourceHeight);
        var cropMaximum = Math.Max(crop.Width, crop.Height);
        // Grid side grows with the zoom factor. For a 1920×1080 frame and a 264×280 crop,
        // 256·1920/280 ≈ 1755 is clamped to 512, giving a 512×288 grid.
        var grid = Math.Clamp(
            (int)Math.Round(256.0 * sourceMaximum / cropMaximum),
            256,
            MaximumGridSide);
        var gridWidth = Math.Max(1, (int)Math.Round((double)grid * sourceWidth / sourceMaximum));
        var gridHeight = Math.Max(1, (int)Math.Round((double)grid * sourceHeight / sourceMaximum));
        var merged = new PicturePersonRegion[gridWidth * gridHeight];
        var margins = keepMargin ? new byte[merged.Length] : null;
        var refined = false;
        for (int row = 0; row < gridHeight; row++)
        {
            // Integer division samples the source pixel under the centre of each grid cell, and
            // wideY maps that pixel onto the 256-row wide map.
            var sourceY = (2 * row + 1) * sourceHeight / (2 * gridHeight);
            var cropY = sourceY - crop.Y;
            var wideY = sourceY * 256 / sourceHeight;
            for (int column = 0; column < gridWidth; column++)
            {
                var sourceX = (2 * column + 1) * sourceWidth / (2 * gridWidth);
                var cropX = sourceX - crop.X;
                var wideX = sourceX * 256 / sourceWidth;
                var destination = row * gridWidth + column;
                var current = expanded[wideY * 256 + wideX];
                merged[destination] = current;
                var wideIndex = wideWindow.Pixel(wideX, wideY, 256, 256);
                var wideScoresAt = wideScores.AsSpan(wideIndex * 6, 6);
                // The margin is taken from the wide scores first and is overwritten further down
                // only if the detail label replaces the cell.
                if (margins is not null)
                    margins[destination] = Margin(wideScoresAt, current);
                // The unsigned casts turn negative offsets into huge values, so a single
                // comparison rejects cells on either side of the crop.
                if ((uint)cropX >= (uint)crop.Width ||
                    (uint)cropY >= (uint)crop.Height)
                    continue;
                var taper = CropTaper(cropX, cropY, crop, sourceWidth, sourceHeight);
                if (taper <= 0)
                    continue;
                var detailIndex = detailWindow.Pixel(
                    cropX,
                    cropY,
                    crop.Width,
                    crop.Height);
                var detailLabel = detailLabels[detailIndex];
                if (detailLabel == current)
                    continue;
                var detailScoresAt = detailScores.AsSpan(detailIndex * 6, 6);
                if (!ShouldRefine(current, detailLabel, wideScoresAt, detailScoresAt, taper))
                    continue;
                // Swaps involving label 0 also need the detail label within a disk of the wide
                // map: radius 3 when label 0 is being replaced, radius 1 when label 0 is being
                // introduced.
                if (((byte)current == 0 || (byte)detailLabel == 0) &&
                    !Near(expanded, wideX, wideY, detailLabel, (byte)current == 0 ? 3 : 1))
                    continue;
                merged[destination] = detailLabel;
                refined = true;
                if (margins is not null)
                    margins[destination] = Margin(detailScoresAt, detailLabel);
            }
        }
        // With nothing refined and no margins requested, the 256×256 expanded map is returned
        // unchanged instead of the resampled grid.
        return refined || keepMargin
            ? new PictureExposedSkin.Regions(
                merged,
                null,
                gridWidth,
                gridHeight,
                margins)
            : new PictureExposedSkin.Regions(expanded, null, 256, 256, null);
    }

    /// <summary>
    /// Encodes how far the chosen label's score leads the best of the other five scores.
    /// </summary>
    private static byte Margin(
        ReadOnlySpan<float> scores,
        PicturePersonRegion label)
    {
        var semantic = (byte)label;
        var alternative = float.NegativeInfinity;
        for (int index = 0; index < 6; index++)
            if (index != semantic)
                alternative = Math.Max(alternative, scores[index]);
        return PictureExposedSkin.EncodeMargin(scores[semantic] - alternative);
    }

    /// <summary>
    /// Requires the detail candidate to lead all other detail scores by 0.6 and to beat the current
    /// label's detail score by more than 0.65. The wide map's preference for the current label is
    /// capped at 0.55 when the candidate is label 0 and at 1.25 otherwise. Example at taper 1, gain
    /// 1, penalty 0.5: 0.7 &gt; 0.3·0.5 + 0.25 holds, but at taper 0.5 it becomes 0.35 &gt; 0.575,
    /// which fails.
    /// </summary>
    internal static bool ShouldRefine(
        PicturePersonRegion current,
        PicturePersonRegion candidate,
        ReadOnlySpan<float> context,
        ReadOnlySpan<float> detail,
        float taper)
    {
        if (current == candidate || taper <= 0)
            return false;
        var currentIndex = (byte)current;
        var candidateIndex = (byte)candidate;
        var best = float.NegativeInfinity;
        for (int index = 0; index < 6; index++)
            if (index != candidateIndex)
                best = Math.Max(best, detail[index]);
        var penalty = Math.Max(
            0f,
            context[currentIndex] - context[candidateIndex]);
        var gain = detail[candidateIndex] - detail[currentIndex];
        return detail[candidateIndex] - best >= 0.6f &&
            penalty <= (candidateIndex == 0 ? 0.55f : 1.25f) &&
            gain > 0.65f &&
            0.7f * taper * gain > (1 - 0.7f * taper) * penalty + 0.25f;
    }

    /// <summary>
    /// The weight rises linearly from 0 at a crop edge to 1 at 14% of the crop width inward
    /// horizontally and at 10% of its height vertically. With a crop 200 wide, x = 14 gives 0.5. An
    /// edge lying on the frame border contributes 1, so it never tapers.
    /// </summary>
    private static float CropTaper(
        int x,
        int y,
        CropRectangle crop,
        int width,
        int height)
    {
        var horizontal = Math.Min(
            crop.X == 0 ? 1 : x / (crop.Width * 0.14f),
            crop.X + crop.Width == width
                ? 1
                : (crop.Width - 1 - x) / (crop.Width * 0.14f));
        var vertical = Math.Min(
            crop.Y == 0 ? 1 : y / (crop.Height * 0.1f),
            crop.Y + crop.Height == height
                ? 1
                : (crop.Height - 1 - y) / (crop.Height * 0.1f));
        return Math.Clamp(Math.Min(horizontal, vertical), 0f, 1f);
    }

    /// <summary>
    /// Scans the disk of the given radius around (x, y) on the 256×256 map and ignores neighbours
    /// outside it.
    /// </summary>
    private static bool Near(
        PicturePersonRegion[] labels,
        int x,
        int y,
        PicturePersonRegion candidate,
        int radius)
    {
        for (int deltaY = -radius; deltaY <= radius; deltaY++)
            for (int deltaX = -radius; deltaX <= radius; deltaX++)
            {
                if (deltaX * deltaX + deltaY * deltaY > radius * radius)
                    continue;
                var neighborX = x + deltaX;
                var neighborY = y + deltaY;
                if ((uint)neighborX < 256 &&
                    (uint)neighborY < 256 &&
                    labels[neighborY * 256 + neighborX] == candidate)
                    return true;
            }
        return false;
    }

    /// <summary>
    /// The crop height is 7× the face height and its width the larger of 5.5× the face width or
    /// 0.86× that height, each clamped to at least 140 (or the frame size) and at most the frame. A
    /// 48×40 face at (500, 300) gives a 264×280 crop at (392, 270), starting 0.75 face heights
    /// above the box.
    /// </summary>
    private static CropRectangle Crop(FaceDetection face, int width, int height)
    {
        var side = Math.Clamp(
            (int)Math.Round(face.Bounds.Height * 7),
            Math.Min(140, height),
            height);
        var cropWidth = Math.Clamp(
            (int)Math.Round(Math.Max(face.Bounds.Width * 5.5, side * 0.86)),
            Math.Min(140, width),
            width);
        var x = Math.Clamp(
            (int)Math.Round(CenterX(face) - cropWidth / 2.0),
            0,
            width - cropWidth);
        var y = Math.Clamp(
            (int)Math.Round(face.Bounds.Top - face.Bounds.Height * 0.75),
            0,
            height - side);
        return new CropRectangle(x, y, cropWidth, side);
    }

    /// <summary>
    /// Coverable only when the longer span, enlarged by 18%, still fits the frame's longer side, so
    /// a 1920-wide frame allows spans up to about 1627.
    /// </summary>
    private static bool Coverable(double spanWidth, double spanHeight, int width, int height) =>
        Math.Max(spanWidth, spanHeight) * 1.18 <= Math.Max(width, height);

    /// <summary>
    /// Score is the square root of the box area times confidence, damped away from the centre: a
    /// 40×40 face at confidence 1 scores 40 at the centre and about 11.5 in a corner, where the
    /// divisor is 3.475.
    /// </summary>
    private static double Score(FaceDetection face, int width, int height)
    {
        var normalizedX = 2 * CenterX(face) / width - 1;
        var normalizedY = 2 * CenterY(face) / height - 1;
        return Math.Sqrt(face.Bounds.Width * face.Bounds.Height) *
            face.Confidence /
            (1 + 1.5 * (normalizedX * normalizedX +
                0.65 * normalizedY * normalizedY));
    }
}

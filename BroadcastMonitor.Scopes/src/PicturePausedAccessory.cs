using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Paused-frame refinement of face accessories (glasses, hats, headsets): each detected head is
/// classified again in a crop of its own, where the model sees it at a larger size, and inside
/// that crop the face and accessory labels of the whole-frame result are replaced by the crop's.
/// Labels are class ids; the two masks say which ids are face skin and which are accessories.
/// </summary>
internal static class PicturePausedAccessory
{
    private const int MaximumFaces = 4;

    internal static PictureExposedSkin.Regions Refine(VideoFrame frame, PictureExposedSkin.Regions baseline,
        IReadOnlyList<FaceDetection> detections,
        Func<CropRectangle, bool, PictureExposedSkin.Regions> classify, CancellationToken cancellation,
        ulong accessoryBits = 1UL << (int)PicturePersonRegion.Accessories,
        ulong faceBits = 1UL << (int)PicturePersonRegion.FaceSkin)
    {
        if (baseline.Labels.Length == 0 || baseline.Labels.Length != baseline.Width * baseline.Height) return baseline;
        ulong refined = accessoryBits | faceBits;
        var labels = (PicturePersonRegion[])baseline.Labels.Clone();
        var margin = (byte[]?)baseline.Margin?.Clone();
        bool changed = false;
        foreach (var face in detections.OrderByDescending(face => face.Bounds.Width * face.Bounds.Height).Take(MaximumFaces))
        {
            cancellation.ThrowIfCancellationRequested();
            var crop = Head(face, frame.Width, frame.Height);
            if (crop is null) continue;
            using var tile = classify(crop, margin is not null);
            if (tile.Labels.Length == 0 || tile.Labels.Length != tile.Width * tile.Height) continue;
            for (int row = 0; row < baseline.Height; row++)
            {
                // Cell centres in source pixels, then in the crop's grid.
                double y = (row + 0.5) * frame.Height / baseline.Height;
                if (y < crop.Y || y >= crop.Y + crop.Height) continue;
                int tileRow = Math.Min(tile.Height - 1, (int)((y - crop.Y) * tile.Height / crop.Height));
                for (int column = 0; column < baseline.Width; column++)
                {
                    double x = (column + 0.5) * frame.Width / baseline.Width;
                    if (x < crop.X || x >= crop.X + crop.Width) continue;
                    int tileColumn = Math.Min(tile.Width - 1, (int)((x - crop.X) * tile.Width / crop.Width));
                    int cell = row * baseline.Width + column, source = tileRow * tile.Width + tileColumn;
                    var label = tile.Labels[source];
                    if (!Has(refined, labels[cell]) && !Has(refined, label)) continue;
                    labels[cell] = label;
                    if (margin is not null && tile.Margin is { } tileMargin) margin[cell] = tileMargin[source];
                    changed = true;
                }
            }
        }
        return changed ? baseline with { Labels = labels, Margin = margin } : baseline;
    }

    private static bool Has(ulong bits, PicturePersonRegion label) => (int)label < 64 && (bits & 1UL << (int)label) != 0;

    /// <summary>The head around a face: wider than the face, reaching above it for hair and hats, clamped to the frame.</summary>
    internal static CropRectangle? Head(FaceDetection face, int width, int height)
    {
        var bounds = face.Bounds;
        if (bounds.Width < 8 || bounds.Height < 8) return null;
        double centerX = bounds.X + bounds.Width / 2, centerY = bounds.Y + bounds.Height * 0.3;
        int left = Math.Clamp((int)Math.Floor(centerX - bounds.Width * 1.1), 0, width - 1);
        int top = Math.Clamp((int)Math.Floor(centerY - bounds.Height * 1.3), 0, height - 1);
        int right = Math.Clamp((int)Math.Ceiling(centerX + bounds.Width * 1.1), left + 1, width);
        int bottom = Math.Clamp((int)Math.Ceiling(centerY + bounds.Height * 1.3), top + 1, height);
        return new CropRectangle(left, top, right - left, bottom - top);
    }
}

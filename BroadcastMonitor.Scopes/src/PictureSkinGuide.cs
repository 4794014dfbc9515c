/*
 * Builds a coarse mask of 4×4-pixel cells marking where skin should be tested, taken from face
 * detections or from exposed-skin labels, and caches it on the frame. For chooses the source by
 * mode and returns null when the whole picture is used. The frame's resource cache runs the
 * factory, which fills the mask through Create or Rasterize by testing the centre pixel of each
 * cell. A missing signal, an unready model or any exception yields an empty mask.
 */
using System.Numerics;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Coarse cell mask of skin regions in a picture, taken from face detections or an
/// exposed-skin model.
/// </summary>
internal sealed class PictureSkinGuide : IDisposable
{
    internal const int CellShift = 2;
    internal VideoSampleMask Cells { get; }

    public PictureSkinGuide(VideoSampleMask cells)
    {
        Cells = cells;
    }

    /// <summary>
    /// Maps a pixel to its cell by dropping the low two bits of each coordinate.
    /// </summary>
    internal bool Includes(int x, int y) => Cells.Includes(x >> CellShift, y >> CellShift);

    internal static PictureSkinGuide? For(VideoFrame frame, PictureSkinGuideMode mode,
        AutoSelectExperiment? model = null)
    {
        if (mode == PictureSkinGuideMode.WholePicture) return null;
        // Clearing the model outside ExposedSkin keeps it from splitting the cache key for other
        // modes.
        if (mode != PictureSkinGuideMode.ExposedSkin) model = null;
        bool modelReady = mode != PictureSkinGuideMode.ExposedSkin
            || (model is null ? PictureExposedSkin.IsReady
                : model.Profile.SkinBits != 0);
        // The size estimate is a bit-packed mask: 1920×1080 gives 480 cells, rounded up to 15 uint
        // words per row, times 270 rows times 4 bytes, 16,200 bytes.
        using var lease = frame.AcquireResource(
            ("picture.skin.guide.v3", mode, modelReady, model),
            (long)((CellCount(frame.Width) + 31) / 32) * CellCount(frame.Height) * sizeof(uint),
            source =>
        {
            if (source.HasSignal && modelReady) try
            {
                if (mode == PictureSkinGuideMode.ExposedSkin)
                {
                    if (model is null) return PictureExposedSkin.DetectShared(source);
                    var regions = model.Read(source, false);
                    if (regions.Labels.Length == 0)
                        return Create(source.Width, source.Height, []);
                    ulong skin = model.Profile.SkinBits;
                    // Each cell centre maps nearest-neighbour onto the label grid, and the label
                    // value selects a bit in SkinBits.
                    return Rasterize(source.Width, source.Height, (x, y) =>
                        (skin & (1ul << (byte)regions.Labels[y * regions.Height / source.Height
                            * regions.Width + x * regions.Width / source.Width])) != 0);
                }
                using var faces = FacesDetector.Acquire(source, false, EvaluatorConsumer.Other);
                return Create(source.Width, source.Height, faces.Value.Detections);
            }
            catch (Exception) { }
            return Create(source.Width, source.Height, []);
        });
        return lease.Value;
    }

    internal static PictureSkinGuide Create(int width, int height, FaceDetection[] faces)
    {
        const int step = 1 << CellShift;
        int logicalWidth = CellCount(width), logicalHeight = CellCount(height);
        var effective = new byte[checked(logicalWidth * logicalHeight)];
        foreach (var detection in faces)
        {
            // Left and top round down while right and bottom round up, so cells that a face only
            // partly covers are tested too.
            int left = Math.Clamp((int)(detection.Bounds.Left / step), 0, logicalWidth);
            int right = Math.Clamp((int)Math.Ceiling(detection.Bounds.Right / step), 0, logicalWidth);
            int top = Math.Clamp((int)(detection.Bounds.Top / step), 0, logicalHeight);
            int bottom = Math.Clamp((int)Math.Ceiling(detection.Bounds.Bottom / step), 0, logicalHeight);
            for (int cellY = top; cellY < bottom; cellY++)
            for (int cellX = left; cellX < right; cellX++)
            {
                // Clamping keeps a partial edge cell's centre inside the picture: width 1918 gives
                // 480 cells, and cell 479's centre 1918 becomes 1917.
                int centreX = Math.Min(width - 1, cellX * step + step / 2);
                int centreY = Math.Min(height - 1, cellY * step + step / 2);
                if (FacesAnalysis.SkinRegion(detection, centreX, centreY) != FaceSkinRegion.None)
                    effective[cellY * logicalWidth + cellX] = 1;
            }
        }
        return new(VideoSampleMask.FromBytes(logicalWidth, logicalHeight, effective));
    }

    internal static PictureSkinGuide Rasterize(int width, int height,
        Func<int, int, bool> includes)
    {
        const int step = 1 << CellShift;
        return new(VideoSampleMask.Create(CellCount(width), CellCount(height), (x, y) =>
            includes(Math.Min(width - 1, x * step + step / 2),
                Math.Min(height - 1, y * step + step / 2))));
    }

    /// <summary>
    /// Ceiling of pixels / 4: 1080 gives 270, 1081 gives 271 and 0 gives 0.
    /// </summary>
    private static int CellCount(int pixels) => ((pixels - 1) >> CellShift) + 1;

    /// <summary>
    /// The guide holds only a managed mask, so there is nothing to release.
    /// </summary>
    public void Dispose() { }
}

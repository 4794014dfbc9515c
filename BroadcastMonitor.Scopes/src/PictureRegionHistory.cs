/*
 * Keeps person-region labels steady across consecutive frames by copying a label from the previous
 * frame onto an uncertain cell of the current frame when block motion on a 96x54 thumbnail links
 * the two. Apply runs under one lock and keeps the last observation (its regions, carried-label
 * ages and thumbnail) as shared state, which every newer frame replaces. Match and Search estimate
 * motion per block on the luma plane, and Similar checks colour at the matched pixel. AcquireImage
 * builds each frame's thumbnail through Thumbnail.
 */
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Carries confident person-region labels from the previous frame onto low-margin cells of the current
/// frame when a small block motion match supports it. Cuts, playback restarts and scene changes use
/// only the current regions.
/// </summary>
internal sealed class PictureRegionHistory
{
    internal const int ImageWidth = 96, ImageHeight = 54;
    /// <summary>
    /// Block 6 splits the 96x54 thumbnail into exactly Columns x Rows = 16 x 9 motion blocks, and
    /// MaximumAge caps how many frames in a row a label can be carried.
    /// </summary>
    private const int Block = 6, Columns = 16, Rows = 9, MaximumAge = 2;

    private readonly Lock sync = new();
    /// <summary>
    /// Set to null after an unusable frame, so the next frame has nothing to borrow from.
    /// </summary>
    private Observation? previous;

    internal readonly record struct Offset(int X, int Y, bool Valid);

    internal sealed record Image(byte[] Rgb, byte[] Luma) : IDisposable
    {
        public void Dispose() { }
    }

    private sealed record Observation(long Identity, long Sequence, TimeSpan Time, long? Restart,
        int SourceWidth, int SourceHeight, PictureExposedSkin.Regions Regions, byte[]? Age, byte[] Rgb, byte[] Luma);

    internal PictureExposedSkin.Regions Apply(VideoFrame frame, PictureExposedSkin.Regions current)
    {
        lock (sync)
        {
            // A frame that is not newer than the stored one is returned unchanged and leaves the
            // history untouched.
            if (previous is not null && frame.Identity <= previous.Identity) return current;
            if (!frame.HasSignal || current.Margin is null || current.Labels.Length == 0)
            {
                previous = null;
                return current;
            }
            using var image = AcquireImage(frame);
            (byte[] rgb, byte[] luma) = image.Value;
            var next = new Observation(frame.Identity, frame.Sequence, frame.Timestamp,
                frame.PlaybackRestartVersion, frame.Width, frame.Height, current, null, rgb, luma);
            Observation? old = previous;
            // The history moves on before the continuity checks, so a rejected pair still makes
            // this frame, with no ages, the reference for the next one.
            previous = next;

            if (old is null || next.Sequence <= old.Sequence
                || next.Time <= old.Time || next.Time - old.Time > TimeSpan.FromMilliseconds(180)
                || next.Restart != old.Restart || next.SourceWidth != old.SourceWidth
                || next.SourceHeight != old.SourceHeight
                || FacesDetector.IsSceneChange(old.Rgb, rgb)) return current;

            PicturePersonRegion[]? labels = null;
            byte[]? margin = null, age = null;
            // Motion is estimated lazily, once per 6x6 block, and shared by every region cell
            // whose centre falls in that block.
            Offset?[] offsets = new Offset?[Columns * Rows];
            for (int y = 0; y < current.Height; y++)
                for (int x = 0; x < current.Width; x++)
                {
                    int destination = y * current.Width + x;
                    var label = current.Labels[destination];
                    if (!CanBorrow(label, current.Margin[destination])) continue;
                    // Maps the cell centre to a thumbnail pixel: for a grid 32 cells wide, x = 0
                    // gives px = 96 / 64 = 1 and x = 31 gives 63 * 96 / 64 = 94.
                    int px = ((2 * x + 1) * ImageWidth / (2 * current.Width));
                    int py = ((2 * y + 1) * ImageHeight / (2 * current.Height));
                    int column = px / Block, row = py / Block;
                    int cellIndex = row * Columns + column;
                    Offset cell = offsets[cellIndex] ??= Match(luma, old.Luma,
                        column * Block + Block / 2, row * Block + Block / 2);
                    if (!cell.Valid) continue;
                    // The offset points from the current block to where it sat in the previous
                    // thumbnail, so the pixel there must also match in colour.
                    int currentX = px + cell.X, currentY = py + cell.Y;
                    if ((uint)currentX >= ImageWidth || (uint)currentY >= ImageHeight
                        || !Similar(rgb, px, py, old.Rgb, currentX, currentY)) continue;
                    // Applies the same centre mapping plus the offset, rescaled into the previous
                    // grid in one integer division, because the previous grid size may differ from
                    // the current one.
                    int oldX = ((2 * x + 1) * ImageWidth + 2 * current.Width * cell.X)
                        * old.Regions.Width / (2 * current.Width * ImageWidth);
                    int oldY = ((2 * y + 1) * ImageHeight + 2 * current.Height * cell.Y)
                        * old.Regions.Height / (2 * current.Height * ImageHeight);
                    if ((uint)oldX >= (uint)old.Regions.Width || (uint)oldY >= (uint)old.Regions.Height) continue;
                    int source = oldY * old.Regions.Width + oldX;
                    int carriedAge = old.Age?[source] ?? 0;
                    var carried = old.Regions.Labels[source];
                    // Only a confident label is carried: margin at least 32, different from the
                    // current label, not background, and younger than MaximumAge.
                    if (carried == PicturePersonRegion.Background || carried == label || carriedAge >= MaximumAge
                        || old.Regions.Margin[source] < 32) continue;
                    // Arrays are cloned only at the first carried cell, so a frame with no carry
                    // keeps the current arrays.
                    labels ??= (PicturePersonRegion[])current.Labels.Clone();
                    margin ??= (byte[])current.Margin.Clone();
                    age ??= new byte[current.Labels.Length];
                    labels[destination] = carried;
                    margin[destination] = old.Regions.Margin[source];
                    // Only ages 1 and 2 can occur, so a label survives at most two frames past its
                    // last direct observation.
                    age[destination] = (byte)(carriedAge + 1);
                }
            if (labels is null) return current;
            // The stored regions keep the carried labels, margins and ages so that carries can
            // chain, while the returned value replaces only the labels.
            previous = next with { Regions = current with { Labels = labels, Margin = margin },
                Age = age };
            return current with { Labels = labels };
        }
    }

    /// <summary>Unlabelled cells may take a carried label up to a higher margin than cells already labelled.</summary>
    internal static bool CanBorrow(PicturePersonRegion label, byte margin)
        => margin <= (label == PicturePersonRegion.Background ? 32 : 18);

    /// <summary>
    /// Finds the current image block back inside the previous luma image by a sum of absolute
    /// differences; a moved block is accepted only when the reverse search returns to its start.
    /// </summary>
    internal static Offset Match(byte[] current, byte[] prior, int x, int y)
    {
        // The forward search locates the current 5x5 block in the previous image, and an invalid
        // or zero result needs no check.
        Offset forward = Search(current, prior, x, y);
        if (!forward.Valid || forward is { X: 0, Y: 0 }) return forward;
        Offset reverse = Search(prior, current, x + forward.X, y + forward.Y);
        // The reverse search from the found position must land within one pixel per axis of the
        // negated offset; for example, forward (2, -1) needs a reverse X in -3..-1 and Y in 0..2.
        return reverse.Valid && Math.Abs(forward.X + reverse.X) <= 1
            && Math.Abs(forward.Y + reverse.Y) <= 1 ? forward : default;
    }

    private static Offset Search(byte[] current, byte[] prior, int x, int y)
    {
        // A 5x5 block needs two pixels of margin on every side, and outside that the result is the
        // invalid default.
        if (x < 2 || x + 2 >= ImageWidth || y < 2 || y + 2 >= ImageHeight) return default;
        int best = int.MaxValue, second = int.MaxValue, bestX = 0, bestY = 0;
        // Tests all 49 offsets in a ±3 window, skipping any that would push the block off the
        // image.
        for (int offsetY = -3; offsetY <= 3; offsetY++)
            for (int offsetX = -3; offsetX <= 3; offsetX++)
            {
                if (x + offsetX < 2 || x + offsetX + 2 >= ImageWidth
                    || y + offsetY < 2 || y + offsetY + 2 >= ImageHeight) continue;
                int score = 0;
                for (int dy = -2; dy <= 2; dy++)
                    for (int dx = -2; dx <= 2; dx++)
                        score += Math.Abs(current[(y + dy) * ImageWidth + x + dx]
                            - prior[(y + offsetY + dy) * ImageWidth + x + offsetX + dx]);
                // A still block, whose sum of absolute differences over 25 pixels is at most 50,
                // ends the search at once even if an earlier offset scored lower.
                if (offsetX == 0 && offsetY == 0 && score <= 50) return new Offset(0, 0, true);
                // Tracks the lowest and second-lowest scores across all tested offsets.
                if (score < best) { second = best; best = score; bestX = offsetX; bestY = offsetY; }
                else second = Math.Min(second, score);
            }
        // Rejects poor matches (best above 250) and ambiguous ones whose runner-up is within 25;
        // for example, best 120 with second 140 fails.
        return best > 250 || second - best < 25 ? default : new Offset(bestX, bestY, true);
    }

    internal static bool Similar(byte[] current, int x, int y, byte[] prior, int px, int py)
    {
        // Both images store 3 bytes per pixel, and each channel may differ by at most 20.
        int a = (y * ImageWidth + x) * 3, b = (py * ImageWidth + px) * 3;
        return Math.Abs(current[a] - prior[b]) <= 20
            && Math.Abs(current[a + 1] - prior[b + 1]) <= 20
            && Math.Abs(current[a + 2] - prior[b + 2]) <= 20;
    }

    /// <summary>
    /// The lease is requested under a fixed key, with a size of 96 * 54 * 4 = 20736 bytes and
    /// Thumbnail as the builder.
    /// </summary>
    internal static FrameResourceLease<Image> AcquireImage(VideoFrame frame)
        => frame.AcquireResource("picture.motion-image.v1", (long)ImageWidth * ImageHeight * 4, Thumbnail);

    private static Image Thumbnail(VideoFrame frame)
    {
        using var bgra = VideoFrameConverter.Convert(frame, VideoPixelFormat.Bgra8);
        ReadOnlySpan<byte> y = bgra.Pixels;
        byte[] rgb = new byte[ImageWidth * ImageHeight * 3], luma = new byte[ImageWidth * ImageHeight];
        for (int py = 0; py < ImageHeight; py++)
            for (int px = 0; px < ImageWidth; px++)
            {
                // Takes the nearest sample at the centre of each thumbnail cell: for a 1920x1080
                // frame, px = py = 0 reads source pixel (10, 10).
                int source = (2 * py + 1) * frame.Height / (2 * ImageHeight) * bgra.RowBytes
                    + (2 * px + 1) * frame.Width / (2 * ImageWidth) * 4;
                int destination = py * ImageWidth + px;
                // The first three BGRA bytes are copied in that order, so each triple is blue,
                // green, red.
                rgb[destination * 3] = y[source];
                rgb[destination * 3 + 1] = y[source + 1];
                rgb[destination * 3 + 2] = y[source + 2];
                // The weights 19, 183 and 54 on blue, green and red sum to 256, close to Rec. 709
                // luma, and +128 rounds before the shift.
                luma[destination] = (byte)((19 * y[source] + 183 * y[source + 1]
                    + 54 * y[source + 2] + 128) >> 8);
            }
        return new Image(rgb, luma);
    }
}

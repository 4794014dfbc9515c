/*
 * Records one frame's timing, geometry, format, colour space, playback restart version and a
 * coarse 24 × 14 RGB sample grid. Matches uses this to decide whether a later frame still shows
 * the same scene. It first compares the metadata and the time window, then resamples the new frame
 * and applies the face-detection engine's scene-change test to the two grids.
 */
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal sealed class PictureAutoSelectFreshness
{
    private const int Columns = 24;
    private const int Rows = 14;
    /// <summary>
    /// The sample grid is 24 × 14 points with three bytes each, 1008 bytes in total.
    /// </summary>
    private const int SampleLength = Columns * Rows * 3;
    private static readonly TimeSpan MaxAge = TimeSpan.FromMilliseconds(250);

    private readonly TimeSpan timestamp;
    private readonly long sequence;
    private readonly long? restart;
    private readonly int width;
    private readonly int height;
    private readonly double aspect;
    private readonly VideoPixelFormat format;
    private readonly VideoColorSpace color;
    private readonly byte[] scene = new byte[SampleLength];

    /// <summary>
    /// Kept for callers to compare; Matches itself does not look at it.
    /// </summary>
    internal long? SeekVersion { get; }

    internal PictureAutoSelectFreshness(VideoFrame frame, long? seekVersion)
    {
        timestamp = frame.Timestamp;
        sequence = frame.Sequence;
        restart = frame.PlaybackRestartVersion;
        width = frame.Width;
        height = frame.Height;
        aspect = frame.DisplayAspectRatio;
        format = frame.PixelFormat;
        color = frame.ColorSpace;
        SeekVersion = seekVersion;
        // The reference grid is sampled once here and never updated.
        Sample(frame, scene);
    }

    /// <summary>
    /// A later frame of the same stream that still shows this scene: same geometry, format, colour
    /// and playback restart, at most 250 ms newer, and no cut in the sampled picture.
    /// </summary>
    internal bool Matches(VideoFrame frame)
    {
        // Rejects any metadata change, earlier sequences or timestamps, and gaps over 250 ms. A
        // gap of exactly 250 ms still passes.
        if (frame.Width != width || frame.Height != height || frame.DisplayAspectRatio != aspect
            || frame.PixelFormat != format || frame.ColorSpace != color || frame.PlaybackRestartVersion != restart
            || frame.Sequence < sequence || frame.Timestamp < timestamp || frame.Timestamp - timestamp > MaxAge)
            return false;
        // 1008 bytes on the stack avoid a heap allocation on every check.
        Span<byte> current = stackalloc byte[SampleLength];
        Sample(frame, current);
        return !FacesDetectionEngine.IsSceneChange(scene, current);
    }

    private static void Sample(VideoFrame frame, Span<byte> destination)
    {
        int offset = 0;
        for (int row = 0; row < Rows; row++)
        {
            // Samples the centre of each grid cell: (2r+1) × height / 28. At 1080 lines, row 0
            // reads y = 38 and row 13 reads y = 1041.
            int y = ((row * 2) + 1) * frame.Height / (Rows * 2);
            for (int column = 0; column < Columns; column++)
            {
                int x = ((column * 2) + 1) * frame.Width / (Columns * 2);
                ComponentReader.RgbAndLumaNative(frame, x, y, out int red, out int green, out int blue, out _, out int scale);
                // Clamping to 0..scale and normalising to 0..255 lets frames with different
                // component scales compare on one range. With scale 1023, a value of 512 becomes
                // 127.
                destination[offset++] = (byte)(Math.Clamp(red, 0, scale) * 255 / scale);
                destination[offset++] = (byte)(Math.Clamp(green, 0, scale) * 255 / scale);
                destination[offset++] = (byte)(Math.Clamp(blue, 0, scale) * 255 / scale);
            }
        }
    }
}

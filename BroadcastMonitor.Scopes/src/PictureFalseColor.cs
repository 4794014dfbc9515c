/*
 * Turns a video frame into a false-colour BGRA image. Each pixel's luma code indexes a per-frame
 * table of packed colours built for the chosen palette. A native SIMD pass fills the start of each
 * row, and a scalar loop finishes the columns it leaves. Map makes the same palette choice for a
 * single luma value, for callers such as the IRE reference strip.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

// False Colors: each pixel's luma is mapped through the selected exposure
// palette (A, B, C or Luma Target).
internal static class PictureFalseColor
{
    // True for the channel views that show an exposure palette.
    internal static bool IsFalseColor(VideoChannelView channel) => channel switch
    {
        VideoChannelView.FalseColor or
        VideoChannelView.FalseColorB or
        VideoChannelView.FalseColorC or
        VideoChannelView.LumaTarget => true,
        _ => false
    };

    /// <summary>
    /// Display name of the palette; any channel that is not B, C or Luma Target is named as palette
    /// A.
    /// </summary>
    internal static string Name(VideoChannelView channel) => channel switch
    {
        VideoChannelView.FalseColorB => "False Colors B",
        VideoChannelView.FalseColorC => "False Colors C",
        VideoChannelView.LumaTarget => "Luma Target",
        _ => "False Colors A"
    };

    /// <summary>
    /// Picks the exposure palette from the channel, with any unlisted channel falling back to A,
    /// and forwards every other argument unchanged; the colour comes back blue first.
    /// </summary>
    internal static (byte Blue, byte Green, byte Red) Map(
        int luma, int black, int range, bool preserveDetail = false,
        VideoChannelView channel = VideoChannelView.FalseColor,
        int targetLower = 40,
        int targetUpper = 60,
        VideoColorSpace colorSpace = VideoColorSpace.Rec709)
        => ExposureColorMapping.Map(
            luma, black, range, preserveDetail,
            channel switch
            {
                VideoChannelView.FalseColorB => ExposurePalette.B,
                VideoChannelView.FalseColorC => ExposurePalette.C,
                VideoChannelView.LumaTarget => ExposurePalette.Target,
                _ => ExposurePalette.A
            }, targetLower, targetUpper, colorSpace);

    public static void Render(
        VideoFrame frame,
        byte[] output,
        bool preserveDetail = false,
        VideoChannelView channel = VideoChannelView.FalseColor,
        int targetLower = 40,
        int targetUpper = 60)
    {
        // Table of packed 32-bit colours indexed by luma code, built once per frame and read by
        // every row.
        var colors = PictureNativeSimd.FalseColorPalette(
            frame, preserveDetail, channel, targetLower, targetUpper);
        Parallel.For(0, frame.Height, ScopeParallel.Options, y =>
        {
            // Rows are packed without padding, so output needs Width × Height × 4 bytes; with
            // width 1920, row 2 starts at byte 15360.
            var destination = output.AsSpan(y * frame.Width * 4, frame.Width * 4);
            int rowStart;
            var words = MemoryMarshal.Cast<byte, uint>(destination);
            // The native pass returns the column at which the scalar loop below must resume.
            rowStart = PictureNativeSimd.FalseColor(
                frame.Pixels.Slice(y * frame.RowBytes, frame.RowBytes),
                destination, frame, colors);
            for (var x = rowStart; x < frame.Width; x++)
            {
                ComponentReader.LumaNative(frame, x, y, out var luma, out var _);
                // Float levels below black read as negative codes.
                words[x] = colors[Math.Max(0, luma)];
            }
        });
    }
}

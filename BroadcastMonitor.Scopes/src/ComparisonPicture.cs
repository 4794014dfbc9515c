/*
 * Renders two sources into a pooled BGRA ScopeFrame fitted inside the requested size while keeping
 * the canvas aspect ratio. Render first works out, for each output column, the x to read from each
 * frame and the split flags, then fills rows in parallel. Each pixel comes from one source
 * (Source1, Source2, Split), from a palette tint of two intensities, from a per-channel
 * composition, from a signed difference, or from a rounded 50/50 mix. Rgb, RawRgb, Intensity and
 * Luma read frame samples, give black outside a frame or outside the selection mask, and scale
 * native component ranges to 0–255.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal static class ComparisonPicture
{
    internal static ScopeFrame Render(VideoFrame first, VideoFrame? second, ComparisonCanvas canvas, int targetWidth, int targetHeight, ComparisonCanvas? secondCanvas = null, ComparisonDisplay display = ComparisonDisplay.GreenMagenta, VideoChannelView channel = VideoChannelView.Rgb, ComparisonSplit split = default, bool applySelection = false)
    {
        // A default split value counts as unset and is replaced by a split centred at (0.5, 0.5).
        if (split == default)
        {
            split = new ComparisonSplit(.5, .5, true, false, false, false, false, false);
        }

        // Fits the output to the canvas aspect. A 1920×1080 canvas (aspect ≈1.778) into 800×600
        // gives a height of round(800/1.778) = 450; into 1000×400 it gives a width of
        // round(400×1.778) = 711.
        double aspect = (double)canvas.Width / canvas.Height;
        int width = Math.Max(1, targetWidth);
        int height = Math.Max(1, targetHeight);
        if (width / (double)height > aspect)
        {
            width = Math.Max(1, (int)Math.Round(height * aspect));
        }
        else
        {
            height = Math.Max(1, (int)Math.Round(width / aspect));
        }

        // The frame is rented. On success the caller owns it; on an exception the catch block
        // disposes it.
        var result = ScopeFrame.Rent(
            width,
            height,
            aspect,
            first.Sequence,
            first.Timestamp,
            first.HasSignal);
        Column[]? columns = null;
        try
        {
            // The pooled array can be longer than width, so only its first width entries are used;
            // finally returns it to the pool.
            columns = ArrayPool<Column>.Shared.Rent(width);
            var pixels = result.WritableBuffer;
            // When no second canvas is given, the second frame is placed with the first frame's
            // canvas.
            var other = secondCanvas ?? canvas;
            int firstLeft = canvas.Left(first.Width), firstTop = canvas.Top(first.Height);
            int secondLeft = second is null ? 0 : other.Left(second.Width), secondTop = second is null ? 0 : other.Top(second.Height);
            bool splitMode = display == ComparisonDisplay.Split;
            bool sourceChannels = ComparisonRaster.SourceChannels(display);
            bool singleSource = splitMode || display is ComparisonDisplay.Source1 or ComparisonDisplay.Source2;
            bool difference = display == ComparisonDisplay.Difference;
            // Mix, Difference and source-channel modes need full RGB samples, while the remaining
            // palette modes take one intensity from each source.
            bool compositeRgb = sourceChannels || difference || display == ComparisonDisplay.Mix;
            for (int x = 0; x < width; x++)
            {
                // Samples at pixel centres, in 64-bit arithmetic: with canvas width 1920 and
                // output width 711, x = 0 reads 1920/1422 = 1.
                int sourceX = (int)((2L * x + 1) * canvas.Width / (2L * width));
                double displayX = (x + .5) / width;
                // Columns past split.X mirror about the split line. With X = 0.5, displayX 0.75
                // reads canvas position 0.25.
                if (splitMode && split.Vertical && split.FlipHorizontal && displayX >= split.X)
                {
                    sourceX = (int)Math.Floor((2 * split.X - displayX) * canvas.Width);
                }
                // Canvas x becomes each frame's x by taking away its left offset and dividing by
                // its scale. The uint cast also marks negative positions as Outside. Second is set
                // right of a vertical split and flipped by SwapVertical.
                columns[x] = new Column(
                    (int)Math.Floor((sourceX - firstLeft) / canvas.Scale),
                    (int)Math.Floor((sourceX - secondLeft) / other.Scale),
                    splitMode && ((uint)sourceX >= canvas.Width),
                    splitMode && split.Vertical && ((double)x / width >= split.X) ^ split.SwapVertical);
            }
            // Rows are independent: each writes only its own span, and the columns array is only
            // read here.
            Parallel.For(
                0, height, ScopeParallel.Options,
                y =>
                {
                    int sourceY = (int)((2L * y + 1) * canvas.Height / (2L * height));
                    double displayY = (y + .5) / height;
                    if (splitMode && split.Horizontal && split.FlipVertical && displayY >= split.Y)
                    {
                        sourceY = (int)Math.Floor((2 * split.Y - displayY) * canvas.Height);
                    }
                    // Byte offset of the row at 4 bytes per pixel; the uint view lets a packed
                    // pixel be written at once.
                    int row = y * width * 4;
                    var line = MemoryMarshal.Cast<byte, uint>(pixels.AsSpan(row, width * 4));
                    // In split mode, rows that map outside the canvas become opaque black: alpha
                    // 255, colour 0.
                    if (splitMode && ((uint)sourceY >= canvas.Height))
                    {
                        line.Fill(0xFF00_0000);
                        return;
                    }
                    // VerticalScale is used when it is positive, otherwise Scale applies on both
                    // axes.
                    int firstY = (int)Math.Floor((sourceY - firstTop) / (canvas.VerticalScale > 0 ? canvas.VerticalScale : canvas.Scale));
                    int secondY = (int)Math.Floor((sourceY - secondTop) / (other.VerticalScale > 0 ? other.VerticalScale : other.Scale));
                    // Rows below a horizontal split choose the other source, flipped by
                    // SwapHorizontal. XOR with column.Second means that, with both splits and no
                    // swaps, the top-left and bottom-right quadrants show source 1 and the other
                    // two show source 2.
                    bool wouldSwapY = splitMode && split.Horizontal && ((double)y / height >= split.Y) ^ split.SwapHorizontal;
                    for (int x = 0; x < width; x++)
                    {
                        var column = columns![x];
                        if (column.Outside)
                        {
                            line[x] = 0xFF00_0000;
                            continue;
                        }
                        int offset = row + x * 4;
                        int sourceFirstX = column.FirstX;
                        int sourceSecondX = column.SecondX;
                        if (singleSource)
                        {
                            var source = display == ComparisonDisplay.Source2
                                || splitMode && (column.Second ^ wouldSwapY)
                                ? Rgb(second!, sourceSecondX, secondY, channel, applySelection)
                                : Rgb(first, sourceFirstX, firstY, channel, applySelection);
                            // Pack takes blue, green, red, so the tuple is reordered.
                            line[x] = Pack(source.Blue, source.Green, source.Red);
                            continue;
                        }
                        if (!compositeRgb)
                        {
                            // ComparisonRaster.Tint writes the colour from the two intensities,
                            // and alpha is then set to opaque.
                            ComparisonRaster.Tint(pixels, offset, Intensity(first, sourceFirstX, firstY, channel, applySelection), Intensity(second!, sourceSecondX, secondY, channel, applySelection), display);
                            pixels[offset + 3] = 255;
                            continue;
                        }
                        var firstSample = Rgb(first, sourceFirstX, firstY, channel, applySelection);
                        var secondSample = Rgb(second!, sourceSecondX, secondY, channel, applySelection);
                        if (sourceChannels)
                        {
                            ComparisonRaster.Channels(
                                pixels,
                                offset,
                                (byte)firstSample.Blue,
                                (byte)firstSample.Green,
                                (byte)firstSample.Red,
                                (byte)secondSample.Blue,
                                (byte)secondSample.Green,
                                (byte)secondSample.Red,
                                display);
                            pixels[offset + 3] = 255;
                        }
                        else if (difference)
                        {
                            line[x] = Pack(
                                ComparisonComposition.SignedDifference(firstSample.Blue, secondSample.Blue),
                                ComparisonComposition.SignedDifference(firstSample.Green, secondSample.Green),
                                ComparisonComposition.SignedDifference(firstSample.Red, secondSample.Red));
                        }
                        else
                        {
                            // Rounded average, halves upward: 100 and 101 give 202/2 = 101.
                            line[x] = Pack(
                                (firstSample.Blue + secondSample.Blue + 1) / 2,
                                (firstSample.Green + secondSample.Green + 1) / 2,
                                (firstSample.Red + secondSample.Red + 1) / 2);
                        }
                    }
                });
            return result;
        }
        catch
        {
            // Frees the rented frame so a failed render does not keep it, then rethrows the
            // original exception.
            result.Dispose();
            throw;
        }
        finally
        {
            if (columns is not null)
            {
                ArrayPool<Column>.Shared.Return(columns);
            }
        }
    }

    /// <summary>
    /// Packs the pixel as a uint with blue in the low byte and alpha 0xFF in the high byte, which
    /// matches BGRA byte order on little-endian machines.
    /// </summary>
    private static uint Pack(int b, int g, int r) => 0xFF00_0000u | (uint)(b | g << 8 | r << 16);

    private readonly record struct Column(int FirstX, int SecondX, bool Outside, bool Second);

    private static (int Red, int Green, int Blue) Rgb(
        VideoFrame? frame,
        int x,
        int y,
        VideoChannelView channel,
        bool applySelection = false)
    {
        // Null frames, coordinates outside the frame, and pixels excluded by the mask when the
        // selection applies all give black.
        if (frame is null
            || x < 0 || y < 0 || x >= frame.Width || y >= frame.Height
            || applySelection && frame.SampleMask?.Includes(x, y) == false)
        {
            return (0, 0, 0);
        }
        var rawRgb = RawRgb(frame, x, y, channel);
        if (!applySelection || frame.SampleColors is not { Colorize: true } colors)
        {
            return (rawRgb.Red, rawRgb.Green, rawRgb.Blue);
        }
        // The low six bits of the label index the palette, and bit 7 picks the stronger overlay,
        // 114/255 rather than 23/255.
        byte label = colors.Label(x, y);
        int index = label & 63;
        if (index >= colors.Palette.Length)
        {
            return (rawRgb.Red, rawRgb.Green, rawRgb.Blue);
        }
        uint c = colors.Palette[index];
        int opacity = (label & 128) != 0
            ? 114
            : 23;
        // Rounded blend: value 200 with tint 0 at opacity 114 gives (200×141 + 127)/255 = 111.
        int Tint(int value, int tint) => (value * (255 - opacity) + tint * opacity + 127) / 255;
        // The palette entry holds red, green and blue in its low three bytes.
        return (Tint(rawRgb.Red, (byte)(c >> 16)), Tint(rawRgb.Green, (byte)(c >> 8)), Tint(rawRgb.Blue, (byte)c));
    }

    private static (int Red, int Green, int Blue) RawRgb(
        VideoFrame frame,
        int x,
        int y,
        VideoChannelView channel)
    {
        if (channel == VideoChannelView.Luma)
        {
            byte luma = Luma(frame, x, y);
            return (luma, luma, luma);
        }

        ComponentReader.RgbNative(frame, x, y, out int red, out int green, out int blue, out int maxValue);
        if (channel is VideoChannelView.Hue or VideoChannelView.Saturation)
        {
            ComponentReader.HueSaturation(red, green, blue, maxValue, out int hue, out int saturation);
            if (channel == VideoChannelView.Saturation)
            {
                // Scales saturation to 0–255 with rounding; at maxValue 1023, saturation 512 gives
                // 131071/1023 = 128.
                int value = (saturation * 255 + maxValue / 2) / maxValue;
                return (value, value, value);
            }
            // Zero saturation returns black, because it has no hue to draw.
            if (saturation == 0)
            {
                return (0, 0, 0);
            }
            ComponentReader.HueColor(hue, out int maximumRed, out int maximumGreen, out int maximumBlue);
            // The full hue colour is scaled by saturation as a fraction of maxValue.
            return (maximumRed * saturation / maxValue, maximumGreen * saturation / maxValue, maximumBlue * saturation / maxValue);
        }

        // Only RGB follows the display colourspace conversion; isolated primaries are left unconverted.
        if (channel is VideoChannelView.Rgb && DisplayColor.NeedsDisplayP3Conversion(frame))
        {
            return DisplayColor.DisplayP3ToSrgb(
                (red * 255 + maxValue / 2) / maxValue,
                (green * 255 + maxValue / 2) / maxValue,
                (blue * 255 + maxValue / 2) / maxValue);
        }
        // An isolated primary zeroes the other two components. Scaling rounds to nearest: a 10-bit
        // red of 1023 gives 261376/1023 = 255.
        int displayRed = channel is VideoChannelView.Green or VideoChannelView.Blue ? 0
            : Math.Clamp((red * 255 + maxValue / 2) / maxValue, 0, 255);
        int displayGreen = channel is VideoChannelView.Red or VideoChannelView.Blue ? 0
            : Math.Clamp((green * 255 + maxValue / 2) / maxValue, 0, 255);
        int displayBlue = channel is VideoChannelView.Red or VideoChannelView.Green ? 0
            : Math.Clamp((blue * 255 + maxValue / 2) / maxValue, 0, 255);
        return (displayRed, displayGreen, displayBlue);
    }

    private static byte Intensity(VideoFrame frame, int x, int y, VideoChannelView channel, bool applySelection)
    {
        // Pixels outside the mask give zero before any sample is read.
        if (applySelection && frame?.SampleMask is { } mask && !mask.Includes(x, y))
        {
            return 0;
        }
        if (channel == VideoChannelView.Hue)
        {
            if (frame is null || x < 0 || y < 0 || x >= frame.Width || y >= frame.Height)
            {
                return 0;
            }
            ComponentReader.RgbNative(
                frame,
                x,
                y,
                out int hueRed,
                out int hueGreen,
                out int hueBlue,
                out int hueMaximumValue);
            ComponentReader.HueSaturation(
                hueRed,
                hueGreen,
                hueBlue,
                hueMaximumValue,
                out int hue,
                out int saturation);
            if (saturation != 0)
            {
                // Scales hue by 255/1535 with rounding, so hue 768 gives 128 and hue 1535 gives
                // 255.
                return (byte)((hue * 255 + 767) / 1_535);
            }
            return 0;
        }
        if (channel is VideoChannelView.Luma or VideoChannelView.Saturation)
        {
            // These views return grey, so the red component is the intensity.
            return (byte)Rgb(frame, x, y, channel).Red;
        }
        if (channel == VideoChannelView.Rgb)
        {
            return Luma(frame, x, y);
        }
        var sample = Rgb(frame, x, y, channel);
        // For the Red, Green and Blue views, RawRgb zeroes the two other components, so the sum is
        // just the isolated primary.
        return (byte)(sample.Red + sample.Green + sample.Blue);
    }

    private static byte Luma(VideoFrame frame, int x, int y)
    {
        if (frame == null || x < 0 || y < 0 || x >= frame.Width || y >= frame.Height)
        {
            return 0;
        }
        ComponentReader.LumaNative(frame, x, y, out int value, out int maxValue);
        // Scales the native luma to 0–255, rounding to nearest and clamping.
        return (byte)Math.Clamp((value * 255 + maxValue / 2) / maxValue, 0, 255);
    }
}

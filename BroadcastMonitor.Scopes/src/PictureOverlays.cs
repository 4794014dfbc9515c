using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Zebra stripes drawn into a rendered Picture on the CPU: high, low and band luma in IRE, a hue
/// band, low saturation, out-of-gamut samples and skin tones, each in its own colour, read from
/// the source frame at the same size.
/// </summary>
internal static class PictureOverlays
{
    // BGR stripe colours: high red, low blue, band green, hue yellow, low saturation cyan, gamut
    // magenta, skin orange.
    private static readonly (byte B, byte G, byte R) High = (0, 0, 255), Low = (255, 64, 0), Band = (0, 220, 0),
        HueBand = (0, 230, 255), LowSaturation = (255, 255, 0), Gamut = (255, 0, 255), Skin = (0, 140, 255);

    internal static void Render(VideoFrame frame, byte[] pixels, bool highLuma, bool lowLuma, int high, int low,
        bool bandLuma, int bandLower, int bandUpper, bool hueBand, int hueStart, int hueEnd,
        bool lowSaturation, int saturationThreshold, bool gamut, PictureSkinZebra? skin)
    {
        var transform = LuminanceTransform.For(frame);
        var matcher = skin?.CreateMatcher(frame);
        // As GpuPictureProcessor: packed formats carry video-range codes, the others use the full range.
        bool limited = frame.PixelFormat is VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210;
        Parallel.For(0, frame.Height, ScopeParallel.Options, y =>
        {
            ReadOnlySpan<byte> row = frame.Pixels.Slice(y * frame.RowBytes, frame.RowBytes);
            Span<byte> output = pixels.AsSpan(y * frame.Width * 4, frame.Width * 4);
            for (int x = 0; x < frame.Width; x++)
            {
                // Diagonal stripes half a zebra period wide cover every other band of pixels.
                if ((x + y) / (PictureZebraPattern.Period / 2) % 2 != 0) continue;
                (byte B, byte G, byte R)? color = null;
                ComponentReader.LumaNative(frame, x, y, out int luma, out int lumaScale);
                int black = limited ? 16 * (lumaScale + 1) / 256 : 0, white = limited ? 235 * (lumaScale + 1) / 256 : lumaScale;
                double ire = 100.0 * (luma - black) / Math.Max(1, white - black);
                if (highLuma && ire >= high) color = High;
                else if (lowLuma && ire <= low) color = Low;
                else if (bandLuma && ire >= bandLower && ire <= bandUpper) color = Band;
                if (hueBand || lowSaturation || gamut)
                {
                    transform.ReadRgbUnclamped(frame, row, x, frame.PixelFormat, out int red, out int green, out int blue);
                    int scale = transform.Scale;
                    ComponentReader.HueSaturation(red, green, blue, scale, out int hue, out int saturation);
                    double degrees = hue * 360.0 / 1536, percent = 100.0 * saturation / scale;
                    bool inBand = hueStart <= hueEnd ? degrees >= hueStart && degrees <= hueEnd : degrees >= hueStart || degrees <= hueEnd;
                    if (hueBand && saturation > 0 && inBand) color = HueBand;
                    if (lowSaturation && percent < saturationThreshold) color = LowSaturation;
                    if (gamut && (Math.Min(red, Math.Min(green, blue)) < 0 || Math.Max(red, Math.Max(green, blue)) > scale)) color = Gamut;
                }
                if (matcher is { } skinMatcher && skin!.Includes(x, y) && skinMatcher.MatchesPixel(row, x, y, frame, transform)) color = Skin;
                if (color is not { } paint) continue;
                output[x * 4] = paint.B;
                output[x * 4 + 1] = paint.G;
                output[x * 4 + 2] = paint.R;
            }
        });
    }
}

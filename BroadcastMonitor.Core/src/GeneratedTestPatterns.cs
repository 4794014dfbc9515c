/*
 * Renders named test patterns and photographic scenes into single frames of raw video. Create
 * resolves the id to a per-pixel sampler: HDR ids go straight to GeneratedHdrPatterns, ids
 * supported by GeneratedSdrSignal read from it, and listed scene ids come from an embedded JPEG,
 * optionally with a chip chart drawn over it. The samples are then packed row by row as 10-bit
 * 4:2:2 v210. Scenes are decoded through GDI+, so they work only on Windows. Their 8-bit codes
 * pass through per-channel lookup tables that apply exposure or colour gains and the Rec.709
 * transfer curve.
 */
using System.Buffers.Binary;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace BroadcastMonitor.Core;

internal static class GeneratedTestPatterns
{
    /// <summary>
    /// Ids offered for selection, with their display names; Create accepts a "scene-" id only if it
    /// appears here. The HDR choices are appended after the SDR ones.
    /// </summary>
    internal static readonly IReadOnlyList<InputSettingChoice> Choices =
        [new("bars", "Color bars · 75% with black"),
            new("bars-ebu75", "Color bars · 75%, 100% white"),
            new("bars100", "Color bars · 100%"),
            new("bars-smpte", "Color bars · SMPTE-style classic [Rec.709]"),
            new("bars-hd", "Color bars · RP 219-style HD / UHD"),
            new("bars-hd-excursions", "Color bars · RP 219-style HD / UHD · Excursions"),
            new("ramp", "Grayscale ramp"),
            new("steps", "Grayscale steps"),
            new("checkerboard", "Checkerboard"),
            new("black", "Full field · Black"),
            new("white", "Full field · White"),
            new("gray", "Full field · 50% gray"),
            new("red", "Full field · Red"),
            new("green", "Full field · Green"),
            new("blue", "Full field · Blue"),
            new("cyan", "Full field · Cyan"),
            new("magenta", "Full field · Magenta"),
            new("yellow", "Full field · Yellow"),
            new("multiburst", "Resolution · Multiburst"),
            new("lines", "Resolution · Horizontal / vertical lines"),
            new("zoneplate", "Resolution · Zone plate"),
            new("star", "Resolution · Siemens star"),
            new("crosshatch", "Resolution · Crosshatch and circles"),
            new("projector-dark", "Projector alignment · White on black"),
            new("projector-light", "Projector alignment · Black on white"),
            new("scene-conference", "Scene · Conference panel"),
            new("scene-conference-led-blue", "Scene · Conference hall / blue LED wall"),
            new("scene-conference-led-amber", "Scene · Conference hall / amber LED wall"),
            new("scene-concert", "Scene · Concert / colored stage lighting"),
            new("scene-soccer", "Scene · Soccer / bright daylight"),
            new("scene-studio", "Scene · Studio interview / high key"),
            new("scene-cafe", "Scene · Evening cafe / low key"),
            new("scene-market", "Scene · Outdoor produce market"),
            new("scene-snow", "Scene · Snow hikers / high key"),
            new("scene-workshop", "Scene · Workshop / mixed lighting"),
            new("scene-sunset", "Scene · Park picnic / golden hour"),
            new("scene-street", "Scene · Night street food / low key"),
            new("scene-daylight", "Scene · Sunlit interior [SDR Rec.709]"),
            new("scene-night", "Scene · Neon night street [SDR Rec.709]"),
            new("scene-event-cooking", "Scene · Live cooking / studio kitchen"),
            new("scene-event-press", "Scene · Press briefing / civic steps"),
            new("scene-event-orchestra", "Scene · Classical orchestra / warm stage"),
            new("scene-event-parade", "Scene · Marching band / street parade"),
            new("scene-event-basketball", "Scene · Professional basketball / arena game camera"),
            new("scene-event-tennis", "Scene · Tennis / daylight court"),
            new("scene-event-hockey", "Scene · Ice hockey / white ice"),
            new("scene-event-reporter", "Scene · Field reporter / festival"),
            new("scene-event-football", "Scene · College football / sideline game camera"),
            new("scene-event-underexposed", "Lighting fault · Backstage interview / underexposed"),
            new("scene-event-mixed-light", "Lighting fault · Event interview / mixed white balance"),
            new("scene-event-backlit", "Lighting fault · Stadium interview / backlit faces"),
            new("scene-concert-pop-wide", "Scene · Arena pop / full-stage light spectacle"),
            new("scene-concert-pop-close", "Scene · Arena pop / vocalist and LED effects"),
            new("scene-concert-acoustic", "Scene · Intimate acoustic / single warm key"),
            new("scene-concert-jazz", "Scene · Intimate jazz / piano and upright bass"),
            new("scene-event-fashion", "Scene · Fashion runway / neutral spotlights"),
            new("scene-event-ballroom", "Scene · Ballroom dance / convention floor"),
            new("scene-event-volleyball", "Scene · Women’s volleyball / arena action"),
            new("scene-event-gala", "Scene · Charity gala / banquet emcee"),
            new("scene-event-country", "Scene · Country festival / daylight stage"),
            new("scene-event-motorsport", "Scene · Motorsport / pit-lane reporter"),
            new("scene-event-news-anchor", "Scene · News studio / anchor at desk"),
            new("scene-event-news-coanchors", "Scene · News studio / male and female co-anchors"),
            new("scene-reference-faces", "Scene · Camera match A / faces and chart [illustrative]"),
            new("scene-reference-faces-b", "Scene · Camera match B / left angle, lower exposure [synthetic]"),
            new("scene-reference-faces-c", "Scene · Camera match C / right angle, warmer white balance [synthetic]"),
            new("scene-event-wedding", "Scene · Wedding / white dress and black tuxedo"),
            new("scene-event-theater", "Scene · Theater / followspot against black"),
            new("scene-event-worship", "Scene · Worship / LED wall and colored washes"),
            new("scene-event-hard-sun", "Scene · Sports interview / harsh midday sunlight"),
            new("scene-event-swimming", "Scene · Swimming / water and specular highlights"),
            new("scene-practice-neutral", "Scope practice · Studio pair / neutral baseline"),
            new("scene-practice-under", "Scope practice · Studio pair / exposure -2 stops [synthetic]"),
            new("scene-practice-clipped", "Scope practice · Studio pair / exposure +2 stops, clipped [synthetic]"),
            new("scene-practice-knee", "Scope practice · Studio pair / exposure +2 stops, soft knee [synthetic]"),
            new("scene-practice-warm", "Scope practice · Studio pair / warm cast [synthetic]"),
            new("scene-practice-cool", "Scope practice · Studio pair / cool cast [synthetic]"),
            new("scene-practice-green", "Scope practice · Studio pair / green cast [synthetic]"),
            new("scene-practice-magenta", "Scope practice · Studio pair / magenta cast [synthetic]"),
            new("scene-practice-skin", "Scope practice · Skin texture / close-up pair"),
            new("scene-practice-chroma", "Scope practice · Green-screen presenter / spill and uneven light"),
            new("scene-practice-texture", "Scope practice · Fine texture / fabric, mesh and text"),
            new("scene-practice-fog", "Scope practice · Foggy lakeshore / low contrast"),
            new("scene-practice-chart-table", "Scope practice · Tabletop / digital chip chart"),
            new("scene-practice-chart-portrait", "Scope practice · Portrait pair / digital chip chart"),
            .. GeneratedHdrPatterns.Choices];
    /// <summary>
    /// White, yellow, cyan, green, magenta, red, blue, black at full intensity; the chip chart
    /// scales them to 75% for its first row.
    /// </summary>
    private static readonly (double Red, double Green, double Blue)[] Colors =
        [(1, 1, 1), (1, 1, 0), (0, 1, 1), (0, 1, 0), (1, 0, 1), (1, 0, 0), (0, 0, 1), (0, 0, 0)];

    /// <summary>
    /// Rounds halves up, so Average(511, 512) is 512.
    /// </summary>
    private static int Average(int a, int b) => (a + b + 1) / 2;

    /// <summary>
    /// Stores one v210 word, three 10-bit fields in bits 0–9, 10–19 and 20–29, as four
    /// little-endian bytes.
    /// </summary>
    private static void Write(Span<byte> pixels, int offset, int word) => BinaryPrimitives.WriteUInt32LittleEndian(pixels.Slice(offset, 4), (uint)word);
    /// <summary>
    /// A neutral level: 512 is the 10-bit chroma midpoint, so only luma varies.
    /// </summary>
    private static Signal Gray(int code) => new(code, 512, 512);
    private static Signal FromRgb((double Red, double Green, double Blue) rgb) { var sample = GeneratedSdrSignal.FromRgb(rgb); return new(sample.Y, sample.U, sample.V); }

    private static Signal FromShared(GeneratedSdrSignal.Sample sample) => new(sample.Y, sample.U, sample.V);

    /// <summary>
    /// Renders a pattern id as one frame of pixels: HDR ids as 12-bit RGB, every other id as
    /// legal-range 10-bit v210 with each chroma pair averaged from its two pixels.
    /// </summary>
    internal static byte[] Create(int width, int height, string id)
    {
        // HDR ids return before the size check below, so their size validation is left to
        // GeneratedHdrPatterns.
        if (GeneratedHdrPatterns.IsHdr(id)) return GeneratedHdrPatterns.Create(width, height, id);
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width), "Pattern size must be positive.");
        Func<int, int, Signal> sample;
        // By default every row is its own group, so every row is sampled.
        Func<int, int> rowGroup = row => row;
        if (GeneratedSdrSignal.Supports(id))
        {
            // The projector charts exist only at 1920×1080, so other sizes sample them scaled.
            var projector = id is "projector-dark" or "projector-light";
            int sourceWidth = projector ? PhotographicScene.Width : width, sourceHeight = projector ? PhotographicScene.Height : height;
            // Nearest-neighbour scaling; the long product avoids int overflow. For example, at
            // width 3840 with a 1920-wide source, x = 3839 maps to 3839 × 1920 / 3840 = 1919.
            sample = (x, y) => FromShared(GeneratedSdrSignal.Read(id, (int)((long)x * sourceWidth / width),
                (int)((long)y * sourceHeight / height), sourceWidth, sourceHeight));
            // Rows that map to the same group key are rendered once and copied.
            rowGroup = row => GeneratedSdrSignal.RowGroup(id, row, height);
        }
        else if (id.StartsWith("scene-", StringComparison.Ordinal) && Choices.Any(choice => choice.Id == id))
        {
            // Strips the prefix, so "scene-practice-under" loads "practice-under".
            var scene = PhotographicScene.Load(id["scene-".Length..]);
            var chart = id is "scene-practice-chart-table" or "scene-practice-chart-portrait"
                ? new ChipChart(width, height, id.EndsWith("portrait", StringComparison.Ordinal)) : null;
            // Chart pixels take priority; everywhere else the scene is resampled to the requested
            // size.
            sample = (x, y) => chart is not null && chart.TrySample(x, y, out var patch) ? patch : FromRgb(scene.Sample(x, y, width, height));
        }
        else throw new ArgumentException($"Unknown test pattern '{id}'.", nameof(id));
        var stride = GeneratedHdrPatterns.RowBytes(width, id);
        // checked makes an oversized frame throw OverflowException instead of allocating a wrapped
        // size.
        var pixels = new byte[checked(stride * height)];
        // v210 packs pixels in groups of six, so the line is rounded up: width 7 gives 12 slots,
        // and 1920 stays 1920.
        var line = new Signal[(width + 5) / 6 * 6];
        var groups = new Dictionary<int, int>();
        for (var y = 0; y < height; y++)
        {
            var row = pixels.AsSpan(y * stride, stride);
            // Rows of one group are identical, so the first row of the group is copied.
            if (groups.TryGetValue(rowGroup(y), out var first)) { pixels.AsSpan(first * stride, stride).CopyTo(row); continue; }
            groups[rowGroup(y)] = y;
            // Padding pixels of the last six-pixel group repeat the last real pixel.
            for (var x = 0; x < line.Length; x++) line[x] = x < width ? sample(x, y) : line[width - 1];
            // Each six-pixel group becomes 16 bytes: four words holding six Y, three Cb and three
            // Cr values.
            for (int x = 0, offset = 0; x < line.Length; x += 6, offset += 16)
            {
                // Chroma for pixel pair 0, 1 or 2 of the group is the rounded mean of the two
                // pixels' values.
                int Cb(int pair) => Average(line[x + pair * 2].U, line[x + pair * 2 + 1].U);
                int Cr(int pair) => Average(line[x + pair * 2].V, line[x + pair * 2 + 1].V);
                // Word order follows v210: Cb0 Y0 Cr0 / Y1 Cb1 Y2 / Cr1 Y3 Cb2 / Y4 Cr2 Y5.
                Write(row, offset, Cb(0) | line[x].Y << 10 | Cr(0) << 20);
                Write(row, offset + 4, line[x + 1].Y | Cb(1) << 10 | line[x + 2].Y << 20);
                Write(row, offset + 8, Cr(1) | line[x + 3].Y << 10 | Cb(2) << 20);
                Write(row, offset + 12, line[x + 4].Y | Cr(2) << 10 | line[x + 5].Y << 20);
            }
        }
        return pixels;
    }

    internal static byte[] DecodeSceneJpeg(Stream resource)
    {
        // This guard lets the Windows-only decoder be called from code that is not itself marked
        // Windows-only.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Generated photographic scenes require Windows.");
        return DecodeJpeg(resource);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static byte[] DecodeJpeg(Stream resource)
    {
        using var image = new Bitmap(resource);
        // Sample and Load rely on every scene being exactly 1920×1080.
        if (image.Width != PhotographicScene.Width || image.Height != PhotographicScene.Height)
            throw new InvalidDataException("Invalid generated scene dimensions.");
        var rgb = new byte[image.Width * image.Height * 3];
        // Requesting Format24bppRgb has GDI+ convert whatever the JPEG decodes to into three bytes
        // per pixel.
        var data = image.LockBits(new(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            var rowBytes = image.Width * 3;
            for (var y = 0; y < image.Height; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, rgb, y * rowBytes, rowBytes);
        }
        finally { image.UnlockBits(data); }
        // GDI+ 24-bit pixels are stored as blue, green, red, so swapping the first and third bytes
        // yields R, G, B order.
        for (var i = 0; i < rgb.Length; i += 3) (rgb[i], rgb[i + 2]) = (rgb[i + 2], rgb[i]);
        return rgb;
    }

    /// <summary>
    /// An 8-column by 4-row grid of patches with gray borders, placed at fixed fractions of the
    /// frame.
    /// </summary>
    private sealed class ChipChart
    {
        private readonly int left, top, chartWidth, chartHeight;
        private static readonly double[] GrayLevels = [0, .02, .05, .10, .18, .50, .75, 1];
        private static readonly double[] EndLevels = [0, .01, .02, .04, .96, .98, .99, 1];
        private static readonly (double Red, double Green, double Blue)[] Muted =
            [(.45, .30, .23), (.76, .57, .46), (.35, .48, .64), (.30, .43, .25), (.52, .39, .60), (.22, .54, .54), (.80, .48, .20), (.68, .30, .37)];
        /// <summary>
        /// 32 patches in row order: 75% bars colours, muted colours, gray levels, then near-black
        /// and near-white levels. A level L maps to luma 64 + 876·L, so 0 gives 64, 0.5 gives 502
        /// and 1 gives 940.
        /// </summary>
        private static readonly Signal[] Patches =
        [.. Colors.Select(color => FromRgb((color.Red * .75, color.Green * .75, color.Blue * .75))),
            .. Muted.Select(FromRgb),
            .. GrayLevels.Select(level => Gray((int)Math.Round(64 + 876 * level))),
            .. EndLevels.Select(level => Gray((int)Math.Round(64 + 876 * level)))];

        internal ChipChart(int width, int height, bool portrait)
        {
            // At 1920×1080 landscape this gives left 220, top 410, size 1478×561; portrait gives
            // top 604, height 421. The minimum sizes keep at least one pixel per column and row.
            left = (int)(width * .115); top = (int)(height * (portrait ? .56 : .38)); chartWidth = Math.Max(8, (int)(width * .77)); chartHeight = Math.Max(4, (int)(height * (portrait ? .39 : .52)));
        }

        internal bool TrySample(int x, int y, out Signal signal)
        {
            signal = default;
            var px = x - left;
            var py = y - top;
            // Outside the chart rectangle the caller falls back to the scene.
            if (px < 0 || py < 0 || px >= chartWidth || py >= chartHeight) return false;
            var column = px * 8 / chartWidth;
            var row = py * 4 / chartHeight;
            // The fractional position within a cell decides the border. For example, px = 740 with
            // width 1478 gives column 4 and fraction 0.005, under 0.06, so the pixel is border
            // gray 96.
            var borderX = px * 8d / chartWidth - column;
            var borderY = py * 4d / chartHeight - row;
            signal = borderX < .06 || borderX >= .94 || borderY < .10 || borderY >= .90
                ? Gray(96)
                : Patches[row * 8 + column];
            return true;
        }
    }

    private readonly record struct Signal(int Y, int U, int V);

    /// <summary>
    /// The channels hold three 256-entry tables that map an 8-bit code to that channel's output
    /// value; rgb holds the decoded bytes in R, G, B order.
    /// </summary>
    internal sealed class PhotographicScene(byte[] rgb, int width, int height, double[][] channels)
    {
        internal const int Width = 1920, Height = 1080;

        /// <summary>
        /// Decodes the sRGB curve: 8-bit code to linear light.
        /// </summary>
        private static readonly double[] Linear = Enumerable.Range(0, 256).Select(value =>
        {
            var v = (double)value / 255; return v <= .04045 ? v / 12.92 : Math.Pow((v + .055) / 1.055, 2.4);
        }).ToArray();
        /// <summary>
        /// Re-encodes linear light with the Rec.709 curve, the table used when no gain applies.
        /// </summary>
        private static readonly double[] Rec709 = Linear.Select(EncodeRec709).ToArray();

        private static double EncodeRec709(double value) => value < .018 ? 4.5 * value : 1.099 * Math.Pow(value, .45) - .099;

        /// <summary>
        /// Values above 0.6 are compressed towards 1.0 without reaching it: 1.0 becomes 0.8, and
        /// 2.0 becomes about 0.911.
        /// </summary>
        internal static double ApplySoftKnee(double value) => value > .6 ? .6 + .4 * (value - .6) / (value - .6 + .4) : value;

        internal static PhotographicScene Load(string id, bool linear = false)
        {
        // Derived variants reuse a base image with per-channel linear gains: 2^-2 = 0.25 is two
        // stops down, and 4 is two stops up.
        var (sceneId, red, green, blue) = id switch
        {
            "reference-faces-b" => ("reference-faces-side", Math.Pow(2, -.5), Math.Pow(2, -.5), Math.Pow(2, -.5)),
            "reference-faces-c" => ("reference-faces-reverse", 1.0, .94, .82),
            "practice-under" => ("practice-neutral", Math.Pow(2, -2), Math.Pow(2, -2), Math.Pow(2, -2)),
            "practice-clipped" => ("practice-neutral", 4, 4, 4),
            "practice-knee" => ("practice-neutral", 4, 4, 4),
            "practice-warm" => ("practice-neutral", 1.0, .90, .70),
            "practice-cool" => ("practice-neutral", .70, .90, 1.0),
            "practice-green" => ("practice-neutral", .75, 1.0, .75),
            "practice-magenta" => ("practice-neutral", 1.0, .75, 1.0),
            _ => (id, 1.0, 1.0, 1.0),
        };
        // With linear true, every channel uses the plain linear table and the gains are not
        // applied. Otherwise a gain of 1 reuses the shared Rec709 table. Other gains are applied
        // in linear light and then either clipped at 1 or knee-compressed for "practice-knee".
        // With gain 4, every code whose linear value is 0.25 or more clips to 1.
        var gains = new[] { red, green, blue }.Select(gain => linear
            ? Linear
            : gain == 1
            ? Rec709
            : Linear.Select(value => EncodeRec709(id == "practice-knee" ? ApplySoftKnee(value * gain) : Math.Min(1, value * gain))).ToArray()).ToArray();
        // Variants load the base image's resource, so "practice-clipped" reads
        // practice-neutral.jpg.
        using var resource = typeof(GeneratedTestPatterns).Assembly.GetManifestResourceStream($"BroadcastMonitor.GeneratedScenes.{sceneId}.jpg")
            ?? throw new InvalidOperationException($"Missing generated scene '{id}'.");
        return new PhotographicScene(DecodeSceneJpeg(resource), Width, Height, gains);
        }

        internal (double Red, double Green, double Blue) Sample(int x, int y, int targetWidth, int targetHeight)
        {
            // Maps pixel centres between the two sizes and clamps at the edges. Scaling 1920 to
            // 3840, x = 0 gives -0.25, clamped to 0, and x = 1 gives 0.25, so x0 = 0 and fx =
            // 0.25.
            var sourceX = Math.Clamp((x + .5) * width / targetWidth - .5, 0, width - 1);
            var sourceY = Math.Clamp((y + .5) * height / targetHeight - .5, 0, height - 1);
            // x1 and y1 are clamped to the last pixel, so at the right or bottom edge both taps
            // are the same pixel.
            var x0 = (int)sourceX; var y0 = (int)sourceY; var x1 = Math.Min(width - 1, x0 + 1); var y1 = Math.Min(height - 1, y0 + 1);
            var fx = sourceX - x0; var fy = sourceY - y0;
            double Channel(int channel)
            {
                var values = channels[channel];
                // Codes pass through the channel table before blending, so interpolation happens
                // in the table's output domain.
                var top = values[rgb[(y0 * width + x0) * 3 + channel]] * (1 - fx) + values[rgb[(y0 * width + x1) * 3 + channel]] * fx;
                var bottom = values[rgb[(y1 * width + x0) * 3 + channel]] * (1 - fx) + values[rgb[(y1 * width + x1) * 3 + channel]] * fx;
                return top * (1 - fy) + bottom * fy;
            }
            return (Channel(0), Channel(1), Channel(2));
        }
    }
}

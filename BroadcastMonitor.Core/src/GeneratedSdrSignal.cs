/*
 * Produces 10-bit Y/U/V test-pattern samples one pixel at a time. Read takes a pattern id and a
 * pixel position in a frame of the given size and returns a Sample. Supports lists the ids it
 * accepts, and RowGroup reports which rows produce identical output. Most patterns are computed
 * straight from the coordinates, either as fixed 10-bit codes or as RGB in 0..1 passed through
 * FromRgb. The two projector charts are instead rasterized once, on first request, into a
 * ProjectorChart pixel buffer that is then sampled. Luma codes run from 64 (black) to 940 (white),
 * and chroma is centered on 512.
 */
using System;

namespace BroadcastMonitor.Core;

/// <summary>
/// Every Sample returned here uses the 10-bit scale, where Gray(64) is black and Gray(940) is
/// white.
/// </summary>
internal static class GeneratedSdrSignal
{
    /// <summary>
    /// Only "bars-smpte" gets the three-region layout; the other two alignment ids share HdBars,
    /// which also receives the id to switch on excursions.
    /// </summary>
    static Sample AlignmentBars(string id, int x, int row, int width, int height)
    {
        return id == "bars-smpte" ? Smpte(x, row, width, height)
                                  : HdBars(id, x, row, width, height);
    }
    static Sample Smpte(int x, int row, int width, int height)
    {
        // The frame is split into seven equal columns using long arithmetic so that x * 7 cannot
        // overflow; for example, with width 1920, x = 1000 gives 7000 / 1920 = 3.
        int column = (int)(x * 7L / width);
        // The top two thirds of the frame holds the seven AlignmentColors bars.
        if (row * 3L < height * 2L) return AlignmentColors[column];
        // Rows from two thirds down to three quarters use ReverseBars, where index 7 stands for a
        // black cell; -1 marks the bottom quarter.
        int lower = row * 4L < height * 3L ? ReverseBars[column] : -1;
        if (lower >= 0) return lower == 7 ? Gray(64) : AlignmentColors[lower];
        // The bottom quarter is split into 28 narrow columns for its first three patches, and into
        // 21 columns for the three steps between 5/7 and 6/7 of the width, where i is 0, 1 or 2.
        int q = (int)(x * 28L / width), i = (int)(x * 21L / width) - 15;
        // For example, with width 1920 and x = 1500: q = 21, and 10500 lies between 9600 and
        // 11520, so i = 31500 / 1920 - 15 = 1, which gives Gray(64).
        return q < 5 ? new(244, 612, 395)
             : q < 10 ? Gray(940) : q < 15 ? new(141, 697, 606)
             : x * 7L < width * 5L || x * 7L >= width * 6L ? Gray(64)
             : Gray(i == 0 ? 29 : i == 1 ? 64 : 99);
    }
    /// <summary>
    /// The frame is divided into twelve horizontal bands, and the outer eighth of the width on each
    /// side is handled separately from the middle three quarters.
    /// </summary>
    static Sample HdBars(string id, int x, int row, int width, int height)
    {
        // u is the pixel-center position in 0..1, and v rescales the middle region [.125, .875) to
        // 0..7; at x = 960 of 1920, v is about 3.50, which selects bar 3.
        double u = (x + .5) / width, v = (u - .125) * 28 / 3;
        int band = (int)(row * 12L / height);
        bool outer = u < .125 || u >= .875;
        // The top seven twelfths show the bars, with Clamp keeping the index in 0..6 at the region
        // edges.
        if (band < 7) return outer ? Gray(414) : AlignmentColors[Math.Clamp((int)v, 0, 6)];
        if (band == 7) return outer ? (u < .5 ? new(754, 615, 64) : new(127, 960, 471)) : Gray(721);
        if (band == 8)
            return outer ? (u < .5 ? new(877, 64, 553) : new(250, 409, 960))
                         : (v < 1 ? Gray(64) : Gray((int)Math.Round(64 + 876 * Math.Clamp((v - 1) / (71.0 / 12.0), 0, 1))));
        if (outer) return Gray(195);
        // Excursions replace the flat black and white patches only in band 10, which is why
        // RowGroup gives that band its own group.
        bool hdExcursion = id == "bars-hd-excursions" && band == 10;
        if (v < 1.5)
        {
            // t rises from 0 at v = 0 to 1 at v = .75 and falls back to 0 at v = 1.5, so the black
            // patch dips to a code of 4 at its middle.
            double t = 1 - Math.Abs(v / 1.5 * 2 - 1);
            return Gray(hdExcursion ? (int)Math.Round(64 - 60 * t) : 64);
        }
        if (v < 3.5)
        {
            // Here t peaks at v = 2.5, lifting the white patch to a code of 1019 at its center.
            double t = 1 - Math.Abs(v - 1.5 - 1);
            return Gray(hdExcursion ? (int)Math.Round(940 + 79 * t) : 940);
        }
        // From v = 4 1/3 up to 6, each third of a v unit takes the next HdPluge level, so the
        // index runs from 0 to 4.
        return v is >= 4 + 1.0 / 3.0 and < 6 ? Gray(HdPluge[Math.Clamp((int)((v - 4 - 1.0 / 3.0) * 3), 0, 4)]) : Gray(64);
    }
    /// <summary>
    /// Any id accepted here is handled by Read; an id not listed falls through Read into
    /// Resolution, which throws.
    /// </summary>
    internal static bool Supports(string id) => id is "bars" or "ramp" or "gray" or "blue" or "cyan"
        or "star" or "bars100" or "magenta" or "bars-hd" or "bars-ebu75" or "bars-smpte"
        or "multiburst" or "crosshatch" or "steps" or "black" or "white" or "green" or "lines"
        or "checkerboard" or "red" or "yellow" or "bars-hd-excursions" or "zoneplate"
        or "projector-dark" or "projector-light";
    /// <summary>
    /// Rows that get the same value produce identical sample rows from Read for that id. Most bar
    /// and solid patterns depend on x alone and return 0. The thresholds match those used in Smpte
    /// and HdBars; for "bars-hd", bands 9 to 11 are merged as 9.
    /// </summary>
    internal static int RowGroup(string id, int row, int height) => id switch
    {
        "checkerboard" => row / 64 & 1,
        "bars-smpte" => row * 3 < height * 2 ? 0 : row * 4 < height * 3 ? 1 : 2,
        "bars-hd" => Math.Min(9, row * 12 / height),
        "bars-hd-excursions" => Math.Min(9, row * 12 / height) + (row * 12 / height == 10 ? 1 : 0),
        "multiburst" or "lines" => row < height / 2 ? 0 : row,
        "crosshatch" or "zoneplate" or "star" or "projector-dark" or "projector-light" => row,
        _ => 0,
    };
    /// <summary>
    /// Checks run in a fixed order: alignment bars, projector charts, the legacy table bars, the
    /// RGB bars, solid colors, and finally the coordinate patterns.
    /// </summary>
    internal static Sample Read(string id, int x, int row, int width, int height)
    {
        if (id is "bars-smpte" or "bars-hd" or "bars-hd-excursions")
            return AlignmentBars(id, x, row, width, height);
        // The charts are always 1920 by 1080, so x and row index them directly and must fall in
        // that range; width and height are not used on this path.
        if (id is "projector-dark" or "projector-light")
            return (id == "projector-light" ? LightProjector : DarkProjector).Value.At(x, row);
        if (id == "bars")
        {
            // Eight equal columns read parallel rows of the Legacy tables; Min keeps the column
            // index at 7 or below.
            int i = Math.Min(7, x * 8 / width); return new(LegacyY[i], LegacyU[i], LegacyV[i]);
        }
        if (id is "bars100" or "bars-ebu75")
        {
            // "bars100" uses all eight Colors, including black, while "bars-ebu75" uses the first
            // seven.
            int i = x * (id == "bars100" ? 8 : 7) / width; var t = Colors[i];
            // In "bars-ebu75", every bar except the first, white one is scaled to 75 percent.
            double k = id == "bars-ebu75" && i > 0 ? .75 : 1;
            return FromRgb((t.r * k, t.g * k, t.b * k));
        }
        // The index positions match the order of the Colors table.
        int c = id switch { "yellow" => 1, "cyan" => 2, "green" => 3, "magenta" => 4, "red" => 5, "blue" => 6, _ => -1 };
        if (c >= 0) return FromRgb(Colors[c]);
        // "ramp" spreads codes 64 to 940 across x = 0 to width - 1. "steps" gives eleven levels,
        // so step 5 is 64 + 438 = 502.
        return id switch
        {
            "ramp" => Gray(64 + (int)(x * 876L / (width - 1))),
            "steps" => Gray(64 + Math.Min(10, x * 11 / width) * 876 / 10),
            "checkerboard" => Gray((x / 64 + row / 64 & 1) == 0 ? 940 : 64),
            "black" => Gray(64), "white" => Gray(940), "gray" => Gray(502),
            _ => Gray((int)Math.Round(64 + 876 * Resolution(id, x, row, width, height)))
        };
    }
    /// <summary>
    /// Y, U and V are 10-bit codes; U carries the blue difference and V the red difference, as
    /// FromRgb sets them.
    /// </summary>
    internal readonly record struct Sample(int Y, int U, int V);
    /// <summary>
    /// Uses BT.709 luma weights and narrow-range 10-bit scaling. For example, red (1,0,0) has y =
    /// .2126, giving Y = 250, U = 409 and V = 960.
    /// </summary>
    internal static Sample FromRgb((double r, double g, double b) rgb)
    {
        var y = .2126 * rgb.r + .7152 * rgb.g + .0722 * rgb.b;
        return new((int)Math.Round(64 + 876 * y), (int)Math.Round(512 + 448 * (rgb.b - y) / .9278),
            (int)Math.Round(512 + 448 * (rgb.r - y) / .7874));
    }
    /// <summary>
    /// Neutral chroma of 512 on both axes makes the sample colorless.
    /// </summary>
    static Sample Gray(int code) => new(code, 512, 512);
    /// <summary>
    /// Returns a level from 0 to 1, which Read maps onto 64..940.
    /// </summary>
    static double Resolution(string id, int x, int y, int width, int height)
    {
        // cx and cy are measured from the exact frame center, which can fall between pixels, and r
        // is the distance from that center.
        double cx = x - (width - 1) / 2.0, cy = y - (height - 1) / 2.0, r = Math.Sqrt(cx * cx + cy * cy);
        if (id == "multiburst")
        {
            // Six vertical bands have increasing frequencies in cycles per pixel. The top half
            // varies along x, and the bottom half along y.
            double f = (x * 6 / width) switch { 0 => .03125, 1 => .0625, 2 => .125, 3 => .25, 4 => .375, _ => .5 };
            return .5 + .5 * Math.Cos(Math.Tau * f * (y < height / 2 ? x : y));
        }
        if (id == "lines")
        {
            // Four bands give stripe periods of 1, 2, 4 and 8 pixels; the top half alternates
            // along x and the bottom half along y.
            int band = x * 4 / width, period = 1 << Math.Min(3, band);
            int value = y < height / 2 ? x : y;
            return value / period % 2 == 0 ? 1 : 0;
        }
        // The phase grows with the squared distance from the center, so the ring frequency rises
        // toward the edges.
        if (id == "zoneplate")
            return .5 + .5 * Math.Cos(Math.PI * (cx * cx / width + cy * cy / height));
        // Inside a radius of .45 of the height, cos(72θ) produces 144 alternating wedges; outside
        // that radius the level is a flat .5.
        if (id == "star")
            return r <= height * .45 ? Math.Cos(72 * Math.Atan2(cy, cx)) >= 0 ? 1 : 0 : .5;
        if (id == "crosshatch")
        {
            // The grid pitch is at least 8 pixels; at a height of 1080 it is 90.
            int pitch = Math.Max(8, height / 12);
            // Each element uses a one-pixel tolerance: the center cross, a grid counted from pixel
            // 0, and circles at .25 and .45 of the height.
            return Math.Abs(cx) < 1 || Math.Abs(cy) < 1 || x % pitch == 0 || y % pitch == 0 ||
                Math.Abs(r - height * .25) < 1 || Math.Abs(r - height * .45) < 1 ? 1 : 0;
        }
        // Any id that reaches this point has no pattern defined.
        throw new ArgumentException("Unsupported resolution pattern.", nameof(id));
    }
    /// <summary>
    /// Draws the whole chart into a packed buffer during construction, then serves read-only
    /// lookups through At. Later drawing calls overwrite earlier ones, which sets the constructor's
    /// order.
    /// </summary>
    internal sealed class ProjectorChart
    {
        /// <summary>
        /// Each pixel is either 0xRRGGBB or has bit 31 set with a 10-bit luma code in the low bits;
        /// At decodes both forms.
        /// </summary>
        readonly int width, height; readonly uint[] pixels; readonly uint foreground, background;
        readonly int scale;
        /// <summary>
        /// Loaded once for the type and shared by both charts.
        /// </summary>
        static readonly byte[] Logo = LoadLogo();
        internal ProjectorChart(int width, int height, bool light)
        {
            this.width = width; this.height = height;
            foreground = light ? 0u : 0xffffffU; background = light ? 0xffffffU : 0u;
            pixels = new uint[checked(width * height)]; Array.Fill(pixels, background);
            // scale is 2 at a height of 1080 and sets the size of text, marks and halos.
            scale = Math.Max(1, height / 540);
            int step = Math.Max(8, height / 12);
            // Grid lines start at the frame center's remainder so that one line passes through the
            // center. Every third line, counted from the center, is doubled. For width 1920 and
            // step 90, lines fall at 60, 150 and so on, and 960 and 690 are doubled.
            for (int x = width / 2 % step; x < width; x += step)
            {
                Line(x, 0, x, height - 1, foreground);
                if ((x - width / 2) / step % 3 == 0)
                    Line(x + 1, 0, x + 1, height - 1, foreground);
            }
            for (int y = height / 2 % step; y < height; y += step)
            {
                Line(0, y, width - 1, y, foreground);
                if ((y - height / 2) / step % 3 == 0) Line(0, y + 1, width - 1, y + 1, foreground);
            }
            // The two diagonals run corner to corner.
            Line(0, 0, width - 1, height - 1, foreground);
            Line(width - 1, 0, 0, height - 1, foreground);
            // Outlines are drawn at the frame edge and at 1, 2.5 and 5 percent insets.
            foreach (var inset in new[] { 0.0, .01, .025, .05 })
            {
                int x = (int)Math.Round((width - 1) * inset), y = (int)Math.Round((height - 1) * inset);
                Border(x, y, width - x * 2, height - y * 2);
            }
            Circle(width / 2, height / 2, (int)(height * .25));
            foreach (var point in new[] { (.16, .19, "TOP LEFT"), (.84, .19, "TOP RIGHT"),
                (.16, .64, "BOTTOM LEFT"), (.84, .64, "BOTTOM RIGHT"), (.5, .5, "CENTER") })
                Target((int)(width * point.Item1), (int)(height * point.Item2), point.Item3);
            Label(width / 2, (int)(height * .07), "TOP ^  PROJECTOR ALIGNMENT", scale * 2);
            // For 1920 by 1080, the GCD is 120, which gives the label 16:9.
            int divisor = Gcd(width, height);
            Label(width / 2, (int)(height * .12), $"{width}X{height}  {width / divisor}:{height / divisor}  DISPLAY 1:1", scale);
            Label((int)(width * .16), (int)(height * .34), "INSETS 1 / 2.5 / 5%", scale);
            Label(width / 2, (int)(height * .7), $"TEXT {7 * scale}px / ABCDE 0123456789", scale);
            // Band, Brand and EdgeArrows come last so their cleared backgrounds sit on top of the
            // grid lines.
            Band();
            Label(width / 2, (int)(height * .94), "BL < BOTTOM LEFT                  BOTTOM RIGHT > BR", scale);
            Label((int)(width * .18), (int)(height * .035), "TL  TOP LEFT", scale);
            Label((int)(width * .82), (int)(height * .035), "TR  TOP RIGHT", scale);
            Brand();
            EdgeArrows();
        }
        /// <summary>
        /// Reads exactly 128×128 RGBA bytes from a Brotli-compressed embedded resource; a missing
        /// resource throws InvalidOperationException.
        /// </summary>
        static byte[] LoadLogo()
        {
            using var stream = typeof(GeneratedSdrSignal).Assembly
                .GetManifestResourceStream("BroadcastMonitor.ProjectorLogo.rgba.br")
                ?? throw new InvalidOperationException("Missing projector logo.");
            using var brotli = new System.IO.Compression.BrotliStream(stream, System.IO.Compression.CompressionMode.Decompress);
            var logo = new byte[128 * 128 * 4];
            brotli.ReadExactly(logo);
            return logo;
        }
        /// <summary>
        /// Scales the logo to a square .07 of the height, centered at .84 of the width, with a
        /// caption underneath.
        /// </summary>
        void Brand()
        {
            var centerX = (int)(width * .84);
            var top = (int)(height * .34);
            var square = Math.Max(1, (int)(height * .07));
            var minX = centerX - square / 2;
            // Clears a margin one scale unit wide around the square so that grid lines do not
            // touch the logo.
            Rect(minX - scale, top - scale, square + 2 * scale, square + 2 * scale, background);
            for (var yy = 0; yy < square; yy++)
                for (var xx = 0; xx < square; xx++)
                {
                    // Nearest-neighbour sampling picks the source row, then the column; with a
                    // square of 75, yy = 74 maps to source row 126.
                    var source = (yy * 128 / square * 128 + xx * 128 / square) * 4;
                    var alpha = Logo[source + 3];
                    // The background is either all zeros or all ones, so its low byte works as the
                    // gray level to blend against.
                    var keyed = (int)background & 0xff;
                    // Alpha compositing with +127 rounds to the nearest integer before dividing by
                    // 255.
                    uint R = (uint)((Logo[source] * alpha + keyed * (255 - alpha) + 127) / 255),
                         G = (uint)((Logo[source + 1] * alpha + keyed * (255 - alpha) + 127) / 255),
                         B = (uint)((Logo[source + 2] * alpha + keyed * (255 - alpha) + 127) / 255);
                    Pixel(minX + xx, top + yy,
                        R << 16 | G << 8 | B);
                }
            Label(centerX, (int)(height * .425), "BROADCAST MONITOR", scale);
            Label(centerX, (int)(height * .45), "TESTCHART.EXAMPLE", scale);
        }
        /// <summary>
        /// Places arrows at 25, 50 and 75 percent along each edge.
        /// </summary>
        void EdgeArrows()
        {
            void Arrow(int x, int y, int inwardX, int inwardY)
            {
                // At a height of 1080, length is 48, head is 27 and stroke is 14.
                int length = Math.Max(3, (int)(height * .045)), head = Math.Max(2, (int)(height * .025));
                int stroke = Math.Max(1, (int)(height * .013)), halo = 2 * scale;
                int farX = x + inwardX * length, farY = y + inwardY * length;
                // Clears a background box around the arrow. The box is widened by stroke across
                // the arrow's axis and by the halo on every side.
                Rect(Math.Min(x, farX) - (inwardX == 0 ? stroke : 0) - halo,
                    Math.Min(y, farY) - (inwardY == 0 ? stroke : 0) - halo,
                    Math.Abs(farX - x) + (inwardX == 0 ? stroke * 2 : 0) + halo * 2 + 1,
                    Math.Abs(farY - y) + (inwardY == 0 ? stroke * 2 : 0) + halo * 2 + 1, background);
                for (int distance = 0; distance <= length; distance++)
                {
                    // Thickness grows from 0 at the edge to stroke at the head distance, then
                    // narrows to a thin shaft, so the point of the arrow sits on the frame edge.
                    int thick = distance <= head ? distance * stroke / head : Math.Max(1, scale);
                    int sx = x + inwardX * distance, sy = y + inwardY * distance;
                    // Each step draws a line perpendicular to the inward direction.
                    Line(sx - inwardY * thick, sy + inwardX * thick, sx + inwardY * thick, sy - inwardX * thick, foreground);
                }
            }
            foreach (var fraction in new[] { .25, .5, .75 })
            {
                int x = (int)(width * fraction), y = (int)(height * fraction);
                Arrow(x, 0, 0, 1); Arrow(x, height - 1, 0, -1);
                Arrow(0, y, 1, 0); Arrow(width - 1, y, -1, 0);
            }
        }
        /// <summary>
        /// x and y must lie inside the chart. Luma-coded pixels return their exact 10-bit code,
        /// while RGB pixels go through FromRgb.
        /// </summary>
        internal Sample At(int x, int y)
        {
            uint color = pixels[y * width + x];
            return (color & 0x80000000) != 0
                ? Gray((int)color & 1023)
                : FromRgb(((color >> 16) / 255.0, (color >> 8 & 255) / 255.0, (color & 255) / 255.0));
        }
        /// <summary>
        /// Draws a circle with a crosshair, red, green and blue crosses from Primaries, text-size
        /// labels and a resolution panel.
        /// </summary>
        void Target(int cx, int cy, string label)
        {
            int radius = Math.Max(5, height / 25); Circle(cx, cy, radius);
            Line(cx - radius, cy, cx + radius, cy, foreground);
            Line(cx, cy - radius, cx, cy + radius, foreground);
            for (int i = 0; i < 3; i++)
            {
                int px = cx + (i - 1) * 12 * scale;
                Line(px - 4 * scale, cy + radius + 6 * scale, px + 4 * scale, cy + radius + 6 * scale, Primaries[i]);
                Line(px, cy + radius + 2 * scale, px, cy + radius + 10 * scale, Primaries[i]);
            }
            Label(cx, cy - radius - 12 * scale, label, scale);
            if (label != "CENTER") Label(cx, cy - radius - 33 * scale, $"TEXT {14 * scale}px ABC123", scale * 2);
            // The panel is 72 scale units wide and split into thirds both across and down.
            int pitch = 72 * scale, panelHeight = 12 * scale, left = cx - pitch / 2;
            int top = cy + radius + 15 * scale;
            for (int y = 0; y < panelHeight; y++)
                for (int x = 0; x < pitch; x++)
                {
                    // Columns use periods of 1, 2 and 4 pixels. The panel rows show vertical
                    // stripes, then horizontal stripes, then a checkerboard.
                    int band = Math.Min(2, x * 3 / pitch), period = 1 << band;
                    bool on = y < panelHeight / 3 ? x / period % 2 == 0
                        : y < panelHeight * 2 / 3 ? y / period % 2 == 0 : (x / period + y / period) % 2 == 0;
                    Pixel(left + x, top + y, on ? foreground : background);
                }
            Label(cx, top + panelHeight + 3 * scale, "1 / 2 / 4 PX", scale);
            if (label == "CENTER")
                Label(cx, cy - radius - 36 * scale, $"TEXT {21 * scale}px  FOCUS", scale * 3);
        }
        /// <summary>
        /// Five labelled rows start at 76 percent of the height, each height/30 tall, with a gap of
        /// 3×scale left below each bar.
        /// </summary>
        void Band()
        {
            int x0 = (int)(width * .23), x1 = (int)(width * .9), top = (int)(height * .76);
            int rowHeight = Math.Max(1, height / 30), barWidth = Math.Max(1, x1 - x0);
            var labels = new[] { "LUMA 0-100%", "HUE", "GRAY STEPS", "RGB CMY", "LOW / HIGH" };
            // Steps near black and near white as percentages, used in the last row.
            int[] percent = { 0, 1, 2, 4, 8, 92, 96, 98, 99, 100 };
            for (int row = 0; row < 5; row++)
            {
                Label((int)(width * .14), top + row * rowHeight + 2 * scale, labels[row], scale);
                for (int i = 0; i < barWidth; i++)
                {
                    double r = i / (double)Math.Max(1, barWidth - 1);
                    uint color;
                    if (row == 1)
                    {
                        // Six sextants, each with a rising f and a falling q, sweep the hue
                        // through red, yellow, green, cyan, blue and magenta.
                        double h = r * 6; int s = Math.Min(5, (int)h); uint f = (uint)Math.Round(255 * (h - s)), q = 255 - f;
                        color = s switch
                        {
                            0 => 255u << 16 | f << 8, 1 => q << 16 | 255u << 8, 2 => 255u << 8 | f,
                            3 => q << 8 | 255u, 4 => f << 16 | 255u, _ => 255u << 16 | q
                        };
                    }
                    else if (row == 3)
                    {
                        color = Primaries[Math.Min(5, i * 6 / barWidth)];
                    }
                    else
                    {
                        double level = row switch
                        {
                            2 => Math.Min(10, i * 11 / barWidth) / 10.0,
                            0 => r, _ => percent[Math.Min(9, i * 10 / barWidth)] / 100.0
                        };
                        // Gray rows are stored in luma-coded form, so level .5 is kept as exactly
                        // 502 rather than going through 8-bit RGB.
                        color = 0x80000000 | (uint)Math.Round(64 + level * 876);
                    }
                    Rect(x0 + i, top + row * rowHeight, 1, Math.Max(1, rowHeight - 3 * scale), color);
                }
            }
        }
        /// <summary>
        /// Euclid's algorithm; it returns a when b is 0.
        /// </summary>
        static int Gcd(int a, int b) => b == 0 ? a : Gcd(b, a % b);
        void Pixel(int x, int y, uint color)
        {
            // The unsigned cast turns negative coordinates into large values, so one comparison
            // clips both sides.
            if ((uint)x < width && (uint)y < height) pixels[y * width + x] = color;
        }
        /// <summary>
        /// Clips to the frame: rows are limited to 0..height, the span start is clamped to
        /// 0..width, and a negative length becomes 0.
        /// </summary>
        void Rect(int x, int y, int w, int h, uint color)
        {
            for (int yy = Math.Max(0, y); yy < Math.Min(height, y + h); yy++)
                pixels.AsSpan(yy * width + Math.Clamp(x, 0, width), Math.Max(0, Math.Min(width, x + w) - Math.Clamp(x, 0, width))).Fill(color);
        }
        /// <summary>
        /// w and h include both end pixels.
        /// </summary>
        void Border(int x, int y, int w, int h)
        {
            Line(x, y, x + w - 1, y, foreground); Line(x, y + h - 1, x + w - 1, y + h - 1, foreground);
            Line(x, y, x, y + h - 1, foreground); Line(x + w - 1, y, x + w - 1, y + h - 1, foreground);
        }
        /// <summary>
        /// Integer Bresenham line for all octants; it plots both endpoints and clips through Pixel.
        /// </summary>
        void Line(int x, int y, int endX, int endY, uint color)
        {
            int dx = Math.Abs(endX - x), dy = -Math.Abs(endY - y), sx = x < endX ? 1 : -1, sy = y < endY ? 1 : -1;
            int error = dx + dy;
            while (true)
            {
                Pixel(x, y, color);
                if (x == endX && y == endY) break;
                int twice = 2 * error;
                if (twice >= dy) { error += dy; x += sx; }
                if (twice <= dx) { error += dx; y += sy; }
            }
        }
        /// <summary>
        /// Midpoint circle algorithm that plots eight symmetric points per step, always in the
        /// foreground color.
        /// </summary>
        void Circle(int cx, int cy, int radius)
        {
            int x = radius, y = 0, error = 1 - radius;
            while (x >= y)
            {
                foreach (var p in new[] { (x, y), (y, x), (-y, x), (-x, y), (-x, -y), (-y, -x), (y, -x), (x, -y) })
                    Pixel(cx + p.Item1, cy + p.Item2, foreground);
                y++;
                if (error < 0) error += 2 * y + 1;
                else { x--; error += 2 * (y - x) + 1; }
            }
        }
        void Label(int cx, int top, string text, int size)
        {
            // Each glyph takes 6 cells (5 plus spacing) scaled by size, and the text is centered
            // on cx; for example, "CENTER" at size 2 spans 70 pixels.
            text = text.ToUpperInvariant(); int left = cx - (text.Length * 6 - 1) * size / 2;
            // Clears a box padded by one cell on every side before drawing; characters not found
            // in Alphabet, such as spaces, leave background.
            Rect(left - size, top - size, (text.Length * 6 + 1) * size, 9 * size, background);
            for (int c = 0; c < text.Length; c++)
            {
                // Each Alphabet position selects the Font entry at the same index.
                int index = Alphabet.IndexOf(text[c]);
                if (index < 0) continue;
                for (int row = 0; row < 7; row++)
                    for (int col = 0; col < 5; col++)
                        if ((Font[index][row] & (1 << (4 - col))) != 0)
                            Rect(left + (c * 6 + col) * size, top + row * size, size, size, foreground);
            }
        }
    }
    /// <summary>
    /// Lazy builds each chart at most once, on first use.
    /// </summary>
    static readonly Lazy<ProjectorChart> DarkProjector = new(() => new(1920, 1080, false));
    static readonly Lazy<ProjectorChart> LightProjector = new(() => new(1920, 1080, true));
    static readonly int[] LegacyY = { 720, 672, 580, 532, 252, 204, 112, 64 };
    static readonly int[] LegacyU = { 512, 176, 588, 252, 772, 436, 848, 512 };
    static readonly int[] LegacyV = { 512, 544, 176, 208, 816, 848, 480, 512 };
    /// <summary>
    /// RGB in 0..1, ordered to match the color indices in Read and the bar order.
    /// </summary>
    static readonly (double r, double g, double b)[] Colors =
    {
        (1,1,1),(1,1,0),(0,1,1),(0,1,0),(1,0,1),(1,0,0),(0,0,1),(0,0,0)
    };
    /// <summary>
    /// Seven bar samples shared by Smpte and HdBars.
    /// </summary>
    static readonly Sample[] AlignmentColors = {
        new(721, 512, 512), new(674, 176, 543), new(581, 589, 176), new(534, 253, 207),
        new(251, 771, 817), new(204, 435, 848), new(111, 848, 481),
    };
    /// <summary>
    /// Indices into AlignmentColors, where 7 selects black.
    /// </summary>
    static readonly int[] ReverseBars = { 6, 7, 4, 7, 2, 7, 0 };
    static readonly int[] HdPluge = { 46, 64, 82, 64, 99 };
    const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789:/%^-<>.";
    /// <summary>
    /// 0xRRGGBB values; Target uses the first three, and Band row 3 uses all six.
    /// </summary>
    static readonly uint[] Primaries = { 0xff0000, 0x00ff00, 0x0000ff, 0x00ffff, 0xff00ff, 0xffff00 };
    /// <summary>
    /// Seven rows per glyph, one byte per row.
    /// </summary>
    static readonly byte[][] Font =
    {
        new byte[]{14,17,17,31,17,17,17}, new byte[]{30,17,17,30,17,17,30}, new byte[]{14,17,16,16,16,17,14},
        new byte[]{30,17,17,17,17,17,30}, new byte[]{31,16,16,30,16,16,31}, new byte[]{31,16,16,30,16,16,16},
        new byte[]{14,17,16,23,17,17,15}, new byte[]{17,17,17,31,17,17,17}, new byte[]{14,4,4,4,4,4,14},
        new byte[]{7,2,2,2,18,18,12}, new byte[]{17,18,20,24,20,18,17}, new byte[]{16,16,16,16,16,16,31},
        new byte[]{17,27,21,21,17,17,17}, new byte[]{17,25,21,19,17,17,17}, new byte[]{14,17,17,17,17,17,14},
        new byte[]{30,17,17,30,16,16,16}, new byte[]{14,17,17,17,21,18,13}, new byte[]{30,17,17,30,20,18,17},
        new byte[]{15,16,16,14,1,1,30}, new byte[]{31,4,4,4,4,4,4}, new byte[]{17,17,17,17,17,17,14},
        new byte[]{17,17,17,17,17,10,4}, new byte[]{17,17,17,21,21,21,10}, new byte[]{17,17,10,4,10,17,17},
        new byte[]{17,17,10,4,4,4,4}, new byte[]{31,1,2,4,8,16,31}, new byte[]{14,17,19,21,25,17,14},
        new byte[]{4,12,4,4,4,4,14}, new byte[]{14,17,1,2,4,8,31}, new byte[]{30,1,1,14,1,1,30},
        new byte[]{2,6,10,18,31,2,2}, new byte[]{31,16,16,30,1,1,30}, new byte[]{14,16,16,30,17,17,14},
        new byte[]{31,1,2,4,8,8,8}, new byte[]{14,17,17,14,17,17,14}, new byte[]{14,17,17,15,1,1,14},
        new byte[]{0,4,4,0,4,4,0}, new byte[]{1,2,2,4,8,8,16}, new byte[]{25,26,2,4,8,11,19},
        new byte[]{4,10,17,0,0,0,0}, new byte[]{0,0,0,31,0,0,0}, new byte[]{2,4,8,16,8,4,2},
        new byte[]{8,4,2,1,2,4,8}, new byte[]{0,0,0,0,0,4,4},
    };
}

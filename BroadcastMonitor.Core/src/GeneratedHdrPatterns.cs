/*
 * Renders HDR test frames as packed 12-bit RGB buffers and answers format and description queries
 * for test-pattern ids. Ids that start with "hdr-" are HDR, and the "hdr-pq-" prefix selects PQ,
 * otherwise HLG. Create either samples a synthetic chart or loads a photographic scene. Scene
 * pixels are converted from Rec.709 to Rec.2020 linear light and, for PQ, scaled into nits. Each
 * component is then passed through Encode and packed by WriteTwelve into a freshly zeroed buffer.
 * Description accepts SDR ids as well and returns the user-facing text for each choice.
 */
namespace BroadcastMonitor.Core;

internal static class GeneratedHdrPatterns
{
    /// <summary>
    /// Create rejects any id not in this list, so adding a pattern means adding its id here. Ids
    /// must keep the "hdr-pq-" or "hdr-hlg-" prefix, because Create strips exactly that prefix to
    /// find the scene name.
    /// </summary>
    internal static readonly InputSettingChoice[] Choices =
    [
        new("hdr-pq-pattern", "HDR test · PQ / Rec.2020 · Ramps and patches [12-bit RGB]"),
        new("hdr-hlg-pattern", "HDR test · HLG / Rec.2020 · Ramps and patches [12-bit RGB]"),
        new("hdr-pq-daylight", "HDR test · PQ · Sunlit interior [synthetic from SDR]"),
        new("hdr-hlg-daylight", "HDR test · HLG · Sunlit interior [synthetic from SDR]"),
        new("hdr-pq-night", "HDR test · PQ · Neon night street [synthetic from SDR]"),
        new("hdr-hlg-night", "HDR test · HLG · Neon night street [synthetic from SDR]"),
        new("hdr-pq-event-stadium", "HDR test · PQ / Rec.2020 · Evening athletics stadium [synthetic from SDR]"),
        new("hdr-hlg-event-awards", "HDR test · HLG / Rec.2020 · Television awards stage [synthetic from SDR]")
    ];

    /// <summary>
    /// Absolute luminance in nits for the PQ patch row; Encode clamps to 0–10000 and divides by
    /// 10000, so the last patch is full code 4095.
    /// </summary>
    private static readonly double[] PqPatches = [0, 0.005, .01, .1, 1, 10, 100, 203, 400, 1000, 4000, 10000];
    /// <summary>
    /// Scene-relative levels from 0 to 1 for the HLG patch row. 1d / 12 sits exactly at the point
    /// where Encode switches from the square-root segment to the log segment.
    /// </summary>
    private static readonly double[] HlgPatches = [0, .000001, .00001, .0001, .001, .01, 1d / 12, .18, .26496256, .5, .75, 1];
    /// <summary>
    /// Components are only 0 or 1, giving white, yellow, cyan, green, magenta, red, blue and black;
    /// SampleChart scales them to the colour-patch level.
    /// </summary>
    private static readonly (double R, double G, double B)[] Colors =
    [(1,1,1),(1,1,0),(0,1,1),(0,1,0),(1,0,1),(1,0,0),(0,0,1),(0,0,0)];

    /// <summary>
    /// Ordinal and case-sensitive, so "HDR-pq-pattern" counts as SDR.
    /// </summary>
    internal static bool IsHdr(string id) => id.StartsWith("hdr-", StringComparison.Ordinal);

    /// <summary>
    /// The PQ prefix is tested first; any other "hdr-" id falls through to HLG, and every non-HDR
    /// id is SDR.
    /// </summary>
    internal static VideoTransferFunction Transfer(string id) => id.StartsWith("hdr-pq-", StringComparison.Ordinal)
        ? VideoTransferFunction.Pq : IsHdr(id) ? VideoTransferFunction.Hlg
        : VideoTransferFunction.Sdr;

    internal static VideoPixelFormat PixelFormat(string id) => IsHdr(id) ? VideoPixelFormat.Rgb12 : VideoPixelFormat.V210;
    internal static VideoCodeRange CodeRange(string id) => IsHdr(id) ? VideoCodeRange.Full : VideoCodeRange.Limited;
    internal static VideoColorSpace ColorSpace(string id) => IsHdr(id) ? VideoColorSpace.Rec2020 : VideoColorSpace.Rec709;
    /// <summary>
    /// HDR rows hold 36 bits per pixel rounded up to whole bytes, so 1920 pixels give (69120 + 7) /
    /// 8 = 8640 bytes. SDR rows use whole 48-pixel v210 groups of 128 bytes, so 1920 pixels give 40
    /// groups = 5120 bytes.
    /// </summary>
    internal static int RowBytes(int width, string id) => IsHdr(id) ? checked(width * 36 + 7) / 8 : checked((width + 47) / 48 * 128);

    internal static string Description(string id)
    {
        // The checks run from specific ids to broader prefixes, so exact-match ids must stay ahead
        // of the prefix tests that would otherwise catch them.
        if (id == "scene-event-news-coanchors")
            return "Second news-studio scene: fictional male and female co-anchors at a graphite desk, with a glass-walled newsroom, teal accents and amber light strips. Neutral face key lighting, different skin tones, ivory blouse highlights and dark suit detail support relative exposure/color inspection. Generated 8-bit SDR imagery resized to 1920x1080 and delivered as SDR Rec.709 legal-range 10-bit v210; not a calibrated camera reference. The original single-anchor scene remains available.";
        if (id.StartsWith("scene-practice-", StringComparison.Ordinal))
        {
            // Any "scene-practice-" id without its own case gets the lakeshore text.
            string purpose = id switch
            {
                "scene-practice-chart-table" or "scene-practice-chart-portrait" => "Digital 32-chip reference composited onto a generated photo. Four rows, left to right: 75% white/yellow/cyan/green/magenta/red/blue/black; eight custom muted colors; gray levels 0/2/5/10/18/50/75/100%; near-black/white levels 0/1/2/4/96/98/99/100%. Percentages are encoded Rec.709 signal, not reflectance or linear light. Neutral 18% signal is Y=222, not an 18% reflectance card. Patch interiors retain known native 10-bit values after resizing; 4:2:2 boundaries average chroma. Use interior selections for Waveform, Vectorscope, RGB Parade and Point Inspector. These digital chips do not measure scene illumination or validate camera colorimetry. Custom muted RGB values are listed in the generated-pattern guide; this is not a commercial ColorChecker chart.",
                "scene-practice-neutral" => "Neutral studio pair baseline with white fabric, dark knit and a gray card. Compare identical source coordinates with the exposure and cast variants.",
                "scene-practice-under" => "Same studio pixels at -2 stops: equal linearized RGB gains .25/.25/.25. Inspect reduced face and shadow levels in Waveform and Histogram.",
                "scene-practice-clipped" => "Same studio pixels at +2 stops: linearized RGB gains 4/4/4, clipped at 1 before Rec.709 encoding. Inspect flattened highlights; lowering exposure afterward cannot restore discarded detail.",
                "scene-practice-knee" => "Same studio pixels at +2 stops with a synthetic per-channel soft knee before Rec.709 encoding/resampling. For exposed linear component x: y=x through .6, then y=.6+.4*(x-.6)/(x-.6+.4), approaching 1 smoothly. Unit slope at the join; x=1 maps to .8 and x=4 to about .957895. Compare retained white-fabric/face highlight variation against the hard-clipped +2-stop choice using Picture, Waveform and RGB Parade. Generic illustrative curve, not a measured camera profile; independent channel compression can change highlight saturation/hue. No captured HDR detail is recovered.",
                "scene-practice-warm" => "Same studio pixels with warm cast: linearized RGB gains 1/.9/.7.",
                "scene-practice-cool" => "Same studio pixels with cool cast: linearized RGB gains .7/.9/1.",
                "scene-practice-green" => "Same studio pixels with green cast: linearized RGB gains .75/1/.75.",
                "scene-practice-magenta" => "Same studio pixels with magenta cast: linearized RGB gains 1/.75/1.",
                "scene-practice-skin" => "Close-up pair with different skin tones, pores, facial hair and fine hair edges under shared neutral light. Use face selections to inspect relative skin traces, not a universal skin exposure target.",
                "scene-practice-chroma" => "Green-screen presenter with fine hair, green spill and uneven background illumination. Inspect background uniformity in Waveform and green clustering in Vectorscope; this is a fixed image, not a keyer.",
                "scene-practice-texture" => "Fine striped fabric, mesh, knit, foliage, text and saturated edges. Inspect at 1:1; generated and resized textures are illustrative, not measured resolution targets.",
                _ => "Foggy lakeshore with muted colors, closely spaced midtones and receding detail. Inspect low contrast in Waveform and Histogram."
            };
            // Only the two chart ids get the procedural-patch format note; every other practice
            // scene gets the cast-gain note.
            string format = id is "scene-practice-chart-table" or "scene-practice-chart-portrait"
                ? " SDR Rec.709 legal-range 10-bit v210. Photo background is generated 8-bit SDR; digital patches are procedural native-signal values. Select patch interiors for known values; faces and photographic props are illustrative."
                : " SDR Rec.709 legal-range 10-bit v210 from generated 8-bit SDR imagery. Cast gains are synthetic, not Kelvin settings. Gray props and skin are not calibrated references; use numeric patterns for known values.";
            return purpose + format + " Fixed stills do not respond to camera controls.";
        }
        if (id is "projector-dark" or "projector-light")
            return "Projector alignment: square grid, circles, twelve outward arrows ending at the image edges, 1/2.5/5% edge guides, orientation labels, five focus targets with native 1/2/4-pixel detail and RGB crosses. Text heights are native pixels. Luma/hue ramps, gray steps, RGB/CMY and near-black/white patches retain identical values in both polarities. SDR Rec.709 legal-range 10-bit v210 (4:2:2). Match the signal format to the projector and display at 1:1; scaling alters fine detail.";
        if (id == "bars-smpte")
            return "Classic SMPTE-style layout adapted to SDR Rec.709, 10-bit v210: 75% bars, reverse blue-check strip, -I/white/+Q patches and -4/0/+4% PLUGE. Digital black has no 7.5 IRE setup. Hard edges; not an analog compliance signal.";
        if (id is "bars-hd" or "bars-hd-excursions")
            return "RP 219-style SDR Rec.709, 10-bit v210, scaled for HD/UHD: 75% bars, 100% side colors, luma ramp and -2/0/+2/0/+4% PLUGE. " + (id == "bars-hd-excursions" ? "Middle of bottom band adds sub-black/super-white ramps (codes 4–1019). " : "") + "Hard edges; does not reproduce RP 219 transition shaping. UHD remains SDR Rec.709.";
        if (id == "scene-event-underexposed")
            return "Intentional lighting fault: underexposed backstage interview, SDR Rec.709 legal-range 10-bit v210. Compare low face levels in Waveform with shadow clustering in Histogram. On a real camera, add light or open the iris before increasing gain; preserve the intended shutter cadence and check bright fixtures for clipping. This still cannot respond to camera controls.";
        if (id == "scene-event-mixed-light")
            return "Intentional lighting fault: warm tungsten and cool daylight on the same faces, SDR Rec.709 legal-range 10-bit v210. Compare RGB Parade channels on neutral clothing and inspect skin in Vectorscope. A single white-balance setting cannot neutralize both sources; match or gel the lighting, then white-balance the camera under the chosen key light. This is a fixed still.";
        if (id == "scene-event-backlit")
            return "Intentional lighting fault: bright stadium background with dark faces, SDR Rec.709 legal-range 10-bit v210. Use Waveform and Picture to compare subject and background exposure. Add fill, change angle or reduce background contrast before opening the iris; check background clipping. This is a fixed still, not a camera-setting simulator.";
        if (id == "scene-reference-faces")
            return "Camera match A: generated faces, gray card and illustrative chart under neutral light. SDR Rec.709 legal-range 10-bit v210. Neither the generated chart nor the skin tones are calibrated or measured references; use numeric patterns for known values. Compare with Camera match B (left angle, lower exposure) and C (right angle, warmer white balance). These are generated views of the same setup, not measured camera captures.";
        if (id == "scene-reference-faces-b")
            return "Camera match B: the same people, clothing and cards from a left oblique angle. Synthetic exposure-only mismatch: linearized source RGB scaled by 2^-0.5 (half a stop darker) before Rec.709 encoding and resampling. White-balance gains are equal. Generated SDR view, not a measured camera capture; chart is illustrative. Compare with A and C in Comparison, Waveform and RGB Parade.";
        if (id == "scene-reference-faces-c")
            return "Camera match C: the same setup from a right oblique angle. Synthetic warm white-balance mismatch: linearized RGB gains R 1.00, G 0.94, B 0.82 before Rec.709 encoding and resampling; no exposure multiplier. Gains are not Kelvin settings. Generated SDR view, not a measured camera capture; chart is illustrative. Compare with A and B in Comparison, Waveform, RGB Parade and Vectorscope.";
        // Every remaining id without the "hdr-" prefix shares this generic SDR text.
        if (!IsHdr(id)) return "SDR Rec.709, legal-range 10-bit v210. Resolution patterns are rendered at the selected signal size.";
        string prefix = "HDR test: Rec.2020, full-range 12-bit RGB. ";
        bool pq = Transfer(id) == VideoTransferFunction.Pq;
        // The "-pattern" suffix separates chart ids from photographic ones, the same test Create
        // uses.
        return id.EndsWith("-pattern", StringComparison.Ordinal)
            ? prefix + (pq ? "PQ rows: 0–1000 nit ramp; patches at 0, .005, .01, .1, 1, 10, 100, 203, 400, 1000, 4000, 10000 nits; color patches with active RGB components at 203 nits; 0–1 nit near-black ramp." : "HLG rows: 0–1 scene ramp; patches at 0, .000001, .00001, .0001, .001, .01, 1/12, .18, .26496256, .5, .75, 1; color patches at scene component .203; 0–.001 near-black ramp. Scene-relative; no display OOTF imposed.")
            : prefix + (pq ? "PQ: source white mapped to 1000 nits. " : "HLG: source white mapped to scene level 1.0. ") + "Synthetic encoding of a generated 8-bit SDR photo; no recovered HDR detail. Tests signal processing, not image-file decoding or HDR display output.";
    }

    internal static byte[] Create(int width, int height, string id)
    {
        // Unlike Description, this accepts only listed ids and throws for anything else.
        if (!Choices.Any(choice => choice.Id == id)) throw new ArgumentException("Unsupported HDR pattern.", nameof(id));
        bool pq = Transfer(id) == VideoTransferFunction.Pq;
        bool pattern = id.EndsWith("-pattern", StringComparison.Ordinal);
        // The slice removes "hdr-pq-" (7 characters) or "hdr-hlg-" (8 characters), so
        // "hdr-hlg-event-awards" loads "event-awards". Charts need no scene, so it stays null.
        var scene = pattern ? null : GeneratedTestPatterns.PhotographicScene.Load(id[(pq ? 7 : 8)..], true);
        int stride = RowBytes(width, id);
        // checked throws OverflowException on a frame too large to allocate rather than wrapping.
        // The new array is all zeros, which WriteTwelve relies on for its OR writes.
        byte[] data = new byte[checked(stride * height)];
        for (int y = 0; y < height; ++y)
        {
            var row = data.AsSpan(y * stride, stride);
            for (int x = 0; x < width; ++x)
            {
                // The null-forgiving operator holds because scene is loaded whenever pattern is
                // false.
                var (r, g, b) = pattern ? SampleChart(x, y, width, height, pq) : scene!.Sample(x, y, width, height);
                if (!pattern)
                {
                    // Rec.709 linear scene to Rec.2020 linear scene; no display OOTF.
                    double rr = .6274039 * r + .32928304 * g + .04331307 * b;
                    // Each coefficient row sums to 1, so a neutral Rec.709 level keeps the same
                    // value on all three Rec.2020 components.
                    double gg = .06909729 * r + .9195404 * g + .01136232 * b;
                    double bb = .01639144 * r + .08801331 * g + .89559525 * b;
                    r = rr; g = gg; b = bb;
                    // PQ encodes absolute nits, so scene white 1.0 becomes 1000 nits. HLG keeps
                    // the scene-relative 0–1 scale, and chart values skip this block because they
                    // are already in the units Encode expects.
                    if (pq) { r *= 1000d; g *= 1000d; b *= 1000d; }
                }
                // Components are numbered R, G, B consecutively across the row, giving 36 bits per
                // pixel with no padding between pixels.
                WriteTwelve(row, x * 3, Encode(r, pq));
                WriteTwelve(row, x * 3 + 1, Encode(g, pq));
                WriteTwelve(row, x * 3 + 2, Encode(b, pq));
            }
        }
        return data;
    }

    private static (double R, double G, double B) SampleChart(int x, int y, int width, int height, bool pq)
    {
        // The frame splits into four equal horizontal bands, and Math.Min guards the last row.
        // With height 1080, y = 540 gives 2160 / 1080 = band 2.
        int band = Math.Min(3, y * 4 / height);
        if (band == 2)
        {
            // Eight equal columns; with width 1920, x = 960 selects index 4, magenta, which
            // becomes (203, 0, 203) for PQ.
            var (r, g, b) = Colors[Math.Min(7, x * 8 / width)];
            // The same 203 figure serves both curves: nits for PQ, and a fraction of scene white
            // for HLG.
            double scale = pq ? 203 : .203;
            return (r * scale, g * scale, b * scale);
        }
        // Band 1 picks one of twelve equal patch columns. Band 0 is a full-width ramp from 0 to
        // 1000 nits (PQ) or 0 to 1 (HLG). Band 3 is a near-black ramp from 0 to 1 nit (PQ) or 0 to
        // .001 (HLG).
        double value = band == 1 ? (pq ? PqPatches : HlgPatches)[Math.Min(11, x * 12 / width)]
            : (double)x / (width - 1) * (band == 0 ? (pq ? 1000 : 1) : (pq ? 1 : .001));
        return (value, value, value);
    }

    private static int Encode(double value, bool pq)
    {
        double d;
        if (pq)
        {
            // Normalizes to 0–1 of 10000 nits and applies the first exponent of the PQ inverse
            // EOTF; values outside the range clamp first.
            double p = Math.Pow(Math.Clamp(value, 0, 10000) / 10000, .1593017578125);
            // At 10000 nits p is 1, so the ratio is 19.6875 / 19.6875 = 1 and the result is code
            // 4095. At 0 nits the result is about 7e-7, which rounds to code 0.
            d = Math.Pow((.8359375 + 18.8515625 * p) / (1 + 18.6875 * p), 78.84375);
        }
        else
        {
            // HLG input is scene-relative, so anything above 1 clips to full signal.
            value = Math.Clamp(value, 0, 1);
            const double a = .17883277, b = .28466892;
            double c = .5 - a * Math.Log(.71533108);
            // At value 1/12 the square root gives .5, and the log segment starts from the same
            // point. At value 1 the log branch reaches about 1.0, which is code 4095.
            d = value <= 1d / 12 ? Math.Sqrt(3 * value) : a * Math.Log(12 * value - b) + c;
        }
        // Full-range 12-bit output from 0 to 4095. Math.Round uses banker's rounding, so .5 × 4095
        // = 2047.5 becomes 2048.
        return (int)Math.Round(Math.Clamp(d, 0, 1) * 4095);
    }

    private static void WriteTwelve(Span<byte> row, int component, int value)
    {
        // Component c starts at bit 12c. Even components begin on a byte boundary, and odd ones
        // begin halfway through byte i.
        int i = component * 12 / 8;
        // An even value puts its low 8 bits in row[i] and ORs its high 4 bits into the low nibble
        // of row[i + 1]. The next, odd component ORs its low 4 bits into the high nibble of that
        // shared byte and its high 8 bits into the following byte. For example, 0x123 then 0xABC
        // produce bytes 0x23, 0xC1, 0xAB. The OR writes work only because each byte starts at zero
        // and is shared by at most two components.
        if ((component & 1) == 0) { row[i] = (byte)value; row[i + 1] |= (byte)(value >> 8); }
        else { row[i] |= (byte)(value << 4); row[i + 1] = (byte)(value >> 4); }
    }
}

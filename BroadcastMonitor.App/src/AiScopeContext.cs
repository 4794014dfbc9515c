/*
 * Builds the plain-text context that goes with a captured scope image by appending lines to a
 * caller-supplied builder. The order is fixed: four general caveats, then a description picked by
 * scope ID, then notes for the 3D history views or the waveform mode, then the scope's settings as
 * key/value lines. Nothing is returned; the builder is changed in place and each note is one
 * AppendLine. Settings whose keys suggest paths, files, LUTs or devices are left out of the final
 * listing.
 */
using System.Text;

namespace BroadcastMonitor.App;

internal static class AiScopeContext
{
    /// <summary>
    /// A null metadata or settings fails on first use, but a null scopeId is accepted: the switch
    /// falls to its discard arm and every later comparison is false, so only the general notes and
    /// the settings are written. Scope IDs are matched as exact, case-sensitive strings, so an
    /// unknown or differently cased ID gets the same minimal output.
    /// </summary>
    internal static void Append(
        StringBuilder metadata,
        string scopeId,
        IReadOnlyDictionary<string, string> settings)
    {
        // These four caveats are written for every scope ID, ahead of anything scope-specific, so
        // every output begins with the same limits on what the image can show.
        metadata.AppendLine(
            "Image encoding: the scope PNG is a rendered display image, not native " +
            "sample data. Its 8-bit color encoding does not reduce or describe " +
            "the native signal's bit depth. Rasterization, trace density, " +
            "binning and image resizing can affect visible trace structure.");
        metadata.AppendLine(
            "Evidence available: supplied signal metadata, scope settings and captured images. " +
            "No exact per-channel native minima, maxima, clipping counts or compliance measurements " +
            "are included. Any levels read from images are visual estimates.");
        metadata.AppendLine(
            "Color declarations: Unknown means unspecified by the source. Neither Unknown nor a missing " +
            "LUT establishes that a source is log or HDR. Source/delivery range and grading intent are " +
            "not declared unless the user supplies them.");
        metadata.AppendLine(
            "Temporal coverage: a single captured moment; persistence may retain earlier traces. This is not " +
            "a sequence of neighboring source frames.");
        // Only these IDs get a single description line. "waveform" and the three 3D history IDs
        // fall to null here on purpose, because their text comes from the if blocks below.
        var description = scopeId switch
        {
            "channel-plot" =>
                "Two diamond-shaped RGB plots: upper compares blue with green; lower compares red with " +
                "green. Neutral samples follow each diamond's central axis. The diamonds mark nominal RGB " +
                "bounds; excursion guides and zoom depend on settings. Trace asymmetry can reflect scene " +
                "colors, not necessarily a color cast.",
            "histogram" =>
                "A distribution of component levels, without picture location. Orientation Vertical " +
                "(default) places low signal levels at the left and high at the right, with counts growing " +
                "upward. Orientation Horizontal places highest signal levels at the top and lowest at the " +
                "bottom, with counts growing rightward. Layout independently arranges component panels. Count " +
                "scale is Linear or Logarithmic and does not change signal levels. Read orientation and layout settings before " +
                "interpreting the axes. Color background adds a dim signal-level reference: brightness and " +
                "magnitude ramps, RGB channel ramps, a hue spectrum, and complementary Cb/Cr colors around " +
                "neutral. Combined components add their reference colors. This optional guide follows " +
                "orientation, layout and tonal inspection; it does not represent measured " +
                "populations. The setting is saved with workspaces and scope defaults.",
            "channel-vs-channel" =>
                "Each source pixel plots its selected X component horizontally and Y component vertically, " +
                "increasing rightward and upward. Read the selected axes below: they may represent " +
                "channels, luma, linear luminance, hue or saturation. This is a component correlation " +
                "plot, not spatial image coordinates or a waveform across image width.",
            "quad-balance" =>
                "Four simultaneous component plots for camera black/white balance: three compare RGB " +
                "pairs and one compares green with encoded luma Y′. Neutral samples show channel " +
                "equality. Rotation changes the displayed orientation; consult the labels and " +
                "rotation setting. Nominal boundaries are not a complete signal-compliance measurement.",
            "chromaticity" =>
                "CIE 1931 xy density plot: trace positions show chromaticity relative to gamut guides, " +
                "not brightness. Conversion uses selected primaries; Source mode follows color-space tags " +
                "and falls back to Rec.709 when unknown. Correct primaries are required to interpret " +
                "positions meaningfully.",
            "3d-scope" =>
                "A rotatable color volume in the selected RGB, YCrCb, YHS, HSV, CIE XYZ or CIE LAB model. " +
                "Positions relate three components of each pixel; projection and rotation can make clusters " +
                "overlap in this 2D capture. Lines, when enabled, connect neighboring scanline samples " +
                "rather than temporal changes.",
            "hdr-luminance" =>
                "HDR luminance analysis in nits using the selected transfer interpretation, HLG display " +
                "assumptions and luminance limit. Inspect the settings and source transfer tags before " +
                "interpreting values; the image is a visualization, not a declaration that the input is " +
                "correctly tagged HDR. Measurement may be before or after the source LUT as selected.",
            "line-inspector" =>
                "Source preview and component graph for one selected scanline. Horizontal graph position " +
                "is the source pixel column; vertical values follow the selected component mode. Column and " +
                "line coordinates are zero-based. Pixel readouts describe selected samples, not whole-frame extrema.",
            "video-violations" =>
                "Signal-violation analysis against selected target gamut, native-code range rules and RGB " +
                "tolerance. Interpret marked pixels or counts with those settings and the selected " +
                "before/after-LUT measurement stage. These checks do not establish every delivery requirement.",
            "comparison" =>
                "Two-input comparison in the selected picture or scope mode, with the selected overlay " +
                "colors and alignment offsets. Overlay differences may reflect source timing or alignment " +
                "as well as signal differences. The attached primary reference does not supply a " +
                "synchronized image of input 2.",
            _ => null
        };
        // Without this guard an unmatched ID would produce a "Scope description: " line with
        // nothing after it.
        if (description is not null)
        {
            metadata.AppendLine("Scope description: " + description);
        }
        // The three 3D history views first share this rendering note and then get their own line
        // from the matching block below, so each of these IDs adds two lines.
        if (scopeId is "3d-picture" or "3d-histogram" or "3d-waveform")
        {
            metadata.AppendLine("Timing and axis grids sit beneath the geometry in all three history views; titles remain above it. 3D temporal rendering uses GPU projection, faces/spans and blending by default, with CPU native sample analysis. Scope settings can disable GPU rendering; raster capture/export consumers and unavailable GPU paths use CPU drawing. Picture thickness is only a display aid.");
        }
        // These three checks are exclusive, since scopeId can equal only one of the strings, so at
        // most one view-specific note follows the shared one.
        if (scopeId == "3d-picture")
        {
            metadata.AppendLine("3D Picture: a live source picture at the fully opaque age-zero front plane on every render, with two 192×128 snapshots per second emerging smoothly from behind it and receding continuously with age across 15 seconds. X/Y are picture position with source aspect; Z is time, not scene depth or brightness. The current plane obeys 3D occlusion on rotation; it is not a screen overlay. Thin shaded source-color edges keep picture slabs visible from the side; thickness is a display aid, not a time interval. The timing grid is beneath the pictures and obeys image occlusion; only age labels remain, without picture-row rulers. Mode is RGB, encoded luma, or linear luminance. Older samples fade to 10% opacity. This is sampled temporal history, not frame-accurate recording.");
        }
        if (scopeId == "3d-histogram")
        {
            metadata.AppendLine("3D Histogram uses discrete full-bin-width bars with shaded faces and history-layer depth; empty bins are not interpolated. Histogram opacity fades linearly from 80% at age zero to 10% at 15 seconds. Bar shading is a display aid, not population. X is component level (hue degrees, centered chroma or percent), Y is sampled-pixel population percent per component total, Z is age over 15 seconds. Count scale is fixed Linear or Logarithmic from 0–100% population; peaks are not independently normalized. Up to ten layers per second; approximately 96,000 sampled pixels per layer and 192 bins. HSV has hue/saturation/value planes. This does not preserve picture location or prove clipping/compliance.");
        }
        if (scopeId == "3d-waveform")
        {
            metadata.AppendLine("3D Waveform shares all Waveform component modes and edition restrictions. Each layer uses 192 horizontal by 128 level bins per component, with adaptive sampling targeting about 96,000 source pixels; skipped pixels are not integrated. Component levels are binned, not averaged or maximized. Mode is a stable component ID. X is picture position (separated into labeled panels in Tiled layout); Y is hue degrees, centered Cb/Cr, or bounded percent for other components. Y is linear luminance; Y′ is encoded luma; RGB parades use encoded components. Overlay adds plane colors toward white; Luma/Chroma pairs white luma with hue bands whose width indicates saturation. Depth is age over 15 seconds at up to ten slices per second, fading linearly from 100% to 10% opacity. This is sampled history, not frame-perfect recording, nits, or a compliance verdict.");
        }
        if (scopeId == "waveform")
        {
            // TryGetValue leaves waveformMode null when there is no "mode" key. The next line then
            // prints "unspecified", and the chains below treat it like any unlisted mode. For
            // example, {"mode":"hue"} gives "Waveform component mode: hue." and then the hue-axis
            // line, with no ruler note.
            settings.TryGetValue("mode", out var waveformMode);
            metadata.AppendLine($"Waveform component mode: {waveformMode ?? "unspecified"}.");
            // "yrgb" adds its parade note here and still passes through the axis chain (to the
            // percent branch) and the ruler check, so it gets three extra lines.
            if (waveformMode == "yrgb")
            {
                metadata.AppendLine("YRGB interpretation: Y′R′G′B′ parade, in that lane order. Y′ is signal luma and R′G′B′ are encoded color components, not linear-light luminance. Compare channels with scene content or known neutral samples, not their overall populations alone.");
            }
            // Exactly one axis line is written. Any mode outside the hue and saturation sets,
            // including null, takes the percent-level branch.
            if (waveformMode is "hue" or "hue-color" or "hue-width")
            {
                metadata.AppendLine("Waveform axis: hue angle in degrees, not exposure levels.");
            }
            else if (waveformMode is "saturation" or "saturation-color")
            {
                metadata.AppendLine("Waveform axis: saturation percent, not exposure levels.");
            }
            else
            {
                metadata.AppendLine("Waveform axis: displayed percent levels, " +
                    "with Linear or Logarithmic representation as reported below. " +
                    "Percent is not a declaration of source/delivery legal range, " +
                    "nits or an HDR transfer. Do not infer exact native code values from the PNG.");
            }
            // The ruler note is written only for these seven luma or encoded-component modes. Hue,
            // saturation and unlisted modes never mention code values or IRE.
            if (waveformMode is "luma" or "yrgb" or "luma-color" or "rgb" or "encoded-r" or "encoded-g" or "encoded-b")
            {
                metadata.AppendLine("The optional right ruler shows plotted-frame code values or IRE. Follow the graph's declared/assumed/unknown range label. An unknown range disables black and white guides and IRE. A derived Y′ or decoded RGB ruler does not recover original file codes.");
            }
            // The controls note is written for every waveform, whatever its mode.
            metadata.AppendLine("Available waveform controls: toolbar component selector and Freeze; Scope settings and defaults includes Scale, Layout, Background, Outline and trace controls. Trace contrast defaults to 35%, lifting faint lines and softening dense highlights without widening traces; 0% restores the original response. Wheel zooms, vertical drag pans, double-click recenters. Shift+wheel changes trace intensity, Ctrl+wheel trace width, Ctrl+Shift+wheel persistence. Use Line Inspector for native pixel code inspection when a precise check is needed.");
        }
        // Settings come out in the dictionary's own enumeration order. The "mode" key is not
        // filtered, so for a waveform it appears again here as "Setting mode: …".
        foreach (var setting in settings)
        {
            // Only the key is tested, as a case-insensitive substring, so matches can be wider
            // than intended: "LutStrength", "outputDevice" and even "profile" (which contains
            // "file") are all left out. Values are written without checking.
            if (!setting.Key.Contains("path", StringComparison.OrdinalIgnoreCase) &&
                !setting.Key.Contains("file", StringComparison.OrdinalIgnoreCase) &&
                !setting.Key.Contains("lut", StringComparison.OrdinalIgnoreCase) &&
                !setting.Key.Contains("device", StringComparison.OrdinalIgnoreCase))
            {
                metadata.AppendLine($"Setting {setting.Key}: {setting.Value}");
            }
        }
    }
}

/*
 * Loads a JSON plan that describes website screenshots and rejects any plan that breaks its
 * limits. Parse deserializes the JSON with case-insensitive property names, then Validate checks
 * several things in turn: the fixed 1920 × 1080 canvas, the named sample inventory, and each
 * recipe. For each recipe it checks the ID and PNG filename, the timing, the panes placed in
 * canvas pixels, and the actions, callouts and crop given as fractions of a pane. Any failure
 * throws ArgumentException, naming the offending recipe or sample.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;
namespace BroadcastMonitor.Core;

public sealed class WebsiteCapturePlan
{
    public int Version { get; set; } = 1;
    public int Width { get; set; } = 1920;
    public int Height { get; set; } = 1080;
    public int Dpi { get; set; } = 96;
    public Dictionary<string, WebsiteCaptureSample> Samples { get; set; } = new();
    public List<WebsiteCaptureRecipe> Recipes { get; set; } = new();
    public static JsonSerializerOptions JsonOptions { get; } = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    public static WebsiteCapturePlan Parse(string json) {
        // A JSON null literal deserializes to null and is reported as a missing plan; Parse runs
        // Validate before returning, so it never hands back an unchecked plan.
        var plan = JsonSerializer.Deserialize<WebsiteCapturePlan>(json, JsonOptions) ?? throw new ArgumentException("Missing website capture plan.");
        plan.Validate();
        return plan;
    }
    public void Validate() {
        // Only these exact default values pass, so a plan with Width 1280 is rejected even if all
        // its panes would fit.
        if (Version != 1 || Width != 1920 || Height != 1080 || Dpi != 96) throw new ArgumentException("Version 1 website captures use a native 1920 × 1080 canvas at 96 DPI.");
        // A plan needs between 1 and 512 recipes; an empty sample dictionary passes here, but then
        // no pane can name a valid sample.
        if (Samples is null || Recipes is null || Recipes.Count == 0 || Recipes.Count > 512) throw new ArgumentException("Missing or oversized capture inventory.");
        // Each sample key must be a safe ID with a non-blank purpose, and its InputId must be one
        // of six prefixes, then a colon, then lowercase letters, digits or hyphens, such as
        // "fixture:bars".
        foreach (var (name, sample) in Samples) if (!SafeId(name) || sample is null || string.IsNullOrWhiteSpace(sample.Purpose) || !Regex.IsMatch(sample.InputId ?? "", "^(?:test|fixture|fixture-file|fixture-omt|tone-generator|crop):[a-z0-9-]+$")) throw new ArgumentException("Invalid bundled sample: " + name);
        // Both sets ignore case, so recipe IDs "Intro" and "intro", or two filenames that differ
        // only in case, count as duplicates.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in Recipes) {
            if (r is null || !SafeId(r.Id) || !ids.Add(r.Id!) || !Regex.IsMatch(r.Filename ?? "", "^BroadcastMonitor(?:Guide|Site)[A-Za-z0-9]+\\.png$") || !files.Add(r.Filename!)) throw new ArgumentException("Duplicate/invalid capture ID or PNG filename.");
            // SettleSeconds must be finite and within 0–30 (NaN fails IsFinite), and a recipe may
            // hold at most 24 actions.
            if (!double.IsFinite(r.SettleSeconds) || r.SettleSeconds < 0 || r.SettleSeconds > 30 || r.Actions is null || r.Actions.Count > 24) throw new ArgumentException("Invalid scene timing/actions: " + r.Id);
            if (r.Panes is null || r.Callouts is null || r.Callouts.Count > 8 || r.Panes.Count > 6) throw new ArgumentException("Invalid pane/callout inventory: " + r.Id);
            if (!r.Automated && string.IsNullOrWhiteSpace(r.Prerequisite)) throw new ArgumentException("Pending recipes need a prerequisite: " + r.Id);
            if (r.Scene is not null && !SafeId(r.Scene)) throw new ArgumentException("Invalid scene adapter: " + r.Id);
            // A scene adapter lets an automated recipe have no panes; without one, at least one
            // pane is required.
            if (r.Automated && r.Panes.Count == 0 && r.Scene is null) throw new ArgumentException("Automated recipe has no panes: " + r.Id);
            foreach (var p in r.Panes) {
                // Pane geometry is in canvas pixels, at least 320 × 200 and fully inside the
                // canvas; the long casts keep X + Width from overflowing int, so X 1600 with Width
                // 320 ends at 1920 and passes, while X 1601 fails.
                if (p is null || !SafeId(p.Scope) || !Samples.ContainsKey(p.Sample ?? "") || p.Settings is null || p.Width < 320 || p.Height < 200 || p.X < 0 || p.Y < 0 || (long)p.X + p.Width > Width || (long)p.Y + p.Height > Height) throw new ArgumentException("Invalid pane geometry or sample: " + r.Id);
                if (p.AudioSample is not null && !Samples.ContainsKey(p.AudioSample)) throw new ArgumentException("Unknown audio sample: " + r.Id);
                // A second sample is allowed only on a "comparison" pane and must exist in
                // Samples; FirstSourceTransform may only be null or "identity", and
                // SourceTransform only null, "warm-full" or "warm-half". Any SourceTransform
                // requires the second sample, or the main sample when there is none, to have
                // InputId "test:scene-practice-warm".
                if (p.SecondSample is not null && (!Samples.ContainsKey(p.SecondSample) || p.Scope != "comparison") || p.FirstSourceTransform is not (null or "identity") || p.SourceTransform is not (null or "warm-full" or "warm-half") || (p.SourceTransform is not null && Samples[p.SecondSample ?? p.Sample!].InputId != "test:scene-practice-warm")) throw new ArgumentException("Invalid capture comparison transform: " + r.Id);
            }
            // An action's Pane is an index into this recipe's Panes, and its rectangle is a
            // fraction of that pane, so X 0.5 with Width 0.6 is rejected because 1.1 > 1.
            foreach (var a in r.Actions) if (a is null || a.Pane < 0 || a.Pane >= r.Panes.Count || a.Kind is not ("region" or "freeze" or "grid-zoom" or "open-menu" or "inspect" or "scope-control" or "object-select" or "scope-region" or "click" or "select-row" or "audio-solo" or "metadata-history" or "lut-side-by-side") || !Unit(a.X) || !Unit(a.Y) || !Unit(a.Width) || !Unit(a.Height) || a.X + a.Width > 1 || a.Y + a.Height > 1) throw new ArgumentException("Invalid scene action: " + r.Id);
            // Every callout needs a safe element ID, a non-blank label of at most 100 characters,
            // and offsets no larger than the canvas size. Association callouts also need a number
            // from 1 to 9, a valid target pane with a non-empty target rectangle, a non-empty
            // rectangle of their own, and a non-empty SourceRegion, all within 0–1. Rectangle
            // callouts need non-zero width and height.
            foreach (var c in r.Callouts) if (c is null || c.Pane < 0 || c.Pane >= r.Panes.Count || c.Kind is not ("Arrow" or "Rectangle" or "Marker" or "Association") || !SafeId(c.Element) || !Unit(c.X) || !Unit(c.Y) || !Unit(c.Width) || !Unit(c.Height) || c.X + c.Width > 1 || c.Y + c.Height > 1 || !double.IsFinite(c.OffsetX) || !double.IsFinite(c.OffsetY) || Math.Abs(c.OffsetX) > Width || Math.Abs(c.OffsetY) > Height || string.IsNullOrWhiteSpace(c.Label) || c.Label.Length > 100 || c.AutomationName is { Length: > 80 } || (c.Kind == "Association" && (c.Number is < 1 or > 9 || c.TargetPane < 0 || c.TargetPane >= r.Panes.Count || !Unit(c.TargetX) || !Unit(c.TargetY) || !Unit(c.TargetWidth) || !Unit(c.TargetHeight) || c.TargetWidth <= 0 || c.TargetHeight <= 0 || c.TargetX + c.TargetWidth > 1 || c.TargetY + c.TargetHeight > 1 || c.Width <= 0 || c.Height <= 0 || c.SourceRegion is not { } source || !Unit(source.X) || !Unit(source.Y) || !Unit(source.Width) || !Unit(source.Height) || source.Width <= 0 || source.Height <= 0 || source.X + source.Width > 1 || source.Y + source.Height > 1)) || (c.Kind == "Rectangle" && (c.Width == 0 || c.Height == 0))) throw new ArgumentException("Invalid callout: " + r.Id);
            // The optional crop names a pane and a safe element ID, must have non-zero size inside
            // the pane's unit square, and must have a Padding of 0–64.
            if (r.Crop is { } crop && (crop.Pane < 0 || crop.Pane >= r.Panes.Count || !SafeId(crop.Element) || !Unit(crop.X) || !Unit(crop.Y) || !Unit(crop.Width) || !Unit(crop.Height) || crop.Width == 0 || crop.Height == 0 || crop.X + crop.Width > 1 || crop.Y + crop.Height > 1 || crop.Padding is < 0 or > 64)) throw new ArgumentException("Invalid focused capture region: " + r.Id);
        }
    }
    /// <summary>
    /// The value must start with a letter or digit, followed by letters, digits or hyphens, up to
    /// 80 characters in total; null is treated as empty and fails.
    /// </summary>
    static bool SafeId(string? value) => Regex.IsMatch(value ?? "", "^[A-Za-z0-9][A-Za-z0-9-]{0,79}$");
    /// <summary>
    /// NaN and infinities fail, while the bounds 0 and 1 are both allowed.
    /// </summary>
    static bool Unit(double value) => double.IsFinite(value) && value is >= 0 and <= 1;
}

public sealed class WebsiteCaptureSample
{
    public string? InputId { get; set; }
    public string? Purpose { get; set; }
}
public sealed class WebsiteCaptureRecipe
{
    public string? Id { get; set; }
    public string? Filename { get; set; }
    public string? Description { get; set; }
    public string? Scene { get; set; }
    public bool DocumentationFixture { get; set; }
    public double SettleSeconds { get; set; }
    public List<WebsiteCaptureAction> Actions { get; set; } = new();
    public List<string> Uses { get; set; } = new();
    public List<WebsiteCapturePane> Panes { get; set; } = new();
    public bool Automated { get; set; }
    public string? Prerequisite { get; set; }
    public List<WebsiteCaptureCallout> Callouts { get; set; } = new();
    public WebsiteCaptureRegion? Crop { get; set; }
}
public sealed class WebsiteCapturePane
{
    public string? Scope { get; set; }
    /// <summary>
    /// Key into the plan's Samples dictionary; it is required for every pane.
    /// </summary>
    public string? Sample { get; set; }
    public string? SecondSample { get; set; }
    public string? AudioSample { get; set; }
    public string? SourceTransform { get; set; }
    public string? FirstSourceTransform { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>
    /// Must be non-null to pass validation, but its keys and values are not checked.
    /// </summary>
    public Dictionary<string, string> Settings { get; set; } = new();
}

/*
 * Holds the settings objects for website capture overlays, capture regions and scripted actions,
 * plus the lookup tables used to normalize captured color. The settings classes are plain mutable
 * property bags with defaults. WebsiteCaptureTransforms bakes each table by passing a per-color
 * function and size 33 to CubeLut.Bake.
 */
using System.Numerics;

namespace BroadcastMonitor.Core;

/// <summary>Overlay on an independently captured website pane.</summary>
public sealed class WebsiteCaptureCallout
{
    public int Number { get; set; }
    /// <summary>Source pane containing the referenced element.</summary>
    public int TargetPane { get; set; }
    public double TargetX { get; set; }
    public double TargetY { get; set; }
    public double TargetWidth { get; set; }
    public double TargetHeight { get; set; }
    public WebsiteCaptureRegion? SourceRegion { get; set; }
    public int Pane { get; set; }
    public string Element { get; set; } = "ViewHost";
    public string? AutomationName { get; set; }
    public string Kind { get; set; } = "Arrow";
    public double X { get; set; } = .5;
    public double Y { get; set; } = .5;
    public double Width { get; set; }
    public double Height { get; set; }
    public double OffsetX { get; set; }
    public double OffsetY { get; set; } = 80;
    public string? Label { get; set; }
}

public sealed class WebsiteCaptureRegion
{
    public int Pane { get; set; }
    public string Element { get; set; } = "ViewHost";
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; } = 1;
    public double Height { get; set; } = 1;
    public int Padding { get; set; }
}

public sealed class WebsiteCaptureAction
{
    public string Kind { get; set; }
    public int Pane { get; set; }
    public string Control { get; set; }
    public string? Value { get; set; }
    public bool AfterSettle { get; set; }
    public bool BeforeReady { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
}

/// <summary>Compact color math used by bounded capture normalization.</summary>
public static class WebsiteCaptureTransforms
{
    public static CubeLut Identity() => CubeLut.Bake("MatchNeutralIdentity", 33, rgb => rgb);

    /// <summary>Remove a small, light warm cast.</summary>
    public static CubeLut WarmCorrection(bool halfStrength) => CubeLut.Bake(
        halfStrength ? "MatchWarmHalf" : "MatchWarmFull",
        33,
        rgb =>
        {
            // Red is left untouched while green and blue are raised in linear light by dividing by
            // .90 and .70, which removes a warm cast; at half strength the result is blended
            // halfway back to the input.
            Vector3 corrected = new(rgb.X, Correct(rgb.Y, .90), Correct(rgb.Z, .70));
            return halfStrength ? Vector3.Lerp(rgb, corrected, .5f) : corrected;
        });

    /// <summary>
    /// Decodes with the BT.709 transfer curve, divides by the gain, clamps to 0..1 and re-encodes;
    /// for example, blue .5 becomes about .26 linear, .37 after dividing by .70, and about .60
    /// encoded, or about .55 at half strength.
    /// </summary>
    private static float Correct(float encoded, double gain)
    {
        double value = encoded < .081 ? encoded / 4.5 : Math.Pow((encoded + .099) / 1.099, 1 / .45);
        value = Math.Clamp(value / gain, 0, 1);
        return (float)(value < .018 ? value * 4.5 : 1.099 * Math.Pow(value, .45) - .099);
    }
}

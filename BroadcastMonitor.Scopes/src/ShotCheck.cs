/*
 * Wraps a named evaluation delegate and adjusts its output by context. A temporal check on a
 * frozen frame returns an unavailable result without running the delegate. Otherwise face framing
 * is refined by subject segmentation when present, exposure and white-balance advice gains a
 * skin-sample note, and the result gets its location from ShotLocations.Attach.
 */
using System.Windows;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// A shot heuristic: its name, guide text and an evaluation of the shared
/// context. Results are attached to their location before being returned.
/// </summary>
internal sealed class ShotCheck : IShotCheck
{
    private readonly Func<ShotContext, ShotResult> evaluate;

    public ShotCheck(string name, string guide, Func<ShotContext, ShotResult> evaluate)
    {
        Name = name;
        Guide = guide;
        this.evaluate = evaluate;
    }

    public string Name { get; }
    public string Guide { get; }

    public ShotResult Evaluate(ShotContext context)
    {
        // This early return skips both the delegate and ShotLocations.Attach, so the result
        // carries no location.
        if (context.Frozen && ShotChecks.IsTemporal(Name))
        {
            return new ShotResult("—", "Unavailable on a frozen frame • resume video for temporal evidence",
                                  false, true);
        }
        var result = evaluate(context);
        // Matched by exact name string, so renaming the check turns this refinement off.
        if (Name == "Face framing" && context.Subject != null)
            result = context.Subject.Framing(result, context.Style, context.Mask,
                                             context.CameraRegion);
        if (context.Skin != null &&
            Name is "Shot exposure" or "White balance / tint")
        {
            // The with-expression copies the record, so its regions, lines and masks stay the
            // same.
            result = result with { Advice = result.Advice +
                $"\nSapiens2 exposed-skin samples: {context.Skin.Count} · inspect lighting / segmentation" };
        }
        return ShotLocations.Attach(Name, result, context);
    }
}

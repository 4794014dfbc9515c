using System.Windows;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// The per-frame outcome of one shot heuristic, possibly with regions, face
/// ellipses, lines and masks to draw. Geometry lists default to empty.
/// </summary>
internal sealed record ShotResult(
    string Icon,
    string Advice,
    bool Good = false,
    bool Unknown = false,
    string Announcement = null)
{
    /// <summary>
    /// Empty rather than null lists let overlay code enumerate every geometry kind without null
    /// checks.
    /// </summary>
    internal IReadOnlyList<Rect> Regions { get; init; } = [];
    internal IReadOnlyList<Rect> FaceEllipses { get; init; } = [];
    internal IReadOnlyList<ShotLine> Lines { get; init; } = [];
    internal IReadOnlyList<ShotMask> Masks { get; init; } = [];
    /// <summary>
    /// Left null unless set with an init accessor.
    /// </summary>
    internal string Location { get; init; }
}

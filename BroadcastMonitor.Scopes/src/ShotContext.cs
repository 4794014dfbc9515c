using BroadcastMonitor.Core;
using System.Windows;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Everything one overlay pass computes once and shares: the frame, detected
/// faces and guidance, roll, noise, style and quality, the temporal reading
/// plus spatial evidence, the graphics mask, subject segmentation, skin samples
/// and pose.
/// </summary>
internal sealed record ShotContext(
    VideoFrame Frame,
    FaceDetection[] Faces,
    FacesQuickGuidance Guidance,
    double? Roll,
    double? Noise,
    ShotStyle Style,
    ShotQuality Quality,
    ShotTemporalReading Temporal,
    bool FocusHunting,
    Rect? CameraRegion)
{
    /// <summary>
    /// Optional evidence defaults to empty so checks can read it without null checks.
    /// </summary>
    internal IReadOnlyList<ShotLine> RollLines { get; init; } = [];
    internal ShotSpatialEvidence Evidence { get; init; } = new();
    internal IReadOnlyList<ShotMask> FocusChanges { get; init; } = [];
    /// <summary>
    /// No default here, so this stays null unless initialised.
    /// </summary>
    internal ShotGraphicsMask Mask { get; init; }
    internal Rect NoiseRegion { get; init; }
    /// <summary>Subject segmentation; may be null.</summary>
    internal ShotSubjectSegmentation Subject { get; init; }
    /// <summary>Skin statistics; may be null.</summary>
    internal ShotSkinSamples Skin { get; init; }
    /// <summary>Person-versus-person connected objects.</summary>
    internal IReadOnlyList<ShotMask> SubjectSeparation { get; init; } = [];
    /// <summary>True when the frame is a frozen snapshot: temporal checks report unavailable.</summary>
    internal bool Frozen { get; init; } = Frame.IsAnalysisFrozen;
    /// <summary>Pose skeleton reading.</summary>
    internal ShotPoseReading Pose { get; init; }
}

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Exposed-skin evidence measured from the segmentation for the shot evaluator. Exposure holds the
/// sampled skin outside the exposure guide band, WithinGuide the samples inside it, Color the
/// samples whose hue is reliable; Distributions are per class, and Count is how many samples
/// belonged to a measured class.
/// </summary>
internal sealed record ShotSkinSamples(
    FaceMeasurements[] Distributions,
    ShotMask[] Exposure,
    ShotMask[] WithinGuide,
    ShotMask[] Color,
    int Count);

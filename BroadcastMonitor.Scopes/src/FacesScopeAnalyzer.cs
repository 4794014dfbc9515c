/*
 * Immutable records carry a detected face's box, landmarks and confidence, median-with-bounds
 * ranges, scene luminance figures and adjustment guidance.
 */
using System.Windows;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Optional members default to null, except AppearanceTrusted, which is true unless false is
/// passed.
/// </summary>
internal sealed record FaceDetection(
    Rect Bounds,
    Point EyeLeft,
    Point EyeRight,
    Point MouthLeft,
    Point MouthRight,
    double Confidence,
    Point? Nose = null,
    float[]? Embedding = null,
    FaceLandmarkGeometry? Geometry = null,
    bool AppearanceTrusted = true);
internal sealed record FaceRange(double Median, double Low, double High);
internal sealed record FacesSceneLuminance(
    FaceRange Exposure,
    double High99,
    double NearBlackPercent,
    double NearClipPercent,
    FaceRange? TemperatureCast = null);
/// <summary>
/// Omitting Temperature leaves it at FaceAdjustment.Waiting.
/// </summary>
internal sealed record FacesQuickGuidance(
    FaceAdjustment WhiteBalance,
    FaceAdjustment Exposure,
    FaceAdjustment Temperature = FaceAdjustment.Waiting);

/*
 * Holds two immutable records: measured exposure, hue and saturation ranges from sampled face
 * skin, and the low and high targets for those same three quantities.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BroadcastMonitor.Core;
using OpenCvSharp;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Optional parameters default to all regions, no fallback, no mesh guidance and null extras, so
/// callers may pass only three ranges and a sample count.
/// </summary>
internal sealed record FaceMeasurements(
    FaceRange Exposure,
    FaceRange Hue,
    FaceRange Saturation,
    int Samples,
    FaceSkinRegion SelectedRegions = FaceSkinRegion.All,
    bool ReferenceFallback = false,
    Color? MedianColor = null,
    FaceSampleGrowth? Growth = null,
    bool MeshGuided = false,
    FaceRange? ExposureNormalizedChroma = null)
{
    /// <summary>True when the forehead region is not among the selected regions.</summary>
    public bool ForeheadExcluded => (SelectedRegions & FaceSkinRegion.Forehead) == 0;
}

/// <summary>
/// Being a record, two instances with equal bounds compare equal.
/// </summary>
internal sealed record FacesTargets(
    double ExposureLow = 20, double ExposureHigh = 80,
    double HueLow = 10, double HueHigh = 45,
    double SaturationLow = 10, double SaturationHigh = 55);

namespace BroadcastMonitor.Core;

/// <summary>
/// Crop shows only the region, while Highlight marks it within the full frame.
/// </summary>
public enum AnalysisRegionDisplayMode { Crop, Highlight }

public enum AnalysisRegionShape { Rectangle, Ellipse }

/// <summary>Part of a source picture, in the pixel grid of the frame size it was drawn on, that the scopes analyse.</summary>
public sealed record AnalysisRegion(CropRectangle Bounds, int SourceWidth, int SourceHeight, AnalysisRegionDisplayMode DisplayMode);

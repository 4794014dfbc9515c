namespace BroadcastMonitor.Core;

/// <summary>
/// Crop shows only the region, while Highlight marks it within the full frame.
/// </summary>
public enum AnalysisRegionDisplayMode { Crop, Highlight }

public enum AnalysisRegionShape { Rectangle, Ellipse }

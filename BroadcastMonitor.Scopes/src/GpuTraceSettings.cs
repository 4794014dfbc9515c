/*
 * Bundles the options for one GPU-drawn scope trace into a single value type. The first eight
 * positional values must be supplied, and the rest have defaults, so callers name only the options
 * they change.
 */
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// As a record struct, it compares equal field by field, including the nullable nested settings.
/// Two instances built from the same options are therefore equal, and each nested settings type
/// decides its own equality.
/// </summary>
internal record struct GpuTraceSettings(
    bool Vector,
    bool LinearLight,
    bool Colored,
    bool Logarithmic,
    bool Brightness,
    bool FullResolution,
    double Magnification,
    int Intensity,
    bool Density = false,
    bool Histogram = false,
    int Persistence = 0,
    long HistoryEpoch = 0,
    int CanvasWidth = 0,
    double TraceWidth = 1,
    int CanvasOffsetX = 0,
    double VerticalPan = 0.0,
    int ChromaticityGamut = -1,
    double HorizontalPan = 0.0,
    bool ChannelPlot = false,
    int OutlineRadius = 0,
    bool SplitTones = false,
    int ShadowSplit = 33,
    int HighlightSplit = 67,
    int XChannel = -1,
    int YChannel = -1,
    bool QuadBalance = false,
    bool QuadChannelColors = false,
    bool QuadRotate45 = false,
    bool WhiteTrace = false,
    CropRectangle? Highlight = null,
    double CanvasScale = 1.0,
    GpuVolumeSettings? Volume = null,
    bool HueSaturation = false,
    bool ChannelLogX = false,
    bool ChannelLogY = false,
    VideoSampleMask? Mask = null,
    bool OpponentChroma = false,
    GpuPictureHistorySettings? PictureHistory = null,
    GpuTemporalHistorySettings? TemporalHistory = null,
    GpuVectorLayoutSettings? VectorLayout = null,
    int VectorTraceColor = -1,
    int TraceContrast = 0);

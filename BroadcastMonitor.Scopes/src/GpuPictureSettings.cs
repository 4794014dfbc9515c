/*
 * Groups one set of picture settings into an immutable value type: channel, display switches,
 * threshold pairs, hue and luma ranges, output size and overlay options. As a record struct, two
 * instances compare equal exactly when every field matches.
 */
namespace BroadcastMonitor.Scopes;

/// <summary>
/// Only the first nine values are required, so callers can set just channel, switches and
/// thresholds. Everything after BandUpper has a default: for example, Skin is null, OutputWidth and
/// OutputHeight are zero, and HueStart and HueEnd span 0 to 360.
/// </summary>
internal record struct GpuPictureSettings(
    VideoChannelView Channel,
    bool Grayscale,
    bool High,
    bool Low,
    bool Band,
    int HighThreshold,
    int LowThreshold,
    int BandLower,
    int BandUpper,
    bool Detail = false,
    int DetailStrength = 200,
    int DetailThreshold = 2,
    bool Comparison = false,
    bool ComparisonLuma = false,
    ComparisonCanvas Canvas = default,
    int OutputWidth = 0,
    int OutputHeight = 0,
    bool HueBand = false,
    int HueStart = 0,
    int HueEnd = 360,
    bool SaturationZebra = false,
    int SaturationThreshold = 5,
    bool FalseColorPreserveDetail = false,
    int LumaTargetLower = 40,
    int LumaTargetUpper = 60,
    int ToneInspection = 0,
    bool Invert = false,
    bool DisplayMonochrome = false,
    RgbChannels Channels = RgbChannels.None,
    bool GamutZebra = false,
    PictureSkinZebra Skin = null,
    bool Peaking = false,
    int PeakingColor = 0xFF0000,
    bool Transparent = false,
    bool BroadcastLimits = false);

/*
 * Names eleven curve kinds, each mapping one input axis to an output axis, and the parameters a
 * curve preview can show.
 */
namespace BroadcastMonitor.Core;

public enum LutCurveKind
{
    LumaVsLuma,
    HueVsHue,
    HueVsSaturation,
    HueVsLuma,
    LumaVsHue,
    LumaVsSaturation,
    SaturationVsSaturation,
    SaturationVsLuma,
    RedVsRed,
    GreenVsGreen,
    BlueVsBlue
}

public enum LutCurvePreviewParameter
{
    None,
    Hue,
    Saturation,
    Brightness
}

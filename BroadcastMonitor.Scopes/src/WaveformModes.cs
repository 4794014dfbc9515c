/*
 * Builds the set of waveform modes. Create instantiates the modes, taking the per-channel ones
 * from ComponentWaveformMode.Create keyed by channel, and CreateOrdered re-sorts them by Id into a
 * fixed order.
 */
namespace BroadcastMonitor.Scopes;

internal static class WaveformModes
{
    internal static IWaveformMode[] CreateOrdered()
    {
        // Ids must be unique, since ToDictionary throws on a duplicate; each call builds fresh
        // mode instances.
        var modes = Create().ToDictionary(mode => mode.Id);
        string[] identifiers =
        [
            "luma", "luma-color", "luminance", "luminance-color", "ycrcb", "rgb", "yrgb", "encoded-r", "encoded-g", "encoded-b",
            "linear-r", "linear-g", "linear-b", "cb", "cr", "chroma-magnitude", "hue", "hue-color",
            "hue-width", "saturation", "saturation-color", "hsl-saturation", "rgb-min", "rgb-max",
            "rgb-lightness", "rgb-chroma"
        ];
        // An identifier with no matching mode throws KeyNotFoundException, and any mode missing
        // from the list is left out of the result.
        return identifiers.Select(id => modes[id]).ToArray();
    }

    public static IWaveformMode[] Create()
    {
        // Cast throws if ComponentWaveformMode.Create yields any other type, and the lookups below
        // throw if a channel is missing.
        var componentModes = ComponentWaveformMode.Create().Cast<ComponentWaveformMode>()
            .ToDictionary(mode => mode.Channel);
        return
        [
            new LuminanceWaveformMode(), new ColorizedLuminanceWaveformMode(), new LumaWaveformMode(), new ColorizedLumaWaveformMode(),
            componentModes[PlotChannel.LinearR], componentModes[PlotChannel.LinearG], componentModes[PlotChannel.LinearB],
            componentModes[PlotChannel.R], componentModes[PlotChannel.G], componentModes[PlotChannel.B],
            new HueWaveformMode(), new ColorizedHueWaveformMode(), new HueWidthWaveformMode(),
            new SaturationWaveformMode(), new ColorizedSaturationWaveformMode(),
            componentModes[PlotChannel.HslSaturation],
            componentModes[PlotChannel.Cb], componentModes[PlotChannel.Cr], componentModes[PlotChannel.ChromaMagnitude],
            componentModes[PlotChannel.Minimum], componentModes[PlotChannel.Maximum],
            componentModes[PlotChannel.Midrange], componentModes[PlotChannel.Chroma],
            new YCrCbParadeWaveformMode(), new RgbParadeWaveformMode(), new YrgbParadeWaveformMode()
        ];
    }
}

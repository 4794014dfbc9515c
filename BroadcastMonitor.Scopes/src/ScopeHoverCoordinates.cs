/*
 * Converts normalized hover positions in scope views into lane indices, waveform levels and
 * formatted axis labels.
 */
namespace BroadcastMonitor.Scopes;

internal static class ScopeHoverCoordinates
{
    internal static (int Lane, double LaneX) Lane(double x, int count, bool tiled)
    {
        // For x=0.7, count 3, tiled: 2.1 gives lane 2 at 0.1; x=1 gives 3, which is clamped to
        // lane 2 at 1.0.
        double lanePosition = Math.Clamp(x, 0, 1) * (tiled ? count : 1);
        int lane = Math.Min((int)lanePosition, count - 1);
        return (tiled ? lane : 0, tiled ? lanePosition - lane : lanePosition);
    }

    internal static double WaveformLevel(double y, double zoom, double pan, bool logarithmic)
    {
        // y=0 is the top; with zoom 1 and pan 0, y=0.25 gives 0.75.
        double linear = 0.5 + pan + (0.5 - y) / zoom;
        // Maps 0 to 0 and 1 to 1 while stretching the low end.
        return logarithmic ? (Math.Pow(10, linear) - 1) / 9 : linear;
    }

    internal static string Level(IWaveformMode mode, double level)
    {
        if (mode is ComponentWaveformMode { Channel: PlotChannel.Cr or PlotChannel.Cb })
        {
            // Chroma levels are shown as signed offsets around 0.5.
            return (level - .5).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
        }

        return mode.Id is "hue" or "hue-color" or "hue-width"
            ? (level * 360).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "°"
            : (level * 100).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "%";
    }

    internal static string Axis(PlotChannel channel, double value) => channel switch
    {
        PlotChannel.H => (value * 360).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "°",
        PlotChannel.Cr or PlotChannel.Cb => (value - .5).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
        _ => (value * 100).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "%"
    };
}

/*
 * Holds four double channel values and reports whether all are finite.
 */
namespace BroadcastMonitor.Core;

public readonly record struct SignalRgba(double Red, double Green, double Blue, double Alpha)
{
    public bool IsFinite => double.IsFinite(Red) && double.IsFinite(Green) && double.IsFinite(Blue) && double.IsFinite(Alpha);
}

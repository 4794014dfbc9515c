/*
 * Projects an RGB sample onto a unit square centred at 0.5, each quadrant using two inputs with a
 * gain of 0.4.
 */
namespace BroadcastMonitor.Core;

/// <summary>Maps per-quadrant RGB evidence onto the impossible-color-free Quad Balance axes.</summary>
public static class QuadBalanceSignal
{
    public static (double X, double Y) Project(int quadrant, SignalRgba rgb, double luma, bool rotate45)
    {
        (double x, double y) = quadrant switch
        {
            0 => (0.5 + rgb.Blue * 0.4, 0.5 - rgb.Green * 0.4),
            1 => (0.5 + rgb.Blue * 0.4, 0.5 + rgb.Red * 0.4),
            2 => (0.5 - rgb.Green * 0.4, 0.5 + rgb.Red * 0.4),
            3 => (0.5 - rgb.Green * 0.4, 0.5 - luma * 0.4),
            _ => throw new ArgumentOutOfRangeException(nameof(quadrant)),
        };
        if (!rotate45) return (x, y);
        // Rotates 45 degrees about the centre and shrinks by 1/√2, so (0.9, 0.5) becomes (0.7,
        // 0.3).
        return (0.5 + (x + y - 1) * 0.5, 0.5 + (y - x) * 0.5);
    }
}

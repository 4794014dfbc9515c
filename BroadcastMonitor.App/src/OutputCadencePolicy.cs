/*
 * Measures the captured-frame rate in windows of at least two seconds, after a two-second warm-up.
 * ReuseSourceImages latches once three consecutive windows fall below 75% of the target.
 */
namespace BroadcastMonitor.App;

internal sealed class OutputCadencePolicy(double framesPerSecond)
{
    private double windowStarted;
    private int frames, slowWindows;
    internal bool ReuseSourceImages { get; private set; }
    internal bool Observe(double seconds, bool captured)
    {
        if (ReuseSourceImages) return false;
        if (seconds < 2) { windowStarted = 2; return false; }
        if (captured) frames++;
        var elapsed = seconds - windowStarted;
        if (elapsed < 2) return false;
        // At 30 fps, 40 frames in 2 s give 20, below 22.5.
        slowWindows = frames / elapsed < framesPerSecond * .75 ? slowWindows + 1 : 0;
        frames = 0; windowStarted = seconds;
        if (slowWindows < 3) return false;
        ReuseSourceImages = true; return true;
    }
}

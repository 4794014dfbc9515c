/*
 * Moves a viewport's centre and zoom toward a target, using a critically damped spring on each
 * axis. Aim sets the target, Advance steps the motion by elapsed time, and Reset snaps both ends
 * together with zero velocity. Zoom is animated through its reciprocal, the visible fraction of
 * the picture, and is kept between 1 and 16 with the view inside the picture.
 */
namespace BroadcastMonitor.Scopes;

internal sealed class PictureCameraMotion
{
    private double velocityX, velocityY, velocitySize;

    internal PictureViewport Current { get; private set; }
    internal PictureViewport Target { get; private set; }
    /// <summary>
    /// Counts as settled only when position, view size and the summed speed are all within tiny
    /// thresholds.
    /// </summary>
    internal bool Settled => Math.Abs(Current.CenterX - Target.CenterX) < 0.0001
        && Math.Abs(Current.CenterY - Target.CenterY) < 0.0001
        && Math.Abs(1d / Current.Zoom - 1d / Target.Zoom) < 0.0001
        && Math.Abs(velocityX) + Math.Abs(velocityY) + Math.Abs(velocitySize) < 0.001;

    internal void Reset(PictureViewport viewport)
    {
        Current = Target = viewport;
        velocityX = velocityY = velocitySize = 0d;
    }

    internal void Aim(PictureViewport target)
        => Target = target;

    internal PictureViewport Advance(double seconds)
    {
        // Negative times count as 0, and a long pause advances at most 100 ms.
        seconds = Math.Clamp(seconds, 0d, 0.1);
        double x = Step(Current.CenterX, Target.CenterX, ref velocityX, seconds);
        double y = Step(Current.CenterY, Target.CenterY, ref velocityY, seconds);
        double inverseZoom = Step(1d / Current.Zoom, 1d / Target.Zoom, ref velocitySize, seconds);
        // The view size is clamped to 1/16..1, which keeps zoom between 1 and 16.
        double zoom = Math.Clamp(inverseZoom, 0.0625, 1d);
        double margin = zoom / 2d;
        // The margin keeps the view inside the picture. A view size of 0.25 lets the centre range
        // only over 0.125..0.875.
        Current = new PictureViewport(1d / zoom, Math.Clamp(x, margin, 1d - margin), Math.Clamp(y, margin, 1d - margin));
        // Once settled, this snaps exactly onto Target and clears velocities, so tiny residues
        // stop accumulating.
        if (Settled)
            Reset(Target);
        return Current;
    }

    /// <summary>
    /// Applies the exact critically damped solution with rate 10: offset (x0 + (v0 +
    /// 10·x0)·t)·e^(−10t), and velocity (v0 − 10·(v0 + 10·x0)·t)·e^(−10t).
    /// </summary>
    private static double Step(double current, double target, ref double velocity, double seconds)
    {
        double offset = current - target;
        double decay = Math.Exp(-10 * seconds);
        double oldVelocity = velocity;
        double result = target + (offset + (oldVelocity + 10 * offset) * seconds) * decay;
        velocity = (oldVelocity - 10 * (oldVelocity + 10 * offset) * seconds) * decay;
        // A positive product means the result has passed the target in the direction of travel.
        // Going from 0.2 toward 0.5, a result of 0.6 gives 0.3 × 0.1 > 0, so it is pinned to the
        // target and stopped, which prevents overshoot.
        if ((target - current) * (result - target) > 0)
        {
            result = target;
            velocity = 0;
        }
        return result;
    }
}

/*
 * Measures global image motion and short-term instability (exposure, colour cast, flicker,
 * horizontal banding) across consecutive video frames. Observe compares each new grayscale and BGR
 * frame with the stored previous pair. It clears its history on a scene cut or a timing
 * discontinuity, fits a translation-plus-scale model to tracked features, and appends one Sample
 * per frame to a queue capped at 12, plus a one-second window of motion steps. Reading and
 * MotionReading then summarise that state into a ShotTemporalReading; Reading needs six samples
 * and otherwise falls back to MotionReading. Reset, also used by Dispose, frees the stored frames
 * and clears every queue.
 */
using OpenCvSharp;
using Point = System.Windows.Point;
using Vector = System.Windows.Vector;

namespace BroadcastMonitor.Scopes;

internal sealed class ShotTemporal : IDisposable
{
    /// <summary>
    /// One frame's measurements: Mean is the masked gray level scaled to 0–100, and Cast is blue
    /// minus red over 255. Shake and Speed are null when no motion was fitted, and Bands is null
    /// when the mask excludes more than 1% of pixels. Each tile array holds 16×9 = 144 entries in
    /// row-major order.
    /// </summary>
    private sealed record Sample(
        double Mean,
        double Cast,
        double? Shake,
        double? Speed,
        bool? Bands,
        double[] TileMeans,
        double[] TileCasts,
        bool[] ValidTiles,
        byte[] BandRows,
        ShotLine[] Motion);

    /// <summary>
    /// Owned clones of the last frame, replaced at the end of every Observe; previousColor is
    /// always set together with previous, which is why it is dereferenced with ! below.
    /// </summary>
    private Mat? previous;
    private Mat? previousColor;
    private TimeSpan lastTime;
    private int width;
    private int height;
    private long lastSequence = -1;
    /// <summary>
    /// Last frame's centre motion and zoom term, both scaled to a 0.1 s step; null means there is
    /// nothing to compare against, so the next shake stays null.
    /// </summary>
    private Point2f? lastMotion;
    private double lastZoom;
    private readonly Queue<Sample> samples = new();
    private readonly Queue<ShotMotionStep> motionWindow = new();
    /// <summary>
    /// Describes only the most recent Observe call.
    /// </summary>
    internal bool SceneChanged { get; private set; }
    internal int Samples => samples.Count;

    internal void Reset()
    {
        previous?.Dispose();
        previous = null;
        previousColor?.Dispose();
        previousColor = null;
        samples.Clear();
        motionWindow.Clear();
        lastMotion = null;
        lastSequence = -1;
        SceneChanged = false;
    }

    internal void Observe(Mat gray, Mat bgr, TimeSpan time, long sequence, int sourceWidth, int sourceHeight, ShotGraphicsMask? graphics = null)
    {
        SceneChanged = false;
        double? shake = null;
        double? speed = null;
        var motion = Array.Empty<ShotLine>();
        Vector? motionPixels = null;
        double zoom = 0;
        // Pixels outside the graphics mask are zero; without a mask every pixel counts.
        using var included = graphics?.CreateIncluded(gray.Width, gray.Height)
            ?? new Mat(gray.Rows, gray.Cols, MatType.CV_8UC1, Scalar.All(255));
        var meanLevel = Cv2.Mean(gray, included).Val0;
        if (previous is not null)
        {
            using var difference = new Mat();
            // Adds (previous mean − current mean) to every pixel so a uniform brightness shift
            // does not count as change, e.g. previous 120 and current 100 adds 20.
            gray.ConvertTo(difference, MatType.CV_32F, 1, Cv2.Mean(previous, included).Val0 - meanLevel);
            using var previousAdjusted = new Mat();
            previous.ConvertTo(previousAdjusted, MatType.CV_32F);
            Cv2.Absdiff(difference, previousAdjusted, difference);
            using var colorDifference = new Mat();
            using var previousColorAdjusted = new Mat();
            // The same gray-level offset is added to all three colour channels.
            bgr.ConvertTo(colorDifference, MatType.CV_32F, 1, Cv2.Mean(previous, included).Val0 - meanLevel);
            previousColor!.ConvertTo(previousColorAdjusted, MatType.CV_32F);
            Cv2.Absdiff(colorDifference, previousColorAdjusted, colorDifference);
            var changedColor = Cv2.Mean(colorDifference, included);
            // Cut when the compensated gray difference averages above 18% of 255, the summed
            // channel difference above 18% of 765, or the raw mean level jumps by more than 100.
            SceneChanged = Cv2.Mean(difference, included).Val0 / 255 > 0.18
                || (changedColor.Val0 + changedColor.Val1 + changedColor.Val2) / 765 > 0.18
                || Math.Abs(Cv2.Mean(previous, included).Val0 - meanLevel) > 100;
            // Rejects backward or repeated timestamps, gaps over 0.4 s, non-increasing sequence
            // numbers and source size changes; this also guarantees a positive interval for the
            // division below.
            var discontinuity = time <= lastTime || time - lastTime > TimeSpan.FromSeconds(0.4)
                || sequence <= lastSequence || width != sourceWidth || height != sourceHeight;
            if (SceneChanged || discontinuity)
            {
                // History restarts, but the current frame is still recorded as the first new
                // sample.
                samples.Clear();
                motionWindow.Clear();
                lastMotion = null;
            }
            else
            {
                // Up to 80 corners on the previous frame inside the mask, at least 8 px apart.
                var points = Cv2.GoodFeaturesToTrack(previous, 80, 0.03, 8, included, 3, false, 0.04);
                if (points.Length >= 12)
                {
                    var next = Array.Empty<Point2f>();
                    // Pyramidal Lucas–Kanade with a 15×15 window and two pyramid levels, stopping
                    // after 20 iterations or at 0.03 epsilon.
                    Cv2.CalcOpticalFlowPyrLK(previous, gray, points, ref next, out var status, out var errors,
                        new Size(15, 15), 2, new TermCriteria(CriteriaTypes.Count | CriteriaTypes.Eps, 20, 0.03));
                    // Keeps tracks that were found, have error under 20, land inside the frame
                    // and, with a mask, land on an included pixel.
                    var indices = Enumerable.Range(0, points.Length).Where(i => status[i] != 0 && errors[i] < 20
                            && next[i].X >= 0 && next[i].X < gray.Width && next[i].Y >= 0 && next[i].Y < gray.Height
                            && (graphics is null || graphics.Includes(next[i].X, next[i].Y, gray.Width, gray.Height)))
                        .ToArray();
                    var from = indices.Select(i => points[i]).ToArray();
                    var to = indices.Select(i => next[i]).ToArray();
                    if (TryGlobalMotion(from, to, out var motionX, out var motionY, out var motionScale, out var inliers))
                    {
                        // Up to 40 inlier arrows, with coordinates divided by frame size so they
                        // lie in 0–1.
                        motion = Enumerable.Range(0, from.Length)
                            .Where(i => inliers[i]).Take(40)
                            .Select(i => new ShotLine(
                                new Point(from[i].X / gray.Width, from[i].Y / gray.Height), new Point(to[i].X / gray.Width, to[i].Y / gray.Height), true, false, false))
                            .ToArray();
                        // Displacement of the frame centre under to = s·from + t. With width 640,
                        // s = 1.01 and tx = −3.2, deltaX = −3.2 + 0.01·320 = 0, so a pure zoom
                        // about the centre gives no pan.
                        var deltaX = motionX + (motionScale - 1) * gray.Width / 2;
                        var deltaY = motionY + (motionScale - 1) * gray.Height / 2;
                        // Negated and expressed as a fraction of the scaled frame size; a scale of
                        // 1.25 gives zoom −0.2.
                        motionPixels = new Vector(-deltaX / (motionScale * gray.Width), -deltaY / (motionScale * gray.Height));
                        zoom = 1 / motionScale - 1;
                        // Normalises to a 0.1 s step so speed does not depend on frame rate; 40 ms
                        // between frames gives a factor of 2.5.
                        var localSeconds = 0.1 / (time - lastTime).TotalSeconds;
                        deltaX *= localSeconds;
                        deltaY *= localSeconds;
                        // The zoom contributes the half-diagonal (corner) displacement, using the
                        // same 0.1 s scaling.
                        var deltaZoom = (motionScale - 1) * Math.Sqrt(gray.Width * gray.Width + gray.Height * gray.Height) / 2 * localSeconds;
                        speed = Math.Sqrt(deltaX * deltaX + deltaY * deltaY + deltaZoom * deltaZoom);
                        // Shake is the change in this per-step motion vector between consecutive
                        // frames.
                        if (lastMotion is not null)
                            shake = Math.Sqrt(Math.Pow(deltaX - lastMotion.Value.X, 2) + Math.Pow(deltaY - lastMotion.Value.Y, 2)
                                + Math.Pow(deltaZoom - lastZoom, 2));
                        lastMotion = new Point2f((float)deltaX, (float)deltaY);
                        lastZoom = deltaZoom;
                    }
                    else lastMotion = null;
                }
                else lastMotion = null;
            }
        }
        if (motionPixels is not null)
        {
            // lastTime still holds the previous frame's time here, so each step spans the interval
            // between the two frames.
            motionWindow.Enqueue(new ShotMotionStep(lastTime, time, motionPixels.Value, zoom));
            // Drops steps that ended a second or more ago and caps the window at 128 entries.
            while (motionWindow.Count > 0 && (motionWindow.Peek().End <= time - TimeSpan.FromSeconds(1) || motionWindow.Count > 128))
                motionWindow.Dequeue();
        }
        else motionWindow.Clear();
        var mean = Cv2.Mean(bgr, included);
        var tileMeans = new double[16 * 9];
        var tileCasts = new double[tileMeans.Length];
        var validTiles = new bool[tileMeans.Length];
        for (var y = 0; y < 9; y++)
            for (var x = 0; x < 16; x++)
            {
                // Integer division lets the tiles cover the frame exactly; width 1000 gives x
                // ranges 0–62 and 62–125.
                var x0 = x * gray.Width / 16;
                var x1 = (x + 1) * gray.Width / 16;
                var y0 = y * gray.Height / 9;
                var y1 = (y + 1) * gray.Height / 9;
                using var tileIncluded = new Mat(included, new Rect(x0, y0, x1 - x0, y1 - y0));
                using var tile = new Mat(gray, new Rect(x0, y0, x1 - x0, y1 - y0));
                using var tileColor = new Mat(bgr, new Rect(x0, y0, x1 - x0, y1 - y0));
                var index = y * 16 + x;
                // A tile counts only if at least half of its pixels are included.
                validTiles[index] = Cv2.CountNonZero(tileIncluded) >= tileIncluded.Total() * 0.5;
                tileMeans[index] = Cv2.Mean(tile, tileIncluded).Val0 / 255 * 100;
                var colorMean = Cv2.Mean(tileColor, tileIncluded);
                // Blue minus red (BGR channels 0 and 2) over 255, in −1..1.
                tileCasts[index] = (colorMean.Val0 - colorMean.Val2) / 255;
            }
        var bands = HasBands(gray, included, out var selected);
        samples.Enqueue(new Sample(meanLevel / 255 * 100, (mean.Val0 - mean.Val2) / 255, shake, speed, bands,
            tileMeans, tileCasts, validTiles, selected, motion));
        // Keeps the 12 most recent samples.
        while (samples.Count > 12)
            samples.Dequeue();
        previous?.Dispose();
        // Stored as clones, so the kept frames do not share data with the caller's Mats.
        previous = gray.Clone();
        previousColor?.Dispose();
        previousColor = bgr.Clone();
        lastTime = time;
        lastSequence = sequence;
        width = sourceWidth;
        height = sourceHeight;
    }

    /// <summary>
    /// For each current arrow, traces the last second of window motion at the arrow's end and
    /// shifts the path so it finishes on that end. It flags the last segment that has real length,
    /// and relies on lastTime being the newest frame's time.
    /// </summary>
    private ShotLine[] WindowArrows(ShotLine[] current)
    {
        var window = motionWindow.ToArray();
        var lines = new List<ShotLine>();
        foreach (var arrow in current)
            if (TryWindowPath(window, lastTime, out var path, arrow.End))
            {
                var boundary = path.Length - 1;
                // Steps back past trailing segments shorter than 1e-6 so the flag falls on a
                // visible segment.
                while (boundary > 0 && (path[boundary] - path[boundary - 1]).Length < 0.000001)
                    boundary--;
                var origin = arrow.End - path[^1];
                for (var i = 1; i < path.Length; i++)
                    lines.Add(new ShotLine(origin + path[i - 1], origin + path[i], i == boundary, true, false));
            }
        return lines.ToArray();
    }

    /// <summary>
    /// Sums the steps that overlap the last second into a cumulative path starting at zero,
    /// weighting partly covered steps by their covered fraction. It fails on a gap between steps, a
    /// step with non-positive length, a step starting at or after now, or coverage that never
    /// reaches now.
    /// </summary>
    internal static bool TryWindowPath(IReadOnlyList<ShotMotionStep> steps, TimeSpan now, out Vector[] path,
        Point? anchor = default)
    {
        var begin = now - TimeSpan.FromSeconds(1);
        TimeSpan? latest = null;
        var points = new List<Vector> { default };
        path = [];
        foreach (var step in steps)
        {
            if (step.End <= begin)
                continue;
            if (latest is not null && step.Start > latest.Value || step.End <= step.Start || step.Start >= now)
                return false;
            var start = step.Start < begin ? begin : step.Start;
            var end = step.End > now ? now : step.End;
            // With now 2.0 s the window starts at 1.0 s; a step from 0.96 to 1.04 s is clipped to
            // 1.0–1.04, giving 0.04/0.08 = 0.5.
            var duration = (end - start).TotalSeconds / (step.End - step.Start).TotalSeconds;
            var pivot = anchor ?? new Point(0.5, 0.5);
            // Zoom moves a point in proportion to its offset from the frame centre, so the
            // anchor's offset scales the zoom term.
            var center = pivot - new Point(0.5, 0.5);
            points.Add(points[^1] + (step.Delta + center * step.Zoom) * duration);
            latest = end;
            if (latest.Value >= now)
            {
                path = [.. points];
                return true;
            }
        }
        // Reached when the steps end before now, including an empty list.
        return false;
    }

    /// <summary>
    /// Motion-only summary: on an empty queue everything is null with count 0; otherwise shake is
    /// the largest recorded value.
    /// </summary>
    internal ShotTemporalReading MotionReading()
    {
        var current = samples.ToArray();
        if (current.Length == 0)
            return new(null, null, null, null, null, 0);
        var shakes = current
            .Where(value => value.Shake is not null)
            .Select(value => value.Shake!.Value)
            .ToArray();
        double? shake = shakes.Length == 0 ? null : shakes.Max();
        return new(shake, null, null, null, null, current.Length)
        {
            Motion = WindowArrows(current[^1].Motion),
            MotionSpeed = current.Max(value => value.Speed),
        };
    }

    internal ShotTemporalReading Reading()
    {
        var current = samples.ToArray();
        if (current.Length < 6)
            return MotionReading();
        var shakes = current
            .Where(v => v.Shake is not null)
            .Select(v => v.Shake!.Value)
            .ToArray();
        var speeds = current
            .Where(v => v.Speed is not null)
            .Select(v => v.Speed!.Value)
            .ToArray();
        // Exposure, colour and flicker are reported only when at least three shake and speed
        // values exist, with shake under 1.5 and speed under 0.8.
        var stable = shakes.Length >= 3 && shakes.Max() < 1.5
            && speeds.Length >= 3 && speeds.Max() < 0.8;
        var meanRange = current.Max(v => v.Mean) - current.Min(v => v.Mean);
        var reversals = 0;
        var direction = 0.0;
        // Counts sign flips between steps of at least 1.5 points; means 50, 52, 50, 52, 50 give
        // three reversals.
        for (var i = 1; i < current.Length; i++)
        {
            var step = current[i].Mean - current[i - 1].Mean;
            if (Math.Abs(step) >= 1.5)
            {
                if (direction * step < 0)
                    reversals++;
                direction = step;
            }
        }
        double? shake = shakes.Length == 0 ? null : shakes.Max();
        double? exposure = stable ? meanRange : null;
        double? color = stable ? current.Max(v => v.Cast) - current.Min(v => v.Cast) : null;
        bool? flicker = stable ? meanRange > 4 && reversals >= 3 : null;
        // Needs six samples with a band result and true in at least 75% of all samples, e.g. 9 of
        // 12.
        bool? banding = current.Count(v => v.Bands is not null) < 6
            ? null
            : current.Count(v => v.Bands == true) >= current.Length * 0.75;
        return new(shake, exposure, color, flicker, banding, current.Length)
        {
            Motion = WindowArrows(current[^1].Motion),
            MotionSpeed = current.Max(v => v.Speed),
            ExposureMask = stable ? Variation(current, 0) : null,
            ColorMask = stable ? Variation(current, 1) : null,
            FlickerMask = stable ? Variation(current, 2) : null,
            BandMask = PersistentBands(current),
        };
    }

    /// <summary>
    /// Returns null when more than 1% of the frame is masked out. Otherwise it averages each row
    /// over the full width and marks rows differing by at least 6 gray levels from the mean of the
    /// rows three above and below. Six sign reversals among the marked rows count as banding.
    /// </summary>
    private static bool? HasBands(Mat gray, Mat included, out byte[] selected)
    {
        selected = new byte[gray.Rows];
        if (Cv2.CountNonZero(included) < included.Total() * 0.99)
            return null;
        var values = new double[gray.Rows];
        using var reduced = new Mat();
        Cv2.Reduce(gray, reduced, ReduceDimension.Column, ReduceTypes.Avg, MatType.CV_32F);
        for (var y = 0; y < values.Length; y++)
            values[y] = reduced.At<float>(y);
        var transitions = 0;
        var direction = 0.0;
        for (var y = 3; y < values.Length - 3; y++)
        {
            var delta = values[y] - (values[y - 3] + values[y + 3]) / 2;
            if (Math.Abs(delta) >= 6)
            {
                selected[y] = 255;
                if (direction * delta < 0)
                    transitions++;
                direction = delta;
            }
        }
        return transitions >= 6;
    }

    /// <summary>
    /// Builds a 16×9 tile mask over the unit square. Kind 0 marks mean ranges over 8, kind 1 cast
    /// ranges over 0.04, and kind 2 mean ranges over 4 with at least three reversals of 1.5-point
    /// steps. A tile invalid in any sample is skipped.
    /// </summary>
    private static ShotMask? Variation(Sample[] values, int kind)
    {
        var builder = new ShotMaskBuilder(new System.Windows.Rect(0, 0, 1, 1), 16, 9);
        for (var tile = 0; tile < 16 * 9; tile++)
        {
            var minimum = double.PositiveInfinity;
            var maximum = double.NegativeInfinity;
            var previous = 0.0;
            var direction = 0.0;
            var reversals = 0;
            var first = true;
            var stable = true;
            foreach (var value in values)
            {
                if (!value.ValidTiles[tile])
                {
                    stable = false;
                    break;
                }
                var current = kind == 1 ? value.TileCasts[tile] : value.TileMeans[tile];
                minimum = Math.Min(minimum, current);
                maximum = Math.Max(maximum, current);
                if (kind == 2 && !first)
                {
                    var step = current - previous;
                    if (Math.Abs(step) >= 1.5)
                    {
                        if (step * direction < 0)
                            reversals++;
                        direction = step;
                    }
                }
                previous = current;
                first = false;
            }
            if (stable && maximum - minimum > (kind == 1 ? 0.04 : kind == 2 ? 4 : 8)
                && (kind != 2 || reversals >= 3))
                builder.Set(tile % 16, tile / 16);
        }
        return builder.Build();
    }

    /// <summary>
    /// Uses the same gate as the banding flag, then marks rows flagged in at least 75% of samples,
    /// taking the row count from the first sample.
    /// </summary>
    private static ShotMask? PersistentBands(Sample[] values)
    {
        if (values.Count(value => value.Bands == true) < values.Length * 0.75
            || values.Count(value => value.Bands is not null) < 6)
            return null;
        var height = values[0].BandRows.Length;
        var builder = new ShotMaskBuilder(new System.Windows.Rect(0, 0, 1, 1), 1, height);
        for (var y = 0; y < height; y++)
            if (values.Count(value => value.BandRows[y] != 0) >= values.Length * 0.75)
                builder.Set(0, y);
        return builder.Build();
    }

    /// <summary>
    /// Leaves the instance in its reset state.
    /// </summary>
    public void Dispose() => Reset();

    /// <summary>
    /// Robustly fits to = s·from + (tx, ty). Candidate models are scored by how many points have an
    /// L1 residual under 1.5, with ties going to the lower total residual. The best candidate is
    /// then refined by least squares on its consensus set.
    /// </summary>
    internal static bool TryGlobalMotion(Point2f[] from, Point2f[] to,
        out double tx, out double ty, out double scale, out bool[] inliers)
    {
        tx = ty = 0;
        scale = 1;
        inliers = new bool[from.Length];
        if (from.Length < 12 || from.Length != to.Length)
            return false;
        int bestCount = 0;
        double bestError = double.PositiveInfinity;
        double bestX = 0, bestY = 0, bestScale = 1;

        void Consider(double s, double x, double y)
        {
            // Candidate scales outside 0.7–1.4, or non-finite ones, are ignored.
            if (!double.IsFinite(s) || s < 0.7 || s > 1.4)
                return;
            var count = 0;
            var error = 0.0;
            for (var i = 0; i < from.Length; i++)
            {
                var residual = Math.Abs(to[i].X - from[i].X * s - x)
                    + Math.Abs(to[i].Y - from[i].Y * s - y);
                if (residual < 1.5)
                {
                    count++;
                    error += residual;
                }
            }
            if (count < bestCount || (count == bestCount && error >= bestError))
                return;
            bestCount = count;
            bestError = error;
            bestX = x;
            bestY = y;
            bestScale = s;
        }

        var xs = from.Select((p, i) => (double)to[i].X - p.X).Order().ToArray();
        var ys = from.Select((p, i) => (double)to[i].Y - p.Y).Order().ToArray();
        // Seeds with a pure translation at the median displacement, taking the upper middle when
        // the count is even.
        Consider(1, xs[xs.Length / 2], ys[ys.Length / 2]);
        for (var i = 0; i < from.Length; i++)
            for (var j = i + 1; j < from.Length; j++)
            {
                var ox = from[j].X - from[i].X;
                var oy = from[j].Y - from[i].Y;
                var spread = ox * ox + oy * oy;
                if (spread < 16 * 16)
                    continue;
                // Projects pair displacement onto pair offset: from (0,0) and (20,0) mapping to
                // (5,5) and (27,5) gives s = 20·22/400 = 1.1 and translation (5, 5).
                var s = (ox * (to[j].X - to[i].X) + oy * (to[j].Y - to[i].Y)) / spread;
                Consider(s, to[i].X - from[i].X * s, to[i].Y - from[i].Y * s);
            }
        // With 30 tracks, at least 18 must agree.
        if (bestCount < Math.Max(12, from.Length * 0.6))
            return false;

        var consensus = Enumerable.Range(0, from.Length)
            .Where(i => Math.Abs(to[i].X - from[i].X * bestScale - bestX)
                + Math.Abs(to[i].Y - from[i].Y * bestScale - bestY) < 1.5)
            .ToArray();
        var fx = consensus.Average(i => from[i].X);
        var fy = consensus.Average(i => from[i].Y);
        var tx2 = consensus.Average(i => to[i].X);
        var ty2 = consensus.Average(i => to[i].Y);
        double numerator = 0, denominator = 0;
        foreach (var i in consensus)
        {
            var x = from[i].X - fx;
            var y = from[i].Y - fy;
            numerator += x * (to[i].X - tx2) + y * (to[i].Y - ty2);
            denominator += x * x + y * y;
        }
        // Rejects consensus sets whose mean squared distance from the centroid is under 64 (RMS
        // spread below 8 px), since the scale would be poorly determined.
        if (denominator / consensus.Length < 64)
            return false;
        // Least-squares scale about the centroids, with translation mapping the source centroid
        // onto the target centroid.
        scale = numerator / denominator;
        tx = tx2 - scale * fx;
        ty = ty2 - scale * fy;
        if (!double.IsFinite(scale) || scale < 0.7 || scale > 1.4)
            return false;
        var count = 0;
        for (var i = 0; i < from.Length; i++)
        {
            inliers[i] = Math.Abs(to[i].X - from[i].X * scale - tx) + Math.Abs(to[i].Y - from[i].Y * scale - ty) < 1.5;
            if (inliers[i]) count++;
        }
        // The refined model must again fit at least max(12, 60%) of the points.
        return count >= Math.Max(12, from.Length * 0.6);
    }
}

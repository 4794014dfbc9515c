/*
 * Resamples a level history of seconds-and-dB points onto whole seconds. It averages in linear
 * power with a triangular kernel reaching 2 s either way, and keeps the first and last original
 * points as endpoints.
 */
using System.Windows;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal static class AudioHistoryResampler
{
    public static Point[] Resample(ReadOnlySpan<Point> samples)
    {
        if (samples.Length < 2) return samples.ToArray();
        double windowSeconds = 2;
        int first = (int)Math.Ceiling(samples[0].X), last = (int)Math.Floor(samples[^1].X);
        // With no whole second in range, a single point averages the X values and the powers.
        if (last < first)
        {
            double x = 0, power = 0;
            foreach (Point point in samples) { x += point.X; power += Math.Pow(10, point.Y / 10); }
            return [new(x / samples.Length, AudioHistoryRmsAccumulator.PowerDb(power / samples.Length))];
        }
        double[] sums = new double[last - first + 1], weights = new double[sums.Length];
        foreach (Point sample in samples)
        {
            double power = Math.Pow(10, sample.Y / 10);
            int start = Math.Max(first, (int)Math.Ceiling(sample.X - windowSeconds)), end = Math.Min(last, (int)Math.Floor(sample.X + windowSeconds));
            for (int x = start; x <= end; x++)
            {
                // A sample at 3.5 s weights seconds 3 and 4 by 0.75, and seconds 2 and 5 by 0.25.
                double weight = Math.Max(0, 1 - Math.Abs(x - sample.X) / windowSeconds);
                sums[x - first] += power * weight; weights[x - first] += weight;
            }
        }
        var values = new List<Point>(1) { samples[0] };
        for (int offset = 0; offset < sums.Length; offset++) if (weights[offset] > 0)
            values.Add(new(first + offset, AudioHistoryRmsAccumulator.PowerDb(sums[offset] / weights[offset])));
        values.Add(samples[^1]);
        return values.ToArray();
    }
}

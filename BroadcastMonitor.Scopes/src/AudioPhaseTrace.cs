/*
 * Turns a sequence of audio phase points into a cached phosphor bitmap of at most 384×384 pixels.
 * Prepare sizes the shared density, pixel and history buffers, and returns the last frozen bitmap
 * when both the point array and every setting are unchanged. Otherwise it calls Render, which uses
 * AccumulateDensity to spread each segment's energy into density and then turns density into a
 * green tone. Prepare then adds decayed history to that tone to give persistence, and stores the
 * settings and time for the next call.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>Reusable BGRA premultiplied phosphor raster.</summary>
internal sealed class AudioPhaseTrace
{
    float[] density = [];
    byte[] pixels = [];
    /// <summary>
    /// Per-pixel brightness from earlier frames, from 0 to 255, faded by the retention factor and
    /// added to each new frame's alpha.
    /// </summary>
    float[] history = [];
    BitmapSource? bitmap;
    /// <summary>
    /// Last rasterized array, compared by reference and not by content, so a redraw needs a new
    /// array instance.
    /// </summary>
    AudioPhasePoint[]? previous;
    double previousGain, previousWidth;
    int previousIntensity, previousContrast;
    bool previousXy, previousWhite;
    int previousPersistence;
    /// <summary>
    /// Stopwatch timestamp of the last raster; zero means there is no earlier frame, which makes
    /// decay zero.
    /// </summary>
    long renderedAt;

    /// <summary>
    /// Clears the cache key and the persistence trail, so the next Prepare rasterizes without
    /// earlier brightness.
    /// </summary>
    internal void Reset()
    {
        previous = null;
        renderedAt = 0;
        Array.Clear(history);
    }

    /// <summary>
    /// Counts real rasters only; cache hits in Prepare return before the increment.
    /// </summary>
    internal long Rasterizations { get; private set; }
    public BitmapSource Prepare(AudioPhasePoint[] points, int width, int height, double gain, int intensity = 100,
        bool xy = false, int persistence = 0, double traceWidth = 1, bool white = false, int contrast = 0)
    {
        var operation = OperationPerformanceCollector.Shared.IsEnabled
            ? OperationPerformanceCollector.Shared.Begin(new PerformanceWorkload("Audio phase CPU raster", "CPU",
                Width: width, Height: height, Format: "BGRA", Mode: xy ? "XY" : "Phase"))
            : default;
        try
        {
            // White mode paints every touched pixel opaque white, so brightness and width are
            // pinned to their defaults.
            if (white) { intensity = 100; traceWidth = 1; }
            width = Math.Clamp(width, 1, 384);
            height = Math.Clamp(height, 1, 384);
            // Buffers are rebuilt when the pixel count or the bitmap shape changes: 100×200 after
            // 200×100 keeps the same length but still reallocates.
            if (pixels.Length != width * height * 4 || bitmap is { PixelWidth: var pw, PixelHeight: var ph } && (pw != width || ph != height))
            {
                bitmap = null;
                density = new float[width * height];
                pixels = new byte[width * height * 4];
                previous = null;
                history = new float[width * height];
                renderedAt = 0;
            }
            var queried = contrast == previousContrast && white == previousWhite && traceWidth == previousWidth
                && gain == previousGain && intensity == previousIntensity && xy == previousXy
                && persistence == previousPersistence;
            // Cache hit: the same array with identical settings returns the frozen bitmap without
            // rasterizing.
            if (points == previous && queried) return bitmap!;
            // A changed setting or an empty frame drops the trail, so old brightness never mixes
            // with a different mapping.
            if (!queried || points.Length == 0) Reset();
            var rasteredAt = Stopwatch.GetTimestamp();
            var decay = renderedAt == 0 ? 0F : PhasePersistence.Retention(persistence,
                Stopwatch.GetElapsedTime(renderedAt, rasteredAt).TotalSeconds);
            // Trace width becomes a beam radius: width 1 gives radius 1, width 3 gives radius 2.
            Render(points, width, height, gain, density, pixels, intensity, xy, (traceWidth + 1) / 2, white, contrast);
            var resident = MemoryMarshal.Cast<byte, uint>(pixels.AsSpan());
            for (var i = 0; i < history.Length; ++i)
            {
                // New alpha plus faded history, capped at 255: alpha 44, history 100 and decay 0.5
                // give 94.
                var v = Math.Min(255F, (resident[i] >> 24) + history[i] * decay);
                history[i] = v;
                // Preserve a spectral green hue while retaining the scope phosphor's green dominance.
                resident[i] = (uint)((white && v > 0 ? -1 : (byte)(v * 150 / 255) | (byte)v << 8 | (byte)(v * 170 / 255) << 16 | (byte)v << 24));
            }
            ++Rasterizations;
            // Every colour channel is at most alpha, which keeps the premultiplied format valid;
            // Freeze makes the bitmap read-only and usable across threads.
            bitmap = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32,
                null, pixels, width * 4);
            bitmap.Freeze();
            previousContrast = contrast;
            previous = points;
            previousGain = gain;
            previousIntensity = intensity;
            previousXy = xy;
            previousWhite = white;
            previousWidth = traceWidth;
            previousPersistence = persistence;
            renderedAt = rasteredAt;
            return bitmap;
        }
        catch
        {
            // On failure the begun operation is replaced by default, so Complete in finally is not
            // called on it.
            operation = default;
            throw;
        }
        finally
        {
            operation.Complete();
        }
    }

    /// <summary>
    /// Builds pixels from scratch; untouched pixels stay fully transparent.
    /// </summary>
    internal static void Render(ReadOnlySpan<AudioPhasePoint> points, int width, int height, double gain,
        Span<float> density, Span<byte> pixels, int intensity = 100, bool xy = false,
        double beamRadius = 1, bool white = false, int contrast = 0)
    {
        AccumulateDensity(points, width, height, gain, density, xy, beamRadius, white);
        pixels.Clear();
        // Brightness is a percentage limited to 0 to 300.
        var query = Math.Clamp(intensity, 0, 300);
        var resident = MemoryMarshal.Cast<byte, uint>(pixels);
        for (var index = 0; index < width * height; ++index)
        {
            if (density[index] <= 0)
                continue;
            // Logarithmic tone: density 1 gives 22 and density 3 gives 44 at intensity 100. Blue
            // and red are scaled to 150/255 and 170/255 of green to tint the result.
            var value = white ? byte.MaxValue : (byte)(contrast == 0
                ? Math.Clamp(22 * Math.Log2(1 + density[index]) * query / 100, 0, 255)
                : TraceToneCurve.Byte(22 * Math.Log2(1 + density[index]) * query / 100, contrast));
            // Preserve a spectral green hue while retaining the scope phosphor's green dominance.
            resident[index] = (uint)(white ? -1 : value * 150 / 255 | value << 8 | value * 170 / 255 << 16 | value << 24);
        }
    }

    internal static void AccumulateDensity(ReadOnlySpan<AudioPhasePoint> points, int width, int height, double gain,
        Span<float> density, bool xy = false, double beamRadius = 1, bool white = false)
    {
        density.Clear();
        // Minor-axis scan half-width; radius 1 scans 2 pixels each side, so diagonal segments
        // still reach every pixel within the beam radius.
        var wake = Math.Max(beamRadius + 1, beamRadius * Math.Sqrt(2));
        for (var i = 0; i < points.Length; ++i)
        {
            var a = points[i];
            // The last point pairs with itself, which draws a dot.
            var b = points[Math.Min(i + 1, points.Length - 1)];
            if (xy)
            {
                // XY mode rotates each point by 45 degrees, with a √2 gain, before mapping.
                a = new AudioPhasePoint(a.Y - a.X, a.Y + a.X);
                b = new AudioPhasePoint(b.Y - b.X, b.Y + b.X);
            }
            // Maps −1..1 times gain across the raster with Y flipped; at width 256, X of 0 gives
            // 128 and X of −1 gives 0.5.
            var x1 = (1 + a.X * gain) * (width - 1) / 2 + 0.5;
            var y1 = (1 - a.Y * gain) * (height - 1) / 2 + 0.5;
            var x2 = (1 + b.X * gain) * (width - 1) / 2 + 0.5;
            var y2 = (1 - b.Y * gain) * (height - 1) / 2 + 0.5;
            if (!double.IsFinite(x1 + y1 + x2 + y2))
                continue;
            var dx = x2 - x1;
            var dy = y2 - y1;
            var lengthSq = dx * dx + dy * dy;
            if (!double.IsFinite(lengthSq))
                continue;
            // Energy is inversely proportional to segment length, with a floor of 1 pixel, so fast
            // swings draw dimmer, like a moving beam.
            var timeEnergy = white ? 1 : 32 / Math.Max(1, Math.Sqrt(lengthSq));
            // Stepping along the longer axis leaves no gaps in steep segments.
            var horizontal = Math.Abs(dx) >= Math.Abs(dy);
            var major1 = horizontal ? x1 : y1;
            var major2 = horizontal ? x2 : y2;
            var minor1 = horizontal ? y1 : x1;
            // Near-zero spans use a slope of 0 to avoid dividing by almost nothing.
            var slope = Math.Abs(major2 - major1) > 1e-5 ? (horizontal ? dy : dx) / (major2 - major1) : 0;
            var stride = horizontal ? width : height;
            var minorStride = horizontal ? height : width;
            // The major span is widened by the radius and clamped to the raster.
            var first = (int)Math.Clamp(Math.Floor(Math.Min(major1, major2) - beamRadius), 0, stride);
            var last = (int)Math.Clamp(Math.Ceiling(Math.Max(major1, major2) + beamRadius), 0, stride);
            for (var majorIndex = first; majorIndex < last; ++majorIndex)
            {
                var center = minor1 + (majorIndex + 0.5 - major1) * slope;
                var radius = wake;
                var minorFirst = (int)Math.Clamp(Math.Floor(center - radius), 0, minorStride);
                var minorLast = (int)Math.Clamp(Math.Ceiling(center + radius), 0, minorStride);
                for (var minorIndex = minorFirst; minorIndex < minorLast; ++minorIndex)
                {
                    var sample = horizontal ? majorIndex : minorIndex;
                    var row = horizontal ? minorIndex : majorIndex;
                    // The pixel centre is projected onto the segment, with t clamped to the ends,
                    // to get its nearest point.
                    var t = Math.Clamp(((sample + 0.5 - x1) * dx + (row + 0.5 - y1) * dy) / Math.Max(1e-5, lengthSq), 0, 1);
                    var deltaX = sample + 0.5 - x1 - t * dx;
                    var deltaY = row + 0.5 - y1 - t * dy;
                    var distance = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
                    // Linear falloff gives full weight up to radius minus 1, and zero at the
                    // radius or beyond.
                    var profile = Math.Clamp(beamRadius - distance, 0, 1);
                    density[row * width + sample] += (float)(profile * timeEnergy);
                }
            }
        }
    }
}

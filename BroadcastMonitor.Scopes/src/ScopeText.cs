/*
 * Rasterizes text with WPF into cached alpha masks and blends them into a raw pixel buffer. Draw
 * and Measure both go through GetMask, which looks up a (text, scale) key in a shared dictionary
 * under a lock. On a miss, it marshals Render onto a dedicated STA thread's dispatcher. Render
 * draws the glyph outlines shifted to their ink bounds and keeps only the alpha channel. Draw
 * clips that mask to the buffer and passes each nonzero coverage value to Raster.Blend.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Renders Segoe UI as alpha masks on an STA thread.
/// </summary>
internal static class ScopeText
{
    /// <summary>
    /// Base em size in device-independent units, multiplied by the clamped scale in both Height and
    /// Render.
    /// </summary>
    private const double FontSize = 10.2;

    /// <summary>Height scales with font size; width follows the measured string.</summary>
    public static int Height(int scale) => (int)Math.Ceiling(FontSize * Math.Max(1, scale));

    /// <summary>
    /// Returns the ink bounds of the rendered mask, not the line height, so it can differ from
    /// Height. It also fills the cache, so a later Draw of the same text and scale reuses that
    /// mask.
    /// </summary>
    public static (int Width, int Height) Measure(string text, int scale = 1)
    {
        var mask = GetMask(text, Math.Max(1, scale));
        return (mask.Width, mask.Height);
    }

    /// <summary>Draws anti-aliased text through the scope compositor's blend.</summary>
    public static void Draw(byte[] pixels, int width, int height, int x, int y,
                            string text, int scale = 1, bool transparent = false, int intensity = 100)
    {
        if (string.IsNullOrEmpty(text)) return;
        scale = Math.Max(1, scale);
        var mask = GetMask(text, scale);
        // Intensities above 100 raise the alpha values; anything below 100 leaves them at their
        // base. For example, intensity 150 gives text 165*150/100 = 247, and intensity 200 gives
        // 330, clamped to 255.
        byte textAlpha = (byte)Math.Min(255, 165 * Math.Max(100, intensity) / 100);
        byte haloAlpha = (byte)Math.Min(255, 150 * Math.Max(100, intensity) / 100);
        // Clips the mask to the buffer; for y = -3 drawing starts at mask row 3 and stops once y +
        // row reaches height.
        for (int row = Math.Max(0, -y); row < Math.Min(mask.Height, height - y); row++)
        for (int column = Math.Max(0, -x); column < Math.Min(mask.Width, width - x); column++)
        {
            // Intensities below 100 scale coverage instead, evaluated left to right in integers:
            // full coverage 255 at intensity 50 gives 255*230/255 = 230, then 230*50/100 = 115.
            byte coverage = (byte)(mask.Coverage[row * mask.Width + column] * 230 / 255 * Math.Min(100, intensity) / 100);
            if (coverage != 0) Raster.Blend(pixels, width, height, x + column, y + row, haloAlpha, textAlpha, haloAlpha, coverage, transparent);
        }
    }

    /// <summary>
    /// Keyed by the exact string and the clamped scale, shared by all threads and guarded by
    /// locking on the dictionary itself.
    /// </summary>
    private static readonly Dictionary<(string Text, int Scale), Mask> Cache = [];

    private static Mask GetMask(string text, int scale)
    {
        lock (Cache)
        {
            // The render happens while the lock is held, and Invoke blocks until the font thread
            // finishes. Concurrent callers therefore wait instead of rendering in parallel.
            if (!Cache.TryGetValue((text, scale), out Mask? value))
            {
                value = FontDispatcher.Value.Invoke(() => Render(text, scale));
                // At 128 entries the whole cache is dropped rather than evicting one entry, which
                // bounds memory.
                if (Cache.Count >= 128) Cache.Clear();
                Cache.Add((text, scale), value);
            }
            return value;
        }
    }

    private static Mask Render(string text, int scale)
    {
        var geometry = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), FontSize * scale, Brushes.White, 1.0).BuildGeometry(new Point());
        var bounds = geometry.Bounds;
        if (bounds.IsEmpty) return new Mask(0, 0, []);
        // The origin is floored and the extent ceilinged so the mask covers partial pixels at both
        // edges. For example, Left 0.6 and Right 5.2 give ox 0 and width 6.
        double ox = Math.Floor(bounds.Left), oy = Math.Floor(bounds.Top);
        int width = Math.Max(1, (int)Math.Ceiling(bounds.Right - ox));
        int height = Math.Max(1, (int)Math.Ceiling(bounds.Bottom - oy));
        var visual = new DrawingVisual();
        RenderOptions.SetEdgeMode(visual, EdgeMode.Unspecified);
        using (var drawing = visual.RenderOpen())
        {
            drawing.PushTransform(new TranslateTransform(-ox, -oy));
            drawing.DrawGeometry(Brushes.White, null, geometry);
            drawing.Pop();
        }
        // At 96 DPI, one device-independent unit maps to one bitmap pixel.
        var target = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96,
            PixelFormats.Pbgra32);
        target.Render(visual);
        var rgba = new byte[width * height * 4];
        target.CopyPixels(rgba, width * 4, 0);
        var coverage = new byte[width * height];
        // Pbgra32 stores B, G, R, A per pixel, so byte 3 is alpha; with a white fill that alpha is
        // the coverage.
        for (int i = 0; i < coverage.Length; i++) coverage[i] = rgba[i * 4 + 3];
        return new Mask(width, height, coverage);
    }

    /// <summary>
    /// Created on the first cache miss; the thread then lives for the rest of the process.
    /// </summary>
    private static readonly Lazy<Dispatcher> FontDispatcher = new(() =>
    {
        var ready = new TaskCompletionSource<Dispatcher>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            // The dispatcher is published before Run, because Run blocks this thread while it
            // pumps work.
            ready.SetResult(Dispatcher.CurrentDispatcher);
            Dispatcher.Run();
        })
        {
            // A background thread does not keep the process alive on exit.
            IsBackground = true,
            Name = "Scope font rasterizer"
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Blocks the first caller until the font thread has its dispatcher.
        return ready.Task.GetAwaiter().GetResult();
    });

    /// <summary>
    /// Coverage is row-major and holds Width * Height bytes.
    /// </summary>
    private sealed record Mask(int Width, int Height, byte[] Coverage);
}

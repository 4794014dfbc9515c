/*
 * Gives scope pixels a fading trail by keeping per-pixel, per-colour history in 8.8 fixed point
 * and blending each new frame into it. Apply runs on every render with BGRA pixels. It scales
 * history by a retention derived from the elapsed time and the percent, and it advances history
 * only when the frame identity changes, so redrawing the same frame repeats the last result. The
 * history is dropped when persistence is off, there is no signal, or an auto-selected frame is
 * frozen. It is reallocated when the size, epoch or percent changes.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal sealed class TracePersistence
{
    private readonly Slider slider;
    private readonly TextBlock readout;
    private int[] history = [];
    /// <summary>
    /// key holds the size, epoch and percent the history was built for. A lastIdentity of -1 makes
    /// the next frame advance, and a renderedAt of 0 makes it start with zero retention.
    /// </summary>
    private (int Width, int Height, long Epoch, int Percent) key;
    private long lastIdentity = -1;
    private long renderedAt;
    public int Percent { get; private set; }
    public FrameworkElement Control { get; }

    public TracePersistence()
    {
        slider = new() { Minimum = 0, Maximum = 95, TickFrequency = 1,
            IsSnapToTickEnabled = true, Width = 120,
            ToolTip = "Trace retained per 60 Hz frame · 0%: off · 15%: short trail" };
        readout = new() { Text = "Off", Width = 42, VerticalAlignment = VerticalAlignment.Center };
        Control = ScopeOptionsLayout.SliderRow("Persistence", slider, readout);
        slider.ValueChanged += (_, _) =>
        {
            Percent = (int)Math.Round(slider.Value);
            readout.Text = Percent == 0 ? "Off" : $"{Percent}%";
        };
    }

    public void Adjust(int steps) =>
        slider.Value = Math.Clamp(slider.Value + steps * 5, 0, 95);

    public string Setting => Percent.ToString(CultureInfo.InvariantCulture);

    internal ScopeControl AutomationControl() =>
        ScopeControl.Number("persistence", "Persistence", slider, "%");

    public void Restore(IReadOnlyDictionary<string, string> settings)
    {
        if (settings.TryGetValue("persistence", out string? raw) && int.TryParse(raw, out int value))
            slider.Value = Math.Clamp(value, 0, 95);
    }

    /// <summary>
    /// The new history is (pixel - floor) &lt;&lt; 8 plus the old history scaled by
    /// retention15/32768 and rounded, clamped so that floor + value stays within 0..255. With floor
    /// 0, history 51200 (level 200) and retention15 16384: the retained part is 25600, and a pixel
    /// of 50 adds 12800, giving 38400 (level 150).
    /// </summary>
    internal static int Advance(int history, int pixel, int floor, int retention15) =>
        Math.Clamp(((pixel - floor) << 8) + ((history * retention15 + (1 << 14)) >> 15),
            -floor << 8, (255 - floor) << 8);

    public void Reset()
    {
        history = [];
        lastIdentity = -1;
        renderedAt = 0;
    }

    public void Apply(byte[] pixels, int width, int height, VideoFrame frame, long epoch,
        Func<int, int, (byte Blue, byte Green, byte Red)>? background = null,
        int? percentOverride = null)
    {
        int percent = percentOverride ?? Percent;
        if (percent == 0 || !frame.HasSignal || frame.IsAutoSelected && frame.IsAnalysisFrozen)
        { Reset(); return; }
        if (key != (width, height, epoch, percent) || history.Length != width * height * 3)
        {
            history = new int[width * height * 3];
            lastIdentity = -1;
            renderedAt = 0;
            key = (width, height, epoch, percent);
        }
        long now = Stopwatch.GetTimestamp();
        float decay = renderedAt == 0 ? 0 : PhasePersistence.Retention(percent,
            Stopwatch.GetElapsedTime(renderedAt, now).TotalSeconds);
        // Converts the retention to 1.15 fixed point: 0.5 gives 16384.
        int retention15 = (int)Math.Round(decay * 32768);
        bool advance = frame.Identity != lastIdentity;
        // Each row touches only its own pixel and history indices, so rows run in parallel. Alpha
        // bytes are left unchanged.
        Parallel.For(0, height, ScopeParallel.Options, y =>
        {
            if (background == null)
            {
                for (int pixel = y * width; pixel < (y + 1) * width; pixel++)
                {
                    int bgra = pixel * 4, state = pixel * 3;
                    if (advance)
                    {
                        history[state] = Advance(history[state], pixels[bgra], 0, retention15);
                        history[state + 1] = Advance(history[state + 1], pixels[bgra + 1], 0, retention15);
                        history[state + 2] = Advance(history[state + 2], pixels[bgra + 2], 0, retention15);
                    }
                    pixels[bgra] = (byte)(history[state] >> 8);
                    pixels[bgra + 1] = (byte)(history[state + 1] >> 8);
                    pixels[bgra + 2] = (byte)(history[state + 2] >> 8);
                }
                return;
            }
            for (int pixel = y * width; pixel < (y + 1) * width; pixel++)
            {
                // With a background, the trail decays toward that pixel's background colour
                // instead of black.
                var (blue, green, red) = background(pixel % width, y);
                for (int channel = 0; channel < 3; channel++)
                {
                    int state = pixel * 3 + channel, floor = channel == 0 ? blue : channel == 1 ? green : red;
                    if (advance)
                        history[state] = Advance(history[state], pixels[pixel * 4 + channel], floor, retention15);
                    pixels[pixel * 4 + channel] = (byte)(((floor << 8) + history[state]) >> 8);
                }
            }
        });
        // The time is updated only on advance, so the next decay covers the time since the last
        // new frame.
        if (advance)
        {
            lastIdentity = frame.Identity;
            renderedAt = now;
        }
    }
}

/*
 * Maps monitoring quality to levels 1 to 3 and labels, and steps an Auto request down one level at
 * a time from observed frame rates. SonyAutoQuality gets timestamps and running frame totals
 * through Observe; Downgrade and ResetWindow restart measurement with a settling window.
 */
using System.Linq;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Sony;

public enum SonyMonitoringQuality { Auto, Low, Standard, High }

public static class SonyMonitoringFormats {
    /// <summary>
    /// Single matches the enum name against Choice ids, so each enum value needs exactly one entry.
    /// </summary>
    public static string Label(SonyMonitoringQuality quality) =>
        Choices.Single(choice => choice.Id == quality.ToString()).DisplayName;

    /// <summary>
    /// Auto starts at level 3, the same as High.
    /// </summary>
    internal static int Level(SonyMonitoringQuality quality) => quality switch {
        SonyMonitoringQuality.Low => 1,
        SonyMonitoringQuality.Standard => 2,
        SonyMonitoringQuality.Auto or SonyMonitoringQuality.High => 3,
        _ => throw new ArgumentException("Invalid Sony monitoring quality.")
    };

    /// <summary>
    /// Any level other than 1 or 2 is labelled High.
    /// </summary>
    internal static string LevelLabel(int level) =>
        Label(level switch {
            1 => SonyMonitoringQuality.Low,
            2 => SonyMonitoringQuality.Standard,
            _ => SonyMonitoringQuality.High
        });

    public static IReadOnlyList<InputSettingChoice> Choices { get; } = [
        new("Auto", "Auto — highest quality, reduce if capture is unreliable"),
        new("High", "1024×576 · 30 fps"),
        new("Standard", "640×360 · 30 fps"),
        new("Low", "640×360 · 7.5 fps")
    ];
}

internal sealed class SonyAutoQuality(
    SonyMonitoringQuality requested, TimeSpan now, long frames) {
    private readonly bool automatic = requested == SonyMonitoringQuality.Auto;
    internal int Level { get; private set; } = SonyMonitoringFormats.Level(requested);
    internal string Reason { get; private set; } = "";

    private TimeSpan windowStarted = now;
    private long baseline = frames;
    private int poorWindows;
    private bool settling = true;

    internal bool Observe(TimeSpan now, long frames) {
        var elapsed = now - windowStarted;
        // After construction or a reset, a 3 s settling window's frames are discarded; later
        // windows last 5 s.
        if (elapsed < TimeSpan.FromSeconds(settling ? 3 : 5)) return false;
        if (settling) {
            settling = false;
            windowStarted = now;
            baseline = frames;
            return false;
        }
        double fps = (frames - baseline) / elapsed.TotalSeconds;
        double target = Level switch { 1 => 7.5, _ => 30 };
        // Level 1 expects 7.5 fps, others 30; below 90% is poor, e.g. 120 frames in 5 s is 24 fps,
        // under 27. A good window resets the count.
        poorWindows = fps < target * 0.9 ? poorWindows + 1 : 0;
        windowStarted = now;
        baseline = frames;
        // Two poor windows in a row downgrade; Downgrade returns false for fixed qualities or at
        // level 1.
        return poorWindows >= 2 && Downgrade($"sustained delivery below target ({fps:F1} fps)", now, frames);
    }

    internal bool Downgrade(string reason, TimeSpan now, long frames) {
        if (!automatic || Level <= 1) return false;
        Level--;
        Reason = reason;
        ResetWindow(now, frames);
        return true;
    }

    internal void ResetWindow(TimeSpan now, long frames) {
        windowStarted = now;
        baseline = frames;
        poorWindows = 0;
        settling = true;
    }
}

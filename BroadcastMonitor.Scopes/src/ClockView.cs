/*
 * Shows a large clock in one of four modes: local or UTC time from the shared synchronized clock,
 * timecode read from the current video frame's ancillary data, or a playback transport's position.
 * UpdateClock does all drawing and is driven by a DispatcherTimer that runs only while the view is
 * loaded, not suspended and not disposed. SetSource and SetPlayback supply the inputs for the two
 * video modes. CaptureImageState can freeze the shown text, and settings round-trip through
 * CaptureSettings and RestoreSettings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

public sealed class ClockView : Grid, IScopeView, IScopeFrameSource, IOptionalVideoSourceScope, IPlaybackScope, IDisposable, IScopeControls
{
    private readonly ComboBox modeSelector, timecodeSelector;
    private readonly TextBlock digits, caption, status;
    private readonly DispatcherTimer timer;
    private SharedFrameSource? source;
    private IVideoPlayback? playback;
    private long frameIdentity;
    private long frameTick;
    private bool disposed, displaySuspended, heldImage;
    internal ScopeWheelShortcuts WheelShortcuts { get; }

    /// <summary>
    /// Snapshots the three texts; applying the state to a ClockView sets heldImage, so UpdateClock
    /// returns at once and the restored text stays on screen.
    /// </summary>
    internal ScopeOutputState CaptureImageState()
    {
        var time = digits.Text;
        var label = caption.Text;
                var detail = status.Text;
        return new ScopeOutputState(target => { if (target is ClockView view) { view.heldImage = true; view.digits.Text = time; view.caption.Text = label; view.status.Text = detail; } });
    }
    /// <summary>
    /// Casts the selector index straight to the enum, so the ClockMode order must match the item
    /// order in the constructor.
    /// </summary>
    private ClockMode Mode => (ClockMode)modeSelector.SelectedIndex;
    public bool RequiresVideoSource => Mode is ClockMode.Timecode or ClockMode.Playback;
    public event Action? SourceRequirementChanged;
    /// <summary>
    /// The accessors discard handlers, so this view never raises frames.
    /// </summary>
    public event Action<ScopeFrame>? FrameReady { add { } remove { } }
    public FrameworkElement Element => this;
    public FrameworkElement PrimarySelector => modeSelector;
    public FrameworkElement? OptionsElement { get; }
    public double DisplayAspectRatio => 0;
    public string PerformanceText => "CLOCK";
    public ClockView()
    {
        WheelShortcuts = new ScopeWheelShortcuts();
        modeSelector = new ComboBox { MinWidth = 115, ItemsSource = new[] { "Local time", "UTC", "Timecode", "Playback position" }, SelectedIndex = 0 };
        timecodeSelector = new ComboBox { MinWidth = 150 };
        digits = new TextBlock { FontFamily = new FontFamily("Consolas"), FontSize = 80, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center };
        caption = new TextBlock { FontSize = 15, Foreground = Brushes.LightGray, HorizontalAlignment = HorizontalAlignment.Center };
        status = new TextBlock { FontSize = 12, Foreground = Brushes.LightGray, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0) };
        Background = Brushes.Black;
        WheelShortcuts.Configure(modes: modeSelector);
        WheelShortcuts.Attach(this);
        Children.Add(new Viewbox { Child = new StackPanel { Children = { caption, digits, status } }, Margin = new Thickness(24), Stretch = Stretch.Uniform });
        var options = new StackPanel();
        timecodeSelector.Items.Add("Automatic");
        // The list mixes the string "Automatic" at index 0 with enum values; UpdateClock treats
        // any non-enum selection as "take any track".
        foreach (var source in Enum.GetValues<VideoTimecodeSource>()) timecodeSelector.Items.Add(source);
        timecodeSelector.SelectedIndex = 0;
        options.Children.Add(ScopeOptionsLayout.Section("Timecode", ScopeOptionsLayout.Row("Track", timecodeSelector), new TextBlock { Text = "Used in Timecode mode.", FontSize = 11 }));
        OptionsElement = options;
        timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(16) };
        timer.Tick += (_, _) => UpdateClock();
        // The timer runs only between Loaded and Unloaded, and Loaded does not restart it once
        // disposed or suspended.
        Loaded += (_, _) => { if (!disposed && !displaySuspended) { timer.Start(); UpdateClock(); } }; Unloaded += (_, _) => timer.Stop();
        // Raises SourceRequirementChanged only when the need for a video source flips, e.g. UTC to
        // Timecode raises it, Local to UTC does not; with no removed item the old mode counts as
        // not needing video.
        modeSelector.SelectionChanged += (_, e) => { var old = e.RemovedItems.Count > 0 ? e.RemovedItems[0] as string : null; if ((old is "Timecode" or "Playback position") != RequiresVideoSource) SourceRequirementChanged?.Invoke(); UpdateClock(); };
        timecodeSelector.SelectionChanged += (_, _) => UpdateClock();
        UpdateClock();
    }
    /// <summary>
    /// Resetting frameIdentity makes the next frame from the new source count as new, restarting
    /// the stall clock.
    /// </summary>
    public void SetSource(SharedFrameSource? value) { source = value; frameIdentity = 0; UpdateClock(); }
    public void SetPlayback(IVideoPlayback? value) { playback = value; UpdateClock(); }
    public void SetDisplaySuspended(bool suspended)
    {
        displaySuspended = suspended;
        if (suspended)
        {
            timer.Stop();
        }
        else if (!disposed)
        {
            UpdateClock();
            // The timer restarts only if the view is still in the visual tree; Loaded starts it
            // otherwise.
            if (IsLoaded) timer.Start();
        }
    }
    private void UpdateClock()
    {
        // A measurement is begun only when the collector is enabled; otherwise the default value
        // is completed in finally.
        var measurement = OperationPerformanceCollector.Shared.IsEnabled
            ? OperationPerformanceCollector.Shared.Begin(new PerformanceWorkload("Clock update", "CPU and UI", 0, 0, "Metadata", Mode.ToString()))
            : default;
        try
        {
            // A held image blocks every update until a new view replaces this one.
            if (heldImage) return;
            if (disposed || displaySuspended) return;
            // Video-driven modes poll at 16 ms to follow frames; wall-clock modes need only 100
            // ms.
            timer.Interval = TimeSpan.FromMilliseconds(RequiresVideoSource ? 16 : 100);
            timecodeSelector.IsEnabled = Mode == ClockMode.Timecode;
            if (Mode == ClockMode.Playback)
            {
                var state = playback?.PlaybackState; caption.Text = "PLAYBACK POSITION";
                digits.Text = state is null ? "--:--:--.---" : FormatPosition(state.Position);
                status.Text = state is null ? "NO PLAYBACK TRANSPORT" : $"{(state.IsPlaying ? "PLAYING" : "PAUSED / STOPPED")} · DURATION {FormatPosition(state.Duration)}";
                return;
            }
            if (!RequiresVideoSource)
            {
                // A refresh is requested only while loaded; Read then returns the current
                // authority time and a detail string.
                if (IsLoaded) SynchronizedClock.Shared.RefreshAsync();
                var (authority, detail) = SynchronizedClock.Shared.Read();
                var shown = Mode == ClockMode.Utc ? authority : TimeZoneInfo.ConvertTime(authority, TimeZoneInfo.Local);
                digits.Text = shown.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                // The caption shows the local zone's daylight or standard name, chosen for the
                // shown instant.
                caption.Text = Mode == ClockMode.Utc ? "UTC" : TimeZoneInfo.Local.IsDaylightSavingTime(shown) ? TimeZoneInfo.Local.DaylightName : TimeZoneInfo.Local.StandardName;
                status.Text = $"{shown:yyyy-MM-dd} · {detail}";
                return;
            }
            // The frame is released when the method exits, including on the early paths below.
            using var frame = source?.AcquireUnprocessed();
            if (frame is not null && frame.Identity != frameIdentity)
            {
                frameIdentity = frame.Identity;
                frameTick = System.Diagnostics.Stopwatch.GetTimestamp();
            }
            // With "Automatic" the first timecode on the frame is used; otherwise only one whose
            // Source equals the selected track.
            var code = frame?.AncillaryData.Timecodes.FirstOrDefault(item => timecodeSelector.SelectedItem is not VideoTimecodeSource selected || item.Source == selected);
            // Stalled means the same frame identity has been seen for over one second, e.g.
            // identity unchanged since a timestamp 1.2 s ago; with no frame it is never stalled.
            var stalled = frame is not null && System.Diagnostics.Stopwatch.GetElapsedTime(frameTick) > TimeSpan.FromSeconds(1);
            var valid = frame is { HasSignal: true } && !stalled && code is not null;
            digits.Text = valid ? FormatTimecode(code!) : "--:--:--:--";
            caption.Text = "SOURCE TIMECODE";
            // Status checks in order: no frame, then no signal, then stalled, then missing
            // timecode, then track and drop-frame kind.
            status.Text = frame is null ? "NO SOURCE FRAMES" : frame.HasSignal
                ? stalled ? "SOURCE STALLED" : code is null ? "NO TIMECODE" : $"{code.Source} · {((code.Flags & VideoTimecodeFlags.DropFrame) != 0 ? "DROP FRAME" : "NON-DROP FRAME")}"
                : "NO SIGNAL";
        }
        catch
        {
            // Replaces the begun measurement with the default before rethrowing, so finally
            // completes the default rather than the failed run.
            measurement = default;
            throw;
        }
        finally
        {
            measurement.Complete();
        }
    }
    /// <summary>
    /// Drop-frame codes use ';' before the frames field, e.g. 01:02:03;04, non-drop 01:02:03:04.
    /// </summary>
    internal static string FormatTimecode(VideoTimecode code) => $"{code.Hours:00}:{code.Minutes:00}:{code.Seconds:00}{((code.Flags & VideoTimecodeFlags.DropFrame) != 0 ? ';' : ':')}{code.Frames:00}";
    private static string FormatPosition(TimeSpan position)
    {
        // Negative positions clamp to zero; hours come from TotalHours, so 26 h 5 min shows as
        // 26:05:00.000 rather than wrapping.
        if (position < TimeSpan.Zero) position = TimeSpan.Zero;
        return FormattableString.Invariant($"{(long)position.TotalHours:00}:{position.Minutes:00}:{position.Seconds:00}.{position.Milliseconds:000}");
    }

    public IReadOnlyDictionary<string, string> CaptureSettings() => new Dictionary<string, string> { ["mode"] = Mode.ToString(), ["timecodeTrack"] = timecodeSelector.SelectedItem.ToString()! };
    public void RestoreSettings(IReadOnlyDictionary<string, string> settings)
    {
        // Mode is applied only if it parses and is a defined value; a numeric string out of range
        // is rejected and the current mode stays.
        if (settings.TryGetValue("mode", out var m) && Enum.TryParse<ClockMode>(m, out var mode) && Enum.IsDefined(mode)) modeSelector.SelectedIndex = (int)mode;
        // Any track name that is not a defined VideoTimecodeSource falls back to Automatic.
        if (settings.TryGetValue("timecodeTrack", out var track)) timecodeSelector.SelectedItem = Enum.TryParse<VideoTimecodeSource>(track, out var source) && Enum.IsDefined(source) ? source : "Automatic";
        UpdateClock();
    }
    /// <summary>
    /// The disposed flag blocks later updates and any timer restart from Loaded or resume.
    /// </summary>
    public void Dispose() { disposed = true; timer.Stop(); source = null; playback = null; }
    System.Collections.Generic.IEnumerable<ScopeControl> IScopeControls.GetControls() =>
        [
            ScopeControl.IndexedChoice("mode", "Mode", modeSelector, ["local", "utc", "timecode", "playback"]),
            ScopeControl.Choice<object>("timecode-track", "Timecode track", timecodeSelector, option => option is string ? "automatic" : option.ToString()!, option => option.ToString()!)
        ];
}

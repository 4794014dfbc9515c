/*
 * Shows reception quality counters for one video input and one audio input as text in a scrollable
 * WPF panel. The text is rebuilt from each source's Diagnostics snapshot on every source change.
 * It is also rebuilt on a 250 ms timer that runs only while the view is loaded, not suspended and
 * not disposed. Setting a video source opens a video observation on its diagnostics and holds it
 * until the source changes or the view is disposed. Audio follows the video source until
 * SetAudioSource is first called. A captured image state can pin the text, after which updates
 * stop reading the sources.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

public sealed class DiagnosticsScopeView : ScrollViewer, IScopeView, IScopeFrameSource, ISeparateAudioScope, IDisposable
{
    private SharedFrameSource? source;
    private SharedFrameSource? audioSource;
    private bool separateAudio;
    private IDisposable? videoObservation;
    private bool suspended, disposed;
    /// <summary>
    /// When set, Update shows only this text and reads no snapshots.
    /// </summary>
    private string? heldImage;
    private readonly TextBlock text = new()
    {
        Foreground = Brushes.WhiteSmoke, Margin = new(16), FontSize = 16,
        TextWrapping = TextWrapping.Wrap
    };
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    public DiagnosticsScopeView()
    {
        Background = Brushes.Black; Content = text;
        timer.Tick += (_, _) => Update();
        Loaded += (_, _) => { if (!disposed && !suspended) timer.Start(); };
        Unloaded += (_, _) => timer.Stop();
        // Fills the text once so the view is not blank before the first tick.
        Update();
    }
    public FrameworkElement Element => this;
    public FrameworkElement? PrimarySelector => null;
    public FrameworkElement? OptionsElement => null;
    public double DisplayAspectRatio => 0;
    public string PerformanceText => "QC";
    /// <summary>
    /// Copies the current text now; the returned state writes it into any DiagnosticsScopeView it
    /// is applied to and pins it there through heldImage.
    /// </summary>
    internal ScopeOutputState CaptureImageState()
    {
        string captured = text.Text;
        return new(target =>
        {
            if (target is DiagnosticsScopeView view) view.text.Text = view.heldImage = captured;
        });
    }
    /// <summary>
    /// This view produces no frames, so handlers are neither stored nor called.
    /// </summary>
    public event Action<ScopeFrame>? FrameReady { add { } remove { } }
    public void SetSource(SharedFrameSource? value)
    {
        // The old observation is disposed before the new one opens, so at most one is held;
        // passing the same source again keeps the current one.
        if (source != value)
        {
            videoObservation?.Dispose();
            videoObservation = null;
            source = value;
            videoObservation = source?.Diagnostics?.ObserveVideo();
        }
        // Once SetAudioSource has been called, separateAudio stays true and later video changes
        // leave the audio source alone.
        if (!separateAudio) audioSource = value;
        Update();
    }
    public void SetAudioSource(SharedFrameSource? value) { separateAudio = true; audioSource = value; Update(); }
    public void SetDisplaySuspended(bool value)
    {
        suspended = value;
        // Resuming starts the timer only if the view is loaded; otherwise the Loaded handler
        // starts it.
        if (value) timer.Stop(); else if (!disposed && IsLoaded) timer.Start();
    }

    private void Update()
    {
        if (heldImage != null) { text.Text = heldImage; return; }
        var video = source?.Diagnostics?.Snapshot;
        var audio = audioSource?.Diagnostics?.Snapshot;
        if (video == null && audio == null)
        {
            text.Text = "Select video and audio inputs to monitor reception quality."; return;
        }
        // With only audio selected, an all-zero video record lets the same text show zero video
        // counts.
        video ??= new(0, 0, 0, 0, 0, 0, 0, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero);
        // Durations use the TimeSpan "c" format, such as 00:01:30, and the audio lines show zero
        // when no audio source is set.
        text.Text = $"""
            Received frames: {video.ReceivedFrames:N0}
            Analyzed frames: {video.AnalyzedFrames:N0}
            Totally black frames: {video.BlackFrames:N0}
            Identical to previous frame: {video.IdenticalFrames:N0}
            No input signal: {video.NoSignal:c}
            Digital silence (all channels): {audio?.Silence ?? TimeSpan.Zero:c}
            Audio at min/max (any channel): {audio?.Clipping ?? TimeSpan.Zero:c}
            Audio observed: {audio?.AudioObserved ?? TimeSpan.Zero:c}

            Malformed / partial buffers: {video.MalformedFrames:N0}
            Source sequence gaps: {video.SequenceGaps:N0}
            Analysis items skipped: {video.SkippedFrames:N0}

            Video and audio totals cover their selected shared input sessions and reset when those sessions close. Video QC runs while a Reception Diagnostics view is attached; other frames count as skipped. Black means exact native RGB zero or nominal YCbCr black with neutral chroma. Near-black and invalid float samples do not count as black. Identical means equal native active-row bytes on consecutive source sequences; row padding is excluded. Silence and clipping use received sample duration; missing audio is not silence. No-signal time uses the input health state (including its 10-second stall timeout). Partial buffers are detected only when exposed by the provider; sequence gaps are not proof of capture loss. Analysis skips mean incomplete QC coverage.
            """;
    }
    /// <summary>
    /// There are no settings, so capture returns an empty dictionary and restore ignores its input.
    /// </summary>
    public IReadOnlyDictionary<string, string> CaptureSettings() => new Dictionary<string, string>();
    public void RestoreSettings(IReadOnlyDictionary<string, string> settings) { }
    public void Dispose()
    {
        // Setting disposed keeps a later Loaded event or SetDisplaySuspended(false) from
        // restarting the timer.
        disposed = true; timer.Stop();
        videoObservation?.Dispose(); videoObservation = null;
        source = audioSource = null;
    }
}

namespace BroadcastMonitor.Core;

public sealed record VideoPlaybackState(
    bool IsPlaying,
    TimeSpan Position,
    TimeSpan Duration,
    bool IsLooping = true)
{
    /// <summary>
    /// These counters let a consumer see a repeated restart or seek to the same target as a new
    /// request.
    /// </summary>
    public long RestartVersion { get; init; }
    public long SeekVersion { get; init; }
    /// <summary>
    /// Only meaningful when SeekVersion changes. Null means no target is pending.
    /// </summary>
    public TimeSpan? SeekTarget { get; init; }
}

/// <summary>
/// Transport boundary for a broadcast media clip. Platform shells own file and
/// audio resources; rendering shells reduce state to a deterministic frame.
/// </summary>
public interface IVideoPlayback
{
    VideoPlaybackState PlaybackState { get; }
    void SetLooping(bool enabled);
    void Play();
    void Pause();
    void StopPlayback();
    void Seek(TimeSpan position);
    /// <summary>
    /// True only for local media whose total duration is known and whose Seek
    /// reaches earlier times without input-reader backtracking.
    /// </summary>
    bool IsSeekable => false;    /// <summary>
    /// True only for local media whose current original resolution exceeds the
    /// derived output and therefore benefits from download/draw overlap.
    /// </summary>
    bool NeedsDecodeHeadroom => false;
    /// <summary>
    /// Asks a backend to establish its startup-critical demux/decoder resources
    /// before the returned scope completes. A null result means the backend has
    /// no meaningful independent startup stage (for example a live source,
    /// whose connection cannot complete early). Barriers deliberately do not nest.
    /// </summary>
    IDisposable? DeferStartup() => null;
}

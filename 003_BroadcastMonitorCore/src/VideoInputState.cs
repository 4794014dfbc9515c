namespace BroadcastMonitor.Core;

public enum VideoInputState
{
    Stopped,
    Starting,
    Running,
    NoSignal,
    Faulted,
    /// <summary>
    /// Buffering is a distinct state separate from Running and NoSignal.
    /// </summary>
    Buffering
}

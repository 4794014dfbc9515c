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
    Buffering,
    /// <summary>
    /// The source has reached its sender or device and waits for the first picture.
    /// </summary>
    Connected
}

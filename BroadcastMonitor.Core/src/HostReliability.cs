namespace BroadcastMonitor.Core;

/// <summary>Separates failures a worker may record and survive from those that leave the process unusable.</summary>
internal static class HostReliability
{
    public static bool IsFatal(Exception exception) =>
        exception is OutOfMemoryException or StackOverflowException or AccessViolationException
            or InsufficientExecutionStackException or ThreadAbortException;
}

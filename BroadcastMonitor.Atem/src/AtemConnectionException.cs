/*
 * Exception that carries the switcher connection failure reason alongside the message and an
 * optional inner exception.
 */
namespace BroadcastMonitor.Atem;

public sealed class AtemConnectionException : Exception
{
    public AtemConnectionException(string message, AtemConnectionFailure reason, Exception? inner = null)
        : base(message, inner)
    {
        Reason = reason;
    }

    public AtemConnectionFailure Reason { get; }
}

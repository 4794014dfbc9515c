using System.Diagnostics;

namespace Zenvarex.Transport;

/// <summary>
/// The transport's time base: the machine-wide performance counter (QPC on Windows), so stamps
/// taken in different processes of one machine are comparable.
/// </summary>
public static class TransportClock
{
    public static long Frequency => Stopwatch.Frequency;
    public static long Timestamp => Stopwatch.GetTimestamp();
    /// <summary>Converts a counter value to time since the counter's origin, without overflow.</summary>
    public static TimeSpan ToTimeSpan(long timestamp) => TimeSpan.FromTicks((long)((Int128)timestamp * TimeSpan.TicksPerSecond / Frequency));
}

/// <summary>
/// A transport failure with its protocol error code, such as identityCollision, sourceChanged,
/// unsupportedFormat or malformedRequest. It is an I/O error, so a session that hits one while
/// swapping a generation or unsubscribing is closed like any other broken connection.
/// </summary>
public sealed class TransportException(string code, string message) : IOException(message)
{
    public string Code { get; } = code;
}

/// <summary>
/// One packet read from a track. Video is the format the payload was delivered in, set by the
/// subscription when it converts or labels a packet.
/// </summary>
public sealed record ReceivedPacket(Guid TrackId, Guid GenerationId, ulong Sequence, long TimestampQpc, long DurationQpc,
    bool Discontinuity, ulong SampleIndex, int FrameCount, byte[] Payload)
{
    public VideoFormat? Video { get; init; }
}

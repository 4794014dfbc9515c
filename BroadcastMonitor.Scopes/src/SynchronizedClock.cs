using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Wall-clock time corrected by an SNTP query of the Windows time server. Until a query succeeds,
/// or after one fails, the system clock is read as it is and the detail says so.
/// </summary>
internal sealed class SynchronizedClock
{
    private const string Server = "time.windows.com";
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(15), RetryInterval = TimeSpan.FromMinutes(1);
    private static readonly DateTimeOffset NtpEpoch = new(1900, 1, 1, 0, 0, 0, TimeSpan.Zero);
    public static SynchronizedClock Shared { get; } = new();
    private readonly Lock sync = new();
    private TimeSpan offset, roundTrip;
    private bool synchronized;
    private long nextRefresh;
    private int refreshing;

    /// <summary>The current UTC time and where it comes from.</summary>
    public (DateTimeOffset Time, string Detail) Read()
    {
        lock (sync)
            return synchronized
                ? (DateTimeOffset.UtcNow + offset, FormattableString.Invariant(
                    $"NTP {Server} · offset {offset.TotalMilliseconds:+0;-0;0} ms · ±{roundTrip.TotalMilliseconds / 2:0} ms"))
                : (DateTimeOffset.UtcNow, "System clock");
    }

    /// <summary>
    /// Queries the server once the last answer is older than the refresh interval; calls made while
    /// a query runs, or before it is due, return at once.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (Stopwatch.GetTimestamp() < Volatile.Read(ref nextRefresh) || Interlocked.Exchange(ref refreshing, 1) != 0) return;
        TimeSpan next = RetryInterval;
        try
        {
            using UdpClient client = new();
            client.Connect(Server, 123);
            // Version 3, client mode; the server fills in its receive and transmit times.
            byte[] request = new byte[48];
            request[0] = 0x1B;
            DateTimeOffset sent = DateTimeOffset.UtcNow;
            await client.SendAsync(request);
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(2));
            byte[] reply = (await client.ReceiveAsync(timeout.Token)).Buffer;
            DateTimeOffset received = DateTimeOffset.UtcNow;
            if (reply.Length < 48 || (reply[0] & 7) != 4) throw new InvalidDataException("Not an NTP server reply.");
            DateTimeOffset serverReceived = NtpTime(reply, 32), serverSent = NtpTime(reply, 40);
            lock (sync)
            {
                offset = (serverReceived - sent + (serverSent - received)) / 2;
                roundTrip = received - sent - (serverSent - serverReceived);
                synchronized = true;
            }
            next = RefreshInterval;
        }
        catch (Exception exception) when (exception is SocketException or OperationCanceledException or InvalidDataException)
        {
            lock (sync) synchronized = false;
        }
        finally
        {
            Volatile.Write(ref nextRefresh, Stopwatch.GetTimestamp() + (long)(next.TotalSeconds * Stopwatch.Frequency));
            Volatile.Write(ref refreshing, 0);
        }
    }

    // NTP timestamps are 32-bit seconds and a 32-bit binary fraction since 1900.
    private static DateTimeOffset NtpTime(byte[] packet, int start) => NtpEpoch.AddTicks(
        BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(start)) * TimeSpan.TicksPerSecond
        + (long)(BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(start + 4)) * (double)TimeSpan.TicksPerSecond / 4294967296d));
}

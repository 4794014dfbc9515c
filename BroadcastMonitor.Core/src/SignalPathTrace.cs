/*
 * Writes timestamped diagnostic lines to a file through a 256-line bounded channel drained by one
 * background task, so callers only enqueue and never block. Start opens the file, starts the drain
 * task and publishes the channel last. Enabled, Write and Stop all key off that channel field, and
 * Stop swaps it to null, completes it and waits for the drain. TraceMessage lets interpolated
 * calls skip formatting while no trace runs.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace BroadcastMonitor.Core;

/// <summary>Bounded asynchronous trace used to diagnose stage-to-stage signal truncation.</summary>
public static class SignalPathTrace
{
    private static Channel<string>? lines; private static Task? writer;
    public static bool Enabled => Volatile.Read(ref lines) is not null;
    public static void Start(string path)
    {
        if (Enabled) throw new InvalidOperationException("A signal trace is already running.");
        var fullPath = Path.GetFullPath(path); Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        var output = new StreamWriter(fullPath, append: false) { AutoFlush = true };
        // DropOldest discards the oldest queued lines when the writer falls behind, so producers never block.
        var channel = Channel.CreateBounded<string>(new BoundedChannelOptions(256)
            { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
        // The task owns the stream and disposes it once the channel completes; an IOException ends
        // draining without surfacing, and lines queued after that are not written.
        writer = Task.Run(async () => { using var ownStream = output; try { await foreach (var line in channel.Reader.ReadAllAsync()) await output.WriteLineAsync(line); } catch (IOException) { } });
        Volatile.Write(ref lines, channel);
    }
    public static void Write(string stage, string message) => Volatile.Read(ref lines)?.Writer.TryWrite($"{DateTimeOffset.Now:O} [{stage}] {message}");
    [InterpolatedStringHandler]
    public ref struct TraceMessage
    {
        private DefaultInterpolatedStringHandler text;

        internal bool Enabled { get; }

        public TraceMessage(int literalLength, int formattedCount, out bool shouldAppend)
        {
            // A false shouldAppend makes the compiler skip every Append call, so no argument is
            // formatted while tracing is off; GetText is then never reached.
            Enabled = shouldAppend = SignalPathTrace.Enabled;
            text = Enabled
                ? new DefaultInterpolatedStringHandler(literalLength, formattedCount)
                : default;
        }

        public void AppendLiteral(string value) => text.AppendLiteral(value);
        public void AppendFormatted<T>(T value) => text.AppendFormatted(value);
        public void AppendFormatted<T>(T value, string? format) => text.AppendFormatted(value, format);
        public void AppendFormatted<T>(T value, int alignment) => text.AppendFormatted(value, alignment);
        public void AppendFormatted<T>(T value, int alignment, string? format) => text.AppendFormatted(value, alignment, format);
        internal string GetText() => text.ToStringAndClear();
    }

    public static void Write(string stage, ref TraceMessage message)
    {
        if (message.Enabled)
            Write(stage, message.GetText());
    }
    public static void Stop()
    {
        var trace = Interlocked.Exchange(ref lines, null);
        if (trace is null) return;
        // Task.Run's implicit context is discarded, so no synchronization context can thread-bind.
        trace.Writer.TryComplete();
        // Blocks until the queued lines are written and the file is closed.
        writer?.GetAwaiter().GetResult();
    }
    /// <summary>
    /// Converts Stopwatch ticks using its frequency, e.g. 25,000 ticks at 10,000,000 per second
    /// gives 2.5 ms.
    /// </summary>
    public static double Milliseconds(long stopwatchTicks) => stopwatchTicks * 1000.0 / Stopwatch.Frequency;
}

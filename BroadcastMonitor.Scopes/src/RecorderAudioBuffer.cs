/*
 * Polls an AudioFrameHub every 5 ms on a background task and copies reads that follow the cursor
 * into a queue under a lock, checking that sequence numbers run without gaps. The encoder side
 * calls Drain to take all queued reads in order, which also resets the running totals. The queue
 * is capped at 512 reads, two seconds of audio or 8,000,000 sample values. A reader error is
 * stored and rethrown by the next Drain, and DisposeAsync stops and awaits the reader before
 * clearing the queue.
 */
using System.Collections.Concurrent;
using BroadcastMonitor.Core;
using System.IO;

namespace BroadcastMonitor.Scopes;

/// <summary>Ordered bounded queue decoupling audio capture from the encoder input.</summary>
internal sealed class RecorderAudioBuffer : IAsyncDisposable
{
    private readonly Lock sync = new();
    private readonly Queue<AudioRead> pending = new();
    private readonly CancellationTokenSource stop;
    private readonly Task reader;
    private double seconds;
    private long samples;
    private Exception? failure;

    internal RecorderAudioBuffer(AudioFrameHub source, long cursor, CancellationToken cancellation)
    {
        stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        reader = Task.Run(async () =>
        {
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    foreach (var read in source.ReadAfter(cursor))
                    {
                        // A cursor of 0 accepts any first sequence; after that, cursor 41 requires
                        // sequence 42, and anything else means reads were skipped.
                        if (cursor > 0 && read.Sequence != cursor + 1) throw new IOException("Audio capture overrun; recording stopped.");
                        cursor = read.Sequence;
                        using (sync.EnterScope())
                        {
                            // For example, 480 frames at 48000 Hz add 0.01 s, and with 2 channels
                            // 960 values.
                            var duration = (double)read.Packet.FrameCount / read.Packet.SampleRate;
                            var values = (long)read.Packet.FrameCount * read.Packet.Channels;
                            // Throwing here ends the loop, and the catch below stores the error
                            // for Drain.
                            if (pending.Count >= 512 || seconds + duration > 2 || samples + values > 8000000) throw new IOException("Encoder audio buffer exceeded two seconds or its memory limit; recording stopped.");
                            pending.Enqueue(read);
                            seconds += duration;
                            samples += values;
                        }
                    }
                    await Task.Delay(5, stop.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            catch (Exception ex) { using (sync.EnterScope()) failure = ex; }
        });
    }

    internal AudioRead[] Drain()
    {
        using var _ = sync.EnterScope();
        // A failed reader makes every later Drain throw, wrapping the stored exception.
        if (failure is not null) throw new IOException(failure.Message, failure);
        var result = new AudioRead[pending.Count];
        var index = 0;
        foreach (var item in pending) result[index++] = item;
        pending.Clear();
        seconds = 0;
        samples = 0;
        return result;
    }

    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        // The reader is awaited before the token source is disposed, because it still reads that
        // source's token.
        await reader.ConfigureAwait(false);
        stop.Dispose();
        using var _ = sync.EnterScope();
        pending.Clear(); seconds = 0; samples = 0;
    }
}

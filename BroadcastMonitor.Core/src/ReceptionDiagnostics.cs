/*
 * Capture callers pass frames and audio packets to Observe, which only updates arrival counters
 * and queues retained items under one lock. A single background worker, started by the
 * constructor, wakes on the semaphore or every 100 ms. It polls the input status, takes one item,
 * and counts malformed, black and repeated frames or silent and clipped audio time. Snapshot reads
 * every counter under the same lock. DisposeAsync sets the stopped flag, wakes the worker and
 * waits while it finishes the queue and releases every frame it still holds.
 */
using System.Runtime.InteropServices;

namespace BroadcastMonitor.Core;

/// <summary>Consumes copied frames outside capture; reports local pixel observations, not subjective video quality.</summary>
public sealed class ReceptionDiagnostics : IAsyncDisposable {
    /// <summary>
    /// Guards the queue, every counter, the observer count and the signal-timing fields; pixel and
    /// sample work runs outside it.
    /// </summary>
    private readonly Lock sync = new();
    private readonly Func<VideoInputStatus> status;
    private readonly TimeProvider clock;
    private readonly Queue<object> pending = [];
    /// <summary>
    /// Released once per queued item and once by DisposeAsync; its count can run ahead of the
    /// queue, and the worker then finds the queue empty and loops.
    /// </summary>
    private readonly SemaphoreSlim ready = new(0);
    private readonly Task worker;
    private readonly Func<VideoFrame, VideoFrame>? processVideo;
    private bool stopped;
    /// <summary>
    /// Set to 1 by Interlocked.Exchange when the semaphore is first disposed.
    /// </summary>
    private int resourcesDisposed;
    /// <summary>
    /// Video frames are queued only while this is above zero; the analyzeVideo flag contributes one
    /// and each ObserveVideo handle another.
    /// </summary>
    private int videoObservers;
    /// <summary>
    /// A previousSequence of 0 means no frame has been seen yet, so the first frame never adds
    /// gaps.
    /// </summary>
    private long received, analyzed, black, identical, malformed, gaps, skipped, previousSequence;
    /// <summary>
    /// The last complete frame with signal, held by the worker as an acquired reference for the
    /// next repeat comparison.
    /// </summary>
    private VideoFrame? previous;
    private double silence, clipping, audioObserved;
    private TimeSpan noSignal;
    private long lastPoll;
    /// <summary>
    /// The state seen at the last poll; the time until the next poll is charged to noSignal on that
    /// basis.
    /// </summary>
    private bool wasNoSignal;
    /// <summary>
    /// Past 16 pending items, both video and audio are counted as skipped instead of queued, so
    /// capture never waits on analysis.
    /// </summary>
    private const int queueCapacity = 16;

    public ReceptionDiagnostics(
        Func<VideoInputStatus> status,
        TimeProvider? clock = null,
        Func<VideoFrame, VideoFrame>? processVideo = null,
        bool analyzeVideo = true) {
        this.processVideo = processVideo;
        videoObservers = analyzeVideo ? 1 : 0;
        this.status = status;
        this.clock = clock ?? TimeProvider.System;
        lastPoll = this.clock.GetTimestamp();
        worker = Task.Run(ProcessAsync);
    }

    /// <summary>Enable video-frame observation while enabling or disabling video capture.</summary>
    public IDisposable ObserveVideo() {
        using (sync.EnterScope()) {
            ObjectDisposedException.ThrowIf(stopped, this);
            ++videoObservers;
        }
        return new VideoObservation(this);
    }

    /// <summary>Retains a copy without blocking capture thread.</summary>
    public void Observe(VideoFrame frame) {
        using (sync.EnterScope()) {
            if (stopped) return;
            ++received;
            // A jump from sequence 10 to 14 adds 3 missing frames; repeated or lower sequences add
            // nothing but reset the baseline.
            if (previousSequence > 0 && frame.Sequence > previousSequence + 1) gaps += frame.Sequence - previousSequence - 1;
            previousSequence = frame.Sequence;
            // Arrival and gap counters are updated even for frames that are then skipped.
            if (videoObservers == 0 || pending.Count >= queueCapacity) { ++skipped; return; }
            // The acquired reference belongs to the queue until the worker disposes it.
            pending.Enqueue(frame.Acquire()); ready.Release();
        }
    }

    /// <summary>Retains a copy without blocking capture thread; unsupported channel counts are skipped.</summary>
    public void Observe(AudioPacket packet) {
        using (sync.EnterScope()) {
            if (stopped) return;
            // Audio is queued whatever the video observer count is, and it does not add to
            // received.
            if (pending.Count >= queueCapacity) { ++skipped; return; }
            pending.Enqueue(packet); ready.Release();
        }
    }

    public ReceptionSnapshot Snapshot {
        get {
            // Polling first brings the no-signal total up to the moment of the read.
            PollSignal();
            using (sync.EnterScope()) return new(received, analyzed, black, identical, malformed, gaps, skipped, noSignal, TimeSpan.FromSeconds(silence), TimeSpan.FromSeconds(clipping), TimeSpan.FromSeconds(audioObserved));
        }
    }

    /// <summary>Simple input state remains separate from observed frames.</summary>
    private void PollSignal() {
        bool current;
        // A failing status callback leaves the previous state and timestamp as they were, so that
        // interval is charged at the next successful poll.
        try { current = status().State == VideoInputState.NoSignal; }
        catch (Exception) { return; }
        using (sync.EnterScope()) {
            if (stopped) return;
            long now = clock.GetTimestamp();
            // Example: a poll at 0 ms that sees NoSignal, then one at 100 ms, adds 100 ms whatever
            // the second poll sees.
            if (wasNoSignal) noSignal += clock.GetElapsedTime(lastPoll, now);
            lastPoll = now; wasNoSignal = current;
        }
    }

    private async Task ProcessAsync() {
        while (true) {
            // The wait result is ignored, so timeouts still poll the signal and no-signal time
            // builds up even when no frames arrive.
            await ready.WaitAsync(TimeSpan.FromMilliseconds(100)).ConfigureAwait(false);
            PollSignal();
            object? item;
            using (sync.EnterScope()) {
                // The loop ends only when the queue is empty and stopped is set, so items queued
                // before disposal are still analyzed.
                if (pending.Count == 0) { if (stopped) break; continue; }
                item = pending.Dequeue();
            }
            try {
                if (item is AudioPacket audio) { AnalyzeAudio(audio); continue; }
                var frame = (VideoFrame)item;
                try {
                    OperationPerformanceCollector.Sample performanceSample = OperationPerformanceCollector.Shared.IsEnabled
                        ? OperationPerformanceCollector.Shared.Begin(new(
                            "Reception diagnostics video", "CPU", frame.Width, frame.Height,
                            frame.PixelFormat.ToString(), "", 0, 0, 0))
                        : default;
                    bool complete = IsComplete(frame);
                    // Only complete frames pass through processVideo; on the other path a second
                    // reference is acquired, so the inner finally can release analyzed either way.
                    VideoFrame analyzed = complete && processVideo != null ? processVideo(frame) : frame.Acquire();
                    try {
                        bool isBlack = complete && analyzed.HasSignal && IsBlack(analyzed);
                        // Repeats count only between consecutive sequence numbers with matching
                        // size and format; an incomplete or signal-less frame clears previous and
                        // breaks the chain.
                        bool isIdentical = complete && analyzed.HasSignal && previous != null && analyzed.Sequence == previous.Sequence + 1 &&
                                analyzed.Width == previous.Width && analyzed.Height == previous.Height &&
                                analyzed.PixelFormat == previous.PixelFormat && SamePixels(analyzed, previous);
                        using (sync.EnterScope()) {
                            ++this.analyzed;
                            if (!complete) ++malformed;
                            if (isBlack) ++black;
                            if (isIdentical) ++identical;
                        }
                        previous?.Dispose();
                        previous = complete && analyzed.HasSignal ? analyzed.Acquire() : null;
                        performanceSample.Complete();
                    } finally { if (!ReferenceEquals(analyzed, frame)) analyzed.Dispose(); }
                } finally { frame.Dispose(); }
            } catch (Exception exception) when (!HostReliability.IsFatal(exception)) {
                // A failed analysis counts as skipped and drops previous, so the next frame is not
                // compared across the failure; fatal exceptions end the worker and surface through
                // DisposeAsync.
                using (sync.EnterScope()) ++skipped;
                previous?.Dispose(); previous = null;
            }
        }
        // Frames are gathered under the lock and disposed outside it; each disposal is attempted
        // before the failures are thrown together to the awaiting DisposeAsync.
        List<VideoFrame> retained = [];
        using (sync.EnterScope()) {
            stopped = true;
            if (previous is not null) { retained.Add(previous); previous = null; }
            while (pending.TryDequeue(out var item)) if (item is VideoFrame frame) retained.Add(frame);
        }
        List<Exception> cleanupFailures = [];
        foreach (VideoFrame frame in retained) {
            try { frame.Dispose(); }
            catch (Exception exception) when (!HostReliability.IsFatal(exception)) { cleanupFailures.Add(exception); }
        }
        if (cleanupFailures.Count > 0) throw new AggregateException("Diagnostics frame cleanup failed.", cleanupFailures);
    }

    /// <summary>
    /// Bytes of pixel data in one row, padding excluded. For width 1920: Uyvy8 gives 3840, V210
    /// (1925/6)*16 = 5120, Rgb12 (69120+7)/8 = 8640.
    /// </summary>
    internal static int ActiveRowBytes(VideoFrame frame) => frame.PixelFormat switch {
        VideoPixelFormat.Uyvy8 => checked((frame.Width + 1) / 2 * 4),
        VideoPixelFormat.V210 => checked((frame.Width + 5) / 6 * 16),
        VideoPixelFormat.Rgb12 => checked(frame.Width * 36 + 7) / 8,
        VideoPixelFormat.Bgra16 => checked(frame.Width * 8),
        VideoPixelFormat.Gbrp16 => checked(frame.Width * 2),
        VideoPixelFormat.BgraFloat => checked(frame.Width * 16),
        _ => checked(frame.Width * 4),
    };
    internal static bool IsComplete(VideoFrame frame) {
        try {
            // The last row needs only its active bytes, and Gbrp16 has three planes and so three
            // times as many rows. Example: 1920x1080 Uyvy8 with RowBytes 3840 needs 1079*3840+3840
            // = 4147200 bytes. An overflow yields false.
            return frame.Width > 0 && frame.Height > 0 && frame.RowBytes >= ActiveRowBytes(frame)
                && frame.Length >= checked((frame.Height * (frame.PixelFormat == VideoPixelFormat.Gbrp16 ? 3 : 1) - 1) * (long)frame.RowBytes + ActiveRowBytes(frame));
        } catch (OverflowException) { return false; }
    }
    private static bool SamePixels(VideoFrame a, VideoFrame b) {
        // Only the active bytes of each row are compared, so differing padding never makes frames
        // differ.
        for (int row = 0; row < a.Height * (a.PixelFormat == VideoPixelFormat.Gbrp16 ? 3 : 1); ++row)
            if (!a.Pixels.Slice(row * a.RowBytes, ActiveRowBytes(a)).SequenceEqual(b.Pixels.Slice(row * b.RowBytes, ActiveRowBytes(b)))) return false;
        return true;
    }
    internal static bool IsBlack(VideoFrame frame) => ReceptionBlackFrame.IsBlack(frame);
    private void AnalyzeAudio(AudioPacket packet) {
        OperationPerformanceCollector.Sample performanceSample = OperationPerformanceCollector.Shared.IsEnabled
            ? OperationPerformanceCollector.Shared.Begin(new(
                "Reception diagnostics audio", "CPU", packet.FrameCount, packet.Channels,
                packet.IsPcm32 ? "Pcm32" : "Float64", "", 0, 0, packet.SampleRate))
            : default;
        try {
            int silent = 0, clipped = 0;
            for (int frame = 0; frame < packet.FrameCount; frame++) {
                bool quiet = true, clip = false;
                for (int channel = 0; channel < packet.Channels; channel++) {
                    int index = frame * packet.Channels + channel;
                    // A frame is quiet only if every channel is exactly zero, and clipped if any
                    // channel reaches the int limits (PCM) or -1 or PositiveClipLevel (floating
                    // point).
                    if (packet.IsPcm32) { int sample = packet.Pcm32Samples[index]; quiet &= sample == 0; clip |= sample is int.MaxValue or int.MinValue; }
                    else { double sample = packet.Samples[index]; quiet &= sample == 0; clip |= sample <= -1 || sample >= packet.PositiveClipLevel; }
                }
                if (quiet) silent++; if (clip) clipped++;
            }
            // Frame counts become seconds through the sample rate: 480 silent frames at 48000 Hz
            // add 0.01 s.
            using (sync.EnterScope()) { silence += silent / (double)packet.SampleRate; clipping += clipped / (double)packet.SampleRate; audioObserved += packet.FrameCount / (double)packet.SampleRate; }
        } catch {
            // Reset to the same default value used when collection is off before the finally
            // completes it; the exception reaches the worker's handler.
            performanceSample = default;
            throw;
        } finally { performanceSample.Complete(); }
    }

    public async ValueTask DisposeAsync() {
        // The stopped check keeps repeat calls from releasing again; the release wakes the worker
        // without waiting for the timeout.
        using (sync.EnterScope()) if (!stopped) { stopped = true; ready.Release(); }
        // Awaiting the worker rethrows any cleanup AggregateException, yet the semaphore is still
        // disposed, once only.
        try { await worker.ConfigureAwait(false); }
        finally { if (Interlocked.Exchange(ref resourcesDisposed, 1) == 0) ready.Dispose(); }
    }

    private sealed class VideoObservation(ReceptionDiagnostics owner) : IDisposable {
        public void Dispose() {
            // The exchange lets a handle decrement only once, even if it is disposed again or
            // concurrently.
            ReceptionDiagnostics? source = Interlocked.Exchange(ref owner, null);
            if (source != null)
                using (source.sync.EnterScope()) --source.videoObservers;
        }
    }
}

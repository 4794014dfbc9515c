/*
 * Receives one OMT address on a background task and raises audio packets, video frames and status
 * changes. StartAsync, StopAsync and DisposeAsync are serialized by a one-slot semaphore.
 * StartAsync launches a single receive loop with its own cancellation source, and StopAsync
 * cancels that loop and awaits it. The loop polls audio without waiting, then waits briefly for
 * video. When video arrives it updates Descriptor to the observed mode, and after three seconds
 * without video it reports NoSignal. Events are raised on the worker thread.
 */
using System.Diagnostics;
using BroadcastMonitor.Core;
using libomtnet;

namespace BroadcastMonitor.CommonInputs;

sealed class OmtInputSource(VideoInputDescriptor descriptor, string address, Func<bool>? allowed = null) : IVideoInputSource, IAudioInputSource
{
    private readonly SemaphoreSlim lifecycle = new(1, 1);
    private CancellationTokenSource? stop;
    private Task? worker;
    private bool disposed;
    private VideoInputStatus status = new(VideoInputState.Stopped, "Stopped");
    public VideoInputDescriptor Descriptor { get; private set; } = descriptor;
    /// <summary>
    /// Read with a volatile read because the worker thread writes the status.
    /// </summary>
    public VideoInputStatus Status => Volatile.Read(ref status);
    public event Action<VideoFrame>? FrameArrived;
    public event Action<AudioPacket>? AudioArrived;
    public event Action<VideoInputStatus>? StatusChanged;

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        await lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            RequireAllowed();
            // A second start while a worker exists does nothing. This includes a worker that has
            // already faulted, until StopAsync clears it.
            if (worker is not null)
            {
                return;
            }
            OmtRuntime.Initialize();
            // The linked source means cancelling the token passed to StartAsync also ends the
            // receive loop, not only the wait for the semaphore.
            stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            SetStatus(VideoInputState.Starting, "Connecting to OMT source…");
            // The worker is started with CancellationToken.None so its body always runs; it ends
            // only through the loop's own token checks.
            worker = Task.Run(() => ReceiveLoop(stop.Token), CancellationToken.None);
        }
        finally
        {
            lifecycle.Release();
        }
    }

    private void ReceiveLoop(CancellationToken cancellationToken)
    {
        try
        {
            RequireAllowed();
            using OMTReceive receiver = new(address, OMTFrameType.Video | OMTFrameType.Audio, OMTPreferredVideoFormat.UYVYorUYVAorP216orPA16, OMTReceiveFlags.None);
            long sequence = 0;
            long lastVideo = Stopwatch.GetTimestamp();
            while (!cancellationToken.IsCancellationRequested)
            {
                // Checked on every pass: revoking permission throws, which ends the loop with a
                // Faulted status.
                RequireAllowed();
                OMTMediaFrame frame = default;
                // A timeout of 0 only polls, so pending audio never delays the video wait below.
                // That 5 ms video wait also paces the loop.
                if (receiver.Receive(OMTFrameType.Audio, 0, ref frame))
                {
                    AudioArrived?.Invoke(OmtFrameConverter.CopyAudio(frame));
                }
                if (receiver.Receive(OMTFrameType.Video, 5, ref frame))
                {
                    // Sequence numbers start at 1 and rise by one per received video frame.
                    VideoFrame copied = OmtFrameConverter.CopyVideo(frame, ++sequence);
                    // A frame copied after a stop request is disposed rather than delivered, so no
                    // frames are raised once StopAsync has cancelled.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        copied.Dispose();
                        break;
                    }
                    lastVideo = Stopwatch.GetTimestamp();
                    VideoScanType scan = (frame.Flags & OMTVideoFlags.Interlaced) != 0 ? VideoScanType.Interlaced : VideoScanType.Progressive;
                    // Arguments follow VideoMode's order of duration then time scale, so
                    // 30000/1001 becomes FrameDuration 1001 and TimeScale 30000.
                    VideoMode observed = new("auto", "Automatic", frame.Width, frame.Height, frame.FrameRateD, frame.FrameRateN, scan);
                    // Descriptor is replaced only when the single observed mode differs from the
                    // current one.
                    if (Descriptor.Modes.Count != 1 || Descriptor.Modes[0] != observed)
                    {
                        Descriptor = Descriptor with { Modes = [observed] };
                    }
                    SetStatus(VideoInputState.Running, $"OMT · {copied.Width} × {copied.Height}");
                    Action<VideoFrame>? arrived = FrameArrived;
                    // The delegate is copied first so a handler removed concurrently cannot cause
                    // a null call. With no subscriber the copy is disposed here; otherwise it is
                    // not disposed after the handlers return.
                    if (arrived is null) copied.Dispose(); else arrived(copied);
                }
                else if (Stopwatch.GetElapsedTime(lastVideo) > TimeSpan.FromSeconds(3))
                {
                    // lastVideo starts at loop entry, so this first fires three seconds after
                    // start without video. SetStatus drops the repeats on later passes.
                    SetStatus(VideoInputState.NoSignal, "No OMT video; waiting for the sender to resume. Audio reception continues.");
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions caused by a requested stop end the loop silently. All others become a
            // Faulted status, so the task awaited in StopCoreAsync completes without throwing.
            if (!cancellationToken.IsCancellationRequested)
            {
                SetStatus(VideoInputState.Faulted, "OMT receive failed: " + ex.Message);
            }
        }
    }

    private void RequireAllowed()
    {
        if (allowed?.Invoke() == false)
        {
            throw new InvalidOperationException("OMT support requires Professional edition.");
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        await lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await StopCoreAsync().ConfigureAwait(false);
        }
        finally
        {
            lifecycle.Release();
        }
    }

    private async Task StopCoreAsync()
    {
        if (worker is null)
        {
            return;
        }
        // stop is always set while worker is set, because both are assigned together in StartAsync
        // and cleared together here.
        stop!.Cancel();
        await worker.ConfigureAwait(false);
        worker = null;
        stop.Dispose();
        stop = null;
        SetStatus(VideoInputState.Stopped, "Stopped");
    }
    private void SetStatus(VideoInputState state, string message)
    {
        VideoInputStatus next = new(state, message);
        // An identical state and message raises no event, so the loop can call this on every
        // frame.
        if (Status == next)
        {
            return;
        }
        Volatile.Write(ref status, next);
        StatusChanged?.Invoke(next);
    }

    public async ValueTask DisposeAsync()
    {
        // Waits without a token so disposal always completes its stop. Setting disposed under the
        // semaphore makes later StartAsync calls throw.
        await lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            disposed = true;
            await StopCoreAsync().ConfigureAwait(false);
        }
        finally
        {
            lifecycle.Release();
        }
    }
}

/*
 * Wraps a capture source made by a factory and keeps it alive. StartAsync opens the source and
 * starts a watchdog that calls RecoverAsync every three seconds, and RecoverAsync disposes and
 * reopens the source once no frame has arrived for six seconds. Frames, audio and status from the
 * current inner source are raised again through this object's own events, while callbacks from a
 * replaced source are dropped. One semaphore serializes start, stop, settings changes and
 * recovery. The lastCallback timestamp is written from callback threads and read by the watchdog.
 * Capture settings are kept here and applied again to every reopened source.
 */
using BroadcastMonitor.Core;

namespace BroadcastMonitor.DeckLink;

internal sealed class ReconnectingDeckLinkSource : IVideoInputSource, IAudioInputSource, IVideoInputConfiguration
{
    /// <summary>
    /// Every public operation and each recovery attempt hold this, so opening, closing and
    /// reconfiguring never overlap.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Runs on the thread pool for each start and each reconnection.
    /// </summary>
    private readonly Func<IVideoInputSource> open;
    private readonly TimeProvider clock;
    /// <summary>
    /// Pushed to each newly opened source.
    /// </summary>
    private DeckLinkCaptureSettings captureSettings = new("auto", 32, 0, "default");
    private IVideoInputSource? source;
    private Action<VideoFrame>? sourceFrames;
    private Action<AudioPacket>? sourceAudio;
    private Action<VideoInputStatus>? sourceStatus;
    private CancellationTokenSource? watchdogCancellation;
    private Task? watchdog;
    /// <summary>
    /// Clock timestamp of the last frame, open or settings change; the watchdog measures staleness
    /// from it.
    /// </summary>
    private long lastCallback;
    private bool running;
    private bool disposed;

    public VideoInputStatus Status { get; private set; } = new VideoInputStatus(VideoInputState.Stopped, "Stopped");
    internal ReconnectingDeckLinkSource(VideoInputDescriptor descriptor, Func<IVideoInputSource> open, TimeProvider? clock = null)
    {
        Descriptor = descriptor;
        this.open = open;
        this.clock = clock ?? TimeProvider.System;
    }
    public VideoInputDescriptor Descriptor { get; }
    public event Action<VideoFrame>? FrameArrived;
    public event Action<AudioPacket>? AudioArrived;
    public event Action<VideoInputStatus>? StatusChanged;
    public IReadOnlyList<InputSetting> GetSettings() => captureSettings.Describe(Descriptor);
    public async Task ApplySettingsAsync(IReadOnlyDictionary<string, string?> settings)
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Computed first but stored only after the inner source accepts the settings, so a
            // rejection leaves the saved settings unchanged.
            var next = captureSettings.Apply(settings, Descriptor);
            if (source is IVideoInputConfiguration configurable) await configurable.ApplySettingsAsync(settings).ConfigureAwait(false);
            captureSettings = next;
            // Restarts the six-second staleness window, so a pause during reconfiguration is not
            // taken for a lost device.
            Volatile.Write(ref lastCallback, clock.GetTimestamp());
        }
        finally { gate.Release(); }
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Repeated starts are ignored; if OpenAsync throws, running stays false and no
            // watchdog is created.
            if (running) return;
            await OpenAsync(cancellationToken).ConfigureAwait(false);
            running = true;
            watchdogCancellation?.Dispose();
            watchdogCancellation = new CancellationTokenSource();
            watchdog = WatchAsync(watchdogCancellation.Token);
        }
        finally { gate.Release(); }
    }

    private async Task OpenAsync(CancellationToken cancellationToken)
    {
        IVideoInputSource opened;
        try
        {
            opened = await Task.Run(open, cancellationToken).ConfigureAwait(false);
            Volatile.Write(ref source, opened);
            // Each handler captures this particular source, so its late callbacks are ignored once
            // it is closed or replaced; frames it drops are disposed here because no one else
            // receives them.
            sourceFrames = frame =>
            {
                if (Volatile.Read(ref source) == opened) Publish(frame);
                else frame.Dispose();
            };
            sourceAudio = packet =>
            {
                if (Volatile.Read(ref source) == opened) PublishAudio(packet);
            };
            sourceStatus = status =>
            {
                if (Volatile.Read(ref source) == opened) SetStatus(status);
            };
            opened.FrameArrived += sourceFrames;
            opened.StatusChanged += sourceStatus;
            if (opened is IAudioInputSource audio) audio.AudioArrived += sourceAudio;
            if (source is IVideoInputConfiguration configurable) await configurable.ApplySettingsAsync(captureSettings.Values()).ConfigureAwait(false);
            Volatile.Write(ref lastCallback, clock.GetTimestamp());
            await source.StartAsync(cancellationToken).ConfigureAwait(false);
            SetStatus(source.Status);
        }
        catch
        {
            // A failure at any step closes the partly wired source and leaves source null for the
            // next recovery attempt.
            await CloseAsync().ConfigureAwait(false);
            throw;
        }
    }

    private void Publish(VideoFrame frame)
    {
        // Only frames refresh the staleness timestamp; audio and status do not.
        Volatile.Write(ref lastCallback, clock.GetTimestamp());
        var listeners = FrameArrived;
        // A frame with no subscribers is disposed here; otherwise the listeners receive it.
        if (listeners is null) { frame.Dispose(); return; }
        listeners(frame);
    }
    private void PublishAudio(AudioPacket packet) => AudioArrived?.Invoke(packet);
    private void SetStatus(VideoInputStatus status)
    {
        Status = status;
        var listeners = StatusChanged;
        if (listeners is null) return;
        // Each listener runs on its own, so one throwing handler cannot skip the others or abort a
        // reconnect.
        foreach (Action<VideoInputStatus> listener in listeners.GetInvocationList())
        {
            try { listener(status); }
            catch (Exception ex) { System.Diagnostics.Trace.TraceError($"DeckLink status listener failed: {ex}"); }
        }
    }

    private async Task WatchAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                // With a three-second tick and a six-second threshold, a stall after a last frame
                // at t=0 is handled at the first tick at or after t=6, so somewhere between 6 and
                // 9 seconds.
                await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false);
                await RecoverAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
    }

    internal async Task RecoverAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Skips recovery while the current source reports recent callbacks itself.
            if (source is DeckLinkInputSource current && current.HasRecentCallbacks) return;
            // A null source while running means the last reopen failed, so the check falls through
            // and a retry happens on every tick.
            if (!running || disposed || source is not null && clock.GetElapsedTime(Volatile.Read(ref lastCallback)) < TimeSpan.FromSeconds(6)) return;
            SetStatus(new VideoInputStatus(VideoInputState.Starting, $"Reconnecting '{Descriptor.DisplayName}'…"));
            await CloseAsync().ConfigureAwait(false);
            // A failed reopen is reported as Starting instead of thrown, so the watchdog keeps
            // looping; only cancellation propagates.
            try { await OpenAsync(cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch (Exception ex) { SetStatus(new VideoInputStatus(VideoInputState.Starting, $"Waiting for '{Descriptor.DisplayName}' to reconnect: " + ex.GetBaseException().Message)); }
        }
        finally { gate.Release(); }
    }
    private async Task CloseAsync()
    {
        var previous = source;
        // Cleared before unsubscribing, so callbacks already in flight fail the identity check in
        // their handlers.
        Volatile.Write(ref source, null);
        if (previous is null) return;
        previous.FrameArrived -= sourceFrames;
        previous.StatusChanged -= sourceStatus;
        if (previous is IAudioInputSource audio) audio.AudioArrived -= sourceAudio;
        sourceFrames = null;
        sourceStatus = null;
        sourceAudio = null;
        // Disposal errors are only traced, so a failing device does not block reconnecting or
        // stopping.
        try { await previous.DisposeAsync().ConfigureAwait(false); }
        catch (Exception ex) { System.Diagnostics.Trace.TraceWarning($"Disconnected DeckLink cleanup failed: {ex}"); }
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        Task? pending;
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            running = false;
            // Cancelling first makes a watchdog that is waiting in its delay or on the gate give
            // up.
            watchdogCancellation?.Cancel();
            pending = watchdog;
            await CloseAsync().ConfigureAwait(false);
            SetStatus(new VideoInputStatus(VideoInputState.Stopped, "Stopped"));
        }
        finally { gate.Release(); }
        // Awaited after the gate is released because the watchdog's RecoverAsync may be waiting on
        // it; awaiting inside the gate would deadlock.
        if (pending is not null) await pending.ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        await gate.WaitAsync().ConfigureAwait(false);
        // Set under the gate so later StartAsync and ApplySettingsAsync calls throw; stopping then
        // follows the normal path.
        try { disposed = true; }
        finally { gate.Release(); }
        await StopAsync().ConfigureAwait(false);
        watchdogCancellation?.Dispose();
    }
}

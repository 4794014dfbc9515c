/*
 * Runs a camera's JPEG live-view feed on a background worker and routes camera control calls onto
 * that worker. StartAsync launches CaptureAsync, which reserves a local port pair and opens a
 * handle through ISonyApi. It then polls Read about 120 times a second, decodes each new JPEG and
 * raises FrameArrived, changing the monitoring level when delivery is unreliable. After most
 * failures it waits one second and reconnects. Control, look and LUT calls are queued as closures
 * by ControlAsync, and the worker runs one per tick against the live handle. The lifecycle
 * semaphore orders start, stop, restart and dispose, and controlConnection lets multi-step LUT and
 * look operations detect a reconnect between their steps.
 */
using System.Buffers;
using System.Diagnostics;
using System.Linq;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Sony;

internal sealed partial class SonyInputSource(ISonyApi api, SonyCameraInfo camera,
    SonyConnectionSettings settings, VideoInputDescriptor descriptor,
    Action<SonyMonitoringQuality>? qualityChanged = null,
    Func<SonyFirewallState>? inspectFirewall = null)
    : IVideoInputSource, IAsyncDisposable, IVideoInputConfiguration, ICameraControl, ICameraControlNotifications, ISonyLutControl,
      ISonyLookControl
{
    private ISonyApi _api = api;
    private SonyCameraInfo _camera = camera;
    private SonyConnectionSettings _settings = settings;
    private VideoInputDescriptor _descriptor = descriptor;
    private readonly Action<SonyMonitoringQuality>? _qualityChanged = qualityChanged;
    private readonly Func<SonyFirewallState>? _inspectFirewall = inspectFirewall;
    /// <summary>
    /// Guards _controlRequests, _controlsConnected and the controlConnection increment, so
    /// queueing, draining and connection state change together.
    /// </summary>
    private readonly object _controlSync = new();
    /// <summary>
    /// Each closure takes a handle and an error; the capture loop calls it with the open handle and
    /// null, while DisconnectControls calls it with 0 and an exception.
    /// </summary>
    private readonly Queue<Action<nint, Exception?>> _controlRequests = new();
    private bool _controlsConnected;
    /// <summary>
    /// 16 × 1024 × 1024 = 16,777,216 bytes; both buffer-growth requests and reported frame lengths
    /// above this are rejected as invalid data.
    /// </summary>
    internal const int MaxJpegBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Static, so the reservation set is shared by every instance in the process and two sources
    /// never claim the same local port pair at once.
    /// </summary>
    private static readonly Lock portsLock = new();
    private static readonly HashSet<uint> ports = [];
    /// <summary>
    /// Count of one: StartAsync, StopAsync, the restart inside ApplySettingsAsync and DisposeAsync
    /// run one at a time, so worker and stop are never replaced concurrently.
    /// </summary>
    private readonly SemaphoreSlim lifecycle = new(1, 1);
    private CancellationTokenSource? stop;
    private Task? worker;
    private bool disposed;
    /// <summary>
    /// Incremented before each decode, so the first decoded frame carries 1.
    /// </summary>
    private long sequence;
    /// <summary>
    /// Written by ApplySettingsAsync on a caller's thread and read by the worker, so every access
    /// goes through Volatile; the value 0 is labelled "Auto" in the running status.
    /// </summary>
    private int requestedQuality = (int)camera.MonitoringQuality;
    /// <summary>
    /// Bumped on every applied setting; the worker compares it with its own copy to notice a new
    /// request even when the chosen value did not change.
    /// </summary>
    private int qualityRevision;
    /// <summary>
    /// A 0/1 flag claimed with Interlocked.Exchange and shared by upload and selection, so only one
    /// LUT operation runs at a time.
    /// </summary>
    private int lutUploadActive;
    /// <summary>
    /// Incremented once per successful open; closures compare it with a value captured earlier to
    /// detect that the handle was replaced between steps.
    /// </summary>
    private long controlConnection;
    public event Action? ParametersChanged;
    /// <summary>
    /// Invokes each subscriber separately and discards its exception, so one failing handler
    /// neither skips the others nor escapes into the capture loop or DisconnectControls.
    /// </summary>
    private void NotifyParametersChanged()
    {
        // Copying the delegate first means a concurrent unsubscribe cannot turn it null between
        // the check and the loop.
        var handler = ParametersChanged;
        if (handler is null) return;
        foreach (var subscriber in handler.GetInvocationList().Cast<Action>())
            try { subscriber(); } catch (Exception) { }
    }
    /// <summary>
    /// Queues operation for the capture worker and returns a task for its result. The closure
    /// checks cancellation first, then a disconnect error, then runs operation with the live
    /// handle, routing any exception into the task. WaitAsync lets a caller stop waiting while the
    /// request is still queued; the closure still runs later but only marks the task canceled,
    /// never touching the camera.
    /// </summary>
    private Task<T> ControlAsync<T>(Func<nint, T> operation, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // RunContinuationsAsynchronously keeps code awaiting the result from running inline on the
        // capture thread when the worker completes it.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_controlSync)
        {
            // With no open handle the request fails at once instead of waiting for a reconnect.
            if (!_controlsConnected)
                return Task.FromException<T>(new InvalidOperationException(
                    "Camera is disconnected or reconnecting."));
            // At most eight requests wait at once; a ninth fails immediately with the busy message
            // rather than queueing.
            if (_controlRequests.Count >= 8)
                return Task.FromException<T>(new InvalidOperationException(
                    "Camera controls are busy. Try again."));
            _controlRequests.Enqueue((handle, error) =>
            {
                if (token.IsCancellationRequested) { completion.TrySetCanceled(token); return; }
                if (error is not null) { completion.TrySetException(error); return; }
                try { completion.TrySetResult(operation(handle)); }
                catch (Exception failure) { completion.TrySetException(failure); }
            });
        }
        return completion.Task.WaitAsync(token);
    }
    /// <summary>
    /// The read runs on the capture worker with the current handle, so it fails if the camera is
    /// disconnected or eight requests are already queued.
    /// </summary>
    public Task<IReadOnlyList<CameraParameter>> ReadParametersAsync(
        CancellationToken cancellationToken = default)
        => ControlAsync(handle => _api.ReadParameters(handle), cancellationToken);
    /// <summary>
    /// The lambda returns a dummy true so the void SetParameter call fits ControlAsync's
    /// Func&lt;nint, T&gt; shape.
    /// </summary>
    public async Task SetParameterAsync(string id, ulong value,
        CancellationToken cancellationToken = default)
        => await ControlAsync(handle => { _api.SetParameter(handle, id, value); return true; },
            cancellationToken).ConfigureAwait(false);
    /// <summary>
    /// Clears the connected flag and drains the queue under one lock, so no request can slip in
    /// after the drain; each drained request faults its caller's task. Subscribers are notified
    /// after the lock is released.
    /// </summary>
    private void DisconnectControls()
    {
        lock (_controlSync)
        {
            _controlsConnected = false;
            while (_controlRequests.TryDequeue(out var request))
                request(0, new InvalidOperationException(
                    "Camera disconnected before the control request completed."));
        }
        NotifyParametersChanged();
    }
    internal SonyCaptureStatistics Statistics { get; } = new();

    public VideoInputDescriptor Descriptor => _descriptor;
    public VideoInputStatus Status { get; private set; } = new(VideoInputState.Stopped, "Stopped");
    public event Action<VideoFrame>? FrameArrived;
    public event Action<VideoInputStatus>? StatusChanged;
    /// <summary>
    /// Returns early when the new status equals the current one by ==, so repeated identical
    /// updates from the polling loop are not logged or raised again.
    /// </summary>
    private void SetStatus(VideoInputState state, string message)
    {
        var next = new VideoInputStatus(state, message);
        if (next == Status) return;
        Status = next;
        SonyCaptureLog.Write(Descriptor.Id, next);
        StatusChanged?.Invoke(next);
    }
    /// <summary>
    /// Does nothing when a worker already exists, even a finished one; Validate runs before any
    /// state is touched, so a settings error leaves the source stopped.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        await lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (worker is not null) return;
            _settings.Validate(_camera);
            stop = new();
            SetStatus(VideoInputState.Starting, "Connecting Sony camera");
            worker = Task.Run(() => CaptureAsync(stop.Token));
        }
        finally { lifecycle.Release(); }
    }
    /// <summary>
    /// Accepts a base port from 49152 to 65534 excluding two listed values, and additionally
    /// requires port + 1 to avoid two listed values. ReservePort only tries odd ports, so port + 1
    /// is always even and only the direct exclusions apply there: 55001 is accepted, while 55003
    /// and 55005 are skipped.
    /// </summary>
    internal static bool IsUsablePortPair(uint port)
        => port is >= 49152 and < 65535 and not 55003 and not 55005 &&
           port + 1u is not (55001 or 55003);
    /// <summary>
    /// Exposes a single choice whose current value is read from requestedQuality, so it reflects an
    /// applied setting even before the worker has switched.
    /// </summary>
    public IReadOnlyList<InputSetting> GetSettings() =>
    [
        new InputSetting(
            "sony-quality",
            "Monitoring resolution / frame rate",
            ((SonyMonitoringQuality)Volatile.Read(in requestedQuality)).ToString(),
            SonyMonitoringFormats.Choices,
            "Auto starts at 1024×576 / 30 fps and steps down after sustained unreliable delivery. " +
            "Formats shown are for PXW-Z200 / HXR-NX800; other cameras may differ. Changing format interrupts live view briefly.")
    ];
    /// <summary>
    /// Stores the requested quality and bumps qualityRevision before taking the lifecycle lock, so
    /// a healthy running worker adopts the change on its next tick without a restart.
    /// </summary>
    public async Task ApplySettingsAsync(IReadOnlyDictionary<string, string> values)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (!values.TryGetValue("sony-quality", out var selected)) return;
        // Enum.TryParse also accepts numeric strings such as "7", so IsDefined is what rejects
        // numbers outside the enumeration.
        if (!Enum.TryParse<SonyMonitoringQuality>(selected, out var quality) ||
            !Enum.IsDefined(quality))
            throw new ArgumentException("Invalid Sony monitoring quality.");
        Volatile.Write(ref requestedQuality, (int)quality);
        Interlocked.Increment(ref qualityRevision);
        _qualityChanged?.Invoke(quality);
        await lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            // Checked again after the wait, because DisposeAsync may have run while this call was
            // waiting for the semaphore.
            ObjectDisposedException.ThrowIf(disposed, this);
            // Only a worker that has returned, or is reporting Faulted, is restarted; for example,
            // a worker that ran out of lower levels after a format error is started again with the
            // new quality.
            if (worker is not null && (worker.IsCompleted ||
                Status.State == VideoInputState.Faulted))
            {
                await StopCoreAsync().ConfigureAwait(false);
                SetStatus(VideoInputState.Starting, "Applying Sony monitoring quality");
                stop = new();
                worker = Task.Run(() => CaptureAsync(stop.Token));
            }
        }
        finally { lifecycle.Release(); }
    }
    /// <summary>
    /// Scans odd ports 55001, 55003 … 55997 and claims the first one that passes IsUsablePortPair,
    /// is not held by another instance and is reported free by the API. Holding portsLock across
    /// the API probe stops two instances from both passing the probe and claiming the same port.
    /// </summary>
    private uint ReservePort()
    {
        lock (portsLock)
            for (uint port = 55001; port < 55999; port += 2)
                if (IsUsablePortPair(port) && !ports.Contains(port) &&
                    _api.IsMonitoringPortPairAvailable(port))
                {
                    ports.Add(port);
                    return port;
                }
        throw new InvalidOperationException("No free local Sony monitoring port (55001–55999).");
    }
    /// <summary>
    /// Worker body: the outer loop opens and reconnects, while the inner loop polls one open
    /// handle. jpeg receives each read and may grow on request, and previous keeps the last
    /// published JPEG for duplicate detection. Both are pooled and returned, and the port released,
    /// in the final finally block.
    /// </summary>
    private async Task CaptureAsync(CancellationToken token)
    {
        byte[] jpeg = ArrayPool<byte>.Shared.Rent(256 * 1024);
        byte[] previous = ArrayPool<byte>.Shared.Rent(256 * 1024);
        uint port = 0;
        var firewall = new SonyFirewallDiagnostic(_inspectFirewall);
        string receiveHint = "";
        bool logDiagnostics = SonyCaptureLog.Enabled;
        // Timing counters are gathered when capture logging is on or the AppContext switch is set;
        // otherwise every Statistics call is skipped.
        bool collectStatistics = logDiagnostics || (AppContext.TryGetSwitch(
            "BroadcastMonitor.SonyCaptureStatistics", out bool enabled) && enabled);
        long started = Stopwatch.GetTimestamp();
        long lastReport = started;
        SonyCaptureSnapshot reported = collectStatistics ? Statistics.Snapshot() : default;
        long received = 0;
        // The auto-quality state starts from the requested quality at elapsed time zero and zero
        // frames received.
        int revision = Volatile.Read(ref qualityRevision);
        var quality = new SonyAutoQuality((SonyMonitoringQuality)Volatile.Read(ref requestedQuality),
            TimeSpan.Zero, received);
        try
        {
            port = ReservePort();
            // A tick of 1/120 s, about 8.3 ms, paces the inner polling loop; the one timer serves
            // every reconnect and is disposed when the worker exits.
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1d / 120));
            while (!token.IsCancellationRequested)
            {
                nint handle = 0;
                try
                {
                    // Re-checked before each open, so a quality change made while disconnected is
                    // used by the next connection.
                    int revisionAtLevel = Volatile.Read(ref qualityRevision);
                    if (revisionAtLevel != revision)
                    {
                        revision = revisionAtLevel;
                        quality = new SonyAutoQuality((SonyMonitoringQuality)Volatile.Read(
                            ref requestedQuality), Stopwatch.GetElapsedTime(started), received);
                    }
                    // Level 1 maps to Low and 2 to Standard; any other value, such as 3, opens
                    // with High.
                    var selectedQuality = quality.Level switch
                    {
                        1 => SonyMonitoringQuality.Low,
                        2 => SonyMonitoringQuality.Standard,
                        _ => SonyMonitoringQuality.High
                    };
                    // The with expression passes a modified copy of the camera record, leaving
                    // _camera as configured.
                    handle = _api.Open(_camera with { MonitoringQuality = selectedQuality },
                        _settings, port);
                    // Controls are enabled only after Open succeeds, and the counter increment
                    // marks the new connection for look and LUT closures.
                    lock (_controlSync)
                    {
                        _controlsConnected = true;
                        controlConnection++;
                    }
                    NotifyParametersChanged();
                    ulong controlRevision = 0;
                    TimeSpan nextControlNotice = TimeSpan.Zero;
                    int activeLevel = quality.Level;
                    // Restarts the reliability window at open time, so time spent connecting is
                    // not judged as poor delivery.
                    quality.ResetWindow(Stopwatch.GetElapsedTime(started), received);
                    if (collectStatistics) Statistics.ResetFrameIdentity();
                    long lastFrame = Stopwatch.GetTimestamp();
                    // Zero length means the first frame always counts as new, because valid frames
                    // are at least one byte.
                    int previousLength = 0;
                    uint previousNumber = 0;
                    while (!token.IsCancellationRequested)
                    {
                        Action<nint, Exception?>? controlRequest;
                        // At most one request runs per tick, synchronously on this thread with the
                        // live handle, so a slow control operation delays the next Read.
                        lock (_controlSync) _controlRequests.TryDequeue(out controlRequest);
                        if (controlRequest is not null) controlRequest(handle, null);
                        TimeSpan now = Stopwatch.GetElapsedTime(started);
                        // Control-revision polling happens at most every 100 ms and only while
                        // someone subscribes to ParametersChanged.
                        if (ParametersChanged is not null && now >= nextControlNotice)
                        {
                            nextControlNotice = now + TimeSpan.FromMilliseconds(100);
                            ulong latestRevision = _api.ControlRevision(handle);
                            if (latestRevision != controlRevision)
                            {
                                controlRevision = latestRevision;
                                NotifyParametersChanged();
                            }
                        }
                        // A new request mid-connection rebuilds the auto-quality state and resets
                        // lastFrame, so the stall timers start fresh for the new request.
                        revisionAtLevel = Volatile.Read(ref qualityRevision);
                        if (revisionAtLevel != revision)
                        {
                            revision = revisionAtLevel;
                            quality = new SonyAutoQuality((SonyMonitoringQuality)Volatile.Read(
                                ref requestedQuality), now, received);
                            lastFrame = Stopwatch.GetTimestamp();
                        }
                        quality.Observe(now, received);
                        // Ten seconds without a new image forces a downgrade; at the lowest level
                        // the level stays put and the 15-second check below ends the connection
                        // instead.
                        if (Stopwatch.GetElapsedTime(lastFrame) > TimeSpan.FromSeconds(10))
                            quality.Downgrade("no new camera images for 10 seconds",
                                now, received);
                        // A level change is sent to the camera on the same handle rather than by
                        // reopening. Duplicate detection, the reliability window and the stall
                        // timer are reset because frames in the new format follow.
                        if (activeLevel != quality.Level)
                        {
                            SetStatus(VideoInputState.Connected,
                                $"Sony · switching to {SonyMonitoringFormats.LevelLabel(quality.Level)} · {quality.Reason}");
                            _api.SetQuality(handle, quality.Level);
                            activeLevel = quality.Level;
                            previousLength = 0;
                            previousNumber = 0;
                            quality.ResetWindow(Stopwatch.GetElapsedTime(started), received);
                            if (collectStatistics) Statistics.ResetFrameIdentity();
                            lastFrame = Stopwatch.GetTimestamp();
                        }
                        long readStarted = collectStatistics ? Stopwatch.GetTimestamp() : 0;
                        // Status 0 delivers a frame, 1 means nothing new, 2 asks for a bigger
                        // buffer through image.Required, and any other value ends this connection.
                        int status = _api.Read(handle, jpeg, out var image);
                        if (collectStatistics)
                            Statistics.Read(Stopwatch.GetTimestamp() - readStarted);
                        if (status == 2)
                        {
                            // The requested size must exceed the current buffer and stay within
                            // MaxJpegBytes. For a 262,144-byte buffer and Required of 300,000, a
                            // pooled array of at least 300,000 bytes replaces it and the read
                            // repeats on the next tick.
                            if (image.Required <= jpeg.Length || image.Required > MaxJpegBytes)
                                throw new InvalidDataException("Invalid Sony JPEG buffer request.");
                            byte[] larger = ArrayPool<byte>.Shared.Rent((int)image.Required);
                            ArrayPool<byte>.Shared.Return(jpeg, false);
                            jpeg = larger;
                        }
                        else if (status is not (0 or 1))
                            throw new InvalidDataException("Invalid Sony capture result.");
                        else
                        {
                            if (status == 1 && collectStatistics) Statistics.EmptyRead();
                            if (status == 0)
                            {
                                uint length = image.Length;
                                // The reported length must be 1 to MaxJpegBytes and fit in the
                                // buffer before it is used as a span length.
                                if (length is < 1 or > MaxJpegBytes || length > jpeg.Length)
                                    throw new InvalidDataException("Invalid Sony JPEG length.");
                                int jpegLength = (int)length;
                                // A frame counts as new when its length, frame number or bytes
                                // differ from the last published one; exact repeats are only
                                // counted as duplicates and are neither decoded nor published.
                                if (jpegLength != previousLength || image.Frame != previousNumber ||
                                    !jpeg.AsSpan(0, jpegLength).SequenceEqual(previous.AsSpan(0, previousLength)))
                                {
                                    receiveHint = "";
                                    // The count of new frames is what the auto-quality state
                                    // measures delivery by.
                                    received++;
                                    if (collectStatistics) Statistics.Received(image);
                                    long decodeStarted = collectStatistics ? Stopwatch.GetTimestamp() : 0;
                                    VideoFrame frame;
                                    try
                                    {
                                        // A decode failure is counted and rethrown, ending this
                                        // connection through the general catch, which reconnects.
                                        frame = Decode(jpeg, jpegLength, ++sequence,
                                            Stopwatch.GetElapsedTime(started));
                                    }
                                    catch
                                    {
                                        if (collectStatistics) Statistics.DecodeFailed();
                                        throw;
                                    }
                                    if (collectStatistics)
                                        Statistics.Decoded(Stopwatch.GetTimestamp() - decodeStarted);
                                    // previous grows only when the new frame would not fit; its
                                    // old contents are overwritten by the copy below.
                                    if (previous.Length < jpegLength)
                                    {
                                        byte[] larger = ArrayPool<byte>.Shared.Rent(jpegLength);
                                        ArrayPool<byte>.Shared.Return(previous, false);
                                        previous = larger;
                                    }
                                    jpeg.AsSpan(0, jpegLength).CopyTo(previous);
                                    previousLength = jpegLength;
                                    previousNumber = image.Frame;
                                    lastFrame = Stopwatch.GetTimestamp();
                                    string mode = Volatile.Read(ref requestedQuality) == 0 ? "Auto" : "Fixed";
                                    string reduced = string.IsNullOrEmpty(quality.Reason)
                                        ? "" : " · reduced: " + quality.Reason;
                                    SetStatus(VideoInputState.Running,
                                        $"Sony · {frame.Width}×{frame.Height} · {mode} target: {SonyMonitoringFormats.LevelLabel(quality.Level)}{reduced} · JPEG monitoring");
                                    // With no subscriber the decoded frame is disposed here;
                                    // otherwise it is handed to the handler and not disposed in
                                    // this method.
                                    var handler = FrameArrived;
                                    if (handler is null) frame.Dispose();
                                    else
                                    {
                                        long publishStarted = collectStatistics ? Stopwatch.GetTimestamp() : 0;
                                        handler(frame);
                                        if (collectStatistics)
                                            Statistics.Published(Stopwatch.GetTimestamp() - publishStarted);
                                    }
                                }
                                else if (collectStatistics) Statistics.Duplicate();
                            }
                            // Every five seconds rates are logged as the change since the last
                            // snapshot divided by elapsed seconds: 150 new frames in 5 s logs 30.0
                            // fps, and 5,000,000 JPEG bytes in 5 s logs 5,000,000 × 8 / 5 /
                            // 1,000,000 = 8.00 Mbps.
                            TimeSpan reportElapsed = logDiagnostics
                                ? Stopwatch.GetElapsedTime(lastReport) : TimeSpan.Zero;
                            if (logDiagnostics && reportElapsed >= TimeSpan.FromSeconds(5))
                            {
                                var snapshot = Statistics.Snapshot();
                                SonyCaptureLog.Write(Descriptor.Id, new(Status.State,
                                    $"Sony capture: {(snapshot.NewJpegFrames - reported.NewJpegFrames) / reportElapsed.TotalSeconds:F1} new JPEG fps; {(snapshot.Reads - reported.Reads) / reportElapsed.TotalSeconds:F1} reads/s; {(snapshot.Frames - reported.Frames) / reportElapsed.TotalSeconds:F1} decoded fps; {(snapshot.PublishedFrames - reported.PublishedFrames) / reportElapsed.TotalSeconds:F1} published fps; SDK gaps={snapshot.SdkFrameGaps}; empty={snapshot.EmptyReads}; duplicates={snapshot.Duplicates}; decode failures={snapshot.DecodeFailures}; JPEG {(snapshot.JpegBytes - reported.JpegBytes) * 8 / reportElapsed.TotalSeconds / 1_000_000:F2} Mbps; publish lifetime avg {snapshot.AveragePublishMs:F3} ms; SDK read lifetime avg/max {snapshot.AverageReadMs:F2}/{snapshot.MaximumReadMs:F2} ms; decode lifetime avg/max {snapshot.AverageDecodeMs:F2}/{snapshot.MaximumDecodeMs:F2} ms. {_api.DescribeConnection(handle)}"));
                                reported = snapshot;
                                lastReport = Stopwatch.GetTimestamp();
                            }
                            // The time since the last new frame drives three steps: a firewall
                            // inspection, a fault after 15 s and a status message after 2 s.
                            TimeSpan gap = Stopwatch.GetElapsedTime(lastFrame);
                            // The inspection result replaces receiveHint, which the next new frame
                            // clears and which is appended to the 15-second error.
                            if (SonyFirewallDiagnostic.ShouldInspect(gap,
                                gap >= TimeSpan.FromSeconds(5) && _api.IsMonitoringDeliveryActive(handle)))
                                receiveHint = await firewall.SuggestAsync(_camera.Address,
                                    _settings.LocalAddress, port,
                                    Stopwatch.GetElapsedTime(started), token)
                                    .ConfigureAwait(false);
                            if (gap > TimeSpan.FromSeconds(15))
                                throw new IOException("No new Sony live-view frames for 15 seconds. " +
                                    _api.DescribeConnection(handle) + " " + receiveHint);
                            if (gap > TimeSpan.FromSeconds(2))
                                SetStatus(VideoInputState.Connected,
                                    string.IsNullOrEmpty(receiveHint)
                                        ? _api.DescribeConnection(handle)
                                        : receiveHint);
                            // The tick wait returns false only when the timer is disposed, which
                            // ends the inner loop.
                            if (!await timer.WaitForNextTickAsync(token).ConfigureAwait(false)) break;
                        }
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
                catch (SonyMonitoringFormatException formatException)
                {
                    // A format rejection steps down a level and reconnects after the delay; when
                    // no lower level remains the worker reports Faulted and returns, leaving a
                    // restart to ApplySettingsAsync.
                    if (quality.Downgrade(formatException.Message,
                        Stopwatch.GetElapsedTime(started), received))
                    {
                        SetStatus(VideoInputState.Connected,
                            "Sony Auto · " + quality.Reason + " · trying " +
                            SonyMonitoringFormats.LevelLabel(quality.Level));
                    }
                    else
                    {
                        SetStatus(VideoInputState.Faulted, formatException.Message);
                        return;
                    }
                }
                catch (SonyMonitoringReceiveException receiveProblem)
                {
                    // The firewall is inspected only when the API reports delivery as active, and
                    // the hint is appended to the retry status.
                    if (_api.IsMonitoringDeliveryActive(handle))
                    {
                        receiveHint = await firewall.SuggestAsync(_camera.Address, _settings.LocalAddress,
                            port, Stopwatch.GetElapsedTime(started), token).ConfigureAwait(false);
                    }
                    SetStatus(VideoInputState.Connected, $"Sony: {receiveProblem.Message} {receiveHint} · retrying");
                }
                catch (SonyMonitoringConflictException localConflict)
                {
                    // The old firewall hint is cleared because this retry reason has nothing to do
                    // with delivery.
                    receiveHint = "";
                    SetStatus(VideoInputState.Connected,
                        "Sony: " + localConflict.Message + " · retrying");
                }
                catch (SonyConnectionRejectedException rejectedLane)
                {
                    // A rejected connection is not retried; the worker reports Faulted and exits.
                    SetStatus(VideoInputState.Faulted, rejectedLane.Message);
                    return;
                }
                catch (Exception failure)
                {
                    // Any other failure, including the 15-second stall and invalid read results,
                    // is shown as a retry and the loop reconnects after the delay.
                    SetStatus(VideoInputState.Connected,
                        "Sony: " + failure.Message + " · retrying");
                }
                finally
                {
                    // Controls are disconnected before the handle closes, so no queued closure can
                    // run against a closed handle; a handle of 0 means Open never succeeded.
                    DisconnectControls();
                    if (handle != 0) _api.Close(handle);
                }
                // One second between reconnect attempts; a cancellation during the wait leaves the
                // outer loop through the outer catch.
                await Task.Delay(1_000, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // Reached by failures outside the per-connection handling, such as ReservePort finding
            // no free port.
            SetStatus(VideoInputState.Faulted, "Sony: " + exception.Message);
        }
        finally
        {
            // Runs on every exit path, so both pooled buffers are returned and the port
            // reservation is released even after a fault.
            ArrayPool<byte>.Shared.Return(jpeg, false);
            ArrayPool<byte>.Shared.Return(previous, false);
            if (port != 0) lock (portsLock) ports.Remove(port);
        }
    }
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        await lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { await StopCoreAsync().ConfigureAwait(false); }
        finally { lifecycle.Release(); }
    }
    /// <summary>
    /// Caller must hold lifecycle. Cancels the worker and awaits it; the finally clears worker and
    /// stop and reports Stopped even if the await throws.
    /// </summary>
    private async Task StopCoreAsync()
    {
        if (worker is null) return;
        stop!.Cancel();
        try { await worker.ConfigureAwait(false); }
        finally
        {
            worker = null;
            stop.Dispose();
            stop = null;
            SetStatus(VideoInputState.Stopped, "Stopped");
        }
    }
    /// <summary>
    /// Sets disposed before stopping, so later StartAsync or ApplySettingsAsync calls throw; a
    /// second dispose returns early.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            if (disposed) return;
            disposed = true;
            await StopCoreAsync().ConfigureAwait(false);
        }
        finally { lifecycle.Release(); }
    }

    /// <summary>
    /// The first request reads the look snapshot and the connection counter in one worker step, so
    /// the counter matches the handle that produced the snapshot. When the snapshot's Look is
    /// uint.MaxValue it returns without a name. Otherwise it asks for names and polls every 120 ms
    /// for about two seconds until the name status is no longer Pending.
    /// </summary>
    public async Task<SonyLookSettings> ReadLookSettingsAsync(CancellationToken cancellationToken = default)
    {
        var first = await ControlAsync(handle => (_api.ReadLookSnapshot(handle), controlConnection),
            cancellationToken).ConfigureAwait(false);
        SonyLookSnapshot snapshot = first.Item1;
        long connection = first.Item2;
        if (snapshot.Look == uint.MaxValue) return snapshot.Describe(null);

        // Each later step fails when the connection counter differs from the one captured first,
        // so the name cannot come from a newer connection.
        async Task<T> ReadCameraAsync<T>(Func<nint, T> read) => await ControlAsync(handle =>
        {
            if (controlConnection != connection)
                throw new InvalidOperationException("The camera connection changed. Refresh to check the new connection.");
            return read(handle);
        }, cancellationToken).ConfigureAwait(false);

        // When the name request is unsupported or fails for a connection reason, a fresh snapshot
        // is described without a name; that fallback fails too if the connection changed.
        try { await ReadCameraAsync(handle => { _api.RequestBaseLookNames(handle); return true; }).ConfigureAwait(false); }
        catch (Exception error) when (error is NotSupportedException or InvalidOperationException)
        {
            return (await ReadCameraAsync(_api.ReadLookSnapshot).ConfigureAwait(false)).Describe(null);
        }

        long started = Stopwatch.GetTimestamp();
        do
        {
            // Snapshot and name are read in the same worker step, so the name belongs to the look
            // just read.
            var result = await ReadCameraAsync(handle =>
            {
                var snapshot = _api.ReadLookSnapshot(handle);
                if (snapshot.Look == uint.MaxValue)
                    return (snapshot, SonyLutNameStatus.Unavailable, (string?)null);
                try
                {
                    var (status, name) = _api.ReadBaseLookName(handle, snapshot.Look);
                    return (snapshot, status, name);
                }
                catch (Exception error) when (error is NotSupportedException or InvalidOperationException)
                {
                    return (snapshot, SonyLutNameStatus.Unavailable, null);
                }
            }).ConfigureAwait(false);
            snapshot = result.snapshot;
            if (result.Item2 != SonyLutNameStatus.Pending) return result.snapshot.Describe(result.Item3);
            await Task.Delay(120, cancellationToken).ConfigureAwait(false);
        } while (Stopwatch.GetElapsedTime(started) < TimeSpan.FromSeconds(2));
        // After the two-second limit the latest snapshot is described without a name.
        return snapshot.Describe(null);
    }

    public Task<SonyLutAvailability> ReadLutAvailabilityAsync(CancellationToken cancellationToken = default) =>
        ControlAsync(_api.ReadLutAvailability, cancellationToken);

    /// <summary>
    /// Slot must be 1 to 16. BeginLutUpload and the connection counter are captured in one worker
    /// step, then the import is polled every 150 ms for up to 30 s before the uploaded LUT is
    /// selected. stage records how far the operation got so a failure is reported accordingly.
    /// CancellationToken.None means only a disconnect or busy queue interrupts it.
    /// </summary>
    public async Task<SonyLutUploadResult> UploadAndActivateLutAsync(string cubePath, int slot)
    {
        if (slot is < 1 or > 16) throw new ArgumentOutOfRangeException(nameof(slot));
        // Exchange returns the previous value; 1 means another LUT operation holds the flag. This
        // return is outside the try, so the finally never clears a flag owned by the other
        // operation.
        if (Interlocked.Exchange(ref lutUploadActive, 1) != 0)
            return new(SonyLutUploadOutcome.Failed, "Another LUT upload is in progress.");
        var stage = SonyLutUploadOutcome.Failed;
        try
        {
            long connection = await ControlAsync(handle =>
            {
                _api.BeginLutUpload(handle, cubePath, slot);
                return controlConnection;
            }, CancellationToken.None).ConfigureAwait(false);
            Task<T> CameraAsync<T>(Func<nint, T> operation) => ControlAsync(handle =>
            {
                if (controlConnection != connection)
                    throw new InvalidOperationException("The camera connection changed.");
                return operation(handle);
            }, CancellationToken.None);
            stage = SonyLutUploadOutcome.UploadUnconfirmed;
            var started = Stopwatch.GetTimestamp();
            while (true)
            {
                var result = await CameraAsync(_api.PollLutUpload).ConfigureAwait(false);
                if (result == SonyLutImportState.Imported) break;
                // Any state other than Imported or Pending is a definite rejection, reported as
                // Failed with the matching message from ImportFailure.
                if (result != SonyLutImportState.Pending)
                    return new(SonyLutUploadOutcome.Failed, ImportFailure(result));
                if (Stopwatch.GetElapsedTime(started) >= TimeSpan.FromSeconds(30))
                    return new(stage, "The camera did not confirm upload. Check the selected slot before trying again.");
                await Task.Delay(150).ConfigureAwait(false);
            }
            stage = SonyLutUploadOutcome.UploadedOnly;
            return await SelectUploadedLutAsync(cubePath, slot, connection).ConfigureAwait(false);
        }
        catch (Exception error) when (error is InvalidOperationException or NotSupportedException)
        {
            // A connection change or unsupported call maps to a message by stage: while polling it
            // becomes "Upload could not be confirmed", and during selection it names the slot as
            // uploaded.
            string detail = stage switch
            {
                SonyLutUploadOutcome.UploadedOnly =>
                    $"Uploaded to User {slot}; activation could not be confirmed. ",
                SonyLutUploadOutcome.UploadUnconfirmed =>
                    "Upload could not be confirmed. ",
                _ => "Upload could not start. "
            };
            return new(stage, detail + error.Message);
        }
        finally { Volatile.Write(ref lutUploadActive, 0); }
    }

    /// <summary>
    /// Selects a LUT already in a user slot: reads the current connection counter and runs the same
    /// selection steps as after an upload, under the same single-operation flag.
    /// </summary>
    public async Task<SonyLutUploadResult> SelectUploadedLutAsync(string fileName, int slot)
    {
        if (slot is < 1 or > 16) throw new ArgumentOutOfRangeException(nameof(slot));
        if (Interlocked.Exchange(ref lutUploadActive, 1) != 0)
            return new(SonyLutUploadOutcome.Failed, "Another LUT operation is in progress.");
        try
        {
            long connection = await ControlAsync(_ => controlConnection, CancellationToken.None)
                .ConfigureAwait(false);
            return await SelectUploadedLutAsync(fileName, slot, connection).ConfigureAwait(false);
        }
        catch (Exception error) when (error is InvalidOperationException or NotSupportedException)
        {
            return new(SonyLutUploadOutcome.UploadedOnly,
                $"User {slot} selection could not be confirmed. {error.Message}");
        }
        finally { Volatile.Write(ref lutUploadActive, 0); }
    }

    /// <summary>
    /// Two phases, each limited to five seconds and polling every 150 ms, with every step bound to
    /// connection. First it finds the Base Look named after the file without its extension, so
    /// "Film.cube" looks for "Film", asking for names again at least 500 ms apart while the name is
    /// Missing. Then it selects that look and waits until the camera reports it steadily.
    /// </summary>
    private async Task<SonyLutUploadResult> SelectUploadedLutAsync(string path, int slot, long connection)
    {
        Task<T> Camera<T>(Func<nint, T> operation) => ControlAsync(handle =>
        {
            if (controlConnection != connection)
                throw new InvalidOperationException("The camera connection changed.");
            return operation(handle);
        }, CancellationToken.None);
        SonyLutUploadResult Unconfirmed(string detail) => new(SonyLutUploadOutcome.UploadedOnly,
            $"Uploaded to User {slot}; selection could not be confirmed. {detail} Check Paint/Look → Base Look → Select.");

        string name = Path.GetFileNameWithoutExtension(path);
        await Camera(handle => { _api.RequestBaseLookNames(handle); return true; }).ConfigureAwait(false);
        long started = Stopwatch.GetTimestamp();
        long refreshed = started;
        uint target = 0;
        while (Stopwatch.GetElapsedTime(started) < TimeSpan.FromSeconds(5))
        {
            var (status, tallyLine) = await Camera(handle => _api.FindBaseLook(handle, name)).ConfigureAwait(false);
            if (status == SonyLutNameStatus.Found)
            {
                target = tallyLine;
                break;
            }
            // Ambiguous and Unavailable end the search at once; Pending or Missing keep polling
            // until the five-second limit.
            if (status == SonyLutNameStatus.Ambiguous)
                return Unconfirmed("More than one Base Look matches the uploaded filename.");
            if (status == SonyLutNameStatus.Unavailable)
                return Unconfirmed("The camera did not provide its Base Look names.");
            if (status == SonyLutNameStatus.Missing &&
                Stopwatch.GetElapsedTime(refreshed) >= TimeSpan.FromMilliseconds(500))
            {
                await Camera(handle => { _api.RequestBaseLookNames(handle); return true; }).ConfigureAwait(false);
                refreshed = Stopwatch.GetTimestamp();
            }
            await Task.Delay(150).ConfigureAwait(false);
        }
        // target stays 0 when the search timed out, so nothing is selected.
        if (target == 0) return Unconfirmed("The uploaded filename did not appear in the camera’s Base Look list.");

        started = Stopwatch.GetTimestamp();
        long matchingSince = 0;
        bool requested = false;
        ulong beforeWrite = 0;
        SonyBaseLookState last = default;
        while (Stopwatch.GetElapsedTime(started) < TimeSpan.FromSeconds(5))
        {
            // The write flag stays true until the API reports a write applied; after that the
            // calls only read back the state.
            var (state, writeApplied) = await Camera(handle =>
                _api.SelectBaseLook(handle, target, !requested)).ConfigureAwait(false);
            last = state;
            if (writeApplied)
            {
                requested = true;
                beforeWrite = state.Revision;
            }
            // A match needs a readable state naming the target and, once a write was applied, a
            // revision different from the one seen at the write. It must hold for 750 ms in a row,
            // and any mismatch restarts the timer.
            if (state.Readable != 0 && state.Current == target &&
                (!requested || state.Revision != beforeWrite))
            {
                matchingSince = matchingSince == 0 ? Stopwatch.GetTimestamp() : matchingSince;
                if (Stopwatch.GetElapsedTime(matchingSince) >= TimeSpan.FromMilliseconds(750))
                    return new(SonyLutUploadOutcome.Activated,
                        $"The camera reports the uploaded LUT in User {slot} selected as Base Look.");
            }
            else matchingSince = 0;
            await Task.Delay(150).ConfigureAwait(false);
        }
        // The message is chosen from the last state read: unreadable, a different look, or a match
        // that never stayed stable long enough.
        return Unconfirmed(last.Readable == 0
            ? "The camera did not return a current Base Look."
            : last.Current != target ? "The camera still reports a different Base Look."
            : "The camera did not confirm a stable Base Look change.");
    }

    /// <summary>
    /// Maps each rejection state to a user message; any state not listed falls back to the generic
    /// media and import message.
    /// </summary>
    private static string ImportFailure(SonyLutImportState result) => result switch
    {
        SonyLutImportState.InvalidName => "The camera rejected the LUT filename.",
        SonyLutImportState.Busy => "The camera is busy.",
        SonyLutImportState.StorageFull => "The camera reports that its storage is full.",
        SonyLutImportState.InvalidSlot => "The camera rejected the selected User slot.",
        SonyLutImportState.InvalidFile => "The camera rejected the LUT file. Check its format and camera compatibility.",
        _ => "The camera rejected the upload. Check that media is inserted and LUT import is enabled."
    };
}

/*
 * Runs a publisher that advertises one source in a shared catalog, accepts named-pipe control
 * connections, and writes video and audio payloads into per-subscriber shared-memory track
 * buffers. The constructor claims a named mutex for the source ID, upserts the descriptor, and
 * then starts a listener loop and a one-second heartbeat. Each accepted pipe becomes a Session
 * that runs a hello handshake and then serves describe, subscribe, format-acceptance and
 * unsubscribe requests. Publish calls fan out under the owner's gate to every session holding a
 * buffer for that track. Status and reconfiguration changes bump the revision, rewrite the catalog
 * and push SourceChanged to sessions. Wherever both the owner's gate and a session's sync are
 * held, the gate is entered first.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Zenvarex.Transport;

/// <summary>
/// Hosts one upstream media source and serves a bounded number of discovery/control
/// and shared-memory data connections.
/// </summary>
public sealed class TransportSource : IAsyncDisposable {
    /// <summary>
    /// Shared by every source in this process. It becomes the descriptor's InstanceId and part of
    /// the control pipe name, so each process run advertises a distinct endpoint even for the same
    /// source ID.
    /// </summary>
    private static readonly Guid ProcessInstanceId = Guid.NewGuid();
    private readonly Catalog catalog;
    /// <summary>
    /// Named mutex keyed by the source ID. If the name already existed, the constructor throws
    /// identityCollision. Otherwise the mutex is held until DisposeAsync.
    /// </summary>
    private readonly Mutex identity;
    /// <summary>
    /// Guards descriptor, tracks and every TrackState, memoryBytes and disposed. Sessions enter it
    /// before their own sync.
    /// </summary>
    private readonly Lock gate = new();
    /// <summary>
    /// Lets only one ReconfigureAsync run at a time. DisposeAsync also acquires it, so teardown
    /// waits for an in-flight reconfiguration.
    /// </summary>
    private readonly SemaphoreSlim reconfigure = new(1, 1);
    private readonly PublisherOptions options;
    private readonly Dictionary<Guid, TrackState> tracks;
    private readonly ConcurrentDictionary<Guid, Session> sessions = new();
    /// <summary>
    /// Holds the control-loop task of each accepted pipe until a continuation removes it. Its count
    /// caps concurrent connections.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Task> connections = new();
    private readonly CancellationTokenSource shutdown = new();
    private readonly Task listener;
    private readonly Task heartbeat;
    private SourceDescriptor descriptor;
    /// <summary>
    /// Total bytes of shared-memory buffers reserved by all sessions, including generations still
    /// on offer. It is checked against MaxSharedMemoryBytes.
    /// </summary>
    private long memoryBytes;
    private bool disposed;
    /// <summary>Gets the first exception raised by a background listener or heartbeat task, if any.</summary>
    public Exception? BackgroundError { get; private set; }
    /// <summary>Gets the first transient transport exception observed on a client connection, if any.</summary>
    public Exception? LastConnectionError { get; private set; }

    /// <summary>Gets the currently advertised immutable source snapshot.</summary>
    public SourceDescriptor Descriptor { get { using (gate.EnterScope()) return descriptor.Snapshot(); } }
    /// <summary>Gets the number of currently attached subscribers of any track kind.</summary>
    public int SubscriberCount => sessions.Values.Count(session => session.IsSubscribed);
    /// <summary>Gets the number of currently attached video subscribers.</summary>
    public int VideoSubscriberCount => sessions.Values.Count(session => session.HasVideoSubscription);

    /// <summary>Creates and atomically advertises a heterogeneous source on the same-user machine.</summary>
    public TransportSource(Guid sourceId, string name, string applicationId,
        string applicationName, IEnumerable<TrackDescriptor> tracks, PublisherOptions? options = null) {
        // Identity strings must be non-blank and at most 128 characters. Null options fall back to
        // defaults before the limits are checked.
        if (sourceId == Guid.Empty || string.IsNullOrWhiteSpace(name) || name.Length > 128 ||
            string.IsNullOrWhiteSpace(applicationId) || applicationId.Length > 128 ||
            string.IsNullOrWhiteSpace(applicationName) || applicationName.Length > 128)
            throw new ArgumentException("Valid source identity, name and application identity are required.");
        this.options = options ?? new();
        if (this.options.MaxSubscribers is < 1 or > 128 || this.options.MaxSharedMemoryBytes <= 0)
            throw new ArgumentException("Invalid publisher limits.");
        var ownedUpstreams = TransportRouting.Normalize(this.options.UpstreamSourceIds);
        var owned = tracks.Select(track => track.Snapshot()).ToArray();
        // Tracks are counted after Snapshot(). Zero or more than eight tracks, or any repeated
        // TrackId, is rejected before any OS object is created.
        if (owned.Length is < 1 or > 8 || owned.Select(track => track.TrackId).Distinct().Count() != owned.Length)
            throw new ArgumentException("A source requires 1–8 uniquely identified tracks.");
        foreach (var track in owned) track.Validate();
        this.tracks = owned.ToDictionary(track => track.TrackId, track => new TrackState(track));
        // The mutex is created only after every argument check, so a rejected argument never
        // claims the source ID. When the name already exists, this handle is disposed before
        // throwing.
        identity = WindowsObjects.Mutex($@"{WindowsObjects.Prefix}.Source.{sourceId:N}", out bool created);
        if (!created) { identity.Dispose(); throw new TransportException("identityCollision", "Another publisher owns this source ID."); }
        var instanceId = ProcessInstanceId;
        using var current = Process.GetCurrentProcess();
        // Revision starts at 1 and the state at Ready. The control endpoint joins the process
        // instance ID and the source ID.
        descriptor = new() {
            SourceId = sourceId, InstanceId = instanceId, Name = name,
            ApplicationId = applicationId, ApplicationName = applicationName, Revision = 1, State = SourceState.Ready,
            Tracks = owned, UpstreamSourceIds = ownedUpstreams,
            ControlEndpoint = $@"{WindowsObjects.PipePrefix}.{instanceId:N}.{sourceId:N}",
            ProcessId = current.Id, ProcessCreationTimeUtc = current.StartTime.ToUniversalTime().ToFileTimeUtc(),
            HeartbeatQpc = TransportClock.Timestamp
        };
        // If the catalog cannot be opened or written, everything created so far is released before
        // rethrowing. catalog may still be null when its own constructor failed.
        try { catalog = new Catalog(); catalog.Upsert(descriptor); }
        catch { catalog?.Dispose(); identity.Dispose(); shutdown.Dispose(); reconfigure.Dispose(); throw; }
        // The background loops start only after the descriptor is in the catalog.
        listener = ListenAsync(); heartbeat = HeartbeatAsync();
    }

    /// <summary>
    /// Replaces upstream cone dependencies without changing track identities,
    /// acceptance, or live data sessions.
    /// </summary>
    public void UpdateDependencies(IEnumerable<Guid> upstreamSourceIds) {
        var normalized = TransportRouting.Normalize(upstreamSourceIds);
        using (gate.EnterScope()) {
            ObjectDisposedException.ThrowIf(disposed, this);
            // An unchanged, normalized dependency list returns without bumping the revision.
            if (descriptor.UpstreamSourceIds.SequenceEqual(normalized)) return;
            var next = descriptor with {
                UpstreamSourceIds = normalized, Revision = descriptor.Revision + 1,
                HeartbeatQpc = TransportClock.Timestamp
            };
            // The catalog is written before the field is replaced, so a throwing Upsert leaves
            // both the advertised and the in-memory descriptor as they were. Unlike
            // UpdateStatusAsync, this sends no SourceChanged to sessions.
            catalog.Upsert(next);
            descriptor = next;
        }
    }

    /// <summary>
    /// Publishes one exact packed raster. The source assigns monotonic
    /// frame identity; zero duration means unspecified.
    /// </summary>
    public int PublishVideo(Guid trackId, ReadOnlySpan<byte> pixels, long timestampQpc,
        long durationQpc = 0, bool discontinuity = false) {
        // The whole publish holds the gate, so it cannot interleave with reconfiguration,
        // subscription or session disposal. Sequence numbers stay ordered per track.
        using var _ = gate.EnterScope();
        var track = GetTrack(trackId, TrackKind.Video);
        // The span must be exactly the format's PayloadBytes long, and negative timestamps or
        // durations are rejected.
        if (pixels.Length != track.Descriptor.Video!.PayloadBytes || timestampQpc < 0 || durationQpc < 0)
            throw new ArgumentException("Invalid raster length or timestamp.");
        // For format code 1 with Alpha 0, byte 3 of every 4-byte pixel must be 255. Rows are
        // indexed by Stride, so padding past Width*4 is never inspected; with Width 2 and Stride
        // 16, the first two rows check offsets 3, 7, 19 and 23.
        if (track.Descriptor.Video.PixelFormat == 1 && track.Descriptor.Video.Alpha == 0) {
            var video = track.Descriptor.Video;
            for (int y = 0; y < video.Height; y++) for (int x = 0; x < video.Width; x++)
                if (pixels[y * video.Stride + x * 4 + 3] != 255) throw new ArgumentException("Opaque video requires alpha 255.");
        }
        // The sequence advances before the publish check, so payloads dropped while reconfiguring
        // or not ready still consume numbers, and checked arithmetic throws instead of wrapping.
        // Sequence 1 is always flagged as a discontinuity, which also covers the first frame after
        // a reconfiguration resets the TrackState.
        var sequence = checked(++track.Sequence);
        if (track.Reconfiguring || !CanPublish(track)) return 0;
        int attempted = 0;
        // Returns how many sessions accepted the write. This is 0 when nobody subscribes to the
        // track.
        foreach (var session in sessions.Values)
            if (session.Publish(trackId, pixels, sequence, timestampQpc, durationQpc, discontinuity || sequence == 1)) attempted++;
        return attempted;
    }

    /// <summary>
    /// Publishes an ordered interleaved PCM packet containing whole frames.
    /// </summary>
    public int PublishAudio(Guid trackId, ReadOnlySpan<float> samples, long timestampQpc,
        bool discontinuity = false) {
        using var _ = gate.EnterScope();
        var track = GetTrack(trackId, TrackKind.Audio);
        var format = track.Descriptor.Audio!;
        // With 2 channels and MaxFramesPerPacket 480, 960 samples pass as 480 frames, 961 fail as
        // a partial frame, and 962 fail as 481 frames.
        if (samples.Length == 0 || samples.Length % format.Channels != 0 || samples.Length / format.Channels > format.MaxFramesPerPacket ||
            timestampQpc < 0) throw new ArgumentException("Audio packets must contain complete sample frames within the negotiated limit.");
        // Every sample is scanned for NaN or infinity before any track state changes.
        foreach (var sample in samples) if (!float.IsFinite(sample)) throw new ArgumentException("PCM samples must be finite.");
        int frames = samples.Length / format.Channels;
        var sequence = checked(++track.Sequence);
        // The packet's starting sample index is captured before advancing. Like Sequence, it
        // advances even when the packet is then dropped.
        var sampleIndex = track.SampleIndex;
        track.SampleIndex = checked(track.SampleIndex + (uint)frames);
        if (track.Reconfiguring || !CanPublish(track)) return 0;
        // Duration in clock ticks is frames * Frequency / SampleRate, rounded. For example, 480
        // frames at 48000 Hz with a 10,000,000 Hz clock gives 100,000 ticks.
        long duration = checked((long)Math.Round((double)frames * TransportClock.Frequency / format.SampleRate));
        int attempted = 0;
        // Float samples are handed over as their raw bytes, together with the frame count and
        // starting sample index.
        foreach (var session in sessions.Values)
            if (session.Publish(trackId, MemoryMarshal.AsBytes(samples), sequence, timestampQpc, duration,
                discontinuity || sequence == 1, sampleIndex, frames)) attempted++;
        return attempted;
    }

    /// <summary>
    /// Both the source and the track must be Ready or Running. Any other state silently drops the
    /// payload.
    /// </summary>
    private bool CanPublish(TrackState track) => descriptor.State is SourceState.Ready or SourceState.Running &&
        track.Descriptor.State is SourceState.Ready or SourceState.Running;

    private TrackState GetTrack(Guid id, TrackKind kind) {
        ObjectDisposedException.ThrowIf(disposed, this);
        // A known track ID of the other kind is rejected the same way as an unknown ID.
        if (!tracks.TryGetValue(id, out var track) || track.Descriptor.Kind != kind) throw new ArgumentException("Unknown or mismatched track.");
        return track;
    }

    /// <summary>
    /// Advances source revision, updates catalog and live subscriber lifecycle,
    /// and publishes a typed <c>SourceChanged</c> notification.
    /// </summary>
    public async Task UpdateStatusAsync(string name, SourceState state,
        CancellationToken cancellationToken = default) {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 128 || !Enum.IsDefined(state))
            throw new ArgumentException("Invalid name or state.");
        SourceDescriptor snapshot;
        using (gate.EnterScope()) {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Name, state and revision change together under the gate. The catalog entry gets a
            // fresh HeartbeatQpc, while the snapshot sent to sessions keeps the descriptor's
            // value.
            descriptor = descriptor with { Name = name, State = state, Revision = descriptor.Revision + 1 };
            snapshot = descriptor.Snapshot();
            catalog.Upsert(snapshot with { HeartbeatQpc = TransportClock.Timestamp });
        }
        // Notifications are sent after the gate is released, so pipe writes never block
        // publishing. A session whose send fails or is cancelled is disposed inside NotifyAsync
        // rather than failing this call.
        await Task.WhenAll(sessions.Values.Select(session => session.NotifyAsync("SourceChanged", snapshot, cancellationToken)))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Atomically rebuilds one track's format and payload mapping, obtains
    /// subscriber acceptance of the new generation, and publishes it with a
    /// higher source revision. Incompatible subscribers are disconnected.
    /// </summary>
    public async Task ReconfigureAsync(TrackDescriptor replacement,
        CancellationToken cancellationToken = default) {
        // The replacement is snapshotted and validated before waiting on the semaphore.
        replacement = replacement.Snapshot();
        replacement.Validate();
        await reconfigure.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            Session[] affected;
            using (gate.EnterScope()) {
                // Marking the track makes the publish methods drop its payloads and makes
                // Subscribe reject with sourceChanged, so the session list taken here cannot gain
                // subscribers to the old format. GetTrack requires the ID to exist with the same
                // kind.
                GetTrack(replacement.TrackId, replacement.Kind).Reconfiguring = true;
                affected = sessions.Values.ToArray();
            }
            // Sessions offer their new generation and wait for acceptance concurrently. Sessions
            // without this track return at once, and those that do not accept in time are
            // disposed.
            await Task.WhenAll(affected.Select(session => session.ReplaceAsync(replacement)))
                .ConfigureAwait(false);
            SourceDescriptor snapshot;
            using (gate.EnterScope()) {
                ObjectDisposedException.ThrowIf(disposed, this);
                // A new TrackState replaces the old one. This clears Reconfiguring and restarts
                // Sequence and SampleIndex at zero.
                tracks[replacement.TrackId] = new(replacement);
                descriptor = descriptor with {
                    Revision = descriptor.Revision + 1,
                    Tracks = [.. tracks.Values.Select(track => track.Descriptor)]
                };
                snapshot = descriptor.Snapshot();
                catalog.Upsert(snapshot with { HeartbeatQpc = TransportClock.Timestamp });
            }
            // These notifications use the shutdown token rather than the caller's, so cancelling
            // the caller cannot stop the announcement once the new format is committed.
            await Task.WhenAll(sessions.Values.Select(session =>
                session.NotifyAsync("SourceChanged", snapshot, shutdown.Token))).ConfigureAwait(false);
        } finally { reconfigure.Release(); }
    }

    private async Task ListenAsync() {
        // Cancellation caused by shutdown is a normal exit. Any other failure is stored in
        // BackgroundError and cancels shutdown, which also stops the heartbeat and every session
        // loop.
        try {
            while (!shutdown.IsCancellationRequested) {
                // A fresh pipe instance is created for each accept, and a failed wait disposes it
                // before the exception leaves the loop.
                var pipe = WindowsObjects.PipeServer(descriptor.ControlEndpoint);
                try { await pipe.WaitForConnectionAsync(shutdown.Token).ConfigureAwait(false); }
                catch { pipe.Dispose(); throw; }
                // Pipes failing IsSameSession are closed at once, as is any connection beyond
                // twice MaxSubscribers; with MaxSubscribers 4, a ninth concurrent pipe is dropped.
                if (!WindowsObjects.IsSameSession(pipe.SafePipeHandle) ||
                    connections.Count >= options.MaxSubscribers * 2) { pipe.Dispose(); continue; }
                var id = Guid.NewGuid();
                var session = new Session(this, pipe);
                // The session is registered before its loop starts, so publishing and
                // notifications reach it as soon as it subscribes.
                sessions[id] = session;
                var task = RunSessionAsync(id, session);
                connections[id] = task;
                // The continuation drops the finished task from connections. RunSessionAsync has
                // already removed the session by then.
                _ = task.ContinueWith(_ => connections.TryRemove(id, out _), TaskScheduler.Default);
            }
        } catch (OperationCanceledException) when (shutdown.IsCancellationRequested) {
        } catch (Exception exception) { BackgroundError = exception; shutdown.Cancel(); }
    }

    private async Task RunSessionAsync(Guid id, Session session) {
        // However the control loop ends, the session leaves the map and releases its pipe, buffers
        // and reserved memory.
        try { await session.RunAsync().ConfigureAwait(false); }
        finally { sessions.TryRemove(id, out _); session.Dispose(); }
    }

    private async Task HeartbeatAsync() {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try {
            // Each tick rewrites the catalog entry with a fresh HeartbeatQpc under the gate, so it
            // never races a revision change. Failures other than shutdown cancellation are stored
            // in BackgroundError and cancel shutdown.
            while (await timer.WaitForNextTickAsync(shutdown.Token).ConfigureAwait(false))
                using (gate.EnterScope()) catalog.Upsert(descriptor with { HeartbeatQpc = TransportClock.Timestamp });
        } catch (OperationCanceledException) when (shutdown.IsCancellationRequested) {
        } catch (Exception exception) { BackgroundError = exception; shutdown.Cancel(); }
    }

    /// <summary>Stops listening, disconnects subscribers, removes the catalog entry, and closes ownership.</summary>
    public async ValueTask DisposeAsync() {
        // Only the first call proceeds. Setting disposed under the gate makes later API calls and
        // Subscribe fail.
        using (gate.EnterScope()) { if (disposed) return; disposed = true; }
        shutdown.Cancel();
        // Disposing sessions closes their pipes, which ends pending reads so the connection tasks
        // can finish.
        foreach (var session in sessions.Values) session.Dispose();
        await Task.WhenAll([listener, heartbeat]).ConfigureAwait(false);
        await Task.WhenAll(connections.Values).ConfigureAwait(false);
        // Acquiring the semaphore lets an in-flight ReconfigureAsync finish before the catalog
        // entry is removed.
        await reconfigure.WaitAsync().ConfigureAwait(false);
        // Removal is keyed by both source and instance ID. The catalog, mutex and semaphore are
        // released even if removal throws.
        try { catalog.Remove(descriptor.SourceId, descriptor.InstanceId); }
        finally { catalog.Dispose(); identity.Dispose(); reconfigure.Release(); }
    }

    /// <summary>
    /// Mutable per-track state, read and written only under the owner's gate.
    /// </summary>
    private sealed class TrackState(TrackDescriptor descriptor) {
        internal TrackDescriptor Descriptor = descriptor;
        internal ulong Sequence;
        internal ulong SampleIndex;
        internal bool Reconfiguring;
    }

    /// <summary>
    /// One control connection. It owns the pipe, the buffers of its single subscription and any
    /// pending format offers.
    /// </summary>
    private sealed class Session(TransportSource owner, NamedPipeServerStream pipe) : IDisposable {
        private readonly Lock sync = new();
        /// <summary>
        /// Serializes writes from the control loop, notifications and format offers, which can run
        /// concurrently on one pipe.
        /// </summary>
        private readonly SemaphoreSlim writes = new(1, 1);
        private readonly Dictionary<Guid, TrackBuffer> buffers = new();
        /// <summary>
        /// Pending generation offers keyed by generation ID. Each is completed by an AcceptFormat
        /// request or cancelled by Dispose.
        /// </summary>
        private readonly Dictionary<Guid, (Guid TrackId, TaskCompletionSource<bool> Acceptance)> offers = new();
        private Guid subscriptionId;
        /// <summary>
        /// Bytes this session added to owner.memoryBytes, returned to it in Dispose.
        /// </summary>
        private long reservedBytes;
        private bool closed;
        internal bool IsSubscribed { get { using (sync.EnterScope()) return buffers.Count > 0 && !closed; } }
        internal bool HasVideoSubscription { get {
            using (sync.EnterScope()) return !closed && buffers.Values.Any(buffer => buffer.Resources.Descriptor.Kind == TrackKind.Video);
        } }
        internal bool Publish(Guid id, ReadOnlySpan<byte> bytes, ulong sequence, long timestamp,
            long duration, bool discontinuity, ulong sampleIndex = 0, int frames = 0) {
            // Returns false when the session is closed or not subscribed to the track; otherwise
            // returns the buffer's own Write result.
            using (sync.EnterScope())
                return !closed && buffers.TryGetValue(id, out var buffer) &&
                    buffer.Write(bytes, sequence, timestamp, duration, discontinuity, sampleIndex, frames);
        }
        internal async Task RunAsync() {
            try {
                using var helloTimeout = CancellationTokenSource.CreateLinkedTokenSource(owner.shutdown.Token);
                // The hello must arrive and be answered within five seconds, and the wait also
                // ends on shutdown.
                helloTimeout.CancelAfter(TimeSpan.FromSeconds(5));
                var first = await Wire.ReadAsync(pipe, helloTimeout.Token).ConfigureAwait(false);
                var hello = Wire.Body<HelloBody>(first);
                // A wrong message type, a major version other than 1, a negative minor or a
                // different clock frequency yields versionMismatch. Otherwise, a null feature list
                // or any feature outside the supported set yields unsupportedFeature.
                string? error = first.Type != "Hello" || hello.Major != 1 || hello.Minor < 0 ||
                    hello.QpcFrequency != TransportClock.Frequency ? "versionMismatch" :
                    hello.RequiredFeatures is null || hello.RequiredFeatures.Any(feature => feature is not (
                        "video.bgra8.latest" or "video.uyvy8.latest" or "video.v210.latest" or "video.r210.latest" or
                        "audio.f32.ordered" or "video.bgra32f.latest" or "video.rgbFamilies.v1" or "video.conversionCosts.v1"))
                        ? "unsupportedFeature" : null;
                // On a rejected hello, the error reply is sent and the loop ends, closing the
                // connection.
                if (error is not null) {
                    await SendAsync("Error", first.RequestId, new ErrorBody(error,
                        "Protocol version, clock or required features are unsupported."), helloTimeout.Token).ConfigureAwait(false);
                    return;
                }
                await SendAsync("HelloAccepted", first.RequestId, new HelloBody(1,
                    0, ["video.bgra8.latest", "video.uyvy8.latest", "video.v210.latest",
                        "video.r210.latest", "video.bgra32f.latest", "video.rgbFamilies.v1", "audio.f32.ordered", "video.conversionCosts.v1"], TransportClock.Frequency), helloTimeout.Token).ConfigureAwait(false);
                // Requests are handled one at a time. A TransportException becomes an Error reply
                // with its code and the loop continues, while any other exception ends the
                // session.
                while (!owner.shutdown.IsCancellationRequested) {
                    var request = await Wire.ReadAsync(pipe, owner.shutdown.Token).ConfigureAwait(false);
                    try {
                        switch (request.Type) {
                            case "DescribeSource":
                                await SendAsync("SourceDescription", request.RequestId, owner.Descriptor, owner.shutdown.Token).ConfigureAwait(false);
                                break;
                            case "DescribeVideoConversionCosts":
                                VideoConversionCostCatalog catalog;
                                // Argument and overflow failures from the cost calculation reach
                                // the client as malformedRequest.
                                try { catalog = VideoConversionCosts.Describe(Wire.Body<ConversionCostsBody>(request).CandidateFormats); }
                                catch (Exception exception) when (exception is ArgumentException or OverflowException) {
                                    throw new TransportException("malformedRequest", exception.Message);
                                }
                                await SendAsync("VideoConversionCosts", request.RequestId, catalog, owner.shutdown.Token).ConfigureAwait(false);
                                break;
                            case "Subscribe":
                                var accepted = Subscribe(Wire.Body<SubscribeBody>(request));
                                await SendAsync("SubscriptionAccepted", request.RequestId, accepted, owner.shutdown.Token).ConfigureAwait(false);
                                break;
                            case "AcceptFormat":
                                var acceptance = Wire.Body<GenerationBody>(request);
                                using (sync.EnterScope()) {
                                    // The acceptance must name a pending generation and the same
                                    // track that generation was offered for.
                                    if (!offers.TryGetValue(acceptance.GenerationId, out var offer) || offer.TrackId != acceptance.TrackId)
                                        throw new TransportException("malformedRequest", "Unknown format acceptance.");
                                    // TrySetResult makes a duplicate acceptance harmless. The
                                    // source runs continuations asynchronously, so ReplaceAsync
                                    // does not resume inside this lock.
                                    offer.Acceptance.TrySetResult(true);
                                }
                                break;
                            case "Unsubscribe":
                                // Returning ends the loop, after which RunSessionAsync disposes
                                // the session and its buffers.
                                await SendAsync("Unsubscribed", request.RequestId, new EmptyBody(), owner.shutdown.Token).ConfigureAwait(false);
                                return;
                            default:
                                throw new TransportException("malformedRequest", "Unknown control message.");
                        }
                    } catch (TransportException exception) {
                        await SendAsync("Error", request.RequestId, new ErrorBody(exception.Code, exception.Message), owner.shutdown.Token).ConfigureAwait(false);
                    }
                }
            } catch (Exception exception) {
                // End of stream, cancellation and disposal count as ordinary disconnects; other
                // failures are stored in LastConnectionError.
                if (exception is not EndOfStreamException and not OperationCanceledException and not ObjectDisposedException)
                    owner.LastConnectionError = exception;
            }
        }
        private AcceptedBody Subscribe(SubscribeBody request) {
            using (owner.gate.EnterScope())
            using (sync.EnterScope()) {
                // Checks run in a fixed order, so the error code reflects the first failing rule:
                // connection state, source availability, revision, track list, track state, then
                // limits.
                if (closed || buffers.Count > 0) throw new TransportException("malformedRequest", "Connection is closed or already subscribed.");
                if (request.SourceId != owner.descriptor.SourceId || owner.disposed ||
                    owner.descriptor.State is SourceState.Stopped or SourceState.Faulted)
                    throw new TransportException("sourceUnavailable", "Source is unavailable.");
                // The client must present the current revision. Any track still reconfiguring also
                // yields sourceChanged.
                if (request.ExpectedRevision != owner.descriptor.Revision ||
                    owner.tracks.Values.Any(track => track.Reconfiguring))
                    throw new TransportException("sourceChanged", "Source changed; refresh its description.");
                if (request.TrackIds is not { Length: > 0 } || request.TrackIds.Distinct().Count() != request.TrackIds.Length ||
                    request.TrackIds.Any(id => !owner.tracks.ContainsKey(id)))
                    throw new TransportException("unsupportedFormat", "Select distinct available tracks.");
                if (request.TrackIds.Any(id => owner.tracks[id].Descriptor.State is SourceState.Stopped or SourceState.Faulted))
                    throw new TransportException("sourceUnavailable", "Selected track is unavailable.");
                long reserved = request.TrackIds.Sum(id => TrackBuffer.SizeOf(owner.tracks[id].Descriptor));
                // The limit is compared by subtraction: with a 64 MiB limit and 48 MiB in use, a
                // 20 MiB request fails because 20 > 64 - 48.
                if (owner.SubscriberCount >= owner.options.MaxSubscribers ||
                    reserved > owner.options.MaxSharedMemoryBytes - owner.memoryBytes)
                    throw new TransportException("resourceLimit", "Publisher subscriber or memory limit reached.");
                subscriptionId = Guid.NewGuid();
                try {
                    // If creating a buffer throws, those already created are disposed and nothing
                    // is added to memoryBytes, because the reservation is recorded only after all
                    // buffers succeed.
                    foreach (var id in request.TrackIds) buffers[id] = TrackBuffer.Create(
                        owner.descriptor.InstanceId, subscriptionId, owner.tracks[id].Descriptor);
                    owner.memoryBytes += reserved; reservedBytes = reserved;
                    return new(subscriptionId, [.. buffers.Values.Select(buffer => buffer.Resources)]);
                } catch { foreach (var buffer in buffers.Values) buffer.Dispose(); buffers.Clear(); throw; }
            }
        }

        internal async Task ReplaceAsync(TrackDescriptor replacement) {
            TrackBuffer? fresh = null; Guid acceptedGeneration = Guid.Empty;
            // I/O, cancellation, disposal and Win32 failures close the whole session. finally
            // disposes a generation that was never swapped in.
            try {
                using (owner.gate.EnterScope())
                using (sync.EnterScope()) {
                    // Sessions that are closed or not subscribed to this track take no part.
                    if (closed || !buffers.ContainsKey(replacement.TrackId)) return;
                    long bytes = TrackBuffer.SizeOf(replacement);
                    if (bytes > owner.options.MaxSharedMemoryBytes - owner.memoryBytes)
                        throw new TransportException("resourceLimit", "Generation replacement exceeds memory limit.");
                    // The new generation is reserved while the old one stays counted, so both
                    // count toward the limit until the swap. Adding it to reservedBytes lets
                    // Dispose return it if the handover fails.
                    owner.memoryBytes += bytes; reservedBytes += bytes;
                    fresh = TrackBuffer.Create(owner.descriptor.InstanceId, subscriptionId, replacement);
                    // The offer is registered under sync, so an AcceptFormat arriving right after
                    // FormatOffered finds it.
                    offers[fresh.Resources.GenerationId] = (replacement.TrackId,
                        new(TaskCreationOptions.RunContinuationsAsynchronously));
                }
                Task<bool> acceptance;
                using (sync.EnterScope()) acceptance = offers[fresh.Resources.GenerationId].Acceptance.Task;
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(owner.shutdown.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(5));
                // FormatOffered and the acceptance wait share one five-second timeout that also
                // ends on shutdown, and FormatActivated reuses it.
                await SendAsync("FormatOffered", null, new FormatBody(replacement.TrackId,
                    fresh.Resources), timeout.Token).ConfigureAwait(false);
                await acceptance.WaitAsync(timeout.Token).ConfigureAwait(false);
                using (owner.gate.EnterScope())
                using (sync.EnterScope()) {
                    // If the session closed while waiting, Dispose has already returned the
                    // reserved bytes, and finally disposes the unused buffer.
                    if (closed) return;
                    var old = buffers[replacement.TrackId]; buffers[replacement.TrackId] = fresh;
                    acceptedGeneration = fresh.Resources.GenerationId;
                    offers.Remove(fresh.Resources.GenerationId);
                    long oldBytes = old.Resources.MappingBytes;
                    // Only the old mapping size is subtracted, since the new generation's bytes
                    // were reserved earlier. Clearing fresh stops finally from disposing the
                    // buffer now in use.
                    old.Dispose(); owner.memoryBytes -= oldBytes; reservedBytes -= oldBytes;
                    fresh = null;
                }
                await SendAsync("FormatActivated", null,
                    new GenerationBody(replacement.TrackId, acceptedGeneration), timeout.Token).ConfigureAwait(false);
            } catch (Exception exception) when (exception is IOException or OperationCanceledException
                or ObjectDisposedException or System.ComponentModel.Win32Exception) { Dispose(); }
            finally { fresh?.Dispose(); }
        }

        internal async Task NotifyAsync(string type, object body, CancellationToken token) {
            // A failed, cancelled or disposed send closes this session instead of propagating to
            // the broadcasting caller.
            try { await SendAsync(type, null, body, token).ConfigureAwait(false); }
            catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException) { Dispose(); }
        }

        /// <summary>
        /// Every outgoing message passes through the writes semaphore.
        /// </summary>
        private Task SendAsync(string type, Guid? id, object body, CancellationToken token) => Wire.WriteAsync(pipe, writes, Wire.Create(type, id, body), token);

        public void Dispose() {
            using (owner.gate.EnterScope())
            using (sync.EnterScope()) {
                // Only the first call proceeds. It closes the pipe, cancels pending offers so
                // waiting replacements end, disposes all buffers and returns reservedBytes to the
                // owner's total.
                if (closed) return;
                closed = true; pipe.Dispose();
                foreach (var offer in offers.Values) offer.Acceptance.TrySetCanceled();
                offers.Clear();
                foreach (var buffer in buffers.Values) buffer.Dispose(); buffers.Clear();
                owner.memoryBytes -= reservedBytes; reservedBytes = 0;
            }
        }
    }
}

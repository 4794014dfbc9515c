/*
 * Connects to a publisher over a local named pipe, checks protocol version and clock frequency
 * with a Hello exchange, and then sends requests whose replies are matched by a GUID request id. A
 * background reader loop, started in the constructor, completes waiting requests and applies
 * publisher notifications (source changes, format offers and activations) under the shared lock.
 * Subscribing opens a buffer for each accepted track, and ReadAvailable drains a buffer,
 * converting video payloads to the format the receiver capabilities resolved. When the reader loop
 * ends for any reason, it marks the connection lost, closes every buffer and fails outstanding
 * requests. DisposeAsync sends Unsubscribe when subscribed and then waits for that loop.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Zenvarex.Transport;

public sealed class TransportSubscription : IAsyncDisposable
{
    /// <summary>
    /// Guards connected, disposed, descriptor and the four track dictionaries; requests is a
    /// concurrent dictionary and is used without it.
    /// </summary>
    private readonly Lock gate = new();
    private readonly NamedPipeClientStream pipe;
    /// <summary>
    /// Single-permit semaphore handed to every Wire.WriteAsync call, shared by request writes and
    /// the reader loop's AcceptFormat message.
    /// </summary>
    private readonly SemaphoreSlim writes = new(1, 1);
    /// <summary>
    /// Cancelled by the reader's cleanup, by a failed buffer read and by DisposeAsync; it stops the
    /// reader loop and is linked into every request timeout.
    /// </summary>
    private readonly CancellationTokenSource shutdown = new();
    /// <summary>
    /// Pending requests keyed by request id; the reader completes an entry and RequestAsync removes
    /// it in every outcome.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<Message>> requests = new();
    private readonly Dictionary<Guid, TrackBuffer> buffers = [];
    /// <summary>
    /// Buffers opened for offered formats, keyed by generation id, held until FormatActivated swaps
    /// them in; pendingDeliveryTracks runs in parallel with the same keys.
    /// </summary>
    private readonly Dictionary<Guid, TrackBuffer> pendingGenerations = [];
    /// <summary>
    /// Per-track format handed to callers after capability resolution, which may differ from the
    /// native format in the buffer's resources.
    /// </summary>
    private readonly Dictionary<Guid, TrackDescriptor> deliveryTracks = [];
    private readonly Dictionary<Guid, TrackDescriptor> pendingDeliveryTracks = [];
    private readonly ReceiverCapabilities capabilities;
    private readonly Task reader;
    private SourceDescriptor descriptor;
    /// <summary>
    /// Starts true because the constructor only runs after the pipe has connected.
    /// </summary>
    private bool connected = true, disposed;
    private string[] peerFeatures = [];
    public bool IsConnected { get { using (gate.EnterScope()) return connected; } }
    public Exception? DisconnectReason { get; private set; }
    public SourceDescriptor Descriptor { get { using (gate.EnterScope()) return descriptor.Snapshot(); } }
    /// <summary>
    /// Lists the delivered formats, not the native formats the publisher writes.
    /// </summary>
    public IReadOnlyList<TrackDescriptor> Tracks { get { using (gate.EnterScope()) return [.. deliveryTracks.Values.Select(track => track.Snapshot())]; } }
    public Guid SubscriptionId { get; private set; }
    /// <summary>
    /// The reader loop starts here, before Hello is sent, because every reply, Hello's included,
    /// arrives through that loop.
    /// </summary>
    private TransportSubscription(NamedPipeClientStream pipe, SourceDescriptor descriptor, ReceiverCapabilities capabilities)
    { this.pipe=pipe; this.descriptor=descriptor.Snapshot(); this.capabilities=capabilities.Snapshot(); reader=ReadControlAsync(); }
    /// <summary>
    /// Uses a short-lived connection with no subscription, so disposing it sends no Unsubscribe.
    /// </summary>
    public static async Task<SourceDescriptor> DescribeAsync(SourceDescriptor discovered, CancellationToken cancellationToken=default)
    {
        await using var connection=await OpenAsync(discovered,new(),cancellationToken).ConfigureAwait(false);
        var message=await connection.RequestAsync("DescribeSource",new object(),cancellationToken).ConfigureAwait(false);
        return Wire.Body<SourceDescriptor>(message);
    }
    public static async Task<VideoConversionCostCatalog> DescribeVideoConversionCostsAsync(SourceDescriptor discovered,IEnumerable<VideoFormat> candidateFormats,CancellationToken cancellationToken=default)
    {
        // Only the Source of each Native-operation entry is kept; the reply must draw every cost
        // entry from these sources.
        VideoFormat[] formats=VideoConversionCosts.Describe(candidateFormats).Costs.Where(cost=>cost.Operation==VideoConversionOperation.Native).Select(cost=>cost.Source).ToArray();
        await using var connection=await OpenAsync(discovered,new(),cancellationToken).ConfigureAwait(false);
        // Checked after Hello, and on failure the await using disposes the connection.
        if(!connection.peerFeatures.Contains("video.conversionCosts.v1",StringComparer.Ordinal))
            throw new TransportException("unsupportedFeature","Peer does not advertise conversion costs; estimates are unknown.");
        var message=await connection.RequestAsync("DescribeVideoConversionCosts",new ConversionCostsBody(formats),cancellationToken).ConfigureAwait(false);
        if(message.Type!="VideoConversionCosts") throw new TransportException("malformedRequest","Unexpected cost response.");
        var catalog=Wire.Body<VideoConversionCostCatalog>(message);
        // Accepts only model version 1, the fixed scope and between 1 and 40 entries.
        if(catalog.ModelVersion!=1 || catalog.Scope!="zenvarex-conversion-only" || catalog.Costs is not {Length:var count} || count<1 || count>40) throw new TransportException("malformedRequest","Invalid cost catalog.");
        // Each entry must be non-null, use a requested source, have non-negative counts and, if
        // present, a finite non-negative time, and its destination, operation and both loss flags
        // must together match a locally known option for that source.
        foreach(var cost in catalog.Costs) if(cost is null || !formats.Contains(cost.Source) || cost.EstimatedWorkUnits<0 || cost.BytesReadPerFrame<0 || cost.BytesWrittenPerFrame<0 || cost.MillisecondsPerFrame is {} value && (!double.IsFinite(value) || value<0) || !VideoConversionCosts.GetOptions(cost.Source).Any(known=>known.Destination==cost.Destination && known.Operation==cost.Operation && known.MayLosePrecision==cost.MayLosePrecision && known.MayClipExcursions==cost.MayClipExcursions)) throw new TransportException("malformedRequest","Invalid conversion cost path.");
        return catalog;
    }
    public static async Task<TransportSubscription> ConnectAsync(SourceDescriptor discovered,IEnumerable<Guid>? trackIds=null,ReceiverCapabilities? capabilities=null,CancellationToken cancellationToken=default)
    {
        var connection=await OpenAsync(discovered,capabilities??new(),cancellationToken).ConfigureAwait(false);
        try {
            var describeReply=await connection.RequestAsync("DescribeSource",new object(),cancellationToken).ConfigureAwait(false);
            var source=Wire.Body<SourceDescriptor>(describeReply);
            // With no explicit selection, every advertised track is requested.
            var selected=(trackIds?.ToArray() ?? source.Tracks.Select(track=>track.TrackId).ToArray());
            // For example [a, b, a] gives 2 distinct ids against length 3 and is rejected.
            if(selected.Length==0 || selected.Distinct().Count()!=selected.Length) throw new ArgumentException("Select at least one distinct track.");
            foreach(var id in selected)
            {
                var track=source.Tracks.SingleOrDefault(track=>track.TrackId==id)??throw new ArgumentException("Unknown selected track.");
                // Rejects unusable tracks before Subscribe, so the publisher allocates nothing for
                // them.
                var available=connection.capabilities.Evaluate(source,track);
                if(available.Status is CompatibilityStatus.Incompatible or CompatibilityStatus.Unavailable) throw new TransportException("unsupportedFormat",available.Reason);
            }
            var request=new SubscribeBody(source.SourceId,source.Revision,selected);
            var reply=await connection.RequestAsync("Subscribe",request,cancellationToken).ConfigureAwait(false);
            var accepted=Wire.Body<AcceptedBody>(reply);
            // Compares sorted ids, so selected [b, a] and accepted [a, b] match; any extra,
            // missing or duplicated track fails.
            if(accepted.Tracks is null || accepted.SubscriptionId==Guid.Empty || accepted.Tracks.Length!=selected.Length || !accepted.Tracks.Select(track=>track.Descriptor.TrackId).Order().SequenceEqual(selected.Order())) throw new TransportException("malformedRequest","Subscription resources do not match selected tracks.");
            // The reader may already have ended and cleared state, so connected is rechecked under
            // the same lock that installs the buffers.
            lock(connection.gate)
            {
                if(!connection.connected) throw new TransportException("sourceUnavailable","Publisher disconnected while subscribing.");
                connection.descriptor=source;
                foreach(var resources in accepted.Tracks)
                {
                    var advertised=source.Tracks.Single(track=>track.TrackId==resources.Descriptor.TrackId);
                    if(!Equivalent(advertised,resources.Descriptor)) throw new TransportException("malformedRequest","Accepted format differs from requested format.");
                    // Resolve supplies the delivered format stored in deliveryTracks, while the
                    // buffer keeps the advertised native resources.
                    var available=connection.capabilities.Resolve(source,advertised,out var delivered);
                    if(available.Status is CompatibilityStatus.Incompatible or CompatibilityStatus.Unavailable) throw new TransportException("unsupportedFormat",available.Reason);
                    connection.buffers[resources.Descriptor.TrackId]=TrackBuffer.Open(resources,connection.capabilities.MaxMappingBytes);
                    connection.deliveryTracks[resources.Descriptor.TrackId]=delivered;
                }
                connection.SubscriptionId=accepted.SubscriptionId;
            }
            return connection;
        } catch { await connection.DisposeAsync().ConfigureAwait(false); throw; }
    }
    /// <summary>
    /// Two descriptors count as equal only when their JSON text under Wire.Json is identical.
    /// </summary>
    private static bool Equivalent(TrackDescriptor left,TrackDescriptor right)=>JsonSerializer.Serialize(left,Wire.Json)==JsonSerializer.Serialize(right,Wire.Json);
    private static async Task<TransportSubscription> OpenAsync(SourceDescriptor source,ReceiverCapabilities capabilities,CancellationToken token)
    {
        // The endpoint must carry the pipe prefix followed by a dot and be at most 240 characters.
        if(source is null || source.SourceId==Guid.Empty || source.InstanceId==Guid.Empty || source.ControlEndpoint is null || !source.ControlEndpoint.StartsWith(WindowsObjects.PipePrefix+".",StringComparison.Ordinal) || source.ControlEndpoint.Length>240) throw new ArgumentException("Invalid discovery endpoint.");
        // CurrentUserOnly limits the connection to a pipe owned by the same user.
        var pipe=new NamedPipeClientStream(".",source.ControlEndpoint,PipeDirection.InOut,PipeOptions.Asynchronous|PipeOptions.CurrentUserOnly);
        TransportSubscription? result=null;
        try
        {
            await pipe.ConnectAsync(5000,token).ConfigureAwait(false);
            result=new(pipe,source,capabilities);
            // Advertises version 1.0, no required features and the local clock frequency; the peer
            // must answer HelloAccepted with exactly 1.0 and the same frequency.
            var hello=await result.RequestAsync("Hello",new HelloBody(1,0,[],TransportClock.Frequency),token).ConfigureAwait(false);
            var peer=Wire.Body<HelloBody>(hello);
            if(hello.Type!="HelloAccepted"||peer.Major!=1||peer.Minor!=0||peer.QpcFrequency!=TransportClock.Frequency) throw new TransportException("versionMismatch","Publisher protocol or clock mismatch.");
            result.peerFeatures=peer.RequiredFeatures??[];
            return result;
        }
        catch { if(result is not null) await result.DisposeAsync().ConfigureAwait(false); else pipe.Dispose(); throw; }
    }
    private async Task<Message> RequestAsync(string type,object? body,CancellationToken token)
    {
        // The completion is registered before writing because the reader drops any reply whose id
        // is no longer in requests; asynchronous continuations keep the caller's code off the
        // reader loop.
        var id=Guid.NewGuid(); var completion=new TaskCompletionSource<Message>(TaskCreationOptions.RunContinuationsAsynchronously); requests[id]=completion;
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token,shutdown.Token);
        // One 5-second budget covers both the write and the wait, and the caller's token or
        // shutdown can end it sooner.
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            await Wire.WriteAsync(pipe,writes,Wire.Create(type,id,body),timeout.Token).ConfigureAwait(false);
            var reply=await completion.Task.WaitAsync(timeout.Token).ConfigureAwait(false);
            // An Error reply becomes a TransportException carrying the publisher's code and
            // message.
            if(reply.Type=="Error"){var error=Wire.Body<ErrorBody>(reply); throw new TransportException(error.Code,error.Message);}
            return reply;
        }
        finally { requests.TryRemove(id,out _); }
    }
    private async Task ReadControlAsync()
    {
        try
        {
            while(!shutdown.IsCancellationRequested)
            {
                var message=await Wire.ReadAsync(pipe,shutdown.Token).ConfigureAwait(false);
                // Replies go to the waiting request; a reply whose request already timed out is
                // ignored.
                if(message.RequestId is {} id){if(requests.TryRemove(id,out var completion))completion.TrySetResult(message);continue;}
                switch(message.Type)
                {
                    case "SourceChanged":
                        var source=Wire.Body<SourceDescriptor>(message);
                        // A change must keep the same SourceId and InstanceId and include tracks;
                        // anything else throws, ending the loop and the connection.
                        lock(gate){ if(source.SourceId!=descriptor.SourceId || source.InstanceId!=descriptor.InstanceId || source.Tracks is null) throw new TransportException("malformedRequest","Source identity changed unexpectedly."); descriptor=source; }
                        break;
                    case "FormatOffered":
                        var offer=Wire.Body<FormatBody>(message);
                        lock(gate)
                        {
                            // An offer must target a subscribed track and keep its track kind.
                            if(!buffers.TryGetValue(offer.TrackId,out var current) || offer.Resources.Descriptor.TrackId!=offer.TrackId || current.Resources.Descriptor.Kind!=offer.Resources.Descriptor.Kind) throw new TransportException("malformedRequest","Format offer does not match subscribed track.");
                            var available=capabilities.Resolve(descriptor,offer.Resources.Descriptor,out var delivered);
                            if(available.Status is CompatibilityStatus.Incompatible or CompatibilityStatus.Unavailable) throw new TransportException("unsupportedFormat",available.Reason);
                            // The new buffer stays unused until activation; ReadAvailable keeps
                            // reading the current one.
                            pendingGenerations[offer.Resources.GenerationId]=TrackBuffer.Open(offer.Resources,capabilities.MaxMappingBytes);
                            pendingDeliveryTracks[offer.Resources.GenerationId]=delivered;
                        }
                        // Sent outside the lock with no request id, so no reply is awaited.
                        await Wire.WriteAsync(pipe,writes,Wire.Create("AcceptFormat",null,new GenerationBody(offer.TrackId,offer.Resources.GenerationId)),shutdown.Token).ConfigureAwait(false);
                        break;
                    case "FormatActivated":
                        var activated=Wire.Body<GenerationBody>(message);
                        lock(gate)
                        {
                            // The activation must name a pending generation belonging to the same
                            // track.
                            if(!pendingGenerations.TryGetValue(activated.GenerationId,out var replacement) || replacement.Resources.Descriptor.TrackId!=activated.TrackId) throw new TransportException("malformedRequest","Unknown activated generation.");
                            pendingGenerations.Remove(activated.GenerationId);
                            // Buffer and delivery format change within one lock, so ReadAvailable
                            // never pairs a new buffer with an old format.
                            buffers[activated.TrackId].Dispose();
                            buffers[activated.TrackId]=replacement;
                            deliveryTracks[activated.TrackId]=pendingDeliveryTracks[activated.GenerationId];
                            pendingDeliveryTracks.Remove(activated.GenerationId);
                        }
                        break;
                    // Any other notification type ends the connection.
                    default: throw new TransportException("malformedRequest","Unexpected publisher notification.");
                }
            }
        }
        catch (Exception failure){DisconnectReason=failure;}
        finally
        {
            lock(gate){connected=false;CloseBuffers();}
            shutdown.Cancel(); pipe.Dispose();
            // Outstanding requests fail with the recorded reason, or a generic sourceUnavailable
            // error if none was recorded.
            foreach(var request in requests.Values)request.TrySetException(DisconnectReason??new TransportException("sourceUnavailable","Publisher disconnected."));
        }
    }
    public IReadOnlyList<ReceivedPacket> ReadAvailable(Guid trackId)
    {
        TrackDescriptor delivery; TrackDescriptor native; IReadOnlyList<ReceivedPacket> packets;
        lock(gate)
        {
            // After a disconnect or dispose an empty list is returned instead of an error.
            if(!connected || disposed) return [];
            if(!buffers.TryGetValue(trackId,out var buffer)) throw new ArgumentException("Track is not subscribed.");
            native=buffer.Resources.Descriptor;
            delivery=deliveryTracks[trackId];
            try{packets=buffer.Read();}
            catch(TransportException error){DisconnectReason=error;connected=false;shutdown.Cancel();pipe.Dispose();throw;}
        }
        // Conversion runs outside the lock; non-video packets pass through unchanged.
        if(native.Kind is not TrackKind.Video) return packets;
        // Every video packet is labelled with the delivered format; its payload is converted only
        // when the native and delivered formats differ.
        return [.. packets.Select(packet=>packet with {Video=delivery.Video,Payload=native.Video==delivery.Video?packet.Payload:VideoFormatConverter.Convert(packet.Payload,native.Video,delivery.Video)})];
    }
    public async IAsyncEnumerable<ReceivedPacket> ReadPacketsAsync(Guid trackId,[EnumeratorCancellation] CancellationToken cancellationToken=default)
    {
        // Polls, waiting 10 ms whenever nothing was read, and ends quietly once the connection is
        // lost.
        while(IsConnected)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var packets=ReadAvailable(trackId);
            foreach(var packet in packets)yield return packet;
            if(packets.Count==0) await Task.Delay(10,cancellationToken).ConfigureAwait(false);
        }
    }
    /// <summary>
    /// Callers must hold gate; it disposes active and pending buffers and empties all four track
    /// maps.
    /// </summary>
    private void CloseBuffers(){foreach(var buffer in buffers.Values)buffer.Dispose();buffers.Clear();foreach(var buffer in pendingGenerations.Values)buffer.Dispose();pendingGenerations.Clear();deliveryTracks.Clear();pendingDeliveryTracks.Clear();}
    public async ValueTask DisposeAsync()
    {
        // A second call returns at once, and from here on ReadAvailable returns nothing.
        lock(gate){if(disposed)return;disposed=true;}
        // Unsubscribe is sent only after a successful subscribe; it remains bounded by the
        // 5-second request timeout, and I/O, cancellation and disposal failures are ignored.
        if(IsConnected && SubscriptionId!=Guid.Empty) try{await RequestAsync("Unsubscribe",new object(),CancellationToken.None).ConfigureAwait(false);}catch(Exception error) when(error is IOException or OperationCanceledException or ObjectDisposedException){}
        // Cancelling and closing the pipe unblocks the reader, whose cleanup closes the buffers;
        // it catches its own exceptions, so awaiting it does not throw.
        shutdown.Cancel(); pipe.Dispose(); await reader.ConfigureAwait(false);
        // Repeats the reader's cleanup; clearing maps that are already empty does nothing.
        lock(gate){connected=false;CloseBuffers();}
    }
}

/*
 * Lists the transport's available sources as video and audio input descriptors, judges each track
 * against fixed receiver capabilities, and records which source and track IDs each descriptor
 * stands for. CreateAsync resolves a descriptor through the map from the latest DiscoverAsync run,
 * so discovery must come first. The returned Input runs a background loop that finds the source,
 * subscribes to its selected tracks, and polls them. It turns packets into rented video frames and
 * double-precision audio packets, raised as events. The only pixel rewrite is 8-bit BGRA with sRGB
 * or linear transfer, remapped to Rec.709 through lookup tables.
 */
using System.Buffers;
using System.Text.Json;
using BroadcastMonitor.Core;
using Zenvarex.Transport;
namespace BroadcastMonitor.Transport;

public sealed class ZenvarexInputProvider : IVideoInputProvider
{
    /// <summary>
    /// Guards the selections map, which DiscoverAsync replaces on the thread pool while CreateAsync
    /// reads it.
    /// </summary>
    private readonly Lock sync = new(); 
    /// <summary>
    /// Keyed by descriptor DeviceId, so a descriptor from an older discovery may no longer resolve.
    /// </summary>
    private readonly Dictionary<string, Selection> selections = new(); 
    /// <summary>
    /// VideoId is null for audio-only descriptors, and AudioId is null when the source has no
    /// compatible audio track.
    /// </summary>
    internal sealed record Selection(Guid SourceId, Guid? VideoId, Guid? AudioId);
    /// <summary>
    /// Each table maps an 8-bit code straight to a Rec.709 code. SrgbTo709 first decodes with the
    /// sRGB curve (linear below 0.04045, else power 2.4); LinearTo709 takes code/255 as linear
    /// light. Example: code 10 gives 0.0392/12.92 ≈ 0.00304 linear, then 4.5·0.00304·255 ≈ 3.48,
    /// stored as 3; in LinearTo709 code 128 gives 1.099·0.502^0.45−0.099 ≈ 0.707, stored as 180.
    /// </summary>
    private static readonly byte[] SrgbTo709 = Enumerable.Range(0,256).Select(code => Encode709(code/255.0 <= 0.04045 ? code/255.0/12.92 : Math.Pow((code/255.0+0.055)/1.055,2.4))).ToArray(), LinearTo709 = Enumerable.Range(0,256).Select(code => Encode709(code/255.0)).ToArray();
    /// <summary>
    /// Rec.709 encoding: slope 4.5 below 0.018 linear, else 1.099·L^0.45−0.099, scaled to 0–255.
    /// Math.Round uses round-half-to-even, and the result is clamped into byte range.
    /// </summary>
    private static byte Encode709(double linear) => (byte)Math.Clamp((int)Math.Round((linear < 0.018 ? 4.5*linear : 1.099*Math.Pow(linear,.45)-.099)*255),0,255);
    /// <summary>
    /// Six pixel formats are offered. Precision loss and clipping are disallowed, and conversion is
    /// offered only for YCbCr formats whose transfer is not sRGB or linear.
    /// </summary>
    internal static ReceiverCapabilities Capabilities { get; } = new()
    {
        PixelFormats = [Zenvarex.Transport.VideoFormats.Bgra8, Zenvarex.Transport.VideoFormats.Uyvy8, Zenvarex.Transport.VideoFormats.V210, Zenvarex.Transport.VideoFormats.R210, Zenvarex.Transport.VideoFormats.BgraFloat, Zenvarex.Transport.VideoFormats.Bgra16],
        Requirements = new VideoRequirements { AllowPrecisionLoss = false, AllowClipping = false },
        AllowVideoConversion = true,
        CanConvertVideo = static format => Zenvarex.Transport.VideoFormats.Get(format).ColorModel == Zenvarex.Transport.VideoColorModel.YCbCr && format.Transfer is not ("srgb" or "linear"),
        EvaluateTrack = EvaluateTrack
    };
    /// <summary>
    /// Audio is always judged compatible; only video tracks go through the rules below.
    /// </summary>
    private static CompatibilityResult EvaluateTrack(TrackDescriptor track)
    {
        if (track.Kind == TrackKind.Audio) return new(CompatibilityStatus.Compatible, "Supported directly.");
        // Non-audio tracks are assumed to carry a video format here.
        var video = track.Video!;
        if (video.PixelFormat is Zenvarex.Transport.VideoFormats.Uyvy8 or Zenvarex.Transport.VideoFormats.V210)
        {
            // The matrix must match the one implied by the primaries. With unknown primaries,
            // expected is null, so only a null matrix passes.
            string? expected = video.Primaries switch { "rec601_525" or "rec601_625" => "rec601", "rec709" => "rec709", "rec2020" => "rec2020_ncl", _ => null };
            // Example: Rec.2020 primaries, matrix rec2020_ncl, limited range and PQ pass here and
            // end as Compatible; full range or a rec709 matrix makes it Incompatible.
            if (video.Range is not "limited" || expected != video.Matrix || video.Transfer is "srgb" or "linear") return new(CompatibilityStatus.Incompatible, "Native YCbCr requires limited range, matching known primaries/matrix and an unknown, Rec.709, PQ or HLG transfer.");
        }
        // Every format other than Bgra8 is rejected when its transfer is sRGB or linear, since
        // CopyVideo rewrites only 8-bit BGRA samples.
        if (video.PixelFormat != Zenvarex.Transport.VideoFormats.Bgra8 && video.Transfer is "srgb" or "linear") return new(CompatibilityStatus.Incompatible, "Native high-precision transfer conversion is not supported for sRGB/linear samples.");
        // The same transfers on V210 are accepted as compatible with conversion, because CopyVideo rewrites
        // the samples.
        if (video.PixelFormat == Zenvarex.Transport.VideoFormats.Bgra8 && video.Transfer is "srgb" or "linear") return new(CompatibilityStatus.CompatibleWithConversion, "sRGB/linear RGB samples are converted to Rec.709; alpha and its interpretation are retained.");
        // Everything left passes unchanged, including Bgra8 with any other transfer and the R210,
        // float and 16-bit BGRA formats.
        return new(CompatibilityStatus.Compatible, "Supported directly; native samples and alpha interpretation are retained.");
    }
    public string Id => "zenvarex";
    public string DisplayName => "ZENVAREX Transport";
    /// <summary>
    /// Results are built in locals and swapped in only at the end. A cancellation mid-scan
    /// therefore throws before the swap and leaves the previous map in place.
    /// </summary>
    public Task<IReadOnlyList<VideoInputDescriptor>> DiscoverAsync(CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        var descriptors = new List<VideoInputDescriptor>();
        var selections = new Dictionary<string, Selection>();
        foreach (var source in Zenvarex.Transport.TransportDiscovery.GetSources().Where(static source => source.IsAvailable))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var videoTracks = source.Tracks.Where(static track => track.Kind == TrackKind.Video).ToArray();
            var audioTracks = source.Tracks.Where(static track => track.Kind == TrackKind.Audio).ToArray();
            foreach (var track in videoTracks)
            {
                // Source and track GUIDs use the "N" format (32 hex digits, no hyphens), giving
                // "source/track".
                var id = $"{source.SourceId:N}/{track.TrackId:N}";
                var result = Capabilities.Evaluate(source, track);
                // The first audio track that evaluates as usable is paired with every video track
                // of the same source.
                var matchingAudio = audioTracks.FirstOrDefault(track => Capabilities.Evaluate(source, track).Status is CompatibilityStatus.Compatible or CompatibilityStatus.CompatibleWithConversion);
                var format = track.Video;
                // The application name is appended only when it differs from the source name.
                var name = source.Name == source.ApplicationName ? source.Name : $"{source.Name} ({source.ApplicationName})";
                // The track name is added only when the source has more than one video track.
                var label = $"ZENVAREX Transport · {name}{(videoTracks.Length>1 ? $" · {track.Name}" : "")}";
                var compatible = result.Status is CompatibilityStatus.Compatible or CompatibilityStatus.CompatibleWithConversion;
                // Incompatible tracks are still listed, marked with a suffix. A track with a
                // format gets a single "auto" mode taken from it, and one without gets no modes.
                descriptors.Add(new(Id,id,label + (compatible?"":" · incompatible"),format == null ? Array.Empty<VideoMode>() : [new("auto","Automatic",format.Width,format.Height,format.RateDenominator,format.RateNumerator,VideoScanType.Progressive)])
                {HasAudio=matchingAudio!=null,IsCompatible=compatible,CompatibilityReason=result.Reason});
                selections[id] = new(source.SourceId,track.TrackId,matchingAudio?.TrackId);
            }
            // Isolated audio tracks are exactly routable by their own IDs.
            foreach (var track in audioTracks)
            {
                // The "audio" segment keeps these IDs apart from the "source/track" IDs of video
                // descriptors.
                var id = $"{source.SourceId:N}/audio/{track.TrackId:N}";
                var result = Capabilities.Evaluate(source, track);
                var compatible = result.Status is CompatibilityStatus.Compatible or CompatibilityStatus.CompatibleWithConversion;
                descriptors.Add(new(Id,id,$"ZENVAREX Transport · {source.Name} · {track.Name} ({source.ApplicationName})" + (compatible?"":" · incompatible"),Array.Empty<VideoMode>())
                {HasVideo=false,HasAudio=true,IsCompatible=compatible,CompatibilityReason=result.Reason});
                selections[id] = new(source.SourceId,null,track.TrackId);
            }
        }
        // Clearing before copying makes descriptors from earlier discoveries fail in CreateAsync.
        lock (sync) { this.selections.Clear(); foreach (var pair in selections) this.selections[pair.Key]=pair.Value; }
        return (IReadOnlyList<VideoInputDescriptor>)descriptors;
    }, cancellationToken);

    /// <summary>
    /// Rejects incompatible descriptors with their stored reason and resolves the selection
    /// recorded at discovery. The returned Input is not started.
    /// </summary>
    public Task<IVideoInputSource> CreateAsync(VideoInputDescriptor descriptor, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!descriptor.IsCompatible) throw new NotSupportedException(descriptor.CompatibilityReason);
        Selection selection;
        lock (sync) if (!selections.TryGetValue(descriptor.DeviceId, out selection!)) throw new InvalidOperationException("ZENVAREX Transport source is no longer available.");
        return Task.FromResult<IVideoInputSource>(new Input(descriptor, selection));
    }

    internal static VideoFrame CopyVideo(Zenvarex.Transport.ReceivedPacket packet, Zenvarex.Transport.VideoFormat format, VideoAncillaryData metadata)
    {
        // A payload whose length differs from the descriptor's PayloadBytes is refused before any
        // frame is rented.
        if (packet.Payload.Length != format.PayloadBytes) throw new ArgumentException("Raster length differs from its descriptor.");
        var pixelFormat = format.PixelFormat switch
        {
            Zenvarex.Transport.VideoFormats.R210 => VideoPixelFormat.Rgb10,
            Zenvarex.Transport.VideoFormats.BgraFloat => VideoPixelFormat.BgraFloat,
            Zenvarex.Transport.VideoFormats.Uyvy8 => VideoPixelFormat.Uyvy8,
            Zenvarex.Transport.VideoFormats.V210 => VideoPixelFormat.V210,
            Zenvarex.Transport.VideoFormats.Bgra16 => VideoPixelFormat.Bgra16,
            Zenvarex.Transport.VideoFormats.Bgra8 => VideoPixelFormat.Bgra8,
            _ => throw new NotSupportedException("Unsupported ZENVAREX video pixel format.")
        };
        // Both Rec.601 variants collapse to one color space, and any other value becomes Unknown.
        var primaries = format.Primaries switch { "rec709" => VideoColorSpace.Rec709, "rec2020" => VideoColorSpace.Rec2020, "rec601_525" or "rec601_625" => VideoColorSpace.Rec601, _ => VideoColorSpace.Unknown };
        // sRGB and linear are labelled SDR because 8-bit BGRA samples with those transfers are
        // rewritten to Rec.709 below.
        var transfer = format.Transfer switch { "rec709" or "srgb" or "linear" => VideoTransferFunction.Sdr, "pq" => VideoTransferFunction.Pq, "hlg" => VideoTransferFunction.Hlg, _ => VideoTransferFunction.Unknown };
        // The packet's QPC timestamp, converted once per use, fills both time fields. Pixel aspect
        // and frame rate are passed as ratios in double precision.
        var frame = VideoFrame.Rent(packet.Payload.Length, format.Width, format.Height, format.Stride, pixelFormat, (long)packet.Sequence,
            Zenvarex.Transport.TransportClock.ToTimeSpan(packet.TimestampQpc), true, primaries, transfer, (double)format.PixelAspectNumerator/format.PixelAspectDenominator, metadata,
            (double)format.RateNumerator/format.RateDenominator, Zenvarex.Transport.TransportClock.ToTimeSpan(packet.TimestampQpc), (VideoAlphaMode)format.Alpha);
        packet.Payload.CopyTo(frame.WritablePixels);
        // Every other combination is returned as an exact copy of the payload.
        if (pixelFormat != VideoPixelFormat.Bgra8 || format.Transfer is not ("srgb" or "linear")) return frame;
        // Normalize the samples instead of labelling one transfer with another encoding.
        var transfer709 = format.Transfer == "srgb" ? SrgbTo709 : format.Transfer == "linear" ? LinearTo709 : null;
        if (transfer709 == null) return frame;
        var pixels = frame.WritablePixels;
        for (int y = 0; y < format.Height; y++)
        {
            // Only Width·4 bytes of each Stride-long row are touched, so padding is left as
            // received. On little-endian hosts, blue lands in the low byte and alpha in the top
            // byte of each uint.
            var row = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(pixels.Slice(y*format.Stride,format.Width*4));
            for (int x = 0; x < row.Length; x++)
            {
                // Alpha is kept unchanged in the top byte, and only the three colour bytes are
                // remapped.
                uint source = row[x], result = source & 0xff000000; int alpha = (int)(source >> 24);
                // For premultiplied alpha, each channel is divided by alpha with rounding and
                // capped at 255, remapped, then multiplied back. Example: alpha 128 and code 64
                // give (64·255+64)/128 = 128, so the output is (table[128]·128+127)/255. Zero
                // alpha yields zero.
                for (int c = 0; c < 3; c++) { byte encoded = (byte)(source >> c*8); if (format.Alpha == Zenvarex.Transport.AlphaMode.Premultiplied) { int linear = alpha == 0 ? 0 : Math.Min(255,(encoded*255+alpha/2)/alpha); encoded = (byte)((transfer709[linear]*alpha+127)/255); } else encoded = transfer709[encoded]; result |= (uint)encoded << (c*8); }
                // Samples are rewritten in place in the rented frame buffer.
                row[x] = result;
            }
        }
        return frame;
    }
    internal static AudioPacket CopyAudio(Zenvarex.Transport.ReceivedPacket packet, Zenvarex.Transport.AudioFormat format)
    {
        // The payload is read as 32-bit floats; trailing bytes short of a full float are dropped
        // by the cast.
        var floats=System.Runtime.InteropServices.MemoryMarshal.Cast<byte,float>(packet.Payload);
        var samples=new double[floats.Length]; for(int i=0;i<floats.Length;i++)samples[i]=floats[i];
        // The widened array is handed over as owned samples, together with the format's channel
        // count, rate and mask.
        return AudioPacket.FromOwnedSamples(samples,format.Channels,format.SampleRate,format.ChannelMask,Zenvarex.Transport.TransportClock.ToTimeSpan(packet.TimestampQpc));
    }
    /// <summary>
    /// One object serves as both video and audio source. A single-slot semaphore serializes start,
    /// stop and dispose.
    /// </summary>
    private sealed class Input : IVideoInputSource, IAudioInputSource
    {
        /// <summary>
        /// stop and worker are non-null only between a start and the next stop or dispose.
        /// </summary>
        private VideoInputDescriptor descriptor; private Selection selection; private CancellationTokenSource? stop; private Task? worker;
        private readonly SemaphoreSlim lifecycle=new(1,1); private bool disposed;
        public Input(VideoInputDescriptor descriptor, Selection selection) { this.descriptor=descriptor; this.selection=selection; Status=new(VideoInputState.Stopped,"Stopped"); }
        public VideoInputDescriptor Descriptor => descriptor;
        public VideoInputStatus Status { get; private set; }
        public event Action<VideoFrame>? FrameArrived;
        public event Action<AudioPacket>? AudioArrived;
        public event Action<VideoInputStatus>? StatusChanged;
        public async Task StartAsync(CancellationToken cancellationToken = default)
        { await lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false); try { ObjectDisposedException.ThrowIf(disposed,this); if(worker!=null)return; stop=new(); SetStatus(VideoInputState.Starting,"Connecting to ZENVAREX Transport…"); worker=Task.Run(()=>ReceiveAsync(stop.Token)); } finally { lifecycle.Release(); } }
        /// <summary>
        /// The outer loop reconnects until cancelled. A missing source is polled every second,
        /// while a disconnect or error waits one second before retrying; the inner loop polls the
        /// connection every 10 ms.
        /// </summary>
        private async Task ReceiveAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var source=Zenvarex.Transport.TransportDiscovery.GetSources().FirstOrDefault(source=>source.SourceId==selection.SourceId&&source.IsAvailable);
                    if(source==null){SetStatus(VideoInputState.NoSignal,"ZENVAREX Transport source stopped; waiting for it to return.");await Task.Delay(1000,token).ConfigureAwait(false);continue;}
                    // An audio-only selection subscribes only to its audio track.
                    var ids=new[]{selection.VideoId,selection.AudioId}.Where(id=>id.HasValue).Select(id=>id!.Value).ToArray();
                    var connection=await Zenvarex.Transport.TransportSubscription.ConnectAsync(source,ids,Capabilities,token).ConfigureAwait(false);
                    // The connection is disposed whenever the inner loop ends or throws.
                    await using(connection)
                    {
                        // Starting from Guid.Empty builds metadata on the first packet with any
                        // other generation. Packets whose generation is Guid.Empty keep the empty
                        // metadata.
                        var generation=Guid.Empty;
                        var metadata=VideoAncillaryData.Empty;
                    while(!token.IsCancellationRequested&&connection.IsConnected)
                    {
                        var state=connection.Descriptor.State;
                        if(state is Zenvarex.Transport.SourceState.Faulted or Zenvarex.Transport.SourceState.Stopped or Zenvarex.Transport.SourceState.Paused)
                        { foreach(var id in ids)connection.ReadAvailable(id); SetStatus(VideoInputState.NoSignal,"ZENVAREX Transport source has no signal."); }
                        else foreach(var track in connection.Tracks){var tstate=track.State;
                            if(tstate is Zenvarex.Transport.SourceState.Faulted or Zenvarex.Transport.SourceState.Stopped or Zenvarex.Transport.SourceState.Paused)
                            { connection.ReadAvailable(track.TrackId);if(track.Kind==TrackKind.Video||selection.VideoId==null)SetStatus(VideoInputState.NoSignal,"ZENVAREX Transport track has no signal."); continue; }
                            foreach(var packet in connection.ReadAvailable(track.TrackId))
                            if(track.Kind==TrackKind.Video)
                            {
                                // A per-packet format takes precedence over the track's advertised
                                // format.
                                var format = packet.Video ?? track.Video!;
                                // On each new generation, the track descriptor with the current
                                // format is serialized to JSON as a vendor-specific ancillary
                                // packet. It is reused for all frames of that generation.
                                if (packet.GenerationId!=generation){generation=packet.GenerationId;metadata=new(null,null,null,[new VideoAncillaryPacket(VideoAncillaryPacketKind.VendorSpecific,JsonSerializer.SerializeToUtf8Bytes(track with{Video=format}),"ZENVAREX Transport descriptor JSON")],null);}
                                var frame=CopyVideo(packet,format,metadata);
                                SetStatus(VideoInputState.Running,"Receiving ZENVAREX Transport video; native precision and alpha retained");
                                // With no subscriber the rented frame is disposed here; otherwise
                                // the handler receives it and this loop does not dispose it.
                                if(FrameArrived==null)frame.Dispose();else FrameArrived(frame);
                            }
                            else
                            {
                                AudioArrived?.Invoke(CopyAudio(packet,track.Audio!));
                                // Audio marks the input Running only when no video track is
                                // selected.
                                if(selection.VideoId==null)SetStatus(VideoInputState.Running,"Receiving ZENVAREX Transport audio");
                            }
                        }
                        await Task.Delay(10,token).ConfigureAwait(false);
                    }
                    // After a drop the status goes to NoSignal, and the one-second wait below
                    // precedes the next connect.
                    if(!token.IsCancellationRequested)SetStatus(VideoInputState.NoSignal,"ZENVAREX Transport disconnected; waiting to reconnect.");
                }
                }
                catch(OperationCanceledException)when(token.IsCancellationRequested){break;}
                catch(Exception ex){if(!token.IsCancellationRequested)SetStatus(VideoInputState.NoSignal,$"ZENVAREX Transport: {ex.Message}");}
                // Cancellation during this wait ends the loop, which lets StopAsync and
                // DisposeAsync finish awaiting the worker.
                try {await Task.Delay(1000,token).ConfigureAwait(false);}catch(OperationCanceledException){break;}
            }
        }
        /// <summary>
        /// An equal status raises no event. Events fire on whichever thread calls, usually the
        /// worker.
        /// </summary>
        private void SetStatus(VideoInputState state, string message) { var next=new VideoInputStatus(state,message); if(next==Status)return; Status=next; StatusChanged?.Invoke(next); }
        /// <summary>
        /// Resets stop and worker so a later StartAsync can run again.
        /// </summary>
        public async Task StopAsync(CancellationToken cancellationToken = default) { await lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false); try { stop?.Cancel(); if(worker!=null)await worker.ConfigureAwait(false); worker=null; stop?.Dispose(); stop=null; SetStatus(VideoInputState.Stopped,"Stopped"); } finally { lifecycle.Release(); } }
        /// <summary>
        /// Repeated calls return early. After the first call, StartAsync throws
        /// ObjectDisposedException.
        /// </summary>
        public async ValueTask DisposeAsync() { await lifecycle.WaitAsync().ConfigureAwait(false); try { if(disposed)return; disposed=true; stop?.Cancel(); if(worker!=null)await worker.ConfigureAwait(false); worker=null; stop?.Dispose(); stop=null; SetStatus(VideoInputState.Stopped,"Stopped"); } finally { lifecycle.Release(); } }
    }
}

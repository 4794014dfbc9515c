/*
 * Discovers NDI sources through a native runtime that is loaded at run time, and turns a chosen
 * source into a stream of managed video frames and audio packets. NdiRuntime loads the library
 * once, binds its exported functions and wraps the finder and receiver calls. NdiInputProvider
 * runs discovery, caches the sources it finds under a hashed identity, and later looks up a
 * descriptor's device id in that cache to build an NdiInputSource. That source's background loop
 * captures native frames, checks and copies them into managed buffers, frees the native frames and
 * raises events. CreateAsync succeeds only for sources seen by the most recent completed
 * discovery.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Channels;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.CommonInputs;

/// <summary>Enumerates and connects to separately installed, commercially licensed NDI runtimes.</summary>
public sealed class NdiInputProvider : IIndependentInputDiscovery, IVideoInputProvider
{
    /// <summary>
    /// Guards sources, which discovery writes on a thread-pool thread and CreateAsync reads on the
    /// caller's thread.
    /// </summary>
    private readonly Lock sync = new();
    /// <summary>
    /// Keyed by NdiSourceInfo.Id, which is what descriptors carry as DeviceId, so CreateAsync can
    /// map a descriptor back to its name and address.
    /// </summary>
    private readonly Dictionary<string, NdiSourceInfo> sources = [];

    public string Id => "ndi";
    public string DisplayName => "NDI";
    /// <summary>
    /// Calling this triggers the one-time library load. Because the load outcome is cached, the
    /// answer does not change later in the process.
    /// </summary>
    public static bool IsRuntimeAvailable => NdiRuntime.TryGet(out _);

    /// <summary>
    /// Runs the blocking native search on the thread pool, where it takes at least about 1.5 s
    /// because of three 500 ms waits. If the runtime is missing, it returns an empty list and
    /// leaves the cache unchanged.
    /// </summary>
    public Task<IReadOnlyList<VideoInputDescriptor>> DiscoverAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            if (!NdiRuntime.TryGet(out var runtime))
                return (IReadOnlyList<VideoInputDescriptor>)[];

            var current = runtime.FindSources(cancellationToken);
            lock (sync)
            {
                // Clearing before refilling drops sources that have vanished, so CreateAsync
                // reports them as gone. Two sources with the same name and address share an id,
                // and the later one overwrites the earlier.
                sources.Clear();
                foreach (var source in current) sources[source.Id] = source;
            }

            List<VideoInputDescriptor> descriptors = [];
            // Each descriptor gets one "auto" mode with zero size and rate, because the real
            // format is only known from the frames that are received.
            descriptors.AddRange(current.Select(source => new VideoInputDescriptor(
                Id,
                source.Id,
                $"NDI · {source.Name}",
                new[] { new VideoMode("auto", "Automatic", 0, 0, 0, 0, VideoScanType.Progressive) }) { HasAudio = true }));
            return descriptors;
        }, cancellationToken);

    public Task<IVideoInputSource> CreateAsync(
        VideoInputDescriptor descriptor,
        CancellationToken cancellationToken = default)
    {
        // Runs synchronously, checking the runtime before the cache. The returned task is already
        // complete.
        if (!NdiRuntime.TryGet(out var runtime))
            throw new InvalidOperationException("Install the NDI Runtime to use NDI sources.");

        lock (sync)
        {
            // Fails when the descriptor came from an older discovery whose source was not found by
            // the latest scan.
            if (!sources.TryGetValue(descriptor.DeviceId, out var source))
                throw new InvalidOperationException(
                    "The NDI source is no longer available. Rescan inputs to reconnect.");
            return Task.FromResult<IVideoInputSource>(new NdiInputSource(descriptor, source, runtime));
        }
    }
}

internal sealed record NdiSourceInfo(string Id, string Name, string Address)
{
    public static NdiSourceInfo Create(string name, string address)
    {
        // The newline separator keeps pairs such as ("a b", "c") and ("a", "b c") distinct. The id
        // is the first 16 hex characters (64 bits) of the SHA-256 digest, so the same source keeps
        // the same id across rescans.
        var source = $"{name}\n{address}";
        var identity = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(source)));
        return new NdiSourceInfo(identity[..16], name, address);
    }
}

internal sealed class NdiInputSource(
    VideoInputDescriptor descriptor,
    NdiSourceInfo source,
    NdiRuntime runtime) : IVideoInputSource, IAudioInputSource
{
    /// <summary>
    /// stop and worker are set together by StartAsync and cleared together by StopAsync. A non-null
    /// worker means a loop is running or has ended with a fault.
    /// </summary>
    private CancellationTokenSource? stop;
    private Task? worker;

    public VideoInputDescriptor Descriptor { get; } = descriptor;
    public VideoInputStatus Status { get; private set; } = new(VideoInputState.Stopped, "Stopped");
    public event Action<VideoFrame>? FrameArrived;
    public event Action<AudioPacket>? AudioArrived;
    public event Action<VideoInputStatus>? StatusChanged;

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        // Repeated starts are no-ops, and so is a start after a fault. StopAsync must run before a
        // new loop can start.
        if (worker is not null) return Task.CompletedTask;
        SetStatus(VideoInputState.Starting, "Connecting to NDI source…");
        // Linked to the caller's token, so cancelling that token also ends the loop.
        stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // CancellationToken.None makes sure the task actually runs, so the loop's finally block
        // always gets the chance to destroy the receiver.
        worker = Task.Run(() => ReceiveLoop(stop.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    private void ReceiveLoop(CancellationToken cancellationToken)
    {
        var receiver = IntPtr.Zero;
        try
        {
            receiver = runtime.CreateReceiver(source);
            if (receiver == IntPtr.Zero)
                throw new InvalidOperationException("The NDI receiver could not be created.");

            long number = 0;
            // Frame timestamps are measured from the start of this loop, not from the sender's
            // clock.
            var baseTime = System.Diagnostics.Stopwatch.GetTimestamp();
            while (!cancellationToken.IsCancellationRequested)
            {
                var frame = new NdiVideoFrame();
                var audio = new NdiAudioFrame();
                // The 250 ms timeout limits how long a stop request waits when no frames arrive,
                // since the token is only checked between captures.
                var type = runtime.Capture(receiver, ref frame, ref audio, 250);
                if (type == NdiFrameType.Video)
                {
                    try
                    {
                        // Sequence numbers start at 1. A frame that fails to copy ends the loop
                        // through the outer catch with a Faulted status.
                        var owned = CopyFrame(frame, ++number, System.Diagnostics.Stopwatch.GetElapsedTime(baseTime));
                        SetStatus(VideoInputState.Running, "Receiving NDI video");
                        // Reads the event once, so the null check and the call see the same
                        // handlers. The subscriber takes ownership of the frame; with no
                        // subscriber, the frame is disposed so its rented buffer is returned.
                        var arrived = FrameArrived;
                        if (arrived is null)
                            owned.Dispose();
                        else
                            arrived(owned);
                    }
                    finally
                    {
                        // Frees the native frame even when copying or a handler throws.
                        runtime.FreeVideo(receiver, ref frame);
                    }
                }
                else if (type == NdiFrameType.Audio)
                {
                    try
                    {
                        // Only these three exception types are swallowed. Any other exception from
                        // copying or a handler faults the whole input.
                        try { AudioArrived?.Invoke(CopyAudio(audio)); }
                        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or OverflowException)
                        {
                            // Audio metadata is useful instrumentation, but a malformed audio frame must not
                            // discard the independently valid video signal being received from the same source.
                        }
                    }
                    finally
                    {
                        runtime.FreeAudio(receiver, ref audio);
                    }
                }
                else if (type == NdiFrameType.Error)
                {
                    // Thrown into the outer catch, which turns this message into the Faulted
                    // status.
                    throw new InvalidOperationException(
                        $"The NDI connection to '{Descriptor.DisplayName}' was lost. " +
                        "Rescan inputs and reselect the source to reconnect.");
                }
                else if (type == NdiFrameType.StatusChange)
                {
                    // The loop keeps running. The next video frame moves the status back to
                    // Running.
                    SetStatus(VideoInputState.Starting, "NDI connection changed; reconnecting…");
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions raised while stopping are not reported, so a requested stop does not show
            // a Faulted status.
            if (!cancellationToken.IsCancellationRequested)
                SetStatus(VideoInputState.Faulted, ex.Message);
        }
        finally
        {
            // Runs on every exit path, including a failed creation, where the handle is still
            // zero.
            if (receiver != IntPtr.Zero) runtime.DestroyReceiver(receiver);
        }
    }

    internal static unsafe AudioPacket CopyAudio(NdiAudioFrame source)
    {
        // Accepts 1–64 channels and 8–384 kHz. A frame may hold at most one second of samples; for
        // example, 48,000 samples at 48 kHz is accepted and 48,001 is not.
        if (source.Data == IntPtr.Zero || source.Channels is <= 0 or > 64 ||
            source.SampleRate is < 8_000 or > 384_000 ||
            source.Samples <= 0 || source.Samples > source.SampleRate)
            throw new InvalidDataException("NDI supplied an invalid audio frame.");
        if (source.FourCc != NdiRuntime.FourCcFltp)
            throw new NotSupportedException($"NDI supplied unsupported audio FourCC 0x{source.FourCc:X8}.");
        // Each channel row must hold Samples floats. The end of the last row must also fit in an
        // int, so the int offset channel * ChannelStrideBytes below cannot overflow. For example,
        // 480 samples need a stride of at least 1,920 bytes.
        if (source.ChannelStrideBytes < checked(source.Samples * sizeof(float)) ||
            (long)(source.Channels - 1) * source.ChannelStrideBytes + source.Samples * sizeof(float) > int.MaxValue)
            throw new InvalidDataException("NDI supplied an invalid audio channel stride.");

        // The output is interleaved: all channels of sample 0, then all channels of sample 1, and
        // so on.
        var samples = new double[checked(source.Samples * source.Channels)];
        for (var channel = 0; channel < source.Channels; channel++)
        {
            var row = new ReadOnlySpan<float>(
                (void*)(source.Data + channel * source.ChannelStrideBytes),
                source.Samples);
            for (var sample = 0; sample < source.Samples; sample++)
            {
                var normalized = row[sample];
                // With 2 channels, sample 3 of channel 1 lands at index 3 * 2 + 1 = 7. NaN and
                // infinite values become 0.
                samples[(sample * source.Channels) + channel] = float.IsFinite(normalized) ? normalized / 10d : 0;
            }
        }
        // A Timecode of long.MaxValue is treated as absent and becomes null.
        return AudioPacket.FromOwnedSamples(
            samples,
            source.Channels,
            source.SampleRate,
            0,
            source.Timecode == long.MaxValue ? null : TimeSpan.FromTicks(source.Timecode));
    }

    internal static unsafe VideoFrame CopyFrame(NdiVideoFrame source, long sequence, TimeSpan timestamp)
    {
        if (source.Data == IntPtr.Zero || source.Width <= 0 || source.Height <= 0)
            throw new InvalidDataException("NDI supplied an empty video frame.");
        // NDI rows may be padded, so the stride is validated rather than blindly trusting the producer.
        int rowBytes;
        int outputBytes;
        // Only BGRA and BGRX are accepted. Any other format throws NotSupportedException, which
        // the receive loop does not catch, so the input faults.
        switch (source.FourCc)
        {
            case NdiRuntime.FourCcBgra:
                rowBytes = checked(source.Width * 4);
                // For 1920-pixel rows, rowBytes is 7,680, so the stride must be at least 7,680.
                // The end of the last row must also fit in an int, which keeps the int offset row
                // * LineStride from overflowing.
                if (source.LineStride < rowBytes ||
                    (long)(source.Height - 1) * source.LineStride + rowBytes > int.MaxValue)
                    throw new InvalidDataException("NDI supplied an invalid video row stride.");
                // The output is tightly packed, so row padding is dropped: 1920×1080 gives
                // 8,294,400 bytes.
                outputBytes = checked(rowBytes * source.Height);
                break;
            case NdiRuntime.FourCcBgrx:
                rowBytes = checked(source.Width * 4);
                if (source.LineStride < rowBytes ||
                    (long)(source.Height - 1) * source.LineStride + rowBytes > int.MaxValue)
                    throw new InvalidDataException("NDI supplied an invalid video row stride.");
                outputBytes = checked(rowBytes * source.Height);
                break;
            default:
                throw new NotSupportedException($"NDI supplied unsupported FourCC 0x{source.FourCc:X8}.");
        }
        // Converts picture aspect ratio into pixel aspect ratio. A 16:9 picture at 1920×1080 gives
        // 1.778 × 1080 / 1920 = 1.0, and a 4:3 picture at 720×576 gives about 1.067. A missing or
        // non-positive value falls back to 1.
        var pixelAspectRatio = source.PictureAspectRatio is float aspect && double.IsFinite(aspect) &&
                               aspect > 0
            ? aspect * source.Height / source.Width
            : 1d;
        var ancillary = ReadAncillaryData(source);
        // The frame rate is numerator divided by denominator, or 0 when the denominator is not
        // positive.
        var frame = VideoFrame.Rent(outputBytes, source.Width, source.Height, rowBytes,
            VideoPixelFormat.Bgra8, sequence, timestamp, hasSignal: true,
            colorSpace: VideoColorSpace.Unknown, transferFunction: VideoTransferFunction.Unknown,
            pixelAspectRatio, ancillary,
            source.FrameRateDenominator > 0 ? (double)source.FrameRateNumerator / source.FrameRateDenominator : 0,
            source.Timecode == long.MaxValue ? null : TimeSpan.FromTicks(source.Timecode));
        for (var row = 0; row < source.Height; row++)
        {
            var sourceRow = new ReadOnlySpan<byte>((void*)(source.Data + (row * source.LineStride)), rowBytes);
            var destinationRow = frame.WritablePixels.Slice(row * rowBytes, rowBytes);
            sourceRow.CopyTo(destinationRow);
            // BGRX carries no alpha, so the copied row's alpha is forced opaque before it is
            // labelled Bgra8.
            if (source.FourCc == NdiRuntime.FourCcBgrx)
                BgraPixelOperations.SetOpaqueAlpha(destinationRow);
        }
        return frame;
    }

    private static VideoAncillaryData ReadAncillaryData(NdiVideoFrame source)
    {
        List<VideoTimecode> timecodes = [];
        if (source.Timecode != long.MaxValue)
        {
            const long TimecodeDay = 864_000_000_000L; // NDI supplies 100 ns ticks.
            // Wraps the tick count into a single day, including negative values: −1 tick becomes
            // one tick before midnight. This keeps the hours below 24 for the byte cast.
            var normalized = ((source.Timecode % TimecodeDay) + TimecodeDay) % TimecodeDay;
            var raw = TimeSpan.FromTicks(normalized);
            // Rounds the rate to whole frames per second, with a minimum of 1: 30000/1001 gives
            // 30. It is 0 when the rate is unknown.
            var rate = source.FrameRateNumerator > 0 && source.FrameRateDenominator > 0
                ? Math.Max(1, (int)Math.Round((double)source.FrameRateNumerator / source.FrameRateDenominator))
                : 0;
            // The frame number is the fraction of the current second scaled by the rate. At 30
            // fps, half a second (5,000,000 ticks) gives 5,000,000 × 30 / 10,000,000 = 15, clamped
            // to at most 29.
            var frame = rate == 0
                ? (byte)0
                : (byte)Math.Min(rate - 1, raw.Ticks % 10_000_000L * rate / 10_000_000L);
            timecodes.Add(new VideoTimecode(
                VideoTimecodeSource.Ndi,
                (byte)raw.Hours,
                (byte)raw.Minutes,
                (byte)raw.Seconds,
                frame,
                NominalFrameRate: rate == 0 ? null : rate,
                RawValue: source.Timecode,
                RawTimeScale: TimeSpan.TicksPerSecond));
        }

        List<VideoAncillaryPacket> packets = [];
        if (source.Metadata != IntPtr.Zero)
        {
            // Per-frame XML metadata is passed through unparsed.
            var xml = Marshal.PtrToStringUTF8(source.Metadata);
            // Null or empty metadata strings add no packet. The text is re-encoded so the packet
            // holds its own copy of the bytes.
            if (!string.IsNullOrEmpty(xml))
                packets.Add(new VideoAncillaryPacket(
                    VideoAncillaryPacketKind.SourceMetadata,
                    System.Text.Encoding.UTF8.GetBytes(xml),
                    "NDI per-frame UTF-8 XML",
                    did: null,
                    sdid: null,
                    lineNumber: null,
                    dataStreamIndex: null,
                    VideoAncillaryDataSpace.Unknown));
        }

        // Returns the shared Empty instance when the frame carries neither a timecode nor
        // metadata.
        return timecodes.Count == 0 && packets.Count == 0
            ? VideoAncillaryData.Empty
            : new VideoAncillaryData(timecodes, null, null, packets);
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        // Does nothing when no loop has been started.
        if (worker is null) return;
        stop!.Cancel();
        // ReceiveLoop catches all exceptions, so the worker finishes normally. If this wait is
        // cancelled, the exception escapes before the fields are cleared, so a later StopAsync can
        // wait again.
        await worker.WaitAsync(cancellationToken).ConfigureAwait(false);
        worker = null;
        stop.Dispose();
        stop = null;
        SetStatus(VideoInputState.Stopped, "Stopped");
    }

    private void SetStatus(VideoInputState state, string message)
    {
        // Repeated identical statuses raise no event. Events fire on the calling thread, which for
        // loop updates is the worker thread.
        if (Status.State == state && Status.Message == message) return;
        Status = new VideoInputStatus(state, message);
        StatusChanged?.Invoke(Status);
    }

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);
}

/// <summary>Dynamic interface to the separately installed NewTek NDI Runtime.</summary>
internal sealed class NdiRuntime
{
    public const uint FourCcBgrx = 0x58524742; // "BGRX" in NDI's little-endian FourCC storage.
    public const uint FourCcBgra = 0x41524742; // "BGRA" in NDI's little-endian FourCC storage.
    public const uint FourCcFltp = 0x70544C46; // "FLTp" in NDI's little-endian FourCC storage.
    /// <summary>
    /// The Lazy caches the load outcome, including null and any exception, so a failed load is not
    /// retried.
    /// </summary>
    private static readonly Lazy<NdiRuntime?> Instance = new(Load);

    private readonly FindCreate findCreate;
    private readonly FindDestroy findDestroy;
    private readonly FindWait findWait;
    private readonly FindGetSources findGetSources;
    private readonly RecvCreate recvCreate;
    private readonly RecvDestroy recvDestroy;
    private readonly RecvCapture recvCapture;
    private readonly RecvFreeVideo recvFreeVideo;
    private readonly RecvFreeAudio recvFreeAudio;

    internal nint Library { get; }

    private NdiRuntime(nint library)
    {
        Library = library;
        // The runtime must initialize before its other exports are bound.
        var initialize = Export<Initialize>(library, "NDIlib_initialize");
        if (!initialize())
            throw new InvalidOperationException("The NDI Runtime could not be initialized.");
        // A missing export makes GetExport throw. The exception escapes Load and is turned into
        // false by TryGet.
        findCreate = Export<FindCreate>(library, "NDIlib_find_create_v2");
        findDestroy = Export<FindDestroy>(library, "NDIlib_find_destroy");
        findWait = Export<FindWait>(library, "NDIlib_find_wait_for_sources");
        findGetSources = Export<FindGetSources>(library, "NDIlib_find_get_current_sources");
        recvCreate = Export<RecvCreate>(library, "NDIlib_recv_create_v3");
        recvDestroy = Export<RecvDestroy>(library, "NDIlib_recv_destroy");
        recvCapture = Export<RecvCapture>(library, "NDIlib_recv_capture_v3");
        recvFreeVideo = Export<RecvFreeVideo>(library, "NDIlib_recv_free_video_v2");
        recvFreeAudio = Export<RecvFreeAudio>(library, "NDIlib_recv_free_audio_v3");
    }

    public static bool TryGet(out NdiRuntime? runtime)
    {
        // Covers every load failure, including initialization and binding errors.
        try { runtime = Instance.Value; return runtime is not null; }
        catch { runtime = null; return false; }
    }

    public IReadOnlyList<NdiSourceInfo> FindSources(CancellationToken cancellationToken)
    {
        var settings = new NdiFindCreate { ShowLocalSources = true };
        var finder = findCreate(ref settings);
        // If the finder cannot be created, discovery returns an empty list instead of throwing.
        if (finder == IntPtr.Zero) return [];
        try
        {
            // Waits three times for 500 ms, checking for cancellation before each wait. The wait
            // results are ignored, and the source list is read afterwards either way.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                findWait(finder, 500);
            }
            var pointer = findGetSources(finder, out var count);
            // The native count is unsigned. The checked cast throws OverflowException for counts
            // above int.MaxValue.
            List<NdiSourceInfo> result = new(checked((int)count));
            var size = Marshal.SizeOf<NdiSource>();
            for (var i = 0; i < (long)count; i++)
            {
                // Reads the native array entry by entry and copies the strings into managed memory
                // before findDestroy releases the list in the finally block.
                var source = Marshal.PtrToStructure<NdiSource>(pointer + (i * size));
                // Unnamed sources are numbered from 1 in list order.
                var name = Marshal.PtrToStringUTF8(source.Name) ?? $"NDI source {i + 1}";
                var address = Marshal.PtrToStringUTF8(source.Address) ?? "";
                result.Add(NdiSourceInfo.Create(name, address));
            }
            return result;
        }
        finally { findDestroy(finder); }
    }

    public nint CreateReceiver(NdiSourceInfo source)
    {
        // UTF-8 copies of the strings live only for the call to recvCreate and are freed in the
        // finally block.
        var sourceName = Marshal.StringToCoTaskMemUTF8(source.Name);
        // An empty address is passed as a null pointer.
        var address = string.IsNullOrEmpty(source.Address) ? IntPtr.Zero : Marshal.StringToCoTaskMemUTF8(source.Address);
        var receiverName = Marshal.StringToCoTaskMemUTF8("Broadcast Monitor");
        try
        {
            var parameters = new NdiRecvCreate
            {
                // Request packed BGRA so downstream native stages receive one packed channel surface.
                Source = new NdiSource { Name = sourceName, Address = address },
                ColorFormat = 0,
                Bandwidth = 100,
                AllowVideoFields = false,
                ReceiverName = receiverName,
            };
            // May return zero. ReceiveLoop treats that as a failure.
            return recvCreate(ref parameters);
        }
        finally
        {
            Marshal.FreeCoTaskMem(sourceName);
            if (address != IntPtr.Zero) Marshal.FreeCoTaskMem(address);
            Marshal.FreeCoTaskMem(receiverName);
        }
    }

    public NdiFrameType Capture(nint receiver, ref NdiVideoFrame frame, ref NdiAudioFrame audio, uint timeoutMilliseconds) =>
        recvCapture(receiver, ref frame, ref audio, IntPtr.Zero, timeoutMilliseconds);

    public void FreeVideo(nint receiver, ref NdiVideoFrame frame) => recvFreeVideo(receiver, ref frame);
    public void FreeAudio(nint receiver, ref NdiAudioFrame frame) => recvFreeAudio(receiver, ref frame);
    public void DestroyReceiver(nint receiver) => recvDestroy(receiver);

    private static NdiRuntime? Load()
    {
        var fileName = "Processing.NDI.Lib.x64.dll";
        List<string> candidates = [fileName];
        // Each directory that is found is inserted at the front, and V5 is inserted last. The
        // search order is therefore the V5 directory, then the V6 directory, then the bare file
        // name on the default search path.
        foreach (var variable in new[] { "NDI_RUNTIME_DIR_V6", "NDI_RUNTIME_DIR_V5" })
        {
            var directory = Environment.GetEnvironmentVariable(variable);
            if (!string.IsNullOrWhiteSpace(directory)) candidates.Insert(0, Path.Combine(directory, fileName));
        }

        foreach (var candidate in candidates)
        {
            // The first candidate that loads wins. A constructor failure on that library
            // propagates rather than falling through to the next candidate.
            if (NativeLibrary.TryLoad(candidate, out var library)) return new NdiRuntime(library);
        }
        return null;
    }

    private static T Export<T>(nint library, string name) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library, name));

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate bool Initialize();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint FindCreate(ref NdiFindCreate settings);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void FindDestroy(nint finder);
    /// <summary>
    /// Marshals the native boolean result as a single byte.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)] private delegate bool FindWait(nint finder, uint timeoutMilliseconds);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint FindGetSources(nint finder, out uint count);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint RecvCreate(ref NdiRecvCreate settings);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void RecvDestroy(nint receiver);
    /// <summary>
    /// Capture passes a zero metadata pointer, so only video and audio frames are filled in.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate NdiFrameType RecvCapture(nint receiver, ref NdiVideoFrame video, ref NdiAudioFrame audio, nint metadata, uint timeoutMilliseconds);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void RecvFreeVideo(nint receiver, ref NdiVideoFrame video);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void RecvFreeAudio(nint receiver, ref NdiAudioFrame audio);
}

/*
 * Receives video frames and audio packets from an editor plug-in over named pipes and republishes
 * them through a transport source; it also generates C++ header catalogs of pixel profiles and
 * conversion costs. RunAsync connects the frame pipe, then runs three loops that share one
 * cancellation source: the frame reader feeding a one-slot channel, PublishAsync draining it, and
 * ReceiveAudioAsync on a second pipe. When any loop ends, the others are cancelled. BridgeSource
 * owns the transport source and creates it lazily on the first frame or packet. It reconfigures
 * the source when formats change and mirrors preview and demand state into named events, all under
 * one semaphore.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.MemoryMappedFiles;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using Zenvarex.Transport;

namespace BroadcastMonitor.PluginBridge;

internal static class BridgeServer
{
    /// <summary>
    /// Track id used both in the video track descriptor and in every PublishVideo call, so the two
    /// must stay identical.
    /// </summary>
    internal static readonly Guid VideoId = new("280fc914-6b33-4484-a389-10a2c81d9af9");

    internal static async Task RunAsync(string pipeName, Guid sourceId, CancellationToken token)
    {
        // The four events are opened, not created, so the plug-in side must already have created
        // them under these names or OpenExisting throws before any pipe exists.
        using var demand = EventWaitHandle.OpenExisting("Local\\" + pipeName + ".Demand");
        using var active = EventWaitHandle.OpenExisting("Local\\" + pipeName + ".Active");
        using var audioActive = EventWaitHandle.OpenExisting("Local\\" + pipeName + ".AudioActive");
        using var audioDemand = EventWaitHandle.OpenExisting("Local\\" + pipeName + ".AudioDemand");
        BridgeSource? source = null;
        try
        {
            // The pipe-name prefix selects the editor variant, which decides the display names and
            // identity string, and whether an audio track is declared at creation.
            source = new BridgeSource(sourceId, active, demand, audioActive, audioDemand, pipeName.StartsWith("ZENVAREX.Resolve.", StringComparison.Ordinal));
            // One instance, inbound only and restricted to the current user; the 64 KiB in-buffer
            // and zero out-buffer match the one-way frame stream.
            using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.In, 1,
                PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous,
                65_536, 0);
            using (var startup = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The 20-second limit covers only the wait for the plug-in to connect; because the
                // source is linked, outer cancellation still ends the wait early, and either case
                // throws OperationCanceledException.
                startup.CancelAfter(TimeSpan.FromSeconds(20));
                await pipe.WaitForConnectionAsync(startup.Token);
            }

            // Capacity one with DropOldest means the reader never waits on the publisher; a frame
            // displaced before it is published goes through the drop callback, which returns its
            // pooled buffer.
            var pending = Channel.CreateBounded<BridgeFrame>(
                new BoundedChannelOptions(1) { SingleReader = true, SingleWriter = true, FullMode = BoundedChannelFullMode.DropOldest },
                dropped => dropped.Dispose());
            using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Each worker cancels lifetime in its finally, so an audio or publisher exit, normal
            // or faulted, also stops the frame loop and the other worker.
            var audio = Task.Run(async () =>
            {
                try { await ReceiveAudioAsync(pipeName, source, audioActive, lifetime.Token); }
                finally { lifetime.Cancel(); }
            }, CancellationToken.None);
            var publisher = Task.Run(async () =>
            {
                try { await PublishAsync(pending.Reader, source, active, lifetime.Token); }
                finally { lifetime.Cancel(); }
            }, CancellationToken.None);
            try
            {
                while (!lifetime.IsCancellationRequested)
                {
                    // A plug-in disconnect surfaces here as EndOfStreamException, which ends the
                    // loop normally via the catch below.
                    var frame = await BridgeFrame.ReadAsync(pipe, lifetime.Token);
                    // TryWrite only fails once the writer is completed, and then the frame would
                    // otherwise keep its rented buffer.
                    if (!pending.Writer.TryWrite(frame)) frame.Dispose();
                    // Awaiting an already finished publisher rethrows its exception here, so a
                    // publishing failure ends RunAsync instead of going unnoticed.
                    if (publisher.IsCompleted) await publisher;
                }
            }
            catch (EndOfStreamException) { }
            finally
            {
                // Completing the writer makes the publisher's pending read throw
                // ChannelClosedException once the channel is empty, which returns it cleanly.
                pending.Writer.TryComplete();
                lifetime.Cancel();
                // Cancellation exceptions are swallowed only when lifetime was cancelled, which by
                // now it always is; other worker faults propagate. Frames still queued are
                // disposed last.
                try { await Task.WhenAll(publisher, audio); }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
                finally { while (pending.Reader.TryRead(out var leftover)) leftover.Dispose(); }
            }
        }
        finally
        {
            // Disposal waits until both workers have finished, so no publish call can race the
            // teardown of the transport source.
            if (source is not null) await source.DisposeAsync();
        }
    }

    /// <summary>
    /// Retries construction every 50 ms while it fails with the identityCollision code, giving a
    /// previous holder of the same source id up to 10 seconds to release it. After that it throws
    /// identityCollision with a message. Cancellation of the caller's token propagates as
    /// OperationCanceledException, and any other exception propagates at once.
    /// </summary>
    internal static async Task<TransportSource> CreateSourceAsync(Guid sourceId, string name,
        TrackDescriptor track, CancellationToken token, TrackDescriptor? audio = null,
        bool resolve = false)
    {
        using var handoff = CancellationTokenSource.CreateLinkedTokenSource(token);
        handoff.CancelAfter(TimeSpan.FromSeconds(10));
        while (true)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                // Video is always the first track; audio is appended only when a descriptor is
                // given.
                IEnumerable<TrackDescriptor> tracks = audio is null ? [track] : [track, audio];
                return new TransportSource(sourceId, name,
                    resolve ? "zenvarex.resolve.prototype" : "zenvarex.premiere.prototype",
                    resolve ? "DaVinci Resolve" : "Adobe Premiere Pro", tracks);
            }
            catch (TransportException exception) when (exception.Code == "identityCollision")
            {
                try { await Task.Delay(50, handoff.Token); }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    throw new TransportException("identityCollision",
                        "The previous editor output did not release its ZENVAREX source within 10 seconds.");
                }
            }
        }
    }

    /// <summary>
    /// Audio packets carry an epoch that is compared with a uint read from a shared-memory map; a
    /// mismatch means the packet predates the latest epoch change.
    /// </summary>
    private static async Task ReceiveAudioAsync(string name, BridgeSource source, EventWaitHandle active, CancellationToken token)
    {
        using var epoch = MemoryMappedFile.OpenExisting("Local\\" + name + ".AudioEpoch", MemoryMappedFileRights.Read);
        using var currentEpoch = epoch.CreateViewAccessor(0, sizeof(uint), MemoryMappedFileAccess.Read);
        using var pipe = new NamedPipeServerStream(name + ".Audio", PipeDirection.In, 1,
            PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous,
            4096, 0);
        // Unlike the frame pipe there is no connection timeout; the wait ends only through
        // lifetime cancellation.
        await pipe.WaitForConnectionAsync(token);
        // gap records whether the next published packet must be flagged discontinuous; it starts
        // true so the first one is.
        bool gap = true;
        try
        {
            while (!token.IsCancellationRequested)
            {
                using var packet = await BridgeAudio.ReadAsync(pipe, token);
                // Drop pre-seek audio: validate the epoch before handling the
                // packet, then again immediately before publication.
                if (packet.Epoch != currentEpoch.ReadUInt32(0))
                {
                    gap = true;
                    continue;
                }
                // The format call may create or reconfigure the source, and the poll refreshes
                // demand events and rethrows any background publisher error.
                await source.AudioAsync(packet.Format, token);
                await source.PollAsync(token);
                // Three skip cases: the audio preview is closed, the epoch changed during the
                // awaits, or the packet is older than Frequency / 5 clock ticks. Since frame
                // durations elsewhere are Frequency times the frame period, that is a fifth of a
                // clock second.
                if (!active.WaitOne(0) || packet.Epoch != currentEpoch.ReadUInt32(0) ||
                    TransportClock.Timestamp - packet.Timestamp > TransportClock.Frequency / 5)
                {
                    gap = true;
                    continue;
                }
                // A zero result from PublishAudio is treated as not delivered, so the next packet
                // that is published carries the discontinuity flag.
                gap = source.Source.PublishAudio(BridgeSource.AudioId, packet.Samples, packet.Timestamp,
                    gap || packet.Discontinuity) == 0;
            }
        }
        catch (EndOfStreamException) { }
    }

    /// <summary>
    /// Keeps the newest frame in held and waits up to 250 ms for a replacement. On timeout it
    /// publishes held again with the current clock timestamp rather than its original one. Frame
    /// duration is Frequency × denominator / numerator, rounded; at 30000/1001 with a Frequency of
    /// 10,000,000 that is 333,666.67, so 333,667.
    /// </summary>
    private static async Task PublishAsync(ChannelReader<BridgeFrame> pending,
        BridgeSource session, EventWaitHandle active, CancellationToken token)
    {
        BridgeFrame? held = null;
        try
        {
            while (!token.IsCancellationRequested)
            {
                bool repeated = false;
                using (var refresh = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    refresh.CancelAfter(
                        TimeSpan.FromMilliseconds(250));
                    try
                    {
                        var next = await pending.ReadAsync(refresh.Token);
                        // The previous frame is released only once a newer one has replaced it, so
                        // held always owns a live buffer.
                        held?.Dispose();
                        held = next;
                    }
                    catch (OperationCanceledException) when (!token.IsCancellationRequested)
                    {
                        // No new frame arrived: refresh the current frame for consumers.
                        repeated = true;
                    }
                    catch (ChannelClosedException)
                    {
                        // The writer was completed and the channel drained; the finally disposes
                        // whatever frame is still held.
                        return;
                    }
                }

                // Polling runs even before the first frame so status, demand events and background
                // errors are serviced on every 250 ms cycle.
                await session.PollAsync(token);
                if (held is BridgeFrame frame)
                {
                    // VideoAsync may create the source or reconfigure it to this frame's format,
                    // and the second poll applies state to a source that may have just been
                    // created.
                    await session.VideoAsync(frame, token);
                    await session.PollAsync(token);
                    var source = session.Source;
                    if (active.WaitOne(0) && source.VideoSubscriberCount > 0)
                    {
                        source.PublishVideo(VideoId, frame.Pixels,
                            repeated ? TransportClock.Timestamp : frame.Timestamp,
                            (long)Math.Round(
                                TransportClock.Frequency * (double)frame.RateDenominator / frame.RateNumerator),
                            discontinuity: false);
                    }
                }
            }
        }
        finally { held?.Dispose(); }
    }
}

/// <summary>
/// VideoAsync, AudioAsync and PollAsync are called concurrently from the publisher and audio loops,
/// so each takes the single-slot control semaphore before touching Source or the cached formats.
/// </summary>
internal sealed class BridgeSource : IAsyncDisposable
{
    internal static readonly Guid AudioId = new("5d76f8be-781d-4c0e-9e48-ad6078cfc54f");
    private readonly SemaphoreSlim control = new(1);
    /// <summary>
    /// One clock id and epoch are generated per instance and shared by the video and audio tracks.
    /// </summary>
    private readonly Guid clock = Guid.NewGuid(), epoch = Guid.NewGuid();
    private Guid sourceId;
    private EventWaitHandle videoActive, videoDemand, audioActive, audioDemand;
    private VideoFormat? videoFormat;
    private AudioFormat? audioFormat;
    /// <summary>
    /// Default display name; VideoAsync rewrites it on each frame and PollAsync pushes any change
    /// to the source status.
    /// </summary>
    private string name = "Adobe Premiere Pro";
    private bool resolve;
    internal TransportSource? Source { get; private set; }

    public BridgeSource(Guid sourceId, EventWaitHandle videoActive, EventWaitHandle videoDemand, EventWaitHandle audioActive, EventWaitHandle audioDemand, bool resolve = false)
    {
        this.sourceId = sourceId;
        this.videoActive = videoActive;
        this.videoDemand = videoDemand;
        this.audioActive = audioActive;
        this.audioDemand = audioDemand;
        this.resolve = resolve;
    }

    private TrackDescriptor Video(VideoFormat format) => new()
    {
        TrackId = BridgeServer.VideoId, Name = resolve ? "Resolve effect image (Rec.709 SDR)" : "Premiere preview", Kind = TrackKind.Video,
        ClockId = clock, ClockEpoch = epoch, Video = format
    };

    private TrackDescriptor Audio(AudioFormat format) => new()
    {
        TrackId = AudioId, Name = "Premiere audio", Kind = TrackKind.Audio,
        ClockId = clock, ClockEpoch = epoch, Audio = format
    };

    /// <summary>
    /// Fills in any format not yet seen: a 16x16, 30/1 video format from profile 8, or a default
    /// AudioFormat. This lets whichever stream arrives first create the source; the other stream
    /// reconfigures it later. Callers must already hold control.
    /// </summary>
    private async Task CreateAsync(CancellationToken token)
    {
        videoFormat ??= PremiereProfiles.Get(8).Format(16, 16, 30, 1);
        audioFormat ??= new AudioFormat();
        Source = await BridgeServer.CreateSourceAsync(sourceId, name, Video(videoFormat), token,
            resolve ? null : Audio(audioFormat), resolve);
    }

    internal async Task VideoAsync(BridgeFrame frame, CancellationToken token)
    {
        await control.WaitAsync(token);
        try
        {
            // The name is recomputed on every frame; frames read with profile 10 are flagged as
            // converted from float.
            name = resolve ? "DaVinci Resolve (Rec.709 SDR)" :
                frame.ConvertedFromFloat ? "Premiere Pro (10-bit RGB from float; clips 0-1)" : "Adobe Premiere Pro";
            if (Source is null)
            {
                videoFormat = frame.Format;
                await CreateAsync(token);
                return;
            }
            // Whole-format comparison, so a change in stride or pixel aspect triggers
            // reconfiguration as well as a change in size or rate.
            if (frame.Format != videoFormat)
            {
                await Source.ReconfigureAsync(Video(frame.Format), token);
                videoFormat = frame.Format;
            }
        }
        finally { control.Release(); }
    }

    internal async Task AudioAsync(AudioFormat format, CancellationToken token)
    {
        await control.WaitAsync(token);
        try
        {
            if (Source is null)
            {
                audioFormat = format;
                await CreateAsync(token);
                return;
            }
            // audioFormat is non-null here because CreateAsync always set it. Only rate, channel
            // count, mask and labels are compared; other AudioFormat fields never trigger
            // reconfiguration.
            if (audioFormat.SampleRate != format.SampleRate ||
                audioFormat.Channels != format.Channels || audioFormat.ChannelMask != format.ChannelMask ||
                !audioFormat.ChannelLabels.SequenceEqual(format.ChannelLabels))
            {
                await Source.ReconfigureAsync(Audio(format), token);
                audioFormat = format;
            }
        }
        finally { control.Release(); }
    }

    /// <summary>
    /// The source runs while either preview is open and pauses otherwise, and status is sent only
    /// when state or name differs. A demand event is set only while its preview is open and
    /// subscribers exist, which tells the plug-in whether to send that stream. A background
    /// publisher error is rethrown as IOException, ending the calling loop and, through lifetime,
    /// the whole bridge.
    /// </summary>
    internal async Task PollAsync(CancellationToken token)
    {
        await control.WaitAsync(token);
        try
        {
            if (Source is null) return;
            // Publish only while the corresponding preview is open.
            bool video = videoActive.WaitOne(0), audio = audioActive.WaitOne(0);
            var state = video || audio ? SourceState.Running : SourceState.Paused;
            if (Source.Descriptor.State != state || Source.Descriptor.Name != name)
                await Source.UpdateStatusAsync(name, state, token);
            // Video demand checks VideoSubscriberCount, while audio demand checks SubscriberCount.
            if (video && Source.VideoSubscriberCount > 0) videoDemand.Set(); else videoDemand.Reset();
            if (audio && Source.SubscriberCount > 0) audioDemand.Set(); else audioDemand.Reset();
            if (Source.BackgroundError is { } error) throw new IOException("ZENVAREX publisher failed.", error);
        }
        finally { control.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        if (Source is not null) await Source.DisposeAsync();
        control.Dispose();
    }
}

/// <summary>
/// Owns a buffer rented from the shared ArrayPool. Pixels exposes only PayloadBytes of it because a
/// rented array can be longer than requested. Dispose swaps the field to null atomically, so a
/// second call finds null and the buffer returns to the pool at most once.
/// </summary>
internal sealed class BridgeFrame : IDisposable
{
    internal const uint Magic = 0x3150_4A44;
    /// <summary>
    /// Header layout, all little-endian: magic at 0, version 4, width 8, height 12, stride 16, rate
    /// numerator 20, denominator 24, payload length 28, and an int64 timestamp at 32. Version 2
    /// follows it with 16 bytes: profile, pixel-aspect numerator, denominator and a reserved zero.
    /// </summary>
    internal const int HeaderBytes = 40;
    private byte[]? storage;
    internal VideoFormat Format { get; }
    internal int Width => Format.Width;
    internal int Height => Format.Height;
    internal int RateNumerator => Format.RateNumerator;
    internal int RateDenominator => Format.RateDenominator;
    internal long Timestamp { get; }
    internal bool ConvertedFromFloat { get; init; }
    internal ReadOnlySpan<byte> Pixels => storage.AsSpan(0, checked((int)Format.PayloadBytes));

    public BridgeFrame(VideoFormat format, long timestamp, byte[] pixels)
    {
        Format = format;
        Timestamp = timestamp;
        storage = pixels;
    }

    public void Dispose()
    {
        byte[]? bytes = Interlocked.Exchange(ref storage, null);
        if (bytes is not null) ArrayPool<byte>.Shared.Return(bytes, clearArray: false);
    }

    /// <summary>
    /// ReadExactlyAsync throws EndOfStreamException if the pipe closes mid-frame, which RunAsync
    /// treats as a normal disconnect.
    /// </summary>
    internal static async Task<BridgeFrame> ReadAsync(Stream input, CancellationToken token)
    {
        var header = new byte[HeaderBytes];
        await input.ReadExactlyAsync(header, token);
        int version = ReadInt(header, 4);
        if (BinaryPrimitives.ReadUInt32LittleEndian(header) != Magic || version is not (1 or 2))
            throw new InvalidDataException("Unsupported plug-in ingress protocol.");
        int width = ReadInt(header, 8), height = ReadInt(header, 12), stride = ReadInt(header, 16);
        int rateNumerator = ReadInt(header, 20), rateDenominator = ReadInt(header, 24), length = ReadInt(header, 28);
        long timestamp = BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(32));
        // Version 1 frames use profile 1 with square 1:1 pixels.
        int profile = 1, encode = 1, display = 1;
        if (version == 2)
        {
            var extension = new byte[16];
            await input.ReadExactlyAsync(extension, token);
            profile = ReadInt(extension, 0); encode = ReadInt(extension, 4); display = ReadInt(extension, 8);
            if (ReadInt(extension, 12) != 0) throw new InvalidDataException("Nonzero reserved ingress field.");
        }
        // Width 1–4096, height 1–2160, rate numerator 1–240000, denominator 1–10000, at most 240
        // frames per second, and a non-negative timestamp. Length must equal stride × height,
        // computed in long to avoid overflow; 1080 rows at stride 7680 require exactly 8,294,400
        // bytes.
        if (width is < 1 or > 4096 || height is < 1 or > 2160 ||
            encode < 1 || display < 1 ||
            length != (long)stride * height || rateNumerator < 1 || rateNumerator > 240_000 || rateDenominator < 1 || rateDenominator > 10_000 ||
            (double)rateNumerator / rateDenominator > 240.0 || timestamp < 0)
            throw new InvalidDataException("Invalid plug-in frame dimensions, rate, length or timestamp.");
        var format = PremiereProfiles.Get(profile).Format(width, height,
            rateNumerator, rateDenominator);
        // Rows must be packed exactly: stride equal to the profile's ActiveRowBytes and width a
        // multiple of its chroma divisor.
        if (width % VideoFormats.Get(format).ChromaDivisor != 0 || stride != format.ActiveRowBytes)
            throw new InvalidDataException("Invalid native row packing.");
        format = format with { Stride = stride, PixelAspectNumerator = encode, PixelAspectDenominator = display };
        var pixels = ArrayPool<byte>.Shared.Rent(length);
        try
        {
            await input.ReadExactlyAsync(pixels.AsMemory(0, length), token);
            // For pixel format 1 declared without alpha, the top byte of each little-endian 32-bit
            // word is forced to 0xFF.
            if (format.PixelFormat == 1u && format.Alpha == AlphaMode.None)
                MakeOpaque(pixels.AsSpan(0, length));
            return new BridgeFrame(format, timestamp, pixels) { ConvertedFromFloat = profile == 10 };
        }
        catch
        {
            // A failed or cancelled payload read returns the rented array before rethrowing, since
            // no frame exists yet to own it.
            ArrayPool<byte>.Shared.Return(pixels, clearArray: false);
            throw;
        }
    }

    /// <summary>
    /// The cast drops any trailing bytes that do not fill a whole uint. The vector loop covers full
    /// vectors and the scalar loop finishes the rest; with 8 lanes and 10 words, 8 are done
    /// vectorized and 2 singly.
    /// </summary>
    private static void MakeOpaque(Span<byte> pixels)
    {
        var quads = MemoryMarshal.Cast<byte, uint>(pixels);
        var alpha = new Vector<uint>(0xFF00_0000u);
        int index = 0;
        if (Vector.IsHardwareAccelerated)
        {
            for (; index <= quads.Length - Vector<uint>.Count; index += Vector<uint>.Count)
                (new Vector<uint>(quads.Slice(index)) | alpha).CopyTo(quads.Slice(index));
        }
        for (; index < quads.Length; index++) quads[index] |= 0xFF00_0000u;
    }

    private static int ReadInt(byte[] bytes, int offset)
        => BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset));
}

/// <summary>
/// Writes two C++ headers: the cost catalog at path and ZenvarexIngressProfiles.h in the same
/// directory. Each profile is instantiated at 96x2, 60/1 to read its layout and enumerate its
/// conversion routes.
/// </summary>
internal static class PremiereCostTable
{
    internal static void Write(string path)
    {
        var cost = new System.Text.StringBuilder("#pragma once\n#include <cstdint>\nnamespace ZenvarexPremiere {\nstruct TransportCost { int profile; int output; int bits; int chroma; int primaries; bool alpha; std::int64_t work; std::int64_t payload; bool losesPrecision; bool clips; };\ninline constexpr TransportCost transportCosts[] = {\n");
        var ingress = new System.Text.StringBuilder("#pragma once\nnamespace ZenvarexIngress {\nstruct Profile { int id; int layout; int bits; int bytes; int divisor; int alpha; int primaries; };\ninline constexpr Profile profiles[] = {\n");
        foreach (var item in PremiereProfiles.All)
        {
            var source = item.Format(96, 2, 60, 1);
            var layout = VideoFormats.Get(source);
            ingress.AppendLine(System.FormattableString.Invariant($"{{ {item.Id}, {item.Layout}, {layout.BitsPerComponent}, {layout.BytesPerPixel}, {layout.ChromaDivisor}, {(int)item.Alpha}, {item.Primaries} }},"));
            foreach (var route in VideoConversionCosts.GetOptions(source))
            {
                var destination = VideoFormats.Get(route.Destination);
                // Chroma is emitted as 4 when the divisor is 1 and as 2 otherwise, and booleans
                // are lowercased to match C++ literals.
                cost.AppendLine(System.FormattableString.Invariant(
                    $"{{ {item.Id}, {route.Destination.PixelFormat}, {destination.BitsPerComponent}, {(destination.ChromaDivisor == 1 ? 4 : 2)}, {item.Primaries}, {((uint)route.Destination.Alpha != 0u).ToString().ToLowerInvariant()}, {route.EstimatedWorkUnits}, {route.TransportPayloadBytesPerFrame}, {route.MayLosePrecision.ToString().ToLowerInvariant()}, {route.MayClipExcursions.ToString().ToLowerInvariant()} }},"));
            }
        }
        cost.AppendLine("};\n}");
        ingress.AppendLine("};\ninline const Profile* find(int id) { for (const Profile& profile : profiles) if (profile.id == id) return &profile; return nullptr; }\n}");

        // Reopens the namespace to append nativeModes, listing only profiles with a non-empty
        // SdkFormat.
        cost.AppendLine("namespace ZenvarexPremiere {\ninline constexpr NativeMode nativeModes[] = {");
        foreach (var item in PremiereProfiles.All.Where(profile => profile.SdkFormat.Length > 0))
        {
            cost.AppendLine($"{{ PrPixelFormat_{item.SdkFormat}, {item.Id}, {item.Primaries} }},");
        }
        cost.AppendLine("};\n}");
        // The directory is created first so both headers can be written even when the target
        // folder does not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, cost.ToString());
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, "ZenvarexIngressProfiles.h"), ingress.ToString());
        Console.WriteLine("Wrote shared Premiere format/alpha/precision/cost catalogs: " + Path.GetFullPath(path));
    }
}

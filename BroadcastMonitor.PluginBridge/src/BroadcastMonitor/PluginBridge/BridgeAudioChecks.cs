/*
 * Self-checks the audio side of the plugin bridge. It first drives an in-process bridge server
 * over named pipes to show that a shared, memory-mapped epoch value discards stale PCM. It then
 * checks that malformed and truncated PCM headers are rejected. Finally it loads a native library
 * and drives its exported functions against one bridge handle while a transport subscriber checks
 * what arrives. Each step waits through Until polling and throws on any mismatch, and the bridge
 * and the library are released in nested finally blocks.
 */
namespace BroadcastMonitor.PluginBridge;

using System.Buffers.Binary;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Zenvarex.Transport;

internal static class BridgeAudioChecks
{
    /// <summary>
    /// Cdecl signatures for the native exports: strings cross as UTF-16, and each bool crosses as a
    /// single byte (I1) in both directions.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private delegate nint Create(string helper, string id);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void Destroy(nint bridge);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private delegate bool Submit(nint bridge, nint[] channels, int count, int frames, int rate, int[] labels, [MarshalAs(UnmanagedType.I1)] bool gap);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private delegate bool Video(nint bridge, byte[] pixels, int width, int height, int stride, int numerator, int denominator, int profile, int parNumerator, int parDenominator);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void Active(nint bridge, [MarshalAs(UnmanagedType.I1)] bool active);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private delegate bool Wants(nint bridge);

    /// <summary>
    /// Steps run in a fixed order because later checks reuse the bridge state left by earlier ones:
    /// active flags, negotiated format, and the receiver's queued packets.
    /// </summary>
    internal static async Task RunAsync(string path)
    {
        await InFlightEpochAsync();
        // Only the leading magic is written and every other header byte stays zero, so ReadAsync
        // must raise InvalidDataException; any other exception type escapes the catch and fails
        // the run.
        byte[] malformed = new byte[32 + 72];
        BinaryPrimitives.WriteUInt32LittleEndian(malformed, 0x31414A44u);
        try
        {
            // The generic Exception thrown if parsing succeeds is not caught by the
            // InvalidDataException handler, so it propagates as the failure.
            using var audio = await BridgeAudio.ReadAsync(new MemoryStream(malformed), default);
            throw new Exception("Malformed PCM accepted.");
        }
        catch (InvalidDataException)
        {
        }
        try
        {
            // A one-byte stream cannot hold a header, so reading must end with
            // EndOfStreamException rather than a partial object.
            using var truncated = await BridgeAudio.ReadAsync(new MemoryStream([1]), default);
            throw new Exception("Truncated PCM accepted.");
        }
        catch (EndOfStreamException)
        {
        }
        // A full path makes the load use exactly this file instead of a search-path lookup.
        nint library = NativeLibrary.Load(Path.GetFullPath(path));
        try
        {
            // GetExport throws if a symbol is absent, so a library missing any of the seven
            // functions fails here, before a bridge is created.
            T Export<T>(string name) where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library, name));
            var create = Export<Create>("ZenvarexBridgeCreate");
            var destroy = Export<Destroy>("ZenvarexBridgeDestroy");
            var audioActive = Export<Active>("ZenvarexBridgeSetAudioActive");
            var videoActive = Export<Active>("ZenvarexBridgeSetActive");
            var wants = Export<Wants>("ZenvarexBridgeWantsAudio");
            var submit = Export<Submit>("ZenvarexBridgeSubmitAudio");
            var video = Export<Video>("ZenvarexBridgeSubmitPausedFormat");
            Guid id = Guid.NewGuid();
            // The id string is what later locates this bridge's source in transport discovery; a
            // zero handle means creation failed.
            nint bridge = create(Path.Combine(AppContext.BaseDirectory, "BroadcastMonitor.PluginBridge.exe"), id.ToString());
            if (bridge == 0) throw new Exception("Audio bridge creation failed.");
            try
            {
                // Video is switched off and audio on so the source starts audio-only; the video
                // queue is later required to be empty.
                videoActive(bridge, false);
                audioActive(bridge, true);
                using var stereo = new Planes(2, 480);
                int[] stereoLabels = [100, 101];
                SourceDescriptor? source = null;
                // Audio is resubmitted on every poll so data keeps flowing until discovery lists
                // the source as available.
                await Until(() =>
                {
                    submit(bridge, stereo.Pointers, 2, 480, 48000, stereoLabels, false);
                    source = TransportDiscovery.GetSources().FirstOrDefault(item => item.SourceId == id && item.IsAvailable);
                    return source is not null;
                });
                var audioTrack = source!.Tracks.Single(track => track.Kind == TrackKind.Audio);
                var videoTrack = source.Tracks.Single(track => track.Kind == TrackKind.Video);
                // Both tracks must report the same clock id and epoch, even though only audio has
                // been submitted so far.
                if (audioTrack.ClockId != videoTrack.ClockId || audioTrack.ClockEpoch != videoTrack.ClockEpoch)
                {
                    throw new Exception("Audio/video do not share a publisher clock.");
                }
                await using var receiver = await TransportSubscription.ConnectAsync(source);
                // Toggling audio off then on restarts the stream so a new format can be
                // negotiated. The loop accepts a packet only once the track's sample rate equals
                // the requested rate, which skips packets still carrying the previous format.
                async Task CheckFormatAsync(int rate, int[] labels, Planes planes, uint mask)
                {
                    audioActive(bridge, false);
                    audioActive(bridge, true);
                    ReceivedPacket? received = null;
                    await Until(() =>
                    {
                        submit(bridge, planes.Pointers, planes.Data.Length, planes.Data[0].Length, rate, labels, false);
                        received = receiver.ReadAvailable(BridgeSource.AudioId).LastOrDefault();
                        return received is not null && receiver.Tracks.Single(track => track.Kind == TrackKind.Audio).Audio.SampleRate == rate;
                    });
                    CheckSamples(received!, planes);
                    AudioFormat format = receiver.Tracks.Single(track => track.Kind == TrackKind.Audio).Audio;
                    if (format.Channels != planes.Data.Length || format.ChannelMask != mask)
                    {
                        throw new Exception("Audio channel order or mask changed.");
                    }
                }
                // Waits until the native side reports that it wants audio, which depends on the
                // subscriber connected above.
                await Until(() => wants(bridge));
                ReceivedPacket? packet = null;
                await Until(() =>
                {
                    submit(bridge, stereo.Pointers, 2, 480, 48000, stereoLabels, false);
                    packet = receiver.ReadAvailable(BridgeSource.AudioId).LastOrDefault();
                    return packet is not null;
                });
                CheckSamples(packet!, stereo);
                if (receiver.ReadAvailable(BridgeServer.VideoId).Count != 0)
                {
                    throw new Exception("An audio-only source published a fictional video raster.");
                }
                // With labels 100 and 101 the expected mask is 0b11 at 48 kHz, and the packet must
                // carry a positive timestamp.
                if (audioTrack.Audio.SampleRate != 48_000 || audioTrack.Audio.ChannelMask != 0b11 || packet!.TimestampQpc <= 0)
                {
                    throw new Exception("Stereo audio negotiation failed.");
                }
                // A NaN in any sample must make submit return false. The value is then restored to
                // 1.25f, which is what Planes generated for channel 0, frame 0 (1.25 + 0/32).
                stereo.Data[0][0] = float.NaN;
                if (submit(bridge, stereo.Pointers, 2, 480, 48000, stereoLabels, false))
                {
                    throw new Exception("Native queue accepted NaN audio.");
                }
                stereo.Data[0][0] = 1.25f;
                audioActive(bridge, false);
                // After pausing, one read drains packets queued before the pause; any packet seen
                // after the 100 ms wait counts as replayed audio.
                await Until(() => receiver.Descriptor.State == SourceState.Paused && !wants(bridge));
                receiver.ReadAvailable(BridgeSource.AudioId);
                await Task.Delay(100);
                if (receiver.ReadAvailable(BridgeSource.AudioId).Count != 0)
                {
                    throw new Exception("Paused audio was replayed.");
                }
                // After resuming, at least one delivered packet must carry the Discontinuity flag,
                // marking the gap left by the pause.
                audioActive(bridge, true);
                await Until(() =>
                {
                    submit(bridge, stereo.Pointers, 2, 480, 48000, stereoLabels, false);
                    return receiver.ReadAvailable(BridgeSource.AudioId).Any(item => item.Discontinuity);
                });
                using var surround = new Planes(6, 960);
                // Six channels labelled 100 to 105 must produce mask 0b111111 at 96 kHz with 960
                // frames per plane.
                await CheckFormatAsync(96_000, [100, 101, 102, 103, 104, 105], surround, 0b111111);
                using var discrete = new Planes(16, 80);
                // Sixteen channels with all-zero labels must produce mask 0 while keeping the
                // channel count at 16.
                await CheckFormatAsync(8_000, new int[16], discrete, 0);
                videoActive(bridge, true);
                // 32 by 8 pixels at 4 bytes each gives a 128-byte stride, matching the stride
                // passed below; the frame rate is 30000/1001.
                byte[] pixels = Enumerable.Repeat((byte)0xff, 32 * 8 * 4).ToArray();
                await Until(() =>
                {
                    video(bridge, pixels, 32, 8, 128, 30_000, 1_001, 8, 1, 1);
                    submit(bridge, discrete.Pointers, 16, 80, 8_000, new int[16], false);
                    return receiver.ReadAvailable(BridgeServer.VideoId).Any(item => item.Video.Width == 32) &&
                        receiver.ReadAvailable(BridgeSource.AudioId).Count > 0;
                });
                Console.WriteLine("PASS: native planar PCM -> independent pipe -> ZENVAREX, bit-exact over-range stereo, 96kHz 5.1, 16 discrete channels, shared A/V clock, audio-only startup, format changes, pause/restart and NaN rejection.");
            }
            finally
            {
                // The bridge is destroyed before the library is freed, because Destroy is itself
                // an export of that library.
                destroy(bridge);
            }
        }
        finally
        {
            NativeLibrary.Free(library);
        }
    }

    /// <summary>
    /// Plays the client role against BridgeServer in-process. The epoch is first set to 2, so a
    /// generation-1 packet must not make the source available, while a generation-2 packet must.
    /// The epoch is then bumped to 3 after subscribing, so a further generation-2 packet must be
    /// dropped. A generation-3 packet must then arrive flagged as a discontinuity.
    /// </summary>
    private static async Task InFlightEpochAsync()
    {
        string session = "ZENVAREX.Premiere.AudioCheck." + Guid.NewGuid().ToString("N");
        var id = Guid.NewGuid();
        // Named events and the mapping share the session prefix; Active starts unsignalled and the
        // three others start signalled.
        using var active = new EventWaitHandle(false, EventResetMode.ManualReset, @"Local\" + session + ".Active");
        using var demand = new EventWaitHandle(true, EventResetMode.ManualReset, @"Local\" + session + ".Demand");
        using var audioActive = new EventWaitHandle(true, EventResetMode.ManualReset, @"Local\" + session + ".AudioActive");
        using var audioDemand = new EventWaitHandle(true, EventResetMode.ManualReset, @"Local\" + session + ".AudioDemand");
        using var epoch = System.IO.MemoryMappedFiles.MemoryMappedFile.CreateNew(@"Local\" + session + ".AudioEpoch", sizeof(uint));
        using var current = epoch.CreateViewAccessor();
        current.Write(0, 2u);
        // One 15-second token bounds the pipe connects, the delays and the server task.
        using var shutdown = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        var server = BridgeServer.RunAsync(session, id, shutdown.Token);
        using var video = new NamedPipeClientStream(".", session, PipeDirection.Out, PipeOptions.Asynchronous);
        using var audio = new NamedPipeClientStream(".", session + ".Audio", PipeDirection.Out, PipeOptions.Asynchronous);
        try
        {
            await video.ConnectAsync(shutdown.Token);
            await audio.ConnectAsync(shutdown.Token);
            audio.Write(Pcm(generation: 1, 99));
            await Task.Delay(100, shutdown.Token);
            if (TransportDiscovery.GetSources().Any(source => source.SourceId == id && source.IsAvailable))
            {
                throw new Exception("Stale in-flight PCM initialized the new playback source.");
            }
            audio.Write(Pcm(generation: 2, 0.25f));
            SourceDescriptor? descriptor = null;
            await Until(() =>
            {
                descriptor = TransportDiscovery.GetSources().FirstOrDefault(source => source.SourceId == id && source.IsAvailable);
                return descriptor is not null;
            });
            await using var receiver = await TransportSubscription.ConnectAsync(descriptor!, [BridgeSource.AudioId]);
            current.Write(0, 3u);
            audio.Write(Pcm(generation: 2, 99));
            await Task.Delay(50, shutdown.Token);
            if (receiver.ReadAvailable(BridgeSource.AudioId).Count != 0)
            {
                throw new Exception("A previous playback epoch reached the new subscriber.");
            }
            await Until(() =>
            {
                audio.Write(Pcm(generation: 3, 0.5f));
                return receiver.ReadAvailable(BridgeSource.AudioId).Any(packet =>
                    MemoryMarshal.Cast<byte, float>(packet.Payload)[0] == 0.5f && packet.Discontinuity);
            });
            Console.WriteLine("PASS: a mapped playback epoch rejects already-in-flight PCM across immediate stop/start without relying on packet age.");
        }
        finally
        {
            shutdown.Cancel();
            // Cancellation from the server is ignored only when this method's own token requested
            // it; other failures propagate.
            try { await server; } catch (OperationCanceledException) when (shutdown.IsCancellationRequested) { }
        }
    }

    /// <summary>
    /// The payload is interleaved frame by frame, so sample (frame, channel) sits at frame *
    /// channels + channel; for stereo, frame 3, channel 1 is index 7. Bit patterns are compared so
    /// that over-range values and float precision must survive unchanged.
    /// </summary>
    private static void CheckSamples(ReceivedPacket packet, Planes planes)
    {
        var samples = MemoryMarshal.Cast<byte, float>(packet.Payload);
        if (samples.Length != planes.Data.Length * planes.Data[0].Length)
        {
            throw new Exception("PCM frame count changed.");
        }
        for (int frame = 0; frame < planes.Data[0].Length; ++frame)
        {
            for (int channel = 0; channel < planes.Data.Length; ++channel)
            {
                if (BitConverter.SingleToInt32Bits(samples[frame * planes.Data.Length + channel]) !=
                    BitConverter.SingleToInt32Bits(planes.Data[channel][frame]))
                {
                    throw new Exception("PCM interleave changed channel order, amplitude or float precision.");
                }
            }
        }
    }
    /// <summary>
    /// The condition is evaluated before the first delay, so a condition that is already true
    /// returns at once. Otherwise it is retried every 10 ms and times out after 20 seconds.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        var elapsed = System.Diagnostics.Stopwatch.StartNew();
        while (!condition())
        {
            if (elapsed.Elapsed.TotalSeconds > 20)
            {
                throw new TimeoutException("Premiere audio check timed out.");
            }
            await Task.Delay(10);
        }
    }

    /// <summary>
    /// Builds a 136-byte packet: a 32-byte header, a 72-byte block, then 32 bytes of float payload
    /// (2 × 4 × 4). The magic sits at offset 0, five int32 fields at 4 through 23, and the current
    /// transport timestamp at 24. Labels 100 and 101 go at 32 and 36, and the generation at 96. The
    /// eight floats from offset 104 are all set to value.
    /// </summary>
    internal static byte[] Pcm(uint generation, float value)
    {
        byte[] packet = new byte[32 + 72 + 2 * 4 * 4];
        BinaryPrimitives.WriteUInt32LittleEndian(packet, 0x31414A44u);
        int[] fields = [1, 48_000, 2, 4, 0];
        for (int index = 0; index < fields.Length; ++index)
        {
            BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(4 + index * 4), fields[index]);
        }
        BinaryPrimitives.WriteInt64LittleEndian(packet.AsSpan(24), TransportClock.Timestamp);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(32), 100);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(36), 101);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(96), generation);
        MemoryMarshal.Cast<byte, float>(packet.AsSpan(104)).Fill(value);
        return packet;
    }

    /// <summary>
    /// Each channel's array is pinned so the raw pointers passed to native submit stay valid until
    /// Dispose. The planes must not be handed to native code after disposal.
    /// </summary>
    private sealed class Planes : IDisposable
    {
        internal readonly float[][] Data;
        internal readonly nint[] Pointers;
        private readonly System.Runtime.InteropServices.GCHandle[] handles;
        internal Planes(int channels, int frames)
        {
            Data = new float[channels][];
            Pointers = new nint[channels];
            handles = new System.Runtime.InteropServices.GCHandle[channels];
            for (int channel = 0; channel < channels; ++channel)
            {
                // Values alternate outside the ±1 range and differ per channel. For channel 2,
                // even frames hold 1.3125 and odd frames hold -1.5625.
                Data[channel] = Enumerable.Range(0, frames).Select(frame =>
                    frame % 2 == 0 ? 1.25f + channel / 32f : -1.5f - channel / 32f).ToArray();
                handles[channel] = System.Runtime.InteropServices.GCHandle.Alloc(Data[channel],
                    System.Runtime.InteropServices.GCHandleType.Pinned);
                Pointers[channel] = handles[channel].AddrOfPinnedObject();
            }
        }
        public void Dispose()
        {
            foreach (var handle in handles)
            {
                if (handle.IsAllocated)
                {
                    handle.Free();
                }
            }
        }
    }
}

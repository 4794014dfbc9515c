/*
 * Runs end-to-end checks and a benchmark against a native plug-in bridge library. Each path loads
 * the library, binds its exports to delegates and creates a bridge, which starts the helper
 * executable under a fresh source ID. It then submits rasters and confirms through Transport
 * discovery and subscriptions what actually reaches receivers. RunAsync first feeds crafted
 * headers to BridgeFrame, then tests the byte-array submit path, then hands the same loaded
 * library and delegates to the private checks in a fixed order. Condition waits go through
 * UntilAsync, and nested finally blocks release pinned buffers, then the bridge, then the library.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Zenvarex.Transport;

namespace BroadcastMonitor.PluginBridge;

/// <summary>
/// Every check reports failure by throwing and reports success with a PASS line, so the first
/// failing step stops the run.
/// </summary>
internal static class BridgeChecks
{
    /// <summary>
    /// Checks the paused-format export on its own: a float picture submitted while paused must
    /// publish a video-only source and reach a receiver that connects later, and then a format
    /// change must follow.
    /// </summary>
    internal static async Task RunResolveAsync(string libraryPath)
    {
        var library = NativeLibrary.Load(Path.GetFullPath(libraryPath));
        try
        {
            // The delegates are only valid while the library stays loaded, which is why
            // NativeLibrary.Free comes in the outermost finally.
            var create = Marshal.GetDelegateForFunctionPointer<Create>(NativeLibrary.GetExport(library, "ZenvarexBridgeCreate"));
            var destroy = Marshal.GetDelegateForFunctionPointer<Destroy>(NativeLibrary.GetExport(library, "ZenvarexBridgeDestroy"));
            var submit = Marshal.GetDelegateForFunctionPointer<SubmitFormat>(NativeLibrary.GetExport(library, "ZenvarexBridgeSubmitPausedFormat"));
            var id = Guid.NewGuid();
            // The bridge gets the helper executable beside this assembly and the source ID as a
            // string; zero means creation failed, and nothing is destroyed in that case.
            var bridge = create(Path.Combine(AppContext.BaseDirectory, "BroadcastMonitor.PluginBridge.exe"), id.ToString());
            if (bridge == IntPtr.Zero) throw new Exception("Resolve bridge creation failed.");
            try
            {
                // Pixel format ID the receiver advertises, so it takes the float payload as
                // published and compares raw bytes.
                const uint bgraFloat = 5;
                // Two pixels of four floats each give 32 bytes, which matches width 2, height 1
                // and stride 32 below; the values -0.25 and 1.5 lie outside 0..1, so any clamping
                // would alter the payload.
                var pixels = new float[] { -0.25f, 1.5f, .5f, .25f, .1f, .2f, .3f, 1f };
                var expected = new byte[pixels.Length * sizeof(float)];
                Buffer.BlockCopy(pixels, 0, expected, 0, expected.Length);
                // SubmitFormat takes a raw pointer rather than an array, so the buffer is pinned
                // to keep AddrOfPinnedObject valid across every polling call.
                var pinned = GCHandle.Alloc(expected, GCHandleType.Pinned);
                try
                {
                    SourceDescriptor? descriptor = null;
                    // The paused submission starts transport and holds the picture for a later receiver.
                    await UntilAsync(() =>
                    {
                        // Arguments are width 2, height 1, stride 32, rate 30000/1001, profile 19
                        // and pixel aspect 1/1; the call repeats each poll because the source only
                        // appears once the helper has started.
                        submit(bridge, pinned.AddrOfPinnedObject(), 2, 1, 32, 30000, 1001, 19, 1, 1);
                        descriptor = TransportDiscovery.GetSources().FirstOrDefault(source => source.SourceId == id && source.IsAvailable);
                        return descriptor is not null;
                    });
                    // Identity checks: the application ID, a name prefix, and no audio track
                    // anywhere in the declaration.
                    if (descriptor!.ApplicationId != "zenvarex.resolve.prototype" || !descriptor.Name.StartsWith("DaVinci Resolve") || descriptor.Tracks.Any(track => track.Kind == TrackKind.Audio)) throw new Exception("Resolve identity/video-only declaration failed.");
                    await using var receiver = await TransportSubscription.ConnectAsync(descriptor, capabilities: new ReceiverCapabilities { PixelFormats = [bgraFloat] });
                    // No submit happens inside this wait, so the packet can only come from the
                    // picture held since the paused submission, with straight alpha and
                    // denominator 1001.
                    await UntilAsync(() => receiver.ReadAvailable(BridgeServer.VideoId).Any(packet => packet.Payload.SequenceEqual(expected) && packet.Video.Alpha == AlphaMode.Straight && packet.Video.RateDenominator == 1001));
                    await UntilAsync(() =>
                    {
                        // Changes the rate to 25/1, the profile to 20 and the pixel aspect to 4/3
                        // on the same bytes; the wait ends only once premultiplied alpha and
                        // numerator 4 show up with the payload intact.
                        submit(bridge, pinned.AddrOfPinnedObject(), 2, 1, 32, 25, 1, 20, 4, 3);
                        return receiver.ReadAvailable(BridgeServer.VideoId).Any(packet => packet.Video.Alpha == AlphaMode.Premultiplied && packet.Video.PixelAspectNumerator == 4 && packet.Payload.SequenceEqual(expected));
                    });
                    Console.WriteLine("PASS: Resolve native bridge -> helper -> ZENVAREX Transport; distinct video-only source, float excursions, alpha, cadence/PAR changes and late paused subscription.");
                }
                finally { pinned.Free(); }
            }
            finally { destroy(bridge); }
        }
        finally { NativeLibrary.Free(library); }
    }

    /// <summary>
    /// Measures how long the byte-array submit export takes for UHD frames paced at 60 per second,
    /// while a receiver is connected but never reads.
    /// </summary>
    internal static async Task BenchmarkAsync(string libraryPath)
    {
        // Loads the library by full path so a relative argument resolves against the current
        // directory.
        var library = NativeLibrary.Load(Path.GetFullPath(libraryPath));
        try
        {
            var create = Marshal.GetDelegateForFunctionPointer<Create>(NativeLibrary.GetExport(library, "ZenvarexBridgeCreate"));
            var submit = Marshal.GetDelegateForFunctionPointer<Submit>(NativeLibrary.GetExport(library, "ZenvarexBridgeSubmit"));
            var destroy = Marshal.GetDelegateForFunctionPointer<Destroy>(NativeLibrary.GetExport(library, "ZenvarexBridgeDestroy"));
            // Optional export: the benchmark runs without it.
            WantsFrame? wantsFrame = NativeLibrary.TryGetExport(library, "ZenvarexBridgeWantsFrame", out var wantsPointer)
                ? Marshal.GetDelegateForFunctionPointer<WantsFrame>(wantsPointer) : null;
            var id = Guid.NewGuid();
            var bridge = create(Path.Combine(AppContext.BaseDirectory, "BroadcastMonitor.PluginBridge.exe"), id.ToString());
            if (bridge == IntPtr.Zero) throw new Exception("Native benchmark bridge creation failed.");
            try
            {
                // UHD BGRA at 4 bytes per pixel.
                var pixels = new byte[checked(3840 * 4 * 2160)];
                // The first submits only serve to start the helper and publish the source; their
                // timings are not sampled.
                SourceDescriptor? descriptor = null;
                await UntilAsync(() =>
                {
                    // Stride 15360 is 3840 pixels times 4 bytes with no padding; the rate is 60/1.
                    submit(bridge, pixels, 3840, 2160, 15360, 60, 1);
                    descriptor = TransportDiscovery.GetSources().FirstOrDefault(source => source.SourceId == id && source.IsAvailable);
                    return descriptor is not null;
                });
                await using var receiver = await TransportSubscription.ConnectAsync(descriptor!);
                // When the export exists, timing waits until the bridge reports demand from the
                // new subscriber, so the samples cover accepted-frame work rather than a source
                // with no subscriber.
                if (wantsFrame is not null) await UntilAsync(() => wantsFrame(bridge));
                // The descriptor carries the helper's process ID, which is used here to read its
                // CPU time and private memory.
                using var helper = Process.GetProcessById(descriptor!.ProcessId);
                var cpuStart = helper.TotalProcessorTime;
                var samples = new List<double>();
                // Counts submits that returned true; a false return still adds a timing sample.
                var accepted = 0;
                var wall = Stopwatch.StartNew();
                // 180 iterations at 60 per second cover three seconds of paced submission.
                for (var index = 0; index < 180; index++)
                {
                    var start = Stopwatch.GetTimestamp();
                    if (submit(bridge, pixels, 3840, 2160, 15360, 60, 1)) accepted++;
                    samples.Add(Stopwatch.GetElapsedTime(start).TotalMilliseconds);
                    // The target is the scheduled time of the next frame minus the elapsed wall
                    // time; for index 0 that is about 16.67 ms minus the time used so far. A late
                    // loop skips the delay and catches up.
                    var target = TimeSpan.FromSeconds((index + 1) / 60.0) - wall.Elapsed;
                    if (target > TimeSpan.Zero) await Task.Delay(target);
                }
                // Refresh is needed before reading TotalProcessorTime and PrivateMemorySize64
                // again, because Process caches these values.
                helper.Refresh();
                samples.Sort();
                // Once sorted, the 180 samples give the median at index 90 and the 95th percentile
                // at index 171 (171/180 = 0.95); memory is divided by 1048576 to show MiB.
                Console.WriteLine($"4K60 slow-receiver benchmark: {accepted}/180 accepted; native submit p50={samples[90]:F2} ms, p95={samples[171]:F2} ms, max={samples[^1]:F2} ms; helper CPU={(helper.TotalProcessorTime-cpuStart).TotalSeconds:F2} s / {wall.Elapsed.TotalSeconds:F2} s wall, private={helper.PrivateMemorySize64/1048576} MiB.");
                Console.WriteLine("Native submit timing excludes Premiere rendering and GetPixels/GPU readback. Receiver intentionally does not drain its bounded ZENVAREX slots.");
            }
            finally { destroy(bridge); }
        }
        finally { NativeLibrary.Free(library); }
    }

    /// <summary>
    /// Runs the full check sequence: frame parsing first, then byte-array submits covering demand,
    /// pause and format changes, then the pointer-based checks in a fixed order.
    /// </summary>
    internal static async Task RunAsync(string libraryPath)
    {
        // A 40-byte header with the expected magic and int.MaxValue at offset 8 must be rejected
        // as InvalidDataException.
        var header = new byte[40];
        BinaryPrimitives.WriteUInt32LittleEndian(header, 0x3150_4A44);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), 1);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(8), int.MaxValue);
        // The throw for acceptance sits inside the try but isn't an InvalidDataException, so it
        // escapes the catch and fails the run.
        try { await BridgeFrame.ReadAsync(new MemoryStream(header), default); throw new Exception("Invalid header accepted."); }
        catch (InvalidDataException) { }
        // A two-byte stream is shorter than any header and must raise EndOfStreamException rather
        // than return a frame.
        try { await BridgeFrame.ReadAsync(new MemoryStream([1, 2]), default); throw new Exception("Truncated header accepted."); }
        catch (EndOfStreamException) { }
        // The seven header ints are consistent with a 17x2 raster at 68 bytes per row (17 * 4),
        // rate 30/1 and a 136-byte payload (68 * 2); the odd pixel count leaves a tail after any
        // whole vector block.
        var packed = new byte[40 + 136];
        BinaryPrimitives.WriteUInt32LittleEndian(packed, 0x3150_4A44);
        int[] values = [1, 17, 2, 68, 30, 1, 136];
        for (var i = 0; i < values.Length; i++) BinaryPrimitives.WriteInt32LittleEndian(packed.AsSpan(4 + i * 4), values[i]);
        // Each payload byte takes the low byte of its own index, so the RGB values differ and any
        // shifted or overwritten byte shows up.
        for (var i = 40; i < packed.Length; i++) packed[i] = (byte)i;
        // Every fourth byte (i % 4 == 3) must come back as 255 and all other bytes must match the
        // input, which covers both the bulk path and the tail.
        using (var frame = await BridgeFrame.ReadAsync(new MemoryStream(packed), default))
            for (var i = 0; i < frame.Pixels.Length; i++) if (frame.Pixels[i] != (i % 4 == 3 ? 255 : packed[40 + i])) throw new Exception("Vector/tail alpha fill changed RGB or failed to make alpha opaque.");

        var library = NativeLibrary.Load(Path.GetFullPath(libraryPath));
        try
        {
            var create = Marshal.GetDelegateForFunctionPointer<Create>(NativeLibrary.GetExport(library, "ZenvarexBridgeCreate"));
            var submit = Marshal.GetDelegateForFunctionPointer<Submit>(NativeLibrary.GetExport(library, "ZenvarexBridgeSubmit"));
            var destroy = Marshal.GetDelegateForFunctionPointer<Destroy>(NativeLibrary.GetExport(library, "ZenvarexBridgeDestroy"));
            // Here WantsFrame is a required export; GetExport throws if it is missing, unlike the
            // optional lookup in the benchmark.
            var wantsFrame = Marshal.GetDelegateForFunctionPointer<WantsFrame>(NativeLibrary.GetExport(library, "ZenvarexBridgeWantsFrame"));
            var setActive = Marshal.GetDelegateForFunctionPointer<SetActive>(NativeLibrary.GetExport(library, "ZenvarexBridgeSetActive"));
            var id = Guid.NewGuid();
            var helperPath = Path.Combine(AppContext.BaseDirectory, "BroadcastMonitor.PluginBridge.exe");
            var bridge = create(helperPath, id.ToString());
            if (bridge == IntPtr.Zero) throw new Exception("Native bridge creation failed.");
            try
            {
                // Two rows of two BGRA pixels with alpha 0; each 12-byte row ends in 4 padding
                // bytes of 99 that must not reach the receiver.
                byte[] pixels = [3, 20, 210, 0, 4, 21, 211, 0, 99, 99, 99, 99, 5, 22, 212, 0, 6, 23, 213, 0, 99, 99, 99, 99];
                // Width int.MaxValue must be refused with false before any copy is made.
                if (submit(bridge, pixels, int.MaxValue, 2, 12, 30, 1)) throw new Exception("Native bridge accepted invalid dimensions.");
                SourceDescriptor? descriptor = null;
                await UntilAsync(() => { submit(bridge, pixels, 2, 2, 12, 30000, 1001); descriptor = TransportDiscovery.GetSources().FirstOrDefault(source => source.SourceId == id && source.IsAvailable); return descriptor is not null; });
                // With no subscriber, demand has to drop before the flood below can prove that
                // copies are suppressed.
                await UntilAsync(() => !wantsFrame(bridge));
                // With no subscriber, all 1000 submits must return false, meaning the bridge
                // skipped the raster copy every time.
                for (var floodCall = 0; floodCall < 1000; floodCall++)
                    if (submit(bridge, pixels, 2, 2, 12, 30000, 1001)) throw new Exception("Unsubscribed bridge copied a raster.");
                await using var receiver = await TransportSubscription.ConnectAsync(descriptor!);
                // Connecting a subscriber must turn demand back on before frames are expected.
                await UntilAsync(() => wantsFrame(bridge));
                ReceivedPacket? received = null;
                await UntilAsync(() => { submit(bridge, pixels, 2, 2, 12, 30000, 1001); received = receiver.ReadAvailable(BridgeServer.VideoId).LastOrDefault(); return received is not null; });
                // Expected output keeps the 8 active bytes of each row, drops the padding and
                // forces alpha to 255.
                byte[] expected = [3, 20, 210, 255, 4, 21, 211, 255, 5, 22, 212, 255, 6, 23, 213, 255];
                // Also requires a positive timestamp and numerator 30000, so timestamp and rate
                // mapping are checked along with the pixels.
                if (!received!.Payload.SequenceEqual(expected) || received.TimestampQpc <= 0 || received.Video.RateNumerator != 30000)
                    throw new Exception("Native stride, pixel, alpha or timestamp mapping failed.");
                // The late receiver's wait submits nothing, so it can only pass on the raster the
                // helper already holds.
                await using (var lateReceiver = await TransportSubscription.ConnectAsync(descriptor!))
                    await UntilAsync(() => lateReceiver.ReadAvailable(BridgeServer.VideoId).Any(packet => packet.Payload.SequenceEqual(expected)));
                Console.WriteLine("PASS: a receiver joining while the host is paused receives the held raster without another host callback.");
                // Deactivating has to show up as the Paused state and no demand; reactivating must
                // bring back Running and demand.
                setActive(bridge, false);
                await UntilAsync(() => receiver.Descriptor.State == SourceState.Paused && !wantsFrame(bridge));
                setActive(bridge, true);
                await UntilAsync(() => receiver.Descriptor.State == SourceState.Running && wantsFrame(bridge));
                // An unchanged process ID shows that the toggles reused the same helper.
                if (receiver.Descriptor.ProcessId != descriptor!.ProcessId) throw new Exception("Activity toggles restarted the helper.");
                Console.WriteLine("PASS: native activity toggles signal no-signal/resume without process restart.");
                // Switches to a 3x1 frame at stride 12 (3 * 4, no padding) and 24/1, and waits for
                // a packet with the new size.
                await UntilAsync(() => { submit(bridge, pixels, 3, 1, 12, 24, 1); return receiver.ReadAvailable(BridgeServer.VideoId).Any(packet => packet.Video.Width == 3 && packet.Video.Height == 1); });
                Console.WriteLine("PASS: native C++ -> helper process -> ZENVAREX discovery/subscription, padded rows, opaque BGRA, QPC, rational rate and format change.");
                // Drops the only subscriber so that demand falls before a new subscription is
                // tested.
                await receiver.DisposeAsync();
                await UntilAsync(() => !wantsFrame(bridge));
                // Looks the source up again by ID; Single throws if discovery lists the ID twice
                // or not at all.
                await using (var resumed = await TransportSubscription.ConnectAsync(TransportDiscovery.GetSources().Single(source => source.SourceId == id)))
                {
                    // No submit here: the 3-wide picture has to come from the held frame once
                    // demand returns.
                    await UntilAsync(() => wantsFrame(bridge) && resumed.ReadAvailable(BridgeServer.VideoId).Any(packet => packet.Video.Width == 3));
                    Console.WriteLine("PASS: zero subscribers suppress native raster copies; resubscription restores demand and held picture; vectorized alpha preserves RGB including tail pixels.");
                }
            }
            finally { destroy(bridge); }
            // Runs only after destroy completes without throwing; the ID must then be gone or
            // listed as unavailable.
            await UntilAsync(() => TransportDiscovery.GetSources().All(source => source.SourceId != id || !source.IsAvailable));
            Console.WriteLine("PASS: native teardown releases helper and source; malformed/truncated ingress rejected.");

            // The checks below each create their own bridge with a new ID, while the format checks
            // and float checks share this library's pointer-based submit export.
            var nativeSubmit = Marshal.GetDelegateForFunctionPointer<SubmitFormat>(NativeLibrary.GetExport(library, "ZenvarexBridgeSubmitFormat"));
            await CheckNativeFormatsAsync(create, nativeSubmit, destroy);
            var setNativeFloat = Marshal.GetDelegateForFunctionPointer<SetNativeFloat>(NativeLibrary.GetExport(library, "ZenvarexBridgeSetNativeFloat"));
            await CheckFusedFloatAsync(create, nativeSubmit, setNativeFloat, destroy);
            var submitPausedFormat = Marshal.GetDelegateForFunctionPointer<SubmitFormat>(NativeLibrary.GetExport(library, "ZenvarexBridgeSubmitPausedFormat"));
            await CheckFinalPausedFrameAsync(create, nativeSubmit, submitPausedFormat, wantsFrame, destroy);
            await CheckIdentityHandoffAsync();
            await CheckRestartsAsync(create, nativeSubmit, setNativeFloat, destroy);
        }
        finally { NativeLibrary.Free(library); }
    }

    /// <summary>
    /// Compares the two pointer exports while nobody is subscribed: the playing path must decline
    /// to copy, and the stopped path must keep the latest edit for a later receiver.
    /// </summary>
    private static async Task CheckFinalPausedFrameAsync(Create create, SubmitFormat playing, SubmitFormat stopped, WantsFrame wants, Destroy destroy)
    {
        var helperPath = Path.Combine(AppContext.BaseDirectory, "BroadcastMonitor.PluginBridge.exe");
        var id = Guid.NewGuid();
        var bridge = create(helperPath, id.ToString());
        if (bridge == IntPtr.Zero) throw new Exception("Paused update bridge creation failed.");
        try
        {
            // 32 zero bytes fill two rows of 16 bytes, matching width 8, height 2 and stride 16;
            // this zero picture serves as the placeholder.
            var pixels = new byte[32];
            var pinned = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                SourceDescriptor? source = null;
                await UntilAsync(() =>
                {
                    stopped(bridge, pinned.AddrOfPinnedObject(), 8, 2, 16, 30000, 1001, 2, 1, 1);
                    source = TransportDiscovery.GetSources().FirstOrDefault(item => item.SourceId == id && item.IsAvailable);
                    return source is not null;
                });
                await UntilAsync(() => !wants(bridge));
                // The value 73 sets the new edit apart from the zero placeholder already
                // published.
                pixels.AsSpan().Fill(73);
                // Without subscribers the playing export must return false, meaning no copy was
                // made.
                if (playing(bridge, pinned.AddrOfPinnedObject(), 8, 2, 16, 30000, 1001, 2, 1, 1)) throw new Exception("Unsubscribed playback copied pixels.");
                // The stopped export must return true with no subscribers, because this edit has
                // to be held for a later receiver.
                if (!stopped(bridge, pinned.AddrOfPinnedObject(), 8, 2, 16, 30000, 1001, 2, 1, 1)) throw new Exception("Final stopped edit was dropped without subscribers.");
                // Accepting only format 2 with conversion off means payload bytes arrive as
                // submitted and can be compared to 73 directly.
                await using var receiver = await TransportSubscription.ConnectAsync(source!, capabilities: new ReceiverCapabilities { PixelFormats = [2], AllowVideoConversion = false });
                // A payload of all 73s shows the stopped edit replaced the placeholder; no submit
                // runs during this wait.
                await UntilAsync(() => receiver.ReadAvailable(BridgeServer.VideoId).Any(packet => packet.Payload.All(value => value == 73)));
            }
            finally { pinned.Free(); }
        }
        finally { destroy(bridge); }
        Console.WriteLine("PASS: a final stopped edit received without subscribers replaces the placeholder and reaches a late receiver without playback or another host callback.");
    }

    /// <summary>
    /// A TransportSource built directly with the same ID stands in for a live earlier publisher, so
    /// BridgeServer.CreateSourceAsync has to wait for it, take over the ID when it retires, and
    /// stop when cancelled.
    /// </summary>
    private static async Task CheckIdentityHandoffAsync()
    {
        var id = Guid.NewGuid();
        var track = new TrackDescriptor
        {
            TrackId = BridgeServer.VideoId, Name = "Handoff", Kind = TrackKind.Video,
            ClockId = Guid.NewGuid(), ClockEpoch = Guid.NewGuid(), Video = VideoFormat.Bgra(2, 1, 60, 1)
        };
        var old = new TransportSource(id, "Previous helper", "zenvarex.tests", "Tests", [track]);
        TransportSource? replacement = null;
        try
        {
            var pending = BridgeServer.CreateSourceAsync(id, "Replacement helper", track, default);
            // After 200 ms the pending creation must still be running; completing early means it
            // either took the live ID or failed.
            await Task.Delay(200);
            if (pending.IsCompleted) throw new Exception("A live source identity was stolen or the handoff failed instead of waiting.");
            await old.DisposeAsync();
            // Disposing the earlier source should let creation finish; WaitAsync throws
            // TimeoutException if it takes longer than 3 seconds.
            replacement = await pending.WaitAsync(TimeSpan.FromSeconds(3));
            if (replacement.Descriptor.SourceId != id) throw new Exception("Restart changed the stable source identity.");
            using var cancel = new CancellationTokenSource();
            // The replacement now holds the ID, so this creation blocks until the token is
            // cancelled.
            var blocked = BridgeServer.CreateSourceAsync(id, "Cancelled helper", track, cancel.Token);
            cancel.Cancel();
            try { await blocked; throw new Exception("Cancelled identity handoff continued running."); }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { }
        }
        finally
        {
            // Cleanup runs whether or not a check threw, so a failed step does not leave a
            // publisher holding the ID.
            if (replacement is not null) await replacement.DisposeAsync();
            await old.DisposeAsync();
        }
        Console.WriteLine("PASS: source identity handoff waits for a retiring publisher, preserves the ID, rejects concurrent ownership and cancels promptly.");
    }

    /// <summary>
    /// Restarts the helper once per listed profile under one source ID, each time checking that a
    /// fresh receiver gets that profile's format and alpha from the new process.
    /// </summary>
    private static async Task CheckRestartsAsync(Create create, SubmitFormat submit, SetNativeFloat nativeFloat, Destroy destroy)
    {
        var helperPath = Path.Combine(AppContext.BaseDirectory, "BroadcastMonitor.PluginBridge.exe");
        var id = Guid.NewGuid();
        var bridge = IntPtr.Zero;
        TransportSubscription? receiver = null;
        // Zero before the first start, then the process ID of the last verified helper, so
        // discovery can't return the retiring one.
        var previousProcess = 0;
        try
        {
            // 13 profiles, ending on the one it started with, so the last restart returns to the
            // first format.
            int[] formats = [3, 9, 15, 2, 13, 11, 19, 17, 21, 12, 16, 20, 3];
            foreach (var profile in formats)
            {
                // Destroys the previous bridge before creating the next, so each iteration starts
                // a new helper for the same ID.
                if (bridge != IntPtr.Zero) { destroy(bridge); bridge = IntPtr.Zero; }
                bridge = create(helperPath, id.ToString());
                if (bridge == IntPtr.Zero) throw new Exception("Restarted native bridge failed to start.");
                // Float preservation is on for every profile except 9, where the bridge is
                // expected to publish pixel format 4 instead of the profile layout.
                nativeFloat(bridge, profile != 9);
                var definition = PremiereProfiles.Get(profile);
                var format = definition.Format(8, 2, 30000, 1001);
                // Stride is set to the active row bytes, so the zeroed buffer sized by
                // PayloadBytes holds the rows with no padding.
                format = format with { Stride = format.ActiveRowBytes };
                var firstPayload = new byte[format.PayloadBytes];
                SourceDescriptor? descriptor = null;
                var pinned = GCHandle.Alloc(firstPayload, GCHandleType.Pinned);
                try
                {
                    await UntilAsync(() =>
                    {
                        submit(bridge, pinned.AddrOfPinnedObject(), 8, 2, format.Stride, 30000, 1001, profile, 1, 1);
                        // Requiring a process ID other than the previous one ignores a descriptor
                        // still listed for the retiring helper.
                        descriptor = TransportDiscovery.GetSources().FirstOrDefault(source => source.SourceId == id && source.ProcessId != previousProcess && source.IsAvailable);
                        return descriptor is not null;
                    });
                    // The receiver attached to the old helper is released before connecting to the
                    // new descriptor.
                    if (receiver is not null) { await receiver.DisposeAsync(); receiver = null; }
                    // The receiver accepts every known layout with conversion off, so a packet's
                    // format is exactly what the helper publishes.
                    receiver = await TransportSubscription.ConnectAsync(descriptor!, capabilities: new ReceiverCapabilities { PixelFormats = [.. VideoFormats.Layouts.Select(layout => layout.Id)], AllowVideoConversion = false });
                    ReceivedPacket? packet = null;
                    await UntilAsync(() => { packet = receiver.ReadAvailable(BridgeServer.VideoId).LastOrDefault(); return packet is not null; });
                    var expectedPixelFormat = profile == 9 ? 4u : definition.Layout;
                    // For profile 9 the expected alpha is the enum value 0; other profiles must
                    // keep their definition's alpha.
                    if (packet!.Video.PixelFormat != expectedPixelFormat || (int)packet.Video.Alpha != (profile == 9 ? 0 : (int)definition.Alpha))
                        throw new Exception("Restarted helper delivered the previous output format or lost alpha.");
                    previousProcess = descriptor!.ProcessId;
                }
                finally { pinned.Free(); }
            }
        }
        finally
        {
            if (bridge != IntPtr.Zero) destroy(bridge);
            if (receiver is not null) await receiver.DisposeAsync();
        }
        Console.WriteLine("PASS: 13 immediate native helper restarts with one stable identity and attached receivers deliver every selected format, including returning to v210.");
    }

    /// <summary>
    /// Submits profiles 2 to 26 except 10 through one bridge and one receiver, checking bit-exact
    /// payload, row order, stride, color tags and pixel aspect after each format switch.
    /// </summary>
    private static async Task CheckNativeFormatsAsync(Create create, SubmitFormat submit, Destroy destroy)
    {
        var helperPath = Path.Combine(AppContext.BaseDirectory, "BroadcastMonitor.PluginBridge.exe");
        var id = Guid.NewGuid();
        var bridge = create(helperPath, id.ToString());
        if (bridge == IntPtr.Zero) throw new Exception("Native format bridge creation failed.");
        TransportSubscription? receiver = null;
        try
        {
            foreach (var definition in PremiereProfiles.All.Where(item => item.Id is >= 2 and <= 26 and not 10))
            {
                var profile = definition.Id;
                var nativeFormat = definition.Format(8, 2, 30000, 1001);
                var rgb = profile >= 8;
                // Profiles below 8 count as YCbCr; the even ones among them are treated as
                // bottom-up along with profile 8.
                var otherV210 = !rgb && profile % 2 == 0;
                var activeBytes = nativeFormat.ActiveRowBytes;
                // Each row gets 16 padding bytes of 0xCC, so any padding leaking into the payload
                // breaks the byte comparison.
                var stride = activeBytes + 16;
                var source = Enumerable.Repeat((byte)0xCC, stride * 2).ToArray();
                for (var row = 0; row < 2; row++)
                    for (var i = 0; i < activeBytes; i++) source[row * stride + i] = (byte)(row * 101 + i);
                var pinned = GCHandle.Alloc(source, GCHandleType.Pinned);
                try
                {
                    // Bottom-up cases start at the buffer with a positive stride and expect rows
                    // in memory order. The others start at the second row with a negative stride,
                    // so memory row 1 comes out first and memory row 0 second.
                    var runtimeBottomUp = otherV210 || profile == 8;
                    var pixels = IntPtr.Add(pinned.AddrOfPinnedObject(), runtimeBottomUp ? 0 : stride);
                    var signedStride = runtimeBottomUp ? stride : -stride;
                    var expected = runtimeBottomUp
                        ? [.. source.Take(activeBytes), .. source.Skip(stride).Take(activeBytes)]
                        : new List<byte>(source.Skip(stride).Take(activeBytes).Concat(source.Take(activeBytes))).ToArray();
                    // For pixel format 1 without alpha, every fourth byte of the expected payload
                    // becomes 0xFF to match the opaque fill.
                    if (nativeFormat.PixelFormat == 1 && definition.Alpha == AlphaMode.None)
                        for (var i = 3; i < expected.Length; i += 4) expected[i] = 0xFF;
                    SourceDescriptor? descriptor = null;
                    // Only the first profile has to wait for discovery; later profiles reuse this
                    // receiver, so the loop tests format switches on a live subscription.
                    if (receiver is null)
                    {
                        await UntilAsync(() => { submit(bridge, pixels, 8, 2, signedStride, 30000, 1001, profile, 4, 3); descriptor = TransportDiscovery.GetSources().FirstOrDefault(source => source.SourceId == id && source.IsAvailable); return descriptor is not null; });
                        receiver = await TransportSubscription.ConnectAsync(descriptor!, capabilities: new ReceiverCapabilities { PixelFormats = [.. VideoFormats.Layouts.Select(layout => layout.Id)], AllowVideoConversion = false });
                    }
                    ReceivedPacket? received = null;
                    // Packets from the previous profile may still be queued, so the wait only
                    // accepts one whose layout, alpha and primaries match this profile.
                    await UntilAsync(() => { submit(bridge, pixels, 8, 2, signedStride, 30000, 1001, profile, 4, 3); received = receiver.ReadAvailable(BridgeServer.VideoId).LastOrDefault(packet => packet.Video.PixelFormat == definition.Layout && packet.Video.Alpha == definition.Alpha && packet.Video.Primaries == nativeFormat.Primaries); return received is not null; });
                    // Stride must equal active bytes, meaning padding was stripped; range is full
                    // for RGB and limited otherwise; the matrix is identity for RGB, rec709 for
                    // profiles 3 and below, rec601 for the rest.
                    if (!received!.Payload.SequenceEqual(expected) || received.Video.Stride != activeBytes ||
                        received.Video.Range != (rgb ? "full" : "limited") || received.Video.Transfer != "rec709" ||
                        received.Video.Matrix != (rgb ? "identity" : profile <= 3 ? "rec709" : "rec601") ||
                        received.Video.PixelAspectNumerator != 4 || received.Video.PixelAspectDenominator != 3)
                        throw new Exception("Native sample bits, stride/orientation, color or pixel aspect changed in the bridge.");
                    // For profile 9 a second receiver asks only for format 4 and leaves conversion
                    // unset; its payload must equal the managed converter's output applied to the
                    // expected bytes.
                    if (profile == 9)
                    {
                        await using var converted = await TransportSubscription.ConnectAsync(TransportDiscovery.GetSources().Single(source => source.SourceId == id && source.IsAvailable), capabilities: new ReceiverCapabilities { PixelFormats = [4] });
                        await UntilAsync(() =>
                        {
                            submit(bridge, pixels, 8, 2, signedStride, 30000, 1001, profile, 4, 3);
                            var packet = converted.ReadAvailable(BridgeServer.VideoId).LastOrDefault();
                            return packet is not null && packet.Video.PixelFormat == 4 &&
                                packet.Payload.SequenceEqual(VideoFormatConverter.Convert(expected, received.Video, packet.Video));
                        });
                    }
                }
                finally { pinned.Free(); }
            }
            Console.WriteLine("PASS: All 24 verified Premiere SDR RGB/YCbCr profiles preserve pixels and alpha through ZENVAREX; float receiver conversion to RGB10, stride, format switches and PAR verified.");
        }
        finally
        {
            if (receiver is not null) await receiver.DisposeAsync();
            destroy(bridge);
        }
    }

    /// <summary>
    /// Uses a 513x513 float picture to check that the bridge's own float-to-RGB10 conversion
    /// matches Transport's managed converter and leaves the host buffer unchanged, and that
    /// switching float preservation on and off keeps the same helper.
    /// </summary>
    private static async Task CheckFusedFloatAsync(Create create, SubmitFormat submit, SetNativeFloat setNativeFloat, Destroy destroy)
    {
        var helperPath = Path.Combine(AppContext.BaseDirectory, "BroadcastMonitor.PluginBridge.exe");
        var id = Guid.NewGuid();
        var bridge = create(helperPath, id.ToString());
        if (bridge == IntPtr.Zero) throw new Exception("Fused conversion helper startup failed.");
        try
        {
            // Float bit patterns include extended excursions plus NaN/infinities; each row rotates
            // the table by 7 entries.
            setNativeFloat(bridge, false);
            // Each row holds 513 pixels at 16 bytes (8208 bytes) plus 16 padding bytes, giving a
            // stride of 8224; 0xA5 fills the padding.
            var buffer = Enumerable.Repeat((byte)0xA5, 513 * (16 * 513 + 16)).ToArray();
            var entries = new[] { -.25f, 1.25f, float.NaN, float.NegativeInfinity, float.PositiveInfinity, 0f, 1f, .5f, .09872923f, .4916911f, .8807429f };
            for (var row = 0; row < 513; row++)
            {
                var values = MemoryMarshal.Cast<byte, float>(buffer.AsSpan(row * (16 * 513 + 16), 16 * 513));
                // With 11 entries, row r starts at table offset (r * 7) mod 11; for row 2 that is
                // 14 mod 11 = 3, the negative infinity.
                for (var i = 0; i < values.Length; i++) values[i] = entries[(i + row * 7) % entries.Length];
            }
            // A copy of the input, compared later to show that the native conversion does not
            // write into the host buffer.
            var preserved = (byte[])buffer.Clone();
            var expectedFloat = new byte[513 * 513 * 16];
            // Expected float output reverses the rows: output row 0 is buffer row 512, and so on.
            // The padding is dropped.
            for (var row = 0; row < 513; row++)
                buffer.AsSpan((513 - row - 1) * (16 * 513 + 16), 16 * 513).CopyTo(expectedFloat.AsSpan(row * 513 * 16));
            var fp = VideoFormat.BgraFloat(513, 513, 30000, 1001) with
            {
                Primaries = "rec709", Transfer = "rec709",
                PixelAspectNumerator = 4, PixelAspectDenominator = 3
            };
            // The RGB10 descriptor and payload come from the managed converter and serve as the
            // reference for the native result.
            VideoFormatConverter.TryGetFormat(fp, 4, out var rgb10);
            var expectedRgb10 = VideoFormatConverter.Convert(expectedFloat, fp, rgb10);
            var pinned = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                // Starting at the last buffer row with stride -8224 makes the bridge walk upward,
                // so output row k is buffer row 512 - k, the same as expectedFloat.
                var top = IntPtr.Add(pinned.AddrOfPinnedObject(), 512 * (16 * 513 + 16)); // Last buffer row.
                SourceDescriptor? source = null;
                // Negative stride: bottom-up rows with 16 bytes of padding per row.
                await UntilAsync(() => { submit(bridge, top, 513, 513, -8224, 30000, 1001, 9, 4, 3); source = TransportDiscovery.GetSources().FirstOrDefault(item => item.SourceId == id && item.IsAvailable); return source is not null; });
                // The source name must say the output is quantized, and the published video track
                // must equal the managed RGB10 descriptor.
                if (!source!.Name.Contains("10-bit RGB from float") || source!.Tracks.Single(track => track.Kind == TrackKind.Video).Video != rgb10)
                    throw new Exception("Optimized output did not disclose float-to-RGB10 quantization or its native descriptor.");
                // Accepting 4 and 5 with conversion off lets the receiver see whichever format the
                // helper publishes without changing it.
                await using var receiver = await TransportSubscription.ConnectAsync(source!, capabilities: new ReceiverCapabilities { PixelFormats = [4, 5], AllowVideoConversion = false });
                ReceivedPacket? packet = null;
                await UntilAsync(() =>
                {
                    submit(bridge, top, 513, 513, -8224, 30000, 1001, 9, 4, 3);
                    packet = receiver.ReadAvailable(BridgeServer.VideoId).LastOrDefault();
                    // The wait ends on descriptor equality with rgb10, so a leftover packet in
                    // another format can't satisfy it.
                    return packet?.Video == rgb10;
                });
                if (!packet!.Payload.SequenceEqual(expectedRgb10) || !buffer.AsSpan().SequenceEqual(preserved))
                    throw new Exception("Native fused conversion disagrees with Transport's managed converter or modifies the host buffer.");
                var processId = source!.ProcessId;
                // Turning preservation on must switch output to the float descriptor with the
                // flipped bytes, while the helper's process ID stays the same.
                setNativeFloat(bridge, true);
                await UntilAsync(() => { submit(bridge, top, 513, 513, -8224, 30000, 1001, 9, 4, 3); packet = receiver.ReadAvailable(BridgeServer.VideoId).LastOrDefault(); return packet?.Video == fp; });
                if (!packet!.Payload.SequenceEqual(expectedFloat) || TransportDiscovery.GetSources().Single(item => item.SourceId == id && item.IsAvailable).ProcessId != processId)
                    throw new Exception("Switching to preserved float changed native bits or restarted the helper.");
                // Turning preservation off again must bring back RGB10 output that matches the
                // reference.
                setNativeFloat(bridge, false);
                await UntilAsync(() => { submit(bridge, top, 513, 513, -8224, 30000, 1001, 9, 4, 3); return receiver.ReadAvailable(BridgeServer.VideoId).Any(item => item.Video == rgb10 && item.Payload.SequenceEqual(expectedRgb10)); });
            }
            finally { pinned.Free(); }
            Console.WriteLine("PASS: fused threaded sender conversion matches managed RGB10 with receiver conversion disabled; signed/odd rows, native-float mode switching and helper reuse verified.");
        }
        finally { destroy(bridge); }
    }

    /// <summary>
    /// Evaluates the condition before the first delay, so a condition that is already true returns
    /// at once; conditions that submit frames run once per 40 ms poll. It throws after roughly 25
    /// seconds of false results.
    /// </summary>
    private static async Task UntilAsync(Func<bool> condition)
    {
        var timer = Stopwatch.StartNew();
        while (!condition())
        {
            if (timer.Elapsed > TimeSpan.FromSeconds(25)) throw new TimeoutException("Plug-in bridge check timed out.");
            await Task.Delay(40);
        }
    }

    /// <summary>
    /// Cdecl signatures for the bridge exports. Create passes UTF-16 strings, and the bools travel
    /// as single bytes (I1). Submit passes a managed byte array for the length of the call, while
    /// SubmitFormat takes a raw pointer, so its callers pin their buffers themselves.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)] private delegate IntPtr Create(string helper, string source);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void Destroy(IntPtr bridge);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void SetActive(IntPtr bridge, [MarshalAs(UnmanagedType.I1)] bool active);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void SetNativeFloat(IntPtr bridge, [MarshalAs(UnmanagedType.I1)] bool preserve);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private delegate bool Submit(IntPtr bridge, byte[] pixels, int width, int height, int stride, int numerator, int denominator);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private delegate bool SubmitFormat(IntPtr bridge, IntPtr pixels, int width, int height, int stride, int numerator, int denominator, int profile, int parNumerator, int parDenominator);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private delegate bool WantsFrame(IntPtr bridge);
}

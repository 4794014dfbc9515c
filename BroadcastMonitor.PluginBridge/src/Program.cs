/*
 * Entry point of the bridge process, which picks a mode from the shape of its arguments: writing a
 * cost table, benchmarking, probing a discovered source for video, running self-tests, or, by
 * default, serving a pipe for one source. In the default mode, a signaled stop event, the parent
 * process exiting and the server returning all end in the same cancellation source.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Channels;
using System.Numerics;
using System.Text.Json;
using BroadcastMonitor.PluginBridge;
using Zenvarex.Transport;

class Program
{
    static async Task Main(string[] args)
    {
        if (args is [ "--write-premiere-costs", var path ])
        {
            PremiereCostTable.Write(path);
            return;
        }
        if (args is [ "--benchmark", var benchmarkPath ])
        {
            await BridgeChecks.BenchmarkAsync(benchmarkPath);
            return;
        }
        // --probe looks for one application id and --resolve-probe for the other, optionally
        // narrowed to a single source UUID.
        if (args is [ "--probe" ] or [ "--resolve-probe" ] or [ "--resolve-probe", _ ])
        {
            Guid? probeSourceId = args.Length == 2 ? Guid.Parse(args[1]) : null;
            // Discovery polls every 200 ms and gives up when this 60-second token fires.
            using var probe = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            SourceDescriptor? source = null;
            while (source is null)
            {
                probe.Token.ThrowIfCancellationRequested();
                source = TransportDiscovery.GetSources()
                    .FirstOrDefault(item => item.ApplicationId == (args[0] == "--resolve-probe"
                            ? "zenvarex.resolve.prototype" : "zenvarex.premiere.prototype") &&
                        item.IsAvailable && (probeSourceId is null || item.SourceId == probeSourceId.Value));
                if (source is null) await Task.Delay(200, probe.Token);
            }
            Console.WriteLine($"Discovered {source.Name}: {source.SourceId}");
            // Resets the deadline to 20 seconds from now, covering the connect and the 15-second
            // capture loop.
            probe.CancelAfter(TimeSpan.FromSeconds(20));
            var subscription = await TransportSubscription.ConnectAsync(source,
                capabilities: args[0] == "--resolve-probe"
                    ? new() { PixelFormats = [ 5u ] }
                    : null, cancellationToken: probe.Token);
            await using (subscription)
            {
                int frames = 0;
                // Holds SHA-256 hashes of payloads, so a source that repeats one raster reports
                // many frames but few distinct rasters.
                var pictures = new HashSet<string>();
                var duration = Stopwatch.StartNew();
                while (duration.Elapsed < TimeSpan.FromSeconds(15))
                {
                    foreach (var packet in subscription.ReadAvailable(BridgeServer.VideoId))
                    {
                        frames++;
                        pictures.Add(Convert.ToHexString(SHA256.HashData(packet.Payload)));
                        if (frames == 1)
                            Console.WriteLine($"Receiving {packet.Video!.Width}x{packet.Video.Height}, {packet.Video.RateNumerator}/{packet.Video.RateDenominator}, pixel format {packet.Video.PixelFormat}, {packet.Video.Primaries}/{packet.Video.Transfer}, PAR {packet.Video.PixelAspectNumerator}/{packet.Video.PixelAspectDenominator}; QPC={packet.TimestampQpc}.");
                    }
                    await Task.Delay(10, probe.Token);
                }
                Console.WriteLine($"Received {frames} frames, {pictures.Count} distinct rasters in 15 seconds.");
                if (frames == 0) throw new Exception("Source discovered but no video arrived.");
            }
            return;
        }
        if (args is [ "--resolve-self-test", var resolveProcessId ])
        {
            await BridgeChecks.RunResolveAsync(resolveProcessId);
            return;
        }
        if (args is [ "--self-test", var nativeLibrary ])
        {
            await BridgeChecks.RunAsync(nativeLibrary);
            // Runs the video checks and then the audio checks against the same native library.
            await BridgeAudioChecks.RunAsync(nativeLibrary);
            return;
        }
        if (args is [ "--audio-self-test", var audioNativeLibrary ])
        {
            await BridgeAudioChecks.RunAsync(audioNativeLibrary);
            return;
        }
        // Needs exactly three arguments: a pipe name with one of the two prefixes, a non-empty
        // UUID and an integer parent process id.
        if (args.Length != 3 ||
            (!args[0].StartsWith("ZENVAREX.Premiere.", StringComparison.Ordinal) &&
             !args[0].StartsWith("ZENVAREX.Resolve.", StringComparison.Ordinal)) ||
            !Guid.TryParse(args[1], out var sourceId) || sourceId == Guid.Empty ||
            !int.TryParse(args[2], out var parentProcessId))
            throw new ArgumentException(
                "Usage: BroadcastMonitor.PluginBridge <ZENVAREX.Premiere.unique-pipe|ZENVAREX.Resolve.unique-pipe> <source-uuid> <parent-pid>");

        using var shutdown = new CancellationTokenSource();
        using var parent = Process.GetProcessById(parentProcessId);
        // The stop event must already exist under the pipe name plus ".Stop", since OpenExisting
        // does not create it.
        using var stopEvent = EventWaitHandle.OpenExisting(@"Local\" + args[0] + ".Stop");
        // Polls the event every 50 ms without blocking and cancels shutdown once it is signaled.
        await using var stopTimer = new Timer(_ => { if (stopEvent.WaitOne(0)) shutdown.Cancel(); }, null, 0, 50);
        var watch = Task.Run(async () => { await parent.WaitForExitAsync(shutdown.Token); shutdown.Cancel(); });
        // Only cancellation caused by shutdown is swallowed. The finally cancels shutdown so that
        // the parent watcher, which waits on that same token, also ends.
        try { await BridgeServer.RunAsync(args[0], sourceId, shutdown.Token); }
        catch (OperationCanceledException) when (shutdown.IsCancellationRequested) { }
        finally { shutdown.Cancel(); try { await watch; } catch (OperationCanceledException) { } }
    }

}

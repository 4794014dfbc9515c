/*
 * Validates a network stream location and wraps the video input source built for it in a harness
 * that tracks the latest frame, the first video arrival and recent activity. OpenAsync validates
 * the options, creates the source through a caller-supplied or provider-based factory, subscribes
 * to its events and starts it. Frames with signal go into a shared hub that AcquireFrame reads,
 * and the first one completes the task WaitForVideoAsync awaits, while a Faulted status fails it
 * instead. Disposal runs once: it marks the harness as stopping, cancels the wait, stops and
 * disposes the source, then unsubscribes and disposes the hub. Status and error text pass through
 * Redact so the location, its credentials and listed secret query values are replaced.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using BroadcastMonitor.Core;
using libomtnet;

namespace BroadcastMonitor.CommonInputs;

/// <summary>
/// Validated inputs for a network source test. <see cref="FfmpegExecutable"/> is passed on to the media input provider.
/// </summary>
public sealed record NetworkSourceTestOptions(string Location, bool ReceiveRtmp = false,
    string RtspTransport = "tcp", string? FfmpegExecutable = null)
{
    public void Validate()
    {
        // Rejects relative strings, file URIs and URIs without a host, so a local path fails here
        // with the toolbar hint before any protocol check runs.
        if (!Uri.TryCreate(Location, UriKind.Absolute, out Uri? uri) || uri.IsFile || string.IsNullOrEmpty(uri.Host))
            throw new ArgumentException("Enter a network stream URL. Use Add File on the toolbar for local files.");
        // Each protocol-specific check runs only when RTMP receive is requested or the location
        // uses that protocol; other schemes pass with only the host check above.
        if (ReceiveRtmp) MediaInputProvider.ValidateRtmpReceiveLocation(Location);
        if (SrtReceiveOptions.IsSrt(Location)) SrtReceiveOptions.Normalize(Location);
        if (NetworkStreamOptions.IsRtsp(Location)) NetworkStreamOptions.ValidateRtsp(Location, RtspTransport);
        if (OmtInputProvider.IsOmt(Location)) OmtInputProvider.ValidateLocation(Location);
    }
}

/// <summary>Library-owned harness around a normal network source; consumers use its latest-frame API.</summary>
public sealed class NetworkSourceTest : IAsyncDisposable
{
    private readonly IVideoInputSource source;
    private readonly NetworkSourceTestOptions options;
    private readonly VideoFrameHub frames = new();
    /// <summary>
    /// Completed by the first frame with signal, failed by a Faulted status and cancelled on
    /// disposal; continuations run asynchronously so awaiting code does not run inside the source's
    /// frame callback.
    /// </summary>
    private readonly TaskCompletionSource firstVideo = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly System.Threading.Lock disposalSync = new();
    /// <summary>
    /// Holds the single disposal task that every DisposeAsync call returns.
    /// </summary>
    private Task? disposal;
    /// <summary>
    /// Stopwatch timestamp of the last published frame; 0 means no frame yet, which HasRecentVideo
    /// treats as no video.
    /// </summary>
    private long lastFrame;
    private int disposalStarted;

    private NetworkSourceTest(IVideoInputSource source, NetworkSourceTestOptions options)
    {
        this.source = source;
        this.options = options;
        // Handlers are attached before StartAsync is called, so the first frame or an early fault
        // reaches them.
        source.FrameArrived += ReceiveFrame;
        source.StatusChanged += ReceiveStatus;
    }

    /// <summary>
    /// Redacted on every read, because the source's message can contain the location.
    /// </summary>
    public VideoInputStatus Status => source.Status with { Message = Redact(source.Status.Message, options.Location) };
    /// <summary>
    /// A last frame 3.2 seconds old yields false even when the state is neither NoSignal nor
    /// Faulted; once disposal starts it is always false.
    /// </summary>
    public bool HasRecentVideo => Volatile.Read(ref disposalStarted) == 0 && source.Status.State is not (
        VideoInputState.NoSignal or VideoInputState.Faulted)
        && Volatile.Read(ref lastFrame) != 0 && Stopwatch.GetElapsedTime(Volatile.Read(ref lastFrame)) < TimeSpan.FromSeconds(3);
    public VideoFrame AcquireFrame() => frames.AcquireLatest();

    public static Task<NetworkSourceTest> OpenAsync(NetworkSourceTestOptions options,
        CancellationToken cancellationToken = default, Func<bool>? omtAllowed = null) =>
        OpenAsync(options, async (settings, token) =>
        {
            var provider = new MediaInputProvider(omtAllowed) { FfmpegExecutable = settings.FfmpegExecutable };
            var descriptor = provider.Register(settings.Location, "Network source test", settings.ReceiveRtmp, settings.RtspTransport);
            return await provider.CreateAsync(new VideoInputDescriptor(provider.Id, descriptor.Id,
                "Network source test", Array.Empty<VideoMode>()) { IsNetworkSource = true, HasAudio = true }, token)
                .ConfigureAwait(false);
        }, cancellationToken);

    /// <summary>Validates the options, creates the source and starts it.</summary>
    internal static async Task<NetworkSourceTest> OpenAsync(NetworkSourceTestOptions options,
        Func<NetworkSourceTestOptions, CancellationToken, Task<IVideoInputSource>> create,
        CancellationToken cancellationToken)
    {
        options.Validate();
        cancellationToken.ThrowIfCancellationRequested();
        var inner = await create(options, cancellationToken).ConfigureAwait(false);
        var test = new NetworkSourceTest(inner, options);
        // If starting fails, the harness is disposed, stopping and disposing the source and
        // removing its handlers, before the exception is rethrown.
        try { await inner.StartAsync(cancellationToken).ConfigureAwait(false); return test; }
        catch { await test.DisposeAsync().ConfigureAwait(false); throw; }
    }

    /// <summary>Fails when no video frame arrives within the supplied timeout.</summary>
    public async Task WaitForVideoAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        // A Faulted status ends this wait with the redacted InvalidOperationException, and
        // disposal ends it with cancellation; only a timeout is rewritten below.
        try { await firstVideo.Task.WaitAsync(timeout, cancellationToken).ConfigureAwait(false); }
        catch (TimeoutException)
        {
            // The hint depends on how the source is reached: RTMP receive and SRT depend on an
            // incoming sender, RTSP on URL, credentials and transport, anything else on URL and
            // format.
            var hint = options.ReceiveRtmp || SrtReceiveOptions.IsSrt(options.Location)
                ? "Check that the sender is transmitting to the configured address and port, and check the firewall and encryption settings."
                : NetworkStreamOptions.IsRtsp(options.Location)
                    ? "Check the stream URL, credentials and RTSP transport (TCP or UDP)."
                    : "Check the stream URL, network connection and supported video format. The source may be audio-only.";
            // A 2.5 second timeout prints "2.5 seconds" and a 10 second timeout prints "10
            // seconds".
            throw new TimeoutException($"No video received within {timeout.TotalSeconds:0.#} seconds. {Status.Message} {hint}");
        }
    }

    private void ReceiveFrame(VideoFrame frame)
    {
        // Frames that are not handed to the hub, because they lack signal or disposal has begun,
        // are disposed here.
        if (!frame.HasSignal || Volatile.Read(ref disposalStarted) != 0) { frame.Dispose(); return; }
        // Publishing before recording the time and completing the wait means a caller released by
        // WaitForVideoAsync can already acquire a frame.
        frames.Publish(frame);
        Volatile.Write(ref lastFrame, Stopwatch.GetTimestamp());
        firstVideo.TrySetResult();
    }

    private void ReceiveStatus(VideoInputStatus status)
    {
        // Only Faulted fails the wait; NoSignal and other states leave it pending until a frame or
        // the timeout.
        if (status.State == VideoInputState.Faulted)
            firstVideo.TrySetException(new InvalidOperationException(Redact(status.Message, options.Location)));
    }

    public ValueTask DisposeAsync()
    {
        // The lock makes concurrent callers share one DisposeCoreAsync task instead of starting
        // two.
        lock (disposalSync)
            return new ValueTask(disposal ??= DisposeCoreAsync());
    }

    private async Task DisposeCoreAsync()
    {
        // Set first so ReceiveFrame drops frames that arrive while StopAsync is still running.
        Volatile.Write(ref disposalStarted, 1);
        firstVideo.TrySetCanceled();
        // Reading the exception marks a fault as observed, so a faulted task nobody awaited is not
        // reported as unobserved.
        if (firstVideo.Task.IsFaulted) _ = firstVideo.Task.Exception;
        // Nested finally blocks dispose the source, remove the handlers and dispose the hub even
        // if stopping or disposing throws.
        try { await source.StopAsync().ConfigureAwait(false); }
        finally
        {
            try { await source.DisposeAsync().ConfigureAwait(false); }
            finally
            {
                source.FrameArrived -= ReceiveFrame;
                source.StatusChanged -= ReceiveStatus;
                frames.Dispose();
            }
        }
    }

    public static string Redact(string? message, string? location)
    {
        var text = message ?? "";
        // The full location is replaced before its parts, so a message quoting the whole URL
        // becomes "[source URL]".
        if (!string.IsNullOrEmpty(location)) text = text.Replace(location, "[source URL]", StringComparison.Ordinal);
        if (!Uri.TryCreate(location, UriKind.Absolute, out Uri? uri)) return text;
        var secrets = uri.UserInfo.Split(':', StringSplitOptions.RemoveEmptyEntries).AsEnumerable()
            .Concat(uri.Query.TrimStart('?').Split('&').Where(pair => pair.Contains('='))
                .Where(pair => new[] { "passphrase", "password", "token", "key", "streamid" }.Contains(pair.Split('=')[0], StringComparer.OrdinalIgnoreCase))
                .Select(pair => pair[(pair.IndexOf('=') + 1)..]))
            .Where(value => value.Length > 0).OrderByDescending(value => value.Length);
        // Longest values are replaced first so a short secret inside a longer one cannot break the
        // longer replacement.
        foreach (var secret in secrets)
        {
            text = text.Replace(secret, "[redacted]", StringComparison.Ordinal);
            // The unescaped form is replaced too, since a message may show "a b" where the URL
            // held "a%20b".
            text = text.Replace(Uri.UnescapeDataString(secret), "[redacted]", StringComparison.Ordinal);
        }
        return text;
    }
}

public static class NetworkStreamOptions
{
    public static bool IsRtsp(string? location) => Uri.TryCreate(location, UriKind.Absolute, out Uri? uri)
        && uri.Scheme is "rtsp" or "rtsps";

    /// <summary>True for RTSP and SRT sources.</summary>
    public static bool UsesExternalReceiver(string? location) => IsRtsp(location) || SrtReceiveOptions.IsSrt(location);

    public static string InputProtocol(string? location)
    {
        if (!Uri.TryCreate(location, UriKind.Absolute, out Uri? uri)) return "";
        return uri.Scheme;
    }

    /// <summary>The FFmpeg URL protocol for a network scheme, or "" for locations without a host and
    /// for any other scheme.</summary>
    public static string FfmpegUrlProtocol(string? location)
    {
        if (!Uri.TryCreate(location?.Trim(), UriKind.Absolute, out Uri? uri) || string.IsNullOrEmpty(uri.Host)) return "";
        var protocol = uri.Scheme;
        return protocol is "rtsp" or "http" or "rtmp" or "rtsps" or "https" or "rtmps" or "srt" or "udp" or "rtp" or "tcp"
            ? protocol : "";
    }

    public static void ValidateRtsp(string? location, string transport = "tcp")
    {
        // Also rejects port 0 and any fragment, since neither is accepted in an RTSP address here.
        if (!Uri.TryCreate(location, UriKind.Absolute, out Uri? uri) || uri.Scheme is not ("rtsp" or "rtsps")
            || string.IsNullOrEmpty(uri.Host) || uri.Port == 0 || uri.Fragment.Length != 0)
            throw new ArgumentException("Enter an RTSP camera address, such as rtsp://192.168.1.100:554/stream.");
        // The comparison is exact, so "TCP" in upper case is rejected.
        if (transport != "tcp" && transport != "udp")
            throw new ArgumentException("RTSP transport must be TCP or UDP.");
    }
}

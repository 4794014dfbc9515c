/*
 * Runs one AJA input as a background capture loop that raises video frames, audio packets and
 * status changes. StartAsync, StopAsync and DisposeAsync are serialized by a one-slot semaphore
 * and share the worker task and its cancellation source. The worker opens a native session and
 * reads frames into two reused buffers, checking each frame header before copying the pixels into
 * a rented VideoFrame. On any non-cancellation error it closes the session, reports Faulted, waits
 * a second and opens it again until cancelled.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Aja;

internal sealed class AjaInputSource(IAjaApi api, AjaPort port, VideoInputDescriptor descriptor) : IVideoInputSource, IAudioInputSource
{
    private IAjaApi _api = api;
    private AjaPort _port = port;
    private VideoInputDescriptor _descriptor = descriptor;
    /// <summary>
    /// One slot, so start, stop and dispose never interleave while _worker and _cancellation are
    /// being swapped.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    private CancellationTokenSource? _cancellation;
    private Task? _worker;
    private bool _disposed;
    private long _sequence;
    public VideoInputDescriptor Descriptor => _descriptor;
    public VideoInputStatus Status { get; private set; } = new(VideoInputState.Stopped, "Stopped");
    public event Action<VideoFrame>? FrameArrived;
    public event Action<AudioPacket>? AudioArrived;
    public event Action<VideoInputStatus>? StatusChanged;
    /// <summary>
    /// Raises StatusChanged only when the new status compares unequal to the current one; the
    /// Running message includes the dropped count, so it changes whenever that count does.
    /// </summary>
    private void SetStatus(VideoInputState state, string message)
    {
        var value = new VideoInputStatus(state, message);
        if (value != Status)
        {
            Status = value;
            StatusChanged?.Invoke(value);
        }
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Starting twice is a no-op while a worker exists.
            if (_worker is not null) return;
            SetStatus(VideoInputState.Starting, "Opening AJA input (experimental)");
            _cancellation = new CancellationTokenSource();
            _worker = Task.Run(() => CaptureAsync(_cancellation.Token));
        }
        finally { _lifecycle.Release(); }
    }

    private async Task CaptureAsync(CancellationToken token)
    {
        // Both buffers are reused for every read, so each frame's data must be copied out before
        // the next Read.
        byte[] video = new byte[16777216];
        byte[] audio = new byte[410624];
        var timer = Stopwatch.StartNew();
        while (!token.IsCancellationRequested)
        {
            nint handle = 0;
            try
            {
                // Opened with format 0 and audio enabled; each pass of the outer loop gets a fresh
                // handle, which the finally below always closes.
                handle = _api.Open(_port, 0, true);
                while (!token.IsCancellationRequested)
                {
                    int result = _api.Read(handle, video, audio, out var frame);
                    // Result 1 reports no signal and reads again at once.
                    if (result == 1) { SetStatus(VideoInputState.NoSignal, "AJA: no signal"); continue; }
                    // Result 2 waits 2 ms before polling again.
                    if (result == 2) { await Task.Delay(2, token).ConfigureAwait(false); continue; }
                    // Header checks happen before any buffer is sliced, so a bad size becomes an
                    // exception and a retry instead of an out-of-range copy.
                    Validate(frame, video.Length, audio.Length);
                    var mode = frame.Mode.ToVideoMode();
                    uint bytes = frame.VideoBytes;
                    // Heights up to 576 are treated as standard definition and tagged Rec.601,
                    // larger rasters Rec.709; the handler owns the rented frame, which is released
                    // here only when nobody listens.
                    var captured = VideoFrame.Rent((int)bytes, mode.Width, mode.Height, frame.Mode.RowBytes, VideoPixelFormat.V210,
                        ++_sequence, timer.Elapsed, true, mode.Height <= 576 ? VideoColorSpace.Rec601 : VideoColorSpace.Rec709, VideoTransferFunction.Sdr,
                        framesPerSecond: mode.FramesPerSecond);
                    // Copies exactly the rented frame's length out of the shared buffer.
                    video.AsSpan(0, captured.Length).CopyTo(captured.WritablePixels);
                    SetStatus(VideoInputState.Running, $"AJA · {mode.DisplayName} · 10-bit YUV · dropped {frame.Dropped}");
                    if (FrameArrived is { } frames) frames(captured); else captured.Dispose();
                    if (frame.AudioBytes > 0)
                    {
                        // Validate has made AudioBytes a multiple of 4, so the bytes reinterpret
                        // as whole 32-bit samples.
                        var pcm = MemoryMarshal.Cast<byte, int>(audio.AsSpan(0, (int)frame.AudioBytes));
                        var normalized = new double[pcm.Length];
                        // Dividing by 2^31 maps the samples into [-1, 1): int.MinValue gives -1.0
                        // and int.MaxValue about 0.9999999995.
                        for (int i = 0; i < normalized.Length; ++i) normalized[i] = pcm[i] / 2147483648.0;
                        AudioArrived?.Invoke(new AudioPacket(normalized, (int)frame.AudioChannels, 48000, 0, timer.Elapsed));
                    }
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception exception) { SetStatus(VideoInputState.Faulted, $"AJA: {exception.GetBaseException().Message} · retrying"); }
            finally { if (handle != 0) _api.Close(handle); }
            // A one-second pause before reopening; cancellation during the wait ends the worker.
            try { await Task.Delay(1000, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Rejects frame headers whose raster or audio sizes do not fit the buffers or each other. Rows
    /// must hold at least (Width + 5) / 6 * 16 bytes, the V210 packing of six pixels into 16 bytes:
    /// a width of 1920 needs 320 * 16 = 5120, so a 1080-line frame must be exactly 5,529,600 bytes.
    /// </summary>
    internal static void Validate(AjaFrame frame, int videoCapacity, int audioCapacity)
    {
        var mode = frame.Mode;
        if (mode.Width < 1 || mode.Width > 1920 || mode.Height < 1 || mode.Height > 1080 ||
            mode.Duration == 0 || mode.Scale == 0 || mode.RowBytes < (mode.Width + 5) / 6 * 16 ||
            frame.VideoBytes != (long)mode.RowBytes * mode.Height || frame.VideoBytes > videoCapacity)
            throw new InvalidOperationException("Invalid AJA capture raster.");
        // Audio must fit its buffer and, when present, have 1 to 32 channels and a whole number of
        // 4-byte samples per channel: with 16 channels, a multiple of 64 bytes.
        if (frame.AudioBytes > audioCapacity ||
            (frame.AudioBytes > 0 && (frame.AudioChannels < 1 || frame.AudioChannels > 32 || frame.AudioBytes % (frame.AudioChannels * 4) != 0)))
            throw new InvalidOperationException("Invalid AJA audio packet.");
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { await StopCoreAsync().ConfigureAwait(false); }
        finally { _lifecycle.Release(); }
    }

    private async Task StopCoreAsync()
    {
        if (_worker is null) return;
        // The worker only checks this token, so stopping waits for the current native Read to
        // return.
        _cancellation!.Cancel();
        try { await _worker.ConfigureAwait(false); }
        finally { _worker = null; _cancellation!.Dispose(); _cancellation = null; SetStatus(VideoInputState.Stopped, "Stopped"); }
    }

    public async ValueTask DisposeAsync()
    {
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        // Marks disposed before stopping, so a later StartAsync throws ObjectDisposedException and
        // a second dispose returns early.
        try { if (_disposed) return; _disposed = true; await StopCoreAsync().ConfigureAwait(false); }
        finally { _lifecycle.Release(); }
    }
}

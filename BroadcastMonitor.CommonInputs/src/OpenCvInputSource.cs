/*
 * Presents one source object for three kinds of input: cameras opened through DirectShow or Media
 * Foundation, local media files played from a decode buffer with transport control, and other
 * locations read frame by frame through OpenCV. StartAsync picks one background worker and
 * StopAsync cancels and awaits it; the lifecycle semaphore serializes the two. Each worker
 * completes the captureReady task with null after its first delivered output, or with an
 * exception, and ApplySettingsAsync and the format diagnostics wait on that result. Transport
 * calls such as Play, Seek and SelectAudioTrack only edit playbackState and pendingSeek under
 * playbackSync, and the running playback loop acts on them at its next pass. For video files, a
 * separate decode session task fills a FilePlaybackBuffer, and PlayBufferedFile drains it against
 * the wall clock.
 */
using System.Runtime.InteropServices;
using BroadcastMonitor.Core;
using OpenCvSharp;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Numerics;

namespace BroadcastMonitor.CommonInputs;

internal sealed partial class OpenCvInputSource : IVideoInputSource, IAudioInputSource, IVideoPlayback, IAudioTrackSelection, IVideoInputPropertyPages, IVideoInputConfiguration, IVideoInputFormatDiagnostics
{
    /// <summary>
    /// Numeric capture property ids. They are passed straight to VideoCapture.Get and Set, and as
    /// key/value pairs in the VideoCapture constructor's parameter list. Throughout the class they
    /// are referred to only by these names.
    /// </summary>
    private const int CapPropHwAcceleration = 50, CapPropOpenTimeoutMsec = 53, CapPropReadTimeoutMsec = 54;
    private const int CapPropAudioStream = 58, CapPropAudioDataDepth = 61, CapPropAudioSamplesPerSecond = 62;
    private const int CapPropAudioBaseIndex = 63, CapPropAudioTotalChannels = 64, CapPropAudioTotalStreams = 65;
    private const int CapPropAudioSynchronize = 66, CapPropThreads = 70;

    /// <summary>
    /// Default for FirstCameraFrameTimeout. A camera attempt fails with a TimeoutException if no
    /// validated first frame arrives within this time.
    /// </summary>
    private static readonly TimeSpan CameraFrameTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// The active camera choice: the method plus one format request per method. ApplySettingsAsync
    /// replaces it, and so does each diagnostic probe for a while. StartAsync copies it when it
    /// launches, so a running worker keeps the settings it started with.
    /// </summary>
    private CameraCaptureSettings cameraSettings;
    /// <summary>
    /// Format catalogues for DirectShow and Media Foundation. The camera constructor rebuilds both
    /// from the lists it is given, passing a different flag for each.
    /// </summary>
    private readonly CameraCaptureFormats cameraFormats = new(null, true);
    private readonly CameraCaptureFormats mediaFoundationFormats = new(null, false);
    private readonly string? cameraIdentity;
    private readonly string? mediaFoundationLink;
    private readonly Action<string>? cameraFormatChanged;
    /// <summary>
    /// Per-start readiness signal. A worker sets null after its first delivered frame or audio
    /// chunk, or sets the exception that stopped it. Each worker completes it in a finally, so
    /// waiters never hang after the worker ends. StartAsync replaces it on every launch.
    /// </summary>
    private TaskCompletionSource<Exception?> captureReady;
    /// <summary>
    /// Display names of the file's audio tracks. The list is swapped as a whole with Volatile.Write
    /// and is never changed in place.
    /// </summary>
    private IReadOnlyList<string> audioTracks = [];
    /// <summary>
    /// Records which decoder family opened a multi-track file. OpenFileAudio fixes it after its
    /// first success so that later track switches use the same family. DiscoverAudioTracks resets
    /// it to Automatic.
    /// </summary>
    private enum FileAudioBackend { Automatic, Native, External }
    private FileAudioBackend fileAudioBackend;
    private int selectedAudioTrack;
    private readonly Lock playbackSync = new();
    /// <summary>
    /// Transport state. It is only read or replaced under playbackSync, and each change is a
    /// with-copy, so a snapshot handed out by PlaybackState never changes afterwards.
    /// </summary>
    private VideoPlaybackState playbackState = new(true, TimeSpan.Zero, TimeSpan.Zero, true);
    /// <summary>
    /// A seek that the playback loop has not yet consumed. Callers use ??=, so an earlier
    /// unconsumed request wins over a later implicit one.
    /// </summary>
    private TimeSpan? pendingSeek;
    private readonly bool networkAudio = true;
    private readonly bool externalFileAudio = true;
    /// <summary>
    /// Single-permit gate. Start, stop and showing property pages cannot interleave, which keeps
    /// the worker and stop fields consistent.
    /// </summary>
    private readonly SemaphoreSlim lifecycle = new(1, 1);
    /// <summary>
    /// Null when the constructor received a negative index. A value means a DirectShow device is
    /// available.
    /// </summary>
    private readonly int? cameraIndex;
    private readonly string? audioDeviceId;
    private readonly string? location;
    private readonly Func<Stream?>? openBundledAudio;
    /// <summary>
    /// Set together by StartAsync and cleared together by StopAsync. worker stays non-null after
    /// the task has faulted, until StopAsync runs.
    /// </summary>
    private CancellationTokenSource? stop;
    private Task? worker;
    /// <summary>
    /// Non-null only during a format diagnostic probe. The camera worker reports open, configure,
    /// frame and failure events to it.
    /// </summary>
    private CameraDiagnosticObservation? diagnosticObservation;

    public VideoInputStatus Status { get; private set; } = new(VideoInputState.Stopped, "Stopped");

    /// <summary>
    /// Can be overridden at construction for each instance. The startup token of every camera
    /// attempt cancels after this long.
    /// </summary>
    internal TimeSpan FirstCameraFrameTimeout { get; init; } = CameraFrameTimeout;

    private readonly FileDecodeOptions fileDecodeOptions = new(null, null, true);
    private FileDecoderPolicy decoderPolicy = new();
    private string fileDecoderDescription = "Preparing decoder";
    private bool IsCamera => cameraIndex is not null || mediaFoundationLink is not null;
    /// <summary>
    /// DirectShow is listed first, then Media Foundation, each only if configured. With only a
    /// Media Foundation link the result is [MediaFoundation]. With both it is [DirectShow,
    /// MediaFoundation].
    /// </summary>
    private IReadOnlyList<CameraCaptureMethod> AvailableCameraMethods =>
        [.. cameraIndex is not null ? new[] { CameraCaptureMethod.DirectShow } : Array.Empty<CameraCaptureMethod>(),
         .. mediaFoundationLink is not null ? new[] { CameraCaptureMethod.MediaFoundation } : Array.Empty<CameraCaptureMethod>()];

    /// <summary>
    /// For files, returns the decoder choice instead. For cameras, returns a capture-method setting
    /// (Automatic followed by the available methods) and one format setting per available method.
    /// When both methods exist, the DirectShow format is relabelled so the two format lists can be
    /// told apart.
    /// </summary>
    public IReadOnlyList<InputSetting> GetSettings()
    {
        if (!IsCamera)
            return GetFileSettings();

        CameraCaptureSettings settings = cameraSettings;
        IReadOnlyList<CameraCaptureMethod> methods = AvailableCameraMethods;
        // The help text gains a note when the saved method is neither Automatic nor currently
        // available. For example, a saved Media Foundation choice on a source without a Media
        // Foundation link.
        List<InputSetting> result = [
            new(
                "capture-method",
                "Capture method",
                settings.Method.ToString(),
                [.. methods.Prepend(CameraCaptureMethod.Automatic).Select(method => new InputSettingChoice(method.ToString(), CameraCaptureSettings.Name(method)))],
                "Automatic starts with DirectShow when available and tries Media Foundation if startup fails. An explicit method stays selected." +
                (methods.Contains(settings.Method) || settings.Method == CameraCaptureMethod.Automatic ? "" : $" The saved method ({CameraCaptureSettings.Name(settings.Method)}) is currently unavailable."))
        ];

        if (cameraIndex is not null)
        {
            // Only the first setting returned for the DirectShow catalogue is used. It is taken
            // under the source's display name before any relabel.
            InputSetting format = cameraFormats.GetSettings(settings.DirectShow, Descriptor.DisplayName, false)[0];
            result.Add(mediaFoundationLink is null ? format : format with { DisplayName = "DirectShow format" });
        }
        if (mediaFoundationLink is not null)
            result.Add(mediaFoundationFormats.GetSettings(settings.MediaFoundation, null, true)[0]);
        return result;
    }

    /// <summary>
    /// Builds new settings without applying them. Every key is checked first, so an unknown id, or
    /// a format key for a method this source lacks, throws before anything is parsed. Missing keys
    /// keep the current value; for example, {"format": x} changes only the DirectShow request. A
    /// format value that Find no longer resolves throws instead of falling back.
    /// </summary>
    private CameraCaptureSettings ParseCameraSettings(IReadOnlyDictionary<string, string> settings)
    {
        CameraCaptureSettings current = cameraSettings;
        CameraCaptureMethod method = current.Method;
        foreach (string id in settings.Keys)
            if (id != "capture-method" && !(id == "format" && cameraIndex is not null) && !(id == "mf-format" && mediaFoundationLink is not null))
                throw new ArgumentException("Unknown camera setting.");
        if (settings.TryGetValue("capture-method", out string? methodValue))
        {
            // Automatic is always accepted. Any other parsed value, including a numeric string,
            // must be one of AvailableCameraMethods.
            if (!Enum.TryParse(methodValue, out method) || (method != CameraCaptureMethod.Automatic && !AvailableCameraMethods.Contains(method)))
                throw new ArgumentException("Select an available capture method.");
        }
        CameraCaptureRequest directShowFormat = settings.TryGetValue("format", out string? directShowValue)
            ? cameraFormats.Find(directShowValue) ?? throw new ArgumentException("This DirectShow format is no longer available.")
            : current.DirectShow;

        CameraCaptureRequest mediaFoundationFormat = settings.TryGetValue("mf-format", out string? mediaFoundationValue)
            ? mediaFoundationFormats.Find(mediaFoundationValue) ?? throw new ArgumentException("This Media Foundation format is no longer available.")
            : current.MediaFoundation;

        return new CameraCaptureSettings(method, directShowFormat, mediaFoundationFormat);
    }

    /// <summary>
    /// Identical settings are a no-op unless the source is faulted, in which case they act as a
    /// retry. Otherwise the source stops, swaps settings, and restarts only if it was running or
    /// faulted. A stopped source just persists the change for its next start. If a changed setting
    /// fails, the previous settings are restored and restarted. cameraFormatChanged fires only on
    /// success or in the not-restarted case.
    /// </summary>
    public async Task ApplySettingsAsync(IReadOnlyDictionary<string, string> settings)
    {
        if (!IsCamera)
        {
            await ApplyFileSettingsAsync(settings).ConfigureAwait(false);
            return;
        }
        CameraCaptureSettings next = ParseCameraSettings(settings);
        bool retry = next == cameraSettings;
        if (retry && Status.State != VideoInputState.Faulted) return;
        CameraCaptureSettings previous = cameraSettings;
        // Must be read before StopAsync, because StopAsync clears worker.
        bool restart = worker is not null || Status.State == VideoInputState.Faulted;
        await StopAsync().ConfigureAwait(false);
        cameraSettings = next;
        if (!restart)
        {
            // Nothing is running, so the new settings are only saved. They take effect at the next
            // StartAsync.
            cameraFormatChanged?.Invoke(next.Save());
            return;
        }
        try
        {
            await StartAsync().ConfigureAwait(false);
            // StartAsync returns before capture works. This wait turns the worker's first-frame
            // outcome into success or an exception.
            await WaitForCameraAsync().ConfigureAwait(false);
        }
        catch (Exception changeError)
        {
            // A retry has no different earlier settings to go back to, so the failure is reported
            // directly.
            if (retry)
                throw new InvalidOperationException("Camera retry failed: " + changeError.Message, changeError);
            // Stops the failed worker first, so the restore start is not a no-op on the existing
            // worker.
            await StopAsync().ConfigureAwait(false);
            cameraSettings = previous;
            try
            {
                await StartAsync().ConfigureAwait(false);
                await WaitForCameraAsync().ConfigureAwait(false);
            }
            catch (Exception restoreError)
            {
                // The requested settings failed and so did the restore. Both errors go out
                // together, and cameraSettings is left at the previous value.
                throw new AggregateException("The requested camera format failed and the previous format could not be restored.", changeError, restoreError);
            }
            // The restore worked, but the caller still gets an error because the requested change
            // did not take effect. The persistence callback is skipped.
            throw new InvalidOperationException(changeError.Message + " The previous camera settings were restored.", changeError);
        }
        cameraFormatChanged?.Invoke(next.Save());
    }

    /// <summary>
    /// Waits at most 25 s on the captureReady instance that the latest StartAsync stored. It must
    /// be called after that StartAsync. Past the limit, WaitAsync throws TimeoutException. A
    /// worker-supplied exception is wrapped in InvalidOperationException with the same message.
    /// </summary>
    private async Task WaitForCameraAsync()
    {
        Exception? error = await captureReady.Task.WaitAsync(TimeSpan.FromSeconds(25)).ConfigureAwait(false);
        if (error is not null) throw new InvalidOperationException(error.Message, error);
    }

    /// <summary>
    /// Property pages exist only for a DirectShow device index.
    /// </summary>
    public bool HasPropertyPages => cameraIndex is not null;

    /// <summary>
    /// Holds the lifecycle gate for the whole dialog, so the camera cannot be stopped or restarted
    /// while the pages are open. Requires a running worker, and resolves the device by identity
    /// when one was given.
    /// </summary>
    public async Task ShowPropertyPagesAsync(nint ownerWindow = default)
    {
        if (!HasPropertyPages)
            throw new NotSupportedException("This source has no camera property pages.");
        await lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            if (worker is null)
                throw new InvalidOperationException("The camera is not running.");
            await DirectShowCameraDiscovery.ShowPropertyPagesAsync(cameraIndex!.Value, ownerWindow, cameraIdentity).ConfigureAwait(false);
        }
        finally { lifecycle.Release(); }
    }

    /// <summary>
    /// Volatile reads pair with the writes made on the worker thread in DiscoverAudioTracks and
    /// OpenFileAudio.
    /// </summary>
    public IReadOnlyList<string> AudioTracks => Volatile.Read(ref audioTracks);
    public int SelectedAudioTrack => Volatile.Read(ref selectedAudioTrack);

    /// <summary>
    /// Bounds are checked against the current track list. A change queues a seek to the current
    /// position, or keeps any pending seek target. The playback loop then repositions, and the
    /// reader reopens on the new track. For example, at 12 s with no seek pending, pendingSeek
    /// becomes 12 s. Selecting the track already in use does nothing.
    /// </summary>
    public void SelectAudioTrack(int index)
    {
        if (index < 0 || index >= AudioTracks.Count)
            throw new ArgumentOutOfRangeException(nameof(index));
        using var _ = playbackSync.EnterScope();
        if (index == selectedAudioTrack) return;
        Volatile.Write(ref selectedAudioTrack, index);
        pendingSeek ??= playbackState.SeekTarget ?? playbackState.Position;
    }

    /// <summary>
    /// A bundled stream counts as exactly one track. Otherwise the count comes from the Media
    /// Foundation reader, falling back to the FFmpeg counter when that yields zero or a decoder
    /// failure. Decoder failures count as zero; any other exception propagates. Three tracks become
    /// "Tr 1", "Tr 2", "Tr 3". The backend is reset so that OpenFileAudio chooses again.
    /// </summary>
    private void DiscoverAudioTracks(CancellationToken cancellationToken)
    {
        fileAudioBackend = FileAudioBackend.Automatic;
        if (openBundledAudio is not null)
        {
            Volatile.Write(ref audioTracks, ["Tr 1"]);
            return;
        }
        int count = 0;
        try { count = OwnedMediaFoundationReader.FindAudioStreams(location!).Count; }
        catch (Exception ex) when (MediaFileAudioReader.IsDecoderFailure(ex)) { }
        if (count == 0)
            try { count = FfmpegFileAudioReader.CountAudioTracks(location!, cancellationToken); }
            catch (Exception ex) when (MediaFileAudioReader.IsDecoderFailure(ex)) { }
        Volatile.Write(ref this.audioTracks, [.. Enumerable.Range(1, count).Select(index => $"Tr {index}")]);
    }
    /// <summary>
    /// Only local file playback can seek. Cameras and network sources report false.
    /// </summary>
    public bool IsSeekable => !IsCamera && !Descriptor.IsNetworkSource;
    /// <summary>
    /// Returns the snapshot under the lock. The record is replaced, never mutated, so the copy
    /// stays consistent.
    /// </summary>
    public VideoPlaybackState PlaybackState { get { using var _ = playbackSync.EnterScope(); return playbackState; } }

    public void SetLooping(bool enabled)
    {
        using var _ = playbackSync.EnterScope();
        playbackState = playbackState with { IsLooping = enabled };
    }

    /// <summary>
    /// If playback sits at or past a known end with no seek pending, a rewind is queued so Play
    /// starts over. For example, Duration 60 s and Position 60 s queues a seek to 0. A zero
    /// Duration means the length is unknown, so no rewind happens.
    /// </summary>
    public void Play()
    {
        using var _ = playbackSync.EnterScope();
        if (pendingSeek is null && playbackState.SeekTarget is null &&
            playbackState.Duration > TimeSpan.Zero && playbackState.Position >= playbackState.Duration)
            QueueTransportSeek(TimeSpan.Zero);
        playbackState = playbackState with { IsPlaying = true };
    }

    public void Pause()
    {
        using var _ = playbackSync.EnterScope();
        playbackState = playbackState with { IsPlaying = false };
    }

    /// <summary>
    /// Pauses and queues a seek to the start. The loop then bumps RestartVersion when it consumes
    /// the zero seek.
    /// </summary>
    public void StopPlayback()
    {
        using var _ = playbackSync.EnterScope();
        playbackState = playbackState with { IsPlaying = false };
        QueueTransportSeek(TimeSpan.Zero);
    }

    /// <summary>
    /// Clamps to the range from 0 to Duration. With Duration 30 s, a request for 45 s becomes 30 s
    /// and −2 s becomes 0. While Duration is still zero, every seek becomes 0.
    /// </summary>
    public void Seek(TimeSpan position)
    {
        using var _ = playbackSync.EnterScope();
        QueueTransportSeek(TimeSpan.FromTicks(Math.Clamp(position.Ticks, 0, playbackState.Duration.Ticks)));
    }

    /// <summary>
    /// Caller must hold playbackSync. pendingSeek is what the loop consumes. SeekTarget is visible
    /// to readers and is cleared once the loop has moved: immediately in audio playback, and when
    /// the first frame at the new position is published in video playback.
    /// </summary>
    private void QueueTransportSeek(TimeSpan target)
    {
        pendingSeek = target;
        playbackState = playbackState with { SeekTarget = target };
    }

    /// <summary>
    /// Camera constructor. A negative index means no DirectShow device, and the camera is then
    /// reachable only through the Media Foundation link if one is given. Saved settings are loaded
    /// against the two freshly built format catalogues.
    /// </summary>
    public OpenCvInputSource(VideoInputDescriptor descriptor, int cameraIndex, string? audioDeviceId = null, IReadOnlyList<CameraCaptureRequest>? formats = null, string? savedFormat = null, Action<string>? cameraFormatChanged = null, string? cameraIdentity = null, string? mediaFoundationLink = null, IReadOnlyList<CameraCaptureRequest>? mfFormats = null)
    { Descriptor = descriptor; this.cameraIndex = cameraIndex < 0 ? null : cameraIndex; this.cameraIdentity = cameraIdentity; this.mediaFoundationLink = mediaFoundationLink; this.audioDeviceId = audioDeviceId; this.cameraFormats = new(formats, true); this.mediaFoundationFormats = new(mfFormats, false); this.cameraFormatChanged = cameraFormatChanged; cameraSettings = CameraCaptureSettings.Load(savedFormat, this.cameraFormats, this.mediaFoundationFormats); }

    /// <summary>
    /// Audio source fed by a stream factory. CaptureLoop and OpenFileAudio take the bundled path
    /// whenever openBundledAudio is set.
    /// </summary>
    internal OpenCvInputSource(VideoInputDescriptor descriptor, Func<Stream?>? openBundledAudio) { Descriptor = descriptor; this.openBundledAudio = openBundledAudio; }

    public VideoInputDescriptor Descriptor { get; }
    public event Action<VideoFrame>? FrameArrived;
    public event Action<AudioPacket>? AudioArrived;
    public event Action<VideoInputStatus>? StatusChanged;

    /// <summary>
    /// No-op when a worker already exists. The stop source is linked to the caller's token, so
    /// cancelling that token also ends the worker. The settings copy, the new ready source and the
    /// token are captured in locals, so later changes to the fields do not affect this worker.
    /// RunContinuationsAsynchronously keeps waiters' continuations off the capture thread when it
    /// calls TrySetResult.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        await lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (worker is not null)
                return;

            SetStatus(VideoInputState.Starting, "Opening source…");
            stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            CancellationToken captureToken = stop.Token;
            CameraCaptureSettings settings = cameraSettings;
            var ready = new TaskCompletionSource<Exception?>(TaskCreationOptions.RunContinuationsAsynchronously);
            captureReady = ready;
            // Runs the worker on the thread pool. StartAsync returns without waiting for the first
            // frame.
            worker = Task.Run(() => IsCamera ? CaptureCameraAsync(settings, ready, captureToken) : CaptureLoop(ready, captureToken));
        }
        finally { lifecycle.Release(); }
    }

    /// <summary>
    /// Files and bundled audio go to buffered video playback, or to audio-only playback when the
    /// descriptor has no video. Any other location is read grab by grab. At the end of a stream
    /// with a known frame count, it rewinds to frame 0. When no frame is available and the count is
    /// unknown, it reports "Waiting for video" and retries after 25 ms.
    /// </summary>
    private async Task CaptureLoop(TaskCompletionSource<Exception?> ready, CancellationToken cancellationToken)
    {
        if (openBundledAudio is not null || File.Exists(location!))
        {
            if (Descriptor.HasVideo)
                await PlayBufferedFile(ready, cancellationToken).ConfigureAwait(false);
            else
                await PlayAudioFile(ready, cancellationToken).ConfigureAwait(false);
            return;
        }
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            using VideoCapture capture = OpenLocation(location!, networkAudio && !File.Exists(location), cancellationToken);
            if (!capture.IsOpened()) throw new InvalidOperationException("The video source could not be opened.");
            // Requests a one-frame backend buffer before reading starts.
            capture.Set(VideoCaptureProperties.BufferSize, 1);
            using var native = new Mat();
            using var bgra = new Mat();
            using var nativeAudio = new Mat();
            long sequence = 0;
            long started = Stopwatch.GetTimestamp();
            // May be zero or not finite for live streams. The value goes into each frame as
            // reported.
            double framesPerSecond = capture.Get(VideoCaptureProperties.Fps);
            double pixelAspectRatio = ReadPixelAspectRatio(capture);
            // Audio is read only when the capture reports at least one audio stream and one
            // channel. The base index selects the audio data within the same grab as the video.
            bool hasDemuxedAudio = capture.Get(CapPropAudioTotalStreams) > 0
                                && capture.Get(CapPropAudioTotalChannels) > 0;
            int audioBaseIndex = hasDemuxedAudio ? (int)capture.Get(CapPropAudioBaseIndex) : -1;
            int audioChannels = hasDemuxedAudio ? (int)capture.Get(CapPropAudioTotalChannels) : 0;
            int audioSampleRate = hasDemuxedAudio ? (int)capture.Get(CapPropAudioSamplesPerSecond) : 0;
            while (!cancellationToken.IsCancellationRequested)
            {
                var measurement = OperationPerformanceCollector.Shared.IsEnabled
                    ? OperationPerformanceCollector.Shared.Begin(new("Network video decode and receive", "OpenCV", bgra.Width, bgra.Height, "Native"))
                    : default;
                // Grab advances the stream once. Retrieve with index 0 decodes the video part of
                // that grab.
                bool frameAvailable = capture.Grab() && capture.Retrieve(native, 0);
                cancellationToken.ThrowIfCancellationRequested();
                if (!frameAvailable || native.Empty())
                {
                    // Loops files whose frame count is known. With FrameCount 100 and PosFrames
                    // 99, 99 ≥ 99, so the position resets to 0. Streams reporting no frame count
                    // take the wait path instead.
                    if (capture.Get(VideoCaptureProperties.FrameCount) > 0 && capture.Get(VideoCaptureProperties.PosFrames) >= capture.Get(VideoCaptureProperties.FrameCount) - 1.0)
                        capture.Set(VideoCaptureProperties.PosFrames, 0);
                    else
                    {
                        SetStatus(VideoInputState.Connected, "Waiting for video");
                        await Task.Delay(25, cancellationToken).ConfigureAwait(false);
                    }
                    continue;
                }

                measurement.Complete();
                var convertMeasurement = OperationPerformanceCollector.Shared.IsEnabled
                    ? OperationPerformanceCollector.Shared.Begin(new("Live video conversion", "CPU", native.Width, native.Height, native.Type().ToString()))
                    : default;
                ConvertToBgra(native, bgra);
                convertMeasurement.Complete();
                // Re-read for every frame with the last good value as fallback, so a single bad
                // read does not reset the aspect ratio.
                pixelAspectRatio = ReadPixelAspectRatio(capture, pixelAspectRatio);
                VideoFrame frame = CopyFrame(bgra, ++sequence, Stopwatch.GetElapsedTime(started), pixelAspectRatio, framesPerSecond);
                SetStatus(VideoInputState.Running, "Receiving video");
                // Frames are rented. Without a subscriber the frame is disposed at once; otherwise
                // ownership passes to the handler.
                if (FrameArrived is { } frameArrived)
                    frameArrived(frame);
                else
                    frame.Dispose();
                // Only the first call has an effect and unblocks WaitForCameraAsync. Later frames
                // leave the result unchanged.
                ready.TrySetResult(null);
                // Audio comes from the same grab after the video. Conversion errors drop just that
                // packet, so video keeps flowing.
                if (hasDemuxedAudio && capture.Retrieve(nativeAudio, audioBaseIndex) && !nativeAudio.Empty())
                    try
                    {
                        var packet = CopyOpenCvAudio(nativeAudio, audioChannels, audioSampleRate);
                        if (packet is not null) PublishAudio(packet);
                    }
                    catch (Exception ex) when (ex is OpenCVException or ArgumentException or OverflowException) { }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Reports the error to any waiter. Status becomes Faulted unless a stop was requested.
            ready.TrySetResult(ex);
            if (!cancellationToken.IsCancellationRequested) SetStatus(VideoInputState.Faulted, ex.Message);
        }
        finally
        {
            // Reached when neither a frame nor an error has set the result, such as a stop before
            // the first frame. Waiters then get a cancellation.
            ready.TrySetResult(new OperationCanceledException("Capture stopped before delivering the requested format."));
        }
    }

    private void PublishAudio(AudioPacket packet) => AudioArrived?.Invoke(packet);
    /// <summary>
    /// For file playback, the packet is stamped with the transport generation it was produced in.
    /// PlaybackState takes playbackSync again, which callers inside the loops already hold;
    /// System.Threading.Lock permits re-entry by the same thread.
    /// </summary>
    private void PublishAudio(AudioPacket packet, bool filePlayback)
    {
        if (filePlayback)
        {
            VideoPlaybackState state = PlaybackState;
            packet.PlaybackRestartVersion = state.RestartVersion;
            packet.PlaybackSeekVersion = state.SeekVersion;
        }
        AudioArrived?.Invoke(packet);
    }

    /// <summary>
    /// Used after an audio decoder failure. With at most one track, the FFmpeg reader is tried if
    /// external audio is allowed. With several tracks, the pinned backend is used through
    /// OpenFileAudio. The new reader is moved to position. If that seek fails with a decoder error,
    /// the reader is disposed and the method returns null for a single-track file, so playback
    /// continues silently. For a multi-track file it rethrows.
    /// </summary>
    private IMediaFileAudioReader? TryReopenFileAudio(string location, TimeSpan position, CancellationToken cancellationToken = default, int track = 0)
    {
        IMediaFileAudioReader? reopened = AudioTracks.Count <= 1
            ? (externalFileAudio ? FfmpegFileAudioReader.TryOpen(location, cancellationToken, track) : null)
            : OpenFileAudio(cancellationToken, track);
        if (reopened is null) return null;
        try
        {
            if (position > TimeSpan.Zero)
                reopened.Seek(position);
            return reopened;
        }
        catch (Exception ex) when (MediaFileAudioReader.IsDecoderFailure(ex))
        {
            reopened.Dispose();
            if (AudioTracks.Count > 1)
                throw;
            return null;
        }
    }
    /// <summary>
    /// A path that is not a file on disk is treated as remote and gets open and read timeouts of
    /// 5000 ms each. With audio, it requests stream 0, a sample depth and synchronized audio. If a
    /// remote open with audio fails, it retries once without audio. A failed remote open without
    /// audio returns the unopened capture for the caller to check. A failed local open falls back
    /// to any available backend. The caller owns and must dispose the result.
    /// </summary>
    internal static VideoCapture OpenLocation(string location, bool audio, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        bool remote = !File.Exists(location);
        List<int> parameters = [];
        if (remote) parameters.AddRange([CapPropOpenTimeoutMsec, 5000, CapPropReadTimeoutMsec, 5000]);
        if (audio) parameters.AddRange([CapPropAudioStream, 0, CapPropAudioDataDepth, 5, CapPropAudioSynchronize, 1]);
        var capture = new VideoCapture(location, VideoCaptureAPIs.FFMPEG, [.. parameters]);
        if (capture.IsOpened()) return capture;
        if (remote)
        {
            if (!audio)
                return capture;
            capture.Dispose();
            return OpenLocation(location, false, cancellationToken);
        }
        capture.Dispose();
        return new VideoCapture(location, VideoCaptureAPIs.ANY);
    }

    /// <summary>
    /// Expects planar float audio: one row per channel, one column per sample frame. Wrong depth, a
    /// row count that differs from the channel count, no frames, channels outside 1–64 or rates
    /// outside 8–384 kHz all return null. Output is interleaved doubles, so two channels of three
    /// frames become L0 R0 L1 R1 L2 R2. The checked size can throw OverflowException, which
    /// CaptureLoop catches.
    /// </summary>
    internal static unsafe AudioPacket? CopyOpenCvAudio(Mat source, int channels, int sampleRate)
    {
        if (channels is < 1 or > 64 || sampleRate is < 8000 or > 384000 || source.Depth() != MatType.CV_32F) return null;
        int streams = source.Rows, frames = source.Cols;
        if (streams != channels || frames <= 0) return null;
        var samples = new double[checked(frames * channels)];
        for (int channel = 0; channel < channels; ++channel)
        {
            // Row addresses use Step, so padded rows are read correctly. Non-finite samples become
            // 0.
            var row = new ReadOnlySpan<float>((void*)(source.Data + channel * source.Step()), frames);
            for (int frame = 0; frame < frames; ++frame)
                samples[frame * channels + channel] = float.IsFinite(row[frame]) ? row[frame] : 0;
        }
        return AudioPacket.FromOwnedSamples(samples, channels, sampleRate, 0, null, 1);
    }

    /// <summary>
    /// A four-channel Mat is copied as is and treated as BGRA. One channel is expanded from grey
    /// and three from BGR. Any other channel count throws NotSupportedException. The destination is
    /// resized by OpenCV as needed, so it can be reused across frames of changing size.
    /// </summary>
    internal static void ConvertToBgra(Mat source, Mat destination)
    {
        if (source.Channels() == 4)
        {
            source.CopyTo(destination);
            return;
        }
        var code = source.Channels() switch
        {
            1 => ColorConversionCodes.GRAY2BGRA,
            3 => ColorConversionCodes.BGR2BGRA,
            _ => throw new NotSupportedException($"A {source.Channels()}-channel video frame is not supported."),
        };
        Cv2.CvtColor(source, destination, code);
    }

    /// <summary>
    /// Returns the sample aspect ratio numerator over denominator, for example 4/3 → 1.333. Zero,
    /// negative or non-finite parts return the fallback, which is 1 unless a previous value is
    /// passed in.
    /// </summary>
    private static double ReadPixelAspectRatio(VideoCapture source, double fallback = 1)
    {
        double width = source.Get(VideoCaptureProperties.SARNum);
        double height = source.Get(VideoCaptureProperties.SARDen);
        return double.IsFinite(width) && double.IsFinite(height) && width > 0 && height > 0
            ? width / height
            : fallback;
    }

    /// <summary>
    /// The source must be a 4-channel 8-bit Mat. The frame is rented with a tight stride of width ×
    /// 4 and filled row by row, because the Mat's Step may include padding. For example, 1920×1080
    /// gives stride 7680 and 8,294,400 bytes. Checked arithmetic throws on oversized frames. The
    /// caller owns the returned frame.
    /// </summary>
    internal static unsafe VideoFrame CopyFrame(Mat source, long sequence, TimeSpan timestamp, double pixelAspectRatio, double framesPerSecond, TimeSpan? synchronizationTimestamp = null, VideoColorSpace colorSpace = VideoColorSpace.Unknown, VideoTransferFunction transferFunction = VideoTransferFunction.Unknown, VideoCodeRange codeRange = VideoCodeRange.Unknown)
    {
        int width = source.Width, height = source.Height;
        int stride = checked(width * 4);
        int byteCount = checked(stride * height);
        var frame = VideoFrame.Rent(byteCount, width, height, stride, VideoPixelFormat.Bgra8, sequence, timestamp, true, colorSpace, transferFunction, pixelAspectRatio, null, framesPerSecond, synchronizationTimestamp, VideoAlphaMode.Opaque, codeRange);
        for (int y = 0; y < height; y++)
        {
            var row = new ReadOnlySpan<byte>((void*)(source.Data + y * source.Step()), stride);
            row.CopyTo(frame.WritablePixels.Slice(y * stride, stride));
        }
        return frame;
    }

    /// <summary>
    /// Cancels and then awaits the worker. The worker methods catch their own cancellation, so the
    /// await normally returns without throwing. If the caller's token cancels the wait, WaitAsync
    /// throws and worker and stop stay set, so a later StopAsync cancels and waits again. Status
    /// becomes Stopped only after the worker has ended.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        await lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (worker is null)
                return;

            await stop!.CancelAsync().ConfigureAwait(false);
            await worker.WaitAsync(cancellationToken).ConfigureAwait(false);
            worker = null;
            stop.Dispose();
            stop = null;
            SetStatus(VideoInputState.Stopped, "Stopped");
        }
        finally { lifecycle.Release(); }
    }

    /// <summary>
    /// The loops call this for every frame, so repeats of the same state and message are dropped.
    /// StatusChanged fires only on a real change.
    /// </summary>
    private void SetStatus(VideoInputState state, string message)
    {
        if (Status.State == state && Status.Message == message) return;
        Status = new(state, message);
        StatusChanged?.Invoke(Status);
    }

    /// <summary>
    /// Disposal only stops the worker. The instance can still be started again afterwards.
    /// </summary>
    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

    /// <summary>
    /// Paces decoded audio against the wall clock. deliveredSeconds counts audio sent since origin,
    /// and a new chunk of about 10 ms is decoded only when the clock has caught up. Pending seeks
    /// are applied under the lock at the top of each pass, and a seek to zero also bumps
    /// RestartVersion. While paused, the clock origin keeps resetting, so resuming does not release
    /// a burst of catch-up audio.
    /// </summary>
    private async Task PlayAudioFile(TaskCompletionSource<Exception?> ready, CancellationToken cancellationToken)
    {
        try
        {
            DiscoverAudioTracks(cancellationToken);
            using IMediaFileAudioReader reader = new TrackAudioReader(this, cancellationToken);
            using (playbackSync.EnterScope())
                playbackState = playbackState with { Position = TimeSpan.Zero, Duration = reader.Duration };
            TimeSpan position = TimeSpan.Zero;
            long origin = Stopwatch.GetTimestamp();
            double deliveredSeconds = 0;
            bool received = false;
            List<AudioPacket> packets = [];
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                bool playing;
                using (playbackSync.EnterScope())
                {
                    if (pendingSeek is { } requestedSeek)
                    {
                        position = requestedSeek;
                        reader.Seek(position);
                        pendingSeek = null;
                        playbackState = playbackState with { SeekVersion = playbackState.SeekVersion + 1, Position = position, SeekTarget = null };
                        if (position == TimeSpan.Zero)
                            playbackState = playbackState with { RestartVersion = playbackState.RestartVersion + 1 };
                        origin = Stopwatch.GetTimestamp();
                        deliveredSeconds = 0;
                    }
                    playing = playbackState.IsPlaying;
                }
                if (!playing)
                {
                    origin = Stopwatch.GetTimestamp();
                    deliveredSeconds = 0;
                    await Task.Delay(5, cancellationToken).ConfigureAwait(false);
                    continue;
                }
                // Positive when audio is ahead of the clock. For example, 0.50 s delivered at 0.48
                // s elapsed leaves 0.02 s, so the loop sleeps at most 5 ms and checks again.
                double delay = deliveredSeconds - Stopwatch.GetElapsedTime(origin).TotalSeconds;
                if (delay > 0)
                {
                    await Task.Delay(TimeSpan.FromSeconds(Math.Min(delay, .005)), cancellationToken).ConfigureAwait(false);
                    continue;
                }
                packets.Clear();
                reader.PublishUntil(position + TimeSpan.FromMilliseconds(10), packets.Add);
                // An empty read before any audio has arrived means the file has no decodable
                // samples. After audio has arrived it means the end: Duration becomes the reached
                // position. Playback then pauses, or, when looping, bumps RestartVersion and
                // rewinds.
                if (packets.Count == 0)
                {
                    if (!received) throw new InvalidDataException("The file contains no decoded audio samples.");
                    lock (playbackSync)
                    {
                        // A seek arrived during the decode. The top of the loop applies it instead
                        // of ending or looping.
                        if (pendingSeek is not null)
                            continue;
                        playbackState = playbackState with { Duration = position };
                        if (!playbackState.IsLooping) { playbackState = playbackState with { IsPlaying = false }; continue; }
                    }
                    lock (playbackSync) playbackState = playbackState with { RestartVersion = playbackState.RestartVersion + 1 };
                    reader.Rewind(); position = TimeSpan.Zero; continue;
                }
                received = true;
                double duration = packets.Sum(packet => (double)packet.FrameCount / packet.SampleRate);
                lock (playbackSync)
                {
                    // A seek made during the decode makes these packets stale, so they are
                    // dropped. A pause made during the decode moves the reader back to position,
                    // so the same audio is decoded again on resume instead of being lost.
                    if (pendingSeek is not null)
                        continue;
                    if (!playbackState.IsPlaying)
                    {
                        reader.Seek(position);
                        continue;
                    }
                    foreach (AudioPacket packet in packets)
                        PublishAudio(packet, filePlayback: true);
                    // Advances by the decoded length; for example, 441 frames at 44,100 Hz is 0.01
                    // s. The reader's duration replaces the stored one only when it is positive.
                    position += TimeSpan.FromSeconds(duration);
                    playbackState = playbackState with { Position = position, Duration = reader.Duration > TimeSpan.Zero ? reader.Duration : playbackState.Duration };
                }
                deliveredSeconds += duration;
                // After a stall of more than 100 ms, the clock is re-based instead of racing to
                // catch up. Keeping the current chunk's duration makes the next wait account for
                // it.
                if (Stopwatch.GetElapsedTime(origin).TotalSeconds - deliveredSeconds > .1)
                {
                    origin = Stopwatch.GetTimestamp();
                    deliveredSeconds = duration;
                }
                SetStatus(VideoInputState.Running, $"Receiving audio · {reader.SampleRate} Hz · {reader.Channels} channels");
                ready.TrySetResult(null);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception ex)
        {
            ready.TrySetResult(ex);
            if (!cancellationToken.IsCancellationRequested) SetStatus(VideoInputState.Faulted, ex.Message);
        }
        finally { ready.TrySetResult(new OperationCanceledException("Audio playback stopped.")); }
    }

    /// <summary>
    /// Wraps the real reader and remembers which track it opened. On every Seek or Rewind it
    /// compares that with the current selection, and on a mismatch disposes the reader and opens
    /// the new track before seeking. A track change therefore takes effect at the next seek.
    /// </summary>
    private sealed class TrackAudioReader : IMediaFileAudioReader
    {
        private readonly OpenCvInputSource source;
        private readonly CancellationToken cancellation;
        private IMediaFileAudioReader reader;
        private int track;

        public TrackAudioReader(OpenCvInputSource source, CancellationToken cancellation)
        {
            this.source = source;
            this.cancellation = cancellation;
            track = source.SelectedAudioTrack;
            reader = Open();
        }

        /// <summary>
        /// A null reader from OpenFileAudio becomes NotSupportedException, so the wrapper never
        /// holds a null reader.
        /// </summary>
        private IMediaFileAudioReader Open() => source.OpenFileAudio(cancellation, track) ?? throw new NotSupportedException("The selected audio track could not be decoded.");
        public int Channels => reader.Channels;
        public int SampleRate => reader.SampleRate;
        public TimeSpan Duration => reader.Duration;
        public void PublishUntil(TimeSpan time, Action<AudioPacket> publish) => reader.PublishUntil(time, publish);
        public void Rewind() => Seek(TimeSpan.Zero);
        /// <summary>
        /// Rewind goes through here too, so rewinding also picks up a changed track.
        /// </summary>
        public void Seek(TimeSpan time)
        {
            if (track != source.SelectedAudioTrack)
            {
                reader.Dispose();
                track = source.SelectedAudioTrack;
                reader = Open();
            }
            reader.Seek(time);
        }
        public void Dispose() => reader.Dispose();
    }

    /// <summary>
    /// A bundled stream is read through the Media Foundation reader. At most one track uses the
    /// fallback chain directly. With several tracks, a backend already fixed is reused. Otherwise
    /// the fallback chain decides, and the backend is fixed from the reader type it returned. When
    /// the native reader wins, the track list is renamed with that reader's labels while keeping
    /// the count. No reader at all throws NotSupportedException.
    /// </summary>
    private IMediaFileAudioReader OpenFileAudio(CancellationToken cancellationToken, int track)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (openBundledAudio is not null)
            return new MediaFileAudioReader(new OwnedMediaFoundationReader(openBundledAudio()!));
        if (AudioTracks.Count <= 1)
            return MediaFileAudioReader.TryOpenWithFallback(location!, cancellationToken, track, AudioTracks.Count, externalFileAudio)!;
        var reader = fileAudioBackend switch
        {
            FileAudioBackend.Native => MediaFileAudioReader.TryOpen(location!, track),
            FileAudioBackend.External => FfmpegFileAudioReader.TryOpen(location!, cancellationToken, track),
            _ => MediaFileAudioReader.TryOpenWithFallback(location!, cancellationToken, track, AudioTracks.Count, externalFileAudio),
        } ?? throw new NotSupportedException("The selected audio track could not be decoded. Install FFmpeg for additional file audio support.");
        if (fileAudioBackend == FileAudioBackend.Automatic)
        {
            fileAudioBackend = reader is FfmpegFileAudioReader ? FileAudioBackend.External : FileAudioBackend.Native;
            if (fileAudioBackend == FileAudioBackend.Native)
                Volatile.Write(ref audioTracks, [.. Enumerable.Range(1, AudioTracks.Count).Select(index => $"Windows {index}")]);
        }
        return reader;
    }

    /// <summary>
    /// Tries methods in the order CameraCaptureSettings.Attempts gives. Each attempt resolves its
    /// format, opens, configures, optionally starts device audio, then reads frames until stopped.
    /// stage records how far the attempt got for the error text. It starts at Open, becomes Format,
    /// then Frames, and goes back to Format when first-frame validation fails. Failing attempts
    /// move on to the next method, and all failure messages are combined at the end.
    /// </summary>
    private async Task CaptureCameraAsync(CameraCaptureSettings settings, TaskCompletionSource<Exception?> ready, CancellationToken token)
    {
        WasapiAudioCapture? audio = null;
        var failures = new List<string>();
        Exception? lastError = null;
        CameraCaptureRequest? lastRequest = null;
        try
        {
            foreach (CameraCaptureMethod method in CameraCaptureSettings.Attempts(settings.Method, AvailableCameraMethods))
            {
                token.ThrowIfCancellationRequested();
                string name = CameraCaptureSettings.Name(method);
                CameraCaptureRequest request = Formats(method).ResolveRequest(settings.Format(method));
                lastRequest = request;
                CameraFailureStage stage = CameraFailureStage.Open;
                try
                {
                    SetStatus(VideoInputState.Starting, $"Opening camera with {name}…");
                    if (!AvailableCameraMethods.Contains(method))
                        throw new InvalidOperationException("This capture method is no longer available for this device.");
                    using CameraReadLifetime lifetime = new(method == CameraCaptureMethod.DirectShow ? cameraIdentity ?? $"ordinal:{cameraIndex}" : null);
                    // Attaching at once means the lifetime disposes the capture even if
                    // configuration or reading throws.
                    ICameraVideoCapture capture = lifetime.Attach(await OpenCameraAsync(method, token).ConfigureAwait(false));
                    stage = CameraFailureStage.Format;
                    Volatile.Read(ref diagnosticObservation)?.Opened();
                    token.ThrowIfCancellationRequested();
                    capture.Configure(request);
                    stage = CameraFailureStage.Frames;
                    Volatile.Read(ref diagnosticObservation)?.Configured(capture.Delivered);
                    SetStatus(VideoInputState.Connected, $"Opened with {name}; waiting for usable frames…");
                    // Device audio starts at most once per worker, on the first attempt that gets
                    // this far. A failure is ignored, so capture continues with video only. The
                    // finally below disposes it.
                    if (audio is null && !string.IsNullOrEmpty(audioDeviceId))
                    {
                        try { audio = new WasapiAudioCapture(audioDeviceId!, PublishAudio); audio.Start(); }
                        catch { audio?.Dispose(); audio = null; }
                    }

                    long started = Stopwatch.GetTimestamp();
                    Mat bgra = lifetime.Frame;
                    using CancellationTokenSource startup = CancellationTokenSource.CreateLinkedTokenSource(token);
                    startup.CancelAfter(FirstCameraFrameTimeout);
                    long sequence = 0;
                    while (!token.IsCancellationRequested)
                    {
                        CancellationToken readToken = sequence == 0 ? startup.Token : token;
                        bool available;
                        CameraCaptureRequest delivered;
                        OperationPerformanceCollector.Sample measurement = OperationPerformanceCollector.Shared.IsEnabled
                            ? OperationPerformanceCollector.Shared.Begin(new(
                                "Camera acquisition", name, capture is ICameraFrameCapture ? capture.Delivered.Width : bgra.Width,
                                capture is ICameraFrameCapture ? capture.Delivered.Height : bgra.Height,
                                capture is ICameraFrameCapture ? "Native" : "BGRA"))
                            : default;
                        VideoFrame? frame = null;
                        try
                        {
                            // Native frame captures produce a VideoFrame directly. Other captures
                            // fill the reused BGRA Mat. Their first read goes through the lifetime
                            // so a blocked DirectShow read can be abandoned.
                            if (capture is ICameraFrameCapture native)
                            {
                                frame = await native.ReadFrameAsync(sequence + 1, started, readToken).ConfigureAwait(false);
                                available = frame is not null;
                            }
                            else
                            {
                                available = sequence == 0 ? await lifetime.ReadStartupAsync(readToken).ConfigureAwait(false) : await capture.ReadAsync(bgra, readToken).ConfigureAwait(false);
                            }
                            readToken.ThrowIfCancellationRequested();
                        }
                        catch (OperationCanceledException) when (!token.IsCancellationRequested && startup.IsCancellationRequested)
                        {
                            frame?.Dispose();
                            throw new TimeoutException(FormattableString.Invariant($"No matching frames received within {FirstCameraFrameTimeout.TotalSeconds:0.###} seconds."));
                        }
                        catch
                        {
                            frame?.Dispose();
                            throw;
                        }
                        // No frame yet. The 25 ms wait also runs on the startup token, so the
                        // timeout still applies while the device delivers nothing.
                        if (!available || frame is null && bgra.Empty())
                        {
                            SetStatus(VideoInputState.Connected, $"Opened with {name}; waiting for usable frames…");
                            try { await Task.Delay(25, readToken).ConfigureAwait(false); }
                            catch (OperationCanceledException) when (!token.IsCancellationRequested && startup.IsCancellationRequested)
                            { throw new TimeoutException(FormattableString.Invariant($"No matching frames received within {FirstCameraFrameTimeout.TotalSeconds:0.###} seconds.")); }
                            continue;
                        }
                        measurement.Complete();
                        delivered = capture.Delivered;

                        // The first frame must match the request's size and FourCC. When a native
                        // subtype was requested, it must also match the subtype and be within
                        // 0.001 fps; a 30 fps request answered at 29.97 differs by 0.03 and fails.
                        // A failure is marked as a Format-stage error. Only after the frame passes
                        // is the timeout lifted.
                        if (sequence == 0)
                        {
                            try
                            {
                                // Validate the completed sample before cancelling the first-frame timeout.
                                request.ValidateResult(frame?.Width ?? bgra.Width, frame?.Height ?? bgra.Height, delivered.FourCC);
                                if (request.NativeSubtype != Guid.Empty && (request.NativeSubtype != delivered.NativeSubtype || Math.Abs(request.FramesPerSecond - delivered.FramesPerSecond) > .001))
                                    throw new InvalidOperationException("Delivered native format: " + delivered.DisplayName + ".");
                            }
                            catch (InvalidOperationException)
                            {
                                frame?.Dispose();
                                stage = CameraFailureStage.Format;
                                throw;
                            }
                            startup.CancelAfter(Timeout.InfiniteTimeSpan);
                        }
                        Volatile.Read(ref diagnosticObservation)?.Observe(frame?.Width ?? bgra.Width, frame?.Height ?? bgra.Height, delivered.FourCC, delivered.FramesPerSecond);
                        // Mat-based captures are copied into a rented frame. Native frames are
                        // used as delivered.
                        frame ??= CopyFrame(bgra, sequence + 1, Stopwatch.GetElapsedTime(started), capture.PixelAspectRatio, delivered.FramesPerSecond);
                        sequence++;
                        try
                        {
                            SetStatus(VideoInputState.Running, $"Receiving video · {name}");
                            // The handler takes ownership. Clearing frame stops the finally from
                            // disposing it, and without a handler the finally disposes it.
                            if (FrameArrived is { } frameArrived)
                            {
                                frameArrived(frame);
                                frame = null;
                            }
                            ready.TrySetResult(null);
                        }
                        finally { frame?.Dispose(); }
                    }
                    // The read loop ends only when a stop is requested, so no other method is
                    // tried.
                    return;
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
                catch (Exception ex)
                {
                    // Beyond the Open stage, the probe's negotiated-format text is added to the
                    // message. Once ready has completed, no further method is tried, and the loop
                    // ends with this failure.
                    if (token.IsCancellationRequested) return;
                    var attempt = new CameraAttemptException(method, stage, ex.Message + (stage == CameraFailureStage.Open ? "" : Volatile.Read(ref diagnosticObservation)?.Negotiated), ex);
                    Volatile.Read(ref diagnosticObservation)?.Fail(attempt);
                    failures.Add(attempt.Message);
                    lastError = attempt;
                    if (ready.Task.IsCompleted) break;
                }
            }
            // With several failures, all messages are joined into one exception that wraps the
            // last.
            if (failures.Count > 1)
                lastError = new InvalidOperationException(string.Join(" ", failures), lastError);
            // Builds the final error. When ready already completed earlier, TrySetResult has no
            // effect and only the status reports the fault.
            var error = CameraSourceGuidance.DescribeFailure(Descriptor.DisplayName, lastError ?? new InvalidOperationException("No capture method is available."), lastRequest);
            ready.TrySetResult(error);
            SetStatus(VideoInputState.Faulted, error.Message);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        finally
        {
            // Device audio outlives individual attempts, so it is disposed only when the worker
            // ends.
            audio?.Dispose();
            ready.TrySetResult(new OperationCanceledException("Camera capture stopped before delivering usable frames."));
        }
    }

    /// <summary>
    /// Puts a synchronous OpenCV DirectShow capture behind the async camera interface. ReadAsync
    /// blocks the calling thread while reading and converts into the caller's BGRA Mat. Delivered
    /// and PixelAspectRatio are refreshed from the capture's properties after configuration and
    /// after each good read.
    /// </summary>
    private sealed class DirectShowVideoCapture : ICameraVideoCapture
    {
        private readonly VideoCapture capture;
        private readonly Mat native = new();
        public DirectShowVideoCapture(VideoCapture capture) { this.capture = capture; PixelAspectRatio = 1; }
        public CameraCaptureRequest Delivered { get; private set; }
        public double PixelAspectRatio { get; private set; }
        public void Configure(CameraCaptureRequest request)
        { request.Apply(capture.Set); capture.Set(VideoCaptureProperties.BufferSize, 1); RefreshFormat(); }
        public Task<bool> ReadAsync(Mat bgra, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            bool read = capture.Read(native) && !native.Empty();
            if (read)
            {
                var measurement = OperationPerformanceCollector.Shared.IsEnabled
                    ? OperationPerformanceCollector.Shared.Begin(new("Live video conversion", "CPU", native.Width, native.Height, native.Type().ToString()))
                    : default;
                ConvertToBgra(native, bgra);
                measurement.Complete();
                RefreshFormat();
            }
            return Task.FromResult(read);
        }
        private void RefreshFormat()
        { Delivered = new((int)capture.Get(VideoCaptureProperties.FrameWidth), (int)capture.Get(VideoCaptureProperties.FrameHeight), capture.Get(VideoCaptureProperties.Fps), (int)capture.Get(VideoCaptureProperties.FourCC), false, Guid.Empty, 0); PixelAspectRatio = ReadPixelAspectRatio(capture, PixelAspectRatio); }
        public void Dispose() { native.Dispose(); capture.Dispose(); }
    }
    /// <summary>
    /// Token handed out by DeferStartup. Interlocked.Exchange makes Dispose decrement
    /// FileStartupPreparations only once, even if it is called twice or from two threads.
    /// </summary>
    private sealed class StartupPreparation : IDisposable { private OpenCvInputSource? owner; public StartupPreparation(OpenCvInputSource owner) { this.owner = owner; } public void Dispose() { OpenCvInputSource? card = Interlocked.Exchange(ref owner, null); if (card is not null) Interlocked.Decrement(ref card.FileStartupPreparations); } }
    /// <summary>
    /// Owns one camera attempt's capture and frame Mat and its claim on a DirectShow device.
    /// ReadStartupAsync runs the first DirectShow read on the pool so a blocked driver call can be
    /// abandoned on timeout. Dispose then waits in the background for that read before releasing,
    /// so the capture and Mat are not disposed under a running read. The device stays claimed until
    /// then.
    /// </summary>
    private sealed class CameraReadLifetime : IDisposable
    {
        /// <summary>
        /// Process-wide set of claimed DirectShow devices, compared without case. The byte value is
        /// unused.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> DirectShowDevices = new(StringComparer.OrdinalIgnoreCase);
        private ICameraVideoCapture? capture;
        private Mat? frame;
        private Task<bool>? pending;
        private readonly string? device;

        internal CameraReadLifetime(string? device)
        {
            this.device = device;
            if (device is not null && !DirectShowDevices.TryAdd(device, 0))
                throw new InvalidOperationException("A previous DirectShow session is still using this device. Wait for the driver or reconnect the camera.");
        }
        internal ICameraVideoCapture Attach(ICameraVideoCapture value) => capture = value;
        internal Mat Frame => frame ??= new();
        internal async Task<bool> ReadStartupAsync(CancellationToken token)
        {
            // Media Foundation and other sessions read inline.
            if (device is null) return await capture!.ReadAsync(Frame, token).ConfigureAwait(false);
            pending = Task.Run(() => capture!.ReadAsync(Frame, token));
            try { return await pending.WaitAsync(token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Gives an abandoned read 50 ms to finish, then rethrows the cancellation either
                // way.
                if (!pending.IsCompleted) await Task.WhenAny(pending, Task.Delay(50)).ConfigureAwait(false);
                throw;
            }
        }
        public void Dispose()
        {
            if (pending is not null)
            {
                _ = ReleaseAfterReadAsync(pending);
                return;
            }
            Release();
        }
        /// <summary>
        /// Runs without being awaited. Any read or release error is swallowed, because nobody
        /// observes this task.
        /// </summary>
        private async Task ReleaseAfterReadAsync(Task<bool> read)
        {
            try { await read.ConfigureAwait(false); }
            catch (Exception) { }
            finally { try { Release(); } catch (Exception) { } }
        }
        /// <summary>
        /// Nested finally blocks make sure the device is removed from the registry even when
        /// disposing the Mat or capture throws.
        /// </summary>
        private void Release()
        {
            try { frame?.Dispose(); }
            finally
            {
                try { capture?.Dispose(); }
                finally { if (device is not null) DirectShowDevices.TryRemove(device, out _); }
            }
        }
    }

    /// <summary>
    /// One decode run starting at a given position. Its own linked cancellation lets
    /// PlayBufferedFile end it on a seek without stopping the source. DecodeFile publishes Buffer
    /// once the first frame fixes its size. DisposeAsync cancels, awaits the run and then frees the
    /// buffer, so buffered frames are not released while the decoder still writes.
    /// </summary>
    private sealed class FileDecodeSession : IAsyncDisposable
    {
        private readonly CancellationTokenSource stop;
        public FilePlaybackBuffer? Buffer;
        public Task Worker { get; }

        public FileDecodeSession(OpenCvInputSource source, TimeSpan position, CancellationToken cancellationToken)
        {
            stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            Worker = Task.Run(() => source.DecodeFile(this, position, stop.Token));
        }

        public async ValueTask DisposeAsync()
        {
            await stop.CancelAsync().ConfigureAwait(false);
            // Non-cancellation failures of the decode task are rethrown out of DisposeAsync.
            try { await Worker.ConfigureAwait(false); }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            finally
            {
                Buffer?.Dispose();
                stop.Dispose();
            }
        }
    }

    /// <summary>
    /// Mutable holder, so the using in DecodeFile disposes whichever capture is current after a
    /// decoder swap.
    /// </summary>
    private sealed class FileCaptureOwner : IDisposable
    {
        public VideoCapture Capture;
        public FileCaptureOwner(VideoCapture capture) { Capture = capture; }
        public void Dispose() => Capture.Dispose();
    }

    /// <summary>
    /// A test override takes precedence. Media Foundation opens directly. DirectShow normally opens
    /// through CameraOpenRetry, which reports progress in the status. During a diagnostic probe a
    /// single attempt is made, so a bad device fails the probe immediately.
    /// </summary>
    private async Task<ICameraVideoCapture> OpenCameraAsync(CameraCaptureMethod method, CancellationToken token)
    {
        if (OpenCameraOverride is not null)
            return await OpenCameraOverride(method, token).ConfigureAwait(false);
        if (method == CameraCaptureMethod.MediaFoundation)
            return new MediaFoundationCamera(mediaFoundationLink!, true);

        if (diagnosticObservation is null)
            return new DirectShowVideoCapture(await CameraOpenRetry.OpenAsync(OpenDirectShowCamera, capture => capture.IsOpened(), message => SetStatus(VideoInputState.Starting, "DirectShow · " + message), token).ConfigureAwait(false));
        VideoCapture directShow = OpenDirectShowCamera();
        if (directShow.IsOpened()) return new DirectShowVideoCapture(directShow);
        directShow.Dispose();
        throw new InvalidOperationException("DirectShow could not open the device.");
    }

    /// <summary>
    /// When set, replaces every camera open. Init-only, so it is fixed for the instance's lifetime.
    /// </summary>
    internal Func<CameraCaptureMethod, CancellationToken, Task<ICameraVideoCapture>>? OpenCameraOverride { get; init; }

    /// <summary>
    /// With an identity, the device list is searched and its current ordinal is used rather than
    /// the stored index. It throws when the device is gone.
    /// </summary>
    private VideoCapture OpenDirectShowCamera()
    {
        int openIndex = cameraIndex!.Value;
        if (cameraIdentity is not null)
        {
            DirectShowCameraDevice? device = DirectShowCameraDiscovery.GetDevices().FirstOrDefault(device => device.Identity == cameraIdentity);
            if (device is null) throw new InvalidOperationException("The DirectShow camera is no longer connected.");
            openIndex = device.Ordinal;
        }
        return new VideoCapture(openIndex, VideoCaptureAPIs.DSHOW);
    }

    /// <summary>
    /// Every method other than DirectShow, including Automatic, maps to the Media Foundation
    /// catalogue.
    /// </summary>
    private CameraCaptureFormats Formats(CameraCaptureMethod method) => method != CameraCaptureMethod.DirectShow ? mediaFoundationFormats : cameraFormats;

    public bool CanDiagnoseFormats => IsCamera;

    public IReadOnlyList<InputSettingChoice> FormatDiagnosticMethods =>
        [.. AvailableCameraMethods.Select(method => new InputSettingChoice(method.ToString(), CameraCaptureSettings.Name(method)))];

    public Task<InputFormatDiagnosticReport> DiagnoseFormatsAsync(IProgress<InputFormatDiagnosticProgress> progress, CancellationToken cancellationToken) =>
        DiagnoseFormatsAsync(null, progress, cancellationToken);

    /// <summary>
    /// Optionally limits the run to one method. Each method's list starts with the preferred
    /// format, or the current one, followed by the extra entries from DiagnosticCandidates. The
    /// lists are interleaved round-robin: DirectShow [a,b,c] and Media Foundation [x,y] become a,
    /// x, b, y, c. Each probe restarts the source on one candidate. RestoreAsync puts the original
    /// settings back.
    /// </summary>
    public async Task<InputFormatDiagnosticReport> DiagnoseFormatsAsync(InputFormatDiagnosticOptions? options, IProgress<InputFormatDiagnosticProgress> progress, CancellationToken cancellationToken)
    {
        if (!CanDiagnoseFormats)
            throw new NotSupportedException("Format diagnostics are available for camera inputs only.");
        cancellationToken.ThrowIfCancellationRequested();
        IReadOnlyList<CameraCaptureMethod> methods = AvailableCameraMethods;
        if (options?.Method is { } requested)
        {
            if (!Enum.TryParse(requested, out CameraCaptureMethod method) || !methods.Contains(method))
                throw new ArgumentException("Select an available diagnostic capture method.");
            methods = [method];
        }
        CameraCaptureSettings original = cameraSettings;
        // Taken before any probe, because probes stop the worker. Restore restarts only a source
        // that was running or faulted.
        bool restart = worker is not null || Status.State == VideoInputState.Faulted;
        CameraFormatCandidate[][] perMethod = methods.Select(backend =>
            DiagnosticCandidates(backend, Formats(backend).Find(options?.PreferredFormats?.GetValueOrDefault(CameraCaptureSettings.Key(backend))) ?? original.Format(backend)).ToArray()).ToArray();
        CameraFormatCandidate[] candidates = Enumerable.Range(0, perMethod.Max(list => list.Length))
            .SelectMany(index => perMethod.Where(list => index < list.Length).Select(list => list[index])).ToArray();
        return await CameraFormatDiagnostics.RunCandidatesAsync(candidates, ProbeAsync, RestoreAsync, progress, cancellationToken).ConfigureAwait(false);

        // Stops the source and installs the candidate as the active setting for its method. It
        // registers an observation the worker reports to, starts, and waits for the observation's
        // result. A cancelled probe token while the outer token is live becomes an attempt error
        // carrying the reached stage. The finally always stops capture and clears the observation
        // before the next candidate.
        async Task<string> ProbeAsync(CameraFormatCandidate candidate, CancellationToken token)
        {
            var observation = new CameraDiagnosticObservation(candidate.Request);
            try
            {
                try
                {
                    await StopAsync().ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                    cameraSettings = candidate.Method == CameraCaptureMethod.DirectShow
                        ? original with { Method = candidate.Method, DirectShow = candidate.Request }
                        : original with { Method = candidate.Method, MediaFoundation = candidate.Request };
                    Volatile.Write(ref diagnosticObservation, observation);
                    await StartAsync(token).ConfigureAwait(false);
                    return await observation.Completion.WaitAsync(token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
                {
                    throw new CameraAttemptException(candidate.Method, observation.Stage, "The 5-second probe ended before usable frames arrived." + observation.Negotiated, null);
                }
            }
            finally
            {
                CameraFormatDiagnostics.Report(progress, new InputFormatDiagnosticProgress(0, 0, "Stopping capture; waiting for the device driver…"));
                await StopAsync().ConfigureAwait(false);
                Volatile.Write(ref diagnosticObservation, null);
            }
        }

        // The settings and observation are reset even if stopping throws. A failed restart after
        // that surfaces as an exception from the restore.
        async Task RestoreAsync()
        {
            try { await StopAsync().ConfigureAwait(false); }
            finally
            {
                Volatile.Write(ref diagnosticObservation, null);
                cameraSettings = original;
            }
            if (restart)
            {
                await StartAsync().ConfigureAwait(false);
                await WaitForCameraAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// The first entry is the selected request as resolved by the catalogue, followed by a fixed
    /// inline request, then the catalogue's own diagnostic list. Entries whose Id is "auto" are
    /// dropped.
    /// </summary>
    private IEnumerable<CameraFormatCandidate> DiagnosticCandidates(CameraCaptureMethod method, CameraCaptureRequest selected)
    {
        CameraCaptureFormats formats = Formats(method);
        CameraCaptureRequest[] requests = [formats.ResolveRequest(selected), new CameraCaptureRequest(0, 0, 0, 0, true, Guid.Empty, 0), .. formats.DiagnosticCandidates];
        return requests.Where(candidate => candidate.Id != "auto").Select(request => new CameraFormatCandidate(request, method));
    }

    /// <summary>
    /// Only non-camera sources with video and a location qualify. The location must be a plain path
    /// or a file URI, so absolute URIs of other schemes are excluded.
    /// </summary>
    private bool CanConfigureFileDecoder => !IsCamera && Descriptor.HasVideo && location is not null &&
        (!Uri.TryCreate(location, UriKind.Absolute, out Uri? uri) || uri.IsFile);

    private FileVideoDecoderMode FileDecoderMode => (FileVideoDecoderMode)Volatile.Read(ref fileDecoderMode);

    private IReadOnlyList<InputSetting> GetFileSettings() =>
        CanConfigureFileDecoder
            ? [new(
                "file-decoder",
                "Video decoding",
                FileDecoderMode.ToString(),
                [new("Auto", "Auto"), new("Hardware", "Hardware"), new("Software", "Software")],
                "Auto adapts to playback performance. Hardware requests a compatible GPU decoder; Software uses the CPU. Overrides disable automatic switching. Alpha and high-bit-depth files retain a compatible decoder. Changing this shared setting keeps the current position.")]
            : [];

    /// <summary>
    /// Validates the value, and IsDefined rejects numeric strings outside the enum. Under the lock,
    /// it stores the mode and bumps the revision, which DecodeFile checks to reset its automatic
    /// decoder choice. It then queues a seek near the current position. That seek makes a running
    /// PlayBufferedFile start a new decode session with the new mode. A finished or faulted worker
    /// is instead stopped and started again.
    /// </summary>
    private async Task ApplyFileSettingsAsync(IReadOnlyDictionary<string, string> settings)
    {
        if (!CanConfigureFileDecoder)
            throw new NotSupportedException("This source does not expose file decoding settings.");
        if (!settings.TryGetValue("file-decoder", out string? value) ||
            !Enum.TryParse(value, out FileVideoDecoderMode mode) ||
            !Enum.IsDefined(mode))
            throw new ArgumentException("Choose Auto, Hardware or Software video decoding.");

        // A worker that has ended but was never stopped still counts as restartable, as does a
        // faulted status.
        bool restart = worker?.IsCompleted == true || Status.State == VideoInputState.Faulted;
        using (playbackSync.EnterScope())
        {
            if (mode == FileDecoderMode && !restart)
                return;
            Volatile.Write(ref fileDecoderMode, (int)mode);
            Interlocked.Increment(ref fileDecoderRevision);
            double fileFps = Volatile.Read(ref FileFramesPerSecond);
            TimeSpan position = ReconfigurationPosition(playbackState, fileFps);
            pendingSeek ??= playbackState.SeekTarget ?? position;
        }
        fileDecoderChanged?.Invoke(mode);
        if (restart)
        {
            await StopAsync().ConfigureAwait(false);
            await StartAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Moves the position half a frame forward while playing or half a frame back while paused,
    /// never below 0. At 25 fps and 10.0 s, this gives 10.02 s playing or 9.98 s paused. DecodeFile
    /// truncates position × fps to a frame index. With fps ≤ 0 the position is returned unchanged.
    /// </summary>
    internal static TimeSpan ReconfigurationPosition(VideoPlaybackState state, double fps) =>
        fps <= 0
            ? state.Position
            : TimeSpan.FromSeconds(Math.Max(0, state.Position.TotalSeconds + (state.IsPlaying ? .5 : -.5) / fps));

    /// <summary>
    /// Only before the file clock starts on a configurable file. Each returned token holds back the
    /// first playing frame for up to 3 s, until it is disposed. Returns null when there is nothing
    /// to defer.
    /// </summary>
    public IDisposable? DeferStartup()
    {
        if (!CanConfigureFileDecoder || Volatile.Read(ref FileClockStarted) != 0)
            return null;
        Interlocked.Increment(ref FileStartupPreparations);
        return new StartupPreparation(this);
    }

    /// <summary>
    /// True only once the clock is running, playback is playing, scope yielding is enabled and the
    /// active buffer asks for decode headroom.
    /// </summary>
    public bool NeedsDecodeHeadroom => fileDecodeOptions.YieldScopes && Volatile.Read(ref FileClockStarted) != 0 && PlaybackState.IsPlaying &&
        Volatile.Read(ref activeFileBuffer)?.NeedsDecodeHeadroom == true;
    internal string FileDecoderDescription => Volatile.Read(ref fileDecoderDescription);

    /// <summary>
    /// Lock-free maximum. If value is larger, the loop tries to swap it in. When another thread
    /// changed the target first, the loop re-reads it and stops once value is no longer larger. For
    /// example, stored 5, value 8, concurrent write of 9: the CAS returns 9, so 8 is not stored.
    /// </summary>
    private static void RecordMaximum(ref long target, long value)
    {
        long observed = Interlocked.Read(ref target);
        while (value > observed)
        {
            long previous = Interlocked.CompareExchange(ref target, value, observed);
            if (previous == observed) break;
            observed = previous;
        }
    }

    /// <summary>
    /// Shared between the decode task, the playback loop and outside readers. FileClockStarted is a
    /// 0/1 flag. FileStartupPreparations counts outstanding DeferStartup tokens.
    /// </summary>
    internal double FileFramesPerSecond;
    internal int FileClockStarted;
    internal int FileStartupPreparations;
    /// <summary>
    /// Mode is kept as an int so it can be read with Volatile. Each change bumps the revision. Only
    /// DecodeFile updates appliedDecoderRevision to match it.
    /// </summary>
    private int fileDecoderMode;
    private int fileDecoderRevision;
    private int appliedDecoderRevision;
    private readonly Action<FileVideoDecoderMode>? fileDecoderChanged;
    /// <summary>
    /// The buffer of the current session, read by NeedsDecodeHeadroom. The playback loop clears it
    /// when it exits.
    /// </summary>
    private FilePlaybackBuffer? activeFileBuffer;
    internal int FileExternalDecodeThreads;

    /// <summary>
    /// The outer loop runs one decode session per start position. A seek ends the inner loop, the
    /// await using disposes the session, and a new one starts at the new position. Each inner pass
    /// applies pending seeks, surfaces decoder errors, waits for a buffer, and shows the first
    /// frame as a preview. It then refills, honours startup deferral, paces frames by fps against
    /// the wall clock, and publishes video and audio.
    /// </summary>
    private async Task PlayBufferedFile(TaskCompletionSource<Exception?> ready, CancellationToken cancellationToken)
    {
        try
        {
            DiscoverAudioTracks(cancellationToken);
            TimeSpan position = TimeSpan.Zero;
            while (!cancellationToken.IsCancellationRequested)
            {
                // Each new session restarts the clock, so FileClockStarted is reported as 0 until
                // it begins.
                Volatile.Write(ref FileClockStarted, 0);
                await using var session = new FileDecodeSession(this, position, cancellationToken);
                bool clockPaused = true, firstFrame = true, wasPlaying = false;
                long clockStarted = 0, clockFrames = 0, lastFrameIdentity = -1, preparationStarted = Stopwatch.GetTimestamp();
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    bool playing;
                    using (playbackSync.EnterScope())
                    {
                        if (pendingSeek is { } requestedSeek)
                        {
                            position = requestedSeek;
                            pendingSeek = null;
                            playbackState = playbackState with { SeekVersion = playbackState.SeekVersion + 1 };
                            if (position == TimeSpan.Zero)
                                playbackState = playbackState with { RestartVersion = playbackState.RestartVersion + 1 };
                            // SeekTarget stays set until a frame from the new session is
                            // published.
                            break;
                        }
                        playing = playbackState.IsPlaying;
                    }
                    // A finished decode task has failed, because its loop only ends by throwing.
                    // Awaiting it rethrows the error into the Faulted handler.
                    if (session.Worker.IsCompleted)
                        await session.Worker.ConfigureAwait(false);
                    // DecodeFile publishes the buffer only after decoding its first frame.
                    if (Volatile.Read(ref session.Buffer) is not { } buffer) { await Task.Delay(5, cancellationToken).ConfigureAwait(false); continue; }
                    if (buffer.Duration > TimeSpan.Zero) lock (playbackSync) playbackState = playbackState with { Duration = buffer.Duration };
                    // After the first frame, pausing stops the clock. Resuming then goes through
                    // the full refill check before frames flow again.
                    if (!playing && !firstFrame)
                    {
                        wasPlaying = false;
                        clockPaused = true;
                        SetStatus(VideoInputState.Running, $"Paused · {FileDecoderMode}: {Volatile.Read(ref fileDecoderDescription)}");
                        await Task.Delay(5, cancellationToken).ConfigureAwait(false);
                        continue;
                    }
                    // Shows the first decoded frame immediately without taking it out of the
                    // buffer. Acquire gives the subscriber its own reference. lastFrameIdentity
                    // keeps the same frame from being sent again when it is later read. A seek
                    // that is pending skips the preview.
                    if (firstFrame && playing && lastFrameIdentity < 0 && buffer.TryPeek(out DecodedFileFrame first))
                    {
                        using (playbackSync.EnterScope())
                        {
                            if (pendingSeek is not null)
                                continue;
                            SetStatus(VideoInputState.Buffering, "Preparing file playback…");
                            first.Video.PlaybackRestartVersion = playbackState.RestartVersion;
                            FrameArrived?.Invoke(first.Video.Acquire());
                            lastFrameIdentity = first.Video.Identity;
                            preparationStarted = Stopwatch.GetTimestamp();
                            Interlocked.Increment(ref FilePublishedFrames);
                        }
                    }
                    // While the clock is stopped, playing waits for a full buffer and paused needs
                    // only one frame. For example, with capacity 8, playback starts only once 8
                    // frames are queued.
                    if (clockPaused && buffer.Count < (playing ? buffer.Capacity : 1))
                    {
                        SetStatus(VideoInputState.Buffering, "Buffering file…");
                        await Task.Delay(5, cancellationToken).ConfigureAwait(false);
                        continue;
                    }
                    // While DeferStartup tokens are outstanding, the start waits up to 3 s,
                    // measured from the preview frame.
                    if (firstFrame && playing && Volatile.Read(ref FileStartupPreparations) > 0 &&
                        Stopwatch.GetElapsedTime(preparationStarted) < TimeSpan.FromSeconds(3))
                    {
                        SetStatus(VideoInputState.Buffering, "Preparing file playback…");
                        await Task.Delay(5, cancellationToken).ConfigureAwait(false);
                        continue;
                    }
                    // Starting or resuming re-bases the clock, so frame N is due N / fps seconds
                    // after this point.
                    if (clockPaused || !wasPlaying)
                    {
                        clockStarted = Stopwatch.GetTimestamp();
                        clockFrames = 0;
                        clockPaused = false;
                        Volatile.Write(ref FileClockStarted, 1);
                        SignalPathTrace.Write("file-clock", $"position={PlaybackState.Position.TotalSeconds:F3}s started after preparation/refill");
                    }
                    // Time until frame clockFrames is due. At 25 fps frame 10 is due at 0.4 s, so
                    // at 0.39 s elapsed the loop sleeps at most 5 ms and checks again. When not
                    // playing, the frame is taken without waiting.
                    double delay = clockFrames / buffer.FramesPerSecond - Stopwatch.GetElapsedTime(clockStarted).TotalSeconds;
                    if (playing && delay > 0)
                    { await Task.Delay(TimeSpan.FromSeconds(Math.Min(delay, .005)), cancellationToken).ConfigureAwait(false); continue; }
                    // Negative delay means the frame is late. The lateness converts to stopwatch
                    // ticks, and RecordMaximum ignores non-positive values.
                    RecordMaximum(ref FileMaxLatenessTicks, (long)(-delay * Stopwatch.Frequency));
                    Volatile.Write(ref FileQueuedFrames, buffer.Count);
                    // An empty buffer counts as an underrun and stops the clock, so the next pass
                    // waits for a refill.
                    if (!buffer.TryRead(out DecodedFileFrame decoded))
                    {
                        Interlocked.Increment(ref FileUnderruns);
                        clockPaused = true;
                        continue;
                    }
                    long publishStarted = Stopwatch.GetTimestamp();
                    using (decoded)
                    {
                        using (playbackSync.EnterScope())
                        {
                            // A frame read just before a seek, or before a pause after the first
                            // frame, is dropped unpublished.
                            if (pendingSeek is not null || (!playbackState.IsPlaying && !firstFrame))
                                continue;
                            // A position earlier than the current one means the decoder wrapped to
                            // the start. Without looping, playback stops and the length is taken
                            // as the current position. With looping, RestartVersion is bumped.
                            if (!firstFrame && !playbackState.IsLooping && decoded.Position < playbackState.Position)
                            {
                                playbackState = playbackState with { IsPlaying = false, Duration = playbackState.Position };
                                continue;
                            }
                            if (!firstFrame && decoded.Position < playbackState.Position)
                                playbackState = playbackState with { RestartVersion = playbackState.RestartVersion + 1 };
                            Action<VideoFrame>? frameArrived = FrameArrived;
                            decoded.Video.PlaybackRestartVersion = playbackState.RestartVersion;
                            // The preview frame already went out, so it is not sent again.
                            if (decoded.Video.Identity != lastFrameIdentity)
                            {
                                frameArrived?.Invoke(decoded.Video.Acquire());
                                Interlocked.Increment(ref FilePublishedFrames);
                            }
                            // Audio goes out only while playing. A first frame shown while paused
                            // is silent.
                            if (playbackState.IsPlaying)
                                foreach (AudioPacket packet in decoded.Audio)
                                    PublishAudio(packet, filePlayback: true);
                            playbackState = playbackState with { Position = decoded.Position, SeekTarget = null };
                            // Playback stops at a known end unless looping is enabled.
                            if (!playbackState.IsLooping && buffer.Duration > TimeSpan.Zero && decoded.Position >= buffer.Duration)
                                playbackState = playbackState with { IsPlaying = false };
                        }
                    }
                    RecordMaximum(ref FileMaxPublishTicks, Stopwatch.GetTimestamp() - publishStarted);
                    firstFrame = false;
                    wasPlaying = playing;
                    clockFrames++;
                    // Once tracing is enabled, it writes one summary line per second. The maxima
                    // are read and reset with Interlocked.Exchange.
                    if (SignalPathTrace.Enabled)
                    {
                        traceDelivered++;
                        if (Stopwatch.GetElapsedTime(traceAt).TotalSeconds >= 1)
                        {
                            SignalPathTrace.Write("file", $"id={Descriptor.DeviceId} frames={traceDelivered} queue={FileQueuedFrames}/{FileQueueCapacity} underruns={FileUnderruns} decodeMaxMs={SignalPathTrace.Milliseconds(Interlocked.Exchange(ref FileMaxDecodeTicks, 0)):F2} publishMaxMs={SignalPathTrace.Milliseconds(Interlocked.Exchange(ref FileMaxPublishTicks, 0)):F2} lateMaxMs={SignalPathTrace.Milliseconds(Interlocked.Exchange(ref FileMaxLatenessTicks, 0)):F2}");
                            traceAt = Stopwatch.GetTimestamp();
                            traceDelivered = 0;
                        }
                    }
                    SetStatus(VideoInputState.Running, $"{(playing ? "Receiving video" : "Paused")} · {FileDecoderMode}: {Volatile.Read(ref fileDecoderDescription)}");
                    ready.TrySetResult(null);
                    // After more than 100 ms behind, the clock is re-based instead of bursting to
                    // catch up. clockFrames = 1 counts the frame just published.
                    if (Stopwatch.GetElapsedTime(clockStarted).TotalSeconds - clockFrames / buffer.FramesPerSecond > .1)
                    { clockStarted = Stopwatch.GetTimestamp(); clockFrames = 1; }
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception ex)
        {
            ready.TrySetResult(ex);
            if (!cancellationToken.IsCancellationRequested)
                SetStatus(VideoInputState.Faulted, ex.Message);
        }
        finally { Volatile.Write(ref activeFileBuffer, null); ready.TrySetResult(new OperationCanceledException("File playback stopped before delivering a frame.")); }
    }

    /// <summary>
    /// fileSequence persists across decode sessions, so frame sequence numbers keep increasing
    /// after seeks.
    /// </summary>
    private long fileSequence;
    private long traceAt, traceDelivered;
    /// <summary>
    /// Kept across decode sessions. Only a new decoder revision resets them.
    /// </summary>
    private bool decoderSelectionComplete, preferSoftware;
    internal long FilePublishedFrames, FileDecoderChanges;
    /// <summary>
    /// Diagnostic counters. Some are added to with plain += on the decode task, and the maxima go
    /// through RecordMaximum.
    /// </summary>
    internal long FileUnderruns, FileMaxDecodeTicks, FileMaxPublishTicks, FileMaxLatenessTicks, FileGrabTicks, FileRetrieveTicks;
    internal long FileVideoTicks, FileAudioTicks, FileConvertTicks, FileDecoded;
    internal int FileQueuedFrames, FileQueueCapacity;
    /// <summary>
    /// Opens with the FFmpeg backend, requesting hardware acceleration or not. The thread count is
    /// the configured value, or otherwise the smaller of 8 and the core count, clamped to between 1
    /// and the core count. On 16 cores without an override that gives 8; on 4 cores, 4. If this
    /// open fails, it falls back to OpenLocation without audio.
    /// </summary>
    private VideoCapture OpenFileCapture(string path, bool hardware)
    {
        var capture = new VideoCapture(path, VideoCaptureAPIs.FFMPEG, [CapPropHwAcceleration, hardware ? 1 : 0, CapPropThreads, Math.Clamp(fileDecodeOptions.Threads ?? Math.Min(8, Environment.ProcessorCount), 1, Environment.ProcessorCount)]);
        if (capture.IsOpened())
            return capture;
        capture.Dispose();
        return OpenLocation(path, false);
    }
    /// <summary>
    /// Opens a second capture with the other decoder type and positions it at the next frame index.
    /// On failure or a rejected seek, it disposes that capture and returns null, and the current
    /// decoder stays.
    /// </summary>
    private VideoCapture? TryOpenReplacement(long index, bool hardware)
    {
        VideoCapture? replacement = null;
        try
        {
            replacement = OpenFileCapture(location!, hardware);
            if (replacement.IsOpened() && replacement.Set(VideoCaptureProperties.PosFrames, index))
                return replacement;
        }
        catch (Exception ex)
        {
            SignalPathTrace.Write("file-decoder-change", $"Optional decoder trial unavailable: {ex.GetType().Name}");
        }
        replacement?.Dispose();
        return null;
    }

    /// <summary>
    /// Compares the codec FourCC with a fixed list of names. DecodeFile uses it only when the
    /// format probe gives no answer.
    /// </summary>
    internal static bool CanDecodeOpaqueInProcess(int codec) =>
        new[] { "avc1", "h264", "H264", "hvc1", "hev1", "hevc", "HEVC", "MJPG", "mp4v" }.Any(name => codec == VideoWriter.FourCC(name));

    /// <summary>
    /// Resets the automatic decoder state when the mode revision changed, then opens the capture,
    /// requesting hardware unless the mode is Software or software has been preferred. It converts
    /// the start position to a frame index and probes the format. Files with alpha or more than 8
    /// bits go through the FFmpeg pipe reader, and others are decoded in process. The loop decodes,
    /// handles the end, converts, creates the buffer from the first frame, collects audio, writes
    /// to the buffer and may swap decoders.
    /// </summary>
    private async Task DecodeFile(FileDecodeSession session, TimeSpan position, CancellationToken cancellationToken)
    {
        int revision = Volatile.Read(ref fileDecoderRevision);
        if (revision != appliedDecoderRevision)
        {
            preferSoftware = decoderSelectionComplete = false;
            decoderPolicy = new();
            appliedDecoderRevision = revision;
        }
        FileVideoDecoderMode mode = FileDecoderMode;
        bool? hardware = mode == FileVideoDecoderMode.Auto ? null : mode == FileVideoDecoderMode.Hardware;
        using var captureOwner = new FileCaptureOwner(OpenFileCapture(location!, hardware != false && !preferSoftware));
        VideoCapture capture = captureOwner.Capture;
        if (!capture.IsOpened()) throw new InvalidOperationException("The video file could not be opened.");
        double fps = capture.Get(VideoCaptureProperties.Fps);
        // Frame timing depends on fps, so a missing or invalid rate aborts the session.
        if (!double.IsFinite(fps) || fps <= 0) throw new NotSupportedException("The file does not report a valid frame rate.");
        Volatile.Write(ref FileFramesPerSecond, fps);
        double frames = capture.Get(VideoCaptureProperties.FrameCount);
        long total = double.IsFinite(frames) && frames > 0 ? (long)frames : 0;
        // Position 12.5 s at 24 fps gives frame 300, clamped to total − 1. With an unknown frame
        // count the total is 0, so the upper bound is 0 and every start is at frame 0.
        long target = (long)Math.Clamp(position.TotalSeconds * fps, 0, Math.Max(0, total - 1));
        int codec = (int)capture.Get(VideoCaptureProperties.FourCC);
        SignalPathTrace.Write("file-decoder", $"codec={codec:X8} acceleration={capture.Get(VideoCaptureProperties.HwAcceleration)} threads={capture.Get(CapPropThreads)}");
        string? executable = FfmpegRuntime.FindExecutable();
        FileVideoFormatInfo? format = await FileVideoFormatProbe.TryProbeAsync(location!, executable, cancellationToken).ConfigureAwait(false);
        // A probe result decides directly: no alpha and at most 8 bits stays in process. Without a
        // probe result, the codec list decides.
        bool inProcess = format is not null ? !format.HasAlpha && !(format.BitDepth > 8) : CanDecodeOpaqueInProcess(codec);
        string? ffmpeg = inProcess ? null : executable;
        SignalPathTrace.Write("file-format", $"pixelFormat={format?.PixelFormat ?? "unknown"} depth={format?.BitDepth} alpha={format?.HasAlpha} path={(ffmpeg is null ? "opaque in-process" : "precision/alpha compatible")}");
        // Both native output paths apply only to the external pipe. The YUV path also needs the
        // probe to accept this width.
        bool nativeYuv = ffmpeg is not null && format?.CanDecodeNativeYuv((int)capture.Get(VideoCaptureProperties.FrameWidth)) == true;
        bool nativeRgb = ffmpeg is not null && format is not null && !format.HasAlpha && format.PixelFormat == "gbrp16le";
        int fileWidth = (int)capture.Get(VideoCaptureProperties.FrameWidth), fileHeight = (int)capture.Get(VideoCaptureProperties.FrameHeight);
        double fileAspect = ReadPixelAspectRatio(capture);
        using ExactSizeBytePool? pixelPool = nativeRgb ? new ExactSizeBytePool(checked(fileWidth * fileHeight * 6), 512L * 1024 * 1024) : null;
        // The pipe reader starts at the target frame's time, so only audio needs seeking below.
        await using FfmpegLoopVideoReader? reader = ffmpeg is null ? null : new FfmpegLoopVideoReader(OpenExternalReader, TimeSpan.FromSeconds(target / fps), cancellationToken);
        Volatile.Write(ref fileDecoderDescription, nativeRgb ? "Software (native RGB16)" :
            nativeYuv ? "Software (10-bit YUV)" :
            reader is not null ? "Software (precision/alpha)" : capture.Get(VideoCaptureProperties.HwAcceleration) > 0 ? "Hardware" : "Software");
        Volatile.Write(ref FileExternalDecodeThreads, reader?.DecodeThreads ?? 0);
        int track = SelectedAudioTrack;
        IMediaFileAudioReader? audio = null;
        try
        {
            // If a selected track other than the first cannot open, playback fails. For the first
            // track, a null reader means playback continues silently.
            audio = OpenFileAudio(cancellationToken, track);
            if (track > 0 && audio is null)
                throw new NotSupportedException("The selected audio track could not be decoded.");
            if (target > 0)
            {
                // In-process decoding seeks the capture and the audio together. The pipe reader
                // already starts at the target, so only audio moves.
                if (reader is null) SeekFile(target); else SeekAudio(target);
            }
            using var native = new Mat();
            FilePlaybackBuffer? buffer = null;
            bool skipDuplicate = false;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                long decodeStarted = Stopwatch.GetTimestamp();
                long decodeTraceStarted = PlaybackDiagnostics.Start();
                string decoderName = reader is null ? "OpenCV " + Volatile.Read(ref fileDecoderDescription) : "FFmpeg software pipe";
                var measurement = OperationPerformanceCollector.Shared.IsEnabled
                    ? OperationPerformanceCollector.Shared.Begin(new("File video decode", decoderName, (int)capture.Get(VideoCaptureProperties.FrameWidth), (int)capture.Get(VideoCaptureProperties.FrameHeight), format?.PixelFormat ?? "Unknown", format?.Codec ?? codec.ToString("X8")))
                    : default;
                // The next sequence number is only peeked here. It is committed after a successful
                // decode, so failed reads leave no gaps.
                long sequence = Interlocked.Read(ref fileSequence) + 1;
                VideoFrame? externalFrame = reader is null ? null : await reader.ReadAsync(sequence, TimeSpan.FromSeconds(target / fps)).ConfigureAwait(false);
                try
                {
                    bool decoded;
                    if (reader is not null)
                        decoded = externalFrame is not null;
                    else
                    {
                        long grabStarted = Stopwatch.GetTimestamp();
                        decoded = capture.Grab();
                        FileGrabTicks += Stopwatch.GetTimestamp() - grabStarted;
                        long retrieveStarted = Stopwatch.GetTimestamp();
                        decoded = decoded && capture.Retrieve(native, 0) && !native.Empty();
                        FileRetrieveTicks += Stopwatch.GetTimestamp() - retrieveStarted;
                    }
                    if (!decoded)
                    {
                        // A read failure right after a rewind, or before the last known frame, is
                        // an error. Otherwise it is the end of the file. With 100 frames, a
                        // failure at target 99 rewinds, but a failure at target 50 throws. With an
                        // unknown count, every failure rewinds.
                        if (skipDuplicate || (total > 0 && target < total - 1)) throw new InvalidOperationException("The video file could not decode the next frame.");
                        long rewindStarted = Stopwatch.GetTimestamp();
                        if (reader is not null)
                        {
                            try
                            {
                                await reader.RewindAsync().ConfigureAwait(false);
                                SeekAudio(0);
                            }
                            finally { buffer?.SetLoopPreparation(false); }
                        }
                        else SeekFile(0);
                        SignalPathTrace.Write("file-loop", $"Decoder rewind {Stopwatch.GetElapsedTime(rewindStarted).TotalMilliseconds:F2} ms; queued={buffer?.Count ?? 0}");
                        target = 0;
                        // After a seek or loop the decoder delivers the first frame again; skip only that duplicate.
                        skipDuplicate = true;
                        continue;
                    }
                    PlaybackDiagnostics.Record("decode-frame", decodeTraceStarted, sequence, TimeSpan.FromSeconds(target / fps).Ticks, buffer?.Count ?? 0, 0);
                    measurement.Complete();
                    FileVideoTicks += Stopwatch.GetTimestamp() - decodeStarted;
                    long convertStarted = Stopwatch.GetTimestamp();
                    var convertMeasurement = reader is not null || !OperationPerformanceCollector.Shared.IsEnabled
                        ? default
                        : OperationPerformanceCollector.Shared.Begin(new("File video conversion", "CPU", native.Width, native.Height, native.Type().ToString()));
                    skipDuplicate = false;
                    Interlocked.Increment(ref fileSequence);
                    // The timestamp counts frames since the session's first sequence at fps. The
                    // synchronization time is the file position of this frame.
                    VideoFrame? converted = reader is not null ? null : ConvertOpaqueFileFrame(native, sequence, TimeSpan.FromSeconds(sequence / fps), ReadPixelAspectRatio(capture), fps, TimeSpan.FromSeconds(target / fps), format?.ColorSpace ?? VideoColorSpace.Unknown, format?.Transfer ?? VideoTransferFunction.Unknown);
                    try
                    {
                        convertMeasurement.Complete();
                        if (buffer is null)
                        {
                            // Sizes the buffer from the first frame. Each frame slot holds the
                            // pixel allocation plus one frame's audio, rounded up, times channels
                            // times 8 bytes. For 48 kHz stereo at 25 fps that is 1920 × 2 × 8 =
                            // 30,720 bytes. The pipe reader adds a 16 MiB reserve, plus a
                            // power-of-two YUV scratch size when native YUV is used.
                            long pixelBytes = (externalFrame ?? converted)!.PixelAllocationLength;
                            long audioBytes = audio is null ? 0 : (long)Math.Ceiling(audio.SampleRate / fps) * audio.Channels * 8;
                            long yuvBytes = nativeYuv ? (long)BitOperations.RoundUpToPowerOf2((ulong)externalFrame!.Width * (ulong)externalFrame.Height * 4) : 0;
                            long externalReserve = reader is null ? 0 : 16L * 1024 * 1024 + yuvBytes;
                            buffer = new FilePlaybackBuffer(fps, pixelBytes + audioBytes, TimeSpan.FromSeconds(total / fps), externalReserve);
                            Volatile.Write(ref FileQueueCapacity, buffer.Capacity);
                            Volatile.Write(ref session.Buffer, buffer);
                            Volatile.Write(ref activeFileBuffer, buffer);
                        }
                        FileConvertTicks += Stopwatch.GetTimestamp() - convertStarted;
                        long audioStarted = Stopwatch.GetTimestamp();
                        List<AudioPacket> packets = [];
                        // The end time of the current frame. Target 0 at 25 fps gives 0.04 s, so
                        // audio is taken up to where the next frame begins.
                        TimeSpan presentationTime = TimeSpan.FromSeconds((target + 1) / fps);
                        try
                        {
                            audio?.PublishUntil(presentationTime, packets.Add);
                        }
                        catch (Exception ex) when (MediaFileAudioReader.IsDecoderFailure(ex))
                        {
                            audio!.Dispose();
                            audio = TryReopenFileAudio(location!, presentationTime, cancellationToken, track);
                        }
                        FileAudioTicks += Stopwatch.GetTimestamp() - audioStarted;
                        FileDecoded++;
                        // The buffer gets its own reference. The original external or converted
                        // frame is released in the finally blocks below.
                        VideoFrame immutable = externalFrame?.Acquire() ?? converted!.Acquire();
                        RecordMaximum(ref FileMaxDecodeTicks, Stopwatch.GetTimestamp() - decodeStarted);
                        double decodeSeconds = Stopwatch.GetElapsedTime(decodeStarted).TotalSeconds;
                        var pending = new DecodedFileFrame(immutable, packets, presentationTime);
                        long queueStarted = PlaybackDiagnostics.Start();
                        try
                        {
                            // If the write fails or is cancelled, the buffer never took the frame,
                            // so it is disposed here.
                            try { await buffer.WriteAsync(pending, cancellationToken).ConfigureAwait(false); }
                            catch { pending.Dispose(); throw; }
                        }
                        finally { PlaybackDiagnostics.Record("queue-write", queueStarted, sequence, presentationTime.Ticks, buffer.Count, buffer.Capacity); }
                        target++;
                        // With the pipe reader, preparation for the loop starts within two seconds
                        // of frames from the end. At 24 fps and 1000 frames, that begins once
                        // target reaches 952.
                        if (reader is not null && total > 0 && total - target <= Math.Ceiling(fps * 2))
                        { buffer.SetLoopPreparation(true); reader.PrepareLoop(); }
                        // Automatic decoder switching applies only to in-process decoding in Auto
                        // mode, until the policy finishes. It is evaluated only while hardware is
                        // active, software was preferred, or a comparison is running. A requested
                        // change opens a replacement at the next frame and swaps it into the
                        // owner. If no replacement opens, evaluation ends and the current decoder
                        // stays.
                        if (reader is null && hardware is null && !decoderSelectionComplete &&
                            (capture.Get(VideoCaptureProperties.HwAcceleration) > 0 || preferSoftware || decoderPolicy.IsComparing))
                        {
                            FileDecoderChange change = decoderPolicy.Observe(decodeSeconds, fps, buffer.NeedsDecodeHeadroom, PlaybackState.IsPlaying && Interlocked.Read(ref FilePublishedFrames) > 0);
                            decoderSelectionComplete = decoderPolicy.Complete;
                            if (change != FileDecoderChange.None)
                            {
                                bool useHardware = change == FileDecoderChange.Hardware;
                                if (TryOpenReplacement(target, useHardware) is { } replacement)
                                {
                                    capture.Dispose();
                                    captureOwner.Capture = capture = replacement;
                                    preferSoftware = !useHardware;
                                    decoderSelectionComplete = decoderPolicy.Complete;
                                    Volatile.Write(ref fileDecoderDescription, capture.Get(VideoCaptureProperties.HwAcceleration) > 0 ? "Hardware" : "Software");
                                    Interlocked.Increment(ref FileDecoderChanges);
                                    SignalPathTrace.Write("file-decoder-change", $"nextFrame={target} requested={(useHardware ? "hardware" : "software")} acceleration={capture.Get(VideoCaptureProperties.HwAcceleration)}");
                                }
                                else decoderSelectionComplete = true;
                            }
                        }
                    }
                    finally { converted?.Dispose(); }
                }
                finally { externalFrame?.Dispose(); }
            }
        }
        finally { audio?.Dispose(); }

        // Factory the loop reader calls to start the external decoder at a given time. The output
        // is planar RGB16 for native RGB, V210 for native YUV, 16-bit BGRA for 9–16-bit sources,
        // and 8-bit BGRA otherwise. Alpha is treated as straight unless the probe reports none.
        // VP8 and VP9 files with alpha are forced onto the libvpx decoders.
        FfmpegFileVideoReader OpenExternalReader(TimeSpan start, CancellationToken token) => new(
            ffmpeg!, location!, fileWidth, fileHeight, fps, fileAspect, start, token,
            nativeRgb ? VideoPixelFormat.Gbrp16 : nativeYuv ? VideoPixelFormat.V210 : format?.BitDepth is > 8 and <= 16 ? VideoPixelFormat.Bgra16 : VideoPixelFormat.Bgra8,
            format?.HasAlpha == false ? VideoAlphaMode.Opaque : VideoAlphaMode.Straight,
            nativeYuv ? format!.YuvColorSpace : format?.ColorSpace ?? VideoColorSpace.Unknown,
            format?.Transfer ?? VideoTransferFunction.Unknown,
            format?.HasAlpha == true ? format.Codec == "vp9" ? "libvpx-vp9" : format.Codec == "vp8" ? "libvpx" : null : null,
            nativeYuv | nativeRgb ? format!.CodeRange : VideoCodeRange.Unknown,
            fileDecodeOptions.Threads ?? FfmpegFileVideoReader.DecodeThreadsFor(format),
            FfmpegFileVideoReader.NormalizationWorkersFor(format),
            pixelPool);

        // Converts the frame index to time at fps. On a decoder failure it replaces the reader
        // through TryReopenFileAudio, which can leave audio null.
        void SeekAudio(long frameIndex)
        {
            try { audio?.Seek(TimeSpan.FromSeconds(frameIndex / fps)); }
            catch (Exception ex) when (MediaFileAudioReader.IsDecoderFailure(ex))
            {
                audio!.Dispose();
                audio = TryReopenFileAudio(location!, TimeSpan.FromSeconds(frameIndex / fps), cancellationToken, track);
            }
        }

        // A rejected capture seek throws. Audio is moved only after the video seek succeeds.
        void SeekFile(long frameIndex)
        {
            if (!capture.Set(VideoCaptureProperties.PosFrames, frameIndex))
                throw new InvalidOperationException("The video file could not seek to the requested position.");
            SeekAudio(frameIndex);
        }
    }
}

/*
 * Captures video, audio and ancillary data from one DeckLink input through the SDK's COM
 * interfaces and publishes them through the monitor's input-source interfaces. Open finds the
 * device by a stable id. StartAsync selects the input connection, enables video in a preferred
 * pixel format and audio at the widest channel count the device accepts, then starts the streams;
 * StopAsync reverses those steps and collects any failures. Format-change notifications and
 * sustained loss of signal record a target mode and format and bump a version counter, and a
 * single background thread re-enables video under the same lock that start and stop use. Per-frame
 * helpers copy timecodes, ancillary packets and signal metadata out of SDK objects and release
 * each native interface before returning.
 */
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using BroadcastMonitor.Core;
using DeckLinkAPI;

namespace BroadcastMonitor.DeckLink;

internal sealed partial class DeckLinkInputSource :
    IVideoInputSource, IAsyncDisposable, IAudioInputSource, IDeckLinkInputCallback, IVideoInputConfiguration
{
    /// <summary>
    /// Blackmagic exposes every decoded packet in every supported ancillary
    /// data space. The number is bounded so a damaged SDI signal cannot turn
    /// one frame into unbounded native-memory enumeration.
    /// </summary>
    private const int MaxAncillaryPacketsPerFrame = 256;
    /// <summary>
    /// Packets whose reported size exceeds 65,536 bytes are skipped rather than copied, which also
    /// keeps the checked int cast in ReadAncillaryPackets well within range.
    /// </summary>
    private const uint MaxAncillaryPacketBytes = 64 * 1024;

    /// <summary>
    /// Kept for profile attributes and configuration, and released once in DisposeAsync; Open hands
    /// ownership of the matched device to this instance.
    /// </summary>
    private readonly IDeckLink device;
    private readonly IDeckLinkInput input;
    /// <summary>
    /// Serializes StartAsync, StopAsync, RestartForMode and the dispose flag; the SDK callback
    /// paths read running and the Volatile fields without taking it.
    /// </summary>
    private readonly Lock sync = new();
    /// <summary>
    /// Restarted each time capture starts successfully.
    /// </summary>
    private readonly Stopwatch clock = new();
    /// <summary>
    /// Connection value that was in effect before ApplyInputConnection changed it; null means there
    /// is nothing to restore.
    /// </summary>
    private long? previousConnection;
    private bool running;
    private int audioChannels;
    private bool disposed;
    private long sequence;
    /// <summary>
    /// Stopwatch timestamp compared against a six-second window by HasRecentCallbacks.
    /// </summary>
    private long lastCallback;
    /// <summary>
    /// Target of the most recent queued restart. It is written before restartVersion is
    /// incremented, so a worker that sees a new version reads a target at least that new.
    /// </summary>
    private long requestedMode;
    /// <summary>
    /// Mode and pixel format actually enabled, stored as longs so callback and worker threads can
    /// use Volatile and Interlocked on them; no-signal recovery re-enables exactly these.
    /// </summary>
    private long activeMode;
    private double activeFramesPerSecond;
    private long requestedPixelFormat = (long)_BMDPixelFormat.bmdFormat10BitYUV;
    private long activePixelFormat = (long)_BMDPixelFormat.bmdFormat10BitYUV;
    /// <summary>
    /// Incremented once per queued restart, while handledRestartVersion records the last version
    /// the worker finished. A mismatch after the worker exits means a request arrived too late for
    /// its loop, and another worker is started.
    /// </summary>
    private long restartVersion;
    private long handledRestartVersion;
    /// <summary>
    /// 1 while a restart worker thread exists; CompareExchange keeps it to one thread, and
    /// ApplySettingsAsync polls it before switching settings.
    /// </summary>
    private int restartWorkerRunning;
    /// <summary>
    /// Set by recovery requests and cleared only when the worker picks up a restart, so a later
    /// format notification cannot cancel a pending recovery.
    /// </summary>
    private int recoveryRequested;
    /// <summary>
    /// Timestamp at which no signal was first observed; 0 means none is in progress. RestartForMode
    /// sets it back to 0 after a successful restart.
    /// </summary>
    private long noSignalSince;
    /// <summary>
    /// Flipped from 0 to 1 by the first ShouldPublishNoSignalFrame call that passes the two-second
    /// threshold.
    /// </summary>
    private int noSignalFramePublished;
    /// <summary>
    /// Set when capture starts and on each recovery attempt; recovery attempts must be at least
    /// three seconds apart from it.
    /// </summary>
    private long lastRecoveryAttempt;
    /// <summary>
    /// Raw flags of the last format notification, shown in the status text after a restart.
    /// </summary>
    private long lastDetectedFlags;
    /// <summary>
    /// Makes ReportFrameDrop fault the status only once per successful start; StartAsync resets it
    /// to 0.
    /// </summary>
    private int frameDropReported;
    /// <summary>
    /// Configuration id used by ApplyInputConnection and RestoreInputConnection to read and write
    /// the selected input connection.
    /// </summary>
    private const _BMDDeckLinkConfigurationID InputConnection =
        (_BMDDeckLinkConfigurationID)1986618222;
    /// <summary>
    /// Starts in "auto" mode with the "default" connection, so ApplyInputConnection leaves the
    /// device's connection alone until other settings are applied.
    /// </summary>
    private DeckLinkCaptureSettings captureSettings = new("auto", 32, 0, "default");
    private string configuredMode => captureSettings.Mode;
    /// <summary>
    /// Profile flags read once in the constructor; null means the attribute interface is absent or
    /// the query failed. Together, hancSupported and hancRequiresFilters decide whether StartAsync
    /// creates a DeckLinkHancCapture.
    /// </summary>
    private readonly bool? vancRequires10Bit;
    private readonly bool? hancSupported;
    private readonly bool? hancRequiresFilters;
    /// <summary>
    /// Created in StartAsync when the profile requires it; RestoreHancCapture disposes it and
    /// clears it on stop or on a failed start.
    /// </summary>
    private DeckLinkHancCapture? hancCapture;
    /// <summary>
    /// Releases COM objects passed into SDK callbacks; it can be injected and defaults to
    /// DeckLinkInputProvider.Release.
    /// </summary>
    private readonly Action<object?> releaseCallbackObject;

    public IReadOnlyList<InputSetting> GetSettings() => captureSettings.Describe(Descriptor);

    /// <summary>
    /// Stops capture, swaps in the new settings and restarts only if capture was running before. If
    /// the restart fails, the previous settings are restored and started again: the original error
    /// is rethrown, or, when the rollback also fails, both errors are wrapped together and the
    /// status is left Faulted.
    /// </summary>
    public async Task ApplySettingsAsync(IReadOnlyDictionary<string, string> settings)
    {
        var next = captureSettings.Apply(settings, Descriptor);
        // Unchanged settings cause no stop or restart at all.
        if (next == captureSettings) return;

        var previous = captureSettings;
        // Read before StopAsync, which clears running.
        var restart = running;
        await StopAsync().ConfigureAwait(false);
        // Let a just-signalled connection worker finish its callback rollback
        // before a newly selected connection is latched for the restart.
        while (Volatile.Read(in restartWorkerRunning) != 0)
            await Task.Delay(10).ConfigureAwait(false);
        // The swap happens only after the stop has completed, so ApplyInputConnection in the
        // following StartAsync latches the newly selected connection.
        captureSettings = next;
        try
        {
            if (restart) await StartAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Reverts to the settings that were working, so the rollback start uses the previous
            // mode, audio format and connection.
            captureSettings = previous;
            try { if (restart) await StartAsync().ConfigureAwait(false); }
            catch (Exception rollbackEx)
            {
                SetStatus(VideoInputState.Faulted, "The previous capture settings could not be restored.");
                throw new AggregateException("Changing and restoring the capture settings failed.", ex, rollbackEx);
            }
            // Rethrows the original start failure once the rollback has succeeded.
            throw;
        }
    }

    /// <summary>
    /// True while the last recorded callback timestamp is less than six seconds old.
    /// </summary>
    internal bool HasRecentCallbacks =>
        Stopwatch.GetElapsedTime(Volatile.Read(in lastCallback)) < TimeSpan.FromSeconds(6);

    /// <summary>
    /// Changed only through SetStatus, which also raises StatusChanged.
    /// </summary>
    public VideoInputStatus Status { get; private set; } = new(VideoInputState.Stopped, "Stopped");

    /// <summary>
    /// The three profile flags are read once here, so starting capture and handling frames do not
    /// query the device for them again.
    /// </summary>
    internal DeckLinkInputSource(
        VideoInputDescriptor descriptor,
        IDeckLink device,
        IDeckLinkInput input,
        Action<object?>? releaseCallbackObject = null)
    {
        Descriptor = descriptor;
        this.device = device;
        this.input = input;
        // A null argument falls back to the provider's release routine.
        this.releaseCallbackObject = releaseCallbackObject ?? DeckLinkInputProvider.Release;
        vancRequires10Bit = ReadAttribute(_BMDDeckLinkAttributeID.BMDDeckLinkVANCRequires10BitYUVVideoFrames);
        hancSupported = ReadAttribute(_BMDDeckLinkAttributeID.BMDDeckLinkSupportsHANCAncillaryData);
        hancRequiresFilters = ReadAttribute(_BMDDeckLinkAttributeID.BMDDeckLinkHANCAncillaryDataRequiresFullLineCapture);
    }
    public VideoInputDescriptor Descriptor { get; }
    public event Action<VideoFrame>? FrameArrived;
    public event Action<AudioPacket>? AudioArrived;
    public event Action<VideoInputStatus>? StatusChanged;

    /// <summary>
    /// Verifies the runtime, then walks the device iterator and returns the first device whose
    /// StableId equals the descriptor's id and that exposes an input interface. Every other device
    /// is released, and the iterator is always released in finally. A COMException from the SDK is
    /// reported as a missing or outdated driver.
    /// </summary>
    public static DeckLinkInputSource Open(VideoInputDescriptor descriptor)
    {
        DeckLinkRuntime.Check().EnsureSupported();
        IDeckLinkIterator? iterator = null;
        try
        {
            iterator = new CDeckLinkIteratorClass();
            // Counts every enumerated device, matching or not, so "index-2" refers to the third
            // device in iteration order.
            var ordinal = 0;
            while (true)
            {
                iterator.Next(out var candidate);
                if (candidate is null) break;
                var match = StableId(candidate, ordinal++) == descriptor.DeviceId;
                // A device with a matching id but no input interface is released and the search
                // continues.
                if (match && candidate is IDeckLinkInput candidateInput)
                    return new(descriptor, candidate, candidateInput);
                DeckLinkInputProvider.Release(candidate);
            }
            throw new InvalidOperationException(
                $"The Blackmagic input ‘{descriptor.DisplayName}’ is no longer available.");
        }
        catch (COMException ex)
        {
            throw new InvalidOperationException(
                "Blackmagic Desktop Video 14.4 or newer is required.", ex);
        }
        finally { DeckLinkInputProvider.Release(iterator); }
    }

    /// <summary>
    /// Uses the persistent id as 16 uppercase hex digits; for example 0x1A2B becomes
    /// "0000000000001A2B". It falls back to the enumeration index when the attribute interface is
    /// missing, the id is 0, or the query throws a COMException.
    /// </summary>
    private static string StableId(IDeckLink candidate, int ordinal)
    {
        try
        {
            if (candidate is IDeckLinkProfileAttributes attributes)
            {
                attributes.GetInt(_BMDDeckLinkAttributeID.BMDDeckLinkPersistentID, out var value);
                if (value != 0)
                    return value.ToString("X16", CultureInfo.InvariantCulture);
            }
        }
        catch (COMException) { }
        return $"index-{ordinal}";
    }

    /// <summary>
    /// Runs on the thread pool under sync and does nothing if capture is already running. Setup
    /// order matters: connection, callback, HANC filters, video, audio, and only then StartStreams.
    /// The active mode, rate and format are published only after the streams have started.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            using var scope = sync.EnterScope();
            ObjectDisposedException.ThrowIf(disposed, this);
            if (running) return;
            SetStatus(VideoInputState.Starting, "Starting capture…");
            // In "auto" mode PreferredMode picks the mode; otherwise the configured id must exist
            // in the descriptor, or First throws before any device state is changed.
            var mode = configuredMode == "auto"
                ? PreferredMode(Descriptor.Modes)
                : Descriptor.Modes.First(mode => mode.Id == configuredMode);
            // Mode ids are decimal strings of the SDK display-mode value, parsed back here and
            // formatted the same way in RestartForMode.
            var modeId = (_BMDDisplayMode)long.Parse(mode.Id, CultureInfo.InvariantCulture);
            // Runs before the try block; if it throws, nothing else has been touched and
            // previousConnection is still unset.
            ApplyInputConnection();
            try
            {
                input.SetCallback(this);
                // Filters are created only when the profile reports both HANC support and a need
                // for full-line capture, and at most once while running.
                if (hancSupported == true && hancRequiresFilters == true && hancCapture is null)
                    hancCapture = new(device as IDeckLinkConfiguration);
                // Also reports whether format detection could be enabled, for the status text.
                var format = EnablePreferredFormat(modeId, out var formatDetection);
                EnableAudio();
                input.StartStreams();
                Volatile.Write(ref activeMode, (long)modeId);
                Volatile.Write(ref activeFramesPerSecond, mode.FramesPerSecond);
                Volatile.Write(ref activePixelFormat, (long)format);
                Volatile.Write(ref frameDropReported, 0);
                running = true;
                clock.Restart();
                // Counting from the start means no-signal recovery cannot fire within three
                // seconds of starting.
                Volatile.Write(ref lastRecoveryAttempt, Stopwatch.GetTimestamp());
                // Example status: "Capturing <mode> · 10-bit · format detection on · audio
                // 32-bit/16 ch"; in auto mode without detection the middle part reads "fixed mode,
                // format detection unavailable".
                SetStatus(VideoInputState.Running, $"Capturing {mode.DisplayName} · {(format == _BMDPixelFormat.bmdFormat10BitYUV ? "10-bit" : "8-bit")} · " +
                    (formatDetection ? "format detection on" : configuredMode == "auto" ? "fixed mode, format detection unavailable" : "fixed mode") +
                    (audioChannels > 0
                        ? $" · audio {captureSettings.AudioBits}-bit/{audioChannels} ch"
                        : " · audio unavailable"));
            }
            catch (Exception ex) when (IsDeckLinkFailure(ex) || ex is InvalidOperationException)
            {
                // An InvalidOperationException from EnablePreferredFormat or EnableAudio wraps the
                // SDK error, so the inner exception gives the more useful message and HRESULT.
                var cause = ex is InvalidOperationException && ex.InnerException is not null
                    ? ex.InnerException : ex;
                // Each cleanup call is guarded on its own, so one failing call does not skip the
                // rest.
                try { input.StopStreams(); } catch (Exception cleanupEx) when (IsDeckLinkFailure(cleanupEx)) { }
                try { input.DisableVideoInput(); } catch (Exception cleanupEx) when (IsDeckLinkFailure(cleanupEx)) { }
                try { input.SetCallback(null); } catch (Exception cleanupEx) when (IsDeckLinkFailure(cleanupEx)) { }
                try { input.DisableAudioInput(); } catch (Exception cleanupEx) when (IsDeckLinkFailure(cleanupEx)) { }
                try { RestoreHancCapture(); }
                catch (Exception cleanupEx) when (IsDeckLinkFailure(cleanupEx))
                {
                    BroadcastMonitor.Core.DiagnosticLog.Write(
                        "DeckLink", "Restore HANC capture filters after startup failure",
                        cleanupEx);
                }
                // Reset so CaptureAudio drops any packet that arrives after a failed start.
                audioChannels = 0;
                var detail = $"{cause.Message} (HRESULT 0x{cause.HResult:X8})";
                // Runs last so the device returns to its earlier connection; if that fails too,
                // both errors are combined.
                try { RestoreInputConnection(); }
                catch (Exception restoreEx) when (IsDeckLinkFailure(restoreEx))
                {
                    throw new AggregateException(
                        $"Could not start {Descriptor.DisplayName} or restore its previous input connection.", ex, restoreEx);
                }
                throw new InvalidOperationException(
                    $"Could not start {Descriptor.DisplayName}: {detail}. The device may be in use or its profile may not expose an input.", ex);
            }
        }, cancellationToken);

    /// <summary>
    /// Does nothing for "default". Otherwise it writes the requested connection only when it
    /// differs from the current one, and records the old value for RestoreInputConnection.
    /// </summary>
    private void ApplyInputConnection()
    {
        if (captureSettings.Connection == "default") return;
        if (device is not IDeckLinkConfiguration configuration)
            throw new InvalidOperationException("The device does not expose input connection selection.");
        configuration.GetInt(InputConnection, out var current);
        var requested = captureSettings.ConnectionValue;
        // When the requested connection is already selected, previousConnection stays null, so
        // stopping changes nothing.
        if (requested == current) return;
        configuration.SetInt(InputConnection, requested);
        // Recorded only after SetInt succeeds, so a failed write has nothing to undo.
        previousConnection = current;
    }

    /// <summary>
    /// previousConnection is set only after the device was confirmed as IDeckLinkConfiguration, so
    /// the cast matches that earlier check.
    /// </summary>
    private void RestoreInputConnection()
    {
        if (previousConnection is not { } original) return;
        ((IDeckLinkConfiguration)device).SetInt(InputConnection, original);
        // Cleared only after the write, so if the write throws, the value stays for a later
        // StopAsync to retry.
        previousConnection = default;
    }

    private void RestoreHancCapture()
    {
        // Can be called repeatedly; after the first call hancCapture is null.
        hancCapture?.Dispose();
        hancCapture = null;
    }

    private void EnableAudio()
    {
        // A count of 0 means 0 channels were selected in settings, in which case channel counts
        // 64, 32, 16, 8 and 2 are tried in turn, skipping any above the device maximum; for
        // example, a maximum of 16 tries 16, then 8, then 2. An explicit count is tried alone and
        // throws if it fails, while in automatic mode total failure leaves audioChannels at 0 and
        // the status reports audio unavailable.
        audioChannels = 0;
        // Used as the limit when the device exposes no profile attributes.
        var maxChannels = 16L;
        try
        {
            if (device is IDeckLinkProfileAttributes attributes)
                attributes.GetInt(
                    _BMDDeckLinkAttributeID.BMDDeckLinkMaximumAudioChannels,
                    out maxChannels);
        }
        catch (COMException) { }
        var candidates = captureSettings.AudioChannels == 0
            ? new[] { 64, 32, 16, 8, 2 } : new[] { captureSettings.AudioChannels };
        Exception? audioError = null;
        foreach (var channels in candidates)
        {
            // An explicit count above the device maximum is skipped as well, which leads to the
            // throw below with a null inner exception.
            if (channels > maxChannels) continue;
            try
            {
                input.EnableAudioInput(
                    _BMDAudioSampleRate.bmdAudioSampleRate48kHz,
                    captureSettings.AudioBits == 16
                        ? _BMDAudioSampleType.bmdAudioSampleType16bitInteger
                        : _BMDAudioSampleType.bmdAudioSampleType32bitInteger, (uint)channels);
                // Recorded only on success; CaptureAudio treats 0 as "drop packets".
                audioChannels = channels;
                return;
            }
            catch (Exception ex) when (IsDeckLinkFailure(ex))
            {
                audioError = ex;
            }
        }
        if (captureSettings.AudioChannels != 0)
            throw new InvalidOperationException(
                "The device could not enable the requested audio capture format.", audioError);
    }

    private unsafe void CaptureAudio(IDeckLinkAudioInputPacket? packet)
    {
        // Read once, so a concurrent stop that sets audioChannels to 0 cannot change the count
        // while a packet is being sized.
        var channels = audioChannels;
        if (packet is null || channels == 0) return;
        try
        {
            var frames = packet.GetSampleFrameCount();
            // Packets with no frames, or with more than one second at 48 kHz, are ignored.
            if (frames <= 0 || frames > 48_000) return; // 1 second cap; SDK packets are tiny
            packet.GetBytes(out var bytes);
            if (bytes == nint.Zero) return;
            // Example: 1,600 frames × 16 channels = 25,600 samples; checked turns an overflow into
            // an exception instead of a wrapped span length.
            var count = checked(frames * channels);
            // The sample width chosen must match the sample type that EnableAudio requested; the
            // 32-bit path is built at 48000 Hz, the rate audio is enabled with.
            var audio = captureSettings.AudioBits == 16
                ? DeckLinkCaptureSettings.CopyPcm16(new ReadOnlySpan<short>((void*)bytes, count), channels)
                : AudioPacket.FromPcm32(new ReadOnlySpan<int>((void*)bytes, count), channels, 48000);
            try
            {
                // Asking for a timescale of TimeSpan.TicksPerSecond returns the time directly in
                // TimeSpan ticks. A failure here keeps the audio and only leaves the timestamp
                // unset.
                packet.GetPacketTime(out var time, TimeSpan.TicksPerSecond);
                audio.SynchronizationTimestamp = TimeSpan.FromTicks(time);
            }
            catch (COMException) { }
            AudioArrived?.Invoke(audio);
        }
        catch (COMException) { }
    }

    private static VideoMode PreferredMode(IReadOnlyList<VideoMode> modes)
    {
        // An empty list throws with the same message Enumerable.First would give.
        if (modes is null || modes.Count == 0)
            throw new InvalidOperationException("Sequence contains no elements.");

        VideoMode? preferred = null;
        var preferredRate = double.MinValue;
        // Picks the highest frame rate among 1920×1080 modes at or below 60.1 fps, so 59.94 and 60
        // qualify while 119.88 does not. Among 50, 59.94 and 60, for example, 60 wins; equal rates
        // keep the earlier mode, and if no mode is 1080 the first mode is used.
        for (var index = 0; index < modes.Count; index++)
        {
            var mode = modes[index];
            if (mode.Width != 1920 || mode.Height != 1080 || mode.FramesPerSecond > 60.1) continue;
            if (preferred is null || mode.FramesPerSecond > preferredRate)
            {
                preferred = mode;
                preferredRate = mode.FramesPerSecond;
            }
        }

        return preferred ?? modes[0];
    }

    public Task StopAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            // Even when not running, HANC filters and the input connection are restored, which
            // covers a start that failed or a settings change made while stopped.
            using var scope = sync.EnterScope();
            if (!running)
            {
                try { RestoreHancCapture(); }
                finally { RestoreInputConnection(); }
                return;
            }
            // Cleared first, so callbacks that check running stop reacting before the streams are
            // torn down.
            running = false;
            // Report only after every remaining resource release has been
            // attempted. A single failed call must not skip the callback,
            // video, and connection-selection cleanup paths.
            var errors = new List<Exception>();
            Cleanup(() => input.StopStreams(), ref errors);
            Cleanup(() => input.SetCallback(null), ref errors);
            Cleanup(() => input.DisableVideoInput(), ref errors);
            Cleanup(() => input.DisableAudioInput(), ref errors);
            Cleanup(RestoreHancCapture, ref errors);
            Cleanup(RestoreInputConnection, ref errors);
            // The status becomes Stopped even if some releases failed; the collected errors are
            // thrown afterwards.
            audioChannels = 0;
            SetStatus(VideoInputState.Stopped, "Stopped");
            if (errors.Count != 0)
                throw new AggregateException(
                    $"Could not fully stop '{Descriptor.DisplayName}'; the device may have been disconnected.",
                    errors);
        }, cancellationToken);

    private static void Cleanup(Action cleanup, ref List<Exception> errors)
    {
        // Catches every exception type, unlike the IsDeckLinkFailure filters elsewhere, so
        // teardown always reaches the next step.
        try { cleanup(); }
        catch (Exception ex) { errors.Add(ex); }
    }

    private void ReleaseCallbackObject(object? value)
    {
        // Exceptions are swallowed so the callback that is running always returns to the SDK.
        if (value is null) return;
        try { releaseCallbackObject(value); }
        catch (Exception)
        {
            // A delivered COM callback parameter can become invalid before this
            // managed wrapper finishes unwinding. Release failure must not make
            // DeckLink keep the completed callback pending.
        }
    }

    private static VideoAncillaryData ReadAncillaryData(
        IDeckLinkVideoInputFrame frame, VideoSignalMetadata? signalMetadata = null)
    {
        // Reads eight timecode formats in a fixed order, so the list follows that order rather
        // than arrival order, and formats the frame lacks are simply absent.
        var timecodes = new List<VideoTimecode>();
        ReadTimecode(frame, _BMDTimecodeFormat.bmdTimecodeLTC, VideoTimecodeSource.Ltc, timecodes);
        ReadTimecode(frame, _BMDTimecodeFormat.bmdTimecodeVITC, VideoTimecodeSource.Vitc, timecodes);
        ReadTimecode(frame, _BMDTimecodeFormat.bmdTimecodeVITCField2, VideoTimecodeSource.VitcField2, timecodes);
        ReadTimecode(frame, _BMDTimecodeFormat.bmdTimecodeRP188LTC, VideoTimecodeSource.Rp188Ltc, timecodes);
        ReadTimecode(frame, _BMDTimecodeFormat.bmdTimecodeRP188VITC1, VideoTimecodeSource.Rp188Vitc1, timecodes);
        ReadTimecode(frame, _BMDTimecodeFormat.bmdTimecodeRP188VITC2, VideoTimecodeSource.Rp188Vitc2, timecodes);
        ReadTimecode(frame, _BMDTimecodeFormat.bmdTimecodeRP188HighFrameRate, VideoTimecodeSource.Rp188HighFrameRate, timecodes);
        ReadTimecode(frame, _BMDTimecodeFormat.bmdTimecodeSerial, VideoTimecodeSource.Serial, timecodes);

        var captions = new List<VideoCaptionData>();
        var packets = new List<VideoAncillaryPacket>();
        ReadAncillaryPackets(frame, captions, packets);
        // The signal metadata passed in is copied with an interpretation resolved from this
        // frame's packets, so it reflects the same ancillary data.
        if (signalMetadata is not null)
            signalMetadata = signalMetadata with
            {
                AutomaticInterpretation =
                    VideoSignalInterpreter.Resolve(signalMetadata, packets)
            };
        // When nothing at all was found, the shared Empty instance is returned instead of a new
        // object.
        return timecodes.Count == 0 && captions.Count == 0 && packets.Count == 0 &&
            signalMetadata is null
            ? VideoAncillaryData.Empty
            : new VideoAncillaryData(timecodes, null, captions, packets, signalMetadata);
    }

    private static void ReadTimecode(
        IDeckLinkVideoInputFrame frame,
        _BMDTimecodeFormat format,
        VideoTimecodeSource source,
        List<VideoTimecode> destination)
    {
        // Any SDK failure, including a frame that lacks this format, drops only this one timecode;
        // the timecode object is released in every case.
        IDeckLinkTimecode? timecode = null;
        try
        {
            frame.GetTimecode(format, out timecode);
            if (timecode is null) return;
            timecode.GetComponents(out var hours, out var minutes, out var seconds, out var frames);
            var sourceFlags = timecode.GetFlags();
            // Each SDK flag bit maps to exactly one project flag, and bits without a counterpart
            // are dropped.
            var flags = VideoTimecodeFlags.None;
            if ((sourceFlags & _BMDTimecodeFlags.bmdTimecodeIsDropFrame) != 0)
                flags |= VideoTimecodeFlags.DropFrame;
            if ((sourceFlags & _BMDTimecodeFlags.bmdTimecodeFieldMark) != 0)
                flags |= VideoTimecodeFlags.FieldMark;
            if ((sourceFlags & _BMDTimecodeFlags.bmdTimecodeColorFrame) != 0)
                flags |= VideoTimecodeFlags.ColorFrame;
            if ((sourceFlags & _BMDTimecodeFlags.bmdTimecodeEmbedRecordingTrigger) != 0)
                flags |= VideoTimecodeFlags.RecordingTriggerPresent;
            if ((sourceFlags & _BMDTimecodeFlags.bmdTimecodeRecordingTriggered) != 0)
                flags |= VideoTimecodeFlags.RecordingTriggered;
            uint? userBits = null;
            // User bits are optional; if reading them fails, the timecode is still added with
            // userBits null.
            try { timecode.GetTimecodeUserBits(out var bits); userBits = bits; }
            catch (Exception ex) when (IsDeckLinkFailure(ex)) { }
            destination.Add(new VideoTimecode(source, hours, minutes, seconds, frames, flags, userBits));
        }
        catch (Exception ex) when (IsDeckLinkFailure(ex))
        {
            // Absence of a timecode source on a per-frame interface is normal.
        }
        finally { DeckLinkInputProvider.Release(timecode); }
    }

    /// <summary>
    /// Copies the SDK-owned packet bytes immediately. The packet interfaces
    /// must not be retained after frame-completion returns.
    /// </summary>
    private static void ReadAncillaryPackets(
        IDeckLinkVideoInputFrame frame,
        List<VideoCaptionData> captions,
        List<VideoAncillaryPacket> destination)
    {
        // Frames without the packet-list interface produce no packets.
        if (frame is not IDeckLinkVideoFrameAncillaryPackets nativePackets) return;
        IDeckLinkAncillaryPacketIterator? iterator = null;
        try
        {
            nativePackets.GetPacketIterator(out iterator);
            // Every loop pass counts toward the 256 limit, including packets skipped by continue
            // or by a caught failure, because the for-loop increment still runs.
            for (var copied = 0; copied < MaxAncillaryPacketsPerFrame && iterator is not null; copied++)
            {
                IDeckLinkAncillaryPacket? packet = null;
                try
                {
                    iterator.Next(out packet);
                    if (packet is null) break;
                    packet.GetBytes(_BMDAncillaryPacketFormat.bmdAncillaryPacketFormatUInt8, out var value, out var size);
                    // Null, empty or oversized packets are skipped without stopping the iteration.
                    if (value == nint.Zero || size == 0 || size > MaxAncillaryPacketBytes) continue;
                    // The bytes are copied into managed memory before the packet is released in
                    // finally.
                    var buffer = new byte[checked((int)size)];
                    Marshal.Copy(value, buffer, 0, buffer.Length);
                    var did = packet.GetDID();
                    var sdid = packet.GetSDID();
                    var classification = ClassifyAncillaryPacket(did, sdid);
                    var kind = classification.Kind;
                    var description = classification.Description;
                    var caption = classification.CaptionFormat;
                    VideoAncillaryDataSpace dataSpace;
                    switch (packet.GetDataSpace())
                    {
                        case _BMDAncillaryDataSpace.bmdAncillaryDataSpaceVANC: dataSpace = VideoAncillaryDataSpace.VerticalAncillary; break;
                        case _BMDAncillaryDataSpace.bmdAncillaryDataSpaceHANC: dataSpace = VideoAncillaryDataSpace.HorizontalAncillary; break;
                        default: dataSpace = VideoAncillaryDataSpace.Unknown; break;
                    }
                    // The checked cast throws OverflowException, which is not caught by the
                    // IsDeckLinkFailure filter below.
                    destination.Add(new VideoAncillaryPacket(kind, buffer, description, did, sdid,
                        checked((int)packet.GetLineNumber()), packet.GetDataStreamIndex(), dataSpace));
                    // Caption packets are added to both lists, sharing the same byte array.
                    if (caption is not null)
                        captions.Add(new VideoCaptionData(caption.Value, buffer));
                }
                catch (Exception ex) when (IsDeckLinkFailure(ex))
                {
                    // A damaged private packet must not discard captions or timecodes
                    // that were carried in other packets of the same frame.
                }
                finally { DeckLinkInputProvider.Release(packet); }
            }
        }
        catch (Exception ex) when (IsDeckLinkFailure(ex))
        {
            // Packet iteration is optional per device/profile/frame type.
        }
        finally { DeckLinkInputProvider.Release(iterator); }
    }

    private static (VideoAncillaryPacketKind Kind, string Description, VideoCaptionFormat? CaptionFormat)
        ClassifyAncillaryPacket(byte did, byte sdid) => did switch
    {
        0x51 when sdid == 0x52 => (VideoAncillaryPacketKind.VendorSpecific,
            "Blackmagic Embedded Tally Control", null),
        0x51 when sdid == 0x53 => (VideoAncillaryPacketKind.CameraMetadata,
            "Blackmagic SDI Camera Control", null),
        0x60 when sdid == 0x60 => (VideoAncillaryPacketKind.Timecode,
            "SMPTE ST 12-2 ATC", null),
        0x60 when sdid == 0x61 => (VideoAncillaryPacketKind.Timecode,
            "SMPTE ST 12-3 high-frame-rate timecode", null),
        0x61 when sdid == 0x01 => (VideoAncillaryPacketKind.Caption,
            "SMPTE ST 334-2 CDP", VideoCaptionFormat.CaptionDistributionPacket),
        0x61 when sdid == 0x02 => (VideoAncillaryPacketKind.Caption,
            "SMPTE ST 334-1 CEA-608", VideoCaptionFormat.Cea608),
        0x41 when sdid == 0x01 => (VideoAncillaryPacketKind.PayloadIdentifier,
            "SMPTE ST 352", null),
        0x41 when sdid == 0x05 => (VideoAncillaryPacketKind.ActiveFormatDescription,
            "SMPTE ST 2016-3 AFD", null),
        0x41 when sdid == 0x06 => (VideoAncillaryPacketKind.BarData,
            "SMPTE ST 2016-3 bar data", null),
        0x41 when sdid == 0x07 => (VideoAncillaryPacketKind.Scte104,
            "SCTE 104", null),
        0x44 when sdid == 0x04 => (VideoAncillaryPacketKind.KlvMetadata,
            "SMPTE ST 336 KLV", null),
        0x44 when sdid == 0x14 => (VideoAncillaryPacketKind.KlvMetadata,
            "SMPTE ST 336 KLV", null),
        0x45 when sdid is >= 0x01 and <= 0x09 => (VideoAncillaryPacketKind.AudioMetadata,
            "SMPTE ST 2020", null),
        _ => (VideoAncillaryPacketKind.Unknown, "SMPTE ST 291-1", null)
    };

    public void VideoInputFormatChanged(
        _BMDVideoInputFormatChangedEvents notificationEvents,
        IDeckLinkDisplayMode newDisplayMode,
        _BMDDetectedVideoInputFormatFlags detectedSignalFlags)
    {
        try
        {
            // Ignored when capture is stopped or a fixed mode is configured; the display mode is
            // still released in finally.
            if (!Volatile.Read(in running) || configuredMode != "auto") return;
            var mode = newDisplayMode.GetDisplayMode();
            Volatile.Write(ref lastDetectedFlags, (long)detectedSignalFlags);
            var format = DetectedPixelFormat(detectedSignalFlags);
            // Only records the target and wakes the worker, so the streams are reconfigured off
            // the SDK's notification thread.
            QueueRestart(mode, format, recovery: false);
        }
        catch (Exception ex)
        {
            SetStatus(VideoInputState.Faulted, $"Input format detection failed: {ex.Message} (HRESULT 0x{ex.HResult:X8})");
        }
        finally { ReleaseCallbackObject(newDisplayMode); }
    }

    private static _BMDPixelFormat DetectedPixelFormat(_BMDDetectedVideoInputFormatFlags flags)
    {
        // RGB picks 12-bit little-endian, 8-bit BGRA or 10-bit RGB according to the depth flags;
        // YCbCr picks 8-bit or else 10-bit. Example: RGB444 with 12BitDepth gives
        // bmdFormat12BitRGBLE, while 12-bit YCbCr falls back to 10-bit YUV.
        var rgb = (flags & _BMDDetectedVideoInputFormatFlags.bmdDetectedVideoInputRGB444) != 0;
        var eight = (flags & _BMDDetectedVideoInputFormatFlags.bmdDetectedVideoInput8BitDepth) != 0;
        var twelve = (flags & _BMDDetectedVideoInputFormatFlags.bmdDetectedVideoInput12BitDepth) != 0;
        if (rgb)
            return twelve ? _BMDPixelFormat.bmdFormat12BitRGBLE
                : eight ? _BMDPixelFormat.bmdFormat8BitBGRA
                : _BMDPixelFormat.bmdFormat10BitRGB;
        return eight ? _BMDPixelFormat.bmdFormat8BitYUV : _BMDPixelFormat.bmdFormat10BitYUV;
    }

    private void RecoverFromSustainedNoSignal()
    {
        // The first call only stamps the start of the outage. A restart is queued after at least
        // two seconds without signal and at least three seconds since the last attempt or start.
        // Example: start at T, loss stamped at T+1, queued at T+3, and the next attempt is no
        // earlier than T+6.
        var now = Stopwatch.GetTimestamp();
        var since = Volatile.Read(in noSignalSince);
        if (since == 0) { Interlocked.CompareExchange(ref noSignalSince, now, 0); return; }
        if (now - since < Stopwatch.Frequency * 2L) return;
        var lastAttempt = Volatile.Read(in lastRecoveryAttempt);
        // The CompareExchange lets only one concurrent caller claim this attempt.
        if (now - lastAttempt < Stopwatch.Frequency * 3L ||
            Interlocked.CompareExchange(ref lastRecoveryAttempt, now, lastAttempt) != lastAttempt)
            return;
        // Recovery re-enables what is currently active, without changing mode or format.
        var mode = (_BMDDisplayMode)Volatile.Read(in activeMode);
        var format = (_BMDPixelFormat)Volatile.Read(in activePixelFormat);
        QueueRestart(mode, format, recovery: true);
    }

    private bool ShouldPublishNoSignalFrame()
    {
        var now = Stopwatch.GetTimestamp();
        var since = Volatile.Read(in noSignalSince);
        if (since == 0)
        {
            // If another thread stamped the timestamp first, its value is used, so all callers
            // measure from the same instant.
            since = Interlocked.CompareExchange(ref noSignalSince, now, 0);
            if (since == 0) since = now;
        }
        // Returns true only to the single caller that flips the flag from 0 to 1 once two seconds
        // have passed.
        return now - since >= Stopwatch.Frequency * 2L &&
            Interlocked.Exchange(ref noSignalFramePublished, 1) == 0;
    }

    private void QueueRestart(_BMDDisplayMode mode, _BMDPixelFormat pixelFormat, bool recovery)
    {
        Volatile.Write(ref requestedMode, (long)mode);
        Volatile.Write(ref requestedPixelFormat, (long)pixelFormat);
        // Recovery is deliberately sticky until the dedicated worker has
        // reconfigured the input. A later genuine format notification may
        // replace the target format but must not clear the pending recovery.
        if (recovery) Volatile.Write(ref recoveryRequested, 1);
        // The increment comes after the target writes, so the worker never sees a new version with
        // a stale target.
        Interlocked.Increment(ref restartVersion);
        StartRestartWorker();
    }

    /// <summary>
    /// Publishes the requested configuration, then performs the paired
    /// PauseStreams/Enable/FlushStreams/StartStreams work on a dedicated
    /// worker instead of on the format-notification thread.
    /// </summary>
    private void StartRestartWorker()
    {
        // Only the caller that changes the flag from 0 to 1 creates a thread; the others rely on
        // the running worker's version loop.
        if (Interlocked.CompareExchange(ref restartWorkerRunning, 1, 0) != 0) return;
        var worker = new Thread(RestartWorker) { IsBackground = true, Name = $"DeckLink format restart ({Descriptor.DisplayName})" };
        // An MTA thread lets the SDK's COM objects be called here without marshalling to another
        // apartment. Apartments exist only on Windows.
        if (OperatingSystem.IsWindows()) worker.SetApartmentState(ApartmentState.MTA);
        worker.Start();
    }

    private void RestartWorker()
    {
        try
        {
            // Requests that arrive during a restart coalesce: if versions 2 and 3 both arrive
            // while version 1 is handled, the next pass reads only the latest target. The loop
            // ends when no increment happened during the pass.
            long version;
            do
            {
                version = Volatile.Read(in restartVersion);
                var mode = (_BMDDisplayMode)Volatile.Read(in requestedMode);
                var requestedFormat = (_BMDPixelFormat)Volatile.Read(in requestedPixelFormat);
                // Read and cleared per pass, so a recovery request made during a pass carries into
                // the next one.
                var recovery = Interlocked.Exchange(ref recoveryRequested, 0) != 0;
                try { RestartForMode(mode, requestedFormat, recovery); }
                catch (Exception ex)
                {
                    SetStatus(VideoInputState.Faulted, $"Capture restart failed: {ex.Message} (HRESULT 0x{ex.HResult:X8})");
                }
                Volatile.Write(ref handledRestartVersion, version);
            }
            while (version != Volatile.Read(in restartVersion));
        }
        finally
        {
            // The flag is cleared before the final version check, so a request that saw the flag
            // still set and skipped starting a worker is picked up here.
            Volatile.Write(ref restartWorkerRunning, 0);
            if (Volatile.Read(in handledRestartVersion) != Volatile.Read(in restartVersion))
                StartRestartWorker();
        }
    }

    private void RestartForMode(
        _BMDDisplayMode mode,
        _BMDPixelFormat requestedFormat,
        bool recovery)
    {
        // Takes sync so it cannot overlap start or stop, and returns if capture stopped after the
        // restart was queued.
        using var scope = sync.EnterScope();
        if (!running) return;
        try
        {
            // Streams are paused before video is re-enabled and flushed afterwards, so frames
            // buffered in the old format are discarded before streaming resumes.
            input.PauseStreams();
            var format = EnableDetectedFormat(mode, requestedFormat);
            input.FlushStreams();
            // The frame rate is found by matching the mode's decimal id in the descriptor, and is
            // 0 when the mode is not listed.
            Volatile.Write(ref activeFramesPerSecond, Descriptor.Modes.FirstOrDefault(candidate => candidate.Id == ((long)mode).ToString(CultureInfo.InvariantCulture))?.FramesPerSecond ?? 0);
            input.StartStreams();
            Volatile.Write(ref activeMode, (long)mode);
            Volatile.Write(ref activePixelFormat, (long)format);
            // Clearing this restarts the no-signal timing, so recovery needs another full two
            // seconds without signal.
            Volatile.Write(ref noSignalSince, 0);
            SetStatus(VideoInputState.Running,
                $"{(recovery ? "Signal recovery" : "Input format changed")}; capture restarted · {format} · detected 0x{Volatile.Read(in lastDetectedFlags):X}");
        }
        catch (Exception ex) when (IsDeckLinkFailure(ex) || ex is InvalidOperationException)
        {
            SetStatus(VideoInputState.Faulted, $"Capture restart failed: {ex.Message} (HRESULT 0x{ex.HResult:X8})");
        }
    }

    private _BMDPixelFormat EnableDetectedFormat(
        _BMDDisplayMode mode,
        _BMDPixelFormat requestedFormat)
    {
        // Tries the requested format first, then fallbacks from the same family (RGB or YCbCr)
        // before the other family. A duplicated entry is skipped by the seen set; for example, a
        // 10-bit RGB request tries 10-bit RGB once, then BGRA, 10-bit YUV and 8-bit YUV.
        var candidates = requestedFormat switch
        {
            _BMDPixelFormat.bmdFormat12BitRGBLE or _BMDPixelFormat.bmdFormat10BitRGB => new[]
            {
                requestedFormat, _BMDPixelFormat.bmdFormat10BitRGB,
                _BMDPixelFormat.bmdFormat8BitBGRA, _BMDPixelFormat.bmdFormat10BitYUV,
                _BMDPixelFormat.bmdFormat8BitYUV
            },
            _BMDPixelFormat.bmdFormat8BitBGRA => new[]
            {
                requestedFormat, _BMDPixelFormat.bmdFormat10BitRGB,
                _BMDPixelFormat.bmdFormat10BitYUV, _BMDPixelFormat.bmdFormat8BitYUV
            },
            _ => new[]
            {
                requestedFormat, _BMDPixelFormat.bmdFormat10BitYUV,
                _BMDPixelFormat.bmdFormat8BitYUV, _BMDPixelFormat.bmdFormat10BitRGB,
                _BMDPixelFormat.bmdFormat8BitBGRA
            }
        };
        Exception? last = null;
        var seen = new HashSet<_BMDPixelFormat>();
        foreach (var format in candidates)
        {
            if (!seen.Add(format)) continue;
            try
            {
                // Format detection stays on only in "auto" mode, matching the mode chosen at
                // start.
                input.EnableVideoInput(mode, format,
                    configuredMode == "auto"
                        ? _BMDVideoInputFlags.bmdVideoInputEnableFormatDetection
                        : _BMDVideoInputFlags.bmdVideoInputFlagDefault);
                return format;
            }
            catch (Exception ex) when (IsDeckLinkFailure(ex)) { last = ex; }
        }
        throw new InvalidOperationException(
            "The detected input mode and color format are not supported.", last);
    }

    private _BMDPixelFormat EnablePreferredFormat(_BMDDisplayMode mode, out bool formatDetection)
    {
        // Tries 10-bit before 8-bit YCbCr. In "auto" mode each format is tried with format
        // detection first and then without, giving up to four attempts in that order. The out flag
        // tells StartAsync which combination succeeded.
        Exception? last = null;
        _BMDPixelFormat[] candidates =
        [
            _BMDPixelFormat.bmdFormat10BitYUV,
            _BMDPixelFormat.bmdFormat8BitYUV,
        ];
        foreach (var format in candidates)
        foreach (var flags in configuredMode == "auto"
            ? new[] { _BMDVideoInputFlags.bmdVideoInputEnableFormatDetection, _BMDVideoInputFlags.bmdVideoInputFlagDefault }
            : new[] { _BMDVideoInputFlags.bmdVideoInputFlagDefault })
        {
            try
            {
                input.EnableVideoInput(mode, format, flags);
                formatDetection = flags == _BMDVideoInputFlags.bmdVideoInputEnableFormatDetection;
                return format;
            }
            catch (Exception ex) when (IsDeckLinkFailure(ex))
            {
                last = ex;
                // Disables video after a failed attempt so that partial setup does not affect the
                // next attempt.
                try { input.DisableVideoInput(); }
                catch (COMException) { }
            }
        }
        throw new InvalidOperationException(
            "The selected input mode supports neither 10-bit v210 nor 8-bit UYVY capture.", last);
    }

    internal static bool IsDeckLinkFailure(Exception ex) =>
        ex is COMException or ArgumentException or NotImplementedException or
            UnauthorizedAccessException or InvalidCastException;

    private void ReportFrameDrop(string message)
    {
        // Only the first report after a start changes the status.
        if (Interlocked.Exchange(ref frameDropReported, 1) == 0)
            SetStatus(VideoInputState.Faulted, message);
    }

    private void SetStatus(VideoInputState state, string message)
    {
        // A repeated identical state and message is neither stored again nor raised again.
        var current = Status;
        if (current.State == state && current.Message == message) return;
        var status = new VideoInputStatus(state, message);
        Status = status;
        // A snapshot of the delegate, so handlers added or removed during notification do not
        // affect this round.
        var listeners = StatusChanged;
        if (listeners is null) return;
        // One listener must not hide a transition from the others or leave the
        // already-published Status without the corresponding notification.
        foreach (Action<VideoInputStatus> next in listeners.GetInvocationList())
        {
            try { next(status); }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError(
                    $"DeckLink status listener failed: {ex}");
            }
        }
    }
    public async ValueTask DisposeAsync()
    {
        try
        {
            // Stops first; the finally block releases the device even when stopping throws, and
            // only once, after which StartAsync throws ObjectDisposedException.
            await StopAsync().ConfigureAwait(false);
        }
        finally
        {
            using var scope = sync.EnterScope();
            if (!disposed)
            {
                disposed = true;
                DeckLinkInputProvider.Release(device);
            }
        }
    }

    /// <summary>
    /// Reads a device profile flag for this input. Absence is deliberately
    /// non-fatal.
    /// </summary>
    private bool? ReadAttribute(_BMDDeckLinkAttributeID id)
    {
        // Returns null when the attribute interface is missing or the query fails, so callers can
        // tell "unknown" from a reported false.
        try
        {
            if (device is not IDeckLinkProfileAttributes attributes) return null;
            attributes.GetFlag(id, out var value);
            return value != 0;
        }
        catch (Exception ex) when (IsDeckLinkFailure(ex)) { return null; }
    }

    internal static VideoSignalMetadata ReadSignalMetadata(IDeckLinkVideoInputFrame frame)
    {
        // The frame flags decide whether HDR fields are read at all; without the HDR flag, the
        // EOTF and static metadata stay null.
        var flags = frame.GetFlags();
        var metadata = frame as IDeckLinkVideoFrameMetadataExtensions;
        // Both helpers return null when the frame lacks the metadata extension interface or a
        // single query fails, so one missing value does not discard the rest.
        long? Integer(_BMDDeckLinkFrameMetadataID id)
        {
            if (metadata is null) return null;
            try { metadata.GetInt(id, out var value); return value; }
            catch (Exception ex) when (IsDeckLinkFailure(ex)) { return null; }
        }
        double? Float(_BMDDeckLinkFrameMetadataID id)
        {
            if (metadata is null) return null;
            try { metadata.GetFloat(id, out var value); return value; }
            catch (Exception ex) when (IsDeckLinkFailure(ex)) { return null; }
        }
        var hdr = (flags & _BMDFrameFlags.bmdFrameContainsHDRMetadata) != 0;
        var signal = new VideoSignalMetadata
        {
            Width = frame.GetWidth(),
            Height = frame.GetHeight(),
            PixelFormat = frame.GetPixelFormat() switch
            {
                _BMDPixelFormat.bmdFormat10BitYUV => VideoPixelFormat.V210,
                _BMDPixelFormat.bmdFormat8BitYUV => VideoPixelFormat.Uyvy8,
                _BMDPixelFormat.bmdFormat8BitBGRA => VideoPixelFormat.Bgra8,
                _BMDPixelFormat.bmdFormat10BitRGB => VideoPixelFormat.Rgb10,
                _BMDPixelFormat.bmdFormat12BitRGBLE => VideoPixelFormat.Rgb12,
                _ => null
            },
            CapturePixelFormat = frame.GetPixelFormat() switch
            {
                _BMDPixelFormat.bmdFormat10BitYUV => "10-bit YCbCr 4:2:2 (v210)",
                _BMDPixelFormat.bmdFormat8BitYUV => "8-bit YCbCr 4:2:2 (UYVY)",
                _BMDPixelFormat.bmdFormat8BitBGRA => "8-bit RGB (BGRA)",
                _BMDPixelFormat.bmdFormat10BitRGB => "10-bit RGB (r210)",
                _BMDPixelFormat.bmdFormat12BitRGBLE => "12-bit RGB (little endian)",
                _ => $"Unknown capture format (0x{(uint)frame.GetPixelFormat():X8})"
            },
            ColorSpaceCode = Integer(_BMDDeckLinkFrameMetadataID.bmdDeckLinkFrameMetadataColorspace),
            HasHdrMetadata = hdr,
            EotfCode = hdr ? Integer(_BMDDeckLinkFrameMetadataID.bmdDeckLinkFrameMetadataHDRElectroOpticalTransferFunc) : null,
            Hdr = hdr ? new VideoHdrStaticMetadata
            {
                RedX = Float(_BMDDeckLinkFrameMetadataID.bmdDeckLinkFrameMetadataHDRDisplayPrimariesRedX),
                RedY = Float(_BMDDeckLinkFrameMetadataID.bmdDeckLinkFrameMetadataHDRDisplayPrimariesRedY),
                GreenX = Float(_BMDDeckLinkFrameMetadataID.bmdDeckLinkFrameMetadataHDRDisplayPrimariesGreenX),
                GreenY = Float(_BMDDeckLinkFrameMetadataID.bmdDeckLinkFrameMetadataHDRDisplayPrimariesGreenY),
                BlueX = Float(_BMDDeckLinkFrameMetadataID.bmdDeckLinkFrameMetadataHDRDisplayPrimariesBlueX),
                BlueY = Float(_BMDDeckLinkFrameMetadataID.bmdDeckLinkFrameMetadataHDRDisplayPrimariesBlueY),
                WhiteX = Float(_BMDDeckLinkFrameMetadataID.bmdDeckLinkFrameMetadataHDRWhitePointX),
                WhiteY = Float(_BMDDeckLinkFrameMetadataID.bmdDeckLinkFrameMetadataHDRWhitePointY),
                MinMasteringLuminance = Float(_BMDDeckLinkFrameMetadataID.bmdDeckLinkFrameMetadataHDRMinDisplayMasteringLuminance),
                MaxMasteringLuminance = Float(_BMDDeckLinkFrameMetadataID.bmdDeckLinkFrameMetadataHDRMaxDisplayMasteringLuminance),
                MaxCll = Float(_BMDDeckLinkFrameMetadataID.bmdDeckLinkFrameMetadataHDRMaximumContentLightLevel),
                MaxFall = Float(_BMDDeckLinkFrameMetadataID.bmdDeckLinkFrameMetadataHDRMaximumFrameAverageLightLevel)
            } : null
        };
        return signal;
    }
}

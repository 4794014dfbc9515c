/*
 * Keeps a lock-guarded catalogue of user-registered media locations and discovered cameras, and
 * turns them into input descriptors and then live input sources. Register hashes each location
 * into a stable id. DiscoverAsync rebuilds the camera table and lists audio devices, cameras and
 * registrations. CreateAsync looks a descriptor's DeviceId up in that state, so a camera can only
 * be opened after a discovery pass has listed it. Decoder-mode and camera-format choices made by
 * running sources are written back into the shared dictionaries and reported through events.
 */
using BroadcastMonitor.Core;
using System.Security.Cryptography;
using System.Text;

namespace BroadcastMonitor.CommonInputs;

public sealed record MediaInputRegistration(string Id,
    string DisplayName,
    string Location,
    bool ReceiveRtmp = false,
    string RtspTransport = "tcp")
{
    /// <summary>
    /// Kept as an init property outside the positional parameters, so a changed mode is applied
    /// with a with-copy rather than by rebuilding the record.
    /// </summary>
    public FileVideoDecoderMode DecoderMode { get; init; } = FileVideoDecoderMode.Auto;

    public bool IsFile => !Uri.TryCreate(Location, UriKind.Absolute, out var uri) || uri.IsFile;

    public bool IsImage
    {
        get
        {
            if (!IsFile) return false;
            var path = Uri.TryCreate(Location, UriKind.Absolute, out var uri) && uri.IsFile ? uri.LocalPath : Location;
            return Path.GetExtension(path).ToLowerInvariant() is
                ".png" or ".jpg" or ".jpeg" or ".bmp" or ".tif" or ".tiff" or ".webp";
        }
    }

    public bool IsAudioOnly
    {
        get
        {
            if (!IsFile) return false;
            var path = Uri.TryCreate(Location, UriKind.Absolute, out var uri) && uri.IsFile ? uri.LocalPath : Location;
            return Path.GetExtension(path).ToLowerInvariant() is
                ".wav" or ".aac" or ".mp3" or ".m4a" or ".wma" or ".aif" or ".aiff" or ".flac" or ".ogg" or ".opus";
        }
    }
}

/// <summary>
/// A negative Index means the camera has no DirectShow index; the source creation methods then skip
/// DirectShow format probing and pass no identity.
/// </summary>
internal sealed record CameraInputRegistration(int Index,
    string? AudioDeviceId,
    string? Identity,
    string? MediaFoundationLink = null,
    string? PreferenceId = null);

/// <summary>Media and camera input provider.</summary>
public sealed class MediaInputProvider : IVideoInputProvider
{
    /// <summary>
    /// When null, OMT locations are allowed; only a callback that returns false blocks them.
    /// </summary>
    private Func<bool>? omtAllowed;
    private readonly Lock sync = new();
    private readonly Dictionary<string, MediaInputRegistration> registrations = [];
    private readonly Dictionary<string, CameraInputRegistration> cameras = [];
    /// <summary>
    /// Maps a camera preference key (PreferenceId, else Identity) to the format string chosen for
    /// it, and is shared with the callbacks of running camera sources.
    /// </summary>
    private readonly Dictionary<string, string> cameraFormatPreferences = [];
    /// <summary>
    /// Maps "media:" plus a camera's legacy id to its current descriptor id. It is never cleared,
    /// and TryAdd keeps the first mapping seen for each key.
    /// </summary>
    private readonly Dictionary<string, string> legacyCameraIds = [];

    public MediaInputProvider(Func<bool>? omtAllowed = null)
    {
        this.omtAllowed = omtAllowed;
        LoopFilesByDefault = true;
    }

    public event Action<string, string>? CameraFormatChanged;

    public string? ResolveLegacyCameraId(string? inputId)
    {
        if (inputId is null) return null;
        using var __lock = sync.EnterScope();
        // An id with no legacy mapping is returned unchanged.
        return legacyCameraIds.GetValueOrDefault(inputId, inputId);
    }

    public void RestoreCameraFormats(IReadOnlyDictionary<string, string>? preferences)
    {
        using var __lock = sync.EnterScope();
        // Replaces the whole table. Null input just empties it, and entries with a blank key or
        // value are dropped.
        cameraFormatPreferences.Clear();
        foreach (var item in preferences ?? new Dictionary<string, string>())
            if (!string.IsNullOrWhiteSpace(item.Key) && !string.IsNullOrWhiteSpace(item.Value))
                cameraFormatPreferences[item.Key] = item.Value;
    }

    public bool LoopFilesByDefault { get; set; }

    public string? FfmpegExecutable { get; set; }

    public event Action<MediaInputRegistration>? RegistrationChanged;

    public string Id => "media";

    public string DisplayName => "Cameras and media";

    public IReadOnlyList<MediaInputRegistration> Registrations
    {
        get
        {
            using var __lock = sync.EnterScope();
            var items = new List<MediaInputRegistration>();
            // Returns a sorted copy taken under the lock, so callers never enumerate the live
            // dictionary.
            items.AddRange(registrations.Values.OrderBy(x => x.DisplayName));
            return items.AsReadOnly();
        }
    }

    public static void ValidateRtmpReceiveLocation(string location)
    {
        if (!Uri.TryCreate(location, UriKind.Absolute, out var uri) || uri.Scheme != "rtmp")
            throw new ArgumentException("RTMP receiving requires an RTMP URL.");
        FfmpegReceiveInputSource.ValidateLocation(location);
    }

    public MediaInputRegistration Register(string location,
        string? displayName = null,
        bool receiveRtmp = false,
        string rtspTransport = "tcp",
        FileVideoDecoderMode? decoderMode = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(location);
        location = location.Trim();
        // OMT locations are gated by the callback and replaced by the form
        // OmtInputProvider.ValidateLocation returns, which then feeds the id hash.
        if (OmtInputProvider.IsOmt(location))
        {
            if (omtAllowed?.Invoke() == false) throw new InvalidOperationException("OMT support requires Professional edition.");
            location = OmtInputProvider.ValidateLocation(location);
        }
        if (receiveRtmp)
        {
            ValidateRtmpReceiveLocation(location);
            FfmpegReceiveInputSource.ValidateLocation(location);
        }
        if (SrtReceiveOptions.IsSrt(location)) SrtReceiveOptions.Normalize(location);
        if (NetworkStreamOptions.IsRtsp(location)) NetworkStreamOptions.ValidateRtsp(location, rtspTransport);
        // The id is the first 16 hex characters (8 bytes) of the SHA-256 of the trimmed location.
        // Receive mode adds a prefix, and a non-tcp RTSP transport adds a suffix, so the same URL
        // registered for playback, for RTMP receive or over "udp" gets three distinct ids.
        // Re-registering identical input overwrites the same entry.
        var id = "source-" + Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes((receiveRtmp ? "rtmp-receive:" + location : location) +
                (NetworkStreamOptions.IsRtsp(location) && rtspTransport != "tcp" ? "\nrtsp-transport=" + rtspTransport : "")))
        )[..16];
        var name = string.IsNullOrWhiteSpace(displayName) ? SuggestedName(location) : displayName.Trim();
        if (decoderMode is { } requestedDecoderMode && !Enum.IsDefined(requestedDecoderMode))
            throw new ArgumentException("Invalid file decoder mode.");
        MediaInputRegistration registration;
        using (sync.EnterScope())
        {
            // When no mode is given, re-registering keeps the mode the existing entry had learned;
            // new entries start at Auto.
            var resolvedDecoderMode = decoderMode ?? (registrations.TryGetValue(id, out var existing)
                ? existing.DecoderMode : FileVideoDecoderMode.Auto);
            registration = new(id, name, location, receiveRtmp, rtspTransport)
            {
                DecoderMode = resolvedDecoderMode,
            };
            registrations[id] = registration;
        }
        return registration;
    }

    public bool Remove(string id)
    {
        using var __lock = sync.EnterScope();
        return registrations.Remove(id);
    }

    public Task<IReadOnlyList<VideoInputDescriptor>> DiscoverAsync(CancellationToken cancellationToken = default)
    {
        // Device enumeration is blocking, so the whole pass runs on the thread pool. The token
        // only stops a pass that has not started yet, or one that is still looping over cameras.
        return Task.Run<IReadOnlyList<VideoInputDescriptor>>(() =>
        {
            List<VideoInputDescriptor> descriptors = [];
            var discovered = CameraDeviceCatalog.Combine(DirectShowCameraDiscovery.GetDevices(), MediaFoundationCamera.Discover());
            var activeAudio = AudioCaptureDeviceDiscovery.GetActiveDevices();
            descriptors.AddRange(AudioInputs(activeAudio));
            using (sync.EnterScope())
            {
                // The camera table is rebuilt from scratch. Cameras that disappeared can no longer
                // be opened through CreateAsync, while registrations persist.
                cameras.Clear();
                foreach (var camera in discovered)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var audio = AudioCaptureDeviceDiscovery.Match(camera.Name, activeAudio);
                    cameras[camera.DeviceId] = new(camera.Index, audio?.Id, camera.Identity, camera.MediaFoundationLink,
                        camera.DeviceId == camera.LegacyId ? null : camera.DeviceId);
                    var audioName = audio is null ? "" : " · Audio: " + audio.Name;
                    var descriptor = new VideoInputDescriptor(Id, camera.DeviceId,
                        "Camera · " + camera.Name + audioName, [AutomaticMode()])
                    { HasAudio = audio is not null };
                    descriptors.Add(descriptor);
                    if (camera.LegacyId is not null) legacyCameraIds.TryAdd(Id + ":" + camera.LegacyId, descriptor.Id);
                }

                // OMT registrations are hidden from discovery while the callback returns false,
                // but they stay registered.
                descriptors.AddRange(registrations.Values
                    .Where(registration => !OmtInputProvider.IsOmt(registration.Location) ||
                        omtAllowed?.Invoke() != false)
                    .Select((registration) => new VideoInputDescriptor(
                    Id,
                    registration.Id,
                    (OmtInputProvider.IsOmt(registration.Location) ? "OMT" :
                        registration.ReceiveRtmp ? "RTMP receive" :
                        SrtReceiveOptions.IsSrt(registration.Location) ? "SRT" :
                        registration.IsAudioOnly ? "Audio" :
                        registration.IsImage ? "Image" : "Media") + " · " + registration.DisplayName,
                    registration.IsAudioOnly ? [] : [AutomaticMode()])
                {
                    // Audio-only files get no video modes and no video flag, and images get no
                    // audio. Any non-file location, or an RTMP receiver, is marked as a network
                    // source.
                    HasVideo = !registration.IsAudioOnly,
                    HasAudio = !registration.IsImage,
                    IsNetworkSource = registration.ReceiveRtmp || !registration.IsFile,
                }));
            }
            return descriptors;
        }, cancellationToken);
    }

    public Task<IVideoInputSource> CreateAsync(VideoInputDescriptor descriptor,
        CancellationToken cancellationToken = default)
    {
        // Audio device descriptors are built by AudioInputs with an "audio-" prefix and no video,
        // and they bypass the lock and tables entirely.
        if (!descriptor.HasVideo && descriptor.DeviceId.StartsWith("audio-", StringComparison.Ordinal))
            return Task.FromResult<IVideoInputSource>(new AudioDeviceInputSource(descriptor));
        MediaInputRegistration registration;
        using (sync.EnterScope())
        {
            if (cameras.TryGetValue(descriptor.DeviceId, out var camera))
                return CreateCameraAsync(descriptor, camera, cancellationToken);

            // A registration removed after discovery makes creation fail here instead of opening a
            // stale location.
            if (!registrations.TryGetValue(descriptor.DeviceId, out registration!))
                throw new InvalidOperationException($"The media source '{descriptor.DisplayName}' is no longer registered.");
            if (OmtInputProvider.IsOmt(registration.Location))
            {
                if (omtAllowed?.Invoke() == false) throw new InvalidOperationException("OMT support requires Professional edition.");
                return Task.FromResult<IVideoInputSource>(new OmtInputSource(descriptor,
                    OmtInputProvider.ValidateLocation(registration.Location), omtAllowed));
            }
            // RTMP receivers and locations that need an external receiver go through FFmpeg; other
            // images are static, and everything else is decoded by OpenCV. The decoder mode maps
            // Hardware to true, Software to false and Auto to null.
            IVideoInputSource source = registration.ReceiveRtmp || NetworkStreamOptions.UsesExternalReceiver(registration.Location)
                ? new FfmpegReceiveInputSource(descriptor, registration.Location, registration.RtspTransport, FfmpegExecutable)
                : registration.IsImage
                    ? new ImageInputSource(descriptor, registration.Location)
                    : new OpenCvInputSource(descriptor, registration.Location,
                    loopFile: true, letterbox: true, decodeOptions: new(
                        registration.DecoderMode switch { FileVideoDecoderMode.Hardware => true,
                            FileVideoDecoderMode.Software => false, _ => null }),
                    decoderPolicyChanged: mode => UpdateDecoderMode(registration.Id, mode));

            // The OpenCV source is built with looping on, and for files this applies the
            // provider-wide default instead, which the constructor sets to true.
            if (registration.IsFile && source is IVideoPlayback player)
                player.SetLooping(LoopFilesByDefault);
            return Task.FromResult(source);
        }
    }

    private void UpdateDecoderMode(string id, FileVideoDecoderMode mode)
    {
        MediaInputRegistration? changed = null;
        using (sync.EnterScope())
        {
            // A registration removed while its source was running is ignored and raises no event.
            if (!registrations.TryGetValue(id, out var registration)) return;
            registrations[id] = changed = registration with { DecoderMode = mode };
        }
        // The event is raised after the lock is released, so handlers may call back into the
        // provider.
        RegistrationChanged?.Invoke(changed);
    }

    private async Task<IVideoInputSource> CreateCameraAsync(VideoInputDescriptor descriptor,
        CameraInputRegistration camera, CancellationToken cancellationToken)
    {
        // Format probing is skipped for cameras without a DirectShow index or a Media Foundation
        // link, leaving empty lists.
        var formats = camera.Index < 0
            ? []
            : await DirectShowCameraDiscovery.GetFormatsAsync(camera.Index, camera.Identity).ConfigureAwait(false);
        var mfFormats = camera.MediaFoundationLink is null ? [] : await Task.Run(
            () => MediaFoundationCamera.GetFormats(camera.MediaFoundationLink), cancellationToken).ConfigureAwait(false);
        // Cancellation is checked only after both probes finish, just before the source is built.
        cancellationToken.ThrowIfCancellationRequested();
        return CreateCameraSource(descriptor, camera, formats, mfFormats);
    }

    internal OpenCvInputSource CreateCameraSource(VideoInputDescriptor descriptor,
        CameraInputRegistration camera,
        IReadOnlyList<CameraCaptureRequest> formats,
        IReadOnlyList<CameraCaptureRequest>? mfFormats = null)
    {
        // Without any preference key, the source is created with no stored format and no callback
        // to report a chosen format.
        var preferenceId = camera.PreferenceId ?? camera.Identity;
        if (string.IsNullOrWhiteSpace(preferenceId))
            return new OpenCvInputSource(descriptor, camera.Index, camera.AudioDeviceId,
                formats, mediaFoundationLink: camera.MediaFoundationLink, mfFormats: mfFormats);
        string? preferred;
        using (sync.EnterScope())
            if (!cameraFormatPreferences.TryGetValue(preferenceId, out preferred) &&
                camera.Identity is not null)
                cameraFormatPreferences.TryGetValue(camera.Identity, out preferred);
        return new OpenCvInputSource(descriptor, camera.Index, camera.AudioDeviceId, formats, preferred,
            format =>
            {
                // The chosen format is stored under the preference key, never under the Identity
                // fallback, and the event fires outside the lock.
                using (sync.EnterScope()) cameraFormatPreferences[preferenceId] = format;
                CameraFormatChanged?.Invoke(preferenceId, format);
            }, camera.Index < 0 ? null : camera.Identity, camera.MediaFoundationLink, mfFormats);
    }

    internal static IReadOnlyList<VideoInputDescriptor> AudioInputs(
        IReadOnlyList<AudioCaptureDevice> devices)
    {
        List<VideoInputDescriptor> descriptors = [];
        // The "audio-" prefix is the marker CreateAsync uses to route these descriptors to
        // AudioDeviceInputSource.
        descriptors.AddRange(devices.Select(device => new VideoInputDescriptor(
            "media", "audio-" + device.Id, "Audio · " + device.Name, Array.Empty<VideoMode>())
        { HasVideo = false, HasAudio = true }));
        return descriptors.AsReadOnly();
    }

    /// <summary>
    /// All-zero size and rate values in this mode leave format selection to the source.
    /// </summary>
    private static VideoMode AutomaticMode() => new("auto", "Automatic", 0, 0, 0, 0, VideoScanType.Progressive);

    private static string SuggestedName(string location)
    {
        if (Uri.TryCreate(location, UriKind.Absolute, out var uri) && !uri.IsFile)
            return string.IsNullOrWhiteSpace(uri.Host) ? "Network stream" : uri.Host;
        // A path ending in a separator has no file name and falls back to "Media source".
        var name = Path.GetFileName(location);
        return string.IsNullOrWhiteSpace(name) ? "Media source" : name;
    }

}

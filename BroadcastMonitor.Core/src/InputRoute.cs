/*
 * Wraps one video input source for the application side. InputRoute forwards descriptor, status
 * and capability queries straight to the source. It routes configuration, diagnostics and camera
 * commands through optional delegates set at construction, and most of those calls refuse to run
 * after disposal. InputSignalHealth records when frames and audio last arrived and combines that
 * with the source's own status to report buffering or no-signal. InputSignalOverrides holds a
 * user-chosen color space, transfer and range, exposes them as setting entries appended to the
 * route's configuration settings, and parses setting dictionaries back into a new instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace BroadcastMonitor.Core;
/// <summary>
/// The application-facing leg of one input binding. Source adapters remain unaware of the application configuration model.
/// </summary>
public sealed class InputRoute : IAsyncDisposable
{
    /// <summary>
    /// Capability properties below test this adapter by type, so a capability exists only when the
    /// source implements the matching interface.
    /// </summary>
    private IVideoInputSource Source;
    /// <summary>
    /// Stays non-null until DisposeAsync clears it, and the disposal checks use that as their flag.
    /// </summary>
    private Func<ValueTask>? release;

    public InputRoute(SharedFrameSource frames, IVideoInputSource source, Func<ValueTask> release)
    {
        Source = source;
        this.release = release;
        Frames = frames;
    }

    public string DiagnosticId { get; init; }

    internal Func<string, ulong, CancellationToken, Task<IReadOnlyList<CameraControlResult>>>? SyncCameraParameter { get; init; }

    /// <summary>Require a camera video/color parameter on every selected Sony network camera.</summary>
    public Task<IReadOnlyList<CameraControlResult>> SyncCameraParameterAsync(
        string id, ulong value, CancellationToken cancellationToken = default)
    {
        // Throws ObjectDisposedException synchronously once DisposeAsync has cleared release.
        ObjectDisposedException.ThrowIf(release is null, this);
        // With no delegate supplied this completes with an empty result list instead of failing,
        // unlike the configuration methods, which fault with NotSupportedException.
        return SyncCameraParameter?.Invoke(id, value, cancellationToken) ?? Task.FromResult<IReadOnlyList<CameraControlResult>>([]);
    }

    internal Func<WhiteBalanceResult, CancellationToken, Task<IReadOnlyList<CameraControlResult>>>? CopyWhiteBalance { get; init; }
    /// <summary>
    /// Unlike SyncCameraParameterAsync this performs no disposal check, and a missing delegate also
    /// yields an empty list.
    /// </summary>
    public Task<IReadOnlyList<CameraControlResult>> CopyWhiteBalanceToSonyCamerasAsync(WhiteBalanceResult result, CancellationToken token) => CopyWhiteBalance?.Invoke(result, token) ?? Task.FromResult<IReadOnlyList<CameraControlResult>>([]);
    public VideoInputDescriptor Descriptor => Source.Descriptor;
    public ICameraControl? CameraControl => Source as ICameraControl;
    public IReadOnlyList<InputSetting> ConfigurationSettings
    {
        get
        {
            // Starts from the source's own settings, or from an empty list when the source has no
            // configuration interface.
            IReadOnlyList<InputSetting> settings = (Source as IVideoInputConfiguration)?.GetSettings() ?? Array.Empty<InputSetting>();
            // Signal override entries are added only for video inputs whose provider id is not
            // "crop"; a video source with two settings yields five entries.
            if (!InputSignalOverrides.Supports(Descriptor)) return settings;
            return [.. settings, .. Frames.SignalOverrides.Settings()];
        }
    }
    public bool HasPropertyPages => Source is IVideoInputPropertyPages pages && pages.HasPropertyPages;
    /// <summary>
    /// Rebuilds ConfigurationSettings on every read, so the source is queried again each time.
    /// </summary>
    public bool CanConfigure => ConfigurationSettings.Count > 0 || HasPropertyPages;
    internal Func<IReadOnlyDictionary<string, string>, Task>? ApplyConfiguration { get; init; }
    internal Func<nint, Task>? ShowPropertyPages { get; init; }
    internal Func<InputFormatDiagnosticOptions?, IProgress<InputFormatDiagnosticProgress>?, CancellationToken, Task<InputFormatDiagnosticReport>>? DiagnoseFormats { get; init; }
    public bool CanDiagnoseFormats => Source is IVideoInputFormatDiagnostics { CanDiagnoseFormats: true };
    public IReadOnlyList<InputSettingChoice> FormatDiagnosticMethods => (Source as IVideoInputFormatDiagnostics)?.FormatDiagnosticMethods ?? Array.Empty<InputSettingChoice>();
    /// <summary>
    /// The disposal check throws synchronously, but a missing delegate returns an already-faulted
    /// task, so callers see NotSupportedException only when awaiting.
    /// </summary>
    public Task<InputFormatDiagnosticReport> DiagnoseFormatsAsync(IProgress<InputFormatDiagnosticProgress>? progress, CancellationToken cancellationToken = default, InputFormatDiagnosticOptions? options = null) { ObjectDisposedException.ThrowIf(release is null, this); return DiagnoseFormats?.Invoke(options, progress, cancellationToken) ?? Task.FromException<InputFormatDiagnosticReport>(new NotSupportedException()); }
    public Task ApplySettingsAsync(IReadOnlyDictionary<string, string> settings) { ObjectDisposedException.ThrowIf(release is null, this); return ApplyConfiguration?.Invoke(settings) ?? Task.FromException(new NotSupportedException()); }
    public Task ShowPropertyPagesAsync(nint ownerWindow = 0) { ObjectDisposedException.ThrowIf(release is null, this); return ShowPropertyPages?.Invoke(ownerWindow) ?? Task.FromException(new NotSupportedException()); }

    public IAudioTrackSelection? AudioTrackSelection => Source as IAudioTrackSelection;
    public IVideoPlayback? Playback => Source as IVideoPlayback;
    public SharedFrameSource Frames { get; }
    internal Func<VideoInputStatus>? ReadStatus { get; init; }
    /// <summary>
    /// Uses the ReadStatus delegate when one is set, while CaptureStatus always reads the source
    /// directly.
    /// </summary>
    public VideoInputStatus Status => ReadStatus?.Invoke() ?? Source.Status;
    public VideoInputStatus CaptureStatus => Source.Status;
    /// <summary>
    /// Handlers attach to the source itself, so they receive the source's own status values, not
    /// the ReadStatus result.
    /// </summary>
    public event Action<VideoInputStatus> StatusChanged { add => Source.StatusChanged += value; remove => Source.StatusChanged -= value; }

    public ValueTask DisposeAsync()
        => Interlocked.Exchange(ref release, null) is { } action ? action() : ValueTask.CompletedTask;
}
internal sealed class InputSignalHealth
{
    private IVideoInputSource Source;
    private TimeProvider Clock;
    /// <summary>
    /// Timestamps are TimeProvider ticks, and the int fields act as flags (0 or 1) so Volatile
    /// reads and writes can share them across threads.
    /// </summary>
    private long lastFrameAt;
    private int receivedFrame;
    private long lastVideoAt;
    private int hasSignal;

    public InputSignalHealth(IVideoInputSource source, TimeProvider clock)
    {
        Source = source;
        Clock = clock;
        // Both clocks start at construction, so idle times count from creation until the first
        // frame arrives.
        lastFrameAt = Clock.GetTimestamp();
        lastVideoAt = Clock.GetTimestamp();
    }

    public TimeSpan VideoIdleTime => Clock.GetElapsedTime(Volatile.Read(ref lastVideoAt));

    public TimeSpan MediaIdleTime => Clock.GetElapsedTime(Volatile.Read(ref lastFrameAt));

    public void Observe(VideoFrame frame)
    {
        // lastVideoAt advances only for frames that carry signal, so VideoIdleTime measures time
        // since real picture, while MediaIdleTime counts any frame or audio.
        if (frame.HasSignal) Volatile.Write(ref lastVideoAt, Clock.GetTimestamp());
        Volatile.Write(ref hasSignal, frame.HasSignal ? 1 : 0);
        Volatile.Write(ref lastFrameAt, Clock.GetTimestamp());
        Volatile.Write(ref receivedFrame, 1);
    }

    public void ObserveAudio()
    {
        // Audio counts as signal only for inputs without video; for video inputs the flag keeps
        // whatever the last frame reported.
        if (!Source.Descriptor.HasVideo) Volatile.Write(ref hasSignal, 1);
        Volatile.Write(ref lastFrameAt, Clock.GetTimestamp());
        Volatile.Write(ref receivedFrame, 1);
    }

    public VideoInputStatus Status
    {
        get
        {
            var underlying = Source.Status;
            var received = Volatile.Read(ref receivedFrame) != 0;
            var idle = Clock.GetElapsedTime(Volatile.Read(ref lastFrameAt));
            // Recent media outranks every later check: a frame received 3 s ago while the source
            // says Connected reports Buffering with the source's message, even if that frame had
            // no signal.
            if (received && idle < TimeSpan.FromSeconds(10) && underlying.State is VideoInputState.Starting or VideoInputState.Connected or VideoInputState.NoSignal or VideoInputState.Buffering)
                return new VideoInputStatus(VideoInputState.Buffering, underlying.Message);
            // Stopped and Faulted pass through unchanged; NoSignal also reaches here when no media
            // has arrived recently.
            if (underlying.State is VideoInputState.Stopped or VideoInputState.NoSignal or VideoInputState.Faulted) return underlying;
            // A source still starting gets 10 seconds from its last media, or from construction,
            // before being second-guessed.
            if (underlying.State == VideoInputState.Starting && idle < TimeSpan.FromSeconds(10)) return underlying;
            // Reached only when media is stale or the state is outside the buffering set, so a
            // received frame flagged without signal overrides the source's state.
            if (received && Volatile.Read(ref hasSignal) == 0) return new VideoInputStatus(VideoInputState.NoSignal, "The input is connected but has no video signal.");
            // A paused playback source keeps its own status instead of being marked idle.
            if (received && Source is IVideoPlayback { PlaybackState.IsPlaying: false }) return underlying;
            if (Source is IVideoPlayback && underlying.State == VideoInputState.Buffering) return underlying;
            // A source reporting Connected with nothing received for 12 s becomes NoSignal naming
            // its display name.
            if (idle >= TimeSpan.FromSeconds(10)) return new VideoInputStatus(VideoInputState.NoSignal, "Waiting for Source · No video or audio received from '" + Source.Descriptor.DisplayName + "' for at least 10 seconds.");

            return underlying;
        }
    }
}
/// <summary>User-selected, display-only camera signal interpretation for a Sony network control.</summary>
public sealed record CameraBaseLutSettings(CubeLut? Lut, bool Rec709Output = true);
/// <summary>User-selected, display-only interpretation of raw input samples.</summary>
public sealed record InputSignalOverrides(VideoColorSpace ColorSpace = VideoColorSpace.Unknown, VideoTransferFunction Transfer = VideoTransferFunction.Unknown, VideoCodeRange Range = VideoCodeRange.Unknown)
{
    /// <summary>
    /// These ids are shared by Settings, Apply and IsSignalSetting, so renaming one changes the
    /// keys read back from configuration.
    /// </summary>
    public const string ColorSpaceSetting = "signal-color-space", TransferSetting = "signal-transfer", RangeSetting = "signal-range";
    public const string AutoPreset = "Auto", CustomPreset = "Custom", DisplayP3Preset = "DisplayP3", Rec2100PqPreset = "Rec2100Pq", Rec2100HlgPreset = "Rec2100Hlg";
    private const string AutoChoice = "Auto";
    /// <summary>
    /// All three fields are at their defaults, which Choice reports as "Auto".
    /// </summary>
    public static InputSignalOverrides Auto { get; } = new();
    private static readonly IReadOnlyList<InputSettingChoice> ColorChoices = Array.AsReadOnly(new InputSettingChoice[] { new(AutoChoice, "Auto"), new("Rec601", "Rec.601"), new("Rec709", "Rec.709 / sRGB primaries"), new("Rec2020", "Rec.2020"), new("DisplayP3", "Display P3") });
    private static readonly IReadOnlyList<InputSettingChoice> TransferChoices = Array.AsReadOnly(new InputSettingChoice[] { new(AutoChoice, "Auto"), new("Sdr", "SDR"), new("Srgb", "sRGB"), new("Pq", "PQ (ST 2084)"), new("Hlg", "HLG") });
    private static readonly IReadOnlyList<InputSettingChoice> RangeChoices = Array.AsReadOnly(new InputSettingChoice[] { new(AutoChoice, "Auto"), new("Limited", "Limited (video)"), new("Full", "Full (data)") });
    public static IReadOnlyList<InputSettingChoice> Presets { get; } = Array.AsReadOnly(new InputSettingChoice[] { new(AutoChoice, "Auto"), new(DisplayP3Preset, "Display P3"), new(Rec2100PqPreset, "Rec.2100 PQ"), new(Rec2100HlgPreset, "Rec.2100 HLG"), new(CustomPreset, "Custom") });
    /// <summary>
    /// Rejects enum values cast from integers that name no member.
    /// </summary>
    public bool IsValid() => Enum.IsDefined(ColorSpace) && Enum.IsDefined(Transfer) && Enum.IsDefined(Range);
    /// <summary>
    /// PQ and HLG presets ignore range, so ("Rec2020", "Pq", "Limited") gives Rec2100Pq, while
    /// ("Rec709", "Sdr", "Limited") gives Custom.
    /// </summary>
    public static string PresetFor(string color, string transfer, string range) => (color, transfer, range) switch { ("Auto", "Auto", "Auto") => AutoPreset, ("DisplayP3", "Srgb", "Full") => DisplayP3Preset, ("Rec2020", "Pq", _) => Rec2100PqPreset, ("Rec2020", "Hlg", _) => Rec2100HlgPreset, _ => CustomPreset };
    /// <summary>
    /// PQ and HLG keep the caller's current range; Custom or any unknown name throws
    /// ArgumentException.
    /// </summary>
    public static (string Color, string Transfer, string Range) PresetValues(string preset, string currentRange) => preset switch { AutoPreset => ("Auto", "Auto", "Auto"), DisplayP3Preset => ("DisplayP3", "Srgb", "Full"), Rec2100PqPreset => ("Rec2020", "Pq", currentRange), Rec2100HlgPreset => ("Rec2020", "Hlg", currentRange), _ => throw new ArgumentException("Select a named input interpretation preset.", nameof(preset)) };
    public static bool IsSignalSetting(string id) => id == ColorSpaceSetting || id == TransferSetting || id == RangeSetting;
    internal static bool Supports(VideoInputDescriptor descriptor) => descriptor.HasVideo && descriptor.ProviderId != "crop";
    internal IReadOnlyList<InputSetting> Settings() =>
    [
        new(ColorSpaceSetting, "Color space", Choice(ColorSpace), ColorChoices, "Color primaries and Y′CbCr matrix used where the view follows the input color space."),
        new(TransferSetting, "Transfer function (gamma)", Choice(Transfer), TransferChoices, "How encoded values represent light. HDR Luminance can follow this setting in Source mode."),
        new(RangeSetting, "Signal range", Choice(Range), RangeChoices, "Nominal black and white of the received samples. Does not expand, clamp, or rescale sample codes.")
    ];
    internal InputSignalOverrides Apply(IReadOnlyDictionary<string, string> settings)
        => new(Read(settings, ColorSpaceSetting, ColorSpace, ColorChoices), Read(settings, TransferSetting, Transfer, TransferChoices), Read(settings, RangeSetting, Range, RangeChoices));
    /// <summary>
    /// The enum's zero value shows as "Auto"; any other value uses its member name, which must
    /// match a choice id for Apply to read it back.
    /// </summary>
    private static string Choice<T>(T value) where T : struct, Enum => value.Equals(default(T)) ? AutoChoice : value.ToString();
    /// <summary>
    /// The value is checked against the offered choices first, so an enum member that is not
    /// offered is still rejected; "Auto" maps back to the zero value.
    /// </summary>
    private static T Parse<T>(string id, string value, IReadOnlyList<InputSettingChoice> choices) where T : struct, Enum
    { if (!choices.Any(choice => choice.Id == value)) throw new ArgumentException($"Invalid value for {id}."); return value == AutoChoice ? default : Enum.Parse<T>(value); }
    /// <summary>
    /// Missing keys keep the current value, so a dictionary holding only "signal-range" changes
    /// just Range.
    /// </summary>
    private static T Read<T>(IReadOnlyDictionary<string, string> settings, string id, T current, IReadOnlyList<InputSettingChoice> choices) where T : struct, Enum
        => settings.TryGetValue(id, out var value) ? Parse<T>(id, value, choices) : current;
}

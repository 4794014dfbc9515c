namespace BroadcastMonitor.Core;

/// <summary>
/// Information needed to display a device independently of its platform.
/// </summary>
/// <param name="ProviderId">The provider that owns this device.</param>
/// <param name="DeviceId">The provider’s stable device identifier.</param>
/// <param name="DisplayName">The preferred visible device name.</param>
/// <param name="Modes">The number of modes is usually known only for an opened device.</param>
public sealed record VideoInputDescriptor(
    string ProviderId,
    string DeviceId,
    string DisplayName,
    IReadOnlyList<VideoMode> Modes)
{
    /// <summary>
    /// A combined identifier that can be stored without depending on
    /// platform-specific collection indexes.
    /// </summary>
    public string Id => ProviderId + ":" + DeviceId;

    /// <summary>
    /// A monitor device exposes a video input.
    /// </summary>
    public bool HasVideo { get; init; } = true;

    /// <summary>
    /// Some devices expose video and audio as separate physical devices.
    /// </summary>
    public bool HasAudio { get; init; }

    /// <summary>
    /// A network source is able to present a stream without selecting a modes of operation.
    /// </summary>
    public bool IsNetworkSource { get; init; }

    /// <summary>
    /// <see langword="true"/> when this input may be displayed by the monitor.
    /// </summary>
    public bool IsCompatible { get; init; } = true;

    /// <summary>
    /// Exclusive physical ways to enter an SDI/HDMI signal.
    /// These are also ordinary capture-format settings.
    /// </summary>
    public IReadOnlyList<InputSettingChoice> VideoConnections { get; init; } = [];

    /// <summary>
    /// Human-readable explanation for an incompatible device.
    /// </summary>
    public string CompatibilityReason { get; init; } = "";

    /// <summary>Other identities the same source is found by (stable hardware, route); null when the provider has none.</summary>
    public VideoInputIdentity? Identity { get; init; }

    /// <summary>
    /// The visible device name.
    /// </summary>
    public override string ToString() => DisplayName;
}

public sealed record VideoInputIdentity(string? Stable, string? Route);

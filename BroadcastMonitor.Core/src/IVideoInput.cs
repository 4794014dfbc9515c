namespace BroadcastMonitor.Core;

/// <summary>
/// Discovery and creation are split so the UI can list descriptors before opening any device.
/// </summary>
public interface IVideoInputProvider
{
    string Id { get; }
    string DisplayName { get; }
    Task<IReadOnlyList<VideoInputDescriptor>> DiscoverAsync(CancellationToken cancellationToken = default);
    Task<IVideoInputSource> CreateAsync(VideoInputDescriptor descriptor, CancellationToken cancellationToken = default);
}

/// <summary>
/// Events may fire after StartAsync until StopAsync; dispose to release the device.
/// </summary>
public interface IVideoInputSource : IAsyncDisposable
{
    VideoInputDescriptor Descriptor { get; }
    VideoInputStatus Status { get; }
    event Action<VideoFrame>? FrameArrived;
    event Action<VideoInputStatus>? StatusChanged;
    Task StartAsync(CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken = default);
}

public interface IVideoInputPropertyPages
{
    bool HasPropertyPages { get; }
    /// <summary>
    /// Defaults to no owner window when none is given.
    /// </summary>
    Task ShowPropertyPagesAsync(nint ownerWindow = default);
}

/// <summary>Provider-specific discovery details for the UI's device panel.</summary>
/// <summary>
/// A provider whose discovery waits on its own devices or network, so the catalog runs it in
/// parallel with the other providers.
/// </summary>
public interface IIndependentInputDiscovery : IVideoInputProvider
{
}

public interface IVideoInputProviderStatus
{
    /// <summary>User-presentable explanation of why discovery returned no inputs.</summary>
    string DiscoveryStatus { get; }
}

public interface ICameraControl
{
    Task<IReadOnlyList<CameraParameter>> ReadParametersAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Values are raw unsigned integers whose meaning depends on the parameter id.
    /// </summary>
    Task SetParameterAsync(string id, ulong value, CancellationToken cancellationToken = default);
}

/// <summary>Raised when the camera reports local hardware changes.</summary>
public interface ICameraControlNotifications
{
    event Action ParametersChanged;
}

public interface IVideoInputConfiguration
{
    IReadOnlyList<InputSetting> GetSettings();
    /// <summary>
    /// A null dictionary is accepted by the signature; string keys match InputSetting entries.
    /// </summary>
    Task ApplySettingsAsync(IReadOnlyDictionary<string,string>? settings);
}

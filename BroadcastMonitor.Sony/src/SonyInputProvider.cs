using BroadcastMonitor.Core;

namespace BroadcastMonitor.Sony;

/// <summary>
/// Lists the saved Sony cameras and opens live monitoring of one. Credentials come from the
/// host's store; a camera without saved settings cannot be opened.
/// </summary>
public sealed class SonyInputProvider : IVideoInputProvider
{
    private readonly IReadOnlyList<SonyCameraInfo> cameras;
    private readonly Func<SonyCameraInfo, SonyConnectionSettings?> settings;
    private readonly ISonyApi api;

    public SonyInputProvider(IReadOnlyList<SonyCameraInfo> cameras,
        Func<SonyCameraInfo, SonyConnectionSettings?> settings)
        : this(cameras, settings, SonyNative.Instance) { }

    internal SonyInputProvider(IReadOnlyList<SonyCameraInfo> cameras,
        Func<SonyCameraInfo, SonyConnectionSettings?> settings, ISonyApi api)
    {
        this.cameras = cameras;
        this.settings = settings;
        this.api = api;
    }

    public string Id => "sony";
    public string DisplayName => "Sony cameras";

    public Task<IReadOnlyList<VideoInputDescriptor>> DiscoverAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<VideoInputDescriptor>>([.. cameras.Select(Describe)]);

    public Task<IVideoInputSource> CreateAsync(VideoInputDescriptor descriptor, CancellationToken cancellationToken = default)
    {
        var camera = cameras.FirstOrDefault(camera => camera.Id == descriptor.DeviceId)
            ?? throw new InvalidOperationException("The Sony camera is no longer saved.");
        var connection = settings(camera)
            ?? throw new InvalidOperationException("Enter the Sony camera's connection settings first.");
        return Task.FromResult<IVideoInputSource>(new SonyInputSource(api, camera, connection, Describe(camera)));
    }

    /// <summary>The cameras the native bridge finds on the network, to choose one to save.</summary>
    public IReadOnlyList<SonyCameraInfo> Discover() => api.Discover();

    /// <summary>The camera's fingerprint, pinned in its connection settings so a later open reaches the same camera.</summary>
    public string Fingerprint(SonyCameraInfo camera) => api.Fingerprint(camera);

    private static VideoInputDescriptor Describe(SonyCameraInfo camera) =>
        new("sony", camera.Id, camera.DisplayName, []) { IsNetworkSource = true };
}

using BroadcastMonitor.Core;
using BroadcastMonitor.Sony;

namespace BroadcastMonitor.App;

/// <summary>
/// The one Sony camera a website capture may show, named by its saved id or address in
/// BROADCASTMONITOR_CAPTURE_SONY_CAMERA. Until <see cref="Prepare"/> runs it lists no camera, so
/// the camera-controls recipe is recorded as a prerequisite instead of failing.
/// </summary>
internal sealed class WebsiteCaptureSonyProvider : IVideoInputProvider, IAsyncDisposable
{
    internal const string CameraVariable = "BROADCASTMONITOR_CAPTURE_SONY_CAMERA";
    private SonyInputProvider? camera;

    public string Id => "sony";
    public string DisplayName => "Sony camera";

    /// <summary>
    /// Reads the saved camera and its stored connection settings as the workspace does, without
    /// changing either; a camera without saved settings fails when its source opens.
    /// </summary>
    internal void Prepare()
    {
        var wanted = Environment.GetEnvironmentVariable(CameraVariable)?.Trim() ?? "";
        var saved = AppSettings.Load(AppSettings.FilePath).SonyCameras.FirstOrDefault(item => item.Id == wanted || item.Address == wanted)
            ?? throw new InvalidOperationException($"{CameraVariable} names no saved Sony camera: {wanted}");
        camera = new SonyInputProvider([saved], new SonyCredentialStore().Load);
    }

    public Task<IReadOnlyList<VideoInputDescriptor>> DiscoverAsync(CancellationToken cancellationToken = default) =>
        camera?.DiscoverAsync(cancellationToken) ?? Task.FromResult<IReadOnlyList<VideoInputDescriptor>>([]);

    public Task<IVideoInputSource> CreateAsync(VideoInputDescriptor descriptor, CancellationToken cancellationToken = default) =>
        (camera ?? throw new InvalidOperationException("No Sony camera was prepared for this capture.")).CreateAsync(descriptor, cancellationToken);

    /// <summary>The session coordinator closes the camera's source; the provider only forgets the camera.</summary>
    public ValueTask DisposeAsync()
    {
        camera = null;
        return ValueTask.CompletedTask;
    }
}

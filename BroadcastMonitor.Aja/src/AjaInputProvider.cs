/*
 * Discovers AJA capture inputs and opens capture sessions for them through an IAjaApi, by default
 * the shared native bridge. DiscoverAsync keeps only ports with Output equal to 0 and gives each
 * one every mode its device serial reports. It records the outcome in DiscoveryStatus rather than
 * throwing, except on cancellation. CreateAsync looks the connector up again, so a descriptor from
 * an earlier scan fails once that port is gone.
 */
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Aja;

public sealed class AjaInputProvider : IIndependentInputDiscovery, IVideoInputProviderStatus
{
    private readonly IAjaApi _api;
    public AjaInputProvider() : this(AjaNative.Instance) { }

    internal AjaInputProvider(IAjaApi api) => _api = api;
    public string Id => "aja";
    public string DisplayName => "AJA (experimental)";
    /// <summary>
    /// Overwritten by each discovery run, with either a connector count or the failure message.
    /// </summary>
    public string DiscoveryStatus { get; private set; } = "AJA not scanned";

    public Task<IReadOnlyList<VideoInputDescriptor>> DiscoverAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run<IReadOnlyList<VideoInputDescriptor>>(() =>
        {
            try
            {
                var descriptors = new List<VideoInputDescriptor>();
                // A port counts as a capture input only when Output is 0; every other value is
                // treated as an output connector and skipped.
                foreach (var port in _api.Ports().Where(port => port.Output == 0))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var modes = new List<VideoMode>();
                    modes.AddRange(_api.Modes(port.Serial).Select(mode => mode.ToVideoMode()));
                    descriptors.Add(new(Id, port.Id, port.Name, [..modes]) { HasAudio = true });
                }
                DiscoveryStatus = descriptors.Count == 0 ? "AJA: no capture devices detected" : $"AJA: {descriptors.Count} capture connectors (experimental)";
                return descriptors;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // The list is cleared by returning empty, so callers see no inputs instead of an
                // exception.
                DiscoveryStatus = "AJA unavailable: " + exception.GetBaseException().Message;
                return [];
            }
        }, cancellationToken);
    }

    public Task<IVideoInputSource> CreateAsync(VideoInputDescriptor descriptor, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var port = _api.Ports().FirstOrDefault(port => port.Output == 0 && port.Id == descriptor.DeviceId);
        // FirstOrDefault on a struct yields a default AjaPort whose Serial is 0, so a zero serial
        // means no matching input connector was found.
        if (descriptor.ProviderId != Id || port.Serial == 0) throw new InvalidOperationException("AJA input is no longer connected.");
        return Task.FromResult<IVideoInputSource>(new AjaInputSource(_api, port, descriptor));
    }
}

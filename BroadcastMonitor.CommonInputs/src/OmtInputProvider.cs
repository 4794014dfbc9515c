using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using BroadcastMonitor.Core;
using libomtnet;

namespace BroadcastMonitor.CommonInputs;

public sealed class OmtInputProvider(Func<bool>? allowed = null) : IVideoInputProvider, IVideoInputProviderStatus
{
    private readonly Lock sync = new();
    private readonly Dictionary<string, string> addresses = [];
    /// <summary>
    /// Lazy with its default thread-safe mode runs this factory once, and every caller awaits the
    /// same task. If the task faults, the faulted task stays cached.
    /// </summary>
    private readonly Lazy<Task<OMTDiscovery>> discoveryInitialization = new(static () => Task.Run(async () =>
    {
        OmtRuntime.Initialize();
        OMTDiscovery discovery = OMTDiscovery.GetInstance();
        await Task.Delay(750).ConfigureAwait(false);
        return discovery;
    }));

    public string Id => OmtOutputProvider.ProviderId;
    public string DisplayName => "Open Media Transport";
    public string DiscoveryStatus { get; private set; } = "OMT discovery has not run.";

    public async Task<IReadOnlyList<VideoInputDescriptor>> DiscoverAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (allowed?.Invoke() == false)
        {
            DiscoveryStatus = "OMT support requires Professional edition.";
            return [];
        }
        OMTDiscovery discovery = await discoveryInitialization.Value.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Rechecked after the await, which can take the full 750 ms. DiscoveryStatus is left
        // unchanged on this path.
        if (allowed?.Invoke() == false)
        {
            return [];
        }
        string[] discovered = discovery.GetAddresses();
        List<VideoInputDescriptor> descriptors = [];
        using (sync.EnterScope())
        {
            // Clearing here means ids from earlier scans no longer resolve in CreateAsync.
            addresses.Clear();
            foreach (string address in discovered.Distinct(StringComparer.Ordinal))
            {
                // The id is the first 24 hex characters (12 bytes) of the SHA-256 of the UTF-8
                // address, so the same address gets the same id on every scan. Distinct drops
                // repeated addresses.
                string id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(address))).Substring(0, 24);
                addresses[id] = address;
                // Only a placeholder "auto" mode with zero size and rate is listed; the source
                // replaces it with the observed mode once frames arrive.
                descriptors.Add(new(Id, id, $"OMT · {address}", [new("auto", "Automatic", 0, 0, 0, 0, VideoScanType.Progressive)])
                {
                    HasAudio = true,
                    IsNetworkSource = true
                });
            }
        }
        DiscoveryStatus = descriptors.Count == 0
            ? "No OMT sources found. Waiting for announcements; you can also add an omt://host:port network URL."
            : $"{descriptors.Count} OMT sources found.";
        return descriptors;
    }

    public Task<IVideoInputSource> CreateAsync(VideoInputDescriptor descriptor, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (allowed?.Invoke() == false)
        {
            throw new InvalidOperationException("OMT support requires Professional edition.");
        }
        using (sync.EnterScope())
        {
            if (!addresses.TryGetValue(descriptor.DeviceId, out string? address))
            {
                throw new InvalidOperationException("The OMT source is unavailable. Rescan inputs to find it again.");
            }
            return Task.FromResult<IVideoInputSource>(new OmtInputSource(descriptor, address, allowed));
        }
    }
    /// <summary>
    /// Checks only that the location is an absolute URI with the omt scheme.
    /// </summary>
    public static bool IsOmt(string location) => Uri.TryCreate(location, UriKind.Absolute, out Uri? uri) && uri.Scheme == OmtOutputProvider.ProviderId;
    public static string ValidateLocation(string location)
    {
        // Host and a port from 1 to 65535 are required; with no explicit port, Uri reports -1 for
        // this scheme, so the location is rejected.
        if (Uri.TryCreate(location, UriKind.Absolute, out Uri? uri) && uri.Scheme == OmtOutputProvider.ProviderId
            && !string.IsNullOrEmpty(uri.Host) && uri.Port is >= 1 and <= 65535
            && uri.UserInfo.Length == 0 && uri.Query.Length == 0 && uri.Fragment.Length == 0
            && uri.AbsolutePath is "" or "/")
        {
            return uri.GetLeftPart(UriPartial.Authority);
        }
        throw new ArgumentException("Enter an OMT address in the form omt://hostname:port, without credentials, paths or query options.");
    }
}

static class OmtRuntime
{
    /// <summary>
    /// OMTLogging.SetFilename(null) runs at most once per process, however many providers, sources
    /// or senders call Initialize.
    /// </summary>
    private static readonly Lazy<bool> Initialization = new(static () => { OMTLogging.SetFilename(null); return true; });
    public static void Initialize() => _ = Initialization.Value;
}

namespace Zenvarex.Transport;

/// <summary>
/// Settings that bound a publisher's subscribers, loop checking and shared-memory use.
/// </summary>
public sealed record PublisherOptions
{
    /// <summary>Maximum concurrent subscribers. Default 16.</summary>
    public int MaxSubscribers { get; init; } = 16;
    /// <summary>Upstream IDs used for loop validation. Default none.</summary>
    public Guid[] UpstreamSourceIds { get; init; } = Array.Empty<Guid>();
    /// <summary>Upper bound for all mapping bytes this publisher owns. Default 1 GiB.</summary>
    public long MaxSharedMemoryBytes { get; init; } = 1024L * 1024 * 1024;
}

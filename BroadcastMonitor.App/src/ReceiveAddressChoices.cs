namespace BroadcastMonitor.App;

/// <summary>One local IPv4 address a stream can be received on, and whether its adapter has a gateway.</summary>
internal sealed record ReceiveAddressCandidate(string Address, bool HasGateway);

internal static class ReceiveAddressChoices
{
    /// <summary>Addresses on adapters with a gateway (the routed network) come first, each address once.</summary>
    internal static string[] Order(IEnumerable<ReceiveAddressCandidate> candidates) =>
        candidates.OrderByDescending(candidate => candidate.HasGateway).Select(candidate => candidate.Address).Distinct().ToArray();

    /// <summary>The first ordered address, or the wildcard when the computer has none.</summary>
    internal static string Default(IReadOnlyList<string> ordered) => ordered.Count > 0 ? ordered[0] : "0.0.0.0";
}

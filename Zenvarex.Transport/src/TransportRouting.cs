/*
 * Validates upstream source lists and rejects a route when following its upstream chain through
 * the currently discovered sources leads back to the source being connected.
 */
namespace Zenvarex.Transport;

/// <summary>Routing helpers for acyclic source-ID graphs.</summary>
public static class TransportRouting
{
    internal static Guid[] Normalize(IEnumerable<Guid> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        // Duplicates are removed and the list is sorted, then capped at 32 IDs with no empty GUID.
        Guid[] result = [.. ids.Distinct().Order()];
        if (result.Length > 32 || result.Contains(Guid.Empty))
            throw new ArgumentException("Routing supports up to 32 nonempty upstream source IDs.");
        return result;
    }

    /// <summary>Throws if connecting these upstream IDs would form a feedback cycle.</summary>
    public static void EnsureNoCycle(Guid sourceId, IEnumerable<Guid> upstreamSourceIds)
    {
        EnsureNoCycle(sourceId, Normalize(upstreamSourceIds), TransportDiscovery.GetSources());
    }

    internal static void EnsureNoCycle(Guid sourceId, Guid[] upstream, IReadOnlyList<SourceDescriptor> sources)
    {
        // The source's own entry is left out, so the proposed upstream list stands in for its
        // current one. ToDictionary throws if two sources share an ID.
        Dictionary<Guid, Guid[]> graph = sources.Where(source => source.SourceId != sourceId).ToDictionary(source => source.SourceId, source => source.UpstreamSourceIds);
        HashSet<Guid> seen = [];
        Stack<Guid> pending = new(upstream);
        // Depth-first walk: if A proposes upstream B and B lists A, popping B pushes A, which
        // throws. The seen set stops shared or cyclic branches from looping.
        while (pending.TryPop(out Guid current))
        {
            if (current == sourceId) throw new TransportException("feedbackLoop", "This route would feed ZENVAREX Transport output back into itself, directly or through another source.");
            if (!seen.Add(current)) continue;
            if (graph.TryGetValue(current, out Guid[]? next)) foreach (Guid value in next) pending.Push(value);
        }
    }
}

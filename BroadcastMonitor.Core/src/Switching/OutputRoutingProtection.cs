/*
 * Decides whether rerouting a source's output is blocked, returning the first lock message or null
 * when routing may change.
 */
namespace BroadcastMonitor.Core.Switching;

/// <summary>A source selection that depends on not rerouting its current output.</summary>
public sealed record ProtectedSourceUse(string SourceId, string Reason);

public static class OutputRoutingProtection
{
    public static string? FindReason(
        string? sourceId,
        IReadOnlyDictionary<string, SourceTallySettings> assignments,
        IReadOnlyList<CroppedSourceRegistration> crops,
        IEnumerable<ProtectedSourceUse> uses)
    {
        if (sourceId is null) return null;
        HashSet<string> protectedSources = [sourceId];
        if (assignments.TryGetValue(sourceId, out SourceTallySettings assignment) &&
            assignment.Kind == SwitcherAssignmentKind.Output)
        {
            // Sources assigned to the same output Id share it, so a crop or use on any of them
            // locks this one too; for example, with A and B both on output 3 and a crop on B,
            // asking about A returns the crop message, and crops are checked before other uses.
            foreach (var pair in assignments)
                if (pair.Value.Kind == SwitcherAssignmentKind.Output && pair.Value.Id == assignment.Id)
                    protectedSources.Add(pair.Key);
        }
        foreach (CroppedSourceRegistration crop in crops)
            if (protectedSources.Contains(crop.InputId))
                return $"Routing is locked: this output feeds cropped source {crop.DisplayName}.";
        foreach (ProtectedSourceUse use in uses)
            if (protectedSources.Contains(use.SourceId))
                return $"Routing is locked: {use.Reason}";
        return null;
    }
}

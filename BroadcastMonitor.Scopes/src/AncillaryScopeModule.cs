/*
 * Exposes the ancillary-data scope. CreateView builds a parameterless AncillarySnapshotView only
 * when EditionPolicy allows this Id for the requested edition, and otherwise throws.
 */
using System;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

public sealed class AncillaryScopeModule : IScopeModule
{
    public string Id => "ancillary";
    public string DisplayName => "Ancillary Data";
    public string Description => "Inspect source ancillary packets and frame timecodes";

    public IScopeView CreateView(ProductEdition edition = ProductEdition.Professional)
    {
        if (!EditionPolicy.AllowsScope(edition, Id))
        {
            throw new InvalidOperationException("Ancillary Data requires Professional edition.");
        }
        // No argument is passed here, unlike the caption module, which constructs this same view
        // type with true.
        return new AncillarySnapshotView();
    }

    public override string ToString() => DisplayName;
}

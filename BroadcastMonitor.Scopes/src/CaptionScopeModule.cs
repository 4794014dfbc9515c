/*
 * Exposes caption monitoring as a scope that reuses AncillarySnapshotView. It is gated by
 * EditionPolicy on its own Id, just as the ancillary module is.
 */
using System;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

public sealed class CaptionScopeModule : IScopeModule
{
    public string Id => "captions";
    public string DisplayName => "Caption Data";
    public string Description => "Monitor encoded caption payloads associated with source frames";

    public IScopeView CreateView(ProductEdition edition = ProductEdition.Professional)
    {
        if (!EditionPolicy.AllowsScope(edition, Id))
        {
            throw new InvalidOperationException("Caption Data requires Professional edition.");
        }
        // This is the same view class the ancillary module creates, but it is constructed with
        // true rather than with no argument.
        return new AncillarySnapshotView(true);
    }

    public override string ToString() => DisplayName;
}

/*
 * Registers the reception diagnostics scope under the id "diagnostics" and builds its view. It
 * throws InvalidOperationException when EditionPolicy does not allow this scope for the requested
 * edition, which defaults to Professional.
 */
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

public sealed class DiagnosticsScopeModule : IScopeModule
{
    public string Id => "diagnostics";
    public string DisplayName => "Reception Diagnostics";
    public string Description => "Input quality counters and signal/audio durations";
    public IScopeView CreateView(ProductEdition edition = ProductEdition.Professional)
    {
        if (!EditionPolicy.AllowsScope(edition, Id))
            throw new InvalidOperationException("Diagnostics requires Professional edition.");
        return new DiagnosticsScopeView();
    }
    public override string ToString() => DisplayName;
}

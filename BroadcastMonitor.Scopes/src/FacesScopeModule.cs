/*
 * Registers the faces scope under the id "faces" and creates its view only for editions
 * EditionPolicy allows; any other edition makes CreateView throw.
 */
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

public sealed class FacesScopeModule : IScopeModule
{
    public string Id => "faces";
    public string DisplayName => "Faces (Experimental)";
    public string Description =>
        "Width-responsive tracked face crops and SDR skin exposure/color guides";
    public IScopeView CreateView(ProductEdition edition = ProductEdition.Professional) =>
        EditionPolicy.AllowsScope(edition, Id)
            ? new FacesScopeView()
            : throw new InvalidOperationException("Faces requires Professional edition.");
    public override string ToString() => DisplayName;
}

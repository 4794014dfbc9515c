using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

public sealed class FacesScopeModule : IScopeModule
{
    public string Id => "faces";
    public string DisplayName => "Faces (Experimental)";
    public string Description =>
        "Width-responsive tracked face crops and SDR skin exposure/color guides";
    /// <summary>
    /// Throws instead of returning null when the edition does not allow this scope.
    /// </summary>
    public IScopeView CreateView(ProductEdition edition = ProductEdition.Professional) =>
        EditionPolicy.AllowsScope(edition, Id)
            ? new FacesScopeView()
            : throw new InvalidOperationException("Faces requires Professional edition.");
    /// <summary>Picture's "Show detected face areas" is a Faces feature, gated as this scope is.</summary>
    internal static bool AllowsFaceAreas(ProductEdition edition) => EditionPolicy.AllowsScope(edition, "faces");
    public override string ToString() => DisplayName;
}

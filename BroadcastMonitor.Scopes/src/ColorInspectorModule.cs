using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>A focused Opponent Chroma view for matching one hue and chroma range.</summary>
public sealed class ColorInspectorModule : IScopeModule
{
    /// <inheritdoc/>
    public string Id => "color-inspector";

    /// <inheritdoc/>
    public string DisplayName => "Color Inspector";

    /// <inheritdoc/>
    public string Description =>
        "Match a chosen hue and chroma range with a focused Opponent Chroma sector";

    /// <inheritdoc/>
    public IScopeView CreateView(
        ProductEdition edition = ProductEdition.Professional)
    {
        // The edition check comes first, so a disallowed edition throws before any view is built.
        if (!EditionPolicy.AllowsScope(edition, Id))
        {
            throw new InvalidOperationException(
                "Color Inspector requires Professional.");
        }

        // Passing true is the only difference from a plain vectorscope view; the focused sector
        // behaviour lives in VectorscopeView.
        return new VectorscopeView(true);
    }

    /// <inheritdoc/>
    public override string ToString() => DisplayName;
}

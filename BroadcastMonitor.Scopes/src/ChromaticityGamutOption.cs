namespace BroadcastMonitor.Scopes;

/// <summary>
/// Selectable destination gamut displayed in the chromaticity axes.
/// </summary>
internal sealed record ChromaticityGamutOption(ChromaticityGamut Value, string Name)
{
    /// <inheritdoc />
    public override string ToString() => Name;
}

/*
 * Describes a positioned, styled reference shape for scopes, and saves or loads lists of them as
 * JSON. IsValid bounds every field, Position and Offset convert between anchor-relative offsets
 * and absolute positions, and the settings class drops anything invalid in both directions.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BroadcastMonitor.Core;

/// <summary>A versioned diagnostic reference expressed in SDR scope units.</summary>
public sealed record ScopeReference
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = "Reference";
    public string Plane { get; init; } = "";
    public ScopeReferenceShape Shape { get; init; }
    public ScopeReferenceAnchor Anchor { get; init; }
    public double X { get; init; }
    public double Y { get; init; }
    public double Z { get; init; }
    public double Radius { get; init; } = 10;
    public double Width { get; init; } = 1;
    public string Color { get; init; } = "#FFFFC040";
    public bool Visible { get; init; } = true;
    public bool HighlightSamples { get; init; }

    /// <summary>
    /// Rejects an empty Id, a name over 256 characters, a plane that is empty or over 128
    /// characters, undefined enum values, out-of-range or negative sizes, and a colour that is not
    /// '#' plus eight characters parsing as hex.
    /// </summary>
    public bool IsValid => Id != Guid.Empty && Name is { Length: <= 256 } && Plane is { Length: > 0 and <= 128 }
        && Enum.IsDefined(Shape) && Enum.IsDefined(Anchor)
        && Finite(X) && Finite(Y) && Finite(Z) && Finite(Radius) && Radius >= 0 && Finite(Width) && Width >= 0
        && Color is { Length: 9 } && Color[0] == '#' && uint.TryParse(Color.AsSpan(1),
            System.Globalization.NumberStyles.HexNumber, null, out _);
    /// <summary>
    /// Besides NaN and infinities, rejects magnitudes above one billion.
    /// </summary>
    private static bool Finite(double value) => double.IsFinite(value) && Math.Abs(value) <= 1_000_000_000;

    /// <summary>
    /// Start, and any other anchor value, uses the offset as is; Center counts from the midpoint
    /// and End counts back from extent, so with extent 100, Center −10 gives 40 and End 10 gives
    /// 90.
    /// </summary>
    public static double Position(double offset, ScopeReferenceAnchor anchor, double extent = 100) =>
        anchor switch { ScopeReferenceAnchor.Center => extent / 2 + offset,
            ScopeReferenceAnchor.End => extent - offset, _ => offset };
    /// <summary>
    /// Inverse of Position for the same anchor and extent: Offset(40, Center) returns −10.
    /// </summary>
    public static double Offset(double position, ScopeReferenceAnchor anchor, double extent = 100) =>
        anchor switch { ScopeReferenceAnchor.Center => position - extent / 2,
            ScopeReferenceAnchor.End => extent - position, _ => position };
}

public static class ScopeReferenceSettings
{
    public const string Key = "scopeReferences.v1";
    /// <summary>
    /// Invalid references are left out silently, so the saved list can be shorter than the input.
    /// </summary>
    public static string Serialize(IEnumerable<ScopeReference> references) =>
        JsonSerializer.Serialize(references.Where(reference => reference.IsValid));

    public static IReadOnlyList<ScopeReference> Deserialize(string? text)
    {
        // Blank text, text over 1,048,576 characters and malformed JSON all yield an empty list
        // instead of an error.
        if (string.IsNullOrWhiteSpace(text) || text.Length > 1_048_576)
            return Array.Empty<ScopeReference>();
        try
        {
            var references = new List<ScopeReference>();
            // Null and invalid entries are dropped, the first entry wins for a repeated Id, and at
            // most 256 remain, counted after filtering.
            references.AddRange((JsonSerializer.Deserialize<List<ScopeReference>>(text) ?? [])
                .Where(reference => reference is not null && reference.IsValid)
                .DistinctBy(reference => reference.Id).Take(256));
            return [.. references];
        }
        catch (JsonException) { return Array.Empty<ScopeReference>(); }
    }
}

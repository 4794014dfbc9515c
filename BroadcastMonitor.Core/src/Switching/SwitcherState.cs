/*
 * Immutable switcher snapshot records, plus event args pairing the previous and current snapshot.
 */
using System.Collections.Immutable;

namespace BroadcastMonitor.Core.Switching;

public sealed record SwitcherSourceRoute(long SourceId, long RoutedSourceId);

/// <summary>Immutable snapshot of one ATEM mix effect's bus selection.</summary>
public sealed record SwitcherMixEffect(
    int Index,
    long ProgramSourceId,
    long PreviewSourceId,
    SwitcherAvailability AvailabilityMask);

public sealed record SwitcherState(
    string Address,
    string ProductName,
    bool Connected,
    long Revision,
    ImmutableArray<SwitcherInput> Inputs,
    ImmutableArray<SwitcherAuxOutput> AuxOutputs,
    ImmutableArray<SwitcherMixEffect> MixEffects,
    bool OutputsConfigurable,
    string? Error)
{
    /// <summary>
    /// Starts as an empty array rather than a default ImmutableArray, so enumerating it never
    /// throws on an uninitialized array.
    /// </summary>
    public ImmutableArray<SwitcherSourceRoute> SourceRoutes { get; init; } = [];
    public Guid ConnectionId { get; init; }
    public int SourceCount => Inputs.Length;
    /// <summary>
    /// Scans Inputs on every read and counts only External ports, so it can be smaller than
    /// SourceCount.
    /// </summary>
    public int ExternalInputCount => Inputs.Count(input => input.PortType == SwitcherPortType.External);
    public int AuxOutputCount => AuxOutputs.Length;
    public int MixEffectCount => MixEffects.Length;

    /// <summary>
    /// Disconnected start state: no devices, zero revision, no error, and ConnectionId left as
    /// Guid.Empty.
    /// </summary>
    public static SwitcherState Empty(string address) => new(
        address,
        string.Empty,
        Connected: false,
        Revision: 0,
        ImmutableArray<SwitcherInput>.Empty,
        ImmutableArray<SwitcherAuxOutput>.Empty,
        ImmutableArray<SwitcherMixEffect>.Empty,
        OutputsConfigurable: false,
        Error: null);
}

public sealed class SwitcherStateChangedEventArgs(SwitcherState previous, SwitcherState current) : EventArgs
{
    public SwitcherState Previous { get; } = previous;
    public SwitcherState Current { get; } = current;
}

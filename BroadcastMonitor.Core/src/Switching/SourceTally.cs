/*
 * Describes how a monitor is bound to a switcher assignment and what tally state it reports.
 */
namespace BroadcastMonitor.Core.Switching;

public sealed record SourceTallySettings(
    SwitcherAssignmentKind Kind = SwitcherAssignmentKind.None,
    long Id = 0,
    bool ShowBorder = false,
    bool UseAncillaryTally = false,
    OutputSourceDisplayMode OutputDisplay = OutputSourceDisplayMode.DontShowSource)
{
    /// <summary>
    /// Id must be zero unless Kind is Input or Output, and both enums must hold defined values.
    /// </summary>
    public bool IsValid()
        => Enum.IsDefined(Kind) && Enum.IsDefined(OutputDisplay)
           && (Kind is SwitcherAssignmentKind.Input or SwitcherAssignmentKind.Output || Id == 0);

    /// <summary>
    /// Rejects command providers and the test, reference, crop and tone providers; media sources
    /// qualify only when they come from the network.
    /// </summary>
    public static bool Supports(VideoInputDescriptor source)
        => source.HasVideo && source.IsCompatible
           && !source.ProviderId.EndsWith("-command", StringComparison.Ordinal)
           && source.ProviderId is not ("test" or "reference" or "crop" or "tone")
           && (source.ProviderId != "media" || source.IsNetworkSource);
}

/// <summary>One switcher assignment the monitor can be bound to, with its display name.</summary>
public sealed record SwitcherAssignmentChoice(
    SwitcherAssignmentKind Kind,
    long Id,
    string Name);

public sealed record SourceTallyStatus(bool Available, bool Program, bool Preview)
{
    /// <summary>
    /// A shared all-false status, so callers do not allocate one each time.
    /// </summary>
    public static SourceTallyStatus Unavailable { get; } = new(false, false, false);
}

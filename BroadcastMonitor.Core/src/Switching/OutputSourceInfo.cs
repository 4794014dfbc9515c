/*
 * Builds the source label and selectable source tiles for a monitor bound to a switcher
 * assignment. Describe picks the assigned source from the switcher state: an input id directly, an
 * aux output's current source, or mix-effect 0's program or preview source. ResolveSource then
 * follows aux outputs and source routes to the input that actually feeds that source. Only aux
 * output assignments get selectable buttons, one for each input whose availability bits overlap
 * the output's mask.
 */
using System.Collections.Immutable;

namespace BroadcastMonitor.Core.Switching;

public sealed record OutputSourceInfo(Guid ConnectionId, long? OutputId, long? SourceId, string Label, bool CanSelect, System.Collections.Immutable.ImmutableArray<OutputSourceButton> Sources);
public sealed record SwitcherOutputSelection(Guid ConnectionId, long OutputId, long ExpectedSourceId, long SourceId);

public static class OutputSourceControl
{
    /// <summary>
    /// Takes the shorter of the trimmed short and long names, so "CAM1" beats "Camera 1"; a tie
    /// keeps the short name because OrderBy is stable, and if both are blank the id is used in
    /// invariant culture.
    /// </summary>
    public static string CompactName(SwitcherInput input)
        => new[] { input.ShortName, input.LongName }
              .Where(name => !string.IsNullOrWhiteSpace(name))
              .Select(name => name.Trim())
              .OrderBy(name => name.Length)
              .FirstOrDefault()
              ?? input.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static SwitcherInput? ResolveSource(SwitcherState state, long id)
    {
        // The seen set ends the walk when an id repeats, so a routing loop yields null rather than
        // spinning forever.
        var seen = new HashSet<long>();
        while (seen.Add(id))
        {
            // Aux outputs take priority over routes, e.g. output 5 fed by 3, route 3 to 7, then
            // input 7 is returned.
            var output = state.AuxOutputs.FirstOrDefault(output => output.Id == id);
            var route = state.SourceRoutes.FirstOrDefault(route => route.SourceId == id);
            if (output is not null) id = output.SourceId;
            else if (route is not null) id = route.RoutedSourceId;
            else return state.Inputs.FirstOrDefault(input => input.Id == id);
        }
        return null;
    }

    public static OutputSourceInfo Describe(SwitcherState? state, SourceTallySettings settings)
    {
        // A null or disconnected state gives a non-selectable result with no buttons, and
        // Guid.Empty when there is no state at all.
        if (state?.Connected != true)
            return new OutputSourceInfo(state?.ConnectionId ?? Guid.Empty, null, null, "Source unavailable · switcher disconnected", false, System.Collections.Immutable.ImmutableArray<OutputSourceButton>.Empty);

        var output = settings.Kind == SwitcherAssignmentKind.Output ? state.AuxOutputs.FirstOrDefault(output => output.Id == settings.Id) : null;
        var source = settings.Kind == SwitcherAssignmentKind.Input ? settings.Id : output?.SourceId;
        if (settings.Kind is SwitcherAssignmentKind.Program or SwitcherAssignmentKind.Preview)
        {
            var me = state.MixEffects.FirstOrDefault(me => me.Index == 0);
            source = settings.Kind == SwitcherAssignmentKind.Program ? me?.ProgramSourceId : me?.PreviewSourceId;
        }
        var configured = state.Inputs.FirstOrDefault(input => input.Id == source);
        var actual = source is { } id ? ResolveSource(state, id) : null;
        // When no input matches, the raw source id is shown, or "unavailable" if there is no
        // source id.
        string Name(SwitcherInput? input) => input is null ? source?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "unavailable" : string.IsNullOrWhiteSpace(input.LongName) ? CompactName(input) : input.LongName;
        // The arrow form appears only when the configured input is itself routed elsewhere, for
        // example "Source: Aux Feed → Camera 2".
        var label = "Source: " + (configured is not null && actual is not null && configured.Id != actual.Id ? Name(configured) + " → " + Name(actual) : Name(actual ?? configured));
        if (settings.Kind is SwitcherAssignmentKind.Program or SwitcherAssignmentKind.Preview) label = $"{settings.Kind}: {Name(actual ?? configured)}";
        // Input, program and preview assignments are read-only, so they return the label without
        // buttons.
        if (output is null) return new OutputSourceInfo(state.ConnectionId, null, source, label, false, System.Collections.Immutable.ImmutableArray<OutputSourceButton>.Empty);

        var buttons = state.Inputs.Where(input => (input.Availability & output.AvailabilityMask) != 0)
            .Select(input =>
            {
                // Tallies come from the input this source resolves to through aux
                // outputs and source routes; the tile is marked selected when it is
                // the output's configured source.
                var resolved = ResolveSource(state, input.Id);
                return new OutputSourceButton(input.Id, CompactName(input), $"{input.LongName} [{input.Id}]", resolved?.ProgramTallied == true, resolved?.PreviewTallied == true, input.Id == output.SourceId);
            }).ToImmutableArray();
        return new OutputSourceInfo(state.ConnectionId, output.Id, output.SourceId, label, true, buttons);
    }
}

/*
 * Keeps each video source's switcher tally assignment, the latest switcher state and embedded
 * tally data from at most one DeckLink source, all behind one lock, and raises Changed after each
 * mutation once the lock is released. Set, Assign and Restore edit assignments. Update stores
 * switcher state. UpdateAncillary accepts embedded tally only from the designated ancillary source
 * and only while no switcher is connected. Resolve turns an assignment into a tally status: it
 * uses embedded per-input flags when no switcher is connected, or otherwise the switcher's input
 * tally, following aux outputs and routes to an input. Choices and TryRead build and parse the
 * option list for the configuration dialog.
 */
using System.Collections.Immutable;
using System.Globalization;

namespace BroadcastMonitor.Core.Switching;

public sealed class SourceTallyService
{
    /// <summary>
    /// Guards the four fields below; Changed is always raised outside the lock, so handlers can
    /// call back into the service.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Keys are source ids. An entry equal to the plain None,0 settings is removed rather than
    /// stored.
    /// </summary>
    private Dictionary<string, SourceTallySettings> assignments = [];
    private SwitcherState? snapshot;
    /// <summary>
    /// Owner and data are always cleared together: when the ancillary source changes, when a
    /// connected switcher state arrives, or on Restore.
    /// </summary>
    private string? ancillaryOwner;
    private EmbeddedTallyData? ancillary;

    public event EventHandler? Changed;

    public bool HasConnectedSwitcher { get { lock (gate) return snapshot?.Connected == true; } }
    public string? AncillarySourceId { get { lock (gate) return AncillarySourceIdCore(); } }
    /// <summary>
    /// Set and Restore keep at most one flagged entry. When none is flagged, the default pair's Key
    /// is null.
    /// </summary>
    private string? AncillarySourceIdCore() => assignments.FirstOrDefault(pair => pair.Value.UseAncillaryTally).Key;
    /// <summary>
    /// Returns a copy, so callers can enumerate it without holding the lock.
    /// </summary>
    public IReadOnlyDictionary<string, SourceTallySettings> Assignments { get { lock (gate) return new Dictionary<string, SourceTallySettings>(assignments); } }

    /// <summary>
    /// A null or unknown id yields fresh None,0 settings rather than null.
    /// </summary>
    public SourceTallySettings Get(string? sourceId) { lock (gate) return sourceId == null ? new(SwitcherAssignmentKind.None, 0) : assignments.GetValueOrDefault(sourceId) ?? new(SwitcherAssignmentKind.None, 0); }
    public OutputSourceInfo DescribeOutput(string? sourceId) { lock (gate) return OutputSourceControl.Describe(snapshot, sourceId == null ? new(SwitcherAssignmentKind.None, 0) : assignments.GetValueOrDefault(sourceId) ?? new(SwitcherAssignmentKind.None, 0)); }

    public void Set(string sourceId, SourceTallySettings value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceId);
        // The null-conditional comparison also rejects a null value.
        if (value?.IsValid() != true) throw new ArgumentException("Invalid switcher source assignment.", nameof(value));
        if (value.UseAncillaryTally && !sourceId.StartsWith("decklink:", StringComparison.Ordinal))
            throw new ArgumentException("Only DeckLink sources can supply embedded tally.", nameof(sourceId));
        lock (gate)
        {
            // An identical assignment returns early, without raising Changed.
            if (assignments.GetValueOrDefault(sourceId) == value) return;
            // The switch is refused only when the ancillary flag actually flips. A missing entry
            // counts as not flagged.
            if (snapshot?.Connected == true && (assignments.GetValueOrDefault(sourceId)?.UseAncillaryTally ?? false) != value.UseAncillaryTally)
                throw new InvalidOperationException("Disconnect the connected switcher before changing the ancillary tally source.");
            var previousAncillary = AncillarySourceIdCore();
            // Choosing a new ancillary source clears the flag on every other entry.
            if (value.UseAncillaryTally)
                foreach (var other in assignments.Where(pair => pair.Key != sourceId && pair.Value.UseAncillaryTally).Select(pair => pair.Key).ToArray())
                    assignments[other] = assignments[other] with { UseAncillaryTally = false };
            // Only settings equal to the two-argument None,0 defaults are removed. Any other field
            // set keeps the entry.
            if (value == new SourceTallySettings(SwitcherAssignmentKind.None, 0)) assignments.Remove(sourceId);
            else assignments[sourceId] = value;
            // If the ancillary source id changed, including to null, stale embedded data from the
            // old owner is dropped.
            if (previousAncillary != AncillarySourceIdCore()) { ancillary = null; ancillaryOwner = null; }
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Restore(IReadOnlyDictionary<string, SourceTallySettings>? saved)
    {
        // All validation runs before the lock is taken, so rejected input leaves the current state
        // untouched.
        if (saved?.Any(pair => string.IsNullOrWhiteSpace(pair.Key) || pair.Value?.IsValid() != true) == true)
            throw new ArgumentException("Invalid saved source tally assignments.", nameof(saved));
        // When saved is null, both checks are false and the assignments are simply emptied below.
        if (saved?.Count(pair => pair.Value.UseAncillaryTally) > 1 || saved?.Any(pair => pair.Value.UseAncillaryTally && !pair.Key.StartsWith("decklink:", StringComparison.Ordinal)) == true)
            throw new ArgumentException("Choose at most one DeckLink ancillary tally source.", nameof(saved));
        lock (gate)
        {
            assignments = saved == null ? [] : new(saved);
            ancillary = null;
            ancillaryOwner = null;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// A connected switcher takes precedence, so embedded data is discarded on every connected
    /// update. Changed fires even when nothing differs.
    /// </summary>
    public void Update(SwitcherState? value) { lock (gate) { snapshot = value; if (value?.Connected == true) { ancillary = null; ancillaryOwner = null; } } Changed?.Invoke(this, EventArgs.Empty); }

    public void UpdateAncillary(string? sourceId, EmbeddedTallyData? value)
    {
        lock (gate)
        {
            // Data from any other source, or data arriving while a switcher is connected, is
            // silently ignored.
            if (sourceId == null || sourceId != AncillarySourceIdCore() || snapshot?.Connected == true) return;
            // Suppresses duplicates from the same owner: data equal to the stored value, or with
            // element-wise equal Inputs, raises no Changed.
            if (ancillaryOwner == sourceId && (ancillary == value || (ancillary != null && value != null && ancillary.Inputs.SequenceEqual(value.Inputs)))) return;
            ancillaryOwner = sourceId;
            ancillary = value;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public IReadOnlyList<SwitcherAssignmentChoice> Choices(SourceTallySettings? saved = null)
    {
        SwitcherState? current;
        // Only the snapshot read is locked; the list is built from that local copy.
        lock (gate) current = snapshot;
        var choices = new List<SwitcherAssignmentChoice> { new(SwitcherAssignmentKind.None, 0, "None") };
        if (current?.Connected == true)
        {
            // Only External inputs are offered. Each aux output is labelled with the long name of
            // the input sharing its id, else "Assignable output".
            choices.AddRange(current.Inputs.Where(input => input.PortType == SwitcherPortType.External)
                .Select(input => new SwitcherAssignmentChoice(SwitcherAssignmentKind.Input, input.Id, $"Input {input.Id} — {input.LongName}")));
            choices.AddRange(current.AuxOutputs.Select(output => new SwitcherAssignmentChoice(
                SwitcherAssignmentKind.Output,
                output.Id,
                $"Output {output.Id} — {current.Inputs.FirstOrDefault(input => input.Id == output.Id)?.LongName ?? "Assignable output"}")));
        }
        else
        {
            // With no connected switcher, Inputs 1 to 20 are offered as placeholders.
            for (var input = 1; input <= 20; ++input)
                choices.Add(new SwitcherAssignmentChoice(SwitcherAssignmentKind.Input, input, $"Input {input}"));
        }
        choices.Add(new SwitcherAssignmentChoice(SwitcherAssignmentKind.Program, 0, "Program"));
        choices.Add(new SwitcherAssignmentChoice(SwitcherAssignmentKind.Preview, 0, "Preview"));
        // Keeps an unlisted saved assignment selectable. For example, a saved Output 5 while
        // disconnected appears as "Output 5 (unavailable)".
        if (saved is not null && !choices.Any(choice => choice.Kind == saved.Kind && choice.Id == saved.Id))
            choices.Add(new(saved.Kind, saved.Id, saved.Kind == SwitcherAssignmentKind.Input ? $"Input {saved.Id}" : $"Output {saved.Id} (unavailable)"));
        return choices;
    }

    public static bool TryRead(string? text, IEnumerable<SwitcherAssignmentChoice> choices, bool showBorder, out SourceTallySettings? value)
    {
        text = text?.Trim() ?? "";
        // An exact, case-insensitive name match comes first, so "program" yields the Program kind.
        var match = choices.FirstOrDefault(choice => string.Equals(choice.Name, text, StringComparison.OrdinalIgnoreCase));
        if (match is not null) { value = new(match.Kind, match.Id, showBorder); return true; }
        // Then "Input 7" or "7" parses as Input 7. Any integer is accepted here, even one not
        // among the choices; Set's IsValid check decides later.
        if (text.StartsWith("Input ", StringComparison.OrdinalIgnoreCase)) text = text[6..].Trim();
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var input)) { value = new(SwitcherAssignmentKind.Input, input, showBorder); return true; }
        value = null;
        return false;
    }

    /// <summary>
    /// Assigns a source as its configuration dialog offers it: a choice from Choices or typed text
    /// (read as TryRead reads it), the border and ancillary tally; the source's output display is
    /// kept. False when the text names no choice.
    /// </summary>
    public bool Assign(string sourceId, string? text, bool showBorder, bool useAncillaryTally)
    {
        // Passing the current assignment to Choices lets its own label match, even when the
        // switcher no longer lists it.
        var current = Get(sourceId);
        if (!TryRead(text, Choices(current), showBorder, out var value)) return false;
        // TryRead returned true, so value is non-null. Set can still throw, for example when
        // changing the ancillary source while a switcher is connected.
        Set(sourceId, value! with { UseAncillaryTally = useAncillaryTally, OutputDisplay = current.OutputDisplay });
        return true;
    }

    public SourceTallyStatus Resolve(string? sourceId)
    {
        SwitcherState? current;
        SourceTallySettings? assignment;
        EmbeddedTallyData? embedded;
        // All three values are captured together under the lock, then resolved outside it.
        lock (gate) { current = snapshot; assignment = sourceId == null ? null : assignments.GetValueOrDefault(sourceId); embedded = ancillary; }
        // With ShowBorder off, the result is Unavailable even if the source is tallied.
        if (assignment is null || !assignment.ShowBorder) return SourceTallyStatus.Unavailable;
        if (current?.Connected != true)
        {
            // With no connected switcher, only Input assignments resolve, from the 1-based
            // embedded array. Input 3 reads Inputs[2]; id 0 or an id past the end is Unavailable.
            if (assignment.Kind != SwitcherAssignmentKind.Input || embedded is null || assignment.Id < 1 || assignment.Id > embedded.Inputs.Length)
                return SourceTallyStatus.Unavailable;
            var flags = embedded.Inputs[(int)assignment.Id - 1];
            return new(true, flags.HasFlag(VideoTallyFlags.Program), flags.HasFlag(VideoTallyFlags.Preview));
        }
        var id = assignment.Id;
        if (assignment.Kind == SwitcherAssignmentKind.Input)
        {
            // A connected Input assignment must match an External port.
            var input = current.Inputs.FirstOrDefault(input => input.Id == id && input.PortType == SwitcherPortType.External);
            return input is null ? SourceTallyStatus.Unavailable : new(true, input.ProgramTallied, input.PreviewTallied);
        }
        if (assignment.Kind != SwitcherAssignmentKind.Output || !current.AuxOutputs.Any(output => output.Id == id)) return SourceTallyStatus.Unavailable;
        // Each id is visited at most once, so a routing cycle ends the loop and falls through to
        // Unavailable.
        var seen = new HashSet<long>();
        // Example: aux output 8 has SourceId 3, and no aux output or route has id 3, so input 3's
        // tally is returned. Aux outputs are checked before routes.
        while (seen.Add(id))
        {
            var output = current.AuxOutputs.FirstOrDefault(output => output.Id == id);
            var route = current.SourceRoutes.FirstOrDefault(route => route.SourceId == id);
            if (output is not null) id = output.SourceId;
            else if (route is not null) id = route.RoutedSourceId;
            else
            {
                // Unlike the direct Input case, this final input may be of any port type.
                var input = current.Inputs.FirstOrDefault(input => input.Id == id);
                return input is null ? SourceTallyStatus.Unavailable : new(true, input.ProgramTallied, input.PreviewTallied);
            }
        }
        return SourceTallyStatus.Unavailable;
    }

}

/// <summary>
/// One switcher input as reported in SwitcherState; Resolve reads ProgramTallied and
/// PreviewTallied.
/// </summary>
public sealed record SwitcherInput(long Id, SwitcherPortType PortType, string ShortName, string LongName, bool NamesAreDefault,
    SwitcherConnector AvailableConnectors, SwitcherConnector CurrentConnector, SwitcherAvailability Availability, bool ProgramTallied, bool PreviewTallied);

/// <summary>
/// Resolve follows SourceId as the next hop when tracing an output back to an input.
/// </summary>
public sealed record SwitcherAuxOutput(long Id, long SourceId, SwitcherAvailability AvailabilityMask);

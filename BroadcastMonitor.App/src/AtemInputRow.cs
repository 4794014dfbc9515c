/*
 * Turns switcher input records into display rows with readable port, connector and tally text, and
 * wraps each row in an observable holder that swaps the whole record and raises a single Value
 * change.
 */
using System.ComponentModel;
using BroadcastMonitor.Core.Switching;

namespace BroadcastMonitor.App;

/// <summary>Immutable per-compositor-input row record.</summary>
internal sealed record AtemInputRow(long Id, string ShortName, string LongName, string Type, string Connector,
    bool Program, bool Preview, bool Connected)
{
    /// <summary>
    /// Both flags are false while offline, and a preview-only row must not also be on program.
    /// </summary>
    public bool ProgramActive => Connected && Program;
    public bool PreviewOnly => Connected && Preview && !Program;
    /// <summary>
    /// Offline wins over the tally flags; with both Program and Preview set on a connected row the
    /// text is "PROGRAM + PREVIEW", and with neither it is "—".
    /// </summary>
    public string Tally => !Connected ? "Offline" : Program && Preview ? "PROGRAM + PREVIEW"
        : Program ? "PROGRAM" : Preview ? "PREVIEW" : "—";

    /// <summary>Create the display row from the immutable switcher input record.</summary>
    internal static AtemInputRow From(SwitcherInput input, bool connected) => new(input.Id, input.ShortName,
        input.LongName, PortName(input.PortType), input.CurrentConnector.ToString().Replace("Sdi", "SDI").Replace("Hdmi", "HDMI"),
        input.ProgramTallied, input.PreviewTallied, connected);

    /// <summary>
    /// Port types not listed here fall back to their enum name.
    /// </summary>
    private static string PortName(SwitcherPortType type) => type switch
    {
        SwitcherPortType.ColorBars => "Color bars", SwitcherPortType.ColorGenerator => "Color generator",
        SwitcherPortType.MediaPlayerFill => "Media player fill", SwitcherPortType.MediaPlayerCut => "Media player key",
        SwitcherPortType.MixEffectOutput => "M/E output", SwitcherPortType.AuxOutput => "AUX output",
        SwitcherPortType.KeyCutOutput => "Key output", SwitcherPortType.ExternalDirect => "External direct",
        _ => type.ToString()
    };
}
/// <summary>Observable wrapper replaced as one unit for live protocol updates.</summary>
internal sealed class AtemInputDisplayRow : INotifyPropertyChanged
{
    public AtemInputDisplayRow(AtemInputRow value) => Value = value;
    public AtemInputRow Value { get; private set; }
    public event PropertyChangedEventHandler? PropertyChanged;
    internal void Update(AtemInputRow next)
    {
        // Records compare by value, so an unchanged row raises no PropertyChanged.
        if (Value == next) return;
        Value = next;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
    }
}

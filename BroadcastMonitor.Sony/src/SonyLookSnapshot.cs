/*
 * Turns raw camera codes for look, shooting mode, gamut, target display and the state of each
 * output group into display strings. Describe prefers a supplied name, merges the Log and
 * MovieMode codes, and reports all outputs only when no group gives a line.
 */
namespace BroadcastMonitor.Sony;

internal struct SonyLookSnapshot {
    internal const uint Unknown = uint.MaxValue;
    public uint Look, Log, MovieMode, LogGamut, MovieGamut, TargetDisplay;
    public uint All, Group1, Group2, Group3, Dest1, Dest2, Dest3;
    internal readonly SonyLookSettings Describe(string? name)
    {
        // A non-blank name wins; with no name, a known Look code is shown in hex, and Unknown
        // gives null.
        string? look = !string.IsNullOrWhiteSpace(name) ? name
            : Look == Unknown ? null : $"Name unavailable (camera code 0x{Look:X4})";
        // Log wins unless it is Unknown or 1; then a known MovieMode is used, e.g. Log=1,
        // MovieMode=1025 gives "Custom".
        uint log = Log is not (Unknown or 1) ? Log : MovieMode is not Unknown ? MovieMode : Log;
        string? shooting = log switch {
            1 => "Log off",
            769 => "Cine EI",
            770 => "Cine EI Quick",
            1025 => "Custom",
            1281 => "Flexible ISO",
            _ => null
        };
        if (log is 769 or 770 or 1281) {
            // LogGamut is used only when it is 1 or 2; otherwise MovieGamut is tried, and if
            // neither matches, no gamut suffix is added.
            uint gamutValue = LogGamut is 1 or 2 ? LogGamut : MovieGamut;
            string? gamut = gamutValue switch { 1 => "S-Gamut3.Cine", 2 => "S-Gamut3", _ => null };
            if (gamut is not null) shooting = shooting + " · " + gamut + " / S-Log3";
        }
        string? target = TargetDisplay switch { 1 => "BT.709", 2 => "BT.2020", _ => null };
        var outputs = new List<string>();
        Evaluate(Group1, Dest1, "Group 1");
        Evaluate(Group2, Dest2, "Group 2");
        Evaluate(Group3, Dest3, "Group 3");
        // Passing 0x100 always labels this line "All outputs".
        if (outputs.Count == 0) Evaluate(All, 0x100, "All outputs");
        return new SonyLookSettings(look, shooting, target, outputs.AsReadOnly());

        void Evaluate(uint state, uint destinations, string fallback)
        {
            // Only states 1 (Off) and 2 (On) add a line; any other value, including Unknown, is
            // skipped.
            if (state is not 1 and not 2) return;
            (string Name, uint Mask)[] ports = [
                ("SDI", 0x1000), ("SDI 2", 0x10000), ("HDMI", 0x0800), ("LCD", 0x4000),
                ("VF", 0x2000), ("Proxy", 0x0400), ("Stream", 0x0200), ("Internal Rec", 0x8000)
            ];
            // Bit 0x100 overrides the port bits; otherwise matching ports are joined in table
            // order, e.g. 0x1800 gives "SDI/HDMI", and no matching port bit gives the fallback
            // name.
            string id = (destinations & 0x100) != 0 ? "All outputs"
                : string.Join("/", ports.Where(port => (destinations & port.Mask) != 0).Select(port => port.Name));
            outputs.Add((id.Length == 0 ? fallback : id) + ": " + (state == 2 ? "On" : "Off"));
        }
    }
}

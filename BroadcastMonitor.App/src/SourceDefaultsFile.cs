/*
 * Keeps per-input defaults in a JSON file, keyed by input id: plain settings, signal overrides,
 * camera base LUTs and tally settings. Load reads and checks the file, and returns an empty
 * instance when the file is absent. Merge lays a workspace's saved values over these defaults.
 * Save loads the current file, replaces one input's entries, validates the merged result, and
 * writes through a temporary file.
 */
using System.IO;
using System.Text.Json;
using BroadcastMonitor.Core;
using BroadcastMonitor.Core.Switching;

namespace BroadcastMonitor.App;
internal sealed class SourceDefaultsFile
{
    /// <summary>
    /// 256 MiB cap, checked against the file length before the text is read into memory.
    /// </summary>
    private const long MaxFileBytes = 268435456L;
    private const int MaxInputs = 1024;
    private const int MaxSettingsPerInput = 256;

    public int Version { get; set; } = 1;
    /// <summary>
    /// Holds only non-signal settings, because signal-setting keys are rejected on load and
    /// filtered out on save.
    /// </summary>
    public Dictionary<string, Dictionary<string, string>> Inputs { get; set; } = [];
    public Dictionary<string, InputSignalOverrides> Signals { get; set; } = [];
    public Dictionary<string, CameraBaseLutWorkspace> CameraBases { get; set; } = [];
    public Dictionary<string, SourceTallySettings> Tally { get; set; } = [];

    internal static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BroadcastMonitor", "SourceDefaults.json");
    internal static SourceDefaultsFile Load(string path)
    {
        if (!File.Exists(path)) return new();
        var info = new FileInfo(path);
        if (info.Length > MaxFileBytes) throw new InvalidDataException("Input defaults file is too large.");
        var loaded = JsonSerializer.Deserialize<SourceDefaultsFile>(File.ReadAllText(path));
        // Any failed check rejects the whole file rather than loading part of it.
        if (loaded is null || loaded.Version != 1 || loaded.Inputs is null || loaded.Signals is null || loaded.CameraBases is null || loaded.Tally is null ||
            loaded.Inputs.Count > MaxInputs ||
            loaded.Inputs.Any(pair => string.IsNullOrWhiteSpace(pair.Key) || pair.Value is null || pair.Value.Count > MaxSettingsPerInput ||
                pair.Value.Any(setting => string.IsNullOrWhiteSpace(setting.Key) || setting.Value is null || InputSignalOverrides.IsSignalSetting(setting.Key))))
            throw new InvalidDataException("Unsupported or invalid input defaults.");
        // Merging into an empty workspace gives just these defaults, so the stored signals, LUTs
        // and tally settings are checked by the workspace rules.
        WorkspaceFile.Validate(loaded.Merge(new()));
        return loaded;
    }
    internal WorkspaceDocument Merge(WorkspaceDocument workspace)
    {
        // Copy, so that clearing flags below leaves Tally unchanged.
        Dictionary<string, SourceTallySettings> tallyDefaults = new(Tally);
        // When the workspace already assigns ancillary tally, every default loses that flag, so
        // only the workspace's saved assignments keep it.
        if (workspace.SourceTallyAssignments?.Values.Any(value => value.UseAncillaryTally) == true)
        {
            foreach (string id in tallyDefaults.Keys.ToArray())
                tallyDefaults[id] = tallyDefaults[id] with { UseAncillaryTally = false };
        }
        return new()
        {
            SourceSignalOverrides = Overlay(Signals, workspace.SourceSignalOverrides), CameraBaseLuts = Overlay(CameraBases, workspace.CameraBaseLuts),
            SourceTallyAssignments = Overlay(tallyDefaults, workspace.SourceTallyAssignments)
        };
    }
    /// <summary>
    /// Saved entries replace defaults with the same key, and a null saved map gives a copy of the
    /// defaults. For example, {A:1,B:2} overlaid with {B:3,C:4} gives {A:1,B:3,C:4}.
    /// </summary>
    private static Dictionary<string, T> Overlay<T>(Dictionary<string, T> defaults, Dictionary<string, T>? saved)
    {
        Dictionary<string, T> result = new(defaults);
        foreach (var pair in saved ?? []) result[pair.Key] = pair.Value;
        return result;
    }
    internal static SourceDefaultsFile Save(string path, InputRoute route, SourceTallySettings? tally)
    {
        // Starting from the current file keeps other inputs' entries, and a bad existing file
        // throws here before anything is written.
        SourceDefaultsFile file = Load(path);
        string id = route.Descriptor.Id;
        file.Inputs[id] = route.ConfigurationSettings
            .Where(setting => !InputSignalOverrides.IsSignalSetting(setting.Id))
            .ToDictionary(setting => setting.Id, setting => setting.Value);
        // The Signals entry is replaced only when the route has a signal setting; otherwise any
        // stored entry stays.
        if (route.ConfigurationSettings.Any(setting => InputSignalOverrides.IsSignalSetting(setting.Id)))
            file.Signals[id] = route.Frames.SignalOverrides;
        CameraBaseLutSettings? cameraBase = route.Frames.CameraBaseLut;
        if (cameraBase is not null)
            file.CameraBases[id] = new CameraBaseLutWorkspace { Name = cameraBase.Lut.Name, CubeText = cameraBase.Lut.CubeText, Rec709Output = cameraBase.Rec709Output };
        else
            file.CameraBases.Remove(id);
        if (tally is not null)
        {
            // Every stored default loses the flag before this one is stored, so afterwards only
            // this input holds it.
            if (tally.UseAncillaryTally)
            {
                foreach (string key in file.Tally.Keys.ToArray())
                    file.Tally[key] = file.Tally[key] with { UseAncillaryTally = false };
            }
            file.Tally[id] = tally with { OutputDisplay = default };
        }
        // Validating before writing leaves the file on disk untouched when the result is invalid.
        WorkspaceFile.Validate(file.Merge(new()));
        string full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // The staging file sits beside the target, and File.Move then replaces the target. The
        // finally block removes the staging file if the write or the move fails.
        string staging = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(staging, JsonSerializer.Serialize(file, new JsonSerializerOptions { WriteIndented = true })); File.Move(staging, full, true); }
        finally { if (File.Exists(staging)) File.Delete(staging); }
        return file;
    }
}

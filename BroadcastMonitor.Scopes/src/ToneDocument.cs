/*
 * Keeps named tone presets: a fixed built-in list and a user-local JSON file under local
 * application data that maps preset names to string settings. LocalPresets reads that file lazily
 * and caches it, falling back to an empty map on read, access or parse errors. SaveLocal writes
 * through Save and clears the cache so the next read reloads the file. Save rewrites the whole
 * file through a temporary file and a replacing move. ToneSettings holds the parameters for one
 * tone path.
 */
using System.IO;

namespace BroadcastMonitor.Scopes;

internal sealed record ToneGeneratorControlState(bool Playing, string Status);

/// <summary>Read-only named tone presets plus user-local save/load documents.</summary>
internal static class TonePresetLibrary
{
    private static Dictionary<string, Dictionary<string, string>>? localPresets;

    internal static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BroadcastMonitor", "TonePresets.json");

    internal static IReadOnlyDictionary<string, Dictionary<string, string>> LocalPresets
    {
        get
        {
            // The cache is null until the first read, and again after SaveLocal clears it.
            if (localPresets is null)
            {
                try
                {
                    localPresets = Load(FilePath);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                    System.Text.Json.JsonException)
                {
                    localPresets = new Dictionary<string, Dictionary<string, string>>(
                        StringComparer.OrdinalIgnoreCase);
                }
            }
            return localPresets;
        }
    }

    internal static bool SaveLocal(string name, IReadOnlyDictionary<string, string> settings, bool replace)
    {
        // When replace is false, an existing name (matched case-insensitively) leaves the file
        // untouched and returns false; the check reads the file itself, not the cache.
        if (!replace && TonePresetLibrary.Load(FilePath).ContainsKey(name)) return false;
        TonePresetLibrary.Save(FilePath, name, settings);
        // Clearing the cache makes the next LocalPresets read pick up the new entry.
        localPresets = null;
        return true;
    }

    internal static Dictionary<string, Dictionary<string, string>> Load(string path)
    {
        var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        // A missing file yields an empty, case-insensitive map.
        if (!File.Exists(path)) return result;
        var loaded = System.Text.Json.JsonSerializer.Deserialize<
            Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path));
        foreach (var (name, value) in loaded ?? new())
        {
            // Blank names and null settings from the JSON are dropped; because keys are
            // case-insensitive, "Ref" and "ref" collapse into one entry and the later one wins.
            if (!string.IsNullOrWhiteSpace(name) && value is not null) result[name] = value;
        }
        return result;
    }

    internal static void Save(string path, string name, IReadOnlyDictionary<string, string> settings)
    {
        var presets = TonePresetLibrary.Load(path);
        var next = new Dictionary<string, string>(settings);
        // The output device key is stripped, so saved presets carry no device choice.
        next.Remove("audioOutputDevice");
        presets[name] = next;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The unique temp name sits beside the target, so a failed write leaves the old file in
        // place instead of a half-written one.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(presets,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, path, true);
        }
        finally
        {
            // This removes the temp file after a failed write or move; after a successful move it
            // no longer exists.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// "reference" supplies no keys, and its summary matches the record defaults of 1000 Hz and −12
    /// dB.
    /// </summary>
    internal static IReadOnlyList<(string Name, string Summary, IReadOnlyDictionary<string, string> Settings)>
        BuiltIn { get; } =
        [
            ("reference", "1 kHz reference · −12 dBFS", new Dictionary<string, string>()),
            ("pink-noise", "Pink noise · −12 dBFS", new Dictionary<string, string>
            {
                ["signal"] = nameof(ToneSignal.PinkNoise),
            }),
            ("full-sweep", "20 Hz–20 kHz sweep · 10 s", new Dictionary<string, string>
            {
                ["baseHz"] = "20", ["targetHz"] = "20000", ["sweep"] = "True", ["sweepSeconds"] = "10",
            }),
            ("burst", "1 kHz burst · 1 s on / 1 s off", new Dictionary<string, string>
            {
                ["burst"] = "True",
            }),
        ];
}

/// <summary>Immutable parameters for one tone path.</summary>
internal sealed record ToneSettings(
    ToneSignal Signal = ToneSignal.Sine,
    double BaseHz = 1000,
    double TargetHz = 20000,
    double LevelDb = -12,
    bool Sweep = false,
    double SweepSeconds = 5,
    ToneSweepCurve Curve = ToneSweepCurve.Logarithmic,
    ToneSweepRepeat Repeat = ToneSweepRepeat.Once,
    double PanPercent = 50,
    bool InvertRight = false,
    bool Burst = false,
    double BurstSeconds = 2,
    double DutyPercent = 50,
    bool ChannelIdentification = false)
{
    /// <summary>
    /// This relies on enum order: PinkNoise and every member declared after it count as noise.
    /// </summary>
    internal bool IsNoise => (int)Signal >= (int)ToneSignal.PinkNoise;
}

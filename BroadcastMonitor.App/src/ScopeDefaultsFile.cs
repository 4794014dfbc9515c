using System.IO;
using System.Text.Json;

namespace BroadcastMonitor.App;

/// <summary>
/// Saved scope defaults: one settings map per scope module, overlaid on the factory settings when
/// a scope is reset or created. Written whole through a temporary file.
/// </summary>
internal sealed class ScopeDefaultsFile
{
    private const long MaxFileBytes = 16L * 1024 * 1024;

    public int Version { get; set; } = 1;
    public Dictionary<string, Dictionary<string, string>> Scopes { get; set; } = [];

    internal static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BroadcastMonitor", "ScopeDefaults.json");

    internal static ScopeDefaultsFile Load(string path)
    {
        if (!File.Exists(path)) return new();
        if (new FileInfo(path).Length > MaxFileBytes) throw new InvalidDataException("Scope defaults file is too large.");
        var loaded = JsonSerializer.Deserialize<ScopeDefaultsFile>(File.ReadAllText(path));
        if (loaded is null || loaded.Version != 1 || loaded.Scopes is null ||
            loaded.Scopes.Any(pair => string.IsNullOrWhiteSpace(pair.Key) || pair.Value is null || pair.Value.Values.Any(value => value is null)))
            throw new InvalidDataException("Unsupported or invalid scope defaults.");
        return loaded;
    }

    /// <summary>Replaces one module's defaults and keeps the others; an unreadable file is not overwritten.</summary>
    internal static void Save(string path, string moduleId, IReadOnlyDictionary<string, string> settings)
    {
        var file = Load(path);
        file.Scopes[moduleId] = new(settings);
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full + ".tmp", JsonSerializer.Serialize(file, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(full + ".tmp", full, true);
    }

    /// <summary>Text to speech's saved defaults, or none when the file is missing or unreadable.</summary>
    internal static IReadOnlyDictionary<string, string> LoadSpeechDefaults(string? path)
    {
        try { return Load(path ?? FilePath).Scopes.GetValueOrDefault("text-to-speech") ?? []; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException) { return new Dictionary<string, string>(); }
    }
}

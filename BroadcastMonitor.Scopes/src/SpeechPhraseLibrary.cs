using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// The saved announcement phrases of the Text to Speech scope, kept as a JSON array of strings in
/// the user's Phrases.json. A file that cannot be read leaves the list empty and says why in
/// LoadError; Save replaces the file whole.
/// </summary>
public sealed class SpeechPhraseLibrary
{
    internal static readonly SpeechPhraseLibrary Default = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BroadcastMonitor", "Phrases.json"));
    private readonly string path;
    private readonly ObservableCollection<string> items = [];

    public SpeechPhraseLibrary(string path)
    {
        this.path = path;
        Items = new ReadOnlyObservableCollection<string>(items);
        try
        {
            if (File.Exists(path))
                foreach (var phrase in JsonSerializer.Deserialize<string[]>(File.ReadAllText(path)) ?? [])
                    if (!string.IsNullOrWhiteSpace(phrase)) items.Add(phrase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            LoadError = "Saved phrases could not be read: " + ex.Message;
        }
    }

    public ReadOnlyObservableCollection<string> Items { get; }
    public string? LoadError { get; }

    public void Save(IReadOnlyList<string> phrases)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(phrases));
        File.Move(temporary, path, true);
        items.Clear();
        foreach (var phrase in phrases) items.Add(phrase);
    }
}

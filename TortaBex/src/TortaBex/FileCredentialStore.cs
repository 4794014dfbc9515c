using System.Text.Json;
using Licensing.Serialization;

namespace TortaBex;

/// <summary>
/// Keeps the saved credential as one JSON file, by default in the user's local application data
/// under TortaBex/&lt;ProductKey&gt;. With no file yet, a fresh credential with a new installation id
/// is returned.
/// </summary>
internal sealed class FileCredentialStore(AuthOptions options, string? directory) : ICredentialStore
{
    private readonly string folder = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "TortaBex", options.ProductKey);

    private string FilePath => Path.Combine(folder, "credential.json");

    public SavedCredential GetSavedCredential()
    {
        if (!File.Exists(FilePath)) return new(Guid.NewGuid().ToString("N"), null, null, null, null, null);
        try { return JsonSerializer.Deserialize(File.ReadAllText(FilePath), JsonOptions.For<SavedCredential>()) ?? throw new JsonException("Empty credential."); }
        catch (JsonException e) { throw new CredentialStorageException("The saved license state is unreadable: " + e.Message); }
    }

    /// <summary>
    /// Written to a temporary file first and moved over the old one, so a failed write leaves the
    /// previous credential in place.
    /// </summary>
    public void SetSavedCredential(SavedCredential credential)
    {
        Directory.CreateDirectory(folder);
        var temp = FilePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(credential, JsonOptions.For<SavedCredential>()));
        File.Move(temp, FilePath, true);
    }
}

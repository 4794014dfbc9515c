using System.Text.Json;
using BroadcastMonitor.Sony;
#if WINDOWS
using System.Runtime.Versioning;
using BroadcastMonitor.Aja;
#endif

namespace BroadcastMonitor.App;
internal interface ISonyCredentialStore
{
    SonyConnectionSettings? Load(SonyCameraInfo camera);
    void Save(SonyCameraInfo camera, SonyConnectionSettings settings);
    void Delete(SonyCameraInfo camera);
}

/// <summary>Each saved Sony camera's connection settings in the Windows Credential Manager, one entry a camera.</summary>
internal sealed class SonyCredentialStore : ISonyCredentialStore
{
    private static string Target(SonyCameraInfo camera) => "BroadcastMonitor/Sony/" + camera.Id;

    public SonyConnectionSettings? Load(SonyCameraInfo camera)
    {
        var json = WindowsCredential.Load(Target(camera));
        if (json is null) return null;
        try { return JsonSerializer.Deserialize<SonyConnectionSettings>(json); }
        catch (JsonException) { throw new InvalidOperationException("The camera's saved connection settings are invalid. Add the camera again."); }
    }

    public void Save(SonyCameraInfo camera, SonyConnectionSettings settings)
    {
        settings.Validate(camera);
        WindowsCredential.Save(Target(camera), camera.Id, JsonSerializer.Serialize(settings));
    }

    public void Delete(SonyCameraInfo camera) => WindowsCredential.Delete(Target(camera));
}

internal interface IAppUpdateBackend
{
    bool IsInstalled { get; }
    string CurrentVersion { get; }
    string NotesMarkdown { get; }
    Task<string> PrepareAsync(Action<int> progress, CancellationToken cancellationToken);
    void ApplyAfterExit();
}

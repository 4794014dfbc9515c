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

internal interface IAppUpdateBackend
{
    bool IsInstalled { get; }
    string CurrentVersion { get; }
    string NotesMarkdown { get; }
    Task<string> PrepareAsync(Action<int> progress, CancellationToken cancellationToken);
    void ApplyAfterExit();
}

using System.Text.Json;
using BroadcastMonitor.CommonInputs;
#if WINDOWS
using System.Runtime.Versioning;
using BroadcastMonitor.Aja;
#endif

namespace BroadcastMonitor.App;
internal interface IAiCredentialStore
{
    string? Load(AiProvider provider);
    void Save(AiProvider provider, string key);
    void Delete(AiProvider provider);
}

internal interface ISpeechAccountStore
{
    SpeechAccount Load(SpeechProvider provider);
    void Save(SpeechProvider provider, SpeechAccount account);
    void Delete(SpeechProvider provider);
}

/// <summary>AI provider keys in the Windows Credential Manager, one entry per provider.</summary>
internal sealed class AiCredentialStore : IAiCredentialStore
{
    private static string Target(AiProvider provider) => "BroadcastMonitor/AI/" + provider;
    public string? Load(AiProvider provider) => WindowsCredential.Load(Target(provider));
    public void Save(AiProvider provider, string key) => WindowsCredential.Save(Target(provider), provider.ToString(), key);
    public void Delete(AiProvider provider) => WindowsCredential.Delete(Target(provider));
}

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

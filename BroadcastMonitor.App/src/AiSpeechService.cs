/*
 * Lists the voices available from the linked speech providers and turns a SpeechRequest into audio
 * bytes. GetVoices merges fixed voice lists for OpenAI and Gemini with Grok, ElevenLabs and Azure
 * catalogs that are kept in memory, loaded from an optional disk cache, or shown as ":pending"
 * placeholders. RefreshVoicesAsync downloads fresh catalogs in one shared background task and
 * raises VoicesChanged whenever a catalog is stored. GenerateAsync reads the provider prefix of
 * the voice id and sends the request to the matching provider over HTTP, or through a realtime
 * socket for OpenAI. The Grok fields, speechCatalogs, diskAttempts and catalogRefreshTask are
 * shared between callers and guarded by catalogGate, and HTTP bodies read here are streamed into
 * memory up to a byte cap.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Xml.Linq;
using System.Text;
using BroadcastMonitor.Scopes;
using NAudio.Wave;

namespace BroadcastMonitor.App;

internal sealed class AiSpeechService : ICloudSpeechService
{
    private readonly IAiCredentialStore credentialStore;
    private readonly HttpClient httpClient;
    private readonly ISpeechAccountStore accounts;
    /// <summary>
    /// Optional socket factory; when it is null, GenerateAsync uses
    /// OpenAiRealtimeSpeech.ConnectAsync with the shared HttpClient instead.
    /// </summary>
    private readonly Func<Uri, string, CancellationToken, Task<System.Net.WebSockets.WebSocket>>? connectRealtime;
    /// <summary>
    /// Optional disk cache; every use goes through a null-conditional call, so without it catalogs
    /// live only in memory.
    /// </summary>
    private readonly SpeechVoiceCatalogCache? catalogCache;
    /// <summary>
    /// Guards grokVoices, grokFingerprint, speechCatalogs, diskAttempts and catalogRefreshTask,
    /// which refresh tasks and GetVoices callers touch concurrently.
    /// </summary>
    private readonly object catalogGate = new();
    /// <summary>
    /// Each catalog is stored with the account it was downloaded for; lookups use it only while
    /// that account equals the current one, so a changed key or region makes the entry stale.
    /// </summary>
    private readonly Dictionary<SpeechProvider, (SpeechAccount Account, IReadOnlyList<SpeechVoice> Voices)> speechCatalogs = [];
    internal const string OpenAiModel = "gpt-realtime-2.1-mini";
    internal const string GeminiModel = "gemini-3.8-flash-tts";
    internal const string ElevenLabsModel = "eleven_multilingual_v2";
    /// <summary>
    /// Null means no downloaded or cached Grok catalog; grokFingerprint records the key the list
    /// belongs to.
    /// </summary>
    private IReadOnlyList<SpeechVoice>? grokVoices;
    private string? grokFingerprint;
    /// <summary>
    /// The one catalog refresh in flight, shared by all concurrent RefreshVoicesAsync callers.
    /// </summary>
    private Task? catalogRefreshTask;
    /// <summary>
    /// Last fingerprint per provider name for which the disk cache was tried, so GetVoices reads
    /// the disk at most once per credential set rather than on every call.
    /// </summary>
    private readonly Dictionary<string, string> diskAttempts = [];

    public AiSpeechService(IAiCredentialStore credentials, HttpClient client, ISpeechAccountStore? speechAccounts = null, Func<Uri, string, CancellationToken, Task<System.Net.WebSockets.WebSocket>>? realtimeConnect = null, SpeechVoiceCatalogCache? catalogCache = null) { credentialStore = credentials; httpClient = client; connectRealtime = realtimeConnect; this.catalogCache = catalogCache; accounts = speechAccounts ?? new SpeechAccountStore(); }

    /// <summary>
    /// Downloads the Grok voice list and maps each entry to a voice id of the form
    /// "Grok:tts:&lt;voice_id&gt;". Without a key it clears the memory and disk catalogs instead.
    /// </summary>
    private async Task RefreshGrokAsync(CancellationToken token)
    {
        var key = credentialStore.Load(AiProvider.Grok);
        if (string.IsNullOrWhiteSpace(key))
        {
            lock (catalogGate) { grokVoices = null; grokFingerprint = null; }
            catalogCache?.Remove("Grok");
            return;
        }
        using var message = new HttpRequestMessage(HttpMethod.Get, "https://api.x.ai/v1/tts/voices");
        message.Headers.Authorization = new("Bearer", key);
        using var response = await httpClient.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"Voice catalog returned HTTP {(int)response.StatusCode}.");
        using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        using var body = new MemoryStream();
        var buffer = new byte[8192];
        while (await stream.ReadAsync(buffer, token).ConfigureAwait(false) is var count && count > 0)
        {
            // Checked before writing, so the body never exceeds 1,048,576 bytes; for example,
            // 1,045,000 bytes buffered plus an 8,192-byte read throws.
            if (body.Length + count > 1_048_576) throw new InvalidOperationException("Voice catalog exceeds the size limit.");
            body.Write(buffer, 0, count);
        }
        using var document = JsonDocument.Parse(body.ToArray());
        var remote = document.RootElement.GetProperty("voices").EnumerateArray().Select(voice => new SpeechVoice($"Grok:tts:{voice.GetProperty("voice_id").GetString()}", $"Grok · {voice.GetProperty("name").GetString()}", false, true, false, .7, 1.5, true, false, false, false)).ToArray();
        // The key is read again after the download. If it changed meanwhile, the result is dropped
        // so a catalog for the old key is never stored or announced.
        if (credentialStore.Load(AiProvider.Grok) == key)
        {
            // Built the same way as in HydrateGrok, so a catalog saved here is found there for the
            // same key.
            var fingerprint = SpeechVoiceCatalogCache.Fingerprint("Grok", key, "");
            lock (catalogGate) { grokVoices = remote; grokFingerprint = fingerprint; }
            catalogCache?.Save("Grok", fingerprint, "Grok:tts:", remote);
            VoicesChanged?.Invoke();
        }
    }

    public event Action? VoicesChanged;
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is true when any listed voice is a placeholder, or
    /// when a Grok key exists but the built-in fallback list is in use. It calls GetVoices, which
    /// may read the disk cache.
    /// </summary>
    public bool NeedsVoiceRefresh => GetVoices().Any(voice => voice.Id.EndsWith(":pending", StringComparison.Ordinal)) || grokVoices is null && !string.IsNullOrWhiteSpace(credentialStore.Load(AiProvider.Grok));
    public Task RefreshVoicesAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // An unfinished task is reused, so concurrent calls share one download. The caller's token
        // cancels only its own wait; the refresh itself is bounded by the 30-second deadline in
        // RefreshCatalogAsync.
        lock (catalogGate) { catalogRefreshTask = catalogRefreshTask is null || catalogRefreshTask.IsCompleted ? RefreshCatalogAsync() : catalogRefreshTask; return catalogRefreshTask.WaitAsync(token); }
    }

    /// <summary>
    /// GetVoices is called first so speechCatalogs drops removed accounts and tries the disk cache
    /// for new ones before listeners re-read the list.
    /// </summary>
    internal void AccountsChanged() { GetVoices(); VoicesChanged?.Invoke(); }

    internal async Task RefreshChangedAccountsAsync(CancellationToken token)
    {
        Task? active;
        lock (catalogGate) active = catalogRefreshTask;
        // A running refresh may have started with the old accounts, so it is awaited and then a
        // new one is started. Its errors are ignored unless this caller cancelled, so the fresh
        // refresh always runs.
        if (active is not null && !active.IsCompleted) try { await active.WaitAsync(token).ConfigureAwait(false); } catch (Exception) when (!token.IsCancellationRequested) { }
        await RefreshVoicesAsync(token).ConfigureAwait(false);
    }

    private async Task RefreshCatalogAsync()
    {
        // The deadline belongs to the task and not to any caller, because several callers may be
        // awaiting the same refresh.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await RefreshCatalogCoreAsync(deadline.Token).ConfigureAwait(false);
    }

    private async Task RefreshCatalogCoreAsync(CancellationToken token)
    {
        // Turns any failure other than cancellation into a message, so one provider's failure does
        // not stop the others.
        async Task<string?> RefreshGrok()
        {
            try { await RefreshGrokAsync(token).ConfigureAwait(false); return null; }
            catch (Exception exception) when (exception is not OperationCanceledException) { return $"Grok: {exception.Message}"; }
        }
        async Task<string?> RefreshSpeech(SpeechProvider provider)
        {
            try
            {
                var account = accounts.Load(provider);
                // A removed account clears both the memory and the disk catalog for that provider.
                if (account is null) { lock (catalogGate) speechCatalogs.Remove(provider); catalogCache?.Remove(provider.ToString()); return null; }
                var stamp = Stamp(provider, account);
                var voices = provider == SpeechProvider.ElevenLabs
                    ? await LoadElevenLabsAsync(account, token).ConfigureAwait(false)
                    : await LoadAzureAsync(account, token).ConfigureAwait(false);
                // Same guard as for Grok: the result is stored, saved and announced only if the
                // account still compares equal to the one used for the download.
                if (accounts.Load(provider) == account) { lock (catalogGate) speechCatalogs[provider] = (account, voices); catalogCache?.Save(provider.ToString(), stamp, Prefix(provider, account), voices); VoicesChanged?.Invoke(); }
                return null;
            }
            catch (Exception exception) when (exception is not OperationCanceledException) { return $"{provider}: {exception.Message}"; }
        }
        // One Grok task plus one task per SpeechProvider value run at once. After all finish, the
        // non-null messages are joined with " · ", for example "Grok: … · AzureSpeech: …", into
        // one exception. Cancellations are not caught and surface through WhenAll.
        string?[] failures = await Task.WhenAll(new[] { RefreshGrok() }.Concat(Enum.GetValues<SpeechProvider>().Select(RefreshSpeech)).ToArray()).ConfigureAwait(false);
        if (failures.Any(failure => failure is not null)) throw new InvalidOperationException(string.Join(" · ", failures.Where(failure => failure is not null)));
    }

    /// <summary>
    /// Appends ElevenLabs and Azure voices for the accounts that exist, loading a cached catalog
    /// when memory has none for the current account.
    /// </summary>
    private void AddSpeechVoices(List<SpeechVoice> voices)
    {
        foreach (var provider in Enum.GetValues<SpeechProvider>())
        {
            var account = accounts.Load(provider);
            if (account is null)
            {
                lock (catalogGate)
                {
                    speechCatalogs.Remove(provider);
                }
                continue;
            }
            lock (catalogGate)
            {
                var stamp = Stamp(provider, account);
                // The disk is read only when memory lacks a catalog for this exact account and
                // this stamp has not been tried yet, so a cache miss is not retried on every call.
                if ((!speechCatalogs.TryGetValue(provider, out var catalog) || catalog.Account != account) && diskAttempts.GetValueOrDefault(provider.ToString()) != stamp)
                {
                    diskAttempts[provider.ToString()] = stamp;
                    var cachedVoices = catalogCache?.Load(provider.ToString(), stamp, Prefix(provider, account));
                    if (cachedVoices is not null) speechCatalogs[provider] = (account, cachedVoices);
                }
                // With no usable catalog, a single placeholder is added, for example
                // "ElevenLabs:eleven_multilingual_v2:pending". Its ":pending" suffix is what
                // NeedsVoiceRefresh looks for.
                if (speechCatalogs.TryGetValue(provider, out catalog) && catalog.Account == account) voices.AddRange(catalog.Voices);
                else voices.Add(new($"{provider}:{(provider == SpeechProvider.ElevenLabs ? ElevenLabsModel : account.Region)}:pending", $"{provider} · refresh catalog to load voices", false, false, false, .25, 4, false, false, false, false));
            }
        }
    }

    /// <summary>
    /// Combines provider, key and region, so changing either credential invalidates the cached
    /// catalog.
    /// </summary>
    private static string Stamp(SpeechProvider provider, SpeechAccount account) => SpeechVoiceCatalogCache.Fingerprint(provider.ToString(), account.ApiKey, account.Region);
    /// <summary>
    /// Matches the id prefix of that provider's catalog voices: the region for Azure and the model
    /// for ElevenLabs. It is passed to every cache Save and Load.
    /// </summary>
    private static string Prefix(SpeechProvider provider, SpeechAccount account) => $"{provider}:{(provider == SpeechProvider.AzureSpeech ? account.Region : ElevenLabsModel)}:";

    /// <summary>
    /// Makes grokVoices match the current Grok key. It clears the list when there is no key, keeps
    /// it when the fingerprint matches, and otherwise drops it and tries the disk once per
    /// fingerprint.
    /// </summary>
    private void HydrateGrok()
    {
        var key = credentialStore.Load(AiProvider.Grok);
        lock (catalogGate)
        {
            if (string.IsNullOrWhiteSpace(key)) { grokVoices = null; grokFingerprint = null; return; }
            var fingerprint = SpeechVoiceCatalogCache.Fingerprint("Grok", key, "");
            if (grokFingerprint == fingerprint) return;
            grokVoices = null; grokFingerprint = null;
            if (diskAttempts.GetValueOrDefault("Grok") == fingerprint) return;
            diskAttempts["Grok"] = fingerprint;
            var cached = catalogCache?.Load("Grok", fingerprint, "Grok:tts:");
            if (cached is not null) { grokVoices = cached; grokFingerprint = fingerprint; }
        }
    }

    /// <summary>
    /// Builds a new list on each call, in the order OpenAI, Gemini, Grok, then the account-based
    /// providers, including only providers whose credentials are set.
    /// </summary>
    public IReadOnlyList<SpeechVoice> GetVoices()
    {
        HydrateGrok();
        var voices = new List<SpeechVoice>();
        if (!string.IsNullOrWhiteSpace(credentialStore.Load(AiProvider.OpenAI)))
            foreach (var name in OpenAiSpeechVoices.Names) voices.Add(OpenAiSpeechVoices.Voice(name));
        if (!string.IsNullOrWhiteSpace(credentialStore.Load(AiProvider.Gemini)))
            foreach (var name in "Zephyr Puck Charon Kore Fenrir Leda Orus Aoede Callirrhoe Autonoe Enceladus Iapetus Umbriel Algieba Despina Erinome Algenib Rasalgethi Laomedeia Achernar Alnilam Schedar Gacrux Pulcherrima Achird Zubenelgenubi Vindemiatrix Sadachbia Sadaltager Sulafat".Split(' '))
                voices.Add(new($"Gemini:gemini-3.8-flash-tts:{name}", $"Gemini · {name}", false, false, true, .25, 4, true, false, false, false));
        // Until a catalog is downloaded or cached, the Grok section falls back to five built-in
        // voice ids.
        if (!string.IsNullOrWhiteSpace(credentialStore.Load(AiProvider.Grok))) voices.AddRange(grokVoices ?? new[] { "eve", "ara", "rex", "sal", "leo" }.Select(voice => new SpeechVoice($"Grok:tts:{voice}", $"Grok · {voice}", false, true, false, .7, 1.5, true, false, false, false)).ToArray());
        AddSpeechVoices(voices);
        return voices;
    }

    public async Task<byte[]> GenerateAsync(SpeechRequest request, CancellationToken cancellationToken)
    {
        // Voice ids begin with the provider name. OpenAI uses the realtime socket, ElevenLabs and
        // Azure use account-based requests, and Gemini and Grok continue below.
        if (request.Voice.Id.StartsWith("OpenAI:", StringComparison.Ordinal))
        {
            var openAiKey = credentialStore.Load(AiProvider.OpenAI);
            if (string.IsNullOrWhiteSpace(openAiKey)) throw new InvalidOperationException("Link OpenAI in App settings → AI setup.");
            return await OpenAiRealtimeSpeech.GenerateAsync(request, openAiKey, connectRealtime ?? ((endpoint, secret, token) => OpenAiRealtimeSpeech.ConnectAsync(httpClient, endpoint, secret, token)), cancellationToken).ConfigureAwait(false);
        }
        if (request.Voice.Id.StartsWith("ElevenLabs:", StringComparison.Ordinal) || request.Voice.Id.StartsWith("AzureSpeech:", StringComparison.Ordinal)) return await GenerateSpeechProviderAsync(request, cancellationToken).ConfigureAwait(false);
        // Gemini and Grok ids must split into exactly three parts; "Grok:tts:eve" gives provider
        // Grok, model "tts" and voice "eve". Any other provider name is rejected here.
        var parts = request.Voice.Id.Split(':');
        if (parts.Length != 3 || !Enum.TryParse<AiProvider>(parts[0], out var provider) || provider is not (AiProvider.Gemini or AiProvider.Grok)) throw new InvalidOperationException("This speech provider is unavailable.");
        var key = credentialStore.Load(provider);
        if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("Link this provider in App settings → AI setup.");
        using var message = CreateRequest(provider, parts[1], parts[2], request);
        // Gemini takes its key in a custom header, while Grok uses a Bearer token.
        if (provider == AiProvider.Gemini) message.Headers.Add("x-goog-api-key", key);
        else message.Headers.Authorization = new("Bearer", key);
        using var response = await httpClient.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"Speech provider returned HTTP {(int)response.StatusCode}. Check AI setup, billing and voice access.");
        using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var body = new MemoryStream();
        var buffer = new byte[8192]; int read;
        while ((read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) != 0)
        {
            // This path allows up to 48 MiB, larger than the 32 MiB that SendSpeechAsync allows
            // for the account-based providers.
            if (body.Length + read > 48 * 1024 * 1024) throw new InvalidOperationException("Speech audio exceeds the size limit.");
            body.Write(buffer, 0, read);
        }
        if (provider == AiProvider.Gemini)
        {
            using var document = JsonDocument.Parse(body.ToArray());
            // The Gemini reply is JSON. Among the "model_output" steps, the content items are
            // flattened and the last one of type "audio" is taken; Last throws if there is none.
            // Its base64 "data" is decoded into the returned bytes.
            var audio = document.RootElement.GetProperty("steps").EnumerateArray().Where(step => step.GetProperty("type").GetString() == "model_output")
                .SelectMany(step => step.GetProperty("content").EnumerateArray()).Last(item => item.GetProperty("type").GetString() == "audio");
            return Convert.FromBase64String(audio.GetProperty("data").GetString()!);
        }
        // For Grok the body is returned as is; CreateRequest asked for WAV at 24,000 Hz.
        return body.ToArray();
    }

    /// <summary>
    /// Builds the POST for Gemini or Grok. The model argument is used only for Gemini, and Grok
    /// receives the request speed. Any other provider throws.
    /// </summary>
    internal static HttpRequestMessage CreateRequest(AiProvider provider, string model, string voice, SpeechRequest request) => provider switch
    {
        AiProvider.Gemini => new(HttpMethod.Post, "https://generativelanguage.googleapis.com/v1beta/interactions")
        {
            Content = JsonContent.Create(new
            {
                model,
                input = new[] { new { type = "user_input", content = new[] { new { type = "text", text = request.Text, metadata = new[] { new { type = "speech_metadata", value = request.Style } } } } } },
                response_modalities = new { type = "audio" },
                generation_config = new { speech_config = new[] { new { voice } } }
            })
        },
        AiProvider.Grok => new(HttpMethod.Post, "https://api.x.ai/v1/tts")
        {
            Content = JsonContent.Create(new { text = request.Text, voice_id = voice, language = "auto", speed = request.Speed, output_format = new { codec = "wav", sample_rate = 24000 } })
        },
        _ => throw new InvalidOperationException("Unsupported speech provider.")
    };

    internal static bool ValidPreviewUrl(string? value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0 && !uri.IsLoopback && uri.HostNameType == UriHostNameType.Dns && uri.Host.Contains('.') && !uri.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase) && !uri.Host.EndsWith(".local", StringComparison.OrdinalIgnoreCase);

    public async Task<byte[]> LoadPreviewAsync(SpeechVoice voice, CancellationToken token)
    {
        // Only ElevenLabs voices carry a PreviewUrl here, and the URL is checked again before it
        // is fetched.
        if (!voice.Id.StartsWith("ElevenLabs:", StringComparison.Ordinal) || !ValidPreviewUrl(voice.PreviewUrl)) throw new InvalidOperationException("This voice has no supported provider recording. Choose a test sentence instead.");
        using var message = new HttpRequestMessage(HttpMethod.Get, voice.PreviewUrl);
        byte[] encoded;
        try
        {
            encoded = await SendSpeechAsync(message, 16 * 1024 * 1024, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { throw new InvalidOperationException("Could not download the provider recording. Refresh the voice catalog or choose a test sentence."); }
        // Decoding runs on the thread pool so this call does not block on audio processing.
        return await Task.Run(() => DecodePreview(encoded, token), token).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the clip as WAV when the first 12 bytes carry the RIFF and WAVE markers, otherwise as
    /// MP3. It rewrites the decoded audio as a WAV file in the reader's WaveFormat. Any failure
    /// except cancellation is reported as an unsupported clip.
    /// </summary>
    internal static byte[] DecodePreview(byte[] encoded, CancellationToken token)
    {
        try
        {
            using var source = new MemoryStream(encoded, false);
            using WaveStream provider = encoded.Length >= 12 && encoded.AsSpan(0, 4).SequenceEqual("RIFF"u8) && encoded.AsSpan(8, 4).SequenceEqual("WAVE"u8) ? new WaveFileReader(source) : new Mp3FileReader(source);
            using var output = new MemoryStream();
            // The writer is disposed before ToArray, so the WAV header's length fields are
            // complete in the returned bytes.
            using (var writer = new WaveFileWriter(output, provider.WaveFormat))
            {
                var buffer = new byte[16 * 1024]; int read;
                while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    // Caps the written output at 33,554,304 bytes, which is 32 MiB minus 128.
                    if (output.Length + read > 32 * 1024 * 1024 - 128) throw new InvalidDataException("Provider recording exceeds the audio size limit.");
                    writer.Write(buffer, 0, read);
                }
            }
            token.ThrowIfCancellationRequested();
            return output.ToArray();
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { throw new InvalidDataException("The provider recording is not a supported WAV or MP3 clip. Choose a test sentence instead."); }
    }


    /// <summary>
    /// Follows next_page_token through up to 100 pages of 100 voices, tracking each token seen.
    /// Duplicate voice ids across pages are removed before returning.
    /// </summary>
    private async Task<IReadOnlyList<SpeechVoice>> LoadElevenLabsAsync(SpeechAccount account, CancellationToken token)
    {
        const int MaximumPages = 100;
        var voices = new List<SpeechVoice>();
        var continuation = "";
        var seen = new HashSet<string>();
        for (var page = 0; page < MaximumPages; page++)
        {
            using var message = new HttpRequestMessage(HttpMethod.Get, "https://api.elevenlabs.io/v2/voices?page_size=100&include_total_count=false" + (continuation.Length == 0 ? "" : "&next_page_token=" + Uri.EscapeDataString(continuation)));
            message.Headers.Add("xi-api-key", account.ApiKey);
            using var document = JsonDocument.Parse(await SendSpeechAsync(message, 8 * 1024 * 1024, token).ConfigureAwait(false));
            foreach (var voice in document.RootElement.GetProperty("voices").EnumerateArray())
            {
                // A preview URL that fails ValidPreviewUrl is stored as null, so LoadPreviewAsync
                // later rejects that voice.
                voices.Add(new("ElevenLabs:eleven_multilingual_v2:" + voice.GetProperty("voice_id").GetString(), "ElevenLabs · " + voice.GetProperty("name").GetString(), false, true, false, .7, 1.2, true, false, false, true) { PreviewUrl = voice.TryGetProperty("preview_url", out var value) && ValidPreviewUrl(value.GetString()) ? value.GetString() : null });
            }
            if (!document.RootElement.TryGetProperty("has_more", out var more) || !more.GetBoolean()) return voices.DistinctBy(voice => voice.Id).ToArray();
            continuation = document.RootElement.GetProperty("next_page_token").GetString() ?? "";
            // An empty token or one seen before would make the loop fetch the same pages again, so
            // either case throws.
            if (string.IsNullOrWhiteSpace(continuation) || !seen.Add(continuation)) throw new InvalidOperationException("The voice catalog returned an invalid page token.");
        }
        throw new InvalidOperationException("The voice catalog exceeds the supported 100 pages.");
    }

    /// <summary>
    /// Keeps only voices whose VoiceType is "Neural", with ids
    /// "AzureSpeech:&lt;region&gt;:&lt;ShortName&gt;". It also records each voice's locale, style,
    /// role and secondary-locale lists, which AzureSsml later checks.
    /// </summary>
    private async Task<IReadOnlyList<SpeechVoice>> LoadAzureAsync(SpeechAccount account, CancellationToken token)
    {
        account.Validate(SpeechProvider.AzureSpeech);
        using var message = new HttpRequestMessage(HttpMethod.Get, AzureBase(account.Region) + "cognitiveservices/voices/list");
        message.Headers.Add("Ocp-Apim-Subscription-Key", account.ApiKey);
        using var document = JsonDocument.Parse(await SendSpeechAsync(message, 8 * 1024 * 1024, token).ConfigureAwait(false));
        return document.RootElement.EnumerateArray().Where(voice => voice.GetProperty("VoiceType").GetString() == "Neural")
            .Select(voice => new SpeechVoice("AzureSpeech:" + account.Region + ":" + voice.GetProperty("ShortName").GetString(), "Azure · " + voice.GetProperty("DisplayName").GetString() + " · " + voice.GetProperty("Locale").GetString(), false, true, false, .5, 2, true, true, true, false, voice.GetProperty("Locale").GetString(), Strings(voice, "StyleList"), Strings(voice, "RolePlayList"), null, Strings(voice, "SecondaryLocaleList"))).ToArray();
    }

    /// <summary>
    /// A missing property yields an empty array instead of throwing.
    /// </summary>
    private static string[] Strings(JsonElement voice, string property) => voice.TryGetProperty(property, out var value) ? value.EnumerateArray().Select(item => item.GetString()!).ToArray() : [];

    private static string AzureBase(string region)
    {
        // The region becomes part of the host name, so it is validated before the URL is built.
        if (!SpeechAccount.ValidRegion(region)) throw new ArgumentException("Invalid Azure Speech region.");
        return "https://" + region + ".tts.speech.microsoft.com/";
    }

    private async Task<byte[]> GenerateSpeechProviderAsync(SpeechRequest request, CancellationToken token)
    {
        // The split is limited to three parts, so everything after the second colon stays the
        // voice name.
        var parts = request.Voice.Id.Split(':', 3);
        if (parts.Length != 3 || !Enum.TryParse<SpeechProvider>(parts[0], out var provider)) throw new InvalidOperationException("Invalid speech voice.");
        var account = accounts.Load(provider) ?? throw new InvalidOperationException("Add this speech account in App settings → AI setup.");
        account.Validate(provider);
        // When the request has no delivery settings, this default is used, the same one AzureSsml
        // uses.
        var delivery = request.Delivery ?? new SpeechDeliverySettings(.5, .75, 0, true, "", 1, "");
        if (provider == SpeechProvider.ElevenLabs)
        {
            // ElevenLabs ids embed the model; an id with any other model is rejected rather than
            // sent with a different one.
            if (parts[1] != ElevenLabsModel) throw new InvalidOperationException("Unsupported ElevenLabs speech model. Refresh the voice catalog.");
            using var message = new HttpRequestMessage(HttpMethod.Post, "https://api.elevenlabs.io/v1/text-to-speech/" + Uri.EscapeDataString(parts[2]) + "?output_format=wav_24000");
            message.Headers.Add("xi-api-key", account.ApiKey);
            message.Content = JsonContent.Create(new { text = request.Text, model_id = ElevenLabsModel, voice_settings = new { stability = delivery.Stability, similarity_boost = delivery.Similarity, style = delivery.StyleExaggeration, use_speaker_boost = delivery.SpeakerBoost, speed = request.Speed } });
            return await SendSpeechAsync(message, 32 * 1024 * 1024, token).ConfigureAwait(false);
        }
        // Azure ids embed the region they were listed for. A voice from another region is refused
        // and the user is told to refresh the catalog.
        if (parts[1] != account.Region) throw new InvalidOperationException("The Azure region changed. Refresh the voice catalog and choose a voice from this region.");
        using var azure = new HttpRequestMessage(HttpMethod.Post, AzureBase(account.Region) + "cognitiveservices/v1");
        azure.Headers.Add("Ocp-Apim-Subscription-Key", account.ApiKey);
        azure.Headers.Add("X-Microsoft-OutputFormat", "riff-24khz-16bit-mono-pcm");
        azure.Headers.UserAgent.ParseAdd("BroadcastMonitor");
        azure.Content = new StringContent(AzureSsml(request, parts[2]), Encoding.UTF8, "application/ssml+xml");
        return await SendSpeechAsync(azure, 32 * 1024 * 1024, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Wraps the text in SSML prosody. For rate, Speed 1.25 gives "+25%", 0.8 gives "-20%" and 1
    /// gives "0%"; for pitch, 3 gives "+3%". Volume is written unchanged.
    /// </summary>
    internal static string AzureSsml(SpeechRequest request, string voice)
    {
        var delivery = request.Delivery ?? new SpeechDeliverySettings(.5, .75, 0, true, "", 1, "");
        XNamespace speak = "http://www.w3.org/2001/10/synthesis", mstts = "https://www.w3.org/2001/mstts";
        var content = new XElement(speak + "prosody", new XAttribute("rate", ((request.Speed - 1) * 100).ToString("+0.##;-0.##;0", System.Globalization.CultureInfo.InvariantCulture) + "%"), new XAttribute("pitch", request.Pitch.ToString("+0;-0;0", System.Globalization.CultureInfo.InvariantCulture) + "%"), new XAttribute("volume", request.Volume), request.Text);
        // A style is applied only if the voice lists it. A role is checked and set only together
        // with a style, so a role without a style is ignored.
        if (delivery.AzureStyle.Length > 0)
        {
            if (!(request.Voice.Styles ?? []).Contains(delivery.AzureStyle)) throw new ArgumentException("Choose a speaking style supported by this Azure voice.");
            content = new XElement(mstts + "express-as", new XAttribute("style", delivery.AzureStyle), new XAttribute("styledegree", delivery.StyleDegree.ToString(System.Globalization.CultureInfo.InvariantCulture)), content);
            if (delivery.AzureRole.Length > 0)
            {
                if (!(request.Voice.Roles ?? []).Contains(delivery.AzureRole)) throw new ArgumentException("Choose a role supported by this Azure voice.");
                content.SetAttributeValue("role", delivery.AzureRole);
            }
        }
        // Sets xml:lang from the voice locale, falling back to "en-US", and declares the mstts
        // prefix used by express-as.
        return new XElement(speak + "speak", new XAttribute("version", "1.0"), new XAttribute(XNamespace.Xml + "lang", request.Voice.Locale ?? "en-US"), new XAttribute(XNamespace.Xmlns + "mstts", mstts.NamespaceName), new XElement(speak + "voice", new XAttribute("name", voice), content)).ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Shared by previews, catalogs and account-based synthesis. It throws on a non-success status
    /// and stops once more than maximumBytes would be buffered.
    /// </summary>
    private async Task<byte[]> SendSpeechAsync(HttpRequestMessage message, int maximumBytes, CancellationToken token)
    {
        using var response = await httpClient.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"Speech provider returned HTTP {(int)response.StatusCode}. Check its key, resource region, billing and voice permissions in AI setup.");
        using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        using var output = new MemoryStream();
        var buffer = new byte[8192]; int read;
        while ((read = await stream.ReadAsync(buffer, token).ConfigureAwait(false)) != 0)
        {
            if (output.Length + read > maximumBytes) throw new InvalidDataException("Speech provider response exceeds the size limit.");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }
}

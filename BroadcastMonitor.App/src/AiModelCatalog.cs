using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace BroadcastMonitor.App;

/// <summary>The model IDs a provider offers, read from its OpenAI-style models list.</summary>
internal sealed class AiModelCatalog(HttpClient client)
{
    internal async Task<IReadOnlyList<string>> ListAsync(AiSettings settings, string? key, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, settings.ApiBase + "models");
        if (settings.Provider == AiProvider.Claude)
        {
            request.Headers.Add("x-api-key", key);
            request.Headers.Add("anthropic-version", "2023-06-01");
        }
        else if (!string.IsNullOrWhiteSpace(key)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        using var response = await client.SendAsync(request, token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"The provider did not list its models (HTTP {(int)response.StatusCode}). Check the API key or address.");
        using var document = JsonDocument.Parse(await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false));
        return document.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array
            ? [.. data.EnumerateArray().Select(model => model.TryGetProperty("id", out var id) ? id.GetString() : null)
                .OfType<string>().Select(id => id.StartsWith("models/", StringComparison.Ordinal) ? id[7..] : id)
                .Where(AiSettings.ValidModel).Distinct().Order(StringComparer.Ordinal)]
            : [];
    }
}

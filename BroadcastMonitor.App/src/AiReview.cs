using System.Net.Http;
using System.Text;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.App;

/// <summary>An AI request the user can act on (rate limit, missing setup); its message is shown as is.</summary>
internal sealed class AiException(string message) : Exception(message);

/// <summary>Shot review and one-shot questions about a scope capture.</summary>
internal static class AiShotReview
{
    /// <summary>Enabled, with a model for the chosen provider and, where the provider needs one, a stored key.</summary>
    internal static bool IsConfigured(AiSettings settings, IAiCredentialStore credentials) =>
        settings.Enabled && !string.IsNullOrWhiteSpace(settings.Model) &&
        (!settings.RequiresKey || !string.IsNullOrWhiteSpace(credentials.Load(settings.Provider)));

    /// <summary>The question followed by the capture's metadata, which the answer must rest on.</summary>
    internal static string Question(string question, AiCapture capture) =>
        $"{question}\n\nCapture ({capture.FrameIndicator}):\n{capture.Metadata}";
}

/// <summary>One complete answer from the configured provider, sent through the shared chat client.</summary>
internal sealed class AiClient(HttpClient client, IAiCredentialStore credentials)
{
    internal async Task<string> CompleteAsync(AiSettings settings, string instructions, string question, AiCapture capture, CancellationToken cancellationToken = default)
    {
        if (!AiShotReview.IsConfigured(settings, credentials))
            throw new AiException("Configure a provider and model in App settings → AI setup.");
        var images = await Task.Run(() => capture.Encode(false), cancellationToken);
        return await new AiChatClient(client).SendAsync(settings, settings.RequiresKey ? credentials.Load(settings.Provider)! : "",
            capture.Metadata, images, [new AiChatMessage("user", question)], cancellationToken, instructions);
    }
}

/// <summary>Allows at most a number of committed requests in any minute; a slot counts only once committed.</summary>
internal sealed class AiRateLimiter(Func<DateTime> now, int perMinute)
{
    private readonly Queue<DateTime> committed = new();

    internal bool TryAcquire()
    {
        var cutoff = now() - TimeSpan.FromMinutes(1);
        while (committed.Count > 0 && committed.Peek() <= cutoff) committed.Dequeue();
        return committed.Count < perMinute;
    }

    internal void Commit() => committed.Enqueue(now());
}

/// <summary>What an AI request may read from a source.</summary>
internal enum AiDataKind { FrameStatistics }

/// <summary>What the common inputs offer for analysis: frame statistics need a compatible video source.</summary>
internal static class CommonInputCapabilityCatalog
{
    internal sealed record Capabilities(bool Video, bool Audio)
    {
        internal bool CanAnalyze(AiDataKind kind) => kind switch
        {
            AiDataKind.FrameStatistics => Video,
            _ => false
        };
    }

    internal static Capabilities Get(VideoInputDescriptor? input) =>
        new(input is { HasVideo: true, IsCompatible: true }, input is { HasAudio: true, IsCompatible: true });
}

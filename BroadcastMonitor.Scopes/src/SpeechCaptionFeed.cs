namespace BroadcastMonitor.Scopes;

/// <summary>
/// Transcribed speech shown as a caption: the latest published segment, kept until a newer one or
/// a clear replaces it.
/// </summary>
internal sealed class SpeechCaptionFeed
{
    private string text = "";

    internal void Publish(string? segment) => Volatile.Write(ref text, segment?.Trim() ?? "");
    internal string Read() => Volatile.Read(ref text);
    internal void Clear() => Volatile.Write(ref text, "");
}

using System.Collections.ObjectModel;
using System.Linq;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>OpenAI Realtime speech synthesis voices, offered on <see cref="Model"/>.
/// Also recognizes settings ids saved against older OpenAI speech models:
/// <see cref="NormalizeId"/> moves those onto <see cref="Model"/> and leaves other ids untouched.</summary>
static class OpenAiSpeechVoices
{
    /// <summary>
    /// NormalizeId rewrites legacy ids onto this model and Voice pins new ids to it.
    /// </summary>
    internal const string Model = "gpt-realtime-2.1-mini";

    // Older OpenAI speech models whose saved voice ids are moved onto the current model.
    static readonly string[] legacyModels =
    [
        "gpt-4o-mini-tts", "gpt-4o-mini-tts-2025-03-20", "gpt-4o-mini-tts-2025-12-15",
        "tts-1", "tts-1-hd",
    ];

    internal static IReadOnlyList<string> Names { get; } = new ReadOnlyCollection<string>(
        ["alloy", "ash", "ballad", "coral", "echo", "sage", "shimmer", "verse", "marin", "cedar"]);

    /// <summary>Map a settings id onto today's model: an <c>OpenAI:model:voice</c> id whose
    /// model is a legacy one and whose voice is a known name adopts <see cref="Model"/>;
    /// every other id passes through untouched, and a missing id becomes empty.</summary>
    internal static string NormalizeId(string id)
    {
        // Splitting on ':' means an id with more or fewer than two colons never matches, so ids
        // from other providers or odd shapes pass through unchanged.
        var parts = (id ?? "").Split(':');
        if (parts.Length == 3 && parts[0] == "OpenAI"
            && legacyModels.Contains(parts[1]) && Names.Contains(parts[2]))
            return $"OpenAI:{Model}:{parts[2]}";
        // A null id comes back as empty rather than null, so callers never have to check for null.
        return id ?? "";
    }

    /// <summary>The voice with the given name, pinned to <see cref="Model"/>.</summary>
    internal static SpeechVoice Voice(string name) => new(
        $"OpenAI:{Model}:{name}", $"OpenAI · {name}", false, true, true,
        0.25, 1.5, true, false, false, false,
        null, null, null, null, null);

    /// <summary>A display name for an id saved against a legacy model whose voice is not
    /// one of <see cref="Names"/>; null for any other id.</summary>
    internal static string UnavailableName(string id)
    {
        // Unlike NormalizeId, this does not accept null: a null id fails on the split rather than
        // returning null.
        var p = id.Split(':');
        return p.Length == 3 && p[0] == "OpenAI" && legacyModels.Contains(p[1]) && !Names.Contains(p[2])
            ? $"OpenAI · {p[2]} (choose a Realtime voice)" : null;
    }
}

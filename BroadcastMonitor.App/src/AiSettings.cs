/*
 * Holds the AI provider choice, one model ID per provider, and request limits. Model, SetModel,
 * ProviderName and ApiBase all switch on Provider, and each sends any unmatched value to the
 * OpenAI branch. For the Ollama provider, ApiBase is built from OllamaAddress and throws on a bad
 * address. Validate checks the provider, all six model IDs and that address together.
 */
namespace BroadcastMonitor.App;

internal sealed class AiSettings
{
    public AiProvider Provider { get; set; }
    public string OpenAiModel { get; set; } = "gpt-6-sol";
    public string ClaudeModel { get; set; } = "claude-sonnet-5-5";
    public string GeminiModel { get; set; } = "gemini-2.5-flash";
    public string GrokModel { get; set; } = "grok-4";
    public string OpenRouterModel { get; set; } = "google/gemini-2.5-flash";
    public string OllamaModel { get; set; } = "gemma3:4b";
    public string OllamaAddress { get; set; } = "http://localhost:11434";
    public bool Enabled { get; set; } = true;
    public int MaxRequestsPerMinute { get; set; } = 6;
    public int RequestTimeoutSeconds { get; set; } = 60;
    public bool RequireConfirmationForScreenshots { get; set; } = true;

    /// <summary>
    /// Only the Ollama provider is treated as working without a key. Every other value, including
    /// an undefined one, requires one.
    /// </summary>
    internal bool RequiresKey => Provider != AiProvider.Ollama;

    /// <summary>
    /// Model and SetModel must keep the same provider-to-property mapping, so that a model written
    /// for the current provider is the one read back.
    /// </summary>
    internal string Model => Provider switch
    {
        AiProvider.Claude => ClaudeModel,
        AiProvider.Gemini => GeminiModel,
        AiProvider.Grok => GrokModel,
        AiProvider.OpenRouter => OpenRouterModel,
        AiProvider.Ollama => OllamaModel,
        _ => OpenAiModel
    };

    internal void SetModel(string model)
    {
        switch (Provider)
        {
            case AiProvider.Claude: ClaudeModel = model; break;
            case AiProvider.Gemini: GeminiModel = model; break;
            case AiProvider.Grok: GrokModel = model; break;
            case AiProvider.OpenRouter: OpenRouterModel = model; break;
            case AiProvider.Ollama: OllamaModel = model; break;
            default: OpenAiModel = model; break;
        }
    }

    internal string ProviderName => Provider switch
    {
        AiProvider.Claude => "Claude",
        AiProvider.Gemini => "Google Gemini",
        AiProvider.Grok => "Grok (xAI)",
        AiProvider.OpenRouter => "OpenRouter",
        AiProvider.Ollama => "Ollama",
        _ => "ChatGPT (OpenAI)"
    };

    internal string ApiBase => Provider switch
    {
        AiProvider.Claude => "https://api.anthropic.com/v1/",
        AiProvider.Gemini => "https://generativelanguage.googleapis.com/v1beta/openai/",
        AiProvider.Grok => "https://api.x.ai/v1/",
        AiProvider.OpenRouter => "https://openrouter.ai/api/v1/",
        AiProvider.Ollama => OllamaBase(),
        _ => "https://api.openai.com/v1/"
    };

    /// <summary>
    /// An address with no path gets "/v1/" added. One already ending in "/v1" (with or without a
    /// trailing slash, in any case) gets only the slash. The method throws instead of returning, so
    /// reading ApiBase can throw ArgumentException.
    /// </summary>
    private string OllamaBase()
    {
        if (!Uri.TryCreate(OllamaAddress, UriKind.Absolute, out Uri? address)
            || address.Scheme is not ("http" or "https")
            || !string.IsNullOrEmpty(address.UserInfo) || !string.IsNullOrEmpty(address.Query)
            || !string.IsNullOrEmpty(address.Fragment))
        {
            throw new ArgumentException("Enter an HTTP or HTTPS Ollama server address without credentials, a query or a fragment.");
        }
        var baseAddress = address.AbsoluteUri.TrimEnd('/');
        return baseAddress.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)
            ? baseAddress + "/" : baseAddress + "/v1/";
    }

    /// <summary>
    /// MemberwiseClone is shallow, but every field is a string or a value type, so assigning a
    /// property on the copy leaves the original unchanged.
    /// </summary>
    internal AiSettings Copy() => (AiSettings)MemberwiseClone();

    internal void Validate()
    {
        // Enum.IsDefined rejects out-of-range values cast into AiProvider. All six model IDs are
        // checked, not just the selected provider's.
        if (!Enum.IsDefined(Provider)
            || !new[] { OpenAiModel, ClaudeModel, GeminiModel, GrokModel, OpenRouterModel, OllamaModel }
                .All(ValidModel))
        {
            throw new ArgumentException("Choose a provider and enter valid model IDs.");
        }
        // The Ollama address is checked even when another provider is selected, so an invalid
        // address blocks saving for every provider.
        OllamaBase();
    }

    /// <summary>
    /// A model ID needs 1–120 characters, each an ASCII letter or digit or one of "-./:_". For
    /// example, "name:tag" passes, while an ID with a space or a non-ASCII letter fails.
    /// </summary>
    internal static bool ValidModel(string model) =>
        !string.IsNullOrWhiteSpace(model) && model.Length <= 120
        && model.All(character => char.IsAsciiLetterOrDigit(character)
            || character is '-' or '.' or '/' or ':' or '_');
}

using System.Globalization;
using System.Speech.Synthesis;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// The voice-language filter of the Text to Speech scope: English plus the user's Windows
/// languages and the languages of installed Windows voices. A voice matches on its primary
/// language; untagged voices and the selected voice always stay in the list.
/// </summary>
internal static class SpeechVoiceLanguages
{
    internal static IReadOnlySet<string> WindowsLanguages()
    {
        var languages = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "en", CultureInfo.CurrentUICulture.TwoLetterISOLanguageName,
            CultureInfo.CurrentCulture.TwoLetterISOLanguageName,
            CultureInfo.InstalledUICulture.TwoLetterISOLanguageName,
        };
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var synthesizer = new SpeechSynthesizer();
                foreach (var voice in synthesizer.GetInstalledVoices())
                    languages.Add(voice.VoiceInfo.Culture.TwoLetterISOLanguageName);
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException or PlatformNotSupportedException) { }
        }
        return languages;
    }

    internal static IReadOnlyList<SpeechVoice> Filter(IReadOnlyList<SpeechVoice> voices,
        IReadOnlySet<string> languages, bool allLanguages, string selectedId) =>
        allLanguages ? voices : voices.Where(voice => voice.Id == selectedId
            || string.IsNullOrWhiteSpace(voice.Locale) || languages.Contains(Language(voice.Locale))).ToArray();

    /// <summary>"en-GB" and "en_GB" give "en".</summary>
    internal static string Language(string locale) => locale.Split('-', '_')[0].Trim();
}

/// <summary>A sample phrase to hear a voice with, or the provider's own recording of it.</summary>
internal sealed record SpeechVoiceSample(string Id, string Label, string Text, bool ProviderPreview = false)
{
    public override string ToString() => Label;
}

internal static class SpeechVoiceSamples
{
    private static readonly SpeechVoiceSample[] Phrases =
    [
        new("announcement", "Announcement", "Ladies and gentlemen, the programme will begin in five minutes."),
        new("countdown", "Countdown", "Standing by. Five, four, three, two, one, on air."),
        new("ident", "Channel ident", "You are watching the evening news. Stay with us for the weather."),
    ];

    /// <summary>A voice with a provider recording offers it first; every available voice offers the phrases.</summary>
    internal static IReadOnlyList<SpeechVoiceSample> Choices(SpeechVoice? voice)
    {
        if (voice is not { Available: true }) return [];
        return string.IsNullOrWhiteSpace(voice.PreviewUrl) ? Phrases
            : [new("provider-preview", "Provider recording", "The provider's recorded preview of this voice.", true), .. Phrases];
    }

    /// <summary>The request with the sample's text, or for a provider recording, the voice's preview address.</summary>
    internal static SpeechRequest CreateRequest(SpeechRequest request, SpeechVoiceSample sample) =>
        sample.ProviderPreview
            ? request with { Text = "", PreviewUrl = request.Voice.PreviewUrl }
            : request with { Text = sample.Text, PreviewUrl = null };
}

/*
 * Holds speech-recognition inputs and results as immutable data: a settings record whose
 * positional parameters carry defaults plus init-only backend options, a record per recognised
 * token, and a metadata class with a result's timing, probabilities and tokens. None of these
 * types run recognition.
 */
namespace BroadcastMonitor.Core;

/// <summary>Parameters for file-only Whisper/whisper.cpp speech recognition.</summary>
public sealed record SpeechTranscriptionSettings(
    int Channel = -1,
    string Language = "en",
    string Model = "small",
    string ModelPath = "")
{
    public bool PreferIntelNpu { get; init; }

    /// <summary>Requested inference backend.</summary>
    public InferenceBackend Backend { get; init; }
}

/// <summary>
/// As a positional record it compares by value over all fields, and each nullable probability can
/// be absent on its own.
/// </summary>
public sealed record SpeechTranscriptionToken(
    int Id,
    int TimestampId,
    string Text,
    float? Probability,
    float? ProbabilityLog,
    float? TimestampProbability,
    float? TimestampProbabilitySum,
    long Start,
    long End,
    long DtwTimestamp,
    float? VoiceLength);

public sealed class SpeechTranscriptionMetadata
{
    public SpeechTranscriptionMetadata(
        string model,
        int audioChannel,
        string requestedLanguage,
        string detectedLanguage,
        TimeSpan start,
        TimeSpan end,
        TimeSpan audioChunkStart,
        float? probability,
        float? minProbability,
        float? maxProbability,
        float? noSpeechProbability,
        IReadOnlyList<SpeechTranscriptionToken>? tokens,
        string? modelPath = null)
    {
        Model = model;
        ModelPath = modelPath;
        AudioChannel = audioChannel;
        RequestedLanguage = requestedLanguage;
        DetectedLanguage = detectedLanguage;
        Start = start;
        End = end;
        AudioChunkStart = audioChunkStart;
        Probability = probability;
        MinProbability = minProbability;
        MaxProbability = maxProbability;
        NoSpeechProbability = noSpeechProbability;
        // Copies the tokens into a new array wrapped read-only, so later changes to the caller's
        // list do not show through; null gives an empty list, not null.
        Tokens = Array.AsReadOnly(tokens?.ToArray() ?? Array.Empty<SpeechTranscriptionToken>());
    }

    public string Model { get; }
    /// <summary>
    /// Null when the optional modelPath argument is omitted.
    /// </summary>
    public string? ModelPath { get; }
    public int AudioChannel { get; }
    public string RequestedLanguage { get; }
    public string DetectedLanguage { get; }
    public TimeSpan Start { get; }
    public TimeSpan End { get; }
    public TimeSpan AudioChunkStart { get; }
    public float? Probability { get; }
    public float? MinProbability { get; }
    public float? MaxProbability { get; }
    public float? NoSpeechProbability { get; }
    public IReadOnlyList<SpeechTranscriptionToken> Tokens { get; }
}

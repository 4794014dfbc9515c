using System.IO;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Plain stand-in for the Whisper accelerator worker: the separate process that runs Whisper's
/// encoder on an Intel or AMD NPU or through CUDA. That host program is not part of this
/// source, so no accelerator runtime is reported and every start fails with a worker error;
/// transcription then runs on the CPU through Whisper.net.
/// </summary>
internal sealed class WhisperNpuWorker : IAsyncDisposable
{
    /// <summary>First NPU setup compiles the encoder, which can take this long.</summary>
    internal static readonly TimeSpan SmallSetupTimeout = TimeSpan.FromMinutes(10);

    internal static bool RuntimeAvailable => false;

    private WhisperNpuWorker(string modelPath) => ModelPath = modelPath;

    internal string ModelPath { get; }

    internal static Task<WhisperNpuWorker> StartIntelAsync(WhisperModels.Model model, string path, string language,
        CancellationToken cancellationToken, string? workerExecutable = null) => Unavailable("Intel NPU");

    internal static Task<WhisperNpuWorker> StartAmdAsync(string path, string runtimeDirectory, string language,
        CancellationToken cancellationToken, string? workerExecutable = null) => Unavailable("AMD NPU");

    internal static Task<WhisperNpuWorker> StartCudaAsync(WhisperModels.Model model, string path, string? hardwareId,
        string language, CancellationToken cancellationToken, string? workerExecutable = null) => Unavailable("CUDA");

    internal static Task PrepareTurboAsync(string path, CancellationToken cancellationToken) => Unavailable("Intel NPU");

    internal Task<Caption[]> TranscribeAsync(SpeechAudioChunk chunk, CancellationToken cancellationToken) =>
        throw new IOException("The Whisper accelerator worker is not running.");

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    private static Task<WhisperNpuWorker> Unavailable(string accelerator) =>
        Task.FromException<WhisperNpuWorker>(new IOException($"The Whisper {accelerator} worker is not included in this build."));

    /// <summary>One transcribed segment; times are relative to the chunk's start.</summary>
    internal sealed record Caption(string Text, SpeechTranscriptionMetadata? Metadata = null)
    {
        internal string? Language => Metadata?.DetectedLanguage;
        internal TimeSpan Start => Metadata is null ? TimeSpan.Zero : Metadata.Start - Metadata.AudioChunkStart;
        internal TimeSpan End => Metadata is null ? TimeSpan.Zero : Metadata.End - Metadata.AudioChunkStart;
        internal float? Probability => Metadata?.Probability;
        internal float? MinProbability => Metadata?.MinProbability;
        internal float? MaxProbability => Metadata?.MaxProbability;
        internal float? NoSpeechProbability => Metadata?.NoSpeechProbability;
        internal IReadOnlyList<SpeechTranscriptionToken>? Tokens => Metadata?.Tokens;
    }
}

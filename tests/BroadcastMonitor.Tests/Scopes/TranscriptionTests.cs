using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.Tests.Scopes;

/// <summary>Transcription on the CPU: the local Whisper model is opened by Whisper.net's native runtime.</summary>
public class TranscriptionTests
{
    [Fact]
    public async Task CpuTranscriptionHandsTheModelToWhispersRuntimeWhichRefusesADamagedFile()
    {
        var model = Path.GetTempFileName();
        File.WriteAllBytes(model, new byte[4096]);
        try
        {
            using var hub = new VideoFrameHub();
            using var transcription = new SourceTranscription(new SharedFrameSource(hub));
            transcription.Configure(new SpeechTranscriptionSettings(-1, "en", "small", model) { Backend = InferenceBackend.Cpu });
            using (transcription.Request())
            {
                for (int wait = 0; wait < 600 && !transcription.Status.StartsWith("Transcription stopped:", StringComparison.Ordinal); wait++)
                    await Task.Delay(50);
                // Whisper's own load failure, not a missing native library.
                Assert.Equal("Transcription stopped: Failed to load the whisper model. Reselect the caption channel to retry.", transcription.Status);
            }
        }
        finally { File.Delete(model); }
    }
}

/*
 * Holds transcription settings and a status text; Request returns a handle the caller must
 * dispose.
 */
namespace BroadcastMonitor.Core;

public interface ISourceTranscriptionProvider : IDisposable
{
    SpeechTranscriptionSettings Settings { get; }
    string Status { get; }
    void Configure(SpeechTranscriptionSettings settings);
    IDisposable Request();
}

using System.Text;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.App;

/// <summary>
/// Waits until the local Whisper transcription of a capture source has published its first
/// non-empty caption, so the transcription image never shows an empty caption list.
/// </summary>
internal static class WebsiteCaptureTranscription
{
    /// <summary>
    /// Returns the first transcribed text with its model, language and timing as evidence. A source
    /// without transcription, a missing model or a stopped transcriber fails at once instead of
    /// waiting for the recipe timeout.
    /// </summary>
    internal static async Task<object> WaitAsync(SharedFrameSource source, CancellationToken token)
    {
        using var metadata = source.SubscribeMetadata(requestTranscription: true);
        while (true)
        {
            foreach (var sample in metadata.Drain(out _))
                foreach (var caption in sample.AncillaryData.Captions)
                    if (caption.Format == VideoCaptionFormat.AudioTranscription &&
                        Encoding.UTF8.GetString(caption.Payload.Span) is var text && !string.IsNullOrWhiteSpace(text))
                        return new
                        {
                            text,
                            caption.Language,
                            model = caption.Transcription?.Model,
                            start = caption.Transcription?.Start,
                            end = caption.Transcription?.End,
                            status = source.Transcription?.Status
                        };
            var status = source.Transcription?.Status ?? "The capture source has no transcription.";
            if (source.Transcription is null || status.StartsWith("Download", StringComparison.Ordinal) ||
                status.StartsWith("Transcription stopped", StringComparison.Ordinal))
                throw new InvalidOperationException(status);
            await Task.Delay(100, token);
        }
    }
}

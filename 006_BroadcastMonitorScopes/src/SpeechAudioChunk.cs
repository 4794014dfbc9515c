namespace BroadcastMonitor.Scopes;

/// <summary>
/// Channel is zero-based here and made one-based in caption metadata.
/// </summary>
internal sealed record SpeechAudioChunk(float[] Samples, TimeSpan Start, long Sequence, long TimelineVersion = 0, int Channel = 0);

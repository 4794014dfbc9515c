namespace BroadcastMonitor.Scopes;

/// <summary>
/// SelectedChannel, the channel the audio was read from, is zero-based here and made one-based in caption metadata.
/// </summary>
internal sealed record SpeechAudioChunk(float[] Samples, TimeSpan Start, long Sequence, long TimelineVersion = 0, int SelectedChannel = 0);

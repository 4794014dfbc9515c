namespace BroadcastMonitor.Scopes;

/// <summary>The user's recorder panel choices.</summary>
public sealed record RecorderSettings(string VideoCodec, string Mode, int BitRate,
    int Width, int Height, string AudioCodec, int SampleRate, int BitDepth,
    bool DownmixAudio = true, bool PreserveChannels = false,
    string Container = "matroska", string PixelFormat = "auto");

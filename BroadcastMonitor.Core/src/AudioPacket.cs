namespace BroadcastMonitor.Core;

/// <summary>Known device speaker mask positions used by WASAPI device formats.</summary>
public enum AudioSpeaker : uint
{
    /// <summary>
    /// Bit flags that can be combined into a channel mask, e.g. 0x3 is FrontLeft plus FrontRight.
    /// </summary>
    FrontLeft = 0x1,
    FrontRight = 0x2,
    FrontCenter = 0x4,
    LowFrequency = 0x8
}

public interface IAudioInputSource
{
    /// <summary>May be delivered on a non-UI thread.</summary>
    event Action<AudioPacket>? AudioArrived;
}

public interface IAudioTrackSelection
{
    IReadOnlyList<string> AudioTracks { get; }
    /// <summary>
    /// Index into AudioTracks.
    /// </summary>
    int SelectedAudioTrack { get; }
    void SelectAudioTrack(int index);
}

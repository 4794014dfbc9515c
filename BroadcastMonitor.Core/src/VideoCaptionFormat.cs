/*
 * Caption and subtitle formats a frame may carry; Unknown is zero, the default.
 */
namespace BroadcastMonitor.Core;

public enum VideoCaptionFormat
{
    Unknown = 0,
    Cea608 = 1,
    Cea708 = 2,
    CaptionDistributionPacket = 3,
    Teletext = 4,
    TimedText = 5,
    WebVtt = 6,
    AudioTranscription = 7,
}

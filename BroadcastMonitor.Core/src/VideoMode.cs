/*
 * Describes a video mode; for example, TimeScale 30000 over FrameDuration 1001 gives 29.97 fps.
 */
namespace BroadcastMonitor.Core;

public sealed record VideoMode(string Id, string DisplayName, int Width, int Height,
    long FrameDuration, long TimeScale, VideoScanType ScanType = VideoScanType.Progressive)
{
    public double FramesPerSecond => FrameDuration == 0 ? 0 : (double)TimeScale / FrameDuration;
}

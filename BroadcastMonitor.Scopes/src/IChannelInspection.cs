/*
 * Contract for views that can show one video channel, optionally monochrome, range-limited or as
 * an RGB subset; luminance inspection defaults to unsupported.
 */
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

public interface IChannelInspection
{
    bool SupportsInspectionChannel(VideoChannelView channel);
    bool SupportsLuminanceInspection => false;
    void SetChannelInspection(
        VideoChannelView? channel,
        bool monochrome,
        int range = 0,
        RgbChannels channels = RgbChannels.None,
        bool luminance = false);
}

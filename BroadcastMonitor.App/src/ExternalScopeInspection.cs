/*
 * Lets an outside session drive inspection settings on the current view. Capabilities reads what
 * the view supports from the inspection interfaces it implements, plus the edition for picture
 * channels. Validate checks an options record first for shape ("invalid-arguments") and then
 * against those capabilities ("unavailable"). Apply pushes accepted options to the view.
 * ExternalInspectionHold keeps at most one active request, tied to a session and a hold id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

/// <summary>
/// The flag only moves from 0 to 1. Close is atomic and may be called again, and IsClosed reads the
/// flag with a volatile read.
/// </summary>
internal sealed class ExternalInspectionSession
{
    int closed;
    internal bool IsClosed => Volatile.Read(ref closed) != 0;
    internal void Close() => Interlocked.Exchange(ref closed, 1);
}

/// <summary>
/// All defaults means nothing requested, and Validate rejects that. Channel and the Channels mask
/// exclude each other, Tone spans -1..2, and Region 0 means no region.
/// </summary>
internal sealed record ExternalInspectionOptions(
    VideoChannelView? Channel = default,
    RgbChannels Channels = 0,
    bool Monochrome = false,
    bool Invert = false,
    bool WhiteTrace = false,
    int Tone = 0,
    int Region = 0,
    bool UpperThird = false,
    int? AudioSoloChannel = null);

internal sealed record ExternalInspectionCapabilities(
    IReadOnlyList<VideoChannelView> Channels,
    bool RgbMask,
    bool Monochrome,
    bool Invert,
    bool WhiteTrace,
    bool Tone,
    IReadOnlyList<int> Regions,
    bool UpperThird);

/// <summary>
/// Holds one slot: the owning session, its hold id and the options it applied.
/// </summary>
internal sealed class ExternalInspectionHold
{
    ExternalInspectionSession? owner;
    Guid id;

    internal ExternalInspectionOptions? Active { get; private set; }

    internal string Begin(ExternalInspectionSession session, Guid holdId, ExternalInspectionOptions options)
    {
        // A closed session or an empty id can never take the hold.
        if (session is null || session.IsClosed || holdId == Guid.Empty || options is null) return "invalid-arguments";
        if (Active is not null)
        {
            // A repeated Begin from the same owner and id is accepted only with equal options,
            // compared by record value, so a retry returns "ok" while a change returns
            // "invalid-arguments".
            if (!ReferenceEquals(owner, session) || id != holdId) return "inspection-busy";
            return Active == options ? "ok" : "invalid-arguments";
        }
        owner = session; id = holdId; Active = options;
        return "ok";
    }

    internal bool Release(ExternalInspectionSession session, Guid? holdId = null)
    {
        // With no holdId the owner releases whatever id it holds. With an id, both owner and id
        // must match.
        if (Active is null || !ReferenceEquals(owner, session) || holdId is not null && id != holdId.Value) return false;
        owner = null; id = Guid.Empty; Active = null;
        return true;
    }
}

internal static class ExternalScopeInspection
{
    /// <summary>
    /// Every enum value up to Cr, compared by underlying value.
    /// </summary>
    static readonly VideoChannelView[] InspectableChannels =
        Enum.GetValues<VideoChannelView>().Where(value => value <= VideoChannelView.Cr).ToArray();

    /// <summary>
    /// Picture views report every region 1..9 and the upper third, with channels filtered by
    /// edition policy. Other views answer per interface, and Luma is checked through
    /// SupportsLuminanceInspection.
    /// </summary>
    internal static ExternalInspectionCapabilities Capabilities(object? view, ProductEdition edition)
    {
        bool picture = view is IPictureInspection;
        // A preview view in the Pan (zoom) picture tool does not offer monochrome or invert through the
        // picture path.
        bool preview = picture && view is not VideoPreviewView { ActivePictureTool: PictureTool.Pan };
        var channel = view as IChannelInspection;
        var color = view as IScopeColorInspection;
        var region = view as IScopeRegionInspection;
        return new(
            [.. InspectableChannels.Where(value =>
                picture ? EditionPolicy.AllowsPictureChannel(edition, value.ToString()) :
                value == VideoChannelView.Luma
                    ? channel?.SupportsLuminanceInspection == true
                    : channel?.SupportsInspectionChannel(value) == true)],
            picture || channel?.SupportsInspectionChannel(VideoChannelView.Red) == true,
            preview || color?.SupportsColorInspection == true || channel is not null,
            preview || color?.SupportsColorInspection == true,
            color?.SupportsWhiteTrace == true,
            picture || channel is not null,
            [.. Enumerable.Range(1, 9).Where(section =>
                picture || region?.SupportsScopeRegion(section) == true)],
            picture);
    }

    internal static string Validate(ExternalInspectionOptions? options, ExternalInspectionCapabilities caps)
    {
        // Example: Channel = Red with Channels = 1, a mask bit above 7, or Region 3 with
        // UpperThird are all malformed.
        if (options is null || options == new ExternalInspectionOptions() ||
            options.Channel is { } channel && (!InspectableChannels.Contains(channel) || options.Channels != 0) ||
            ((int)options.Channels & ~7) != 0 ||
            options.Tone is < -1 or > 2 || options.Region is < 0 or > 9 ||
            (options.Region != 0 && options.UpperThird))
            return "invalid-arguments";
        // Each requested feature needs its matching capability.
        if (options.Channel is { } selected && !caps.Channels.Contains(selected) ||
            options.Channels != 0 && !caps.RgbMask || options.Monochrome && !caps.Monochrome ||
            options.Invert && !caps.Invert || options.WhiteTrace && !caps.WhiteTrace ||
            options.Tone != 0 && !caps.Tone || options.Region != 0 && !caps.Regions.Contains(options.Region) ||
            options.UpperThird && !caps.UpperThird) return "unavailable";
        return "ok";
    }

    internal static void Apply(object? view, ExternalInspectionOptions options)
    {
        // An RGB mask is sent with Red as the channel.
        var channel = options.Channels != 0 ? VideoChannelView.Red : options.Channel;
        if (view is IPictureInspection picture)
        {
            picture.SetPictureInspection(channel, options.Monochrome, options.Invert, options.Tone, options.Channels);
            picture.SetPictureGridZoom(options.Region, options.UpperThird);
            // Face zoom is cleared on every apply, and the early return skips the scope setters
            // below.
            picture.SetPictureFaceZoom(false);
            return;
        }
        (view as IScopeColorInspection)?.SetScopeColors(options.Monochrome, options.Invert, options.WhiteTrace);
        (view as IScopeRegionInspection)?.SetScopeRegion(options.Region);
        // Channel views receive Luma with the luminance flag.
        bool luma = channel == VideoChannelView.Luma;
        (view as IChannelInspection)?.SetChannelInspection(
            channel, options.Monochrome, options.Tone, options.Channels, luma);
    }
}

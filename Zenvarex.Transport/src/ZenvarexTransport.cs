/*
 * Decides, for each track of a published source, whether a receiver with given limits can take it
 * as it is, needs video conversion by the transport, or cannot take it. Resolve runs the
 * availability and size checks first and then EvaluateDelivery on the native format. Only video
 * that fails directly goes on to a search of ranked conversion options, and the chosen delivery
 * track comes back through an out parameter.
 */
namespace Zenvarex.Transport;

public sealed record SourceDescriptor
{
    public Guid SourceId { get; init; }
    public Guid InstanceId { get; init; }
    public string Name { get; init; } = "";
    public string ApplicationId { get; init; } = "";
    public string ApplicationName { get; init; } = "";
    public long Revision { get; init; }
    public SourceState State { get; init; }
    public TrackDescriptor[] Tracks { get; init; } = Array.Empty<TrackDescriptor>();
    public Guid[] UpstreamSourceIds { get; init; } = Array.Empty<Guid>();
    public string ControlEndpoint { get; init; } = "";
    public int ProcessId { get; init; }
    public long ProcessCreationTimeUtc { get; init; }
    public long HeartbeatQpc { get; init; }
    public bool IsAvailable { get; init; } = true;

    /// <summary>
    /// Swaps in a new Tracks array built from each track's Snapshot and a clone of
    /// UpstreamSourceIds, so changing either array on the copy leaves this instance's arrays alone.
    /// </summary>
    internal SourceDescriptor Snapshot()
        => this with
        {
            Tracks = Tracks.Select(track => track.Snapshot()).ToArray(),
            UpstreamSourceIds = (Guid[])UpstreamSourceIds.Clone()
        };
}

public sealed record CompatibilityResult(CompatibilityStatus Status, string Reason)
{
    public VideoConversionCost? ZenvarexConversionCost { get; init; }
}

public sealed record ReceiverCapabilities
{
    public uint[] PixelFormats { get; init; } = [(uint)VideoFormatId.Bgra8];
    public bool AllowVideoConversion { get; init; } = true;
    public Func<VideoFormat, bool>? CanConvertVideo { get; init; }
    public bool Video { get; init; } = true;
    public bool Audio { get; init; } = true;
    /// <summary>
    /// 512 MiB, which is 536,870,912 bytes. It is checked against TrackBuffer.SizeOf for both the
    /// native track and each converted candidate.
    /// </summary>
    public long MaxMappingBytes { get; init; } = 512L * 1024 * 1024;
    public int MaxWidth { get; init; } = 8192;
    public int MaxHeight { get; init; } = 8192;
    public int MaxChannels { get; init; } = 64;
    public Func<TrackDescriptor, CompatibilityResult>? EvaluateTrack { get; init; }

    public VideoRequirements? Requirements { get; init; }

    /// <summary>
    /// Discards the delivery track that Resolve picks and returns only the verdict.
    /// </summary>
    public CompatibilityResult Evaluate(SourceDescriptor source, TrackDescriptor track)
        => Resolve(source, track, out _);

    internal ReceiverCapabilities Snapshot() => this with
    {
        PixelFormats = PixelFormats is null ? null! : (uint[])PixelFormats.Clone(),
        Requirements = Requirements?.Snapshot()
    };

    internal CompatibilityResult Resolve(SourceDescriptor source, TrackDescriptor track, out TrackDescriptor delivery)
    {
        // Starts as the native track, so every early return hands back the original; only a
        // successful conversion replaces it.
        delivery = track;
        if (!source.IsAvailable || source.State is SourceState.Stopped or SourceState.Faulted || track.State is SourceState.Stopped or SourceState.Faulted)
            return new(CompatibilityStatus.Unavailable, "Source or track is unavailable.");

        // These three exception kinds become Incompatible, carrying the exception message; any
        // other exception propagates.
        try { track.Validate(); }
        catch (Exception error) when (error is ArgumentException or OverflowException or NullReferenceException)
        { return new(CompatibilityStatus.Incompatible, error.Message); }

        if (track.Kind == TrackKind.Video && (!Video || track.Video.Width > MaxWidth || track.Video.Height > MaxHeight))
            return new(CompatibilityStatus.Incompatible, "Video dimensions or track type are unsupported.");
        if (track.Kind == TrackKind.Audio && (!Audio || track.Audio.Channels > MaxChannels))
            return new(CompatibilityStatus.Incompatible, "Audio channel count or track type is unsupported.");
        if (TrackBuffer.SizeOf(track) > MaxMappingBytes)
            return new(CompatibilityStatus.Incompatible, "Track exceeds receiver memory limit.");

        var direct = EvaluateDelivery(track);
        // A video track that works directly still carries the first entry of GetOptions as its
        // cost.
        if (track.Kind == TrackKind.Video && direct.Status is CompatibilityStatus.Compatible or CompatibilityStatus.CompatibleWithConversion)
            direct = direct with { ZenvarexConversionCost = VideoConversionCosts.GetOptions(track.Video)[0] };
        // A null CanConvertVideo counts as permission, because only an explicit false stops the
        // search.
        if (track.Kind != TrackKind.Video || direct.Status != CompatibilityStatus.Incompatible || !AllowVideoConversion || PixelFormats is null || CanConvertVideo?.Invoke(track.Video) == false)
            return direct;

        foreach (var option in VideoConversionCosts.GetOptions(track.Video)
            .Where(cost =>
            {
                if (cost.Operation == VideoConversionOperation.None)
                    return false;

                return true;
            })
            .OrderBy(cost => cost.MayLosePrecision)
            .ThenBy(cost => cost.MayClipExcursions)
            .ThenBy(cost => cost.EstimatedWorkUnits + 2L * cost.Destination.PayloadBytes)
            .ThenByDescending(cost => VideoFormats.Get(cost.Destination).BitsPerComponent))
        {
            if (!((ReadOnlySpan<uint>)PixelFormats).Contains(option.Destination.PixelFormat)) continue;
            if (Requirements?.Accepts(option.Destination, option) == false) continue;
            var converted = track with { Video = option.Destination };
            // A converted layout can be larger than the native one, so the memory limit is checked
            // again.
            if (TrackBuffer.SizeOf(converted) > MaxMappingBytes)
                continue;

            var convertedResult = EvaluateDelivery(converted);
            if (convertedResult.Status is CompatibilityStatus.Incompatible or CompatibilityStatus.Unavailable)
                continue;

            // The first option that passes every filter wins, so the ranking above decides the
            // format delivered.
            delivery = converted;
            var tenBit = option.Destination.PixelFormat == 4u;
            var format = tenBit ? "10-bit RGB (r210)" : VideoFormats.Get(option.Destination).Name;
            var precision = option.MayLosePrecision || option.MayClipExcursions
                ? "Sample precision or values outside the output range may be reduced. "
                : "Native precision and alpha are preserved. ";
            return new(CompatibilityStatus.CompatibleWithConversion,
                $"Transport converts native video to {format}. {precision}{convertedResult.Reason}")
            { ZenvarexConversionCost = option };
        }

        // When no option survives, the original Incompatible result is returned and delivery stays
        // the native track.
        return direct;
    }

    private CompatibilityResult EvaluateDelivery(TrackDescriptor track)
    {
        if (track.Kind == TrackKind.Video && (PixelFormats is null || !((ReadOnlySpan<uint>)PixelFormats).Contains(track.Video.PixelFormat)))
            return new(CompatibilityStatus.Incompatible, "Receiver does not support this video pixel format.");
        // Direct delivery passes no conversion cost to Accepts.
        if (track.Kind == TrackKind.Video && Requirements?.Accepts(track.Video, null) == false)
            return new(CompatibilityStatus.Incompatible,
                "Video precision, chroma, alpha or color requirements are not met.");
        // Runs only after the built-in checks pass, applies to audio too, and receives a snapshot
        // instead of the track itself. A null callback or a null result means Compatible.
        return EvaluateTrack?.Invoke(track.Snapshot())
               ?? new(CompatibilityStatus.Compatible, "Supported directly; color interpretation is described by the source.");
    }
}

/*
 * Holds the side-band data that can come with a video frame: timecodes, tally state, caption
 * payloads, raw ancillary packets and signal metadata. VideoCaptionData and VideoAncillaryPacket
 * copy the caller's byte span into a private array when they are built and expose it only as
 * read-only memory, so later changes to the source buffer do not reach them. VideoAncillaryData
 * gathers these pieces into read-only lists, turning any null sequence into an empty list, and
 * reports through IsEmpty whether it carries anything at all.
 */
namespace BroadcastMonitor.Core;

/// <summary>
/// The nullable fields default to null, so only Source and the four time parts must be given.
/// </summary>
public sealed record VideoTimecode(
    VideoTimecodeSource Source,
    byte Hours,
    byte Minutes,
    byte Seconds,
    byte Frames,
    VideoTimecodeFlags Flags = VideoTimecodeFlags.None,
    uint? UserBits = null,
    int? NominalFrameRate = null,
    long? RawValue = null,
    long? RawTimeScale = null);

public sealed record VideoTallyStatus(VideoTallyFlags Flags, string? Label = null);

public sealed class VideoCaptionData
{
    private readonly byte[] payload;

    public VideoCaptionData(
        VideoCaptionFormat format,
        ReadOnlySpan<byte> payload,
        int? serviceNumber = null,
        string? language = null,
        TimeSpan? timestamp = null,
        SpeechTranscriptionMetadata? transcription = null)
    {
        Format = format;
        // ToArray copies the span, so the payload stays fixed even if the caller later reuses or
        // overwrites the memory it came from.
        this.payload = payload.ToArray();
        ServiceNumber = serviceNumber;
        Language = language;
        Timestamp = timestamp;
        Transcription = transcription;
    }

    public VideoCaptionFormat Format { get; }

    /// <summary>
    /// Callers get a read-only view over the private array rather than the array itself, so the
    /// stored bytes cannot be written through this property.
    /// </summary>
    public ReadOnlyMemory<byte> Payload => payload;

    public int? ServiceNumber { get; }

    public string? Language { get; }

    public TimeSpan? Timestamp { get; }

    public SpeechTranscriptionMetadata? Transcription { get; }
}

public sealed class VideoAncillaryPacket
{
    private readonly byte[] payload;

    public VideoAncillaryPacket(
        VideoAncillaryPacketKind kind,
        ReadOnlySpan<byte> payload,
        string? standard = null,
        byte? did = null,
        byte? sdid = null,
        int? lineNumber = null,
        byte? dataStreamIndex = null,
        VideoAncillaryDataSpace dataSpace = VideoAncillaryDataSpace.Unknown)
    {
        Kind = kind;
        // Copied as in VideoCaptionData, so later writes to the caller's span leave this packet
        // unchanged.
        this.payload = payload.ToArray();
        Standard = standard;
        Did = did;
        Sdid = sdid;
        LineNumber = lineNumber;
        DataStreamIndex = dataStreamIndex;
        DataSpace = dataSpace;
    }

    public VideoAncillaryPacketKind Kind { get; }

    public ReadOnlyMemory<byte> Payload => payload;

    public string? Standard { get; }

    public byte? Did { get; }

    public byte? Sdid { get; }

    public int? LineNumber { get; }

    public byte? DataStreamIndex { get; }

    public VideoAncillaryDataSpace DataSpace { get; }
}

public sealed class VideoAncillaryData
{
    private readonly IReadOnlyList<VideoTimecode> timecodes;
    private readonly IReadOnlyList<VideoCaptionData> captions;
    private readonly IReadOnlyList<VideoAncillaryPacket> packets;

    /// <summary>
    /// Built with every argument null, so all lists are empty and IsEmpty is true. Nothing in the
    /// class changes after construction, so this one instance can be shared.
    /// </summary>
    public static VideoAncillaryData Empty { get; } = new();

    public VideoAncillaryData(
        IEnumerable<VideoTimecode>? timecodes = null,
        VideoTallyStatus? tally = null,
        IEnumerable<VideoCaptionData>? captions = null,
        IEnumerable<VideoAncillaryPacket>? packets = null,
        VideoSignalMetadata? signalMetadata = null)
    {
        // Null becomes an empty list, and ToArray reads the sequence once, so a lazy or
        // later-modified source is not read again. AsReadOnly keeps callers from casting the list
        // back to a writable array.
        this.timecodes = Array.AsReadOnly((timecodes ?? Array.Empty<VideoTimecode>()).ToArray());
        Tally = tally;
        SignalMetadata = signalMetadata;
        this.captions = Array.AsReadOnly((captions ?? Array.Empty<VideoCaptionData>()).ToArray());
        this.packets = Array.AsReadOnly((packets ?? Array.Empty<VideoAncillaryPacket>()).ToArray());
    }

    public IReadOnlyList<VideoTimecode> Timecodes => timecodes;

    public VideoTallyStatus? Tally { get; }

    public VideoSignalMetadata? SignalMetadata { get; }

    public IReadOnlyList<VideoCaptionData> Captions => captions;

    public IReadOnlyList<VideoAncillaryPacket> Packets => packets;

    /// <summary>
    /// True only when all five parts are absent; a frame that has nothing but a tally status, for
    /// example, is not empty.
    /// </summary>
    public bool IsEmpty =>
        timecodes.Count == 0 && Tally is null && captions.Count == 0 && packets.Count == 0 && SignalMetadata is null;
}

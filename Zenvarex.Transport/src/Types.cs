/*
 * Describes media tracks as immutable records: video and audio formats with derived payload sizes,
 * and a track descriptor that pairs identity and clock fields with exactly one format. VideoFormat
 * factories fill in stride and colour defaults for each pixel layout. Each record's internal
 * Validate rejects out-of-range or inconsistent settings by throwing ArgumentException, and
 * TrackDescriptor.Validate calls the Validate of whichever format matches its kind.
 */
using System.Numerics;
using System.IO.MemoryMappedFiles;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
namespace Zenvarex.Transport;

public sealed record VideoFormat
{
    public uint PixelFormat { get; init; } = 1u;
    public int Width { get; init; }
    public int Height { get; init; }
    public int Stride { get; init; }
    public int RateNumerator { get; init; } = 60;
    public int RateDenominator { get; init; } = 1;
    public string Cadence { get; init; } = "fixed";
    public int PixelAspectNumerator { get; init; } = 1;
    public int PixelAspectDenominator { get; init; } = 1;
    public string Scan { get; init; } = "progressive";
    public string Primaries { get; init; } = "unknown";
    public string Transfer { get; init; } = "unknown";
    public string Matrix { get; init; } = "identity";
    public string Range { get; init; } = "full";
    public AlphaMode Alpha { get; init; } = AlphaMode.None;
    /// <summary>
    /// Bytes for one frame including row padding, computed in long with overflow checking so that
    /// large stride times height values throw rather than wrap.
    /// </summary>
    public long PayloadBytes => checked((long)Stride * Height);
    public static VideoFormat Bgra(int width, int height, int rateNumerator = 60, int rateDenominator = 1)
        => new() { Width = width, Height = height, Stride = checked(width * 4), RateNumerator = rateNumerator, RateDenominator = rateDenominator };
    public static VideoFormat Uyvy(int width, int height, int rateNumerator = 60, int rateDenominator = 1)
        => new() { PixelFormat = 2u, Width = width, Height = height, Stride = checked(width * 2), RateNumerator = rateNumerator, RateDenominator = rateDenominator, Primaries = "rec709", Transfer = "rec709", Matrix = "rec709", Range = "limited" };
    /// <summary>
    /// Stride rounds the width up to whole 48-pixel groups of 128 bytes each, for example width
    /// 1920 gives 1967 / 48 = 40 groups, 5120 bytes; width 1280 gives 27 groups, 3456 bytes.
    /// </summary>
    public static VideoFormat V210(int width, int height, int rateNumerator = 60, int rateDenominator = 1)
        => new() { PixelFormat = 3u, Width = width, Height = height, Stride = checked((width + 47) / 48 * 128), RateNumerator = rateNumerator, RateDenominator = rateDenominator, Primaries = "rec709", Transfer = "rec709", Matrix = "rec709", Range = "limited" };
    public static VideoFormat R210(int width, int height, int rateNumerator = 60, int rateDenominator = 1)
        => new() { PixelFormat = 4u, Width = width, Height = height, Stride = checked(width * 4), RateNumerator = rateNumerator, RateDenominator = rateDenominator };
    public static VideoFormat BgraFloat(int width, int height, int rateNumerator = 60, int rateDenominator = 1)
        => new() { PixelFormat = 5u, Width = width, Height = height, Stride = checked(width * 16), RateNumerator = rateNumerator, RateDenominator = rateDenominator };
    /// <summary>
    /// Layouts 2 and 3 go to their named factories so they get the colour defaults; every other
    /// layout takes its bytes per pixel from VideoFormats.Get and keeps the identity, full-range
    /// defaults.
    /// </summary>
    public static VideoFormat Packed(uint layout, int width, int height, int rateNumerator = 60, int rateDenominator = 1)
        => layout switch
        {
            3u => V210(width, height, rateNumerator, rateDenominator),
            2u => Uyvy(width, height, rateNumerator, rateDenominator),
            _ => new() { PixelFormat = layout, Width = width, Height = height, Stride = layout == 3u ? checked((width + 47) / 48 * 128) : checked(width * VideoFormats.Get(layout).BytesPerPixel), RateNumerator = rateNumerator, RateDenominator = rateDenominator }
        };
    /// <summary>
    /// Minimum bytes a row needs, which Validate compares with Stride; for layout 3 it counts 16
    /// bytes per 6 pixels, so width 1280 needs 214 * 16 = 3424 bytes, within the 3456-byte stride
    /// V210 picks.
    /// </summary>
    public int ActiveRowBytes => PixelFormat == 3u ? checked((Width + 5) / 6 * 16) : checked(Width * VideoFormats.Get(PixelFormat).BytesPerPixel);
    internal void Validate()
    {
        // Layouts 2 and 3 are the packed ones, which carry YCbCr matrix and range values and need
        // an even width; all other layouts must stay identity and full range.
        var packed = PixelFormat is 2u or 3u;
        // Limits: 1 to 16384 pixels per side, a payload of at most 536870912 bytes, and strides
        // for layouts of 4 or more bytes per pixel aligned to 2 bytes for 16-bit components or 4
        // bytes otherwise.
        if (Width is < 1 or > 16384 || Height is < 1 or > 16384 || Stride < ActiveRowBytes || PayloadBytes > 536870912L || RateNumerator < 0 || RateDenominator <= 0 || PixelAspectNumerator <= 0 || PixelAspectDenominator <= 0 || !Enum.IsDefined(Alpha) || Cadence is not ("fixed" or "variable") || Scan != "progressive" ||
            Primaries is not ("unknown" or "rec601_525" or "rec601_625" or "rec709" or "rec2020") ||
            Transfer is not ("unknown" or "linear" or "srgb" or "rec709" or "pq" or "hlg") ||
            (!packed && (Matrix != "identity" || Range != "full")) ||
            (packed && (Width % 2 != 0 || Alpha != AlphaMode.None || Matrix is not ("rec601" or "rec709" or "rec2020_ncl") || Range is not ("full" or "limited"))) ||
            (PixelFormat == 4u && Alpha != AlphaMode.None) || (PixelFormat == 3u && Stride % 16 != 0) ||
            (VideoFormats.Get(PixelFormat).BytesPerPixel >= 4 && Stride % (VideoFormats.Get(PixelFormat).BitsPerComponent == 16 ? 2 : 4) != 0))
            throw new ArgumentException("Invalid or unsupported video format.");
    }
}

public sealed record AudioFormat
{
    public uint SampleFormat { get; init; } = 1u;
    public int SampleRate { get; init; } = 48000;
    public int Channels { get; init; } = 2;
    public uint ChannelMask { get; init; } = 3u;
    public string[] ChannelLabels { get; init; } = ["frontLeft", "frontRight"];
    public int MaxFramesPerPacket { get; init; } = 960;
    /// <summary>
    /// Worst-case packet size in interleaved float32 samples, for example 960 frames * 2 channels *
    /// 4 bytes = 7680.
    /// </summary>
    public long PayloadBytes => checked((long)MaxFramesPerPacket * Channels * sizeof(float));
    internal void Validate()
    {
        // MaxFramesPerPacket may not exceed the sample rate divided by 50, rounded up, i.e. 20 ms:
        // 48000 Hz allows 960 frames and 44100 Hz allows 882. A nonzero mask may use only the low
        // 18 bits and must set one bit per channel.
        if (SampleFormat != 1u || SampleRate is < 8000 or > 384000 || Channels is < 1 or > 64 ||
            MaxFramesPerPacket < 1 || MaxFramesPerPacket > (SampleRate + 49) / 50 ||
            ChannelLabels is null || ChannelLabels.Length != Channels || ChannelLabels.Any(label => string.IsNullOrWhiteSpace(label) || label.Length > 64) ||
            (ChannelMask != 0 && ((ChannelMask & ~((1u << 18) - 1)) != 0 || System.Numerics.BitOperations.PopCount(ChannelMask) != Channels)))
            throw new ArgumentException("Invalid float32 audio format or channel layout.");
        // A zero mask skips the label-order check, so any nonblank labels are accepted.
        if (ChannelMask != 0)
        {
            var names = new[] { "frontLeft", "frontRight", "frontCenter", "lowFrequency", "backLeft", "backRight", "frontLeftOfCenter", "frontRightOfCenter", "backCenter", "sideLeft", "sideRight", "topCenter", "topFrontLeft", "topFrontCenter", "topFrontRight", "topBackLeft", "topBackCenter", "topBackRight" };
            var labelIndex = 0;
            // Labels must follow the set mask bits in ascending order, for example mask 0b1011
            // requires frontLeft, frontRight, lowFrequency.
            for (var bit = 0; bit < names.Length; bit++)
            if ((ChannelMask & 1u << bit) != 0) { if (ChannelLabels[labelIndex++] != names[bit]) throw new ArgumentException("Audio labels must match speaker-mask ordering."); }
        }
    }
}

public sealed record TrackDescriptor
{
    public Guid TrackId { get; init; }
    public string Name { get; init; } = null!;
    public TrackKind Kind { get; init; }
    public SourceState State { get; init; }
    public Guid ClockId { get; init; }
    public Guid ClockEpoch { get; init; }
    public string TimingQuality { get; init; } = "arrival";
    public VideoFormat? Video { get; init; }
    public AudioFormat? Audio { get; init; }
    /// <summary>
    /// Uses the null-forgiving operator, so it only holds for a descriptor that has passed Validate
    /// and carries the format matching its kind.
    /// </summary>
    internal long PayloadBytes => Kind == TrackKind.Video ? Video!.PayloadBytes : Audio!.PayloadBytes;
    /// <summary>
    /// A record copy would still share the mutable ChannelLabels array, so it is cloned;
    /// VideoFormat holds no arrays and is shared as is.
    /// </summary>
    internal TrackDescriptor Snapshot() => this with { Audio = Audio is null ? null : Audio with { ChannelLabels = (string[])Audio.ChannelLabels.Clone() } };
    internal void Validate()
    {
        if (TrackId == Guid.Empty || ClockId == Guid.Empty || ClockEpoch == Guid.Empty || string.IsNullOrWhiteSpace(Name) || Name.Length > 128 ||
            !Enum.IsDefined(Kind) || !Enum.IsDefined(State) || TimingQuality is not ("arrival" or "sourceMapped"))
            throw new ArgumentException("Invalid track identity or timing descriptor.");
        // Exactly one format must be present and it must match Kind; a video track that also
        // carries audio, or one with no format, throws.
        if (Kind == TrackKind.Video && Video is not null && Audio is null) Video.Validate();
        else if (Kind == TrackKind.Audio && Audio is not null && Video is null) Audio.Validate();
        else throw new ArgumentException("A track must contain exactly one matching media format.");
    }
}

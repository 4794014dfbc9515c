namespace Zenvarex.Transport;

public enum VideoColorModel { Rgb, YCbCr }

/// <summary>The transport's pixel layouts, as carried in <see cref="VideoFormat.PixelFormat"/>.</summary>
public enum VideoFormatId : uint
{
    Bgra8 = 1, Uyvy8 = 2, V210 = 3, R210 = 4, BgraFloat = 5, Argb8 = 6, Bgra16 = 8, Argb16 = 9, ArgbFloat = 10,
}

/// <summary>
/// One pixel layout. BytesPerPixel is 0 for v210, which packs 6 pixels in 16 bytes (see
/// <see cref="VideoFormat.ActiveRowBytes"/>); ChromaDivisor is 2 for 4:2:2 layouts.
/// </summary>
public sealed record VideoFormatInfo(uint Id, string Name, VideoColorModel ColorModel, int BitsPerComponent, int BytesPerPixel, int ChromaDivisor);

public static class VideoFormats
{
    public const uint Bgra8 = (uint)VideoFormatId.Bgra8, Uyvy8 = (uint)VideoFormatId.Uyvy8, V210 = (uint)VideoFormatId.V210,
        R210 = (uint)VideoFormatId.R210, BgraFloat = (uint)VideoFormatId.BgraFloat, Bgra16 = (uint)VideoFormatId.Bgra16;

    public static IReadOnlyList<VideoFormatInfo> Layouts { get; } = Array.AsReadOnly(new VideoFormatInfo[]
    {
        new((uint)VideoFormatId.Bgra8, "8-bit BGRA", VideoColorModel.Rgb, 8, 4, 1),
        new((uint)VideoFormatId.Uyvy8, "8-bit UYVY 4:2:2", VideoColorModel.YCbCr, 8, 2, 2),
        new((uint)VideoFormatId.V210, "10-bit v210 4:2:2", VideoColorModel.YCbCr, 10, 0, 2),
        new((uint)VideoFormatId.R210, "10-bit RGB", VideoColorModel.Rgb, 10, 4, 1),
        new((uint)VideoFormatId.BgraFloat, "32-bit float BGRA", VideoColorModel.Rgb, 32, 16, 1),
        new((uint)VideoFormatId.Argb8, "8-bit ARGB", VideoColorModel.Rgb, 8, 4, 1),
        new((uint)VideoFormatId.Bgra16, "16-bit BGRA", VideoColorModel.Rgb, 16, 8, 1),
        new((uint)VideoFormatId.Argb16, "16-bit ARGB", VideoColorModel.Rgb, 16, 8, 1),
        new((uint)VideoFormatId.ArgbFloat, "32-bit float ARGB", VideoColorModel.Rgb, 32, 16, 1),
    });

    public static VideoFormatInfo Get(uint layout)
        => Layouts.FirstOrDefault(info => info.Id == layout) ?? throw new ArgumentException("Unknown video pixel format.");

    public static VideoFormatInfo Get(VideoFormat format) => Get(format.PixelFormat);
}

/// <summary>None delivers the published format as it is; Native converts it in the subscriber.</summary>
public enum VideoConversionOperation { None, Native }

/// <summary>
/// One way of delivering a source format: its destination, whether it may lose precision (fewer
/// bits, or an alpha channel the destination lacks) or clip float excursions, and its estimated
/// work in bytes read plus written per frame. The transport payload is the destination's.
/// </summary>
public sealed record VideoConversionCost
{
    public VideoFormat Source { get; init; } = null!;
    public VideoFormat Destination { get; init; } = null!;
    public VideoConversionOperation Operation { get; init; }
    public bool MayLosePrecision { get; init; }
    public bool MayClipExcursions { get; init; }
    public long EstimatedWorkUnits { get; init; }
    public long BytesReadPerFrame { get; init; }
    public long BytesWrittenPerFrame { get; init; }
    /// <summary>Measured time per frame, when known; the model has no measurements, so null.</summary>
    public double? MillisecondsPerFrame { get; init; }
    public long TransportPayloadBytesPerFrame { get; init; }
}

public sealed record VideoConversionCostCatalog
{
    public int ModelVersion { get; init; } = 1;
    public string Scope { get; init; } = "zenvarex-conversion-only";
    public VideoConversionCost[] Costs { get; init; } = [];
}

public static class VideoConversionCosts
{
    /// <summary>
    /// The delivery options of a valid format: first the format itself, unconverted, then every
    /// layout <see cref="VideoFormatConverter"/> can produce from it.
    /// </summary>
    public static IReadOnlyList<VideoConversionCost> GetOptions(VideoFormat source)
    {
        ArgumentNullException.ThrowIfNull(source);
        source.Validate();
        List<VideoConversionCost> options = [Cost(source, source)];
        foreach (var layout in VideoFormats.Layouts)
            if (layout.Id != source.PixelFormat && VideoFormatConverter.TryGetFormat(source, layout.Id, out var destination))
                options.Add(Cost(source, destination));
        return options;
    }

    /// <summary>The options of each distinct candidate, at most 40 in all.</summary>
    public static VideoConversionCostCatalog Describe(IEnumerable<VideoFormat> candidateFormats)
    {
        ArgumentNullException.ThrowIfNull(candidateFormats);
        VideoConversionCost[] costs = [.. candidateFormats.Distinct().SelectMany(GetOptions)];
        if (costs.Length is < 1 or > 40) throw new ArgumentException("A cost catalog holds 1 to 40 conversion paths.");
        return new() { Costs = costs };
    }

    private static VideoConversionCost Cost(VideoFormat source, VideoFormat destination)
    {
        var from = VideoFormats.Get(source);
        var to = VideoFormats.Get(destination);
        bool identity = source == destination;
        long read = identity ? 0 : source.PayloadBytes, written = identity ? 0 : destination.PayloadBytes;
        return new()
        {
            Source = source, Destination = destination,
            Operation = identity ? VideoConversionOperation.None : VideoConversionOperation.Native,
            MayLosePrecision = to.BitsPerComponent < from.BitsPerComponent || (source.Alpha != AlphaMode.None && destination.Alpha == AlphaMode.None),
            MayClipExcursions = from.BitsPerComponent == 32 && to.BitsPerComponent != 32,
            EstimatedWorkUnits = read + written, BytesReadPerFrame = read, BytesWrittenPerFrame = written,
            TransportPayloadBytesPerFrame = destination.PayloadBytes,
        };
    }
}

/// <summary>
/// What a receiver requires of delivered video. A format delivered as published always passes; a
/// conversion passes unless it may lose precision or clip where that is not allowed.
/// </summary>
public sealed record VideoRequirements
{
    public bool AllowPrecisionLoss { get; init; } = true;
    public bool AllowClipping { get; init; } = true;

    public bool Accepts(VideoFormat format, VideoConversionCost? conversion)
        => conversion is null || ((AllowPrecisionLoss || !conversion.MayLosePrecision) && (AllowClipping || !conversion.MayClipExcursions));

    internal VideoRequirements Snapshot() => this with { };
}

/*
 * Immutable record of a video signal's properties: frame size, pixel format, frame rate, scan
 * type, colour-space and EOTF codes, HDR flag and static metadata, ancillary captures and an
 * automatic interpretation.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BroadcastMonitor.Core;

public sealed record VideoSignalMetadata
{
    public int Width { get; init; }
    public int Height { get; init; }
    /// <summary>
    /// Raw format text, kept beside the typed and nullable PixelFormat.
    /// </summary>
    public string? CapturePixelFormat { get; init; }
    public VideoPixelFormat? PixelFormat { get; init; }
    public double FramesPerSecond { get; init; }
    public VideoScanType? ScanType { get; init; }
    public long? ColorSpaceCode { get; init; }
    public bool HasHdrMetadata { get; init; }
    public long? EotfCode { get; init; }
    public VideoHdrStaticMetadata? Hdr { get; init; }
    public string? VancCapture { get; init; }
    public string? HancCapture { get; init; }
    public VideoSignalInterpretation? AutomaticInterpretation { get; init; }
}

using System.Text.Json.Serialization;

namespace BroadcastMonitor.CommonInputs;

/// <summary>
/// Snapshot of the input file's technical metadata.
/// </summary>
/// <param name="Path">Absolute path to the source file.</param>
/// <param name="Format">Container format name.</param>
/// <param name="Duration">Container duration in seconds.</param>
/// <param name="Video">Primary video stream.</param>
/// <param name="Audio">Audio streams in stream order.</param>
public sealed record ConversionMedia(
    string Path,
    string Format,
    double Duration,
    ConversionStream Video,
    ConversionStream[] Audio);

/// <summary>One audio encoding request.</summary>
/// <param name="StreamIndex">Source stream index.</param>
/// <param name="Codec">Target codec name.</param>
/// <param name="Mode">Channel handling mode; defaults to "Keep channels".</param>
/// <param name="Channels">Source channels used by the mode; null by default.</param>
public sealed record ConversionAudio(
    int StreamIndex,
    string Codec,
    string Mode = "Keep channels",
    int[] Channels = null);

/// <summary>
/// Everything the converter needs to transcode one input file.
/// </summary>
/// <param name="Destination">Absolute output path.</param>
/// <param name="Container">Output container.</param>
/// <param name="VideoCodec">Video codec; defaults to "copy".</param>
/// <param name="PixelFormat">Pixel format; defaults to "source".</param>
/// <param name="Width">Target width in pixels; defaults to 0.</param>
/// <param name="Height">Target height in pixels; defaults to 0.</param>
/// <param name="FrameRate">Target frame rate; defaults to empty.</param>
/// <param name="Lut">Optional LUT; null by default.</param>
/// <param name="LutOutputsRec709">Whether the LUT output is Rec.709.</param>
/// <param name="Audio">Audio requests; null by default.</param>
/// <param name="VideoBitrateKbps">Video bitrate in kbps; defaults to 0.</param>
public sealed record FileConversionSettings(
    string Destination,
    string Container,
    string VideoCodec = "copy",
    string PixelFormat = "source",
    int Width = 0,
    int Height = 0,
    string FrameRate = "",
    BroadcastMonitor.Core.CubeLut Lut = null,
    bool LutOutputsRec709 = false,
    ConversionAudio[] Audio = null,
    int VideoBitrateKbps = 0);

/// <summary>One probed stream; text fields are "" and numbers 0 where ffprobe reports nothing.</summary>
/// <param name="Index">Stream index in the file.</param>
/// <param name="Type">"video", "audio" or another codec type.</param>
/// <param name="FrameRate">Average frame rate as ffprobe writes it, such as "30000/1001".</param>
/// <param name="Layout">Audio channel layout name, such as "5.1".</param>
/// <param name="Transfer">Colour transfer name, such as "smpte2084".</param>
/// <param name="Range">Colour range, "tv" or "pc".</param>
public sealed record ConversionStream(
    int Index,
    string Type,
    string Codec,
    string PixelFormat,
    int Width,
    int Height,
    string FrameRate,
    string Layout,
    int Channels,
    string Language,
    string FieldOrder,
    string Transfer,
    string Range);

/*
 * Interop shapes and small enums shared by the capture inputs: numeric property identifiers
 * grouped under network timeouts and audio, decoder and camera option enums, two camera capture
 * contracts, a COM callback interface implemented in managed code, and sequentially laid out NDI
 * discovery, receive and frame structures. These structures hold native pointers as nint, so their
 * field order and types define the native layout and must not be reordered.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using OpenCvSharp;

namespace BroadcastMonitor.CommonInputs;

internal static class OpenCvNetwork
{
    public const int OpenTimeoutMilliseconds = 53;
    public const int ReadTimeoutMilliseconds = 54;
}

internal static class OpenCvAudio
{
    public const int Stream = 58;
    public const int DataDepth = 61;
    public const int SamplesPerSecond = 62;
    public const int BaseIndex = 63;
    public const int TotalChannels = 64;
    public const int TotalStreams = 65;
    public const int Synchronize = 66;
}

internal enum FileDecoderChange { None, Software, Hardware }
public enum FileVideoDecoderMode { Auto, Hardware, Software }
internal enum CameraCaptureMethod { Automatic, DirectShow, MediaFoundation }
internal enum CameraFailureStage { Open, Format, Frames }

/// <summary>
/// ICameraVideoCapture reads each frame into a Mat the caller supplies, so the caller owns that
/// buffer. It is disposable, while ICameraFrameCapture is not.
/// </summary>
internal interface ICameraFrameCapture
{
    Task<BroadcastMonitor.Core.VideoFrame> ReadFrameAsync(long sequence, long started, CancellationToken token);
}
internal interface ICameraVideoCapture : IDisposable
{
    void Configure(CameraCaptureRequest request);
    Task<bool> ReadAsync(Mat bgra, CancellationToken token);
    CameraCaptureRequest Delivered { get; }
    double PixelAspectRatio { get; }
}
[GeneratedComInterface(Options = ComInterfaceOptions.ManagedObjectWrapper)]
[Guid("deec8d99-fa1d-4d82-84c2-2c8969944867")]
internal partial interface IMediaFoundationReaderCallback
{
    /// <summary>
    /// Because of PreserveSig, each method returns its HRESULT as an int instead of throwing.
    /// ManagedObjectWrapper has the source generator emit only the wrapper that lets a managed
    /// implementation be passed to native code.
    /// </summary>
    [PreserveSig] int OnReadSample(int result, int stream, int flags, long timestamp, nint sample);
    [PreserveSig] int OnFlush(int stream);
    [PreserveSig] int OnEvent(int stream, nint mediaEvent);
}
/// <summary>
/// I1 marshaling stores the bool in one byte rather than the four-byte default.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NdiFindCreate { [MarshalAs(UnmanagedType.I1)] public bool ShowLocalSources; public nint Groups, ExtraIps; }
[StructLayout(LayoutKind.Sequential)]
internal struct NdiSource { public nint Name, Address; }
[StructLayout(LayoutKind.Sequential)]
internal struct NdiRecvCreate { public NdiSource Source; public int ColorFormat, Bandwidth; [MarshalAs(UnmanagedType.I1)] public bool AllowVideoFields; public nint ReceiverName; }
/// <summary>
/// StatusChange is pinned to 100, while the other members take 0 through 4 in order.
/// </summary>
internal enum NdiFrameType { None, Video, Audio, Metadata, Error, StatusChange = 100 }
[StructLayout(LayoutKind.Sequential)]
internal struct NdiVideoFrame
{
    public int Width, Height;
    public uint FourCc;
    public int FrameRateNumerator, FrameRateDenominator;
    public float PictureAspectRatio;
    public int FrameFormatType;
    public long Timecode;
    public nint Data;
    public int LineStride;
    public nint Metadata;
    public long Timestamp;
}
[StructLayout(LayoutKind.Sequential)]
internal struct NdiAudioFrame
{
    public int SampleRate, Channels, Samples;
    public long Timecode;
    public uint FourCc;
    public nint Data;
    public int ChannelStrideBytes;
    public nint Metadata;
    public long Timestamp;
}

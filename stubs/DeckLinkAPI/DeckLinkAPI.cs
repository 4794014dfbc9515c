// Stand-in for DeckLinkAPI, the COM interop assembly of the Blackmagic Desktop Video SDK, which is
// not served here. It declares only the interfaces, classes and enum members that
// BroadcastMonitor.DeckLink calls, as plain managed types (no COM, no vtable layout). The classes
// behave as on a machine without Desktop Video: creating one fails with "class not registered"
// (REGDB_E_CLASSNOTREG), so discovery finds no device. Enum values are written as four-character
// codes in the SDK's manner; here they only need to be distinct, because no driver is reached.
using System.Runtime.InteropServices;

namespace DeckLinkAPI;

public interface IDeckLinkAPIInformation
{
    void GetInt(_BMDDeckLinkAPIInformationID cfgID, out long value);
}

public interface IDeckLinkIterator
{
    void Next(out IDeckLink? deckLinkInstance);
}

public interface IDeckLink
{
    void GetDisplayName(out string? displayName);
}

public interface IDeckLinkProfileAttributes
{
    void GetInt(_BMDDeckLinkAttributeID cfgID, out long value);
    void GetFlag(_BMDDeckLinkAttributeID cfgID, out int value);
}

public interface IDeckLinkConfiguration
{
    void GetInt(_BMDDeckLinkConfigurationID cfgID, out long value);
    void SetInt(_BMDDeckLinkConfigurationID cfgID, long value);
}

public interface IDeckLinkStatus
{
    void GetInt(_BMDDeckLinkStatusID statusID, out long value);
}

public interface IDeckLinkDisplayModeIterator
{
    void Next(out IDeckLinkDisplayMode? deckLinkDisplayMode);
}

public interface IDeckLinkDisplayMode
{
    void GetName(out string? name);
    _BMDDisplayMode GetDisplayMode();
    int GetWidth();
    int GetHeight();
    void GetFrameRate(out long frameDuration, out long timeScale);
    _BMDFieldDominance GetFieldDominance();
}

public interface IDeckLinkInput
{
    void GetDisplayModeIterator(out IDeckLinkDisplayModeIterator? iterator);
    void EnableVideoInput(_BMDDisplayMode displayMode, _BMDPixelFormat pixelFormat, _BMDVideoInputFlags flags);
    void DisableVideoInput();
    void EnableAudioInput(_BMDAudioSampleRate sampleRate, _BMDAudioSampleType sampleType, uint channelCount);
    void DisableAudioInput();
    void StartStreams();
    void StopStreams();
    void PauseStreams();
    void FlushStreams();
    void SetCallback(IDeckLinkInputCallback? theCallback);
}

/// <summary>Implemented by the capture source; the driver calls it on its own threads.</summary>
public interface IDeckLinkInputCallback
{
    void VideoInputFormatChanged(_BMDVideoInputFormatChangedEvents notificationEvents, IDeckLinkDisplayMode newDisplayMode, _BMDDetectedVideoInputFormatFlags detectedSignalFlags);
    void VideoInputFrameArrived(IDeckLinkVideoInputFrame? videoFrame, IDeckLinkAudioInputPacket? audioPacket);
}

public interface IDeckLinkVideoInputFrame
{
    int GetWidth();
    int GetHeight();
    int GetRowBytes();
    _BMDPixelFormat GetPixelFormat();
    _BMDFrameFlags GetFlags();
    void GetTimecode(_BMDTimecodeFormat format, out IDeckLinkTimecode? timecode);
    void GetStreamTime(out long frameTime, out long frameDuration, long timeScale);
}

/// <summary>Pixel access of a video frame (queried from the frame).</summary>
public interface IDeckLinkVideoBuffer
{
    void GetBytes(out nint buffer);
    void StartAccess(_BMDBufferAccessFlags flags);
    void EndAccess(_BMDBufferAccessFlags flags);
}

public interface IDeckLinkVideoFrameMetadataExtensions
{
    void GetInt(_BMDDeckLinkFrameMetadataID metadataID, out long value);
    void GetFloat(_BMDDeckLinkFrameMetadataID metadataID, out double value);
}

public interface IDeckLinkTimecode
{
    void GetComponents(out byte hours, out byte minutes, out byte seconds, out byte frames);
    _BMDTimecodeFlags GetFlags();
    void GetTimecodeUserBits(out uint userBits);
}

public interface IDeckLinkVideoFrameAncillaryPackets
{
    void GetPacketIterator(out IDeckLinkAncillaryPacketIterator? iterator);
}

public interface IDeckLinkAncillaryPacketIterator
{
    void Next(out IDeckLinkAncillaryPacket? packet);
}

public interface IDeckLinkAncillaryPacket
{
    void GetBytes(_BMDAncillaryPacketFormat format, out nint data, out uint size);
    byte GetDID();
    byte GetSDID();
    uint GetLineNumber();
    byte GetDataStreamIndex();
    _BMDAncillaryDataSpace GetDataSpace();
}

public interface IDeckLinkAudioInputPacket
{
    int GetSampleFrameCount();
    void GetBytes(out nint buffer);
    void GetPacketTime(out long packetTime, long timeScale);
}

public interface IDeckLinkOutput
{
    void GetDisplayModeIterator(out IDeckLinkDisplayModeIterator iterator);
    void DoesSupportVideoMode(_BMDVideoConnection connection, _BMDDisplayMode requestedMode, _BMDPixelFormat requestedPixelFormat, _BMDVideoOutputConversionMode conversionMode, _BMDSupportedVideoModeFlags flags, ref _BMDDisplayMode actualMode, ref int supported);
    void EnableVideoOutput(_BMDDisplayMode displayMode, _BMDVideoOutputFlags flags);
    void DisableVideoOutput();
    void RowBytesForPixelFormat(_BMDPixelFormat pixelFormat, int width, out int rowBytes);
    void CreateVideoFrame(int width, int height, int rowBytes, _BMDPixelFormat pixelFormat, _BMDFrameFlags flags, out IDeckLinkMutableVideoFrame outFrame);
    void DisplayVideoFrameSync(IDeckLinkMutableVideoFrame theFrame);
    void EnableAudioOutput(_BMDAudioSampleRate sampleRate, _BMDAudioSampleType sampleType, uint channelCount, _BMDAudioOutputStreamType streamType);
    void DisableAudioOutput();
    void WriteAudioSamplesSync(nint buffer, uint sampleFrameCount, out uint sampleFramesWritten);
}

public interface IDeckLinkMutableVideoFrame
{
    int GetRowBytes();
}

/// <summary>Device iterator. Without Desktop Video its class is not registered.</summary>
public class CDeckLinkIteratorClass : IDeckLinkIterator
{
    public CDeckLinkIteratorClass() => DesktopVideo.ThrowNotRegistered();
    public void Next(out IDeckLink? deckLinkInstance) => deckLinkInstance = null;
}

public class CDeckLinkIterator : CDeckLinkIteratorClass;

/// <summary>Driver version information. Without Desktop Video its class is not registered.</summary>
public class CDeckLinkAPIInformationClass : IDeckLinkAPIInformation
{
    public CDeckLinkAPIInformationClass() => DesktopVideo.ThrowNotRegistered();
    public void GetInt(_BMDDeckLinkAPIInformationID cfgID, out long value) => throw new COMException("Desktop Video is not installed.", DesktopVideo.ClassNotRegistered);
}

internal static class DesktopVideo
{
    internal const int ClassNotRegistered = unchecked((int)0x80040154);
    internal static void ThrowNotRegistered() => throw new COMException("Class not registered: Blackmagic Desktop Video is not installed.", ClassNotRegistered);
}

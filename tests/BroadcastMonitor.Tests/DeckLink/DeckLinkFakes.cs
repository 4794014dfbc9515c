using System.Runtime.InteropServices;
using DeckLinkAPI;

namespace BroadcastMonitor.Tests.DeckLink;

/// <summary>A test's own DeckLink card: attributes, configuration and recorded input calls.</summary>
internal sealed class FakeDeckLink : IDeckLink, IDeckLinkProfileAttributes, IDeckLinkConfiguration, IDeckLinkInput
{
    public const _BMDDeckLinkConfigurationID InputConnection = (_BMDDeckLinkConfigurationID)0x7669636E;
    public Dictionary<_BMDDeckLinkConfigurationID, long> Configuration { get; } = new() { [InputConnection] = 1 };
    public List<string> Calls { get; } = [];
    public Func<_BMDPixelFormat, bool> Accepts { get; set; } = _ => true;
    public IDeckLinkInputCallback? Callback { get; private set; }

    public void GetDisplayName(out string? displayName) => displayName = "DeckLink Test";
    public void GetInt(_BMDDeckLinkAttributeID cfgID, out long value) => value = cfgID switch
    {
        _BMDDeckLinkAttributeID.BMDDeckLinkMaximumAudioChannels => 16,
        _BMDDeckLinkAttributeID.BMDDeckLinkVideoInputConnections => 3,
        _ => throw new COMException("not supported", unchecked((int)0x80004001))
    };
    public void GetFlag(_BMDDeckLinkAttributeID cfgID, out int value) => value = 1;
    public void GetInt(_BMDDeckLinkConfigurationID cfgID, out long value) => value = Configuration.GetValueOrDefault(cfgID);
    public void SetInt(_BMDDeckLinkConfigurationID cfgID, long value) { Configuration[cfgID] = value; Calls.Add($"set {cfgID:X} {value}"); }
    public void GetDisplayModeIterator(out IDeckLinkDisplayModeIterator? iterator) => iterator = null;
    public void EnableVideoInput(_BMDDisplayMode displayMode, _BMDPixelFormat pixelFormat, _BMDVideoInputFlags flags)
    {
        Calls.Add($"video {(int)displayMode} {pixelFormat} {flags}");
        if (!Accepts(pixelFormat)) throw new COMException("format not supported", unchecked((int)0x80004005));
    }
    public void DisableVideoInput() => Calls.Add("disable video");
    public void EnableAudioInput(_BMDAudioSampleRate sampleRate, _BMDAudioSampleType sampleType, uint channelCount) => Calls.Add($"audio {sampleType} {channelCount}");
    public void DisableAudioInput() => Calls.Add("disable audio");
    public void StartStreams() => Calls.Add("start");
    public void StopStreams() => Calls.Add("stop");
    public void PauseStreams() => Calls.Add("pause");
    public void FlushStreams() => Calls.Add("flush");
    public void SetCallback(IDeckLinkInputCallback? theCallback) { Callback = theCallback; Calls.Add(theCallback is null ? "callback off" : "callback on"); }
}

internal sealed class FakeDisplayMode(_BMDDisplayMode mode) : IDeckLinkDisplayMode
{
    public void GetName(out string? name) => name = "mode";
    public _BMDDisplayMode GetDisplayMode() => mode;
    public int GetWidth() => 1280;
    public int GetHeight() => 720;
    public void GetFrameRate(out long frameDuration, out long timeScale) => (frameDuration, timeScale) = (1, 50);
    public _BMDFieldDominance GetFieldDominance() => _BMDFieldDominance.bmdProgressiveFrame;
}

/// <summary>A 12×2 v210 frame with an RP188 timecode and one CEA-708 CDP packet on line 9.</summary>
internal sealed class FakeFrame : IDeckLinkVideoInputFrame, IDeckLinkVideoBuffer, IDeckLinkVideoFrameMetadataExtensions,
    IDeckLinkVideoFrameAncillaryPackets, IDeckLinkAncillaryPacketIterator, IDeckLinkAncillaryPacket, IDeckLinkTimecode, IDisposable
{
    public static readonly byte[] Caption = [0x96, 0x69, 0x10, 0x4F, 0x43];
    public readonly byte[] Pixels = Enumerable.Range(0, 64).Select(i => (byte)(i * 3)).ToArray();
    private GCHandle pixels, caption;
    private bool packetRead;
    public _BMDFrameFlags Flags { get; init; }
    public List<string> Access { get; } = [];

    public FakeFrame() { pixels = GCHandle.Alloc(Pixels, GCHandleType.Pinned); caption = GCHandle.Alloc(Caption, GCHandleType.Pinned); }
    public void Dispose() { pixels.Free(); caption.Free(); }
    public int GetWidth() => 12;
    public int GetHeight() => 2;
    public int GetRowBytes() => 32;
    public _BMDPixelFormat GetPixelFormat() => _BMDPixelFormat.bmdFormat10BitYUV;
    _BMDFrameFlags IDeckLinkVideoInputFrame.GetFlags() => Flags;
    public void GetTimecode(_BMDTimecodeFormat format, out IDeckLinkTimecode? timecode) =>
        timecode = format == _BMDTimecodeFormat.bmdTimecodeRP188LTC ? this : throw new COMException("absent", unchecked((int)0x80004005));
    public void GetStreamTime(out long frameTime, out long frameDuration, long timeScale) => (frameTime, frameDuration) = (timeScale * 2, timeScale / 50);
    public void GetBytes(out nint buffer) => buffer = pixels.AddrOfPinnedObject();
    public void StartAccess(_BMDBufferAccessFlags flags) => Access.Add($"start {flags}");
    public void EndAccess(_BMDBufferAccessFlags flags) => Access.Add($"end {flags}");
    public void GetInt(_BMDDeckLinkFrameMetadataID metadataID, out long value) => value = metadataID == _BMDDeckLinkFrameMetadataID.bmdDeckLinkFrameMetadataColorspace
        ? 0x72373039 : throw new COMException("absent", unchecked((int)0x80004005));
    public void GetFloat(_BMDDeckLinkFrameMetadataID metadataID, out double value) => throw new COMException("absent", unchecked((int)0x80004005));
    public void GetPacketIterator(out IDeckLinkAncillaryPacketIterator? iterator) { packetRead = false; iterator = this; }
    public void Next(out IDeckLinkAncillaryPacket? packet) { packet = packetRead ? null : this; packetRead = true; }
    public void GetBytes(_BMDAncillaryPacketFormat format, out nint data, out uint size) => (data, size) = (caption.AddrOfPinnedObject(), (uint)Caption.Length);
    public byte GetDID() => 0x61;
    public byte GetSDID() => 0x01;
    public uint GetLineNumber() => 9;
    public byte GetDataStreamIndex() => 0;
    public _BMDAncillaryDataSpace GetDataSpace() => _BMDAncillaryDataSpace.bmdAncillaryDataSpaceVANC;
    public void GetComponents(out byte hours, out byte minutes, out byte seconds, out byte frames) => (hours, minutes, seconds, frames) = (10, 20, 30, 12);
    _BMDTimecodeFlags IDeckLinkTimecode.GetFlags() => _BMDTimecodeFlags.bmdTimecodeIsDropFrame;
    public void GetTimecodeUserBits(out uint userBits) => userBits = 0x12345678;
}

/// <summary>Two sample frames of 16-channel 32-bit audio: 0.5 then -0.5 on every channel.</summary>
internal sealed class FakeAudio : IDeckLinkAudioInputPacket, IDisposable
{
    private readonly int[] samples = [.. Enumerable.Repeat(1 << 30, 16), .. Enumerable.Repeat(-(1 << 30), 16)];
    private GCHandle pin;
    public FakeAudio() => pin = GCHandle.Alloc(samples, GCHandleType.Pinned);
    public int GetSampleFrameCount() => 2;
    public void GetBytes(out nint buffer) => buffer = pin.AddrOfPinnedObject();
    public void GetPacketTime(out long packetTime, long timeScale) => packetTime = timeScale * 2;
    public void Dispose() => pin.Free();
}

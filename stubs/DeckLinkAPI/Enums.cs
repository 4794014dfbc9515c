// Stand-in for the _BMD* enums of DeckLinkAPI, the Blackmagic Desktop Video SDK COM interop
// assembly (see DeckLinkAPI.cs): only the members BroadcastMonitor.DeckLink names.
namespace DeckLinkAPI;

public enum _BMDDeckLinkAPIInformationID { BMDDeckLinkAPIVersion = 0x76657273 }

public enum _BMDDeckLinkAttributeID
{
    BMDDeckLinkPersistentID = 0x70656964,
    BMDDeckLinkVideoInputConnections = 0x7669636E,
    BMDDeckLinkMaximumAudioChannels = 0x6D616368,
    BMDDeckLinkDuplex = 0x64757078,
    BMDDeckLinkVANCRequires10BitYUVVideoFrames = 0x76696F79,
    BMDDeckLinkSupportsHANCAncillaryData = 0x68616E63,
    BMDDeckLinkHANCAncillaryDataRequiresFullLineCapture = 0x68666C63,
}

public enum _BMDDeckLinkConfigurationID
{
    bmdDeckLinkConfigHANCInputFilter1 = 0x68696631,
    bmdDeckLinkConfigHANCInputFilter2 = 0x68696632,
    bmdDeckLinkConfigHANCInputFilter3 = 0x68696633,
    bmdDeckLinkConfigHANCInputFilter4 = 0x68696634,
}

public enum _BMDDeckLinkStatusID { bmdDeckLinkStatusBusy = 0x62757379 }

public enum _BMDDuplexMode
{
    bmdDuplexFull = 0x64786675,
    bmdDuplexHalf = 0x64786861,
    bmdDuplexSimplex = 0x64787370,
    bmdDuplexInactive = 0x6478696E,
}

[Flags]
public enum _BMDVideoConnection
{
    bmdVideoConnectionUnspecified = 0,
    bmdVideoConnectionSDI = 1 << 0,
    bmdVideoConnectionHDMI = 1 << 1,
    bmdVideoConnectionOpticalSDI = 1 << 2,
    bmdVideoConnectionComponent = 1 << 3,
    bmdVideoConnectionComposite = 1 << 4,
    bmdVideoConnectionSVideo = 1 << 5,
}

/// <summary>Display modes are carried as their numeric value; no member is named.</summary>
public enum _BMDDisplayMode;

public enum _BMDFieldDominance
{
    bmdUnknownFieldDominance = 0,
    bmdLowerFieldFirst = 0x6C6F7772,
    bmdUpperFieldFirst = 0x75707072,
    bmdProgressiveFrame = 0x70726F67,
    bmdProgressiveSegmentedFrame = 0x70736620,
}

public enum _BMDPixelFormat
{
    bmdFormat8BitYUV = 0x32767579,
    bmdFormat10BitYUV = 0x76323130,
    bmdFormat8BitBGRA = 0x42475241,
    bmdFormat10BitRGB = 0x72323130,
    bmdFormat12BitRGBLE = 0x5231324C,
}

[Flags]
public enum _BMDVideoInputFlags
{
    bmdVideoInputFlagDefault = 0,
    bmdVideoInputEnableFormatDetection = 1 << 0,
}

[Flags]
public enum _BMDVideoInputFormatChangedEvents
{
    bmdVideoInputDisplayModeChanged = 1 << 0,
    bmdVideoInputFieldDominanceChanged = 1 << 1,
    bmdVideoInputColorspaceChanged = 1 << 2,
}

[Flags]
public enum _BMDDetectedVideoInputFormatFlags
{
    bmdDetectedVideoInputYCbCr422 = 1 << 0,
    bmdDetectedVideoInputRGB444 = 1 << 1,
    bmdDetectedVideoInput12BitDepth = 1 << 3,
    bmdDetectedVideoInput10BitDepth = 1 << 4,
    bmdDetectedVideoInput8BitDepth = 1 << 5,
}

[Flags]
public enum _BMDFrameFlags : uint
{
    bmdFrameFlagDefault = 0,
    bmdFrameContainsHDRMetadata = 1 << 1,
    bmdFrameHasNoInputSource = 1u << 31,
}

public enum _BMDAudioSampleRate { bmdAudioSampleRate48kHz = 48000 }

public enum _BMDAudioSampleType
{
    bmdAudioSampleType16bitInteger = 16,
    bmdAudioSampleType32bitInteger = 32,
}

public enum _BMDTimecodeFormat
{
    bmdTimecodeRP188VITC1 = 0x72707631,
    bmdTimecodeRP188VITC2 = 0x72703132,
    bmdTimecodeRP188LTC = 0x72706C74,
    bmdTimecodeRP188HighFrameRate = 0x72706872,
    bmdTimecodeLTC = 0x6C746363,
    bmdTimecodeVITC = 0x76697463,
    bmdTimecodeVITCField2 = 0x76697432,
    bmdTimecodeSerial = 0x73657269,
}

[Flags]
public enum _BMDTimecodeFlags
{
    bmdTimecodeFlagDefault = 0,
    bmdTimecodeIsDropFrame = 1 << 0,
    bmdTimecodeFieldMark = 1 << 1,
    bmdTimecodeColorFrame = 1 << 2,
    bmdTimecodeEmbedRecordingTrigger = 1 << 3,
    bmdTimecodeRecordingTriggered = 1 << 4,
}

public enum _BMDAncillaryPacketFormat { bmdAncillaryPacketFormatUInt8 = 0x75693038 }

public enum _BMDAncillaryDataSpace
{
    bmdAncillaryDataSpaceVANC = 0x76616E63,
    bmdAncillaryDataSpaceHANC = 0x68616E63,
}

public enum _BMDDeckLinkFrameMetadataID
{
    bmdDeckLinkFrameMetadataColorspace = 0x63737063,
    bmdDeckLinkFrameMetadataHDRElectroOpticalTransferFunc = 0x656F7466,
    bmdDeckLinkFrameMetadataHDRDisplayPrimariesRedX = 0x68647278,
    bmdDeckLinkFrameMetadataHDRDisplayPrimariesRedY = 0x68647279,
    bmdDeckLinkFrameMetadataHDRDisplayPrimariesGreenX = 0x68646778,
    bmdDeckLinkFrameMetadataHDRDisplayPrimariesGreenY = 0x68646779,
    bmdDeckLinkFrameMetadataHDRDisplayPrimariesBlueX = 0x68646278,
    bmdDeckLinkFrameMetadataHDRDisplayPrimariesBlueY = 0x68646279,
    bmdDeckLinkFrameMetadataHDRWhitePointX = 0x68647778,
    bmdDeckLinkFrameMetadataHDRWhitePointY = 0x68647779,
    bmdDeckLinkFrameMetadataHDRMaxDisplayMasteringLuminance = 0x68646D6C,
    bmdDeckLinkFrameMetadataHDRMinDisplayMasteringLuminance = 0x686D696C,
    bmdDeckLinkFrameMetadataHDRMaximumContentLightLevel = 0x6D636C6C,
    bmdDeckLinkFrameMetadataHDRMaximumFrameAverageLightLevel = 0x66616C6C,
}

public enum _BMDVideoOutputConversionMode { bmdNoVideoOutputConversion = 0x6E6F6E65 }

public enum _BMDSupportedVideoModeFlags { bmdSupportedVideoModeDefault = 0 }

public enum _BMDVideoOutputFlags { bmdVideoOutputFlagDefault = 0 }

public enum _BMDAudioOutputStreamType { bmdAudioOutputStreamContinuous = 0 }

[Flags]
public enum _BMDBufferAccessFlags
{
    bmdBufferAccessRead = 1 << 0,
    bmdBufferAccessWrite = 1 << 1,
}

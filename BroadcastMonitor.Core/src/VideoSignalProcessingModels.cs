/*
 * Shared options for signal processing: the component to measure, the assumed primaries, and the
 * storage format for reference frames.
 */
namespace BroadcastMonitor.Core;

public enum SignalComponent
{
    EncodedRed,
    EncodedGreen,
    EncodedBlue,
    Cb,
    Cr,
    ChromaMagnitude,
    Minimum,
    Maximum,
    Lightness,
    Chroma
}

public enum SignalPrimaries { Rec709, Rec2020, DisplayP3, SmpteC, Ebu3213 }

public enum ReferenceFrameStorage
{
    NativeZip,
    LosslessJpegXl
}

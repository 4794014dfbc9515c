/*
 * Chooses the black and white reference codes for waveform readouts. Resolve decides from the
 * frame format, the plot mode and the user's range choice whether any levels apply, and the record
 * derives black, white and IRE from the maximum sample code and the code range.
 */
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal readonly record struct WaveformReferenceLevels(int BitDepth, int Maximum, string Component, VideoCodeRange Range, bool Assumed, bool InputOverride)
{
    /// <summary>
    /// Limited range scales 16 and 235 by (Maximum + 1) / 256, so a Maximum of 1023 gives black 64
    /// and white 940, and ToIre(940) is 100.
    /// </summary>
    internal int Black => Range == VideoCodeRange.Limited ? 16 * ((Maximum + 1) / 256) : 0;
    internal int White => Range == VideoCodeRange.Limited ? 235 * ((Maximum + 1) / 256) : Maximum;
    internal bool HasRange => Range != VideoCodeRange.Unknown;
    internal double ToIre(int code) => 100.0 * (code - Black) / (White - Black);

    private static bool IsLuma(IWaveformMode mode) => mode is LumaWaveformMode or ColorizedLumaWaveformMode;

    internal static bool Supports(IWaveformMode mode) =>
        IsLuma(mode) || mode is RgbParadeWaveformMode or YrgbParadeWaveformMode || mode is ComponentWaveformMode { Channel: PlotChannel.R or PlotChannel.G or PlotChannel.B };

    internal static WaveformReferenceLevels Resolve(VideoFrame frame, IWaveformMode mode, WaveformRange selection)
    {
        var chroma = frame.PixelFormat is VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210;
        if (!frame.HasSignal || !Supports(mode) || frame.PixelFormat == VideoPixelFormat.BgraFloat || chroma && !IsLuma(mode))
            return default;

        var component = chroma ? "Y′" : IsLuma(mode) ? "Derived Y′" : mode is YrgbParadeWaveformMode ? "RGB + derived Y′" : "RGB";
        // An explicit selection wins; otherwise the frame's reported range is used, then Limited
        // for Uyvy8 and V210, then Unknown.
        var range = selection switch
        {
            WaveformRange.Limited => VideoCodeRange.Limited,
            WaveformRange.Full => VideoCodeRange.Full,
            WaveformRange.Unknown => VideoCodeRange.Unknown,
            _ when frame.CodeRange != VideoCodeRange.Unknown => frame.CodeRange,
            _ when chroma => VideoCodeRange.Limited,
            _ => VideoCodeRange.Unknown
        };
        return new(frame.BitDepth, frame.SampleScale, component, range,
            range != VideoCodeRange.Unknown && (selection != WaveformRange.Auto || frame.CodeRange == VideoCodeRange.Unknown),
            selection == WaveformRange.Auto && frame.CodeRangeIsOverride);
    }
}

/*
 * Defines waveform modes that each plot a single per-pixel quantity, such as a linear or encoded
 * RGB component, Cb, Cr, saturation, chroma or an RGB extremum, as one white trace. For every
 * sample it builds a channel calculator for the frame, reads the pixel's RGB when needed, and
 * converts the calculator's value to an integer level where Precision is full scale. Create lists
 * the fourteen modes with their identifiers and display names.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Intrinsics.X86;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

sealed class ComponentWaveformMode : IWaveformMode
{
    internal PlotChannel Channel { get; }
    public string Id { get; }
    public string DisplayName { get; }
    public VideoPixelFormat? RequiredFormat => null;
    public int LaneCount => 1;
    /// <summary>
    /// Cb and Cr are signed, so their grid runs from +0.5 to −0.5 rather than percent.
    /// </summary>
    public IReadOnlyList<string> GridLabels => Channel is PlotChannel.Cr or PlotChannel.Cb ? ChromaLabels : WaveformGridLabels.Percent;
    public IReadOnlyList<ScopeTraceColor> TraceColors { get; } = [ScopeTraceColor.White];

    internal ComponentWaveformMode(string id, string name, PlotChannel channel)
    {
        Id = id; DisplayName = name; Channel = channel;
    }

    public override string ToString() => DisplayName;

    internal static ChannelValueCalculator Prepare(VideoFrame frame) => ChannelValueCalculator.For(frame);
    /// <summary>
    /// A value of 0.5 becomes level 16384.
    /// </summary>
    internal int Level(ChannelValueCalculator calculator, VideoFrame frame, int x, int y, int r, int g, int b) =>
        (int)Math.Round(calculator.Value(Channel, frame, x, y, r, g, b) * Precision);

    public int ReadSamples(VideoFrame frame, int x, int y, Span<WaveformSample> destination)
    {
        // The calculator is rebuilt for every sample read.
        var calculator = Prepare(frame);
        int red = 0, green = 0, blue = 0;
        // For native YUV channels on UYVY or v210 frames the RGB read is skipped and red, green
        // and blue stay 0. The calculator then receives the frame and coordinates instead.
        if (!ChannelValueCalculator.IsNativeYuv(Channel) ||
            frame.PixelFormat is not (VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210))
        {
            var row = frame.Pixels.Slice(y * frame.RowBytes, frame.RowBytes);
            // Extrema channels read unclamped RGB so out-of-range components still count toward
            // min and max.
            if (ChannelValueCalculator.IsExtrema(Channel)) calculator.Transform.ReadRgbUnclamped(frame, row, x, frame.PixelFormat, out red, out green, out blue);
            else calculator.Transform.ReadRgb(frame, row, x, frame.PixelFormat, out red, out green, out blue);
        }

        // Exactly one sample is written, and the return value reports that count.
        destination[0] = new WaveformSample(Level(calculator, frame, x, y, red, green, blue), Precision, 0, 1);
        return 1;
    }

    static readonly string[] ChromaLabels = ["+0.5", "+0.25", "0", "-0.25", "-0.5"];
    /// <summary>
    /// Full-scale level shared with the extended-levels path, where 32768 is also the nominal
    /// maximum.
    /// </summary>
    internal const int Precision = 32768;

    internal static IWaveformMode[] Create() =>
    [
        new ComponentWaveformMode("linear-r", "R", PlotChannel.LinearR),
        new ComponentWaveformMode("linear-g", "G", PlotChannel.LinearG),
        new ComponentWaveformMode("linear-b", "B", PlotChannel.LinearB),
        new ComponentWaveformMode("encoded-r", "R′", PlotChannel.R),
        new ComponentWaveformMode("encoded-g", "G′", PlotChannel.G),
        new ComponentWaveformMode("encoded-b", "B′", PlotChannel.B),
        new ComponentWaveformMode("cb", "Cb", PlotChannel.Cb),
        new ComponentWaveformMode("cr", "Cr", PlotChannel.Cr),
        new ComponentWaveformMode("hsl-saturation", "HSL Saturation", PlotChannel.HslSaturation),
        new ComponentWaveformMode("chroma-magnitude", "Chroma Magnitude", PlotChannel.ChromaMagnitude),
        new ComponentWaveformMode("rgb-min", "RGB Min", PlotChannel.Minimum),
        new ComponentWaveformMode("rgb-max", "RGB Max / Value", PlotChannel.Maximum),
        new ComponentWaveformMode("rgb-lightness", "RGB Lightness", PlotChannel.Midrange),
        new ComponentWaveformMode("rgb-chroma", "RGB Chroma", PlotChannel.Chroma),
    ];
}

/*
 * HSV histogram mode: each sampled pixel becomes three samples, hue, saturation and value, each
 * scaled to 0..65535 and placed in lanes 0, 1 and 2, drawn with the red, green and blue trace
 * colours in that order.
 */
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal sealed class HsvHistogramMode : IWaveformMode
{
    internal const int Scale = ushort.MaxValue;
    public string Id => "hsv";
    public string DisplayName => "HSV";
    public override string ToString() => DisplayName;
    public VideoPixelFormat? RequiredFormat => null;
    public IReadOnlyList<ScopeTraceColor> TraceColors { get; } = [
        ScopeTraceColor.Red, ScopeTraceColor.Green, ScopeTraceColor.Blue];
    public int LaneCount => 3;

    /// <summary>
    /// Any lane other than 0 or 1 is named Value.
    /// </summary>
    internal static string LaneName(int lane) => lane switch
    {
        0 => "Hue",
        1 => "Saturation",
        _ => "Value"
    };

    /// <summary>
    /// destination needs room for three samples, and the row slice starts at y * RowBytes.
    /// </summary>
    public int ReadSamples(VideoFrame frame, int x, int y, Span<WaveformSample> destination)
    {
        (int hue, int saturation, int value) = ReadLevels(
            frame, frame.Pixels.Slice(y * frame.RowBytes, frame.RowBytes), x);
        destination[0] = new WaveformSample(hue, Scale);
        destination[1] = new WaveformSample(saturation, Scale, Lane: 1);
        destination[2] = new WaveformSample(value, Scale, Lane: 2);
        return LaneCount;
    }

    internal static (int Hue, int Saturation, int Value) ReadLevels(
            VideoFrame frame, ReadOnlySpan<byte> row, int x)
    {
        double red, green, blue, luma, chroma;
        if (ExtendedRgbReader.Supports(frame.PixelFormat))
        {
            ExtendedRgbReader.ReadNormalized(
                frame, row, x, frame.PixelFormat,
                out red, out green, out blue, out _);
        }
        else
        {
            NativeVideoSample sample = VideoInspectionAnalysis.Read(frame, row, x, false);
            red = sample.Red;
            green = sample.Green;
            blue = sample.Blue;
        }

        // NaN becomes 0 and channels clamp to 0..1, so extended-range values beyond white
        // saturate.
        red = Bound(red); green = Bound(green); blue = Bound(blue);
        luma = Math.Max(red, Math.Max(green, blue));
        chroma = luma - Math.Min(red, Math.Min(green, blue));
        // Grey pixels have no hue and report 0; black reports saturation 0.
        double hue = chroma == 0 ? 0
            : HsvHue.FromBoundedRgb(red, green, blue, luma, chroma);
        double saturation = luma == 0 ? 0 : chroma / luma;
        // Math.Round rounds ties to even: cyan at hue 180 gives 0.5 * 65535 = 32767.5, which
        // becomes 32768.
        return ((int)Math.Round(hue / 360 * Scale), (int)Math.Round(saturation * Scale),
            (int)Math.Round(luma * Scale));
    }

    private static double Bound(double value) => double.IsNaN(value) ? 0 : Math.Clamp(value, 0, 1);
}

using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// A 3D Picture history mode. Lanes 0, 1 and 2 carry red, green and blue as 0–255 weights, the
/// plane order TemporalScopeAnalysis.Picture stores and both drawers read (DrawPictureFace,
/// GpuPictureHistoryProcessor): "rgb" keeps the colours, "luma" and "luminance" show Y′ or linear
/// Y as grey.
/// </summary>
internal sealed class PictureHistoryMode(string id, string displayName) : IWaveformMode
{
    public string Id { get; } = id;
    public string DisplayName { get; } = displayName;
    public VideoPixelFormat? RequiredFormat => null;
    public int LaneCount => 3;
    public IReadOnlyList<ScopeTraceColor> TraceColors { get; } =
        [ScopeTraceColor.Red, ScopeTraceColor.Green, ScopeTraceColor.Blue];
    public override string ToString() => DisplayName;

    public int ReadSamples(VideoFrame frame, int x, int y, Span<WaveformSample> destination)
    {
        int blue, green, red, scale;
        switch (Id)
        {
            case "luma":
                ComponentReader.LumaNative(frame, x, y, out int luma, out scale);
                blue = green = red = luma;
                break;
            case "luminance":
                ComponentReader.LinearLuminanceTraceNative(frame, x, y, out int linear, out scale);
                blue = green = red = linear;
                break;
            default:
                ComponentReader.RgbNative(frame, x, y, out red, out green, out blue, out scale);
                break;
        }
        destination[0] = new(red, scale, 0, Weight(red, scale));
        destination[1] = new(green, scale, 1, Weight(green, scale));
        destination[2] = new(blue, scale, 2, Weight(blue, scale));
        return 3;
    }

    private static int Weight(int level, int scale) =>
        scale <= 0 ? 0 : (int)Math.Clamp(Math.Round(level * 255.0 / scale), 0, 255);
}

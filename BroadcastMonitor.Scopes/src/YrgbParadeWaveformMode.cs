/*
 * Waveform mode that emits four lanes per pixel, luma first, then red, green and blue. Because
 * RequiredFormat is null, it accepts any pixel format. ReadSamples fills the lanes in the same
 * order that TraceColors lists their colours.
 */
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

public sealed class YrgbParadeWaveformMode : IWaveformMode
{
	public string Id => "yrgb";

	public string DisplayName => "Y′R′G′B′ parade";

	public VideoPixelFormat? RequiredFormat => null;

	public int LaneCount => 4;

	public override string ToString() => DisplayName;

	// YCbCr sources plot their native luma; every other format derives the luma lane from RGB
	// and draws it at a fixed opacity.
	public int ReadSamples(VideoFrame frame, int x, int y, Span<WaveformSample> destination)
	{
		ComponentReader.RgbAndLumaNative(frame, x, y, out int red, out int green, out int blue,
			out int analyzedLuma, out int pixel);
		// By default the luma lane reuses the reader's per-pixel opacity, just like the RGB lanes.
		int lumaOpacity = pixel;
		if (frame.PixelFormat is not (VideoPixelFormat.V210 or VideoPixelFormat.Uyvy8))
		{
			analyzedLuma = ComponentReader.DerivedLuma(red, green, blue, pixel);
			lumaOpacity = 32768;
		}
		// The third argument runs 0 to 3 in step with the destination slot, lining up with White,
		// Red, Green and Blue in TraceColors.
		destination[0] = new WaveformSample(analyzedLuma, lumaOpacity, 0, 1);
		destination[1] = new WaveformSample(red, pixel, 1, 1);
		destination[2] = new WaveformSample(green, pixel, 2, 1);
		destination[3] = new WaveformSample(blue, pixel, 3, 1);
		// Always returns four. Destination must hold at least four samples, or the span writes
		// throw IndexOutOfRangeException.
		return LaneCount;
	}

	public IReadOnlyList<ScopeTraceColor> TraceColors { get; } =
		[ScopeTraceColor.White, ScopeTraceColor.Red, ScopeTraceColor.Green, ScopeTraceColor.Blue];
}

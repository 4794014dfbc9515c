/*
 * Maps a green value and a second component to a plot point. The difference between them sets the
 * horizontal offset and their sum the vertical one, mirrored above or below centre, with zoom and
 * pan. One version is fixed-point for integer samples; the other uses doubles.
 */
using System.Windows;

namespace BroadcastMonitor.Scopes;

internal readonly struct ChannelPlotFixedProjection
{
	private readonly long horizontal;
	private readonly long vertical;
	private readonly long originX;
	private readonly long originY;

	internal ChannelPlotFixedProjection(int scale, int width, int height, double zoom,
		double panX, double panY)
	{
		// Slopes carry 32 fractional bits and are divided by scale, so after the rounded shift by
		// 16 the product is in 16.16 pixels.
		horizontal = (long)Math.Round(width * 0.3 * zoom / scale * 4294967296d);
		vertical = (long)Math.Round(height * 0.2 * zoom / scale * 4294967296d);
		originX = (long)Math.Round(width * (0.5 - panX * zoom) * 65536d);
		originY = (long)Math.Round(height * (0.5 - panY * zoom) * 65536d);
	}

	[global::System.Runtime.CompilerServices.MethodImpl(
		global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
	internal (long X, long Y) Project(int green, int component, bool upper)
	{
		// Example with width 1000, height 500, zoom 1, no pan, scale 32768, and green and
		// component both 16384: x is 500 and upper y is 150, in 16.16 units.
		var x = originX + (((long)component - green) * horizontal + 32768 >> 16);
		var offsetY = ((long)green + component) * vertical + 32768 >> 16;
		return (x, originY + (upper ? -offsetY : offsetY));
	}
}

internal static class ChannelPlotProjection
{
	internal static Point Project(double green, double component, bool upper, int width,
		int height, double magnification = 1, double horizontalPan = 0,
		double verticalPan = 0)
	{
		var centerX = width * 0.5;
		// Upper plots start at 0.3 of the height and lower plots at 0.7, so both land on the
		// middle when green plus component is zero.
		var originY = height * (upper ? 0.3 : 0.7);
		var unscaledX = centerX + (component - green) * width * 0.3;
		var unscaledY = originY +
			(upper ? 1d - green - component : green + component - 1d) * height * 0.2;
		return new((unscaledX - width * (0.5 + horizontalPan)) * magnification +
			width * 0.5, (unscaledY - height * (0.5 + verticalPan)) *
			magnification + height * 0.5);
	}
}

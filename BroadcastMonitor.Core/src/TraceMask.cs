/*
 * Helpers for drawing monitor traces. A tone curve blends a plain clamp toward the saturating
 * 1−1/(1+1.8v) by a contrast percentage. A raster widener dilates RGBA trace bytes with separable
 * sliding-window maxima. Fractional brush widths blend the dilations at the two neighbouring
 * integer radii. Scratch buffers persist between calls and are reallocated only when the raster
 * size changes.
 */
using System.IO.Compression;
using System.Numerics;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace BroadcastMonitor.Core;

/// <summary>Immutable inverse-field monitor curve.</summary>
public static class TraceToneCurve
{
	public static double Map(double strength, int contrast)
	{
		// Contrast 0 gives min(1, v) and 100 gives the curve. For example, v=1 at 50 blends 1 and
		// 1−1/2.8≈0.643 to about 0.821.
		double value = Math.Max(0, strength), t = Math.Clamp(contrast, 0, 100) / 100d;
		double baseline = Math.Min(1, value);
		return baseline + (1 - 1 / (1 + 1.8 * value) - baseline) * t;
	}

	/// <summary>
	/// Works on a 0–255 scale, so 255 maps to a baseline of 1.
	/// </summary>
	public static int Byte(double strength, int contrast) => (int)Math.Round(255 * Map(strength / 255d, contrast));
}

/// <summary>Applies exact sliding-window maxima to trace RGBA bytes without rounding twice.</summary>
public sealed class TraceWidthRaster
{
	byte[] horizontal = [], inner = [], outer = [];
	int[] deque = [];

	public void Expand(Span<byte> pixels, int width, int height, double pixelWidth, bool horizontalExpansion = true)
	{
		if (width <= 0 || height <= 0 || !double.IsFinite(pixelWidth) || pixelWidth is < 1 or > 64)
			throw new ArgumentOutOfRangeException(nameof(pixelWidth));
		int byteLength = checked(width * height * 4);
		if (pixels.Length != byteLength) throw new ArgumentException("Expected an RGBA trace raster", nameof(pixels));
		// A width of 1 leaves the raster unchanged.
		if (pixelWidth == 1) return;
		if (inner.Length != byteLength)
		{
			horizontal = new byte[byteLength];
			inner = new byte[byteLength];
			outer = new byte[byteLength];
		}
		int maximumDimension = Math.Max(width, height);
		if (deque.Length < maximumDimension) deque = new int[maximumDimension];
		// A fixed rectangular brush passes through its geometric centre. One fractional pixel
		// contributes a complementary alpha weight, so blend the two integer windows instead of
		// rounding.
		double radius = (pixelWidth - 1) / 2;
		// Example: pixelWidth 4 gives radius 1.5, an inner radius of 1 (a 3-pixel window) and an
		// outer radius of 2 weighted 0.5.
		double fraction = radius - Math.Floor(radius);
		int innerRadius = (int)Math.Floor(radius);
		Maximum(pixels, inner, width, height, innerRadius, horizontalExpansion);
		if (fraction > 0) Maximum(pixels, outer, width, height, innerRadius + 1, horizontalExpansion);
		for (int i = 0; i < byteLength; i += 4)
			for (int channel = 0; channel < 3; channel++)
			{
				int j = i + channel;
				// Only RGB is written; the alpha byte at i+3 keeps its source value.
				pixels[j] = fraction == 0
					? inner[j]
					: (byte)Math.Round(Math.Max(inner[j], pixels[j] + (outer[j] - pixels[j]) * fraction));
			}
	}

	void Maximum(ReadOnlySpan<byte> source, Span<byte> result, int width, int height, int radius, bool horizontalExpansion)
	{
		// Radius 0 is a plain copy.
		if (radius == 0) { source.CopyTo(result); return; }
		// Without horizontal expansion, only the vertical pass widens the trace.
		if (!horizontalExpansion) source.CopyTo(horizontal);
		else for (int y = 0; y < height; y++)
			for (int channel = 0; channel < 4; channel++)
				Line(source, horizontal, y * width * 4 + channel, width, 4, radius);
		for (int x = 0; x < width; x++)
			for (int channel = 0; channel < 4; channel++)
				Line(horizontal, result, x * 4 + channel, height, width * 4, radius);
	}

	/// <summary>
	/// Monotonic-deque maximum: indices stay in falling value order, so the head is the window
	/// maximum. Each index enters and leaves once, giving O(length) per line whatever the radius,
	/// with the window clipped at both ends.
	/// </summary>
	void Line(ReadOnlySpan<byte> source, Span<byte> result, int offset, int length, int stride, int radius)
	{
		int head = 0, tail = 0, right = -1;
		for (int isolated = 0; isolated < length; isolated++)
		{
			int lastRight = Math.Min(length - 1, isolated + radius);
			while (right < lastRight)
			{
				right++;
				byte value = source[offset + right * stride];
				while (tail > head && source[offset + deque[tail - 1] * stride] <= value) tail--;
				deque[tail++] = right;
			}
			while (deque[head] < isolated - radius) head++;
			result[offset + isolated * stride] = source[offset + deque[head] * stride];
		}
	}
}

/*
 * Builds smoothed, normalised histograms of hue, luma, saturation and the three RGB channels for
 * the pixels a selection covers, for use behind LUT curves. Measure walks a downsampled grid from
 * LutCurveFrameSampler, keeps the points Selection.Includes accepts, and bins each one through
 * Count. When the grid accepts nothing, it rescans the selection's fallback bitmask instead.
 * Profile then turns each count array into a float profile, and ForCurve hands back the profile
 * that matches a curve kind.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal sealed class LutCurveHistogram
{
	float[] hue;
	float[] luma;
	float[] saturation;
	float[][] channels;
	/// <summary>
	/// Number of bins across the 0–1 range. Hue uses exactly 96 bins because it wraps; the other
	/// histograms keep 97 so that both 0 and 1 get a bin of their own.
	/// </summary>
	const int Intervals = 96;
	public LutCurveHistogram(float[] hue, float[] luma, float[] saturation, float[][] channels)
	{
		this.hue = hue;
		this.luma = luma;
		this.saturation = saturation;
		this.channels = channels;
	}
	/// <summary>
	/// Hue-based kinds take the hue profile and the three same-channel kinds take their channel.
	/// Any other kind takes saturation or luma, depending on UsesSaturation. A profile is empty
	/// when no sample landed in it.
	/// </summary>
	internal ReadOnlyMemory<float> ForCurve(LutCurveKind kind)
	{
		var values = LutBuilderGrade.UsesHue(kind)
			? hue
			: kind switch
			{
				LutCurveKind.RedVsRed => channels[0],
				LutCurveKind.GreenVsGreen => channels[1],
				LutCurveKind.BlueVsBlue => channels[2],
				_ => LutBuilderGrade.UsesSaturation(kind) ? saturation : luma,
			};
		return values;
	}
	internal static LutCurveHistogram Measure(VideoFrame frame, LutGlobalGrade grade, Selection selection, CubeLut? originalLut = null, LutBuilderGrade? adjustments = null)
	{
		var sampler = new LutCurveFrameSampler(frame, grade, 192, selection.Region, originalLut, adjustments);
		Span<int> hue = stackalloc int[Intervals];
		Span<int> luma = stackalloc int[Intervals + 1];
		Span<int> saturation = stackalloc int[Intervals + 1];
		hue.Clear();
		luma.Clear();
		saturation.Clear();
		// These are heap arrays rather than stackalloc spans, because spans can't be array
		// elements and the three channels are passed and projected as one array.
		var channels = new[] { new int[Intervals + 1], new int[Intervals + 1], new int[Intervals + 1] };
		var included = 0;
		for (var sampleY = 0; sampleY < sampler.Height; sampleY++)
		{
			var sourceY = sampler.SourceY(sampleY);
			var row = sampler.Row(sourceY);
			for (var sampleX = 0; sampleX < sampler.Width; sampleX++)
			{
				var sourceX = sampler.SourceX(sampleX);
				// Coordinates are tested in source-frame pixels, so region, mask and label lookups
				// all see full-resolution positions.
				if (!selection.Includes(sourceX, sourceY, frame)) continue;
				Count(sampler.Read(row, sourceX), hue, luma, saturation, channels);
				included++;
			}
		}
		// A sparse selection, such as a few mask pixels, can fall entirely between grid points.
		// The fallback then visits its set bits directly.
		if (included == 0)
		{
			var fallback = selection.BuildFallbackMask(frame);
			if (fallback is not null && fallback.IncludedPixels > 0) CountSparseMask(sampler, fallback, selection.Region, hue, luma, saturation, channels);
		}
		return new(
			Profile(hue, true),
			Profile(luma),
			Profile(saturation),
			channels.Select(counts => Profile(counts)).ToArray());
	}
	static void Count(
		LutBuilderGrade.CurveInput input,
		Span<int> hue, Span<int> luma, Span<int> saturation,
		int[][] channels)
	{
		// Hue is counted only when it is visible at the 0.05 threshold, so near-grey pixels don't
		// pile up in the hue histogram. The modulo folds a hue of 1.0 (bin 96) back into bin 0.
		if (input.HasVisibleHue(0.05f)) hue[Bin(input.Hue) % Intervals]++;
		luma[Bin(input.Luma)]++;
		saturation[Bin(input.Saturation)]++;
		// Channel histograms prefer ChannelRgb when present and fall back to Rgb.
		var display = input.ChannelRgb ?? input.Rgb;
		channels[0][Bin(display.X)]++;
		channels[1][Bin(display.Y)]++;
		channels[2][Bin(display.Z)]++;
	}
	static void CountSparseMask(
		LutCurveFrameSampler sampler,
		VideoSampleMask mask,
		CropRectangle region,
		Span<int> hue, Span<int> luma, Span<int> saturation,
		int[][] channels)
	{
		// The mask holds one bit per pixel in words of 32, with WordsPerRow words per row. Bit b
		// of word w in row y is pixel w*32+b.
		var words = mask.Words;
		var left = region?.X ?? 0;
		var right = region is null ? mask.Width : region.X + region.Width;
		var top = region?.Y ?? 0;
		var bottom = region is null ? mask.Height : region.Y + region.Height;
		// Caps the sparse scan at the sample budget of a 192×192 grid. Every loop checks the cap,
		// so the scan can stop mid-row.
		const int maximumSamples = 192 * 192;
		var counted = 0;
		for (var y = top; y < bottom && counted < maximumSamples; y++)
		{
			var row = sampler.Row(y);
			// Only words overlapping [left, right) are visited. For example, left 40 and right 100
			// visit words 1 to 3, and bits outside the span are skipped below.
			for (var word = left / 32; word <= (right - 1) / 32 && counted < maximumSamples; word++)
			{
				// Each pass takes the lowest set bit, and the loop step clears it, so only set
				// bits cost an iteration. A continue still runs that step.
				for (var remaining = words[y * mask.WordsPerRow + word]; remaining != 0 && counted < maximumSamples; remaining &= remaining - 1)
				{
					var x = word * 32 + BitOperations.TrailingZeroCount(remaining);
					if (x < left || x >= right) continue;
					if (region is not null && !region.ContainsSample(x, y)) continue;
					Count(sampler.Read(row, x), hue, luma, saturation, channels);
					counted++;
				}
			}
		}
	}
	/// <summary>
	/// Rounds to the nearest of 97 bins and clamps out-of-range values. For example, 0.5 gives 48,
	/// 1.2 gives 96 and -0.1 gives 0.
	/// </summary>
	static int Bin(float value) => Math.Clamp((int)MathF.Round(value * Intervals), 0, Intervals);
	/// <summary>
	/// Applies a 1-2-1 smoothing kernel, divides by the tallest smoothed bin and takes the square
	/// root, which lifts small counts. For example, a bin at a quarter of the maximum comes out as
	/// 0.5. Returns an empty array when every count is zero.
	/// </summary>
	static float[] Profile(ReadOnlySpan<int> counts, bool circular = false)
	{
		var rawSmoothed = new float[Intervals + 1];
		var maximum = 0f;
		for (var i = 0; i < counts.Length; i++)
		{
			// Circular profiles take neighbours across the ends, so hue bin 0 sees bin 95 and bin
			// 95 sees bin 0. Open profiles treat anything outside the range as zero.
			var left = i > 0 ? counts[i - 1] : circular ? counts[^1] : 0;
			var right = i + 1 < counts.Length ? counts[i + 1] : circular ? counts[0] : 0;
			maximum = Math.Max(maximum, rawSmoothed[i] = left + 2 * counts[i] + right);
		}
		if (maximum == 0) return [];
		// Hue counts have only 96 entries, so the 97th output slot, left at zero by the loop, is
		// set to bin 0 to close the wrap at 1.0.
		if (circular) rawSmoothed[^1] = rawSmoothed[0];
		var smoothed = rawSmoothed;
		for (var i = 0; i < smoothed.Length; i++) smoothed[i] = MathF.Sqrt(smoothed[i] / maximum);
		return smoothed;
	}
	internal readonly record struct Selection
	{
		readonly CropRectangle region = null!;
		readonly VideoSampleMask mask = null!;
		readonly VideoSampleColors colors = null!;
		readonly PictureExposedSkin.Regions autoRegions = null!;
		readonly ulong categories = 0;
		public Selection(CropRectangle Region, VideoSampleMask Mask, VideoSampleColors Colors, PictureExposedSkin.Regions AutoRegions = null!, ulong Categories = 0)
		{
			region = Region;
			mask = Mask;
			colors = Colors;
			autoRegions = AutoRegions;
			categories = Categories;
		}
		public CropRectangle Region { get => region; init => region = value; }
		public VideoSampleMask Mask { get => mask; init => mask = value; }
		public VideoSampleColors Colors { get => colors; init => colors = value; }
		public PictureExposedSkin.Regions AutoRegions { get => autoRegions; init => autoRegions = value; }
		public ulong Categories { get => categories; init => categories = value; }
		public void Deconstruct(out CropRectangle Region, out VideoSampleMask Mask, out VideoSampleColors Colors, out PictureExposedSkin.Regions AutoRegions, out ulong Categories)
		{
			Region = this.Region;
			Mask = this.Mask;
			Colors = this.Colors;
			AutoRegions = this.AutoRegions;
			Categories = this.Categories;
		}
		/// <summary>
		/// Region rejects first. After that, a mask, when set, decides alone. Otherwise auto-region
		/// labels are checked against the Categories bit set. Failing both, Colors labels with bit
		/// 128 set are accepted, and with no Colors every pixel inside the region is.
		/// </summary>
		internal bool Includes(int x, int y, VideoFrame frame)
		{
			if (Region is not null && !Region.ContainsSample(x, y)) return false;
			if (Mask is not null) return Mask.Includes(x, y);
			if (AutoRegions is not null)
			{
				// The label grid is coarser than the frame, so coordinates are scaled with 64-bit
				// math. For example, x 960 in a 1920-wide frame maps to column 32 of a 64-wide
				// grid.
				var category = AutoRegions.Labels[(int)((long)y * AutoRegions.Height / frame.Height) * AutoRegions.Width + (int)((long)x * AutoRegions.Width / frame.Width)];
				// The category value is used as a bit position in the 64-bit Categories mask.
				return (Categories & 1UL << (byte)category) != 0;
			}
			return Colors is null || (Colors.Label(x, y) & 128) != 0;
		}
		/// <summary>
		/// An explicit mask wins. Next come auto regions, converted through
		/// PictureAutoSelect.Colors, and then Colors. With none of these there is no fallback.
		/// </summary>
		internal VideoSampleMask? BuildFallbackMask(VideoFrame frame)
		{
			var mask = Mask ?? (AutoRegions is null
				? Colors is null ? null : VideoSampleMask.FromColors(frame.Width, frame.Height, Colors)
				: VideoSampleMask.FromColors(frame.Width, frame.Height, PictureAutoSelect.Colors(frame, AutoRegions, Categories, false)));
			return mask;
		}
	}
}

/*
 * Maps frame pixels onto a per-pixel Sapiens2 label grid and uses those labels to measure skin
 * exposure, face-to-background luminance separation and hands near the camera-frame edge. Each
 * measuring method walks a coarse grid of sample centres, scales each frame pixel to a label cell,
 * skips samples outside a supplied graphics mask and reads luminance through
 * ShotSpatialEvidence.ReadNative. Interior accepts a category only when the whole 3×3 label
 * neighbourhood shares it, so samples on region borders are dropped. Sample positions are recorded
 * in ShotMaskBuilder grids spanning the unit rectangle, which become the masks returned with each
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Interprets exact Sapiens2 person/scene pixels for guidance. Exposure is a
/// broad skin-tone scan, not per-person labels, face bounds, or identification.
/// </summary>
internal sealed class ShotSubjectSegmentation
{
	/// <summary>
	/// Label grid whose dimensions can differ from the frame's; width and height are frame pixels,
	/// and every lookup scales a frame coordinate by regions.Width / width or regions.Height /
	/// height.
	/// </summary>
	private readonly PictureExposedSkin.Regions regions;
	private readonly int width;
	private readonly int height;

	internal ShotSubjectSegmentation(PictureExposedSkin.Regions regions, int width, int height)
	{
		// The long cast keeps Width × Height from overflowing int, and labels of 29 or more are
		// rejected because MeasureSkin indexes 29-slot per-category arrays by label.
		if (regions.Error != null || regions.Width <= 0 || regions.Height <= 0 ||
			regions.Labels.Length != (long)regions.Width * regions.Height ||
			regions.Labels.Any(static label => (byte)label >= 29))
		{
			throw new ArgumentException("Expected native Sapiens2 labels.", nameof(regions));
		}
		this.regions = regions;
		this.width = width;
		this.height = height;
	}

	/// <summary>
	/// Category 3 must fill the mapped cell and all eight neighbours; IsBackground applies the same
	/// test to category 0.
	/// </summary>
	internal bool IsFace(int x, int y) => Interior(x, y, 3);
	internal bool IsBackground(int x, int y) => Interior(x, y, 0);

	private static bool SkinClass(int category)
		=> category is 3 or 5 or 6 or 7 or 8 or 11 or 12 or 14 or 15 or 16 or 17 or 20 or 21 or 22;

	internal bool IsSkin(int x, int y)
	{
		// Frame x scales to label x by integer division, so with width 1920 and regions.Width 768,
		// x = 1000 maps to cell 400.
		int category = Label(x * regions.Width / width, y * regions.Height / height);
		return SkinClass(category) && Interior(x, y, category);
	}

	internal ShotSkinSamples MeasureSkin(
		BroadcastMonitor.Core.VideoFrame frame,
		ShotGraphicsMask? graphics,
		ShotStyle style)
	{
		// The grid is at most 128 × 72 samples and shrinks to one sample per pixel on smaller
		// frames.
		int sampleColumns = Math.Min(128, width);
		int sampleRows = Math.Min(72, height);
		var pixels = new List<(int X, int Y, int Category, double Exposure, bool Stable)>();
		var exposures = Enumerable.Range(0, 29).Select(static _ => new List<double>()).ToArray();
		var hues = Enumerable.Range(0, 29).Select(static _ => new List<double>()).ToArray();
		var saturations = Enumerable.Range(0, 29).Select(static _ => new List<double>()).ToArray();
		var chroma = Enumerable.Range(0, 29).Select(static _ => new List<double>()).ToArray();
		var outsideGuide = new ShotMaskBuilder(new Rect(0, 0, 1, 1), sampleColumns, sampleRows);
		var withinGuide = new ShotMaskBuilder(new Rect(0, 0, 1, 1), sampleColumns, sampleRows);
		var stable = new ShotMaskBuilder(new Rect(0, 0, 1, 1), sampleColumns, sampleRows);
		var guideLower = style is ShotStyle.Wide or ShotStyle.Creative ? 10.0 : 20.0;
		var guideUpper = style is ShotStyle.Wide or ShotStyle.Creative ? 90.0 : 80.0;
		var transform = LuminanceTransform.For(frame, false);
		for (int sampleY = 0; sampleY < sampleRows; sampleY++)
		{
			for (int sampleX = 0; sampleX < sampleColumns; sampleX++)
			{
				// Each sample sits at its cell centre, so with width 1920 and 128 columns, sampleX
				// 0 reads x = (int)(0.5 × 1920 / 128) = 7.
				int x = (int)((sampleX + 0.5) * width / sampleColumns);
				int y = (int)((sampleY + 0.5) * height / sampleRows);
				if (!IsSkin(x, y) || graphics?.Includes(x, y, width, height) is false) continue;
				// The label is read again because IsSkin does not return it, and it picks the
				// per-category bucket.
				int category = Label(x * regions.Width / width, y * regions.Height / height);
				ShotSpatialEvidence.ReadNative(frame, transform, x, y, out double Z,
					out int red, out int green, out int blue);
				// Components are normalised by transform.Scale, and u and v are BT.709 colour
				// differences built from the luma weights and the Cb and Cr divisors.
				double r = red / (double)transform.Scale, g = green / (double)transform.Scale;
				double b = blue / (double)transform.Scale;
				double condensed = Z / 100, u = (b - (0.2126 * r + 0.7152 * g + 0.0722 * b)) / 1.8556;
				double v = (r - (0.2126 * r + 0.7152 * g + 0.0722 * b)) / 1.5748;
				if (frame.PixelFormat is BroadcastMonitor.Core.VideoPixelFormat.Uyvy8
					or BroadcastMonitor.Core.VideoPixelFormat.V210)
				{
					BroadcastMonitor.Core.PackedYuvReader.Read(frame, x, y, out int yValue,
						out int u16, out int v16, out int _);
					// V210 carries 10-bit chroma, so the neutral point 128 and the span 224 are
					// scaled by 4 to 512 and 896.
					double rangeScale = frame.PixelFormat == BroadcastMonitor.Core.VideoPixelFormat.V210 ? 4 : 1;
					u = (u16 - 128d * rangeScale) / (224 * rangeScale);
					v = (v16 - 128d * rangeScale) / (224 * rangeScale);
				}
				// Exposure is kept for every skin sample, while hue, saturation and chroma are
				// kept only for reliable ones.
				exposures[category].Add(Z);
				var projected = Math.Sqrt(u * u + v * v);
				// A sample is reliable when luminance lies in 2–98 %, chroma magnitude is at least
				// 0.003 and chroma is at least 3 % of luminance; condensed 0.5 with projected 0.02
				// gives 0.04 and passes.
				var reliable = condensed is >= 0.02 and <= 0.98 && projected >= 0.003 && projected / condensed >= 0.03;
				pixels.Add((sampleX, sampleY, category, Z, reliable));
				if (reliable)
				{
					hues[category].Add(HsvHue.FromRgb(r, g, b));
					saturations[category].Add(projected * 200);
					chroma[category].Add(projected * 100 / condensed);
				}
			}
		}
		// The Face samples are broad private-skin class samples, not a face
		// occupancy.
		var distributions = Enumerable.Range(0, 29)
			.Where(category => exposures[category].Count >= 24)
			.Select(category => new FaceMeasurements(
				FacesAnalysis.Range(exposures[category]),
				hues[category].Count >= 16 ? FacesAnalysis.HueRange(hues[category]) : null,
				saturations[category].Count >= 16 ? FacesAnalysis.Range(saturations[category]) : null,
				exposures[category].Count, FaceSkinRegion.None, false,
				ExposureNormalizedChroma: chroma[category].Count >= 16 ? FacesAnalysis.Range(chroma[category]) : null))
			.ToArray();
		// Build may return null, which becomes an empty mask array.
		ShotMask[] Masks(ShotMaskBuilder builder)
			=> builder.Build() is { } mask ? new[] { mask } : Array.Empty<ShotMask>();
		// Only samples whose category reached the 24-exposure threshold used for distributions are
		// counted and mapped.
		int measured = 0;
		foreach (var pixel in pixels)
		{
			if (exposures[pixel.Category].Count < 24) continue;
			measured++;
			// A sample inside the guide band goes to the within-guide mask and anything outside it
			// to the outside-guide mask; with Wide or Creative the band widens from 20–80 to 10–90.
			if (pixel.Exposure >= guideLower && pixel.Exposure <= guideUpper) withinGuide.Set(pixel.X, pixel.Y);
			else outsideGuide.Set(pixel.X, pixel.Y);
			// The stable mask also needs 16 reliable hue samples in the category, matching the
			// condition for reporting a hue range.
			if (pixel.Stable && hues[pixel.Category].Count >= 16) stable.Set(pixel.X, pixel.Y);
		}
		return new ShotSkinSamples(distributions, Masks(outsideGuide), Masks(withinGuide), Masks(stable), measured);
	}

	/// <summary>
	/// Coordinates are clamped, so neighbour probes past the grid border reread the edge cells.
	/// </summary>
	private int Label(int x, int y) => (byte)regions.Labels[
		Math.Clamp(y, 0, regions.Height - 1) * regions.Width + Math.Clamp(x, 0, regions.Width - 1)];

	private bool Interior(int x, int y, int category)
	{
		int regionX = Math.Clamp(x * regions.Width / width, 0, regions.Width - 1);
		int regionY = Math.Clamp(y * regions.Height / height, 0, regions.Height - 1);
		for (int dy = -1; dy <= 1; dy++)
		for (int dx = -1; dx <= 1; dx++)
			if (Label(regionX + dx, regionY + dy) != category) return false;
		return true;
	}

	internal bool IncludesFacePatch(Rect patch)
	{
		// The patch is in frame pixels; left and top are floored and widened by one cell, right
		// and bottom are ceiled, and every cell in that inclusive span must be category 3.
		int left = (int)Math.Floor(patch.Left * regions.Width / width) - 1;
		int top = (int)Math.Floor(patch.Top * regions.Height / height) - 1;
		int right = (int)Math.Ceiling(patch.Right * regions.Width / width);
		int bottom = (int)Math.Ceiling(patch.Bottom * regions.Height / height);
		for (int y = top; y <= bottom; y++)
			for (int x = left; x <= right; x++)
				if (Label(x, y) != 3) return false;
		return true;
	}

	internal (double? Separation, ShotMask[] Masks) Separation(
		BroadcastMonitor.Core.VideoFrame frame,
		FaceDetection[] faces,
		ShotGraphicsMask? graphics)
	{
		int sampleColumns = Math.Min(128, width), sampleRows = Math.Min(72, height);
		int faceSamples = 0, backgroundSamples = 0;
		double faceExposure = 0, backgroundExposure = 0;
		var faceMask = new ShotMaskBuilder(new Rect(0, 0, 1, 1), sampleColumns, sampleRows);
		var backgroundMask = new ShotMaskBuilder(new Rect(0, 0, 1, 1), sampleColumns, sampleRows);
		var transform = LuminanceTransform.For(frame, false);
		for (int sampleY = 0; sampleY < sampleRows; sampleY++)
		for (int sampleX = 0; sampleX < sampleColumns; sampleX++)
		{
			int x = (int)((sampleX + 0.5) * width / sampleColumns);
			int y = (int)((sampleY + 0.5) * height / sampleRows);
			if (graphics?.Includes(x, y, width, height) is false) continue;
			// The face side counts any skin class, and background samples inside any detection's
			// bounds are left out.
			bool face = IsSkin(x, y);
			bool background = IsBackground(x, y) &&
				!faces.Any(detection => detection.Bounds.Contains(x, y));
			if (!face && !background) continue;
			ShotSpatialEvidence.ReadNative(frame, transform, x, y, out double Z,
				out _, out _, out _);
			if (face) { faceExposure += Z; faceSamples++; faceMask.Set(sampleX, sampleY); }
			if (background) { backgroundExposure += Z; backgroundSamples++; backgroundMask.Set(sampleX, sampleY); }
		}
		// At least 24 skin and 64 background samples are needed; otherwise no value and no masks
		// are returned. Mean exposures of 60 and 35 give a separation of 25.
		return faceSamples < 24 || backgroundSamples < 64
			? (null, Array.Empty<ShotMask>())
			: (Math.Abs(faceExposure / faceSamples - backgroundExposure / backgroundSamples),
				new[] { faceMask.Build()!, backgroundMask.Build()! });
	}

	internal ShotResult Framing(
		ShotResult faceResult,
		ShotStyle style,
		ShotGraphicsMask? graphics,
		Rect? camera)
	{
		// Only Good or Unknown results are checked for hand framing, and any other result comes
		// back unchanged.
		if (!faceResult.Good && !faceResult.Unknown) return faceResult;
		var bounds = camera ?? new Rect(0, 0, 1, 1);
		// A finer grid of up to 192 × 108 is used, limited to the camera bounds, which default to
		// the full unit frame.
		int columns = Math.Min(192, width), rows = Math.Min(108, height);
		var active = new ShotMaskBuilder(new Rect(0, 0, 1, 1), columns, rows);
		var counts = new[] { 0, 0 };
		var near = new[] { 0, 0 };
		for (int sampleY = 0; sampleY < rows; sampleY++)
		for (int sampleX = 0; sampleX < columns; sampleX++)
		{
			int x = (int)((sampleX + 0.5) * width / columns);
			int y = (int)((sampleY + 0.5) * height / rows);
			double u = x / (double)width;
			double v = y / (double)height;
			if (!bounds.Contains(u, v)) continue;
			if (graphics?.Includes(x, y, width, height) is false) continue;
			int category = Label(x * regions.Width / width, y * regions.Height / height);
			// Labels 6 and 15 are counted in separate hand slots 0 and 1; every other label is
			// skipped.
			int hand = category == 6 ? 0 : category == 15 ? 1 : -1;
			if (hand < 0 || !Interior(x, y, category)) continue;
			counts[hand]++;
			// A sample within 3 % of bounds width or height from any side counts as near the edge;
			// with full-frame bounds, u = 0.98 leaves 0.02 to the right edge and is near.
			var edge = u - bounds.Left >= bounds.Width * 0.03 && bounds.Right - u >= bounds.Width * 0.03 &&
				v - bounds.Top >= bounds.Height * 0.03 && bounds.Bottom - v >= bounds.Height * 0.03;
			if (!edge) { near[hand]++; active.Set(sampleX, sampleY); }
		}
		// A warning needs one hand slot with at least 16 interior samples, of which at least 4 are
		// near the edge.
		if (!Enumerable.Range(0, 2).Any(hand => counts[hand] >= 16 && near[hand] >= 4))
			return faceResult;
		// Wide and Creative styles get the softer "◇" symbol and the cautious flag, while other
		// styles get "!".
		var cautious = style is ShotStyle.Wide or ShotStyle.Creative;
		return new ShotResult(cautious ? "◇" : "!",
			"Hand near frame edge · confirm intended crop\nSapiens2 region estimate; joints and pose not measured",
			false, cautious, "Clear hands from edges") {
				Masks = [active.Build()!],
				Location = "Sapiens2 hand samples near the camera-frame edge; not joint or pose detection"
			};
	}
}

/// <summary>
/// Motion segment between two times, with a displacement vector and a zoom amount that defaults to
/// zero.
/// </summary>
internal readonly record struct ShotMotionStep(
	TimeSpan Start,
	TimeSpan End,
	Vector Delta,
	double Zoom = 0);

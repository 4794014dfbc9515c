/*
 * Upsamples a coarse grid of person-region labels to a finer grid so that region boundaries follow
 * colour edges in the frame. Each coarse cell gets an anchor colour sampled at its centre in the
 * frame. Each output pixel is mapped through precomputed row and column taps to four neighbouring
 * cells. Where those four labels agree, the label is copied; otherwise each neighbour's bilinear
 * weight is scaled by its colour similarity to the pixel, and the label with the highest summed
 * weight wins.
 */
namespace BroadcastMonitor.Scopes;

/// Refines coarse person-region labels to a finer grid, following colour edges in the frame.
internal static class PictureRegionEdges {
	const int MaximumSide = 1024;

	internal static (int Width, int Height) Size(int width, int height) {
		// The output is at most half the frame size and at most 1024 on its longer side: 3840x2160
		// gives scale 1024/3840 and 1024x576, while 1280x720 gives 640x360.
		var scale = Math.Min(.5, (double)MaximumSide / Math.Max(width, height));
		return (Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
	}

	internal static PictureExposedSkin.Regions Refine(Core.VideoFrame bgra, PictureExposedSkin.Regions coarse) {
		var (width, height) = Size(bgra.Width, bgra.Height);
		// An empty label grid, or an output no larger than the coarse grid in both directions,
		// leaves the coarse regions unchanged.
		if (coarse.Labels.Length == 0 || (width <= coarse.Width && height <= coarse.Height)) return coarse;
		var pixels = bgra.Pixels;
		var columnsIn = coarse.Width;
		var rowsIn = coarse.Height;
		// The owner is known at its own coarse-pixel centre.
		var anchor = new uint[columnsIn * rowsIn];
		for (int row = 0; row < rowsIn; row++) {
			var source = Center(row, rowsIn, bgra.Height) * bgra.RowBytes;
			for (int column = 0; column < columnsIn; column++)
				anchor[row * columnsIn + column] = Color(pixels, source + Center(column, columnsIn, bgra.Width) * 4);
		}
		var columns = Taps(width, bgra.Width, columnsIn);
		var rows = Taps(height, bgra.Height, rowsIn);
		var labels = coarse.Labels;
		var refined = new PicturePersonRegion[width * height];
		// Rows run in parallel because each iteration writes only its own row of refined, and only
		// reads anchor, labels and the taps.
		Parallel.For(0, height, ScopeParallel.Options, y => {
			var source = bgra.Pixels.Slice(rows[y].Source * bgra.RowBytes, bgra.RowBytes);
			var top = rows[y].Low * columnsIn;
			var bottom = rows[y].High * columnsIn;
			for (int x = 0; x < width; x++) {
				var left = columns[x];
				var leftTop = top + left.Low;
				var rightTop = top + left.High;
				var leftBottom = bottom + left.Low;
				var rightBottom = bottom + left.High;
				var owner0 = labels[leftTop];
				var owner1 = labels[rightTop];
				var owner2 = labels[leftBottom];
				var owner3 = labels[rightBottom];
				// Where all four neighbouring anchors agree, the pixel takes their owner.
				if (owner0 == owner1 && owner0 == owner2 && owner0 == owner3) {
					refined[y * width + x] = owner0;
					continue;
				}
				var pixel = Color(source, left.Source * 4);
				var weight0 = (1 - left.Fraction) * (1 - rows[y].Fraction) * Similarity(pixel, anchor[leftTop]);
				var weight1 = left.Fraction * (1 - rows[y].Fraction) * Similarity(pixel, anchor[rightTop]);
				var weight2 = (1 - left.Fraction) * rows[y].Fraction * Similarity(pixel, anchor[leftBottom]);
				var weight3 = left.Fraction * rows[y].Fraction * Similarity(pixel, anchor[rightBottom]);
				// A label held by several neighbours collects all their weights, so agreeing
				// neighbours can outvote a single closer colour match.
				var score0 = weight0 + (owner0 == owner1 ? weight1 : 0) + (owner0 == owner2 ? weight2 : 0) + (owner0 == owner3 ? weight3 : 0);
				var score1 = weight1 + (owner1 == owner0 ? weight0 : 0) + (owner1 == owner2 ? weight2 : 0) + (owner1 == owner3 ? weight3 : 0);
				var score2 = weight2 + (owner2 == owner0 ? weight0 : 0) + (owner2 == owner1 ? weight1 : 0) + (owner2 == owner3 ? weight3 : 0);
				var score3 = weight3 + (owner3 == owner0 ? weight0 : 0) + (owner3 == owner1 ? weight1 : 0) + (owner3 == owner2 ? weight2 : 0);
				// Ties go to the earlier neighbour: top-left, then top-right, then bottom-left.
				refined[y * width + x] = score0 >= score1 && score0 >= score2 && score0 >= score3 ? owner0
					: score1 >= score2 && score1 >= score3 ? owner1
					: score2 >= score3 ? owner2 : owner3;
			}
		});
		return new(refined, null, width, height, null);
	}

	/// <summary>
	/// Low and High are the coarse cells to blend between, Fraction is the weight toward High, and
	/// Source is the frame pixel sampled.
	/// </summary>
	readonly record struct Tap(int Low, int High, float Fraction, int Source);

	static Tap[] Taps(int count, int sourceLength, int coarseLength) {
		var taps = new Tap[count];
		for (int index = 0; index < count; index++) {
			// For 160 coarse cells over 640 outputs, index 10 gives 2.125, so Low is 2, High is 3
			// and Fraction is 0.125; edge indices clamp to the first or last cell.
			var coordinate = Math.Clamp((index + .5f) * coarseLength / count - .5f, 0, coarseLength - 1);
			var low = (int)coordinate;
			taps[index] = new(low, Math.Min(low + 1, coarseLength - 1), coordinate - low, Center(index, count, sourceLength));
		}
		return taps;
	}

	/// <summary>
	/// Integer centre of cell index when length is split into count cells; index 0 of 4 over 10
	/// gives 1.
	/// </summary>
	static int Center(int index, int count, int length)
		=> (2 * index + 1) * length / (2 * count);

	static uint Color(ReadOnlySpan<byte> row, int offset)
		=> (uint)(row[offset] | row[offset + 1] << 8 | row[offset + 2] << 16);

	static float Similarity(uint a, uint b) {
		// Middle-channel differences count double, so the total ranges from 0 to 1020.
		var difference = Math.Abs((int)(byte)a - (byte)b)
			+ 2 * Math.Abs((int)(byte)(a >> 8) - (byte)(b >> 8))
			+ Math.Abs((int)(byte)(a >> 16) - (byte)(b >> 16));
		// Identical colours score 1; a difference of 48 gives 0.5, squared to 0.25.
		var weight = 48f / (48 + difference);
		return weight * weight;
	}
}

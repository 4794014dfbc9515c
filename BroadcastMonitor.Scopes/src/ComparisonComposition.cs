/*
 * Computes the geometry and pixel operations for comparing two video images. ComparisonAlignment
 * turns normalized placements and display aspects into an analysis area, then into per-image
 * sample rectangles, pixel crop bounds and a ComparisonCanvas that positions each cropped source
 * on a 1920x1080 grid. ComparisonComposition merges two 4-byte-per-pixel buffers in place, either
 * as a difference centred on mid-grey or as a split view with optional mirroring.
 * ComparisonAutoRegions flood-fills a category mask into connected regions, packs each pixel's
 * label and selection into one byte, and renders or reprojects those bytes. Aspects from
 * WithGeometry must be set before ImageBounds gives letterboxed bounds, and Encode output is the
 * input of Overlay and Project.
 */
using System.Buffers;
using System.Numerics;
using System.Windows;
using System.Windows.Media.Imaging;
using BroadcastMonitor.Core;
using CoreRect = BroadcastMonitor.Core.CropRectangle;
using Vector = System.Numerics.Vector;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Placement of the two compared images and the analysis area.
/// Geometry extents are normalized.
/// </summary>
internal sealed record ComparisonAlignment(Rect First, Rect Second, Rect Area,
	bool UseArea, double FirstAspect = 0, double SecondAspect = 0, bool OverlapOnly = false)
{
	/// <summary>
	/// Both images fill the frame and no area is selected; the stored area is the centred half-size
	/// rectangle used once UseArea is set.
	/// </summary>
	internal static ComparisonAlignment Default => new(new Rect(0, 0, 1, 1), new Rect(0, 0, 1, 1), new Rect(.25, .25, .5, .5), false);

	/// <summary>Normalized geometry of the decoded image content.</summary>
	internal Rect ImageBounds(bool first)
	{
		var fill = first ? First : Second;
		var aspect = first ? FirstAspect : SecondAspect;
		// An aspect of zero or less, which WithGeometry stores for a missing second frame, leaves
		// the image filling its rectangle.
		if (aspect <= 0)
			return fill;
		// The image is fitted inside a 16:9 fill and centred: a 4:3 source gives width 1.333/1.778
		// = .75 and height 1, so in a full fill it spans X .125 to .875; wider sources keep full
		// width and lose height instead.
		var width = Math.Min(1d, aspect / (16d / 9));
		var height = Math.Min(1d, (16d / 9) / aspect);
		return new Rect(fill.X + (fill.Width - fill.Width * width) / 2,
			fill.Y + (fill.Height - fill.Height * height) / 2, fill.Width * width, fill.Height * height);
	}

	/// <summary>
	/// A null second frame gives aspect 0, so the second image fills its rectangle.
	/// </summary>
	internal ComparisonAlignment WithGeometry(VideoFrame first, VideoFrame second) =>
		this with { FirstAspect = first.DisplayAspectRatio, SecondAspect = second?.DisplayAspectRatio ?? 0 };

	/// <summary>Image-relative extent of an analysis region (Empty if disjoint).</summary>
	internal static Rect Relative(Rect area, Rect image)
	{
		// Expresses the overlap in the image's own 0..1 coordinates: area (.25,.25,.5,.5) over
		// image (.125,0,.75,1) gives (.1667,.25,.6667,.5). Zero-width or zero-height overlaps
		// count as disjoint.
		var overlap = Rect.Intersect(area, image);
		return overlap.IsEmpty || overlap.Width <= 0 || overlap.Height <= 0
			? Rect.Empty
			: new Rect((overlap.X - image.X) / image.Width, (overlap.Y - image.Y) / image.Height,
				overlap.Width / image.Width, overlap.Height / image.Height);
	}

	/// <summary>Analysis target: the selected area, or the combined image footprint.</summary>
	internal Rect AnalysisArea
	{
		get
		{
			var first = ImageBounds(true);
			var second = ImageBounds(false);
			var footprint = OverlapOnly ? Rect.Intersect(first, second) : Rect.Union(first, second);
			// Without UseArea the footprint is analysed; with it the Area is used as is, or
			// clipped to the footprint when OverlapOnly is set, which can be Rect.Empty.
			return !UseArea ? footprint : !OverlapOnly ? Area : Rect.Intersect(Area, footprint);
		}
	}

	/// <summary>Canvas for one source on the 1920x1080 comparison grid.</summary>
	internal ComparisonCanvas ScopeCanvas(VideoFrame original, VideoFrame cropped, bool first)
	{
		var area = AnalysisArea;
		var width = Math.Max(1, (int)Math.Round(area.Width * 1920));
		var height = Math.Max(1, (int)Math.Round(area.Height * 1080));
		var image = ImageBounds(first);
		// The same crop that Extract cuts, so placement follows the actual pixels, including
		// CropBounds' outward and even-column rounding.
		var sample = Sample(first);
		var bounds = CropBounds(original, sample);
		// Placement is the crop's extent relative to the area: pixel bounds go to frame space
		// through the image bounds, then into area coordinates. When this image misses the area,
		// the crop comes from the other image's region and spans the whole canvas.
		var placement = Relative(area, image).IsEmpty
			? new Rect(0, 0, 1, 1)
			: new Rect((image.X + bounds.X * image.Width / original.Width - area.X) / area.Width,
				(image.Y + bounds.Y * image.Height / original.Height - area.Y) / area.Height,
				bounds.Width * image.Width / original.Width / area.Width, bounds.Height * image.Height / original.Height / area.Height);
		// Offsets move the placement centre away from the canvas centre and the scales stretch the
		// crop to the placement: placement width .5 on a 960-pixel canvas with a 240-pixel crop
		// gives scale 2.
		return new ComparisonCanvas(width, height,
			(int)Math.Round((placement.X + placement.Width / 2 - .5) * width),
			(int)Math.Round((placement.Y + placement.Height / 2 - .5) * height),
			placement.Width * width / cropped.Width, placement.Height * height / cropped.Height);
	}

	/// <summary>
	/// If the area misses this image, the other image's relative region is reused so both sources
	/// sample corresponding extents; if it misses both, the area is clamped into the unit square,
	/// e.g. X 1.2 with width .5 becomes X .5.
	/// </summary>
	internal Rect Sample(bool first)
	{
		var area = AnalysisArea;
		if (area.IsEmpty || area.Width <= 0 || area.Height <= 0)
			return Rect.Empty;
		var overlap = Relative(area, ImageBounds(first));
		if (!overlap.IsEmpty)
			return overlap;
		overlap = Relative(area, ImageBounds(!first));
		if (!overlap.IsEmpty)
			return overlap;
		var width = Math.Min(1, area.Width);
		var height = Math.Min(1, area.Height);
		return new(Math.Clamp(area.X, 0, 1 - width), Math.Clamp(area.Y, 0, 1 - height), width, height);
	}

	internal VideoFrame? Extract(VideoFrame frame, bool first)
	{
		if (frame == null)
			return null;
		var region = Sample(first);
		if (region.IsEmpty)
			return null;
		var bounds = CropBounds(frame, region);
		// A crop covering the whole frame goes through Acquire instead of VideoCrop.Extract.
		return bounds.X == 0 && bounds.Y == 0 && bounds.Width == frame.Width && bounds.Height == frame.Height
			? frame.Acquire()
			: VideoCrop.Extract(frame, bounds);
	}

	/// <summary>
	/// Rounds outward (floor left and top, ceiling right and bottom) and clamps so the result lies
	/// inside the frame and is at least one pixel wide and high.
	/// </summary>
	private static CoreRect CropBounds(VideoFrame frame, Rect region)
	{
		var left = Math.Clamp((int)Math.Floor(region.X * frame.Width), 0, frame.Width - 1);
		var right = Math.Clamp((int)Math.Ceiling(region.Right * frame.Width), left + 1, frame.Width);
		// For Uyvy8 and V210, whose chroma is shared by pixel pairs, edges are widened to even
		// columns: left 193 and right 577 become 192 and 578, at least two columns wide and capped
		// at the even part of the width.
		if (frame.PixelFormat == VideoPixelFormat.Uyvy8 || frame.PixelFormat == VideoPixelFormat.V210)
		{
			left &= ~1;
			right = Math.Min(frame.Width & ~1, Math.Max(left + 2, (right + 1) & ~1));
		}
		var top = Math.Clamp((int)Math.Floor(region.Y * frame.Height), 0, frame.Height - 1);
		var bottom = Math.Clamp((int)Math.Ceiling(region.Bottom * frame.Height), top + 1, frame.Height);
		return new CoreRect(left, top, right - left, bottom - top);
	}
}

internal static class ComparisonComposition
{
	/// <summary>
	/// Maps the byte difference onto 0..255 with 128 meaning equal: 200 and 100 give (256+100)/2 =
	/// 178, 0 and 255 give 0, 255 and 0 give 255.
	/// </summary>
	internal static byte SignedDifference(int first, int second) =>
		(byte)Math.Clamp((256 + first - second) / 2, 0, 255);

	/// <summary>
	/// An empty second counts as all zeros, giving 128 + value/2; a non-empty second must be at
	/// least as long as first.
	/// </summary>
	internal static void Difference(Span<byte> first, ReadOnlySpan<byte> second)
	{
		var i = 0;
		// Widening to ushort keeps 256 + a - b (at least 1) from wrapping; the shift halves it and
		// the cap of 255 makes narrowing exact, matching SignedDifference. Leftover bytes go to
		// the scalar loop.
		if (!second.IsEmpty && Vector.IsHardwareAccelerated)
			for (; i <= first.Length - Vector<byte>.Count; i += Vector<byte>.Count)
			{
				Vector.Widen(new Vector<byte>(first.Slice(i)), out var firstLow, out var firstHigh);
				Vector.Widen(new Vector<byte>(second.Slice(i)), out var secondLow, out var secondHigh);
				var origin = new Vector<ushort>(256);
				var limit = new Vector<ushort>(255);
				var lowDifference = Vector.Min((origin + firstLow - secondLow) >> 1, limit);
				var highDifference = Vector.Min((origin + firstHigh - secondHigh) >> 1, limit);
				Vector.Narrow(lowDifference, highDifference).CopyTo(first.Slice(i));
			}
		for (; i < first.Length; i++)
			first[i] = SignedDifference(first[i], second.IsEmpty ? 0 : second[i]);
		// The alpha of each 4-byte pixel is forced to 255; otherwise equal alphas would become
		// 128.
		for (i = 3; i < first.Length; i += 4)
			first[i] = 255;
	}

	internal static void Split(Span<byte> first, ReadOnlySpan<byte> second, int width, int height,
		ComparisonSplit split)
	{
		// Mirroring needs a per-pixel pass reading from an untouched copy, because reflected
		// pixels may already have been overwritten in first.
		if (split.Vertical && split.FlipHorizontal || split.Horizontal && split.FlipVertical)
		{
			// The pooled buffer may be larger than requested, so reads are always sliced to the
			// image size.
			var mirrored = ArrayPool<byte>.Shared.Rent(width * height * 4);
			try
			{
				first[..(width * height * 4)].CopyTo(mirrored);
				for (var y = 0; y < height; y++)
					for (var x = 0; x < width; x++)
					{
						// Reflection uses pixel centres: width 100, split X .5, column 70 (centre
						// .705) reads column floor((1 - .705) * 100) = 29. Pixels before the split
						// keep their position.
						var sampleX = (x + .5) / width;
						var sampleY = (y + .5) / height;
						var reflectedX = split.Vertical && split.FlipHorizontal && sampleX >= split.X
							? (int)Math.Floor((2 * split.X - sampleX) * width)
							: x;
						var reflectedY = split.Horizontal && split.FlipVertical && sampleY >= split.Y
							? (int)Math.Floor((2 * split.Y - sampleY) * height)
							: y;
						// split.First is asked at the unreflected position, so the side follows
						// where the pixel is shown while the colour comes from the reflected
						// position.
						var target = first.Slice((y * width + x) * 4, 4);
						// When the split lies before the middle, the reflection can leave the
						// image and gives opaque black; the unsigned cast catches negative indices
						// too.
						if ((uint)reflectedX >= (uint)width || (uint)reflectedY >= (uint)height)
						{
							target.Clear(); target[3] = 255;
						}
						else
							(split.First((double)x / width, (double)y / height) ? mirrored.AsSpan(0, width * height * 4) : second)
								.Slice((reflectedY * width + reflectedX) * 4, 4).CopyTo(target);
					}
			}
			finally { ArrayPool<byte>.Shared.Return(mirrored); }
			return;
		}
		// splitX is the first column of the right side, rounded up (X .5 of 1920 gives 960), or
		// the full width without a vertical split.
		var splitX = split.Vertical ? Math.Clamp((int)Math.Ceiling(split.X * width), 0, width) : width;
		for (var y = 0; y < height; y++)
		{
			var row = y * width * 4;
			// Each side asks split.First at its outer edge, x 0 or 1, for the current row; a side
			// that stays first is not copied.
			if (!split.First(0, (double)y / height))
				second.Slice(row, splitX * 4).CopyTo(first.Slice(row, splitX * 4));
			if (splitX < width && !split.First(1, (double)y / height))
				second.Slice(row + splitX * 4, (width - splitX) * 4).CopyTo(first.Slice(row + splitX * 4, (width - splitX) * 4));
		}
	}
}

/// <summary>
/// Connected category regions of an automatic selection mask.
/// </summary>
internal sealed class ComparisonAutoRegions
{
	/// <summary>
	/// Its low six bits are the palette index Overlay reads for target pixels outside the
	/// reference.
	/// </summary>
	internal const byte Outside = 63;
	internal static readonly uint[] Palette = PictureAutoSelect.ExperimentalPalette(PicturePausedSapiens.Labels.Length, 0);
	/// <summary>
	/// labels holds the category per mask pixel, regions the region id per pixel (-1 until
	/// visited), and regionTypes the category of each region id.
	/// </summary>
	private readonly byte[] labels;
	private readonly int[] regions;
	private readonly byte[] regionTypes;
	internal int Width { get; }
	internal int Height { get; }

	/// <summary>Labels four-connected regions of equal category in one scan.</summary>
	internal ComparisonAutoRegions(PictureExposedSkin.Regions source, CancellationToken token)
	{
		Width = source.Width;
		Height = source.Height;
		labels = Array.ConvertAll(source.Labels, label => (byte)label);
		regions = new int[labels.Length];
		Array.Fill(regions, -1);
		var regionTypes = new List<byte>();
		// One queue serves every region: each pixel is enqueued at most once in the whole scan and
		// count restarts per region, so it never overflows.
		var queue = new int[labels.Length];
		for (var start = 0; start < labels.Length; start++)
		{
			// Cancellation is polled once per 4096 start pixels; a fill already started runs to
			// its end.
			if (start % 4096 == 0)
				token.ThrowIfCancellationRequested();
			if (regions[start] >= 0)
				continue;
			var label = labels[start];
			var region = regionTypes.Count;
			var count = 0;
			regionTypes.Add(label);
			// Marking pixels when enqueued keeps them from entering the queue twice from different
			// neighbours.
			void VisitSameLabel(int index)
			{
				if (regions[index] >= 0 || labels[index] != label)
					return;
				regions[index] = region;
				queue[count++] = index;
			}
			VisitSameLabel(start);
			for (var current = 0; current < count; current++)
			{
				var index = queue[current];
				// Column checks keep left and right neighbours from wrapping onto the adjacent
				// row; index bounds cover the first and last rows.
				var column = index % Width;
				if (column > 0)
					VisitSameLabel(index - 1);
				if (column + 1 < Width)
					VisitSameLabel(index + 1);
				if (index >= Width)
					VisitSameLabel(index - Width);
				if (index + Width < labels.Length)
					VisitSameLabel(index + Width);
			}
		}
		this.regionTypes = regionTypes.ToArray();
	}

	internal int RegionAt(Point point, Rect bounds)
	{
		// The right and bottom edges are excluded, and Math.Min keeps rounding at the far edge
		// inside the grid.
		if (point.X < bounds.X || point.X >= bounds.Right || point.Y < bounds.Y || point.Y >= bounds.Bottom)
			return -1;
		var x = Math.Min(Width - 1, (int)((point.X - bounds.X) / bounds.Width * Width));
		var y = Math.Min(Height - 1, (int)((point.Y - bounds.Y) / bounds.Height * Height));
		return regions[y * Width + x];
	}

	internal byte CategoryOf(int region) => regionTypes[region];

	/// <summary>One bounded color per analysis pixel: label, source category, selection.</summary>
	internal byte[] Encode(uint categories, HashSet<int> flipped)
	{
		var encoded = new byte[labels.Length];
		for (var i = 0; i < encoded.Length; i++)
		{
			var label = labels[i];
			// A pixel is selected when its category bit is set, inverted for regions listed in
			// flipped.
			var selected = (categories & (1u << label)) != 0 ^ flipped.Contains(regions[i]);
			// Label in the low six bits, 64 for any non-zero label, 128 when selected: label 5
			// selected gives 197, label 0 selected gives 128.
			encoded[i] = (byte)(label | (label == 0 ? 0 : 64) | (selected ? 128 : 0));
		}
		return encoded;
	}

	internal BitmapSource Overlay(byte[] encoded)
	{
		var colors = new byte[encoded.Length * 4];
		for (var i = 0; i < encoded.Length; i++)
		{
			// Only the six label bits pick the colour; its low three bytes go out as B, G, R and
			// alpha marks selection, 114 when bit 128 is set and 23 otherwise.
			var color = Palette[encoded[i] & 63];
			var offset = i * 4;
			colors[offset] = (byte)color;
			colors[offset + 1] = (byte)(color >> 8);
			colors[offset + 2] = (byte)(color >> 16);
			colors[offset + 3] = (encoded[i] & 128) != 0 ? (byte)114 : (byte)23;
		}
		var bitmap = BitmapSource.Create(Width, Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, colors, Width * 4);
		bitmap.Freeze();
		return bitmap;
	}

	/// <summary>
	/// Maps the encoded selection from the reference rectangle onto the target frame's destination rectangle.
	/// Pixels outside the reference are marked as outside.
	/// </summary>
	internal VideoSampleColors Project(VideoFrame target, byte[] encoded, Rect reference, Rect destination, bool colorize, CancellationToken token)
	{
		// Maps a target cell's centre through the destination rectangle into the reference, then
		// to a mask cell, or -1 outside: with destination 0..1 over 1920 columns, reference X .25
		// width .5 and a 100-wide mask, column 960 gives cell 50 and column 100 gives -1.
		int Map(int index, int size, double start, double extent, double origin, double span, int cells)
		{
			var relative = (start + (index + .5) * extent / size - origin) / span;
			return relative >= 0 && relative < 1 ? Math.Min(cells - 1, (int)(relative * cells)) : -1;
		}
		// Identical rectangles need no remapping, so the mask is passed with its own Width and
		// Height alongside the target size.
		if (reference == destination)
			return new VideoSampleColors(target.Width, target.Height, Width, Height, encoded, Palette, colorize, true);
		var width = target.Width;
		var height = target.Height;
		// checked turns an overflowing pixel count into an OverflowException.
		var selected = new byte[checked(width * height)];
		var columns = new int[width];
		for (var x = 0; x < width; x++)
			columns[x] = Map(x, width, destination.X, destination.Width, reference.X, reference.Width, Width);
		for (var y = 0; y < height; y++)
		{
			token.ThrowIfCancellationRequested();
			// Column mapping is shared by all rows; a row outside the reference is all Outside.
			var lineY = Map(y, height, destination.Y, destination.Height, reference.Y, reference.Height, Height);
			var row = selected.AsSpan(y * width, width);
			if (lineY < 0)
				row.Fill(Outside);
			else
				for (var x = 0; x < width; x++)
					row[x] = columns[x] < 0 ? Outside : encoded[lineY * Width + columns[x]];
		}
		return new VideoSampleColors(width, height, width, height, selected, Palette, colorize, true);
	}

}

internal readonly record struct ComparisonCanvas(int Width, int Height, int OffsetX = 0,
	int OffsetY = 0, double Scale = 1, double VerticalScale = 0)
{
	/// <summary>
	/// With Width 1920, a 1280 source at scale 1 and no offset, Left is 320.
	/// </summary>
	internal int Left(int sourceWidth) => (Width - (int)Math.Round(sourceWidth * Scale)) / 2 + OffsetX;

	/// <summary>
	/// A positive VerticalScale lets ScopeCanvas stretch the axes differently; zero falls back to
	/// Scale.
	/// </summary>
	internal int Top(int sourceHeight) =>
		(Height - (int)Math.Round(sourceHeight * (VerticalScale > 0 ? VerticalScale : Scale))) / 2 + OffsetY;

	/// <summary>
	/// Percent offset for the second image (+right, +down).
	/// Returns a shared canvas that grows to cover both images, with each source's offset on it.
	/// </summary>
	internal static (ComparisonCanvas First, ComparisonCanvas Second) Fit(int firstWidth, int firstHeight,
		int secondWidth, int secondHeight, double horizontalPercent, double verticalPercent)
	{
		// Both images are centred on a canvas of the larger width and height, then the second
		// moves by the percentages of that canvas.
		var commonWidth = Math.Max(firstWidth, secondWidth);
		var commonHeight = Math.Max(firstHeight, secondHeight);
		var firstPasteX = (commonWidth - firstWidth) / 2;
		var firstPasteY = (commonHeight - firstHeight) / 2;
		var secondPasteX = (commonWidth - secondWidth) / 2 + (int)Math.Round(commonWidth * horizontalPercent / 100);
		var secondPasteY = (commonHeight - secondHeight) / 2 + (int)Math.Round(commonHeight * verticalPercent / 100);
		var hasSecond = secondWidth > 0 && secondHeight > 0;
		// The canvas grows to include the shifted second image on any side; an empty second leaves
		// it at the common size.
		var left = hasSecond ? Math.Min(0, secondPasteX) : 0;
		var top = hasSecond ? Math.Min(0, secondPasteY) : 0;
		var right = hasSecond ? Math.Max(commonWidth, secondPasteX + secondWidth) : commonWidth;
		var bottom = hasSecond ? Math.Max(commonHeight, secondPasteY + secondHeight) : commonHeight;
		var width = right - left;
		var height = bottom - top;
		// Offsets are stored relative to centring on the grown canvas, because Left and Top centre
		// first: first 1920x1080, second 1280x720 at -30% gives second paste X -256, a 2176-wide
		// canvas, first offset 128 (Left 256) and second offset -448 (Left 0).
		return (new ComparisonCanvas(width, height, firstPasteX - left - (width - firstWidth) / 2,
			firstPasteY - top - (height - firstHeight) / 2),
			new ComparisonCanvas(width, height, secondPasteX - left - (width - secondWidth) / 2,
				secondPasteY - top - (height - secondHeight) / 2));
	}
}

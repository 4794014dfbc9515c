/*
 * Finds a multiviewer's tile grid in a frame and copies a rectangle out of a frame in its native
 * pixel format. DetectGrid converts to BGRA8 and scans rows and columns with FindCells for thin,
 * nearly uniform light-gray lines, then crosses the row and column spans into cell rectangles.
 * Extract checks the rectangle and, for YCbCr formats, aligns it to pixel pairs. It then rents an
 * output frame carrying the source's metadata and copies the rows directly or through
 * PackedCropRows, cropping the analysis mask and colours to match.
 */
namespace BroadcastMonitor.Core;

public static class VideoCrop
{
    public static IReadOnlyList<CropRectangle> DetectGrid(VideoFrame frame, out int columns, out int rows)
    {
        // Scanning reads 4-byte BGRA pixels, so the input is converted first, and the converted
        // frame is disposed on return.
        using var bgra = VideoFrameConverter.Convert(frame, VideoPixelFormat.Bgra8);
        var rowCells = FindCells(bgra, false);
        var columnCells = FindCells(bgra, true);
        columns = columnCells.Count;
        rows = rowCells.Count;

        // Fewer than two cells means no usable grid was found, and more than 64 spans in either
        // direction is rejected as well.
        if (columns * rows < 2 || columns > 64 || rows > 64)
            throw new InvalidOperationException(
                "No white or gray multiviewer grid found. Use manual grid settings or try another frame.");

        var cells = new List<CropRectangle>();
        // The outer loop runs over rows, giving row-major order: 2 rows by 3 columns yields the
        // top three cells first.
        cells.AddRange(from y in rowCells
            from x in columnCells
            select new CropRectangle(x.Start, y.Start, x.End - x.Start, y.End - y.Start));

        return cells.AsReadOnly();
    }

    /// <summary>
    /// With vertical true it walks columns and samples down each one; with false it walks rows. The
    /// extra pass at line == length is never a candidate, so it closes a run that reaches the far
    /// edge.
    /// </summary>
    private static List<(int Start, int End)> FindCells(VideoFrame frame, bool vertical)
    {
        int length = vertical ? frame.Width : frame.Height;
        int across = vertical ? frame.Height : frame.Width;
        var candidates = new List<(int Start, int End)>();
        int start = -1;
        for (int line = 0; line <= length; line++)
        {
            bool candidate = line < length;
            int neutral = 0;
            int sampled = 0;
            int reference = -1;
            if (candidate)
            {
                // The step is across/256, but at least 1, so a 1920-wide row uses step 7 and takes
                // 275 samples.
                for (int value = 0; value < across; value += Math.Max(1, across / 256))
                {
                    int offset = vertical ? (value * frame.RowBytes + line * 4) : (line * frame.RowBytes + value * 4);
                    ReadOnlySpan<byte> bgra = frame.Pixels.Slice(offset, 3);
                    int minimum = Math.Min(bgra[0], Math.Min(bgra[1], bgra[2]));
                    int maximum = Math.Max(bgra[0], Math.Max(bgra[1], bgra[2]));
                    reference = reference < 0 ? bgra[1] : reference;
                    // A sample is neutral when its darkest channel is at least 64, its channels
                    // differ by at most 12, and its green is within 12 of the first sample's
                    // green, so the line must hold one light gray shade.
                    if (minimum >= 64 && (maximum - minimum) <= 12 && Math.Abs(bgra[1] - reference) <= 12) neutral++;
                    sampled++;
                }
                candidate = neutral >= sampled * 0.97;
            }

            if (candidate && start < 0) start = line;
            if (!candidate && start >= 0)
            {
                // Only runs no thicker than max(16, length/32) become separators. For 1080 rows
                // that limit is 33, so a thicker gray band is ignored and stays inside a cell.
                if (line - start <= Math.Max(16, length / 32))
                    candidates.Add((start, line));
                start = -1;
            }
        }

        var cells = new List<(int Start, int End)>();
        int cellStart = 0;
        foreach (var (gapStart, gapEnd) in candidates)
        {
            if (gapStart - cellStart >= 16) cells.Add((cellStart, gapStart));
            cellStart = gapEnd;
        }
        if (length - cellStart >= 16) cells.Add((cellStart, length));
        return cells;
    }

    public static VideoFrame Extract(VideoFrame source, CropRectangle bounds)
    {
        int left = bounds.X;
        int width = bounds.Width;
        // The sums are done in long so that X + Width cannot overflow int before the comparison.
        if (left < 0 || bounds.Y < 0 || width <= 0 || bounds.Height <= 0
            || (long)left + width > source.Width || (long)bounds.Y + bounds.Height > source.Height)
            throw new ArgumentException("Crop must fit within the input frame.");

        if (source.PixelFormat is VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210)
        {
            // UYVY and V210 share chroma across pixel pairs, so an odd left edge moves right one
            // pixel and the width is then rounded down to even. For example, X 3 and Width 10
            // become left 4 and width 8.
            if ((left & 1) != 0)
            {
                left++;
                width--;
            }

            width &= ~1;
            if (width < 2) throw new ArgumentException("A YCbCr crop must contain at least one complete pixel pair.");
        }

        // Bytes per output row: V210 packs 6 pixels into 16 bytes (width 8 gives 32), Rgb12 uses
        // 36 bits per pixel rounded up to whole bytes, and Gbrp16 counts one 16-bit plane row.
        // Formats not listed take 4 bytes per pixel.
        int rowBytes = source.PixelFormat switch
        {
            VideoPixelFormat.Uyvy8 => width * 2,
            VideoPixelFormat.V210 => ((width + 5) / 6) * 16,
            VideoPixelFormat.Rgb12 => (width * 36 + 7) / 8,
            VideoPixelFormat.Gbrp16 => width * 2,
            VideoPixelFormat.Bgra16 => width * 8,
            VideoPixelFormat.BgraFloat => width * 16,
            _ => width * 4
        };
        // Gbrp16 stores its three planes one after another, so its buffer holds three
        // plane-heights.
        var output = VideoFrame.Rent(checked(rowBytes * bounds.Height * (source.PixelFormat == VideoPixelFormat.Gbrp16 ? 3 : 1)),
            width, bounds.Height, rowBytes, source.PixelFormat, source.Sequence, source.Timestamp, source.HasSignal, source.ColorSpace,
            source.TransferFunction, source.PixelAspectRatio, source.AncillaryData, source.FramesPerSecond,
            source.SynchronizationTimestamp, source.AlphaMode, source.CodeRange, source.CodeRangeIsOverride);
        try
        {
            if (source.PixelFormat == VideoPixelFormat.Gbrp16)
            {
                // Each plane begins plane * Height rows into the source and plane * bounds.Height
                // rows into the output.
                for (int plane = 0; plane < 3; plane++)
                    for (int row = 0; row < bounds.Height; row++)
                        source.Pixels.Slice(((plane * source.Height) + bounds.Y + row) * source.RowBytes + (left * 2), rowBytes)
                            .CopyTo(output.WritablePixels.Slice(((plane * bounds.Height) + row) * rowBytes, rowBytes));
                output.CopyAnalysisFrom(source, source.SampleMask?.Crop(left, bounds.Y, width, bounds.Height),
                    source.SampleColors?.Crop(left, bounds.Y));
                output.PlaybackRestartVersion = source.PlaybackRestartVersion;
                return output;
            }

            output.CopyAnalysisFrom(source, source.SampleMask?.Crop(left, bounds.Y, width, bounds.Height),
                source.SampleColors?.Crop(left, bounds.Y));
            for (int row = 0; row < bounds.Height; row++)
            {
                var target = output.WritablePixels.Slice(row * rowBytes, rowBytes);
                // These formats have a fixed whole-byte pixel size, so each row is one contiguous
                // slice starting at left times that size. UYVY's left is even here, so its slice
                // starts on a pair.
                if (source.PixelFormat is VideoPixelFormat.Uyvy8 or VideoPixelFormat.Bgra8
                    or VideoPixelFormat.Rgb10 or VideoPixelFormat.Bgra16 or VideoPixelFormat.BgraFloat)
                {
                    int pixelWidthBytes = source.PixelFormat == VideoPixelFormat.Bgra16 ? 8 : source.PixelFormat == VideoPixelFormat.BgraFloat ? 16 : 4;
                    source.Pixels.Slice((row + bounds.Y) * source.RowBytes + left * (source.PixelFormat == VideoPixelFormat.Uyvy8 ? 2 : pixelWidthBytes), rowBytes).CopyTo(target);
                    continue;
                }

                // In packed formats pixels don't fall on byte boundaries, so the whole source row
                // is passed with left and width.
                var input = source.Pixels.Slice((row + bounds.Y) * source.RowBytes, source.RowBytes);
                if (source.PixelFormat == VideoPixelFormat.Rgb12)
                    PackedCropRows.CopyRgb12Row(input, target, left, width);
                else if (source.PixelFormat == VideoPixelFormat.V210)
                    PackedCropRows.CopyV210Row(input, target, left, width);
                else
                    throw new NotSupportedException($"Cropping {source.PixelFormat} is not supported.");
            }

            output.PlaybackRestartVersion = source.PlaybackRestartVersion;
            return output;
        }
        catch
        {
            // On any failure, including the unsupported-format throw, the rented frame is returned
            // before the exception is rethrown.
            output.Dispose();
            throw;
        }
    }
}

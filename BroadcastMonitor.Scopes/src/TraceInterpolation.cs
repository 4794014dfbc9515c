/*
 * Bridges short dark runs between lit pixels with a linear RGB blend of the two lit ends, first
 * along rows in the two-dimensional variant and then along columns. Each parallel iteration owns
 * one column or row, so iterations never write the same pixel. Alpha is never written, and dark
 * runs before the first or after the last lit pixel stay dark.
 */
namespace BroadcastMonitor.Scopes;

internal static class TraceInterpolation
{
    public static void FillVerticalGaps(byte[] pixels, int width, int height, int maximumGap)
    {
        Parallel.For(0, width, ScopeParallel.Options, x =>
        {
            // -1 marks that no lit pixel has been seen yet in this column.
            var previous = -1;
            for (var y = 0; y < height; y++)
            {
                var offset = (y * width + x) * 4;
                if (!IsLit(pixels, offset))
                {
                    continue;
                }

                // Dark pixels between two lit ones: previous 3 and y 6 give 2.
                var skipped = y - previous - 1;
                if (previous >= 0 && skipped > 0 && skipped <= maximumGap)
                {
                    InterpolateVertical(pixels, width, x, previous, y);
                }

                previous = y;
            }
        });
    }

    /// <summary>Fills small gaps in lit non-black pixels using linear interpolation.</summary>
    public static void FillTwoDimensionalGaps(byte[] pixels, int width, int height, int maximumGap)
    {
        // Horizontal pass first: fill gaps within each row independently.
        Parallel.For(0, height, ScopeParallel.Options, y =>
        {
            // Pixels filled by this row pass can serve as lit ends in the later vertical pass.
            var previous = -1;
            for (var x = 0; x < width; x++)
            {
                var offset = (y * width + x) * 4;
                if (!IsLit(pixels, offset))
                {
                    continue;
                }

                var skipped = x - previous - 1;
                if (previous >= 0 && skipped > 0 && skipped <= maximumGap)
                {
                    InterpolateHorizontal(pixels, width, y, previous, x);
                }

                previous = x;
            }
        });

        // Then the standard vertical pass for remaining gaps.
        FillVerticalGaps(pixels, width, height, maximumGap);
    }

    private static void InterpolateVertical(byte[] pixels, int width, int x, int firstY, int lastY)
    {
        // With firstY 2 and lastY 6, count is 4, and ends 200 and 0 give 150, 100 and 50.
        var count = lastY - firstY;
        var first = (firstY * width + x) * 4;
        var last = (lastY * width + x) * 4;
        for (var step = 1; step < count; step++)
        {
            var offset = ((firstY + step) * width + x) * 4;
            // Only channels 0–2 change, so filled pixels keep their existing alpha.
            for (var channel = 0; channel < 3; channel++)
                pixels[offset + channel] = (byte)((pixels[first + channel] * (count - step) + pixels[last + channel] * step) / count);
        }
    }

    private static void InterpolateHorizontal(byte[] pixels, int width, int y, int firstX, int lastX)
    {
        var count = lastX - firstX;
        var first = (y * width + firstX) * 4;
        var last = (y * width + lastX) * 4;
        for (var step = 1; step < count; step++)
        {
            var offset = (y * width + firstX + step) * 4;
            for (var channel = 0; channel < 3; channel++)
                pixels[offset + channel] = (byte)((pixels[first + channel] * (count - step) + pixels[last + channel] * step) / count);
        }
    }

    /// <summary>
    /// Lit means any colour channel is non-zero, and alpha is ignored.
    /// </summary>
    private static bool IsLit(byte[] pixels, int offset)
        => (pixels[offset] | pixels[offset + 1] | pixels[offset + 2]) != 0;
}

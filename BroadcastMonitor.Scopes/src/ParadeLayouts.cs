/*
 * Parses parade layout names and converts between a frame whose lanes sit side by side and one
 * whose lanes sit on top of each other, resampling rows by nearest index. Each conversion rents a
 * new frame, copies the source's aspect ratio, sequence, timestamp and signal flag, and leaves the
 * source untouched.
 */
namespace BroadcastMonitor.Scopes;

/// <summary>Parses parade layout names, accepting the older "Combined" and "Horizontal"
/// names, and converts frames between side-by-side and stacked lane arrangements.</summary>
internal static class ParadeLayouts
{
    internal static bool TryParse(string value, out ParadeLayout layout)
    {
        var canonical = string.Equals(value, "Combined", StringComparison.OrdinalIgnoreCase)
            ? nameof(ParadeLayout.Overlay) : string.Equals(value, "Horizontal", StringComparison.OrdinalIgnoreCase)
            ? nameof(ParadeLayout.Tiled) : value;
        // IsDefined rejects numeric strings such as "7", which Enum.TryParse would otherwise
        // accept as an undeclared value.
        return Enum.TryParse(canonical, ignoreCase: true, out layout) && Enum.IsDefined(layout);
    }

    internal static ScopeFrame Stack(ScopeFrame horizontal, int width, int height, int lanes)
    {
        var frame = ScopeFrame.Rent(width, height, horizontal.DisplayAspectRatio,
            horizontal.SourceSequence, horizontal.SourceTimestamp, horizontal.HasSignal);
        for (var l = 0; l < lanes; l++)
        {
            // Integer division splits the rows evenly, e.g. height 100 with 3 lanes gives rows
            // 0–32, 33–65 and 66–99.
            var y0 = l * height / lanes; var y1 = (l + 1) * height / lanes;
            for (var y = y0; y < y1; y++)
            {
                // Stretches the full source height over the lane, e.g. a 33-row lane from a 65-row
                // source maps its last row 32 to 32 * 64 / 32 = 64; Max(1, …) keeps a one-row lane
                // from dividing by zero.
                var src = Math.Min(horizontal.Height - 1, (y - y0) * (horizontal.Height - 1)
                    / Math.Max(1, y1 - y0 - 1));
                horizontal.Pixels.Span.Slice((src * horizontal.Width + l * width) * 4,
                    width * 4).CopyTo(frame.WritableBuffer.AsSpan(y * width * 4));
            }
        }
        return frame;
    }

    internal static ScopeFrame Unstack(ScopeFrame vertical, int width, int height, int lanes)
    {
        var frame = ScopeFrame.Rent(width * lanes, height, vertical.DisplayAspectRatio,
            vertical.SourceSequence, vertical.SourceTimestamp, vertical.HasSignal);
        for (var l = 0; l < lanes; l++)
            for (var y = 0; y < height; y++)
            {
                var top = l * vertical.Height / lanes; var bottom = (l + 1) * vertical.Height / lanes;
                // The inverse mapping: each output row picks a source row inside lane l's band,
                // scaled so row 0 hits the band's top and the last row its bottom.
                var src = Math.Min(vertical.Height - 1,
                    top + y * Math.Max(0, bottom - top - 1) / Math.Max(1, height - 1));
                vertical.Pixels.Span.Slice(src * vertical.RowBytes, width * 4).CopyTo(
                    frame.WritableBuffer.AsSpan((y * width * lanes + l * width) * 4));
            }
        return frame;
    }
}

/// <summary>Phase trail persistence: the retention factor for the elapsed time,
/// with the percentage applied per sixtieth of a second and capped at 95%.</summary>
static class PhasePersistence
{
    internal static float Retention(int percent, double elapsedSeconds)
    {
        // For example, 50% over 1/30 s gives 0.5 squared, 0.25; zero or negative percent clears
        // the trail at once, and negative elapsed time yields 1.
        return percent <= 0 ? 0f : (float)Math.Pow(Math.Clamp(percent, 0, 95) / 100d,
            Math.Max(0d, elapsedSeconds) * 60d);
    }
}

using System.Windows;

namespace BroadcastMonitor.App;

// Shared arrangement algorithm for the scope pane. Given a collection of windows with
// their native app-window sizes and the surface available, this selects whether to
// preserve row/slot geometry, then packs the chosen geometry so every window fits
// within the surface — side-by-side, above-and-below, or any combination, without
// scrolling and regardless of aspect ratio or count.
//
// The algorithm itself is pure geometry so it can be tested without building the WPF
// app.
internal static class ScopeArrangement
{
    internal const double Gap = 10;
    internal const double Margin = 5;

    public static ScopeArrangementResult Grid(
        IReadOnlyList<ScopeLayoutItem> items,
        Size surface,
        int columns)
    {
        if (items.Count == 0)
            return new(Array.Empty<Rect>(), default);
        // Rounds up: 5 items in 2 columns need 3 rows.
        var rows = (items.Count + columns - 1) / columns;
        // Every cell takes the largest minimum of any item, so all cells are the same size.
        var minimum = new Size(
            Gap + columns * items.Max(item => item.Minimum.Width) + Gap * (columns - 1),
            Gap + rows * items.Max(item => item.Minimum.Height) + Gap * (rows - 1));
        var width = (Math.Max(surface.Width, minimum.Width) - Gap - Gap * (columns - 1)) / columns;
        var height = (Math.Max(surface.Height, minimum.Height) - Gap - Gap * (rows - 1)) / rows;
        return new(Enumerable.Range(0, items.Count).Select(index => new Rect(
            Margin + index % columns * (width + Gap),
            Margin + (index / columns) * (height + Gap),
            width,
            height)).ToArray(), minimum);
    }

    public static ScopeArrangementResult Arrange(
        IReadOnlyList<ScopeLayoutItem> items,
        Size surface,
        bool inferRows)
    {
        if (items.Count == 0)
            return new(Array.Empty<Rect>(), default);
        // Columns are tried before rows, so a layout that qualifies both ways is packed as
        // columns.
        if (inferRows && (TryArrangeBands(items, surface, transpose: true, out var columns) ||
                         TryArrangeBands(items, surface, transpose: false, out columns)))
            return columns;
        var inferredRows = InferRows(items);
        var order = inferRows ? inferredRows.SelectMany(row => row).ToList() : Enumerable.Range(0, items.Count).ToList();
        // A row counts as clear when each pair of neighbours overlaps by no more than half the
        // narrower window's width.
        var observedClearRows = inferredRows.All(row =>
            row.Zip(row.Skip(1), (left, right) =>
                items[left].Bounds.Right - items[right].Bounds.Left <=
                    0.5 * Math.Min(items[left].Bounds.Width, items[right].Bounds.Width))
                .All(clear => clear));
        // The observed rows are used as they are, at their native area proportions, only when they
        // are clear and their combined minimums fit the surface.
        if (inferRows && observedClearRows && Fits(MinimumSurface(items, inferredRows), surface))
            return Pack(items, inferredRows, surface, preserveSizes: true);
        ScopeArrangementResult? best = null;
        var bestScore = double.NegativeInfinity;
        for (var columnCount = 1; columnCount <= items.Count; columnCount++)
        {
            var rows = order
                .Chunk(columnCount)
                .Select(row => row.ToList())
                .ToList();
            var arranged = Pack(items, rows, surface, inferRows);
            var overflowWidth = Math.Max(1d, arranged.MinimumSurface.Width / surface.Width);
            // The ratios above 1 multiply, so overflowing in both directions is penalised more
            // than overflowing in either one alone.
            var overflow = overflowWidth * Math.Max(1d, arranged.MinimumSurface.Height / surface.Height);
            var previewArea = 0d;
            var requestedArea = items.Sum(item => item.Bounds.Width * item.Bounds.Height);
            var arrangedArea = arranged.Bounds.Sum(bounds => bounds.Width * bounds.Height);
            var shapeError = 0d;
            for (var index = 0; index < items.Count; index++)
            {
                var assigned = arranged.Bounds[index];
                var requested = items[index].Bounds.Width * items[index].Bounds.Height / requestedArea;
                var actual = assigned.Width * assigned.Height / arrangedArea;
                // Preserved sizes may have any aspect; score their packed size, not an
                // assumed one. A cell too small for its chrome is penalised too:
                // the preview, not the whole window, is what must stay visible.
                shapeError += Math.Pow(Math.Log(actual / requested), 2) / items.Count;
                var chrome = items[index].ChromeForWidth(assigned.Width);
                var preview = Math.Max(0, assigned.Width - chrome.Width);
                var previewHeight = Math.Max(0, assigned.Height - chrome.Height);
                var aspectRatio = items[index].PreferredAspect;
                // With a known aspect, only the largest letterboxed preview at that ratio is
                // counted. Otherwise the whole area left after chrome counts.
                previewArea += aspectRatio > 0
                    ? Math.Min(preview, previewHeight * aspectRatio) * Math.Min(previewHeight, preview / aspectRatio)
                    : preview * previewHeight;
            }
            var onScreen = previewArea / (surface.Width * surface.Height);
            // Any candidate that overflows scores below every one that fits, and the less it
            // overflows the better. Among fitting candidates, inferred-row mode mainly rewards
            // keeping each window's share of the total area, and visible preview area only breaks
            // near-ties.
            var score = overflow > 1 ? -overflow
                : inferRows ? 1 / (1 + shapeError) + 0.01 * onScreen : onScreen;
            // A strict comparison keeps the earliest, fewest-column candidate on ties. Because
            // items is non-empty, the loop runs at least once and best is set.
            if (score > bestScore)
            {
                bestScore = score;
                best = arranged;
            }
        }
        return best!;
    }

    // Full-height scopes usually need a column, not the nearest row's height. When each
    // band is internally ordered, the bands don't overlap one another, and some window
    // overlaps at least two members of a band by three quarters of their width, the
    // arrangement is packed as bands (optionally through the rotated row problem).
    // Anything else falls back to the row logic.
    private static bool TryArrangeBands(
        IReadOnlyList<ScopeLayoutItem> items,
        Size surface,
        bool transpose,
        out ScopeArrangementResult result)
    {
        result = null!;
        // Swapping x with y and width with height lets the row inference and packer find columns.
        // The results are swapped back after packing.
        var transposed = items.Select(item => transpose
            ? item with
            {
                Bounds = new(item.Bounds.Top, item.Bounds.Left, item.Bounds.Height, item.Bounds.Width),
                Minimum = new(item.Minimum.Height, item.Minimum.Width),
            }
            : item).ToArray();
        var columns = InferRows(transposed);
        if (columns.Count < 2 ||
            !columns.Any(column => column.Count > 1))
            return false;
        for (var columnIndex = 0; columnIndex < columns.Count; columnIndex++)
        {
            var column = columns[columnIndex];
            for (var index = 1; index < column.Count; index++)
            {
                // Each band must already run in order without its members overlapping, otherwise
                // preserving it would change the windows' relative order.
                if (transposed[column[index - 1]].Bounds.Right > transposed[column[index]].Bounds.Left)
                    return false;
            }
            // A band must begin below the lowest edge of the previous band.
            if (columnIndex > 0 &&
                columns[columnIndex - 1].Max(index => transposed[index].Bounds.Bottom) >
                    column.Min(index => transposed[index].Bounds.Top))
                return false;
        }
        // At least one window must overlap two or more members of a multi-member band by three
        // quarters of their width. Otherwise this is not treated as a band layout.
        if (!columns.Any(column => column.Any(index => columns.Any(other => other.Count > 1 && other.Count(candidate =>
            Math.Min(transposed[index].Bounds.Right, transposed[candidate].Bounds.Right) -
            Math.Max(transposed[index].Bounds.Left, transposed[candidate].Bounds.Left) >=
            transposed[candidate].Bounds.Width * 0.75) > 1))))
            return false;
        // Rotated encodes x as y. Pack the non-decreasing left-to-right columns onto its
        // y-as-x canvas, then exchange the returned coordinates back to native space.
        var arranged = Pack(
            transposed, columns,
            transpose ? new Size(surface.Height, surface.Width) : surface,
            preserveSizes: true);
        result = transpose
            ? new(arranged.Bounds.Select(bounds => new Rect(bounds.Top, bounds.Left, bounds.Height, bounds.Width)).ToArray(),
                  new(arranged.MinimumSurface.Height, arranged.MinimumSurface.Width))
            : arranged;
        return true;
    }

    // Rows are inferred by visiting windows top-to-bottom, then left-to-right, and
    // appending each one to the row whose average top is nearest, among the rows whose
    // every member shares its top edge, vertical centre or bottom edge within a quarter
    // of the shorter height. Each row is then ordered left to right.
    private static List<List<int>> InferRows(IReadOnlyList<ScopeLayoutItem> items)
    {
        var rows = new List<List<int>>();
        foreach (var index in Enumerable.Range(0, items.Count).OrderBy(index => items[index].Bounds.Top).ThenBy(index => items[index].Bounds.Left))
        {
            var bounds = items[index].Bounds;
            // A window joins a row only when it lines up with every existing member, so a row
            // cannot drift through a chain of near neighbours.
            var row = rows.Where(candidate => candidate.All(other => SameRow(bounds, items[other].Bounds)))
                .OrderBy(candidate => Math.Abs(candidate.Average(other => items[other].Bounds.Top) - bounds.Top))
                .FirstOrDefault();
            if (row is null)
            {
                row = [];
                rows.Add(row);
            }
            row.Add(index);
        }
        foreach (var row in rows)
            row.Sort((left, right) =>
            {
                var cmp = items[left].Bounds.Left.CompareTo(items[right].Bounds.Left);
                // Ties on Left fall back to index order, so the result is deterministic.
                return cmp != 0 ? cmp : left.CompareTo(right);
            });
        return rows;
    }

    private static bool SameRow(Rect left, Rect right)
    {
        // For example, heights of 100 and 60 allow 15 units of misalignment at the top, middle or
        // bottom.
        var tolerance = Math.Min(left.Height, right.Height) * 0.25;
        return Math.Abs(left.Top - right.Top) <= tolerance ||
               Math.Abs(left.Top + left.Height / 2 - (right.Top + right.Height / 2)) <= tolerance ||
               Math.Abs(left.Bottom - right.Bottom) <= tolerance;
    }

    /// <summary>
    /// The width is the widest row's minimum widths plus its gaps. The height adds up each row's
    /// tallest minimum.
    /// </summary>
    private static Size MinimumSurface(
        IReadOnlyList<ScopeLayoutItem> items,
        List<List<int>> rows) =>
        new(
            Gap + rows.Max(row => row.Sum(index => items[index].Minimum.Width) + Gap * (row.Count - 1)),
            Gap + rows.Sum(row => row.Max(index => items[index].Minimum.Height)) + Gap * (rows.Count - 1));

    private static bool Fits(Size minimum, Size surface) =>
        minimum.Width <= surface.Width && minimum.Height <= surface.Height;

    /// <summary>
    /// Lays out the given rows in order and returns rectangles indexed like items, so callers can
    /// match each result to its window whatever the row order. When the surface is smaller than the
    /// rows' minimum, the larger minimum is used, so cells stay at their minimum sizes and extend
    /// past the surface instead of shrinking.
    /// </summary>
    private static ScopeArrangementResult Pack(
        IReadOnlyList<ScopeLayoutItem> items,
        List<List<int>> rows,
        Size surface,
        bool preserveSizes)
    {
        var minimum = MinimumSurface(items, rows);
        var width = Math.Max(surface.Width, minimum.Width);
        var height = Math.Max(surface.Height, minimum.Height);
        var rowWidths = new List<double[]>();
        var rowHeights = new double[rows.Count];
        var rowMinimums = new double[rows.Count];
        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var row = rows[rowIndex];
            var weights = row.Select(index => !preserveSizes
                ? 300 * (items[index].PreferredAspect > 0 ? items[index].PreferredAspect : 1) +
                    items[index].ChromeForWidth(items[index].Bounds.Width).Width
                : items[index].Bounds.Width * items[index].Bounds.Height).ToArray();
            var widths = Distribute(
                width - Gap - Gap * (row.Count - 1), weights,
                row.Select(index => items[index].Minimum.Width).ToArray());
            rowWidths.Add(widths);
            rowMinimums[rowIndex] = row.Max(index => items[index].Minimum.Height);
            if (preserveSizes)
            {
                // The row height is the native areas divided by the allotted width, so each row
                // keeps its total native area.
                rowHeights[rowIndex] = row.Sum(index =>
                    items[index].Bounds.Width * items[index].Bounds.Height) /
                    widths.Sum();
            }
            else
            {
                for (var scopeIndex = 0; scopeIndex < row.Count; scopeIndex++)
                {
                    var scope = items[row[scopeIndex]];
                    // Fixed chrome consumes part of each cell. Size the preview
                    // itself at the native ratio, not the complete window.
                    var chrome = scope.ChromeForWidth(widths[scopeIndex]);
                    // With no preferred aspect, the preview ratio is taken from the minimum size
                    // minus chrome. The floor of 1 avoids dividing by zero.
                    var preview = scope.PreferredAspect > 0 ? scope.PreferredAspect
                        : Math.Max(1, scope.Minimum.Width - chrome.Width) /
                          Math.Max(1, scope.Minimum.Height - chrome.Height);
                    // The row takes the tallest height any member needs to show its preview at
                    // full width.
                    rowHeights[rowIndex] = Math.Max(rowHeights[rowIndex],
                        Math.Max(0, widths[scopeIndex] - chrome.Width) / preview + chrome.Height);
                }
            }
        }
        // These are row heights, not positions. Each row is shrunk or stretched to the height left
        // after gaps, but never below its tallest minimum.
        var rowTops = Distribute(
            height - Gap - Gap * (rows.Count - 1), rowHeights, rowMinimums);
        var bounds = new Rect[items.Count];
        var y = Margin;
        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var x = Margin;
            for (var scopeIndex = 0; scopeIndex < rows[rowIndex].Count; scopeIndex++)
            {
                bounds[rows[rowIndex][scopeIndex]] = new(
                    x, y, rowWidths[rowIndex][scopeIndex], rowTops[rowIndex]);
                x += rowWidths[rowIndex][scopeIndex] + Gap;
            }
            y += rowTops[rowIndex] + Gap;
        }
        return new(bounds, minimum);
    }

    /// <summary>
    /// Splits available in proportion to weights, except that any entry whose share would fall
    /// below its minimum is pinned to that minimum and the rest is split again among the others.
    /// For example, 100 across weights 1 and 3 with minimums 40 and 0 gives 40 and 60 rather than
    /// 25 and 75. If every entry is pinned, the result is all minimums and may sum to more than
    /// available.
    /// </summary>
    private static double[] Distribute(
        double available, double[] weights, double[] minimum)
    {
        var sizes = new double[weights.Length];
        var remaining = Enumerable.Range(0, weights.Length).ToList();
        while (remaining.Count > 0)
        {
            var total = remaining.Sum(index => weights[index]);
            // Pinning one entry reduces what the others get, which can push them below their
            // minimums. The loop repeats until a pass pins nothing or every entry is pinned.
            var blocked = remaining.Where(index =>
                available * weights[index] / total < minimum[index]).ToArray();
            if (blocked.Length == 0)
            {
                foreach (var index in remaining)
                    sizes[index] = available * weights[index] / total;
                break;
            }
            foreach (var index in blocked)
            {
                sizes[index] = minimum[index];
                available -= sizes[index];
                remaining.Remove(index);
            }
        }
        return sizes;
    }
}

internal sealed record ScopeLayoutItem(
    Rect Bounds,
    Func<double, Size> ChromeForWidth,
    Size Minimum,
    double PreferredAspect = 0);

internal sealed record ScopeArrangementResult(Rect[] Bounds, Size MinimumSurface);

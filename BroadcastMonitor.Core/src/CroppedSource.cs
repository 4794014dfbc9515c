/*
 * Maps a grid-cell selection on one input onto a pixel rectangle and tests which points fall
 * inside it. CroppedSourceRegistration.Resolve checks its settings, then either splits the given
 * frame size into near-equal cells or picks one cell from a detected grid list, and shrinks that
 * cell by the inset on every side. The returned CropRectangle answers membership queries, treating
 * its bounds as a box or, when Shape is Ellipse, as the ellipse inscribed in that box.
 */
namespace BroadcastMonitor.Core;

public sealed record CropRectangle(int X, int Y, int Width, int Height)
{
    public AnalysisRegionShape Shape { get; init; }

    public bool Contains(double x, double y)
    {
        // Bounds are half-open: X is inside and X + Width is not. The double casts keep X + Width
        // from overflowing int.
        if (x < X || x >= (double)X + Width || y < Y || y >= (double)Y + Height)
        {
            return false;
        }

        if (Shape != AnalysisRegionShape.Ellipse)
        {
            return true;
        }

        // Maps the box onto a unit circle centered at 0,0; with X 0 and Width 10, x 5 gives 0 and
        // x 0 gives -1, so the ellipse touches the box only at the ends of its axes.
        var normalizedX = ((x - X) * 2.0 / Width) - 1.0;
        var normalizedY = ((y - Y) * 2.0 / Height) - 1.0;
        return (normalizedX * normalizedX) + (normalizedY * normalizedY) <= 1.0;
    }

    public bool ContainsSample(int x, int y)
    {
        // Tests the pixel's center, so pixel (0,0) is checked at (0.5,0.5).
        return Contains(x + 0.5, y + 0.5);
    }
}

/// <summary>
/// Application-owned source identity derived from one retained input, either cut from a
/// computed grid cell or taken from a detected grid.
/// </summary>
public sealed record CroppedSourceRegistration
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string DisplayName { get; init; } = "Cropped source";
    public string InputId { get; init; } = "";
    public bool Automatic { get; init; }
    public int Columns { get; init; } = 4;
    public int Rows { get; init; } = 4;
    public int Column { get; init; } = 1;
    public int Row { get; init; } = 1;
    public int Inset { get; init; }

    public void Validate()
    {
        // Grid size is capped at 64 cells per axis, and Column and Row are one-based.
        if (string.IsNullOrWhiteSpace(Id) || string.IsNullOrWhiteSpace(DisplayName) ||
            string.IsNullOrWhiteSpace(InputId) ||
            InputId.StartsWith("crop:", StringComparison.Ordinal) || Columns is < 1 or > 64 ||
            Rows is < 1 or > 64 || Column < 1 ||
            Column > Columns || Row < 1 || Row > Rows || Inset is < 0 or > 8192)
        {
            throw new ArgumentException(
                "Select an original video input, a grid from 1 to 64 cells per axis, a cell within that grid, and a nonnegative inset.");
        }
    }

    /// <summary>
    /// Computes independent edge ranges (honoring non-divisible dimensions and never producing a
    /// negative gap) and then removes <see cref="Inset"/> from each retained edge.
    /// </summary>
    public CropRectangle Resolve(int width, int height, IReadOnlyList<CropRectangle>? detected = null)
    {
        Validate();
        CropRectangle bounds;
        if (Automatic)
        {
            if (detected is null || detected.Count != Columns * Rows)
            {
                throw new InvalidOperationException(
                    "The detected grid no longer matches this source. Configure the cropped source and detect again.");
            }

            // Detected cells are read row-major: Row 2, Column 3 of a 4-column grid gives index 4
            // + 3 - 1 = 6.
            bounds = detected[((Row - 1) * Columns) + Column - 1];
        }
        else
        {
            // Each edge is computed on its own from the full size, so rounding never accumulates;
            // width 1000 in 3 columns gives edges 0, 333, 666, 1000 and cell widths 333, 333, 334.
            // The long products keep width times Column from overflowing int.
            var left = (int)((long)width * (Column - 1) / Columns);
            var top = (int)((long)height * (Row - 1) / Rows);
            bounds = new CropRectangle(
                left,
                top,
                (int)((long)width * Column / Columns) - left,
                (int)((long)height * Row / Rows) - top);
        }
        // The inset applies to detected cells too, and a cell must be wider and taller than twice
        // the inset, so width 10 with inset 5 throws.
        if (bounds.Width <= Inset * 2 || bounds.Height <= Inset * 2)
        {
            throw new ArgumentException("The inset removes the entire cell.");
        }

        return new CropRectangle(
            bounds.X + Inset,
            bounds.Y + Inset,
            bounds.Width - (Inset * 2),
            bounds.Height - (Inset * 2));
    }
}

/*
 * Maps source pixels onto a coarse grid of label bytes and a palette of up to 64 colors. The
 * public constructor copies the caller's spans and validates them. Crop returns instances that
 * share the same arrays and only add to the Left/Top offsets, so Label always scales against the
 * full source size. Label turns a crop-relative pixel into a grid cell by integer scaling on each
 * axis.
 */
namespace BroadcastMonitor.Core;

/// <summary>
/// Immutable dense sample-grid colorization. A label's high bit marks a
/// selected sample; the low six bits select one of
/// <see cref="MaximumCategories"/> palette colors. Crops offset into the
/// complete source without losing grid phase.
/// </summary>
public sealed class VideoSampleColors
{
    public const byte Selected = 0x80;
    public const byte Foreground = 0x40;
    public const byte Category = 0x3f;
    public const int MaximumCategories = 64;

    private readonly byte[] labels;
    private readonly uint[] palette;

    public int GridWidth { get; }
    public int GridHeight { get; }
    public int SourceWidth { get; }
    public int SourceHeight { get; }
    public int Left { get; }
    public int Top { get; }
    public bool Colorize { get; }
    public bool ColorizeUnselected { get; }
    public ReadOnlySpan<byte> Labels => labels;
    public ReadOnlySpan<uint> Palette => palette;

    public VideoSampleColors(int width, int height,
        int gridWidth, int gridHeight, ReadOnlySpan<byte> labels,
        ReadOnlySpan<uint> palette, bool colorize,
        bool colorizeUnselected = false)
        : this(width, height, gridWidth, gridHeight, labels.ToArray(), palette.ToArray(), 0, 0,
            colorize, colorizeUnselected)
    {
        // This runs after the chained constructor has stored the copied arrays, so invalid input
        // throws before any instance is returned; the long cast keeps the grid product from
        // overflowing.
        if (width <= 0 || height <= 0 || gridWidth <= 0 || gridHeight <= 0 ||
            labels.Length != gridWidth * (long)gridHeight ||
            palette.Length is < 1 or > MaximumCategories)
            throw new ArgumentException("Invalid sample color grid or palette.");
    }

    private VideoSampleColors(int width, int height,
        int gridWidth, int gridHeight, byte[] labels, uint[] palette,
        int left, int top, bool colorize, bool colorizeUnselected)
    {
        SourceWidth = width; SourceHeight = height;
        GridWidth = gridWidth; GridHeight = gridHeight;
        this.labels = labels; this.palette = palette;
        Left = left; Top = top;
        Colorize = colorize; ColorizeUnselected = colorizeUnselected;
    }

    /// <summary>
    /// Each axis is floored as (coordinate + offset) × grid size ÷ source size. For example, with
    /// source 1920×1080, grid 16×9, pixel (200,130) and no offset, the column is 3200/1920 = 1, the
    /// row is 1170/1080 = 1, and the index is 17.
    /// </summary>
    public byte Label(int x, int y) =>
        labels[(int)((y + Top) * (long)GridHeight / SourceHeight)
            * GridWidth
            + (int)((x + Left) * (long)GridWidth / SourceWidth)];

    /// <summary>
    /// Offsets accumulate, so cropping a crop stays relative to the original source.
    /// </summary>
    internal VideoSampleColors Crop(int x, int y) =>
        new(SourceWidth, SourceHeight, GridWidth, GridHeight, labels, palette,
            Left + x, Top + y, Colorize, ColorizeUnselected);
}

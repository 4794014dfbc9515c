/*
 * Stores a per-pixel inclusion mask as bit-packed 32-bit words, with one padded run of words per
 * row. A mask can be built from bytes, a predicate, float signs or a colorization grid. Every
 * factory allocates a fresh zeroed array and sets bits only for columns inside the width, and the
 * private constructor counts set bits once to fix IncludedPixels. Union, Intersect and Except
 * combine equal-sized masks word by word, and Crop realigns a rectangle to bit zero of new rows.
 * Each operation returns a new mask.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace BroadcastMonitor.Core;

/// <summary>
/// Immutable source-aligned measurement footprint. Rows are packed LSB-first
/// and padded to 32-bit words.
/// </summary>
public sealed class VideoSampleMask
{
    private readonly uint[] words;
    public int Width { get; }
    public int Height { get; }
    public int WordsPerRow { get; }
    public long IncludedPixels { get; }
    public long ByteLength => words.Length * 4L;
    public ReadOnlySpan<uint> Words => words;

    private VideoSampleMask(int width, int height, uint[] ownedWords)
    {
        Width = width; Height = height; WordsPerRow = WordWidth(width); words = ownedWords;
        // Padding bits stay zero in every factory and in Combine, so the popcount over all words
        // equals the number of included pixels.
        long count = 0; foreach (uint w in words) count += BitOperations.PopCount(w);
        IncludedPixels = count;
    }

    /// <summary>
    /// Rounds up to whole words using long arithmetic; for example, width 100 needs (100 + 31) / 32
    /// = 4 words.
    /// </summary>
    private static int WordWidth(int width) => checked((int)((width + 31L) / 32L));
    private static int Length(int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // Rejects nonpositive sizes before any allocation; checked makes an oversized total word
        // count throw OverflowException instead of wrapping.
        return checked(WordWidth(width) * height);
    }

    /// <summary>
    /// The unsigned casts turn negative coordinates into huge values, so any out-of-range point
    /// returns false instead of indexing the array.
    /// </summary>
    public bool Includes(int x, int y) =>
        (uint)x < (uint)Width && (uint)y < (uint)Height &&
        (words[y * WordsPerRow + (x >> 5)] & (1u << (x & 31))) != 0;

    public static VideoSampleMask FromBytes(int width, int height, ReadOnlySpan<byte> membership)
    {
        int length = Length(width, height);
        if (width * (long)height != membership.Length)
            throw new ArgumentException("Membership must contain one byte per source pixel.", nameof(membership));
        uint[] output = new uint[length];
        int wordsPerRow = WordWidth(width);
        for (int y = 0; y < height; y++)
        {
            int source = y * width; int row = y * wordsPerRow;
            for (int x = 0; x < width; x++)
                if (membership[source + x] != 0) output[row + (x >> 5)] |= 1u << (x & 31);
        }
        return new(width, height, output);
    }

    public static VideoSampleMask Create(int width, int height, Func<int, int, bool> includes)
    {
        ArgumentNullException.ThrowIfNull(includes);
        uint[] output = new uint[Length(width, height)];
        int wordsPerRow = WordWidth(width);
        for (int y = 0; y < height; y++)
        {
            int row = y * wordsPerRow;
            // The predicate is called once per pixel, row by row, with x varying fastest.
            for (int x = 0; x < width; x++)
                if (includes(x, y)) output[row + (x >> 5)] |= 1u << (x & 31);
        }
        return new(width, height, output);
    }

    internal static VideoSampleMask FromNonnegative(int width, int height, ReadOnlySpan<float> values,
        CancellationToken cancellationToken)
    {
        int length = Length(width, height);
        if (width * (long)height != values.Length)
            throw new ArgumentException("Membership requires one value per source pixel.", nameof(values));
        // Cancellation is checked before any work and again for each row, so a cancelled call
        // throws without returning a partial mask.
        cancellationToken.ThrowIfCancellationRequested();
        int wordsPerRow = WordWidth(width);
        uint[] output = new uint[length];
        for (int y = 0; y < height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ReadOnlySpan<float> row = values.Slice(y * width, width);
            int x = 0; int destination = y * wordsPerRow;
            // The vector path fills each output word from four 8-lane comparisons shifted into
            // place, and the loop bound keeps every 32-byte read inside the row. Leftover columns,
            // or every column without AVX2, go through the scalar loop below, which gives the same
            // bits: NaN compares false in both paths and negative zero counts as nonnegative.
            if (Avx2.IsSupported)
                for (; x <= width - 32; x += 32, destination++)
                    output[destination] =
                        NonnegativeBits(row.Slice(x)) |
                        NonnegativeBits(row.Slice(x + 8)) << 8 |
                        NonnegativeBits(row.Slice(x + 16)) << 16 |
                        NonnegativeBits(row.Slice(x + 24)) << 24;
            while (x < width)
            {
                // Each pass fills one word with up to 32 bits, so a 40-pixel row on the scalar
                // path writes bits 0–31 and then bits 0–7 of the next word.
                int wordEnd = x + Math.Min(32, width - x);
                int firstBit = x; uint word = 0;
                for (; x < wordEnd; x++)
                    if (row[x] >= 0) word |= 1u << (x - firstBit);
                output[destination++] = word;
            }
        }
        return new(width, height, output);
    }

    // Eight consecutive values yield eight LSB-first bits, each set where the
    // value is nonnegative.
    private static uint NonnegativeBits(ReadOnlySpan<float> values) =>
        Vector256.ExtractMostSignificantBits(
            Vector256.GreaterThanOrEqual(
                MemoryMarshal.Read<Vector256<float>>(
                    MemoryMarshal.AsBytes(values)),
                Vector256<float>.Zero));

    /// <summary>
    /// The exact stimulus footprint encoded by valid colorization labels. The
    /// encoded colors remain identification metadata, not geometry.
    /// </summary>
    public static VideoSampleMask FromColors(int width, int height,
        VideoSampleColors? colors) => FromColors(width, height, colors, null);

    /// <summary>
    /// Selects samples whose label equals <paramref name="exactLabel"/>, or,
    /// without one, every sample carrying the selected bit.
    /// </summary>
    internal static VideoSampleMask FromColors(int width, int height,
        VideoSampleColors? colors, byte? exactLabel)
    {
        int wordsPerRow = WordWidth(width);
        uint[] output = new uint[Length(width, height)];
        // With no colors, the result is an empty mask of the requested size.
        if (colors is null) return new(width, height, output);
        // The mask, shifted by the colors' crop offset, must lie within the source that the grid
        // was scaled against.
        if (width + (long)colors.Left > colors.SourceWidth ||
            height + (long)colors.Top > colors.SourceHeight)
            throw new ArgumentException(
                "Sample color coordinates must cover the mask.",
                nameof(colors));

        int previousGridY = -1;
        for (int y = 0; y < height; y++)
        {
            // This uses the same floor scaling as VideoSampleColors.Label, so each mask bit agrees
            // with the label that method returns for that pixel.
            int gridY = (int)((y + colors.Top) * (long)colors.GridHeight /
                colors.SourceHeight);
            Span<uint> row = output.AsSpan(y * wordsPerRow, wordsPerRow);
            // Source rows that map to the same grid row are identical, so they are copied from the
            // row above instead of being rebuilt.
            if (gridY == previousGridY)
            {
                output.AsSpan((y - 1) * wordsPerRow, wordsPerRow).CopyTo(row);
                continue;
            }
            previousGridY = gridY;

            int firstX = 0;
            for (int gridX = 0; gridX < colors.GridWidth && firstX < width;
                gridX++)
            {
                // This is the exclusive end of grid column gridX in crop coordinates: the ceiling
                // of (gridX + 1) × SourceWidth ÷ GridWidth, which is the first pixel that
                // floor-maps to the next column, minus Left and clamped to the mask. For example,
                // with source width 1920 and grid width 7, column 0 ends at ceil(1920/7) = 275,
                // and pixel 275 maps to 1925/1920 = 1.
                int nextX = Math.Clamp(
                    (int)(((gridX + 1L) * colors.SourceWidth +
                        colors.GridWidth - 1) / colors.GridWidth) - colors.Left,
                    0, width);
                byte label = colors.Labels[gridY * colors.GridWidth + gridX];
                // With an exact label the whole byte must match, including the selected bit; runs
                // that are empty after clamping are skipped.
                if (nextX > firstX &&
                    (exactLabel is { } selectedLabel
                        ? label == selectedLabel
                        : (label & VideoSampleColors.Selected) != 0))
                    for (int x = firstX; x < nextX;)
                    {
                        // A run is filled one word at a time: from x = 30 to 40, the first pass
                        // sets bits 30–31 and the next sets bits 0–7 of the following word.
                        int wordBit = x & 31;
                        int bitCount = Math.Min(32 - wordBit, nextX - x);
                        // Sets bits [wordBit, wordBit + bitCount) of the current word.
                        row[x >> 5] |= uint.MaxValue >> 32 - bitCount << wordBit;
                        x += bitCount;
                    }
                firstX = nextX;
            }
        }
        return new(width, height, output);
    }

    public VideoSampleMask Union(VideoSampleMask other) => Combine(other, 0);
    public VideoSampleMask Intersect(VideoSampleMask other) => Combine(other, 1);
    public VideoSampleMask Except(VideoSampleMask other) => Combine(other, 2);

    /// <summary>
    /// Equal sizes imply equal WordsPerRow, so words align one-to-one. Operation 0 is union, 1 is
    /// intersection, and any other value keeps the bits of this mask that are absent from other.
    /// </summary>
    private VideoSampleMask Combine(VideoSampleMask other, int operation)
    {
        ArgumentNullException.ThrowIfNull(other);
        if (Width != other.Width || Height != other.Height)
            throw new ArgumentException("Masks must share source dimensions.", nameof(other));
        uint[] result = new uint[words.Length];
        for (int i = 0; i < result.Length; i++)
            result[i] = operation switch
            {
                0 => words[i] | other.words[i],
                1 => words[i] & other.words[i],
                _ => words[i] & ~other.words[i]
            };
        return new(Width, Height, result);
    }

    public VideoSampleMask Crop(int x, int y, int width, int height)
    {
        if (x < 0 || y < 0 || width <= 0 || height <= 0 ||
            (long)x + width > Width || (long)y + height > Height)
            throw new ArgumentOutOfRangeException(nameof(width), "Crop must fit the source mask.");
        int destinationWordsPerRow = WordWidth(width);
        // The crop's first column sits at bit shift of source word firstSourceWord, so each
        // destination word joins the high bits of one source word with the low bits of the next.
        int firstSourceWord = x >> 5, shift = x & 31;
        int remainder = width & 31;
        uint[] output = new uint[checked(destinationWordsPerRow * height)];
        for (int row = 0; row < height; row++)
        {
            ReadOnlySpan<uint> source = words.AsSpan((y + row) * WordsPerRow + firstSourceWord,
                WordsPerRow - firstSourceWord);
            Span<uint> destination = output.AsSpan(row * destinationWordsPerRow, destinationWordsPerRow);
            if (shift == 0) source[..destinationWordsPerRow].CopyTo(destination);
            else
            {
                // For example, with Width 100 and a crop at x = 40 of width 60, the row uses
                // source words 1–3 with shift 8 and produces two destination words: s1>>8 | s2<<24
                // and s2>>8 | s3<<24, then masked to 28 bits.
                int left = 32 - shift;
                for (int i = 0; i < destinationWordsPerRow - 1; i++)
                    destination[i] = (source[i] >> shift) | (source[i + 1] << left);
                destination[^1] = source[destinationWordsPerRow - 1] >> shift;
                // The last destination word borrows from a following source word only when the row
                // has one.
                if (destinationWordsPerRow < source.Length)
                    destination[^1] |= source[destinationWordsPerRow] << left;
            }
            // A crop must not expose source pixels beyond its own contract.
            if (remainder != 0) destination[^1] &= (1u << remainder) - 1;
        }
        return new(width, height, output);
    }
}

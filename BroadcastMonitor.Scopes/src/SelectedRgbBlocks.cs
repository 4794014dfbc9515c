/*
 * Walks one row of a video sample mask, where each 32-bit word covers 32 columns and each bit
 * marks one column, and yields the selected columns in blocks of eight. The whole-row constructor
 * scans every word, while the range constructor trims the first word to the start column and the
 * last word to the end column, and can also AND each word with a sampled-columns mask. MoveNext
 * pulls words on demand and hands out one non-empty 8-bit block at a time, so callers only touch
 * blocks that hold a selected sample.
 */
using System.Numerics;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>Enumerates the eight-pixel blocks selected by one row of a video sample mask.</summary>
internal ref struct SelectedRgbBlocks
{
    private readonly ReadOnlySpan<uint> words;
    private readonly ReadOnlySpan<uint> sampledColumns;
    private readonly int firstWord;
    private readonly uint lastWordBits;
    private int nextWord;
    private uint pending;

    /// <summary>Enumerates every selected block of one whole mask row.</summary>
    internal SelectedRgbBlocks(VideoSampleMask mask, int y)
    {
        // Whole-row form: pending starts empty and nextWord at 0, so the first MoveNext loads word
        // 0, and all-ones lastWordBits leaves the final word untouched.
        words = mask.Words.Slice(y * mask.WordsPerRow, mask.WordsPerRow);
        sampledColumns = ReadOnlySpan<uint>.Empty;
        firstWord = 0;
        lastWordBits = uint.MaxValue;
        nextWord = 0;
        pending = 0;
    }

    internal SelectedRgbBlocks(VideoSampleMask mask, int y, int start, int end, ReadOnlySpan<uint> sampledColumns)
    {
        firstWord = start >> 5;
        int lastWord = (end - 1) >> 5;
        words = mask.Words.Slice(y * mask.WordsPerRow + firstWord, lastWord - firstWord + 1);
        this.sampledColumns = sampledColumns.IsEmpty ? ReadOnlySpan<uint>.Empty
            : sampledColumns.Slice(firstWord, words.Length);
        // Keeps only the columns below end in the last word: end=40 gives (-40)&31=24, leaving the
        // low 8 bits (columns 32..39), and end=64 gives a shift of 0, keeping all 32.
        lastWordBits = uint.MaxValue >> ((-end) & 31);
        // Word 0 is loaded here, already cut below start, so nextWord begins at 1.
        pending = words[0] & (uint.MaxValue << (start & 31));
        if (!this.sampledColumns.IsEmpty)
            pending &= this.sampledColumns[0];
        if (words.Length == 1)
            pending &= lastWordBits;
        nextWord = 1;
    }

    /// <summary>The next selected block and its selected-sample bits, ordered left to right.</summary>
    internal bool MoveNext(out int x, out uint lanes)
    {
        while (pending == 0)
        {
            if (nextWord == words.Length)
            {
                x = 0;
                lanes = 0;
                return false;
            }
            pending = words[nextWord];
            if (!sampledColumns.IsEmpty)
                pending &= sampledColumns[nextWord];
            nextWord++;
            if (nextWord == words.Length)
                pending &= lastWordBits;
        }
        // Rounds the lowest set bit down to its block: a set bit 13 gives first=8, so lanes are
        // bits 8..15 and those bits are cleared from pending.
        int first = BitOperations.TrailingZeroCount(pending) & ~7;
        lanes = (pending >> first) & 255;
        pending &= ~(255u << first);
        // nextWord has already moved past the word that pending came from, hence the minus one;
        // firstWord restores the absolute column.
        x = (((firstWord + nextWord - 1) << 5) + first);
        return true;
    }

    /// <summary>Whether the mask was built for the frame's dimensions.</summary>
    internal static bool Matches(VideoFrame frame, VideoSampleMask? mask) =>
        mask is not null && mask.Width == frame.Width && mask.Height == frame.Height;
}

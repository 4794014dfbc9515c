/*
 * Returns a copy of a frame with values limited to a broadcast-legal range. UYVY and V210 luma is
 * clamped to 16–235 or 64–940, 16-bit BGRA colour channels are capped at 0x8000, and float BGRA
 * colour channels are clamped to 0..1 with NaN set to 0. Chroma and alpha are left alone. Any
 * other format gets source.Acquire() instead of a copy.
 */
using System.Runtime.InteropServices;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal static class PictureBroadcastLimiter
{
    internal static VideoFrame Clip(VideoFrame source)
    {
        VideoPixelFormat format = source.PixelFormat;
        if (format is not (VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210 or VideoPixelFormat.Bgra16 or VideoPixelFormat.BgraFloat))
            return source.Acquire();
        // The rented frame carries over the source's size, row bytes and all of its metadata.
        var clipped = VideoFrame.Rent(source.Length, source.Width, source.Height, source.RowBytes, format, source.Sequence,
            source.Timestamp, source.HasSignal, source.ColorSpace, source.TransferFunction, source.PixelAspectRatio, source.AncillaryData,
            source.FramesPerSecond, source.SynchronizationTimestamp, source.AlphaMode, source.CodeRange, false);
        // If anything fails after renting, the new frame is disposed before rethrowing, so it does
        // not leak.
        try
        {
            // Copying the whole buffer first keeps chroma, alpha and row padding intact, so the
            // loops below only edit the limited samples in place.
            source.Pixels.CopyTo(clipped.WritablePixels);
            for (int y = 0; y < source.Height; y++)
            {
                Span<byte> row = clipped.WritablePixels.Slice(y * source.RowBytes, source.RowBytes);
                if (format == VideoPixelFormat.Uyvy8)
                {
                    // UYVY bytes run U, Y, V, Y, so each pixel's luma is at odd byte x*2+1.
                    for (int x = 0; x < source.Width; x++)
                        row[x * 2 + 1] = Math.Clamp(row[x * 2 + 1], (byte)16, (byte)235);
                }
                else if (format == VideoPixelFormat.V210)
                {
                    Span<uint> words = MemoryMarshal.Cast<byte, uint>(row);
                    for (int x = 0; x < source.Width; x++)
                    {
                        // A V210 block holds 12 ten-bit samples across four words, three per word,
                        // and the luma of pixel x%6 is odd sample x%6*2+1, held here in chroma.
                        // For x = 4, sample 9 is in word 3 at shift 0.
                        int chroma = x % 6 * 2 + 1;
                        int word = x / 6 * 4 + chroma / 3;
                        int shift = chroma % 3 * 10;
                        // 64–940 is the 10-bit form of 16–235, each limit multiplied by 4.
                        uint value = Math.Clamp((words[word] >> shift) & 0x3FF, 64u, 940u);
                        // Clears only that 10-bit field before writing it back, so the two
                        // neighbouring samples in the word are kept.
                        words[word] = (words[word] & ~(0x3FFu << shift)) | (value << shift);
                    }
                }
                else if (format == VideoPixelFormat.Bgra16)
                {
                    Span<ushort> words = MemoryMarshal.Cast<byte, ushort>(row);
                    for (int x = 0; x < source.Width; x++)
                        for (int channel = 0; channel < 3; channel++)
                            words[x * 4 + channel] = Math.Min(words[x * 4 + channel], (ushort)0x8000);
                }
                else
                {
                    Span<float> floats = MemoryMarshal.Cast<byte, float>(row);
                    for (int x = 0; x < source.Width; x++)
                        for (int channel = 0; channel < 3; channel++)
                            floats[x * 4 + channel] = float.IsNaN(floats[x * 4 + channel]) ? 0 : Math.Clamp(floats[x * 4 + channel], 0f, 1f);
                }
            }
            return clipped;
        }
        catch
        {
            clipped.Dispose();
            throw;
        }
    }
}

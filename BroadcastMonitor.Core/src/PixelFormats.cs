/*
 * Describes a plane of rows inside a byte buffer by origin offset and signed stride, so rows may
 * run bottom-up, and checks that the declared rows fit; a record of pixel components follows.
 */
namespace BroadcastMonitor.Core;

public readonly ref struct PixelPlane(ReadOnlySpan<byte> bytes, int stride, int origin = 0)
{
    public ReadOnlySpan<byte> Bytes { get; } = bytes;
    public int Stride { get; } = stride;
    public int Origin { get; } = origin;

    internal void Validate(int rows, int rowBytes)
    {
        // Offsets are taken in long so they cannot overflow, and |stride| >= rowBytes keeps rows
        // from overlapping. Example: origin 200, stride -100 and 3 rows of 80 bytes need a buffer
        // of at least 280 bytes.
        var last = Origin + (long)(rows - 1) * Stride;
        if (rows <= 0 || rowBytes <= 0 || Math.Abs((long)Stride) < rowBytes ||
            Math.Min(Origin, last) < 0 || Math.Max(Origin, last) + rowBytes > Bytes.Length)
            throw new ArgumentException("Plane origin, signed stride or buffer length does not contain the declared rows.");
    }

    /// <summary>
    /// The slice runs from the row start to the buffer end, not just one row's length.
    /// </summary>
    internal ReadOnlySpan<byte> Row(int y) => Bytes.Slice((int)(Origin + (long)y * Stride));
}

public readonly record struct PixelComponents(
    double First,
    double Second,
    double Third,
    double Alpha,
    double Scale,
    bool IsYuv);

/*
 * Spreads one fractional position across its four neighbouring cells of a flat row-major plane of
 * longs, using bilinear weights in 16.16 fixed point. Create works out the cell indices and
 * weights once, and Add then accumulates them, scaled by a multiplier, into any plane of the same
 * width and height. A neighbour that falls outside the grid gets index -1, and Add skips it.
 */
using System.Runtime.CompilerServices;

namespace BroadcastMonitor.Scopes;

internal readonly record struct LayoutDensityPoint(
    int First,
    int Second,
    int Third,
    int Fourth,
    long A,
    long B,
    long C,
    long D)
{
    internal static LayoutDensityPoint Create(int width, int height, double x, double y)
    {
        // Positions from -1 up to just below the grid size are accepted, so points partly off the
        // top or left edge still add into the cells that are inside. Anything outside that range
        // gives default, whose weights are all zero.
        if (!double.IsFinite(x) || !double.IsFinite(y) || x < -1 || y < -1 || x >= width || y >= height)
        {
            return default;
        }

        int left = (int)Math.Floor(x), top = (int)Math.Floor(y);
        // Example: x=2.25, y=0.5 gives left 2, rightWeight 0.25 and bottomWeight 0.5, so the
        // weights become 24576, 8192, 24576 and 8192. Their sum is 65536.
        double rightWeight = x - left, bottomWeight = y - top;
        // The uint cast turns a column or row of -1 into a very large value, so the same check
        // rejects both negative and too-large coordinates.
        int Index(int column, int row) => (uint)column >= width || (uint)row >= height ? -1 : row * width + column;
        return new(
            Index(left, top),
            Index(left + 1, top),
            Index(left, top + 1),
            Index(left + 1, top + 1),
            (long)Math.Round((1 - rightWeight) * (1 - bottomWeight) * 65_536),
            (long)Math.Round(rightWeight * (1 - bottomWeight) * 65_536),
            (long)Math.Round((1 - rightWeight) * bottomWeight * 65_536),
            (long)Math.Round(rightWeight * bottomWeight * 65_536));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void Add(long[] plane, int multiplier = 1)
    {
        if (First >= 0)
        {
            plane[First] += A * multiplier;
        }

        if (Second >= 0)
        {
            plane[Second] += B * multiplier;
        }

        if (Third >= 0)
        {
            plane[Third] += C * multiplier;
        }

        if (Fourth >= 0)
        {
            plane[Fourth] += D * multiplier;
        }
    }
}

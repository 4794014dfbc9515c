/*
 * Projects waterfall cells to screen space as short segments. The constructor precomputes
 * normalized row and column positions and the rotation terms. Project splits each flat cell index
 * into lane, column and row, then places the cell at a low and a high depth through a
 * yaw-then-pitch rotation.
 */
using System.Linq;
using System.Runtime.CompilerServices;

namespace BroadcastMonitor.Scopes;

internal readonly record struct WaterfallSpan(int Ax, int Ay, int Bx, int By);

internal sealed class WaterfallProjector
{
    private static readonly double[] Rows = Enumerable.Range(0, 128).Select(row => row / 127.0 - 0.5).ToArray();
    private readonly double cy, sy, cp, sp, scale, centerX, centerY;
    private readonly double[] columns;
    private readonly double verticalScale;

    internal WaterfallProjector(int size, double yaw, double pitch, double zoom, int lanes, bool tiled, bool reversePanels, double verticalScale = 1)
    {
        this.verticalScale = verticalScale;
        cy = Math.Cos(yaw); sy = Math.Sin(yaw); cp = Math.Cos(pitch); sp = Math.Sin(pitch);
        scale = size * 0.52 * zoom;
        centerX = size * 0.5;
        centerY = size * 0.51;
        columns = new double[lanes * 192];
        for (var lane = 0; lane < lanes; lane++)
            for (var x = 0; x < 192; x++)
            {
                var value = x / 191.0;
                // Tiled lanes each get a 1/lanes slice with a 3% margin at both ends; for two
                // lanes, lane 0 at column 0 gives (0 + 0.03) / 2 = 0.015, stored as -0.485.
                if (tiled) value = ((reversePanels ? 1 - lane : lane) + value * 0.94 + 0.03) / lanes;
                columns[lane * 192 + x] = value - 0.5;
            }
    }

    internal void Project(ReadOnlySpan<int> indices, Span<WaterfallSpan> output, double low, double high)
    {
        for (var i = 0; i < indices.Length; i++)
        {
            var index = indices[i];
            // Each lane holds 128 rows of 192 columns, which is 24,576 cells, so index 24,770 is
            // lane 1, row 1, column 2.
            var bin = index % 24_576;
            var x = columns[index / 24_576 * 192 + bin % 192];
            var y = Rows[bin / 192] * verticalScale;
            var (ax, ay) = Point(x, y, low);
            var (bx, by) = Point(x, y, high);
            output[i] = new(ax, ay, bx, by);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private (int X, int Y) Point(double x, double y, double z)
    {
        var x1 = x * cy + z * sy;
        var z1 = -x * sy + z * cy;
        var y1 = y * cp - z1 * sp;
        // The rotated y is subtracted from centerY, so positive y is drawn upward on screen.
        return ((int)Math.Round(centerX + x1 * scale), (int)Math.Round(centerY - y1 * scale));
    }
}

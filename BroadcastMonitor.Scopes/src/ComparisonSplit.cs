/*
 * Holds the split line that divides a comparison view into two sides, and maps its position into a
 * crop rectangle.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using BroadcastMonitor.Core;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace BroadcastMonitor.Scopes;

internal record struct ComparisonSplit(double X = .5, double Y = .5, bool Vertical = true, bool Horizontal = false, bool SwapVertical = false, bool SwapHorizontal = false, bool FlipHorizontal = false, bool FlipVertical = false)
{
    /// <summary>
    /// With defaults, a point is first when x &lt; X: e.g. x=0.3, X=0.5 makes both sides false, so
    /// equal.
    /// </summary>
    internal bool First(double x, double y) => (Vertical && x >= X ^ SwapVertical) == (Horizontal && y >= Y ^ SwapHorizontal);
    internal ComparisonSplit InCrop(Rect crop) => this with { X = crop.X + crop.Width * X, Y = crop.Y + crop.Height * Y };
}

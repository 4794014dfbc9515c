/*
 * Bundles a Rect region, column and row counts, and a double array into one value.
 */
using System.Windows;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Record equality compares Detail by array reference, not by its element values.
/// </summary>
internal sealed record ShotFocusSample(
    Rect Bounds,
    int Columns,
    int Rows,
    double[] Detail);

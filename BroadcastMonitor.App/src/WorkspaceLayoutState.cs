/*
 * Holds a scope layout and arranges it on a surface: a fixed grid when Columns is positive,
 * otherwise automatic arrangement honoring InferRows.
 */
using System.Windows;

namespace BroadcastMonitor.App;

internal sealed class WorkspaceLayoutState
{
    public ScopeLayoutItem[]? Items { get; set; }
    public bool InferRows { get; set; }
    public int Columns { get; set; }

    public ScopeArrangementResult Arrange(Size surface) => Columns <= 0
        ? ScopeArrangement.Arrange(Items, surface, InferRows)
        : ScopeArrangement.Grid(Items, surface, Columns);
}

using System.Windows;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Immutable description of a scope/meter rendering surface.
/// </summary>
public sealed record OutputLayer(
    ScopeFrame Chrome,
    ScopeFrame Content,
    Rect Bounds,
    Rect ContentBounds,
    GpuScopeFrame? GpuContent = null,
    ScopeFrame? Overlay = null);

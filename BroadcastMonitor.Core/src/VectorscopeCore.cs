/*
 * Anchor positions and shapes for placing scope reference marks.
 */
namespace BroadcastMonitor.Core;

public enum ScopeReferenceAnchor { Start, Center, End }

public enum ScopeReferenceShape { Horizontal, Vertical, Circle, Point }

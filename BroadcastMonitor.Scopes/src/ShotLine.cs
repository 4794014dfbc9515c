using System.Windows;

namespace BroadcastMonitor.Scopes;

/// <summary>A line from one marker to its target, with its drawing options.</summary>
internal record struct ShotLine(Point Start, Point End, bool Arrow = false, bool Trail = false, bool SmoothMotion = false);

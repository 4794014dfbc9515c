/*
 * Describes one output display; ToString shows id, size, refresh rate and DPI scale, DpiX 144 as
 * 150 percent.
 */
using System.Windows;

namespace BroadcastMonitor.Scopes;

internal sealed record ScopeDisplay(string Id, string AdapterId, int Left, int Top,
    int Width, int Height, uint DpiX, uint DpiY, uint RefreshHz)
{
    public override string ToString() => $"{Id} · {Width}×{Height} · {RefreshHz} Hz · {DpiX / 96.0:P0}";
}

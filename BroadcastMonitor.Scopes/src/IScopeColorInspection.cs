/*
 * Contract for views that recolour their trace; the inversion shortcut also turns monochrome and
 * white trace off.
 */
namespace BroadcastMonitor.Scopes;

public interface IScopeColorInspection
{
    void SetScopeColors(bool monochrome, bool invert, bool whiteTrace = false);
    bool SupportsColorInspection => true;
    bool SupportsWhiteTrace => false;
    void SetScopeInversion(bool invert) => SetScopeColors(false, invert);
}

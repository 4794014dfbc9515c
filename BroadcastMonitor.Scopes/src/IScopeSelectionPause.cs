/*
 * Lets a scope report and clear a paused selection, with change notifications.
 */
namespace BroadcastMonitor.Scopes;

public interface IScopeSelectionPause
{
    bool SelectionPaused { get; }
    event Action SelectionPauseChanged;
    void ResumeSelection();
    bool SelectionActive => SelectionPaused;
}

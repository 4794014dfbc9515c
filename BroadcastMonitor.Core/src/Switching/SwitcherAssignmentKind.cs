namespace BroadcastMonitor.Core.Switching;

/// <summary>
/// Identifies the role a source is bound to on a switcher.
/// </summary>
public enum SwitcherAssignmentKind
{
    /// <summary>
    /// Zero, so a default or uninitialised value means no role is bound.
    /// </summary>
    None = 0,
    Input = 1,
    Output = 2,
    Program = 3,
    Preview = 4,
}

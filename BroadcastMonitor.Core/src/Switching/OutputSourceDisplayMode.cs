/*
 * Display choices for an output's source; numbers are fixed, not declaration-ordered.
 */
namespace BroadcastMonitor.Core.Switching;

public enum OutputSourceDisplayMode
{
    DontShowSource = 0,
    ShowSource = 1,
    SelectSourceOnTop = 3,
    SelectSourceOnLeft = 2,
    SelectSourceOnBottom = 4
}

/*
 * Tally bits combine, so Preview | Program marks both at once.
 */
namespace BroadcastMonitor.Core;

[Flags]
public enum VideoTallyFlags
{
    None = 0,
    Preview = 1 << 0,
    Program = 1 << 1,
}

/*
 * Alpha handling for frames: opaque, straight, or colour premultiplied by alpha.
 */
namespace BroadcastMonitor.Core;

public enum VideoAlphaMode
{
    Opaque = 0,
    Straight = 1,
    Premultiplied = 2,
}

/*
 * Explicit values 0 to 3 report how a frame resource was obtained from the cache.
 */
namespace BroadcastMonitor.Core;

public enum FrameResourceCacheAccess
{
    Uncached = 0,
    Created = 1,
    ExistingReady = 2,
    ExistingPending = 3
}

/*
 * Keeps one analysis frame built from the latest source frame plus a selection's sample mask and
 * revision, rebuilding it only when either frame's identity changes. It hands callers acquired
 * references to it; a size or format mismatch skips the cache and returns the source frame itself.
 */
namespace BroadcastMonitor.Core;

internal sealed class LiveSelectionFrameCache
{
    private readonly Lock sync = new();
    private VideoFrame? frame;
    private long sourceIdentity;
    private long selectionIdentity;

    internal VideoFrame? Acquire(VideoFrame? current, VideoFrame selection)
    {
        if (current is null)
            return null;
        if (current.Width != selection.Width || current.Height != selection.Height
            || current.PixelFormat != selection.PixelFormat)
            return current.Acquire();

        lock (sync)
        {
            // Rebuild when nothing is cached or either identity differs. The replacement is stored
            // before the old frame is disposed, so the field never points at a disposed frame.
            if (frame is null || sourceIdentity != current.Identity || selectionIdentity != selection.Identity)
            {
                var replacement = VideoFrame.RetainForAnalysis(current, selection.SampleMask,
                    selection.AnalysisRevision, current.IsAnalysisFrozen);
                var previous = frame;
                frame = replacement;
                sourceIdentity = current.Identity;
                selectionIdentity = selection.Identity;
                previous?.Dispose();
            }
            return frame.Acquire();
        }
    }

    internal void Clear()
    {
        VideoFrame? previous;
        lock (sync)
        {
            previous = frame;
            frame = null;
        }
        previous?.Dispose();
    }
}

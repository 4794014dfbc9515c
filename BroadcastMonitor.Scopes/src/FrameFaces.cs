using System.Collections.Concurrent;
using BroadcastMonitor.Core;
using BroadcastMonitor.Segmentation;

#nullable enable

namespace BroadcastMonitor.Scopes;

// The result of running the ML faces stages (YuNet detection + SFace
// appearance + FaceMesh landmarks) on one frame: the detections plus the
// scene block and status text those stages produce.
internal sealed record FrameFaces(FaceDetection[] Detections, byte[] Scene,
    string AppearanceStatus, string LandmarkStatus, string DetectionStatus) : IDisposable
{
    // Which lease built this value, so the caches can attribute each
    // acquisition to build/reuse per stage.
    internal EvaluatorConsumer CreatedFor { get; init; }

    /// <summary>
    /// Dispose owns nothing: the arrays are plain managed memory, so a cached value can be dropped
    /// by the cache without releasing anything.
    /// </summary>
    public void Dispose()
    {
    }
}

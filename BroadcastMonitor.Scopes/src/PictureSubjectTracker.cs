using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Keeps the detail target of subject-detail segmentation between frames, so faces are detected
/// again only every few frames (and after a miss, only as often), and a detail pass over input
/// identical to the last one (a paused picture) reuses its scores and labels. Begin, the
/// detection and Finish run under Gate.
/// </summary>
internal sealed class PictureSubjectTracker
{
    private const int RedetectFrames = 15;
    private PictureSubjectDetail.Target? target;
    private int sinceDetection = RedetectFrames;
    private Detail? detail;

    /// <summary>
    /// What this frame does: detect faces again (Previous is the target known before), or reuse
    /// Target and remember the detail pass.
    /// </summary>
    internal readonly record struct Plan(PictureSubjectDetail.Target? Target, PictureSubjectDetail.Target? Previous,
        bool Detect, bool Remember);

    internal sealed record Detail(CropRectangle Crop, float[] Input, float[] Scores, PicturePersonRegion[] Labels);

    internal Lock Gate { get; } = new();

    internal Plan Begin(VideoFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        bool detect = sinceDetection >= RedetectFrames;
        return new(detect ? null : target, target, detect, !detect && target is not null);
    }

    internal void Finish(VideoFrame frame, Plan plan, PictureSubjectDetail.Target? fresh)
    {
        if (!plan.Detect)
        {
            sinceDetection++;
            return;
        }
        if (fresh?.Crop != plan.Previous?.Crop) detail = null;
        target = fresh;
        sinceDetection = 0;
    }

    internal Detail? ReuseDetail(CropRectangle crop, ReadOnlySpan<float> input) =>
        detail is { } known && known.Crop == crop && input.SequenceEqual(known.Input) ? known : null;

    internal void StoreDetail(CropRectangle crop, ReadOnlySpan<float> input, ReadOnlySpan<float> scores,
        PicturePersonRegion[] labels) => detail = new(crop, input.ToArray(), scores.ToArray(), labels);

    internal void Reset()
    {
        target = null;
        detail = null;
        sinceDetection = RedetectFrames;
    }
}

using BroadcastMonitor.Core;

namespace BroadcastMonitor.Segmentation;

/// <summary>A visible image-space point gesture passed to the segmenter thread for its exact image.</summary>
public readonly record struct ObjectSelectionPrompt(
    int X,
    int Y,
    ObjectSelectionOperation Operation = ObjectSelectionOperation.Replace);

/// <summary>One prompt for one frozen slot (0 or 1) of a frozen selection.</summary>
public readonly record struct ObjectSelectionEdit(int Slot, ObjectSelectionPrompt Prompt);

/// <summary>One image-space point of a brush stroke.</summary>
public readonly record struct ObjectSelectionPoint(int X, int Y);

public enum ObjectSelectionOperation
{
    Replace,
    Add,
    Remove
}

/// <summary>A product-visible object-selection state.</summary>
public enum ObjectSelectionStatus
{
    Live,
    Frozen,
    Processing,
    Ready,
    Empty,
    Failed
}

/// <summary>A full-resolution mask and the prompts from which it was inferred.</summary>
public sealed class ObjectSegmentationResult
{
    private readonly float[] logits;

    public ObjectSegmentationResult(long imageIdentity, VideoSampleMask mask, IEnumerable<ObjectSelectionPrompt> prompts, ReadOnlySpan<float> feedback = default, bool latestPromptSatisfied = true)
    {
        ArgumentNullException.ThrowIfNull(mask);
        ArgumentNullException.ThrowIfNull(prompts);
        // Feedback is either absent or one full 256 by 256 plane, 65,536 floats; any other length
        // is rejected, not resized.
        if (feedback.Length != 0 && feedback.Length != 256 * 256)
        {
            throw new ArgumentException("Decoder feedback must be a 256×256 plane.", nameof(feedback));
        }
        // Prompts are enumerated once into an array, which both checks and the stored list share.
        var points = prompts.ToArray();
        // The unsigned cast rejects negative coordinates in the same comparison as those past the
        // width or height, and undefined operation values are refused.
        if (points.Length > 64 || points.Any(point => !Enum.IsDefined(point.Operation) || (uint)point.X >= mask.Width || (uint)point.Y >= mask.Height))
        {
            throw new ArgumentException("Prompts must fit the source image (maximum 64).", nameof(prompts));
        }
        ImageIdentity = imageIdentity;
        Mask = mask;
        Prompts = Array.AsReadOnly(points);
        // The feedback is copied, so later changes to the caller's buffer do not reach this
        // result.
        logits = feedback.ToArray();
        LatestPromptSatisfied = latestPromptSatisfied;
    }

    /// <summary>Identity of the exact source frame data on which all prompts were evaluated.</summary>
    public long ImageIdentity { get; }
    public VideoSampleMask Mask { get; }
    public IReadOnlyList<ObjectSelectionPrompt> Prompts { get; }
    public bool LatestPromptSatisfied { get; }
    internal ReadOnlyMemory<float> Logits => logits;

    /// <summary>Whole-result cache cost, not merely mask pixel bytes.</summary>
    public long ByteLength => Mask.ByteLength + logits.Length * 4L + Prompts.Count * 12L;
}

/// <summary>A context-free segmenter interface, only safe to use from the manager's serial work thread.</summary>
public interface IObjectSegmenter
{
    Task<ObjectSegmentationResult> SelectAsync(VideoFrame image, ObjectSegmentationResult? previous, ObjectSelectionPrompt prompt, CancellationToken cancellationToken = default);
}

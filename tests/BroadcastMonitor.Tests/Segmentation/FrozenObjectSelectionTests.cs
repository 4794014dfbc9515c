using BroadcastMonitor.Core;
using BroadcastMonitor.Segmentation;

namespace BroadcastMonitor.Tests.Segmentation;

public class FrozenObjectSelectionTests
{
    /// <summary>A test's own segmenter: the object is the 5×5 square around the click.</summary>
    private sealed class SquareSegmenter : IObjectSegmenter
    {
        public TaskCompletionSource? Gate { get; set; }
        public Exception? Failure { get; set; }
        public long? Identity { get; set; }
        public ObjectSegmentationResult? Previous { get; private set; }

        public async Task<ObjectSegmentationResult> SelectAsync(VideoFrame image, ObjectSegmentationResult? previous,
            ObjectSelectionPrompt prompt, CancellationToken cancellationToken = default)
        {
            Previous = previous;
            if (Gate is { } gate) await gate.Task.WaitAsync(cancellationToken);
            if (Failure is not null) throw Failure;
            var square = VideoSampleMask.Create(image.Width, image.Height, (x, y) => Math.Abs(x - prompt.X) <= 2 && Math.Abs(y - prompt.Y) <= 2);
            var mask = prompt.Operation switch
            {
                ObjectSelectionOperation.Add when previous is not null => previous.Mask.Union(square),
                ObjectSelectionOperation.Remove when previous is not null => previous.Mask.Except(square),
                _ => square
            };
            return new(Identity ?? image.Identity, mask, [.. previous?.Prompts ?? [], prompt]);
        }
    }

    private static VideoFrame Frame(int width = 32, int height = 16, bool signal = true)
        => VideoFrame.Rent(width * height * 4, width, height, width * 4, VideoPixelFormat.Bgra8, 1, TimeSpan.Zero, signal);

    private static VideoSampleMask Mask(FrozenObjectSelection selection)
    {
        var snapshots = selection.AcquireSnapshots();
        try { return Assert.Single(snapshots).Mask!; }
        finally { foreach (var snapshot in snapshots) snapshot.Dispose(); }
    }

    private static FrozenObjectSelection Frozen(IObjectSegmenter segmenter)
    {
        var selection = new FrozenObjectSelection(segmenter);
        using var native = Frame();
        using var image = Frame();
        selection.Freeze([native], [image]);
        return selection;
    }

    [Fact]
    public async Task ClicksSelectAddAndRemoveOnTheFrozenFrameAndUndoStepsBack()
    {
        using var selection = Frozen(new SquareSegmenter());
        Assert.Equal(ObjectSelectionStatus.Frozen, selection.Status);

        Assert.True(await selection.SelectAsync([new(0, new(5, 5))]));
        Assert.True(await selection.SelectAsync([new(0, new(20, 10, ObjectSelectionOperation.Add))]));
        Assert.True(await selection.SelectAsync([new(0, new(6, 6, ObjectSelectionOperation.Remove))]));

        var mask = Mask(selection);
        Assert.Equal(ObjectSelectionStatus.Ready, selection.Status);
        Assert.True(mask.Includes(20, 10));
        Assert.True(mask.Includes(3, 3));
        Assert.False(mask.Includes(5, 5));
        Assert.Equal(3, selection.UndoCount);

        Assert.True(selection.Undo());
        Assert.True(Mask(selection).Includes(5, 5));
        selection.Resume();
        Assert.Equal(ObjectSelectionStatus.Live, selection.Status);
        Assert.Empty(selection.AcquireSnapshots());
    }

    [Fact]
    public async Task BrushPaintsAndErasesAndDropsPromptsThePaintContradicts()
    {
        var segmenter = new SquareSegmenter();
        using var selection = Frozen(segmenter);
        Assert.True(await selection.SelectAsync([new(0, new(5, 5))]));

        selection.PaintStroke(0, [new(10, 12), new(26, 12)], 1);
        var painted = Mask(selection);
        Assert.True(painted.Includes(18, 12));
        Assert.True(painted.Includes(26, 13));
        Assert.False(painted.Includes(18, 14));
        Assert.True(painted.Includes(5, 5));

        selection.PaintStroke(0, [new(5, 5)], 3, erase: true);
        Assert.False(Mask(selection).Includes(5, 5));
        // The erased click no longer holds, so the next refinement starts without it.
        Assert.True(await selection.SelectAsync([new(0, new(20, 4, ObjectSelectionOperation.Add))]));
        Assert.Empty(segmenter.Previous!.Prompts);
        Assert.True(Mask(selection).Includes(18, 12));

        Assert.True(selection.Undo());
        Assert.False(Mask(selection).Includes(20, 4));
        Assert.Throws<ArgumentException>(() => selection.PaintStroke(0, [new(40, 1)], 2));
        Assert.Throws<ArgumentException>(() => selection.PaintStroke(1, [new(1, 1)], 2));
        Assert.Throws<ArgumentException>(() => selection.PaintStroke(0, [new(1, 1)], 0));
    }

    [Fact]
    public async Task ARejectedOrForeignResultFailsTheSelectionWithoutChangingIt()
    {
        var segmenter = new SquareSegmenter();
        using var selection = Frozen(segmenter);
        Assert.True(await selection.SelectAsync([new(0, new(5, 5))]));

        segmenter.Failure = new InvalidDataException("model failed");
        Assert.False(await selection.SelectAsync([new(0, new(20, 10, ObjectSelectionOperation.Add))]));
        Assert.Equal((ObjectSelectionStatus.Failed, "model failed"), (selection.Status, selection.Error));

        segmenter.Failure = null;
        segmenter.Identity = -1;
        Assert.False(await selection.SelectAsync([new(0, new(20, 10, ObjectSelectionOperation.Add))]));
        Assert.Equal(ObjectSelectionStatus.Failed, selection.Status);
        Assert.False(Mask(selection).Includes(20, 10));
        Assert.Equal(1, selection.UndoCount);

        await Assert.ThrowsAsync<ArgumentException>(() => selection.SelectAsync([new(1, new(1, 1))]));
        await Assert.ThrowsAsync<ArgumentException>(() => selection.SelectAsync([new(0, new(32, 1))]));
    }

    [Fact]
    public async Task ANewerEditCancelsTheOneStillRunning()
    {
        var segmenter = new SquareSegmenter { Gate = new() };
        using var selection = Frozen(segmenter);
        var first = selection.SelectAsync([new(0, new(5, 5))]);
        Assert.Equal(ObjectSelectionStatus.Processing, selection.Status);

        segmenter.Gate = null;
        Assert.True(await selection.SelectAsync([new(0, new(20, 10))]));
        Assert.False(await first);
        var mask = Mask(selection);
        Assert.True(mask.Includes(20, 10));
        Assert.False(mask.Includes(5, 5));
        Assert.Equal(1, selection.UndoCount);
    }

    [Fact]
    public void FreezeRefusesPairsWithoutSignalOrOfDifferentSizes()
    {
        using var selection = new FrozenObjectSelection(new SquareSegmenter());
        using var native = Frame();
        using var smaller = Frame(16, 16);
        using var dark = Frame(signal: false);
        Assert.Throws<ArgumentException>(() => selection.Freeze([native], [smaller]));
        Assert.Throws<ArgumentException>(() => selection.Freeze([dark], [dark]));
        Assert.Throws<ArgumentException>(() => selection.Freeze([native, native, native], [native, native, native]));
        Assert.Equal(ObjectSelectionStatus.Live, selection.Status);
    }

    [Fact]
    public async Task InspectRefusesAFolderWithoutThePinnedModel()
    {
        var directory = Directory.CreateTempSubdirectory();
        try
        {
            await Assert.ThrowsAnyAsync<IOException>(() => MobileSamSegmenter.InspectAsync(directory.FullName));
            await File.WriteAllBytesAsync(Path.Combine(directory.FullName, "mobile_sam_image_encoder.onnx"), new byte[1024]);
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => MobileSamSegmenter.InspectAsync(directory.FullName));
            Assert.Contains("Unrecognized MobileSAM export length", error.Message);
        }
        finally { directory.Delete(true); }
    }
}

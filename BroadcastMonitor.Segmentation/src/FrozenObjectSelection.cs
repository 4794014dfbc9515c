/*
 * Keeps an object selection over one or two frozen video frames. Freeze swaps in a new
 * VideoSelectionSession and acquired inference images, and later edits (segmenter prompts, brush
 * strokes, clears, undo) each build new per-slot result and mask arrays, push them into the
 * session with Commit, and only then replace the fields. One Lock guards all state, while
 * segmenter calls and Freeze's preparation of the new session run outside it. Each state change
 * calls Invalidate, which bumps a generation counter and cancels the in-flight selection, so an
 * asynchronous selection publishes only if the generation it captured is still current. Published
 * arrays are never written in place, which lets undo entries hold them by reference.
 */
namespace BroadcastMonitor.Segmentation;

using BroadcastMonitor.Core;

public sealed class FrozenObjectSelection : IDisposable
{
    private readonly IObjectSegmenter model;
    private readonly Lock sync = new();
    private VideoSelectionSession session = new();
    private readonly List<History> undo = [];
    /// <summary>
    /// Inference-image leases for each frozen slot, acquired in Freeze; every slot index is checked
    /// against this array, which is empty while live.
    /// </summary>
    private VideoFrame[] images = [];
    /// <summary>
    /// Per-slot segmentation results, where a null entry means the slot has no selection; like
    /// masks, the array is replaced rather than written.
    /// </summary>
    private ObjectSegmentationResult[] results = [];
    private VideoSampleMask[] masks = [];
    /// <summary>
    /// Linked source for the selection now running, so Invalidate can cancel it.
    /// </summary>
    private CancellationTokenSource? pending;
    /// <summary>
    /// Bumped by Invalidate; an async selection publishes only if the value it captured is
    /// unchanged.
    /// </summary>
    private long generation;
    private bool disposed;
    private ObjectSelectionStatus status;
    private string? error;

    public FrozenObjectSelection(IObjectSegmenter segmenter)
    {
        model = segmenter ?? throw new ArgumentNullException(nameof(segmenter));
    }
    public ObjectSelectionStatus Status { get { lock (sync) return status; } }
    public string? Error { get { lock (sync) return error; } }
    public int UndoCount { get { lock (sync) return undo.Count; } }
    public long UndoBytes { get { lock (sync) return undo.Sum(entry => entry.Bytes); } }

    public void Freeze(
        IReadOnlyList<VideoFrame> nativeFrames,
        IReadOnlyList<VideoFrame> inferenceImages)
    {
        ArgumentNullException.ThrowIfNull(nativeFrames);
        ArgumentNullException.ThrowIfNull(inferenceImages);
        int slots = nativeFrames.Count;
        // Accepts exactly one or two slots, with one inference image per native frame.
        if (slots is < 1 or > 2 || nativeFrames.Count != inferenceImages.Count) throw new ArgumentException("Supply one native/image pair or two pairs.");
        VideoFrame[] acquired = new VideoFrame[nativeFrames.Count];
        var next = new VideoSelectionSession();
        try
        {
            for (int i = 0; i < acquired.Length; i++)
            {
                var raw = nativeFrames[i];
                var image = inferenceImages[i];
                // Each inference image must match its native frame's size so that prompt
                // coordinates in native pixels index both, and the native frame must carry no
                // SourceLut.
                if (raw is null || image is null || !raw.HasSignal || !image.HasSignal || raw.Width != image.Width || raw.Height != image.Height || raw.SourceLut is not null) throw new ArgumentException("Each native/image pair must have signal, matching native coordinates and a pre-LUT native frame.");
                acquired[i] = image.Acquire();
            }
            // Each slot starts with a mask that includes no pixel and a null result, so status
            // reads Frozen.
            var nextMasks = acquired.Select(_ => VideoSampleMask.Create(_.Width, _.Height, static (_, _) => false)).ToArray();
            var nextResults = new ObjectSegmentationResult[acquired.Length];
            // The new session is filled and given blank masks before the lock is taken, so a
            // failure here leaves the current selection untouched; this session is still local, so
            // no other caller can move its generation.
            next.Freeze(nativeFrames.ToArray());
            var snapshots = next.Acquire(out long expectedGeneration);
            try
            {
                var nextSnapshots = snapshots.Select((snapshot, i) => snapshot.WithMask(nextMasks[i])).ToArray();
                try { next.TryCommit(expectedGeneration, nextSnapshots); }
                finally { Release(nextSnapshots); }
            }
            finally { Release(snapshots); }
            VideoSelectionSession oldSession;
            VideoFrame[] oldImages;
            lock (sync)
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                // Cancels a selection still running against the old frames; its result will then
                // fail the generation check.
                Invalidate();
                oldSession = session;
                oldImages = images;
                session = next;
                // Nulling the locals hands ownership to the fields, so the outer finally releases
                // only what was not swapped in, which is everything if anything above threw.
                next = null!;
                images = acquired;
                acquired = null!;
                masks = nextMasks;
                results = nextResults;
                undo.Clear();
                status = ObjectSelectionStatus.Frozen;
                error = null;
            }
            // The old session and images are released after the lock is left.
            Release([oldSession, .. oldImages]);
        }
        finally { Release([next, .. acquired ?? []]); }
    }

    public VideoAnalysisSnapshot[] AcquireSnapshots()
    {
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            return session.Acquire();
        }
    }

    /// <summary>
    /// Runs each edit's prompt on its frozen slot, passing the slot's previous result to the
    /// segmenter; false means the run was cancelled, superseded or failed, with failures reported
    /// through Status and Error.
    /// </summary>
    public Task<bool> SelectAsync(
        IReadOnlyList<ObjectSelectionEdit> edits,
        CancellationToken cancellationToken = default) => SelectAsync(edits, null, cancellationToken);

    /// <summary>
    /// Segments one prompt on a fresh image and merges the outcome into slot 0; returns false with
    /// no change unless exactly one slot is frozen and the image has signal and the same size.
    /// </summary>
    public Task<bool> SelectLiveAsync(VideoFrame image, ObjectSelectionPrompt prompt,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(image);
        return SelectAsync([new(0, prompt)], image, cancellationToken);
    }

    private async Task<bool> SelectAsync(
        IReadOnlyList<ObjectSelectionEdit> edits,
        VideoFrame? liveImage,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(edits);
        var requested = edits.ToArray();
        VideoFrame[] lease;
        ObjectSegmentationResult?[] current;
        VideoSampleMask? previous;
        CancellationTokenSource linked;
        long token;
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Slots must be distinct and in range, the operation a defined value and the prompt
            // inside the frozen image; the uint casts also reject negative values.
            if (images.Length == 0 || requested.Length == 0
                || requested.Select(edit => edit.Slot).Distinct().Count() != requested.Length
                || requested.Any(edit => (uint)edit.Slot >= images.Length
                    || !Enum.IsDefined(edit.Prompt.Operation)
                    || (uint)edit.Prompt.X >= images[edit.Slot].Width
                    || (uint)edit.Prompt.Y >= images[edit.Slot].Height))
                throw new ArgumentException("Supply distinct frozen slots with source-coordinate prompts.", nameof(edits));
            // A mismatched live image returns false instead of throwing.
            if (liveImage is not null && (images.Length != 1 || !liveImage.HasSignal
                || liveImage.Width != images[0].Width || liveImage.Height != images[0].Height)) return false;
            // Invalidate cancels any earlier selection before this run registers its own source as
            // pending, and token records the generation this run must still see at the end.
            Invalidate();
            token = generation;
            linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            pending = linked;
            // Leases keep the images alive while the segmenter runs outside the lock; a live run
            // leases only the live image, at index 0, matching its slot 0 edit.
            lease = liveImage is null
                ? images.Select(image => image.Acquire()).ToArray()
                : [liveImage.Acquire()];
            // Copied so the segmenter sees the results as they were when the run started.
            current = results.ToArray();
            previous = liveImage is null ? null : masks[0];
            status = ObjectSelectionStatus.Processing;
            error = null;
        }
        try
        {
            var nextResults = current.ToArray();
            foreach (var edit in requested)
            {
                var token2 = linked.Token;
                token2.ThrowIfCancellationRequested();
                // Live runs ask the segmenter for a fresh mask with no previous result; the
                // requested operation is applied afterwards against the frozen mask.
                var prompt = liveImage is null ? edit.Prompt
                    : edit.Prompt with { Operation = ObjectSelectionOperation.Replace };
                var raw = await model.SelectAsync(lease[edit.Slot],
                    liveImage is null ? current[edit.Slot] : null, prompt, linked.Token)
                    .ConfigureAwait(false);
                // A result whose identity or size differs from the leased image fails the run
                // through the general catch.
                if (raw is null || raw.ImageIdentity != lease[edit.Slot].Identity
                    || raw.Mask.Width != lease[edit.Slot].Width || raw.Mask.Height != lease[edit.Slot].Height)
                    throw new InvalidOperationException("Segmentation result does not belong to the inference image.");
                if (liveImage is not null)
                {
                    // Add with a previous mask gives their union; Remove gives the previous mask
                    // minus the new one, or raw.Mask minus itself when there is none; Replace, or
                    // Add with no previous mask, keeps raw.Mask.
                    var mask = edit.Prompt.Operation switch
                    {
                        ObjectSelectionOperation.Add when previous is not null => previous.Union(raw.Mask),
                        ObjectSelectionOperation.Remove => (previous ?? raw.Mask).Except(raw.Mask),
                        _ => raw.Mask,
                    };
                    // The rebuilt result records only this prompt; its last argument is true when
                    // the prompt pixel's inclusion agrees with the operation, included for Add and
                    // Replace and excluded for Remove.
                    raw = new ObjectSegmentationResult(raw.ImageIdentity, mask, [edit.Prompt], default,
                        mask.Includes(prompt.X, prompt.Y)
                            == (edit.Prompt.Operation != ObjectSelectionOperation.Remove));
                }
                nextResults[edit.Slot] = raw;
            }
            lock (sync)
            {
                // A newer operation or Dispose has taken over and owns the status, so nothing is
                // written.
                if (disposed || generation != token) return false;
                if (linked.IsCancellationRequested)
                {
                    status = CurrentStatus();
                    error = null;
                    return false;
                }
                // Publish the edit and expected native-frame generation atomically.
                var nextMasks = nextResults.Select((result, i) => result?.Mask ?? masks[i]).ToArray();
                // Commit runs before PushUndo and the field writes, so if the session refuses the
                // change the exception reaches the general catch with history and selection
                // unchanged.
                Commit(nextMasks);
                // PushUndo stores the arrays being replaced, so Undo returns to the state before
                // this edit.
                PushUndo();
                results = nextResults;
                masks = nextMasks;
                status = CurrentStatus();
                error = null;
                return true;
            }
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested)
        {
            // Only cancellation of this run's linked source lands here; any other
            // OperationCanceledException is handled as a failure below.
            lock (sync) if (!disposed && generation == token) { status = CurrentStatus(); error = null; }
            return false;
        }
        catch (Exception exception)
        {
            // Failures from a superseded run are dropped so they cannot overwrite a newer status.
            lock (sync) if (!disposed && generation == token)
            {
                status = ObjectSelectionStatus.Failed;
                error = exception.Message;
            }
            return false;
        }
        finally
        {
            // pending is cleared only when it still points at this run's source, since a newer run
            // may already have replaced it.
            try { Release(lease); }
            finally { lock (sync) { if (ReferenceEquals(pending, linked)) pending = null; linked.Dispose(); } }
        }
    }

    /// <summary>
    /// Writes the given per-slot masks into the session's snapshots and commits them against the
    /// generation read at acquire time; a false TryCommit throws, and both snapshot arrays are
    /// released either way. Every caller holds sync.
    /// </summary>
    private void Commit(VideoSampleMask[] next)
    {
        var snapshots = session.Acquire(out long expectedGeneration);
        try
        {
            var nextSnapshots = snapshots.Select((snapshot, index) => snapshot.WithMask(next[index])).ToArray();
            try
            {
                if (!session.TryCommit(expectedGeneration, nextSnapshots))
                    throw new InvalidOperationException("Frozen session changed during an edit.");
            }
            finally { Release(nextSnapshots); }
        }
        finally { Release(snapshots); }
    }

    /// <summary>
    /// Records the arrays about to be replaced, then drops the oldest entries until at most 16
    /// remain and their total is at most 64 MiB (67,108,864 bytes); an entry over that limit by
    /// itself is dropped too, leaving history empty.
    /// </summary>
    private void PushUndo()
    {
        undo.Add(new(results, masks));
        const long MaxUndoBytes = 64L << 20;
        while (undo.Count > 16 || undo.Sum(entry => entry.Bytes) > MaxUndoBytes) undo.RemoveAt(0);
    }

    /// <summary>
    /// One undo step: the result and mask arrays that were current before an edit, with null
    /// entries counting as zero bytes.
    /// </summary>
    private sealed record History(
        ObjectSegmentationResult[] Results,
        VideoSampleMask[] Masks)
    {
        internal long Bytes => Results.Sum(value => value?.ByteLength ?? 0)
            + Masks.Sum(mask => mask?.ByteLength ?? 0);
    }

    /// <summary>
    /// Restores the latest history entry, with no redo list; Commit runs before the entry is
    /// removed, so a refused commit leaves history and selection intact. A running selection is
    /// cancelled even when history is empty.
    /// </summary>
    public bool Undo()
    {
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            Invalidate();
            if (undo.Count == 0)
            {
                status = CurrentStatus();
                error = null;
                return false;
            }
            var previous = undo[^1];
            Commit(previous.Masks);
            undo.RemoveAt(undo.Count - 1);
            results = previous.Results;
            masks = previous.Masks;
            status = CurrentStatus();
            error = null;
            return true;
        }
    }

    /// <summary>
    /// Paints or erases a round brush along a polyline on one frozen slot, starting from that
    /// slot's current result mask, and publishes the outcome as an undoable edit.
    /// </summary>
    public void PaintStroke(int slot, IReadOnlyList<ObjectSelectionPoint> points,
        int radius, bool erase = false)
    {
        ArgumentNullException.ThrowIfNull(points);
        var copied = points.ToArray();
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if ((uint)slot >= images.Length || radius is < 1 or > 512 || copied.Length is < 1 or > 4096
                || copied.Any(point => (uint)point.X >= images[slot].Width
                    || (uint)point.Y >= images[slot].Height))
                throw new ArgumentException(
                    "Supply a bounded brush path inside one frozen source (radius 1–512, maximum 4096 points).");
            Invalidate();
            int width = images[slot].Width, height = images[slot].Height;
            // checked throws OverflowException instead of allocating a wrapped size.
            var next = new byte[checked(width * height)];
            // The starting mask comes from results, so a slot with no result starts blank.
            var existing = results[slot]?.Mask;
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
                if (existing?.Includes(x, y) == true) next[y * width + x] = 1;
            var last = copied[0];
            foreach (var point in copied)
            {
                // Stamps are spaced at most half a radius apart; with radius 10 from (0,0) to
                // (20,4), the distance 20 over 5 gives 4 steps and centres (0,0), (5,1), (10,2),
                // (15,3), (20,4).
                int steps = Math.Max(1, (int)Math.Ceiling(
                    Math.Max(Math.Abs(point.X - last.X), Math.Abs(point.Y - last.Y))
                    / Math.Max(1.0, radius / 2.0)));
                // Both ends are stamped; for the first point last equals point, so its disc is
                // stamped twice at the same spot.
                for (int step = 0; step <= steps; step++)
                {
                    int cx = (int)Math.Round(last.X + (point.X - last.X) * (step / (double)steps));
                    int cy = (int)Math.Round(last.Y + (point.Y - last.Y) * (step / (double)steps));
                    for (int y = Math.Max(0, cy - radius);
                         y <= Math.Min(height - 1, cy + radius); y++)
                    {
                        // Half-width of the disc on this row; with radius 3 and a row 2 away,
                        // floor(sqrt(5)) is 2, filling cx-2 to cx+2 after clipping.
                        int span = (int)Math.Floor(
                            Math.Sqrt(radius * radius - (y - cy) * (y - cy)));
                        int start = Math.Max(0, cx - span);
                        int end = Math.Min(width - 1, cx + span);
                        next.AsSpan(y * width + start, end - start + 1)
                            .Fill(erase ? (byte)0 : (byte)1);
                    }
                }
                last = point;
            }
            var mask = VideoSampleMask.FromBytes(width, height, next);
            // Keeps only earlier prompts the painted mask still honours: positive prompts whose
            // pixel is still included and Remove prompts whose pixel is still excluded.
            var prompts = (results[slot]?.Prompts ?? [])
                .Where(prompt => mask.Includes(prompt.X, prompt.Y)
                    != (prompt.Operation == ObjectSelectionOperation.Remove)).ToArray();
            // A 256×256 grid of 8 inside the mask and -8 outside, sampled at cell centres in a
            // 1024 space where the longest side spans 1024; for 1920×1080 the image fills
            // 1024×576, so rows from 144 on lie past 576 and get -8.
            var fields = new float[256 * 256];
            double scale = 1024.0 / Math.Max(width, height);
            int promptWidth = Math.Max(1, (int)(width * scale + .5));
            int promptHeight = Math.Max(1, (int)(height * scale + .5));
            for (int y = 0; y < 256; y++) for (int x = 0; x < 256; x++)
            {
                double sourceX = (x + .5) * 4, sourceY = (y + .5) * 4;
                fields[y * 256 + x] = sourceX < promptWidth && sourceY < promptHeight
                    && mask.Includes((int)(sourceX / promptWidth * width),
                        (int)(sourceY / promptHeight * height)) ? 8 : -8;
            }
            // Copies keep arrays already held by undo entries unchanged.
            var nextResults = results.ToArray();
            nextResults[slot] = new ObjectSegmentationResult(
                images[slot].Identity, mask, prompts, fields, true);
            var nextMasks = masks.ToArray();
            nextMasks[slot] = mask;
            Commit(nextMasks);
            PushUndo();
            results = nextResults;
            masks = nextMasks;
            status = CurrentStatus();
            error = null;
        }
    }

    /// <summary>
    /// With no slots given, every frozen slot is cleared.
    /// </summary>
    public void Clear() => Clear([]);
    public void Clear(IReadOnlyList<int> slots)
    {
        ArgumentNullException.ThrowIfNull(slots);
        var copied = slots.ToArray();
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (copied.Distinct().Count() != copied.Length || copied.Any(slot => (uint)slot >= images.Length))
                throw new ArgumentException("Supply distinct frozen slots.", nameof(slots));
            Invalidate();
            // When nothing is frozen there is nothing to commit, and status returns to Live.
            if (images.Length > 0)
            {
                var nextMasks = masks.ToArray();
                var nextResults = results.ToArray();
                foreach (int slot in copied.Length == 0 ? Enumerable.Range(0, images.Length) : copied)
                {
                    // Null entries mean no selection, which CurrentStatus counts as unselected.
                    nextMasks[slot] = null!;
                    nextResults[slot] = null!;
                }
                Commit(nextMasks);
                PushUndo();
                masks = nextMasks;
                results = nextResults;
            }
            status = CurrentStatus();
            error = null;
        }
    }

    /// <summary>
    /// Drops the frozen frames and history and returns to Live with a new, empty session.
    /// </summary>
    public void Resume()
    {
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            Reset();
        }
    }

    /// <summary>
    /// Runs under sync and releases the old session and images inside the lock; a failed release
    /// throws an AggregateException after the fields have been reset.
    /// </summary>
    private void Reset()
    {
        Invalidate();
        var oldSession = session;
        var oldImages = images;
        session = new();
        images = [];
        results = [];
        masks = [];
        undo.Clear();
        status = ObjectSelectionStatus.Live;
        error = null;
        Release([oldSession, .. oldImages]);
    }

    /// <summary>
    /// With two slots, both null gives Frozen, one null and one with no included pixels gives
    /// Empty, and any result with included pixels gives Ready.
    /// </summary>
    private ObjectSelectionStatus CurrentStatus()
    {
        return images.Length == 0 ? ObjectSelectionStatus.Live
            : results.All(result => result is null) ? ObjectSelectionStatus.Frozen
            : results.All(result => result is null || result.Mask.IncludedPixels == 0)
                ? ObjectSelectionStatus.Empty : ObjectSelectionStatus.Ready;
    }

    /// <summary>
    /// Called under sync by every state change, so a selection still running can no longer publish.
    /// </summary>
    private void Invalidate()
    {
        generation++;
        pending?.Cancel();
        pending = null;
    }

    /// <summary>
    /// Disposes every lease even when an earlier one throws, skipping nulls, then reports all
    /// failures together.
    /// </summary>
    private static void Release(IEnumerable<IDisposable?> leases)
    {
        List<Exception>? failures = null;
        foreach (var lease in leases)
        {
            try { lease?.Dispose(); }
            catch (Exception exception) { (failures ??= []).Add(exception); }
        }
        if (failures is not null)
            throw new AggregateException("Frozen selection cleanup failed.", failures);
    }

    /// <summary>
    /// Repeated calls do nothing. disposed is set first so in-flight selections return false
    /// without touching state; Reset swaps in a new empty session, which the finally disposes even
    /// if releasing the old one threw.
    /// </summary>
    public void Dispose()
    {
        lock (sync)
        {
            if (disposed) return;
            disposed = true;
            try { Reset(); }
            finally { session.Dispose(); }
        }
    }
}

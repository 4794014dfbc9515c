/*
 * Combines one VideoFrameHub with per-source state: an analysis region that can crop frames,
 * analysis selections (published snapshots or automatic color results), signal interpretation
 * overrides, and two LUT stages, a camera base LUT followed by a creative LUT. A viewing frame is
 * chosen by AcquireViewingSelection from the selection, the auto selection or the live hub, then
 * passes through ApplySignalOverrides, then through the camera base and creative stages with their
 * own presentation caches. Frames are reference counted: each Acquire returns a reference the
 * caller must dispose, and every cache holds its own reference. A presentation branch shares its
 * parent's hub, audio, transcription and metadata, and follows the parent's overrides and camera
 * base LUT through events, while keeping its own creative LUT, region and selection. Separate
 * locks guard region, ancillary, selection, signal and rendering state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace BroadcastMonitor.Core;

/// <summary>
/// One video source shared by every view: analysis region and selection, derived ancillary
/// metadata, signal interpretation overrides and LUT presentation stages.
/// </summary>
public sealed class SharedFrameSource : IDisposable
{
    /// <summary>
    /// Static, so one lock covers the selection state of every instance; PublishAnalysisSnapshots
    /// and AcquireViewingPair rely on it to change or read two sources' selections as one step.
    /// </summary>
    private static readonly Lock selectionSync = new();
    /// <summary>
    /// After a color result is published, a live-fallback auto selection keeps serving that
    /// exact-frame result for this long even if newer live frames arrive; after it expires, live
    /// video is served unless the latest frame is still the result's source frame.
    /// </summary>
    internal static readonly TimeSpan AutoSelectionColorBudget = TimeSpan.FromMilliseconds(200);
    /// <summary>
    /// Global counter advanced with Interlocked for each auto selection start and each snapshot
    /// publication, so revisions are unique across all sources; a paired publication gives both
    /// frames the same revision.
    /// </summary>
    private static long nextAnalysisRevision;

    /// <summary>
    /// Read without a lock through Volatile; written only while analysisSync is held.
    /// </summary>
    private AnalysisRegion? analysisRegion;
    private readonly Lock analysisSync = new();
    /// <summary>
    /// Slot 0 caches the crop of the frame before LUTs, slot 1 the crop after LUTs, matching the
    /// afterLut argument; each slot holds its own reference.
    /// </summary>
    private readonly AnalysisCache?[] analysisCache = new AnalysisCache?[2];

    /// <summary>
    /// Invoked at most once, lazily, by the Transcription getter; branches pass null and use the
    /// parent's provider instead.
    /// </summary>
    private readonly Func<SharedFrameSource, ISourceTranscriptionProvider>? transcriptionFactory;
    private readonly Lock ancillarySync = new();
    /// <summary>
    /// Live metadata subscriptions that receive each derived sample from PublishDerivedAncillary; a
    /// subscription removes itself from this list when disposed.
    /// </summary>
    private readonly List<VideoMetadataSubscription> metadataReaders = new();
    private ISourceTranscriptionProvider? transcription;
    /// <summary>
    /// Last derived data, merged into every native metadata sample by EnrichMetadata; swapped for
    /// Empty when it carries only empty captions.
    /// </summary>
    private VideoAncillaryData derivedAncillary = VideoAncillaryData.Empty;
    private TimeSpan derivedTimestamp;

    /// <summary>
    /// Published analysis snapshot; selectionOwner is set only when TrySetOwnedAnalysisSnapshot
    /// publishes a non-null snapshot, and cleared by every other publication.
    /// </summary>
    private VideoFrame? selectedFrame;
    private readonly LiveSelectionFrameCache liveSelection = new();
    private object? selectionOwner;
    private object? autoSelectionOwner;
    /// <summary>
    /// Auto selection state: the result frame, its revision, whether live fallback is allowed, when
    /// the result was published, the identity of its source frame, the highest live identity served
    /// so far (the floor), and whether live video is currently being served, used only to trace
    /// transitions.
    /// </summary>
    private VideoFrame? autoSelectedFrame;
    private long autoSelectionRevision;
    private bool autoSelectionAllowsLive;
    private long autoSelectionStartedAt;
    private long autoSelectionSourceIdentity;
    private long autoSelectionLiveFloor;
    private bool autoSelectionServingLive;

    private readonly Lock signalSync = new();
    /// <summary>
    /// Two-entry cache of interpreted frames keyed by source identity; keeping two entries lets
    /// callers alternate between two frames, such as a frozen selection and live video, without
    /// rebuilding each time.
    /// </summary>
    private (long Identity, VideoFrame? Frame) recentSignalFrame;
    private (long Identity, VideoFrame? Frame) otherSignalFrame;
    private InputSignalOverrides signalOverrides = InputSignalOverrides.Auto;

    private readonly VideoFrameHub native;
    private readonly SharedFrameSource? presentationParent;
    private readonly AudioFrameHub ownedAudio = new();
    /// <summary>
    /// 0 while live, 1 once Dispose has run; set once with Interlocked.Exchange and rechecked
    /// inside each lock so nothing is cached after teardown.
    /// </summary>
    private int disposed;

    /// <summary>
    /// Creative LUT and camera base LUT; the camera base stage is always applied first, and the
    /// creative stage runs on its output.
    /// </summary>
    private LutSelection? lutSelection;
    private LutSelection? cameraBaseSelection;
    private readonly Lock renderingSync = new();
    /// <summary>
    /// The creative stage uses rendering and livePicture, the camera base stage the two base
    /// caches; the rendering pair serves paths that include the auto selection, the live pair paths
    /// that do not.
    /// </summary>
    private readonly PresentationCache rendering = new();
    private readonly PresentationCache livePicture = new();
    private readonly PresentationCache baseRendering = new();
    private readonly PresentationCache baseLivePicture = new();

    public SharedFrameSource(VideoFrameHub native,
        Func<SharedFrameSource, ISourceTranscriptionProvider>? transcriptionFactory = null)
    {
        this.transcriptionFactory = transcriptionFactory;
        this.native = native;
    }

    /// <summary>
    /// Branch constructor: shares the parent's hub, copies diagnostics and playback deferral,
    /// subscribes to the parent's override and camera base events, then calls both handlers once so
    /// the branch starts with the parent's current values.
    /// </summary>
    private SharedFrameSource(SharedFrameSource parent) : this(parent.native, null)
    {
        presentationParent = parent;
        Diagnostics = parent.Diagnostics;
        DeferPlaybackStartup = parent.DeferPlaybackStartup;
        parent.SignalOverridesChanged += OnParentSignalOverridesChanged;
        parent.CameraBaseLutChanged += OnParentCameraBaseChanged;
        OnParentSignalOverridesChanged();
        OnParentCameraBaseChanged();
    }

    public AnalysisRegion? AnalysisRegion => Volatile.Read(ref analysisRegion);

    public event Action? AnalysisRegionChanged;

    public void SetAnalysisRegion(AnalysisRegion? region)
    {
        // Validation runs only for a non-null region; null clears the region. The long casts keep
        // X + Width from overflowing int, e.g. X = int.MaxValue with Width = 1 is rejected instead
        // of wrapping negative.
        if (region is not null)
        {
            var bounds = region.Bounds;
            // Enum.IsDefined rejects values cast from out-of-range integers; such values and an
            // ellipse without Highlight mode both throw with the ellipse message.
            if (bounds is not null
                && (!Enum.IsDefined(bounds.Shape) || !Enum.IsDefined(region.DisplayMode)
                    || (bounds.Shape == AnalysisRegionShape.Ellipse
                        && region.DisplayMode != AnalysisRegionDisplayMode.Highlight)))
                throw new ArgumentException("Ellipse selections require Highlight display mode.", nameof(region));
            if (bounds is null || bounds.X < 0 || bounds.Y < 0 || bounds.Width <= 0 || bounds.Height <= 0
                || (long)bounds.X + bounds.Width > region.SourceWidth
                || (long)bounds.Y + bounds.Height > region.SourceHeight)
                throw new ArgumentException("Analysis region must fit the source image.", nameof(region));
        }
        lock (analysisSync)
        {
            // An equal region is ignored, so the analysis cache is kept and no event is raised.
            if (analysisRegion == region)
                return;
            Volatile.Write(ref analysisRegion, region);
            ClearAnalysisCache();
        }
        // Raised outside the lock so handlers may read or set the region again.
        AnalysisRegionChanged?.Invoke();
    }

    /// <summary>Changes how the current region is shown; an ellipse stays a highlight.</summary>
    public void SetAnalysisRegionDisplay(AnalysisRegionDisplayMode mode)
    {
        // Does nothing when there is no region, or when a non-highlight mode is requested for an
        // ellipse.
        if (AnalysisRegion is { } region && (mode == AnalysisRegionDisplayMode.Highlight || region.Bounds.Shape != AnalysisRegionShape.Ellipse))
            SetAnalysisRegion(region with { DisplayMode = mode });
    }

    /// <summary>Changes the shape of the current region; an ellipse is shown as a highlight.</summary>
    public void SetAnalysisRegionShape(AnalysisRegionShape shape)
    {
        // Switching to an ellipse forces Highlight so the check in SetAnalysisRegion passes; other
        // shapes keep the current display mode.
        if (AnalysisRegion is { } region)
            SetAnalysisRegion(region with { Bounds = region.Bounds with { Shape = shape },
                DisplayMode = shape == AnalysisRegionShape.Ellipse ? AnalysisRegionDisplayMode.Highlight : region.DisplayMode });
    }

    /// <summary>Whether a picture with signal is available for viewing.</summary>
    public bool HasVideo { get { using var frame = AcquireForViewing(); return frame?.HasSignal == true; } }

    /// <summary>
    /// Before LUTs the crop comes from the viewing frame (selection plus overrides); after LUTs it
    /// comes from the rendering frame, and the two are cached in separate slots.
    /// </summary>
    public VideoFrame? AcquireForAnalysis(bool afterLut = true)
    {
        using var frame = afterLut ? AcquireForRendering() : AcquireForViewing();
        return frame == null ? null : CropForAnalysis(frame, afterLut);
    }

    public VideoFrame? CropForAnalysis(VideoFrame frame, bool afterLut = true)
    {
        var region = AnalysisRegion;
        if (region is null)
            return frame.Acquire();
        // A region fits when the source size matches the frame; for Crop on packed 4:2:2 formats
        // (Uyvy8, V210), X and Width must also be even because pixel pairs share chroma. OR-ing
        // them tests both low bits at once: X = 4, Width = 7 gives 7, which is odd, so the region
        // does not fit.
        var fits = region.SourceWidth == frame.Width && region.SourceHeight == frame.Height
            && (region.DisplayMode != AnalysisRegionDisplayMode.Crop
                || frame.PixelFormat is not (VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210)
                || ((region.Bounds.X | region.Bounds.Width) & 1) == 0);
        // A region that no longer fits is dropped only if it is still the current one
        // (ReferenceEquals guards against a newer region set meanwhile); the whole frame is
        // returned either way.
        if (!fits)
        {
            var cleared = false;
            lock (analysisSync)
            {
                if (ReferenceEquals(analysisRegion, region))
                {
                    Volatile.Write(ref analysisRegion, null);
                    ClearAnalysisCache();
                    cleared = true;
                }
            }
            if (cleared)
                AnalysisRegionChanged?.Invoke();
            return frame.Acquire();
        }
        // Highlight regions are analyzed over the whole frame; only Crop produces a cropped frame.
        if (region.DisplayMode == AnalysisRegionDisplayMode.Highlight)
            return frame.Acquire();
        AnalysisCache entry;
        lock (analysisSync)
        {
            // Checked under the lock so no entry is stored after Dispose has cleared the cache.
            if (Volatile.Read(ref disposed) != 0)
                return null;
            var slot = afterLut ? 1 : 0;
            var cached = analysisCache[slot];
            // Reused when both the frame identity and the region match; each caller takes its own
            // reference to the entry.
            if (cached != null && cached.Identity == frame.Identity && cached.Region == region)
            {
                entry = cached.Acquire();
            }
            else
            {
                entry = new AnalysisCache(frame, region);
                // The new entry is stored only if the region is still current; the cache takes an
                // extra reference, and the caller's initial reference is released in the finally
                // below, so an entry that was not stored is disposed after one use.
                if (AnalysisRegion == region)
                {
                    cached?.Dispose();
                    analysisCache[slot] = entry.Acquire();
                }
            }
        }
        try
        {
            // The crop is built lazily outside the lock; Lazy's default thread-safe mode makes
            // concurrent callers share one crop.
            return entry.AcquireFrame();
        }
        finally
        {
            entry.Dispose();
        }
    }

    /// <summary>
    /// Callers must hold analysisSync.
    /// </summary>
    private void ClearAnalysisCache()
    {
        for (var i = 0; i < analysisCache.Length; i++)
        {
            analysisCache[i]?.Dispose();
            analysisCache[i] = null;
        }
    }

    private void DisposeAnalysisRegion()
    {
        lock (analysisSync)
            ClearAnalysisCache();
    }

    public ISourceTranscriptionProvider? Transcription
    {
        get
        {
            // A branch returns its parent's provider; the root creates its own on first access and
            // reuses it afterwards, or returns null when no factory was given.
            lock (ancillarySync)
            {
                ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
                if (presentationParent != null)
                    return presentationParent.Transcription;
                return transcription ??= transcriptionFactory?.Invoke(this);
            }
        }
    }

    public VideoMetadataSubscription SubscribeMetadata(bool requestTranscription = false)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        // A branch's subscription belongs to the root, so it sees the root's derived captions and
        // transcription.
        if (presentationParent != null)
            return presentationParent.SubscribeMetadata(requestTranscription);
        VideoMetadataSubscription subscription;
        lock (ancillarySync)
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
            // The removal callback needs the subscription itself, which exists only after
            // construction, so it is captured here and filled in below.
            VideoMetadataSubscription? captured = null;
            subscription = new VideoMetadataSubscription(
                () =>
                {
                    lock (ancillarySync)
                        metadataReaders.Remove(captured!);
                },
                native.SubscribeMetadata(EnrichMetadata),
                null,
                () => Transcription?.Request());
            captured = subscription;
            metadataReaders.Add(subscription);
            // A new subscriber immediately gets the current derived captions, flagged as derived,
            // so it does not wait for the next publication.
            if (derivedAncillary.Captions.Count > 0)
                subscription.Enqueue(new VideoMetadataSample(0, derivedTimestamp, true, derivedAncillary) { IsDerived = true });
        }
        // If turning on transcription fails, the subscription is disposed, which removes it from
        // metadataReaders, and the exception propagates.
        try
        {
            if (requestTranscription)
                subscription.SetTranscriptionRequested(true);
        }
        catch
        {
            subscription.Dispose();
            throw;
        }
        return subscription;
    }

    /// <summary>
    /// Appends derived captions to samples that have signal, keeping the other ancillary parts;
    /// e.g. a sample with 1 caption and derived data with 2 yields 3 captions. Samples without
    /// signal, or when there are no derived captions, pass through unchanged.
    /// </summary>
    private VideoMetadataSample EnrichMetadata(VideoMetadataSample sample)
    {
        var derived = Volatile.Read(ref derivedAncillary);
        if (derived.Captions.Count == 0 || !sample.HasSignal)
            return sample;
        var original = sample.AncillaryData;
        return sample with
        {
            AncillaryData = new VideoAncillaryData(original.Timecodes, original.Tally,
                original.Captions.Concat(derived.Captions), original.Packets, original.SignalMetadata)
        };
    }

    public void PublishDerivedAncillary(VideoAncillaryData data, TimeSpan timestamp)
    {
        lock (ancillarySync)
        {
            if (Volatile.Read(ref disposed) != 0)
                return;
            derivedTimestamp = timestamp;
            // Data carrying only empty-payload captions and nothing else is stored as Empty, so
            // EnrichMetadata and new subscribers stop seeing stale captions; current readers still
            // receive the sample exactly as given.
            var onlyEmptyCaptions = data.Captions.Count > 0
                && data.Captions.All(caption => caption.Payload.IsEmpty)
                && data.Packets.Count == 0 && data.Timecodes.Count == 0 && data.Tally is null;
            Volatile.Write(ref derivedAncillary, onlyEmptyCaptions ? VideoAncillaryData.Empty : data);
            var sample = new VideoMetadataSample(0, timestamp, true, data) { IsDerived = true };
            foreach (var reader in metadataReaders)
                reader.Enqueue(sample);
        }
    }

    private void DisposeAncillary()
    {
        // Readers and the provider are taken out under the lock and disposed after it; since the
        // list is already cleared, each reader's removal callback finds nothing to remove.
        VideoMetadataSubscription[] readers;
        ISourceTranscriptionProvider? provider;
        lock (ancillarySync)
        {
            readers = metadataReaders.ToArray();
            metadataReaders.Clear();
            provider = transcription;
            transcription = null;
        }
        foreach (var reader in readers)
            reader.Dispose();
        provider?.Dispose();
    }

    /// <summary>
    /// Clock for the color budget; init-only so it can be replaced at construction.
    /// </summary>
    internal TimeProvider AutoSelectionClock { get; init; } = TimeProvider.System;

    /// <summary>
    /// Makes owner the current auto selection owner, which makes any earlier owner's publications
    /// return false. Clears the result, resets the live floor and source identity, and takes a
    /// fresh revision. Returns false after Dispose.
    /// </summary>
    public bool BeginAutoSelection(object owner, bool allowLiveFallback = false)
    {
        ArgumentNullException.ThrowIfNull(owner);
        VideoFrame? previous;
        lock (selectionSync)
        {
            if (Volatile.Read(ref disposed) != 0)
                return false;
            previous = autoSelectedFrame;
            autoSelectedFrame = null;
            autoSelectionOwner = owner;
            autoSelectionAllowsLive = allowLiveFallback;
            autoSelectionLiveFloor = autoSelectionSourceIdentity = 0;
            autoSelectionServingLive = false;
            autoSelectionRevision = Interlocked.Increment(ref nextAnalysisRevision);
        }
        previous?.Dispose();
        return true;
    }

    /// <summary>
    /// Returns false after Dispose or for a caller that is not the owner. With live fallback, a
    /// result for a frame older than both the live floor and the last result's source is dropped
    /// but still returns true, e.g. floor 120, last source 100, result for frame 110: dropped.
    /// </summary>
    public bool TryPublishAutoSelection(object owner, VideoFrame? frame, VideoSampleMask mask,
        VideoSampleColors colors, long? startedAt = null)
    {
        ArgumentNullException.ThrowIfNull(owner);
        VideoFrame? previous;
        lock (selectionSync)
        {
            if (Volatile.Read(ref disposed) != 0 || owner != autoSelectionOwner)
                return false;
            if (autoSelectionAllowsLive && frame != null
                && frame.Identity < Math.Max(autoSelectionLiveFloor, autoSelectionSourceIdentity))
                return true;
            // A null frame clears the result but still updates the timestamp and sets the source
            // identity to 0.
            var retained = frame == null
                ? null
                : VideoFrame.RetainForAutoSelection(frame, mask, colors, autoSelectionRevision, false);
            previous = autoSelectedFrame;
            autoSelectedFrame = retained;
            // startedAt lets the caller start the color budget from its own timestamp instead of
            // the time of publication.
            autoSelectionStartedAt = startedAt ?? AutoSelectionClock.GetTimestamp();
            autoSelectionSourceIdentity = frame?.Identity ?? 0;
        }
        previous?.Dispose();
        return true;
    }

    public void EndAutoSelection(object owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        VideoFrame? previous;
        lock (selectionSync)
        {
            // Only the current owner can end the selection; other callers are ignored.
            if (owner != autoSelectionOwner)
                return;
            previous = autoSelectedFrame;
            autoSelectedFrame = null;
            autoSelectionOwner = null;
        }
        previous?.Dispose();
    }

    public bool IsAnalysisSelectionOwnedBy(object owner)
    {
        lock (selectionSync)
            return owner != null && selectionOwner == owner && selectedFrame != null;
    }

    /// <summary>
    /// Single-element arrays let CompleteSelectionPublication dispose whichever frames remain.
    /// Without takeOwnership, the caller must already own the selection, so it can replace or clear
    /// only its own snapshot; with takeOwnership it may replace any selection. A null snapshot
    /// clears the selection and its ownership. freeze sets whether the retained frame is
    /// analysis-frozen.
    /// </summary>
    public bool TrySetOwnedAnalysisSnapshot(object owner, VideoAnalysisSnapshot? snapshot,
        bool takeOwnership = false, bool freeze = true)
    {
        ArgumentNullException.ThrowIfNull(owner);
        var next = new VideoFrame?[1];
        var previous = new VideoFrame?[1];
        var published = false;
        try
        {
            if (snapshot != null)
            {
                using var frame = snapshot.AcquireFrame();
                next[0] = VideoFrame.RetainForAnalysis(frame, snapshot.Mask,
                    Interlocked.Increment(ref nextAnalysisRevision), freeze);
            }
            lock (selectionSync)
            {
                if (Volatile.Read(ref disposed) != 0 || (!takeOwnership && selectionOwner != owner))
                    return false;
                previous[0] = selectedFrame;
                selectedFrame = next[0];
                // Cleared so the finally does not dispose the published frame; the replaced frame
                // in previous is disposed instead.
                next[0] = null;
                selectionOwner = snapshot == null ? null : owner;
                published = true;
            }
            return true;
        }
        finally
        {
            // Runs on every path: it releases leftover frames and, only when published, clears
            // caches and raises AnalysisSelectionChanged.
            CompleteSelectionPublication(next, previous, [this], published);
        }
    }

    public bool HasAnalysisMask
    {
        get
        {
            lock (selectionSync)
                return selectedFrame?.SampleMask != null;
        }
    }

    /// <summary>
    /// A frozen selection supplies its analysis input; otherwise the latest live frame, without
    /// overrides, is returned.
    /// </summary>
    public VideoFrame? AcquireForAutoSelection()
    {
        lock (selectionSync)
        {
            if (Volatile.Read(ref disposed) != 0)
                return null;
            return selectedFrame?.IsAnalysisFrozen == true
                ? selectedFrame.AcquireAnalysisInput()
                : native.AcquireLatest();
        }
    }

    public bool HasAnalysisSnapshot
    {
        get
        {
            lock (selectionSync)
                return selectedFrame != null;
        }
    }

    public bool IsAnalysisPaused
    {
        get
        {
            lock (selectionSync)
                return selectedFrame?.IsAnalysisFrozen ?? false;
        }
    }

    public event Action? AnalysisSelectionChanged;

    public void SetAnalysisSnapshot(VideoAnalysisSnapshot? snapshot) =>
        PublishAnalysisSnapshots([this], [snapshot]);

    /// <summary>
    /// Publishes one or two snapshots under the static lock with a shared revision and clears
    /// ownership on each source. Frames are retained before taking the lock; if any source is
    /// disposed, nothing changes and the retained frames are released in the finally.
    /// </summary>
    public static void PublishAnalysisSnapshots(IReadOnlyList<SharedFrameSource> sources,
        IReadOnlyList<VideoAnalysisSnapshot?> snapshots)
    {
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(snapshots);
        var count = sources.Count;
        if (count < 1 || count > 2 || snapshots.Count != sources.Count
            || sources.Any(source => source == null) || sources.Distinct().Count() != sources.Count)
            throw new ArgumentException("Supply one source or two distinct sources, with matching snapshot slots.");
        var next = new VideoFrame?[sources.Count];
        var previous = new VideoFrame?[sources.Count];
        var revision = Interlocked.Increment(ref nextAnalysisRevision);
        var published = false;
        try
        {
            for (var i = 0; i < next.Length; i++)
            {
                var snapshot = snapshots[i];
                if (snapshot != null)
                {
                    using var frame = snapshot.AcquireFrame();
                    next[i] = VideoFrame.RetainForAnalysis(frame, snapshot.Mask, revision, true);
                }
            }
            lock (selectionSync)
            {
                // All sources are checked before any is changed, so either every selection is
                // swapped or none is.
                foreach (var source in sources)
                    ObjectDisposedException.ThrowIf(Volatile.Read(ref source.disposed) != 0, source);
                for (var i = 0; i < next.Length; i++)
                {
                    previous[i] = sources[i].selectedFrame;
                    sources[i].selectedFrame = next[i];
                    sources[i].selectionOwner = null;
                    next[i] = null;
                }
                published = true;
            }
        }
        finally
        {
            CompleteSelectionPublication(next, previous, sources, published);
        }
    }

    public VideoFrame? AcquireForViewing() => AcquireForViewing(true);

    /// <summary>
    /// includeAutoSelection is false on the live picture path, which then ignores auto results.
    /// </summary>
    private VideoFrame? AcquireForViewing(bool includeAutoSelection)
    {
        var selection = AcquireViewingSelection(includeAutoSelection);
        // With Auto overrides the selection is returned as is; otherwise an interpreted frame is
        // returned and the selection reference is released.
        if (SignalOverrides == InputSignalOverrides.Auto)
            return selection;
        using (selection)
            return ApplySignalOverrides(selection);
    }

    /// <summary>
    /// Precedence: a frozen or masked selection first; with no auto selection (or when it is
    /// excluded), the live frame; an auto selection without live fallback serves its result, which
    /// may be null while waiting; with live fallback, the result within the budget or while the
    /// latest frame is still its source, and live video otherwise.
    /// </summary>
    private VideoFrame? AcquireViewingSelection(bool includeAutoSelection)
    {
        VideoFrame? superseded = null;
        try
        {
            lock (selectionSync)
            {
                if (Volatile.Read(ref disposed) != 0)
                    return null;
                if (selectedFrame is { } selected && (selected.IsAnalysisFrozen || selected.SampleMask != null))
                {
                    if (selected.IsAnalysisFrozen)
                    {
                        // A frozen, unmasked selection and an auto result computed on the same
                        // analysis frame are combined: the selection's frame carries the auto
                        // mask, colors and revision.
                        if (includeAutoSelection && selected.SampleMask == null && autoSelectedFrame != null
                            && autoSelectedFrame.AnalysisFrameIdentity == selected.AnalysisFrameIdentity)
                            return VideoFrame.RetainForAutoSelection(selected, autoSelectedFrame.SampleMask,
                                autoSelectedFrame.SampleColors, autoSelectedFrame.AnalysisRevision, true);
                        return selected.Acquire();
                    }
                    // A masked but unfrozen selection applies its mask to the latest live frame
                    // through the liveSelection cache.
                    using var live = native.AcquireLatest();
                    return liveSelection.Acquire(live, selected);
                }
                if (!includeAutoSelection || autoSelectionOwner == null)
                    return native.AcquireLatest();
                if (!autoSelectionAllowsLive)
                    return autoSelectedFrame?.Acquire();
                if (autoSelectedFrame != null
                    && AutoSelectionClock.GetElapsedTime(autoSelectionStartedAt) < AutoSelectionColorBudget)
                    return AcquireAutoColors();
                var latest = native.AcquireLatest();
                if (latest == null)
                    return null;
                // The latest frame is still the one the colors came from, so the colors are served
                // and the extra live reference is released in the finally, after the lock is left.
                if (autoSelectedFrame != null && latest.Identity == autoSelectionSourceIdentity)
                {
                    superseded = latest;
                    return AcquireAutoColors();
                }
                // The trace is written only when switching to live video, not on every frame.
                if (!autoSelectionServingLive)
                {
                    autoSelectionServingLive = true;
                    SignalPathTrace.Write("auto-select", autoSelectedFrame == null
                        ? "Color-only route waiting for a result; serving live video"
                        : "Color result expired; serving live video");
                }
                // Raising the floor makes TryPublishAutoSelection drop results for older frames,
                // e.g. after serving frame 150, a result for frame 140 is ignored.
                autoSelectionLiveFloor = Math.Max(autoSelectionLiveFloor, latest.Identity);
                return latest;
            }
        }
        finally
        {
            superseded?.Dispose();
        }
    }

    /// <summary>
    /// Called with selectionSync held and autoSelectedFrame non-null; writes a trace when leaving
    /// live video.
    /// </summary>
    private VideoFrame AcquireAutoColors()
    {
        if (autoSelectionServingLive)
        {
            autoSelectionServingLive = false;
            SignalPathTrace.Write("auto-select", "Color-only route resumed exact-frame colors");
        }
        return autoSelectedFrame!.Acquire();
    }

    /// <summary>
    /// Holds the static lock so neither selection can change between the two acquisitions; the
    /// nested acquisitions re-enter it on the same thread. If the second acquisition throws, the
    /// first frame is released.
    /// </summary>
    public static (VideoFrame?, VideoFrame?) AcquireViewingPair(SharedFrameSource first, SharedFrameSource second)
    {
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);
        lock (selectionSync)
        {
            var firstFrame = first.AcquireForViewing();
            try
            {
                return (firstFrame, second.AcquireForViewing());
            }
            catch
            {
                firstFrame?.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// Disposes unpublished next frames and replaced previous frames, then, after a publication,
    /// clears each source's caches and calls each listener separately so one failure does not skip
    /// the rest. Errors are collected and thrown together as one AggregateException at the end.
    /// </summary>
    private static void CompleteSelectionPublication(VideoFrame?[] next, VideoFrame?[] previous,
        IReadOnlyList<SharedFrameSource> sources, bool published)
    {
        List<Exception>? errors = null;

        void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                (errors ??= new List<Exception>()).Add(exception);
            }
        }

        foreach (var frame in next.Concat(previous))
        {
            if (frame != null)
                Run(frame.Dispose);
        }
        if (published)
        {
            foreach (var source in sources)
            {
                Run(source.ClearSelectionCaches);
                if (source.AnalysisSelectionChanged is { } handler)
                {
                    foreach (var listener in handler.GetInvocationList())
                        Run((Action)listener);
                }
            }
        }
        if (errors != null)
            throw new AggregateException("Selection frame cleanup failed.", errors);
    }

    /// <summary>
    /// Nested finally blocks make each cache clear even when an earlier one throws.
    /// </summary>
    private void ClearSelectionCaches()
    {
        try
        {
            liveSelection.Clear();
        }
        finally
        {
            try
            {
                ClearPresentationCaches();
            }
            finally
            {
                lock (analysisSync)
                    ClearAnalysisCache();
            }
        }
    }

    /// <summary>
    /// Selection state is detached under the lock and the frames are disposed after it, each in its
    /// own finally so one failure does not skip the rest.
    /// </summary>
    private void DisposeAnalysisSelection()
    {
        VideoFrame? selected, autoSelected;
        lock (selectionSync)
        {
            selected = selectedFrame;
            selectedFrame = null;
            selectionOwner = null;
            autoSelected = autoSelectedFrame;
            autoSelectedFrame = null;
            autoSelectionOwner = null;
        }
        try
        {
            selected?.Dispose();
        }
        finally
        {
            try
            {
                autoSelected?.Dispose();
            }
            finally
            {
                liveSelection.Clear();
            }
        }
    }

    public InputSignalOverrides SignalOverrides => Volatile.Read(ref signalOverrides);

    public event Action? SignalOverridesChanged;

    /// <summary>
    /// A change drops the interpreted frame cache; branches reach this through their parent's
    /// event. No event is raised after Dispose or when the value is unchanged.
    /// </summary>
    internal void SetSignalOverrides(InputSignalOverrides value)
    {
        lock (signalSync)
        {
            if (Volatile.Read(ref disposed) != 0 || signalOverrides == value)
                return;
            Volatile.Write(ref signalOverrides, value);
            ClearSignalFrames();
        }
        SignalOverridesChanged?.Invoke();
    }

    /// <summary>
    /// Applies the overrides to the latest raw frame, ignoring any selection.
    /// </summary>
    public VideoFrame? AcquireInterpretedInput()
    {
        using var frame = AcquireUnprocessed();
        return ApplySignalOverrides(frame);
    }

    private VideoFrame? ApplySignalOverrides(VideoFrame? frame)
    {
        if (frame == null)
            return null;
        // Frozen frames keep their own interpretation and pass through unchanged; the Auto check
        // is repeated under the lock because the value can change in between.
        if (frame.IsAnalysisFrozen || SignalOverrides == InputSignalOverrides.Auto)
            return frame.Acquire();
        lock (signalSync)
        {
            if (Volatile.Read(ref disposed) != 0)
                return null;
            if (signalOverrides == InputSignalOverrides.Auto)
                return frame.Acquire();
            // A hit on the recent entry is returned; a hit on the other entry swaps the two; a
            // miss builds a new interpreted frame, evicts the other entry and demotes the recent
            // one. E.g. frames A, B, then A again: the second A hits other and becomes recent.
            if (recentSignalFrame.Frame != null && recentSignalFrame.Identity == frame.Identity)
                return recentSignalFrame.Frame.Acquire();
            if (otherSignalFrame.Frame != null && otherSignalFrame.Identity == frame.Identity)
            {
                (recentSignalFrame, otherSignalFrame) = (otherSignalFrame, recentSignalFrame);
            }
            else
            {
                var interpreted = VideoFrame.RetainWithSignalOverrides(frame, signalOverrides);
                otherSignalFrame.Frame?.Dispose();
                otherSignalFrame = recentSignalFrame;
                recentSignalFrame = (frame.Identity, interpreted);
            }
            return recentSignalFrame.Frame!.Acquire();
        }
    }

    /// <summary>
    /// Callers must hold signalSync.
    /// </summary>
    private void ClearSignalFrames()
    {
        recentSignalFrame.Frame?.Dispose();
        otherSignalFrame.Frame?.Dispose();
        otherSignalFrame = default;
        recentSignalFrame = default;
    }

    /// <summary>
    /// Branches use their parent's audio; their own hub goes unused but is still disposed.
    /// </summary>
    public AudioFrameHub Audio => presentationParent?.Audio ?? ownedAudio;

    public ReceptionDiagnostics? Diagnostics { get; internal set; }

    internal Func<IDisposable>? DeferPlaybackStartup { get; set; }

    internal Func<bool>? ReadDecodeHeadroom { get; set; }

    /// <summary>
    /// A branch asks its parent; the root calls its delegate; false when neither is set.
    /// IsBuffering follows the same path.
    /// </summary>
    internal bool NeedsDecodeHeadroom =>
        presentationParent?.NeedsDecodeHeadroom ?? ReadDecodeHeadroom?.Invoke() ?? false;

    internal Func<bool>? ReadBuffering { get; set; }

    public bool IsBuffering =>
        presentationParent?.IsBuffering ?? ReadBuffering?.Invoke() ?? false;

    public SharedFrameSource CreatePresentationBranch()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        return new SharedFrameSource(this);
    }

    private void OnParentSignalOverridesChanged() =>
        SetSignalOverrides(presentationParent!.SignalOverrides);

    /// <summary>
    /// Reads the parent's private field directly because this is the same class.
    /// </summary>
    private void OnParentCameraBaseChanged() =>
        SetCameraBaseSelection(Volatile.Read(ref presentationParent!.cameraBaseSelection));

    private void ClearPresentationCaches()
    {
        lock (renderingSync)
        {
            rendering.Clear();
            livePicture.Clear();
            baseRendering.Clear();
            baseLivePicture.Clear();
        }
    }

    public CubeLut? Lut => Volatile.Read(ref lutSelection)?.Lut;

    internal Func<VideoFrame, CubeLut, VideoFrame>? LutProcessor => Volatile.Read(ref lutSelection)?.Process;

    internal bool DefersCreativeLutPixels => Volatile.Read(ref lutSelection)?.DeferPixels ?? false;

    internal bool DefersCameraBaseLutPixels => Volatile.Read(ref cameraBaseSelection)?.DeferPixels ?? false;

    internal Func<VideoFrame, CubeLut, VideoFrame>? CameraBaseLutProcessor =>
        Volatile.Read(ref cameraBaseSelection)?.Process;

    /// <summary>
    /// True only when at least one LUT is set and every LUT that is set defers its pixels.
    /// </summary>
    public bool DefersLutPixels =>
        HasPresentationLut
        && (Lut == null || DefersCreativeLutPixels)
        && (CameraBaseLut is null || DefersCameraBaseLutPixels);

    public bool HasPresentationLut => Lut != null || CameraBaseLut is not null;

    public CameraBaseLutSettings? CameraBaseLut => Volatile.Read(ref cameraBaseSelection)?.CameraBase;

    public event Action? LutChanged;
    public event Action? CameraBaseLutChanged;

    public void SetCameraBaseLut(CameraBaseLutSettings? settings,
        Func<VideoFrame, CubeLut, VideoFrame> process, bool deferPixels = false)
    {
        if (settings is not null)
        {
            // Settings of null clear the camera base LUT; otherwise both the LUT and the processor
            // are required.
            ArgumentNullException.ThrowIfNull(settings.Lut, "settings.Lut");
            ArgumentNullException.ThrowIfNull(process);
        }
        SetCameraBaseSelection(settings is null
            ? null
            : new LutSelection(settings.Lut, process, deferPixels, settings));
    }

    /// <summary>
    /// A new or cleared selection clears all four presentation caches and raises both events,
    /// because the combined output of both stages changes; branches pick up the change through
    /// CameraBaseLutChanged.
    /// </summary>
    private void SetCameraBaseSelection(LutSelection? selection)
    {
        lock (renderingSync)
        {
            if (Volatile.Read(ref disposed) != 0 || cameraBaseSelection == selection)
                return;
            Volatile.Write(ref cameraBaseSelection, selection);
            ClearPresentationCaches();
        }
        CameraBaseLutChanged?.Invoke();
        LutChanged?.Invoke();
    }

    /// <summary>
    /// Unchanged when the LUT is the same instance and, for a non-null LUT, the processor and defer
    /// flag are also the same. Only the creative caches are cleared, since the camera base stage
    /// does not depend on this LUT.
    /// </summary>
    public void SetLut(CubeLut? lut, Func<VideoFrame, CubeLut, VideoFrame> process, bool deferPixels = false)
    {
        if (lut != null)
            ArgumentNullException.ThrowIfNull(process);
        var current = Volatile.Read(ref lutSelection);
        if (ReferenceEquals(current?.Lut, lut)
            && (lut == null || (current!.Process == process && current.DeferPixels == deferPixels)))
            return;
        Volatile.Write(ref lutSelection, lut == null ? null : new LutSelection(lut, process, deferPixels));
        lock (renderingSync)
        {
            rendering.Clear();
            livePicture.Clear();
        }
        LutChanged?.Invoke();
    }

    /// <summary>
    /// Viewing frame through the camera base and then the creative stage, computed through
    /// per-frame resources rather than the presentation caches.
    /// </summary>
    public VideoFrame? AcquireNative()
    {
        using var frame = AcquireForViewing();
        return frame == null ? null : AcquireProcessedStages(frame, Volatile.Read(ref cameraBaseSelection));
    }

    /// <summary>
    /// Without a camera base LUT only the creative LUT is applied, directly to the given frame;
    /// with one, signal overrides are applied first and then both stages run.
    /// </summary>
    public VideoFrame? AcquireProcessed(VideoFrame frame)
    {
        var baseSelection = Volatile.Read(ref cameraBaseSelection);
        if (baseSelection is null)
            return AcquireProcessed(frame, Volatile.Read(ref lutSelection));
        using var interpreted = ApplySignalOverrides(frame);
        return interpreted == null ? null : AcquireProcessedStages(interpreted, baseSelection);
    }

    private VideoFrame AcquireProcessedStages(VideoFrame frame, LutSelection? baseSelection)
    {
        var creative = Volatile.Read(ref lutSelection);
        using var cameraBase = AcquireProcessed(frame, baseSelection);
        return AcquireProcessed(cameraBase, creative);
    }

    /// <summary>
    /// The LUT result is cached on the source frame as a resource keyed by the selection, sized as
    /// pixels times bytes per pixel: 16 for BgraFloat and Gbrp16, 8 for Bgra16, else 6. E.g. 1920 ×
    /// 1080 × 6 = 12,441,600. checked throws OverflowException rather than wrapping.
    /// </summary>
    private static VideoFrame AcquireProcessed(VideoFrame frame, LutSelection? selection)
    {
        if (selection is null)
            return frame.Acquire();
        var pixels = checked((long)frame.Width * frame.Height);
        var format = frame.PixelFormat;
        var bytesPerPixel = format is VideoPixelFormat.BgraFloat or VideoPixelFormat.Gbrp16 ? 16
            : format == VideoPixelFormat.Bgra16 ? 8 : 6;
        using var lease = frame.AcquireResource<VideoFrame>(selection, checked(pixels * bytesPerPixel), source =>
        {
            var processed = selection.Process(source, selection.Lut);
            // Rec709Output relabels the LUT output as Rec.709 SDR, with the code range left
            // Unknown.
            if (selection.CameraBase?.Rec709Output ?? false)
            {
                using var converted = processed;
                processed = VideoFrame.RetainWithSignalOverrides(converted,
                    new InputSignalOverrides(VideoColorSpace.Rec709, VideoTransferFunction.Sdr, VideoCodeRange.Unknown));
            }
            // Frozen, auto-selected or masked frames keep their mask, revision and analysis data
            // after the LUT; plain frames return the processed frame as is.
            if (!source.IsAnalysisFrozen && !source.IsAutoSelected && source.SampleMask == null)
                return processed;
            using (processed)
            {
                var retained = VideoFrame.RetainForAnalysis(processed, source.SampleMask, source.AnalysisRevision, true);
                retained.CopyAnalysisFrom(source);
                return retained;
            }
        });
        return lease.Value.Acquire();
    }

    /// <summary>
    /// Without a deferred creative LUT and without a camera base LUT, pixels are computed eagerly
    /// by AcquireNative; otherwise the presentation caches are used.
    /// </summary>
    public VideoFrame? AcquireForRendering()
    {
        var creative = Volatile.Read(ref lutSelection);
        var baseSelection = Volatile.Read(ref cameraBaseSelection);
        if (creative?.DeferPixels != true && baseSelection is null)
            return AcquireNative();
        return AcquireForPresentation(creative, baseSelection, true);
    }

    public VideoFrame? AcquireForPresentation() =>
        AcquireForPresentation(Volatile.Read(ref lutSelection), Volatile.Read(ref cameraBaseSelection), true);

    /// <summary>
    /// Wraps the frame in deferred LUT frames whose pixels are computed on demand by
    /// AcquireProcessed; overrides are applied first only when a camera base LUT is set.
    /// </summary>
    internal VideoFrame? AcquirePresentationOf(VideoFrame frame)
    {
        var creative = Volatile.Read(ref lutSelection);
        var baseSelection = Volatile.Read(ref cameraBaseSelection);
        if (baseSelection is null)
            return DeferPresentation(frame, creative);
        using var interpreted = ApplySignalOverrides(frame);
        if (interpreted == null)
            return null;
        using var cameraBase = DeferPresentation(interpreted, baseSelection);
        return DeferPresentation(cameraBase, creative);
    }

    /// <summary>
    /// Applies only the camera base stage, cached in baseLivePicture.
    /// </summary>
    internal VideoFrame? AcquireCameraBaseOf(VideoFrame frame)
    {
        var baseSelection = Volatile.Read(ref cameraBaseSelection);
        if (baseSelection is null)
            return frame.Acquire();
        using var interpreted = ApplySignalOverrides(frame);
        return interpreted == null ? null : AcquireLutPresentation(interpreted, baseSelection, baseLivePicture);
    }

    public VideoFrame? AcquireForLivePicture() =>
        AcquireForPresentation(Volatile.Read(ref lutSelection), Volatile.Read(ref cameraBaseSelection), false);

    /// <summary>
    /// Runs both stages in order, picking the caches by includeAutoSelection; null when no viewing
    /// frame is available or the source was disposed meanwhile.
    /// </summary>
    private VideoFrame? AcquireForPresentation(LutSelection? selection, LutSelection? baseSelection,
        bool includeAutoSelection = true)
    {
        using var frame = AcquireForViewing(includeAutoSelection);
        if (frame == null)
            return null;
        using var cameraBase = AcquireLutPresentation(frame, baseSelection,
            includeAutoSelection ? baseRendering : baseLivePicture);
        return cameraBase == null
            ? null
            : AcquireLutPresentation(cameraBase, selection, includeAutoSelection ? rendering : livePicture);
    }

    private static VideoFrame DeferPresentation(VideoFrame frame, LutSelection? selection)
    {
        if (selection is not null)
            return VideoFrame.DeferLut(frame, selection.Lut, () => AcquireProcessed(frame, selection), selection.CameraBase);
        return frame.Acquire();
    }

    /// <summary>
    /// The cached deferred frame is rebuilt when the frame identity or the selection changes, and
    /// the old one is disposed. For a non-deferring selection, reading PixelMemory forces the LUT
    /// to run now, outside the lock; if that throws, the acquired reference is released.
    /// </summary>
    private VideoFrame? AcquireLutPresentation(VideoFrame original, LutSelection? selection, PresentationCache cache)
    {
        if (selection is null)
            return original.Acquire();
        VideoFrame frame;
        lock (renderingSync)
        {
            if (Volatile.Read(ref disposed) != 0)
                return null;
            if (cache.Frame == null || cache.Identity != original.Identity || cache.Selection != selection)
            {
                var deferred = DeferPresentation(original, selection);
                cache.Frame?.Dispose();
                cache.Frame = deferred;
                cache.Identity = original.Identity;
                cache.Selection = selection;
            }
            frame = cache.Frame.Acquire();
        }
        try
        {
            if (!selection.DeferPixels)
                _ = frame.PixelMemory;
            return frame;
        }
        catch
        {
            frame.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Latest raw frame from the root hub; null after Dispose.
    /// </summary>
    public VideoFrame? AcquireUnprocessed()
    {
        if (Volatile.Read(ref disposed) != 0)
            return null;
        if (presentationParent != null)
            return presentationParent.AcquireUnprocessed();
        return native.AcquireLatest();
    }

    public VideoFrameSubscription SubscribeFrames() => native.SubscribeFrames();

    /// <summary>
    /// Frame after both LUT stages, converted to the requested pixel format.
    /// </summary>
    public VideoFrame? Acquire(VideoPixelFormat format)
    {
        using var frame = AcquireNative();
        return frame == null ? null : VideoFrameConverter.Convert(frame, format);
    }

    /// <summary>
    /// Runs once. Unsubscribes from the parent first so parent changes stop arriving, then releases
    /// ancillary state and audio, and clears region, selection, presentation and signal caches in
    /// nested finally blocks so each step runs even if an earlier one throws.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0)
            return;
        if (presentationParent != null)
        {
            presentationParent.SignalOverridesChanged -= OnParentSignalOverridesChanged;
            presentationParent.CameraBaseLutChanged -= OnParentCameraBaseChanged;
        }
        DisposeAncillary();
        ownedAudio.Dispose();
        try
        {
            DisposeAnalysisRegion();
        }
        finally
        {
            try
            {
                DisposeAnalysisSelection();
            }
            finally
            {
                try
                {
                    ClearPresentationCaches();
                }
                finally
                {
                    lock (signalSync)
                        ClearSignalFrames();
                }
            }
        }
    }

    /// <summary>
    /// Reference-counted crop entry starting at one reference. It holds its own source reference
    /// and builds the crop lazily; the final Dispose releases the crop if it was built, then the
    /// source.
    /// </summary>
    private sealed class AnalysisCache : IDisposable
    {
        private readonly VideoFrame source;
        private readonly Lazy<VideoFrame> cropped;
        private int references = 1;

        internal AnalysisCache(VideoFrame source, AnalysisRegion region)
        {
            this.source = source.Acquire();
            Region = region;
            cropped = new Lazy<VideoFrame>(() => VideoCrop.Extract(this.source, region.Bounds));
        }

        internal long Identity => source.Identity;

        internal AnalysisRegion Region { get; }

        internal AnalysisCache Acquire()
        {
            Interlocked.Increment(ref references);
            return this;
        }

        internal VideoFrame AcquireFrame() => cropped.Value.Acquire();

        public void Dispose()
        {
            if (Interlocked.Decrement(ref references) != 0)
                return;
            try
            {
                if (cropped.IsValueCreated)
                    cropped.Value.Dispose();
            }
            finally
            {
                source.Dispose();
            }
        }
    }

    /// <summary>
    /// As a record it compares by value, so an equal new selection counts as unchanged in
    /// SetCameraBaseSelection; it also keys the LUT resources and PresentationCache.
    /// </summary>
    private sealed record LutSelection(
        CubeLut Lut,
        Func<VideoFrame, CubeLut, VideoFrame> Process,
        bool DeferPixels,
        CameraBaseLutSettings? CameraBase = null);

    /// <summary>
    /// Clear leaves Identity as it is, but a null Frame forces a rebuild on the next use anyway.
    /// </summary>
    private sealed class PresentationCache
    {
        internal VideoFrame? Frame;
        internal long Identity;
        internal LutSelection? Selection;

        internal void Clear()
        {
            Frame?.Dispose();
            Frame = null;
            Selection = null;
        }
    }
}

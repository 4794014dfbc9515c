/*
 * Holds one reference-counted video frame and its metadata. Its pixels live in one of three
 * places: a pool-rented buffer, a lazily built LUT result, or another frame it keeps alive. Pixels
 * and PixelMemory pick the first of these that applies: the retained frame, then the deferred
 * result, then the buffer. Acquire adds a reference and Dispose removes one. The last Dispose
 * releases cached resources, the deferred result, the unprocessed source and the retained frame,
 * then returns the buffer to its pool. The retain and defer factories build derived frames that
 * point back at their sources and copy the analysis metadata forward.
 */
using System.Buffers;
using System.Runtime.InteropServices;

namespace BroadcastMonitor.Core;

/// <summary>A reference-counted video frame whose pixels are rented from an array pool.</summary>
/// <remarks>Derived resources are cached per frame; byte and count limits are checked before inserting.</remarks>
public sealed class VideoFrame : IDisposable
{
    /// <summary>
    /// Shared counter behind Identity. Pre-incrementing from zero means the first frame gets 1 and
    /// no frame gets 0, so 0 can mean "unset" in AnalysisFrameIdentity.
    /// </summary>
    private static long nextIdentity;
    /// <summary>Resource cache byte budget for each frame.</summary>
    public const long ResourceCacheByteLimit = 128 * 1024 * 1024;
    /// <summary>
    /// Created on first use under resourceSync and cleared by DisposeResources. Each entry's byte
    /// count is added to resourceBytes when the entry is inserted.
    /// </summary>
    private Dictionary<ResourceKey, Entry>? resources;
    /// <summary>
    /// Sum of the reserved byte counts of the entries, checked against ResourceCacheByteLimit
    /// (134,217,728) before each insert. It is decremented only when a failed entry is removed.
    /// </summary>
    private long resourceBytes;
    /// <summary>
    /// When set, this frame has no buffer of its own and reads its pixels from this frame. It takes
    /// precedence over interpretedPixels.
    /// </summary>
    private VideoFrame? analysisPixels;
    /// <summary>
    /// Set only by RetainWithSignalOverrides: the source whose pixels this frame reinterprets under
    /// different signal metadata.
    /// </summary>
    private VideoFrame? interpretedPixels;
    /// <summary>
    /// Null for frames built around retained or deferred pixels, and after the final Dispose, which
    /// swaps it out atomically.
    /// </summary>
    private byte[]? buffer;
    private readonly ArrayPool<byte> pixelPool;
    private readonly Lock resourceSync = new();
    /// <summary>
    /// Starts at 1 for the creator. Zero marks a frame whose final owner has begun disposal, and
    /// Acquire refuses to go back up from zero.
    /// </summary>
    private int references = 1;
    /// <summary>
    /// Unique per process from the static counter, never 0.
    /// </summary>
    public long Identity { get; } = Interlocked.Increment(ref nextIdentity);
    public FrameResourceLease<T> AcquireResource<T>(object key, long retainedBytes, Func<VideoFrame, T> factory)
        where T : class, IDisposable
        => AcquireResource(key, retainedBytes, factory, out _);
    /// <summary>Single-flight cache contended by workers. First demand inserts only a lazy key and
    /// fixed byte reservation within the per-frame budget; duplicates wait; one factory runs; the
    /// cache releases it on frame disposal. Overflow is uncached. Disposing a lease only releases
    /// this borrower's use.</summary>
    public FrameResourceLease<T> AcquireResource<T>(object key, long retainedBytes, Func<VideoFrame, T> factory, out FrameResourceCacheAccess access) where T : class, IDisposable
    {
        // Assigned first so that every path reports Uncached unless a cache branch below changes
        // it.
        access = FrameResourceCacheAccess.Uncached;
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(factory);
        ArgumentOutOfRangeException.ThrowIfNegative(retainedBytes);
        // Holds this frame alive while a factory that receives it runs. The catch at the end
        // releases this reference on failure; on success it is not released here.
        Acquire();
        try
        {
            // Including typeof(T) keeps one key object requested as two resource types in separate
            // entries, so the cast to T later matches what the factory produced.
            var cacheKey = new ResourceKey(typeof(T), key);
            Entry? entry;
            using (resourceSync.EnterScope())
            {
                resources ??= [];
                // A hit only reports whether the lazy value has already been built. Waiting for it
                // happens outside the lock, when Value is read.
                if (resources.TryGetValue(cacheKey, out entry)) access = entry.Resource.IsValueCreated
                    ? FrameResourceCacheAccess.ExistingReady
                    : FrameResourceCacheAccess.ExistingPending;
                else if (resources.Count < 16
                    && retainedBytes <= ResourceCacheByteLimit - resourceBytes)
                {
                    // Only the reservation and the Lazy are created under the lock. The factory
                    // runs on first Value, and the Lazy's default thread-safe mode lets only one
                    // caller run it while the others wait.
                    entry = new(retainedBytes, new(() => factory(this)
                        ?? throw new InvalidOperationException("Resource factory returned null.")));
                    // The cap of 16 entries and the byte check both have to pass. For example,
                    // with 100 MiB reserved, a 40 MiB request exceeds the 28 MiB left and falls
                    // through to the uncached path.
                    resources.Add(cacheKey, entry);
                    resourceBytes += retainedBytes;
                    access = FrameResourceCacheAccess.Created;
                }
            }
            // Overflow path: the factory runs without the lock, and its result is handed to the
            // lease with the flag true, so it is not tracked by the cache.
            if (entry is null) return new(this, factory(this) ?? throw new InvalidOperationException("Resource factory returned null."), true);
            // A Lazy in thread-safe mode keeps a factory's exception. The catch therefore removes
            // this exact entry, if it is still present, and refunds its bytes, so a later call can
            // create the entry again instead of rethrowing the stored failure.
            try { return new(this, (T)entry.Resource.Value, false); }
            catch { using (resourceSync.EnterScope()) if (resources.TryGetValue(cacheKey, out var current) && ReferenceEquals(current, entry)) { resources.Remove(cacheKey); resourceBytes -= entry.Bytes; } throw; }
        }
        catch { Dispose(); throw; }
    }
    /// <summary>Returns a copy converted to the given format.</summary>
    public VideoFrame Acquire(VideoPixelFormat format) => VideoFrameConverter.Convert(this, format);
    /// <summary>
    /// Runs during the final Dispose. Only values that were actually created are disposed, and one
    /// failing resource does not stop the rest; all failures come back together in one
    /// AggregateException.
    /// </summary>
    private void DisposeResources()
    {
        if (resources is null) return;
        List<Exception>? failures = null;
        foreach (var resource in resources.Values)
            try { if (resource.Resource.IsValueCreated) resource.Resource.Value.Dispose(); }
            catch (Exception failure) { (failures ??= []).Add(failure); }
        resources.Clear();
        if (failures is not null) throw new AggregateException("Could not release frame resources.", failures);
    }

    public VideoSampleMask? SampleMask { get; private set; }
    public VideoSampleColors? SampleColors { get; private set; }
    public bool IsAutoSelected { get; private set; }
    public bool IsAnalysisFrozen { get; private set; }
    public long AnalysisFrameIdentity { get; private set; }
    public long AnalysisRevision { get; private set; }
    /// <summary>
    /// Guards access to a kept frame once this frame's count has reached zero.
    /// </summary>
    private VideoFrame BorrowRetainedPixels()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(in references) == 0, this);
        return RetainedPixels!;
    }
    internal void CopyAnalysisFrom(VideoFrame source) => CopyAnalysisFrom(source, source.SampleMask, source.SampleColors);
    /// <summary>
    /// Copies the analysis state (mask, colors, frozen and auto-selected flags, frame identity,
    /// revision) without copying any pixel reference. The mask and colors can be given separately
    /// from the source's.
    /// </summary>
    internal void CopyAnalysisFrom(VideoFrame source, VideoSampleMask? mask, VideoSampleColors? colors = null)
    {
        SampleMask = mask; SampleColors = colors; IsAnalysisFrozen = source.IsAnalysisFrozen;
        IsAutoSelected = source.IsAutoSelected;
        AnalysisFrameIdentity = source.AnalysisFrameIdentity; AnalysisRevision = source.AnalysisRevision;
    }
    /// <summary>Follows retained and unprocessed sources back to the original analysis input.</summary>
    public VideoFrame AcquireAnalysisInput()
    {
        // Walks retained-pixel links first and unprocessed-source links otherwise until neither
        // exists, then takes a reference the caller must dispose.
        var frame = this;
        while ((frame.analysisPixels ?? frame.UnprocessedSource) is { } next)
            frame = next;
        return frame.Acquire();
    }
    internal VideoFrame AcquireDevelopedAnalysisInput()
    {
        var frame = this;
        // Same walk, but it stops at a frame built by a camera base LUT, so the result still has
        // that LUT applied.
        while ((frame.analysisPixels ?? (frame.IsCameraBaseLut ? null : frame.UnprocessedSource)) is { } next)
            frame = next;
        return frame.Acquire();
    }
    internal static VideoFrame RetainForAutoSelection(
        VideoFrame source, VideoSampleMask mask, VideoSampleColors? colors, long revision, bool frozen = false)
    {
        // Sums are taken in long so large offsets cannot wrap. For example, Left 100 with a
        // 1920-wide image and SourceWidth 1920 gives 2020, which is greater than 1920 and throws.
        if (colors is not null && (long)colors.Left + source.Width > colors.SourceWidth || colors is not null && (long)colors.Top + source.Height > colors.SourceHeight)
            throw new ArgumentException("Sample color coordinates must cover the retained image.", nameof(colors));
        var frame = RetainForAnalysis(source, mask, revision, frozen);
        // Unlike RetainForAnalysis, this defaults to not frozen, and it marks the frame as
        // auto-selected with its sample colors.
        frame.IsAutoSelected = true; frame.SampleColors = colors; return frame;
    }
    internal static VideoFrame RetainForAnalysis(VideoFrame source, VideoSampleMask? mask, long revision, bool frozen = true)
    {
        if (mask is not null && (mask.Width != source.Width || mask.Height != source.Height)) throw new ArgumentException("Mask must match the retained image.", nameof(mask));
        var sourceIdentity = source;
        // Walks back through unprocessed sources until one already carries an analysis identity,
        // so derived frames keep the identity of their original analysis frame. If none does, the
        // last frame's own Identity is used.
        while (sourceIdentity.AnalysisFrameIdentity == 0 && sourceIdentity.UnprocessedSource is { } preserved)
            sourceIdentity = preserved;
        var identity = sourceIdentity.AnalysisFrameIdentity is 0 ? sourceIdentity.Identity : sourceIdentity.AnalysisFrameIdentity;
        // Collapses chains of retained frames so the new frame points straight at the frame that
        // actually holds the pixels. Metadata below is copied from that frame.
        while (source.analysisPixels is { } shared)
            source = shared;
        // No buffer is rented. The new frame holds references to the pixel frame and its
        // unprocessed source, and its final Dispose releases them.
        return new(null, source.Length, source.Width, source.Height, source.RowBytes, source.PixelFormat, source.Sequence, source.Timestamp,
            source.HasSignal, source.ColorSpace, source.TransferFunction, source.PixelAspectRatio, source.AncillaryData, source.FramesPerSecond)
        { analysisPixels = source.Acquire(), SampleMask = mask, IsAnalysisFrozen = frozen,
            AnalysisFrameIdentity = identity, AnalysisRevision = revision, UnprocessedSource = source.UnprocessedSource?.Acquire(), SourceLut = source.SourceLut,
            IsCameraBaseLut = source.IsCameraBaseLut, AlphaMode = source.AlphaMode, PlaybackRestartVersion = source.PlaybackRestartVersion,
            SynchronizationTimestamp = source.SynchronizationTimestamp, CodeRange = source.CodeRange, CodeRangeIsOverride = source.CodeRangeIsOverride };
    }
    public bool CodeRangeIsOverride { get; private set; }
    /// <summary>
    /// A default (zero) enum value in the overrides means "keep the source's value".
    /// CodeRangeIsOverride stays true once any frame in the chain has overridden the range.
    /// </summary>
    internal static VideoFrame RetainWithSignalOverrides(VideoFrame source, InputSignalOverrides signal)
    {
        var retained = new VideoFrame(null, source.Length, source.Width, source.Height, source.RowBytes, source.PixelFormat,
            source.Sequence, source.Timestamp, source.HasSignal,
            signal.ColorSpace == default ? source.ColorSpace : signal.ColorSpace,
            signal.Transfer == default ? source.TransferFunction : signal.Transfer,
            source.PixelAspectRatio, source.AncillaryData, source.FramesPerSecond)
        { interpretedPixels = source.Acquire(), AlphaMode = source.AlphaMode };
        retained.UnprocessedSource = source.UnprocessedSource?.Acquire();
        retained.SourceLut = source.SourceLut;
        retained.IsCameraBaseLut = source.IsCameraBaseLut;
        retained.PlaybackRestartVersion = source.PlaybackRestartVersion;
        retained.SynchronizationTimestamp = source.SynchronizationTimestamp;
        retained.CodeRange = signal.Range == default ? source.CodeRange : signal.Range;
        retained.CodeRangeIsOverride = signal.Range != default || source.CodeRangeIsOverride;
        retained.CopyAnalysisFrom(source);
        return retained;
    }

    public TimeSpan? SynchronizationTimestamp { get; internal set; }
    /// <summary>
    /// ArrayPool may rent an array longer than requested, so this can exceed Length.
    /// </summary>
    internal int PixelAllocationLength => buffer?.Length ?? 0;
    public int Length { get; }
    public int Width { get; }
    public int Height { get; }
    public int RowBytes { get; }
    public VideoPixelFormat PixelFormat { get; }
    public bool IsRgb => VideoPixelLayoutInfo.IsRgb(PixelFormat);
    public int SampleScale => VideoPixelLayoutInfo.Scale(PixelFormat);
    public VideoAlphaMode AlphaMode { get; private set; }
    public long Sequence { get; }
    public TimeSpan Timestamp { get; }
    public double FramesPerSecond { get; }
    public bool HasSignal { get; }
    public VideoColorSpace ColorSpace { get; }
    public VideoTransferFunction TransferFunction { get; }
    public VideoCodeRange CodeRange { get; private set; }
    public long? PlaybackRestartVersion { get; internal set; }
    public VideoAncillaryData AncillaryData { get; }
    public VideoFrame? UnprocessedSource { get; private set; }
    public CubeLut? SourceLut { get; private set; }
    public bool IsCameraBaseLut { get; private set; }
    public VideoFrame BeforeCreativeLut
    {
        // A camera-base LUT frame is itself the state before the creative LUT. Any other frame
        // points at its unprocessed source, or at itself if it has none.
        get { var reference = IsCameraBaseLut ? this : UnprocessedSource; if (reference is null) return this; return reference; }
    }
    /// <summary>
    /// Steps one link further when the frame before the creative LUT was itself produced by a
    /// camera base LUT.
    /// </summary>
    public VideoFrame BeforeCameraBaseLut { get { var creative = BeforeCreativeLut; return creative is not null && creative.IsCameraBaseLut ? creative.UnprocessedSource ?? creative : BeforeCreativeLut!; } }
    public double PixelAspectRatio { get; }
    /// <summary>
    /// Frames that reference other pixels have no buffer, so every pixel read goes through this
    /// frame.
    /// </summary>
    private VideoFrame? RetainedPixels => analysisPixels ?? interpretedPixels;
    public bool HasDeferredPixels => deferredPixels is not null || RetainedPixels?.HasDeferredPixels is true;
    /// <summary>
    /// True once the deferred LUT result has been built, checked through any retained frame.
    /// </summary>
    internal bool PixelsMaterialized => RetainedPixels is { } retained ? retained.PixelsMaterialized : deferredPixels?.IsValueCreated is true;

    /// <summary>
    /// For example, 1440×1080 with a pixel aspect ratio of 4/3 gives 1.78. A zero or negative
    /// height gives 1.
    /// </summary>
    public double DisplayAspectRatio => Height <= 0 ? 1 : Width * PixelAspectRatio / Height;

    /// <summary>
    /// Bit depth by format, with 8 for every format not listed.
    /// </summary>
    public int BitDepth => PixelFormat switch
    {
        VideoPixelFormat.V210 or VideoPixelFormat.Rgb10 => 10,
        VideoPixelFormat.Rgb12 => 12,
        VideoPixelFormat.Bgra16 or VideoPixelFormat.Gbrp16 => 16,
        VideoPixelFormat.BgraFloat => 32, _ => 8,
    };

    /// <summary>Reads the pixels, materializing deferred pixels when needed.</summary>
    public ReadOnlySpan<byte> Pixels
        => RetainedPixels is null ? deferredPixels is null
            ? (buffer ?? throw new ObjectDisposedException(nameof(VideoFrame))).AsSpan(0, Length) : MaterializePixels().Pixels
            : BorrowRetainedPixels().Pixels;

    /// <summary>
    /// Same three-way choice as Pixels. Buffer views are cut to Length because the rented array can
    /// be longer.
    /// </summary>
    public ReadOnlyMemory<byte> PixelMemory
        => RetainedPixels is null ? deferredPixels is null
            ? (buffer ?? throw new ObjectDisposedException(nameof(VideoFrame))).AsMemory(0, Length) : MaterializePixels().PixelMemory
            : BorrowRetainedPixels().PixelMemory;

    /// <summary>
    /// Checks disposal first. The Lazy then builds the LUT result once, and later reads return the
    /// same frame.
    /// </summary>
    private VideoFrame MaterializePixels()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(in references) == 0, this);
        return deferredPixels!.Value;
    }

    private Lazy<VideoFrame>? deferredPixels;
    /// <summary>
    /// Produces a frame whose pixels come from materialize the first time they are read. The frame
    /// keeps its source as UnprocessedSource and records the LUT.
    /// </summary>
    internal static VideoFrame DeferLut(VideoFrame source, CubeLut lut, Func<VideoFrame> materialize, CameraBaseLutSettings? cameraBase = null)
    {
        // Sixteen-bit planar input becomes float BGRA. Formats the extended reader supports, Rgb12
        // and Bgra8 keep their format. All other formats become Rgb10, as the LUT writes them
        // (LutFrameProcessor.RentResult).
        var format = source.PixelFormat is VideoPixelFormat.Gbrp16 ? VideoPixelFormat.BgraFloat
            : ExtendedRgbReader.Supports(source.PixelFormat) ? source.PixelFormat : source.PixelFormat is VideoPixelFormat.Rgb12 ? VideoPixelFormat.Rgb12
            : source.PixelFormat is VideoPixelFormat.Bgra8 ? VideoPixelFormat.Bgra8 : VideoPixelFormat.Rgb10;
        // Row sizes: 8 bytes per pixel for Bgra16, 16 for BgraFloat, 4 for the rest. Rgb12 packs
        // 36 bits per pixel rounded up to whole bytes; for example, width 1921 gives (69,156 + 7)
        // / 8 = 8,645 bytes.
        var rowBytes = format is VideoPixelFormat.Bgra16 ? checked(source.Width * 8)
            : format is VideoPixelFormat.BgraFloat ? checked(source.Width * 16)
            : format is VideoPixelFormat.Rgb12 ? checked(source.Width * 36 + 7) / 8
            : checked(source.Width * 4);
        // A camera base LUT with Rec709Output relabels the result as Rec.709 SDR, whatever the
        // source's signal.
        var frame = new VideoFrame(null, checked(rowBytes * source.Height), source.Width, source.Height, rowBytes,
            format, source.Sequence, source.Timestamp, source.HasSignal,
            cameraBase?.Rec709Output == true ? VideoColorSpace.Rec709 : source.ColorSpace,
            cameraBase?.Rec709Output == true ? VideoTransferFunction.Sdr : source.TransferFunction,
            source.PixelAspectRatio, source.AncillaryData, source.FramesPerSecond)
        { UnprocessedSource = source.Acquire(), SourceLut = lut, deferredPixels = new(materialize),
            SynchronizationTimestamp = source.SynchronizationTimestamp, AlphaMode = source.AlphaMode,
            PlaybackRestartVersion = source.PlaybackRestartVersion, IsCameraBaseLut = cameraBase is not null };
        // Analysis state follows the frame through the LUT, so later retain calls still find the
        // original analysis identity.
        frame.CopyAnalysisFrom(source);
        return frame;
    }
    /// <summary>
    /// Uses the shared pool. Invalid aspect ratios and frame rates are normalized by the internal
    /// overload.
    /// </summary>
    public static VideoFrame Rent(int length, int width, int height, int rowBytes, VideoPixelFormat format, long sequence = 0, TimeSpan timestamp = default, bool hasSignal = true, VideoColorSpace colorSpace = VideoColorSpace.Unknown, VideoTransferFunction transferFunction = VideoTransferFunction.Unknown, double pixelAspectRatio = 1, VideoAncillaryData? ancillaryData = null, double framesPerSecond = 0, TimeSpan? synchronizationTimestamp = null, VideoAlphaMode alphaMode = VideoAlphaMode.Opaque, VideoCodeRange codeRange = VideoCodeRange.Unknown, bool codeRangeIsOverride = false)
        => Rent(ArrayPool<byte>.Shared, length, width, height, rowBytes, format, sequence, timestamp, hasSignal, colorSpace, transferFunction,
            pixelAspectRatio, ancillaryData, framesPerSecond, synchronizationTimestamp, alphaMode, codeRange, codeRangeIsOverride);
    /// <summary>Wraps pixels the caller hands over; the frame keeps that array and never returns it to a pool.</summary>
    public static VideoFrame FromOwnedPixels(byte[] pixels, int width, int height, int rowBytes, VideoPixelFormat format, long sequence = 0, TimeSpan timestamp = default, bool hasSignal = true, VideoColorSpace colorSpace = VideoColorSpace.Unknown, VideoTransferFunction transferFunction = VideoTransferFunction.Unknown, double pixelAspectRatio = 1, VideoAncillaryData? ancillaryData = null, double framesPerSecond = 0, TimeSpan? synchronizationTimestamp = null, VideoAlphaMode alphaMode = VideoAlphaMode.Opaque, VideoCodeRange codeRange = VideoCodeRange.Unknown)
        => Rent(new OwnedPixels(pixels), pixels.Length, width, height, rowBytes, format, sequence, timestamp, hasSignal, colorSpace, transferFunction,
            pixelAspectRatio, ancillaryData, framesPerSecond, synchronizationTimestamp, alphaMode, codeRange);
    /// <summary>
    /// A pool that hands out one fixed array whatever length is asked and ignores returns. Dispose
    /// therefore gives the array back to no pool.
    /// </summary>
    private sealed class OwnedPixels(byte[] pixels) : ArrayPool<byte>
    {
        public override byte[] Rent(int minimumLength) => pixels;
        public override void Return(byte[] array, bool clearArray = false) { }
    }
    /// <summary>
    /// A non-finite or non-positive pixel aspect ratio becomes 1, and a non-finite or non-positive
    /// frame rate becomes 0.
    /// </summary>
    internal static VideoFrame Rent(ArrayPool<byte> pixelPool, int length, int width, int height, int rowBytes,
        VideoPixelFormat format, long sequence, TimeSpan timestamp, bool hasSignal = true,
        VideoColorSpace colorSpace = VideoColorSpace.Unknown, VideoTransferFunction transferFunction = VideoTransferFunction.Unknown,
        double pixelAspectRatio = 1, VideoAncillaryData? ancillaryData = null, double framesPerSecond = 0, TimeSpan? synchronizationTimestamp = null,
        VideoAlphaMode alphaMode = VideoAlphaMode.Opaque, VideoCodeRange codeRange = VideoCodeRange.Unknown,
        bool codeRangeIsOverride = false)
        => new(pixelPool.Rent(length), length, width, height, rowBytes, format, sequence, timestamp, hasSignal, colorSpace, transferFunction,
            double.IsFinite(pixelAspectRatio) && pixelAspectRatio > 0 ? pixelAspectRatio : 1,
            ancillaryData ?? VideoAncillaryData.Empty,
            double.IsFinite(framesPerSecond) && framesPerSecond > 0 ? framesPerSecond : 0, pixelPool)
        { SynchronizationTimestamp = synchronizationTimestamp, AlphaMode = alphaMode, CodeRange = codeRange, CodeRangeIsOverride = codeRangeIsOverride };
    private VideoFrame(byte[]? buffer, int length, int width, int height, int rowBytes, VideoPixelFormat pixelFormat,
        long sequence, TimeSpan timestamp, bool hasSignal, VideoColorSpace colorSpace,
        VideoTransferFunction transferFunction, double pixelAspectRatio, VideoAncillaryData ancillaryData,
        double framesPerSecond, ArrayPool<byte>? pixelPool = null)
    {
        this.buffer = buffer;
        // Dispose returns the buffer to this pool, so a rented array goes back to the pool it came
        // from.
        this.pixelPool = pixelPool ?? ArrayPool<byte>.Shared;
        Length = length; Width = width; Height = height; RowBytes = rowBytes; PixelFormat = pixelFormat;
        Sequence = sequence; Timestamp = timestamp; FramesPerSecond = framesPerSecond; HasSignal = hasSignal;
        ColorSpace = colorSpace; TransferFunction = transferFunction;
        PixelAspectRatio = pixelAspectRatio; AncillaryData = ancillaryData;
    }

    /// <summary>Mutable CPU alias for immediate producer-side initialization.</summary>
    public Span<byte> WritablePixels => (buffer ?? throw new ObjectDisposedException(nameof(VideoFrame))).AsSpan(0, Length);
    /// <summary>
    /// MemoryMarshal.Cast keeps only whole elements, so a 10-byte frame yields 2 uint words and the
    /// trailing bytes are dropped.
    /// </summary>
    public ReadOnlySpan<uint> Words => MemoryMarshal.Cast<byte, uint>(Pixels);
    public ReadOnlySpan<ulong> Words64 => MemoryMarshal.Cast<byte, ulong>(Pixels);
    /// <summary>
    /// Frames built around retained or deferred pixels have no buffer, so these writable views
    /// throw ObjectDisposedException for them.
    /// </summary>
    public Span<uint> WritableWords => MemoryMarshal.Cast<byte, uint>(WritablePixels);
    public Span<ulong> WritableWords64 => MemoryMarshal.Cast<byte, ulong>(WritablePixels);

    public VideoFrame Acquire()
    {
        // Never resurrect a frame after the final owner has begun disposal.
        int current;
        // The compare-exchange loop retries if another thread changed the count in between, and it
        // throws once the count has reached zero.
        do { current = Volatile.Read(in references); ObjectDisposedException.ThrowIf(current == 0, this); }
        while (Interlocked.CompareExchange(ref references, current + 1, current) != current);
        return this;
    }

    internal VideoFrame AcquireConversion(VideoPixelFormat format)
    {
        // Reserves 4 bytes per pixel for the cache; for example, 1920×1080 reserves 8,294,400
        // bytes.
        var bytes = checked((long)Width * Height * 4);
        // The conversion is cached per target format, and concurrent callers share one conversion.
        using var conversion = AcquireResource(format, bytes, frame => VideoFrameConverter.ConvertUncached(frame, format));
        // The caller gets its own reference, which stays valid after the lease is disposed by the
        // using.
        return conversion.Value.Acquire();
    }

    public void Dispose()
    {
        // Only the caller that brings the count to zero goes on to release anything.
        if (Interlocked.Decrement(ref references) != 0) return;
        // Swapping the buffer out first makes buffer-based accessors throw from here on.
        var owned = Interlocked.Exchange(ref buffer, null);
        try { DisposeResources(); }
        finally
        {
            // The nested finally blocks make every later release run even if an earlier one
            // throws, and the pixel buffer returns to its pool last.
            try { if (deferredPixels?.IsValueCreated is true) deferredPixels.Value.Dispose(); }
            finally { try { UnprocessedSource?.Dispose(); } finally { try { RetainedPixels?.Dispose(); } finally { if (owned is not null) pixelPool.Return(owned); } } }
        }
    }

    /// <summary>
    /// Cache key combining the requested resource type with the caller's key object.
    /// </summary>
    private readonly record struct ResourceKey(Type Type, object Key);

    /// <summary>
    /// Reserved byte count and the lazily created resource for one cache slot.
    /// </summary>
    private sealed record Entry(long Bytes, Lazy<IDisposable> Resource);
}

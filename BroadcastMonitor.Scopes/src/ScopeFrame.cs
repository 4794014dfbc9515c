/*
 * Defines shared frozen WPF pens and brushes plus a reference-counted BGRA raster used to pass
 * scope images around. A frame is built either by renting a pooled buffer it can write into or by
 * wrapping memory whose lifetime belongs to another disposable. Acquire and Dispose count holders,
 * and only the final Dispose returns the buffer and releases everything attached. Attached graphs,
 * comparison traces and trace sources each take their own reference when set, so a frame keeps its
 * children alive until it is itself released.
 */
using System.Buffers;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal static class ScopeDrawingResources
{
    /// <summary>
    /// Freezing makes the pen immutable, so one instance can be shared across threads and renders
    /// without change tracking.
    /// </summary>
    internal static System.Windows.Media.Pen FrozenPen(System.Windows.Media.Brush brush, double thickness = 1)
    {
        var pen = new System.Windows.Media.Pen(brush, thickness);
        pen.Freeze();
        return pen;
    }

    internal static System.Windows.Media.Brush FrozenBrush(System.Windows.Media.Color color)
    {
        var brush = new System.Windows.Media.SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    internal static readonly System.Windows.Media.Pen BlackOutline = FrozenPen(System.Windows.Media.Brushes.Black, 3);
    internal static readonly System.Windows.Media.Pen WhiteLine = FrozenPen(System.Windows.Media.Brushes.White, 1);
    internal static readonly System.Windows.Media.Pen YellowLine = FrozenPen(System.Windows.Media.Brushes.Yellow, 1);
    internal static readonly System.Windows.Media.Pen FaceOutline = FrozenPen(System.Windows.Media.Brushes.Black, 2);
    internal static readonly System.Windows.Media.Pen FaceLine = FrozenPen(System.Windows.Media.Brushes.Lime, 1);
    /// <summary>
    /// Alpha 110 of 255 gives a translucent black that darkens the area under it without hiding it.
    /// </summary>
    internal static readonly System.Windows.Media.Brush RegionShade = FrozenBrush(System.Windows.Media.Color.FromArgb(110, 0, 0, 0));
}

public sealed class ScopeFrame : IDisposable
{
    private byte[]? rentedBuffer;
    /// <summary>
    /// Starts at 1 because the creator holds the first reference, so a new frame needs one Dispose
    /// to free it.
    /// </summary>
    private int references = 1;
    private ReadOnlyMemory<byte> pixels;
    private IDisposable? owner;

    private ScopeFrame(
        int width,
        int height,
        ReadOnlyMemory<byte> pixels,
        byte[]? rentedBuffer,
        IDisposable? owner,
        double displayAspectRatio,
        long sourceSequence,
        TimeSpan sourceTimestamp,
        bool hasSignal,
        VideoColorSpace colorSpace,
        VideoTransferFunction transferFunction)
    {
        Width = width;
        Height = height;
        // Four bytes per BGRA pixel, for example 1920 wide gives 7680 bytes; checked turns an
        // overflowing width into OverflowException rather than a wrong stride.
        RowBytes = checked(width * 4);
        this.pixels = pixels;
        this.rentedBuffer = rentedBuffer;
        this.owner = owner;
        // A zero, negative, NaN or infinite ratio falls back to square pixels, for example
        // 1920x1080 gives about 1.778.
        DisplayAspectRatio = double.IsFinite(displayAspectRatio) && displayAspectRatio > 0
            ? displayAspectRatio
            : width / (double)height;
        SourceSequence = sourceSequence;
        SourceTimestamp = sourceTimestamp;
        HasSignal = hasSignal;
        ColorSpace = colorSpace;
        TransferFunction = transferFunction;
    }

    public int Width { get; }
    public int Height { get; }
    public int RowBytes { get; }
    public double DisplayAspectRatio { get; }
    public long SourceSequence { get; }
    public TimeSpan SourceTimestamp { get; }
    public bool HasSignal { get; }
    public static VideoPixelFormat PixelFormat => VideoPixelFormat.Bgra8;
    public ScopeAlphaMode AlphaMode { get; private set; }
    internal ScopeColorInspection? InspectionColors { get; set; }
    internal bool PictureSideBySide { get; set; }
    internal void SetAlphaMode(ScopeAlphaMode mode) => AlphaMode = mode;
    public VideoColorSpace ColorSpace { get; }
    public VideoTransferFunction TransferFunction { get; }
    public ReadOnlyMemory<byte> Pixels
    {
        get
        {
            // Reads after the last release throw instead of handing out memory that has already
            // been returned to the pool.
            if (System.Threading.Volatile.Read(in references) <= 0)
            {
                throw new ObjectDisposedException(nameof(ScopeFrame));
            }

            return pixels;
        }
    }

    internal ScopeFrame? FirstGraph { get; private set; }
    internal ScopeFrame? SecondGraph { get; private set; }
    /// <summary>
    /// Recursive, so a frame counts as GPU content if any nested graph has a trace source, however
    /// deep.
    /// </summary>
    internal bool HasGpuContent =>
        TraceSource is not null || FirstGraph?.HasGpuContent == true || SecondGraph?.HasGpuContent == true;
    internal void SetGraphs(ScopeFrame first, ScopeFrame second)
    {
        // Each child gets its own reference, released again in Dispose.
        FirstGraph = first.Acquire();
        SecondGraph = second.Acquire();
    }

    internal VideoFrame? TraceSource { get; private set; }
    internal ScopeFrame? ComparisonTrace { get; private set; }
    internal ComparisonSplit SplitSettings { get; set; }
    internal ComparisonDisplay ComparisonDisplay { get; private set; }
    internal void SetComparisonTrace(ScopeFrame other, ComparisonDisplay display = ComparisonDisplay.GreenMagenta)
    {
        ComparisonTrace = other.Acquire();
        ComparisonDisplay = display;
    }

    internal GpuTraceSettings TraceSettings { get; private set; }
    internal void SetWhiteTrace()
    {
        // Reads, modifies and writes back the whole settings value, then pushes the same change
        // down to every attached child frame.
        var settings = TraceSettings;
        settings.WhiteTrace = true;
        settings.Intensity = 100;
        settings.TraceWidth = 1;
        TraceSettings = settings;
        ComparisonTrace?.SetWhiteTrace();
        FirstGraph?.SetWhiteTrace();
        SecondGraph?.SetWhiteTrace();
    }
    internal void SetTrace(VideoFrame source, GpuTraceSettings settings)
    {
        TraceSource = source.Acquire();
        TraceSettings = settings;
    }

    /// <summary>
    /// Only frames from Rent have a writable array; wrapped frames throw here.
    /// </summary>
    internal byte[] WritableBuffer =>
        rentedBuffer ?? throw new InvalidOperationException("This scope frame does not own a writable raster.");

    internal static ScopeFrame Rent(
        int width,
        int height,
        double displayAspectRatio,
        long sourceSequence,
        TimeSpan sourceTimestamp,
        bool hasSignal,
        VideoColorSpace colorSpace = VideoColorSpace.Rec709,
        VideoTransferFunction transferFunction = VideoTransferFunction.Sdr)
    {
        ValidateDimensions(width, height);
        // For 1920x1080 this is 8,294,400 bytes; the pool may hand back a larger array, so the
        // memory is sliced to exactly this length.
        int bytes = checked(width * height * 4);
        byte[] buffer = ArrayPool<byte>.Shared.Rent(bytes);
        return new ScopeFrame(
            width,
            height,
            buffer.AsMemory(0, bytes),
            buffer,
            owner: null,
            displayAspectRatio,
            sourceSequence,
            sourceTimestamp,
            hasSignal,
            colorSpace,
            transferFunction);
    }

    internal static ScopeFrame Wrap(
        int width,
        int height,
        ReadOnlyMemory<byte> pixels,
        IDisposable owner,
        double displayAspectRatio,
        long sourceSequence,
        TimeSpan sourceTimestamp,
        bool hasSignal,
        VideoColorSpace colorSpace,
        VideoTransferFunction transferFunction)
    {
        ValidateDimensions(width, height);
        int bytes = checked(width * height * 4);
        // Larger memory is accepted and trimmed to the exact raster size; smaller memory is
        // rejected.
        if (pixels.Length < bytes)
        {
            throw new ArgumentException("The raster is too small.", nameof(pixels));
        }

        return new ScopeFrame(
            width,
            height,
            pixels[..bytes],
            null,
            owner,
            displayAspectRatio,
            sourceSequence,
            sourceTimestamp,
            hasSignal,
            colorSpace,
            transferFunction);
    }

    public ScopeFrame Acquire()
    {
        while (true)
        {
            // Compare-and-swap loop: the count only goes up if no other thread changed it in
            // between, and a count of zero means the frame is already released and cannot be
            // revived.
            int current = System.Threading.Volatile.Read(in references);
            if (current == 0)
            {
                throw new ObjectDisposedException(nameof(ScopeFrame));
            }

            if (Interlocked.CompareExchange(ref references, current + 1, current) == current)
            {
                return this;
            }
        }
    }

    public void Dispose()
    {
        // Every holder but the last just drops its count and returns.
        if (Interlocked.Decrement(ref references) != 0)
        {
            return;
        }

        // Exchange takes each owned resource exactly once, so the pooled array is returned a
        // single time.
        byte[]? buffer = Interlocked.Exchange(ref rentedBuffer, null);
        List<Exception>? failures = null;
        var outputOwner = Interlocked.Exchange(ref owner, null);
        pixels = ReadOnlyMemory<byte>.Empty;
        if (buffer is not null)
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
        var source = TraceSource;
        TraceSource = null;
        var comparison = ComparisonTrace;
        ComparisonTrace = null;
        var first = FirstGraph;
        var second = SecondGraph;
        FirstGraph = SecondGraph = null;
        // Each release runs in its own try so one failing child still lets the rest be disposed;
        // all failures are reported together afterwards.
        try
        {
            outputOwner?.Dispose();
        }
        catch (Exception exception)
        {
            (failures ??= []).Add(exception);
        }
        try
        {
            source?.Dispose();
        }
        catch (Exception exception)
        {
            (failures ??= []).Add(exception);
        }
        try
        {
            comparison?.Dispose();
        }
        catch (Exception exception)
        {
            (failures ??= []).Add(exception);
        }
        try
        {
            first?.Dispose();
        }
        catch (Exception exception)
        {
            (failures ??= []).Add(exception);
        }
        try
        {
            second?.Dispose();
        }
        catch (Exception exception)
        {
            (failures ??= []).Add(exception);
        }
        if (failures is not null)
        {
            throw new AggregateException("Scope frame cleanup failed.", failures);
        }
    }

    private static void ValidateDimensions(int width, int height)
    {
        if (width <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }

        if (height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(height));
        }
    }
}

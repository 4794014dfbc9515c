/*
 * Wraps a Media Foundation source reader around a Windows camera. Discover enumerates video
 * capture devices, GetFormats lists a device's native formats, and Configure selects one and sets
 * the reader's type before calling RefreshFormat. Each read registers a pending sample with
 * ReaderCallback before requesting one, then awaits the callback, which hands over an AddRef'd
 * sample pointer. The width, height, rowBytes and layout fields drive the copy paths. Those paths
 * either keep BGRA, UYVY and V210 bytes as they arrive or convert them to BGRA through OpenCV or
 * VideoFrameConverter.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.InteropServices.ComTypes;
using NAudio.MediaFoundation;
using OpenCvSharp;

namespace BroadcastMonitor.CommonInputs;

internal sealed record MediaFoundationCameraDevice(string Name, string SymbolicLink);

internal sealed partial class MediaFoundationCamera :
    ICameraVideoCapture, IDisposable, ICameraFrameCapture
{
    [LibraryImport("mfplat.dll")]
    private static partial int MFCreateAttributes(
        out nint attributes, int initialSize);

    [LibraryImport("mfplat.dll")]
    private static partial int MFCreateMediaType(out nint type);

    [LibraryImport("mf.dll")]
    private static partial int MFEnumDeviceSources(
        nint attributes, out nint entries, out int count);

    [LibraryImport("mf.dll")]
    private static partial int MFCreateDeviceSource(
        nint attributes, out nint source);

    [LibraryImport("mfreadwrite.dll")]
    private static partial int MFCreateSourceReaderFromMediaSource(
        nint source, nint attributes, out nint reader);

    private static readonly Guid SourceType = new("c60ac5fe-252a-478f-a0ef-bc8fa5f7cad3");
    private static readonly Guid VideoCapture = new("8ac3587a-4ae7-42d8-99e0-0a6013eef90f");
    private static readonly Guid FriendlyName = new("60d0e559-52f8-4fa2-bbce-acdb34a8ec01");
    private static readonly Guid SymbolicLink = new("58f0aad8-22bf-4f8a-bb3d-d2c4978c6e2f");
    private static readonly Guid AsyncCallback = new("1e3dbeac-bb43-4c35-b507-cd644464c965");
    private static readonly Guid VideoProcessing = new("0f81da2c-b537-4672-a8b2-a681b1730703");
    private static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    private static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    private static readonly Guid AspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    private static readonly Guid Stride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    private static readonly Guid SourceReaderEx = new("7b981cf0-560e-4116-9875-b099895f23d7");
    private static readonly Guid Rgb32 = new("00000016-0000-0010-8000-00aa00389b71");
    private static readonly Guid Buffer2D = new("7dc9d5f9-9ed9-44ec-9bbf-0600bb589fbb");
    private nint reader;
    private ReaderCallback? callback;
    private int width;
    private int height;
    private int stride;
    private int rowBytes;
    private SampleLayout layout;

    internal CameraCaptureRequest NativeFormat { get; private set; }

    public CameraCaptureRequest Delivered => NativeFormat;

    public double PixelAspectRatio { get; private set; }

    /// <summary>
    /// Returns an empty or partial list instead of throwing when Media Foundation is missing or a
    /// COM call fails, because those exceptions are swallowed and any devices already added are
    /// kept.
    /// </summary>
    internal static IReadOnlyList<MediaFoundationCameraDevice> Discover()
    {
        List<MediaFoundationCameraDevice> devices = [];
        nint attributes = 0;
        nint entries = 0;
        int count = 0;
        try
        {
            MediaFoundationApi.Startup();
            attributes = CreateDeviceAttributes();
            // The attributes restrict enumeration to video capture sources; entries is a CoTaskMem
            // array of count interface pointers, each of which this method must release.
            Check(MFEnumDeviceSources(attributes, out entries, out count));
            for (int index = 0; index < count; index++)
            {
                nint source = Marshal.ReadIntPtr(entries, index * nint.Size);
                string? symbolicLink = GetString(source, SymbolicLink);
                // Devices without a usable symbolic link are skipped, since the link is what
                // GetFormats and the constructor take; a missing friendly name falls back to a
                // fixed label.
                if (!string.IsNullOrWhiteSpace(symbolicLink))
                {
                    devices.Add(new MediaFoundationCameraDevice(
                        GetString(source, FriendlyName) ?? "Windows camera", symbolicLink));
                }
            }
        }
        catch (COMException) { }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
        finally
        {
            // If enumeration failed before filling entries, count is still 0, so no element is
            // read and FreeCoTaskMem receives zero, which it ignores.
            for (int index = 0; index < count; index++)
                Release(Marshal.ReadIntPtr(entries, index * nint.Size));
            Marshal.FreeCoTaskMem(entries);
            Release(attributes);
        }
        return devices;
    }

    /// <summary>
    /// Walks native types by index until TryNativeType reports none left; any of the caught
    /// exceptions ends the walk but keeps what was gathered so far.
    /// </summary>
    internal static IReadOnlyList<CameraCaptureRequest> GetFormats(string link)
    {
        List<CameraCaptureRequest> formats = [];
        try
        {
            using MediaFoundationCamera camera = new(link, false);
            int index = 0;
            while (camera.TryNativeType(index, out nint type))
            {
                try
                {
                    CameraCaptureRequest format = Describe(type);
                    // Types with a zero or negative dimension are dropped, and each type pointer
                    // is released even if Describe throws.
                    if (format.Width > 0 && format.Height > 0) formats.Add(format);
                }
                finally { Release(type); }
                index++;
            }
        }
        catch (COMException) { }
        catch (InvalidOperationException) { }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
        // Duplicate Ids keep the first one seen. Ordering is by pixel count (computed as long so
        // large sizes cannot overflow int), then higher frame rate, then FourCC, so 1920x1080 at
        // 30 precedes 1280x720 at 60.
        return [.. formats
            .DistinctBy(format => format.Id)
            .OrderByDescending(format => (long)format.Width * format.Height)
            .ThenByDescending(format => format.FramesPerSecond)
            .ThenBy(format => format.FourCC)];
    }

    /// <summary>
    /// A request with Width of zero or less keeps whatever native type is current. Otherwise the
    /// advertised type with the same Id is made current, and an InvalidOperationException means the
    /// camera no longer lists it.
    /// </summary>
    public void Configure(CameraCaptureRequest request)
    {
        if (request.Width > 0)
        {
            bool selected = false;
            for (int index = 0; TryNativeType(index, out nint type); index++)
            {
                try
                {
                    if (Describe(type).Id != request.Id) continue;
                    SetNativeType(type);
                    selected = true;
                }
                finally { Release(type); }
                if (selected) break;
            }
            if (!selected) throw new InvalidOperationException(
                "The requested format is no longer advertised.");
        }
        if (!TryNativeType(CurrentNativeType, out nint current))
            throw new InvalidOperationException(
                "The camera did not report its current native format.");
        try
        {
            // A current subtype that Layout understands is passed to SetType only after an
            // explicit selection. An unsupported subtype instead gets a fresh video media type
            // carrying only the RGB32 subtype, which Layout maps to Bgra.
            if (Layout(GetGuid(current, MediaFoundationAttributes.MF_MT_SUBTYPE)) !=
                SampleLayout.Unsupported)
            {
                if (request.Width > 0) SetType(current);
            }
            else
            {
                Check(MFCreateMediaType(out nint sourceType));
                try
                {
                    SetGuid(sourceType, MediaFoundationAttributes.MF_MT_MAJOR_TYPE,
                        MediaTypes.MFMediaType_Video);
                    SetGuid(sourceType, MediaFoundationAttributes.MF_MT_SUBTYPE, Rgb32);
                    SetType(sourceType);
                }
                finally { Release(sourceType); }
            }
        }
        finally { Release(current); }
        RefreshFormat();
    }

    public async Task<bool> ReadAsync(Mat bgra, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // ExpectSample must come before RequestSample: if the callback fired first it would find
        // no fresh pending task, drop or release the sample, and the await would never complete. A
        // sample arriving after cancellation stays in the task until the next ExpectSample or
        // Close releases it.
        Task<Sample> next = callback!.ExpectSample();
        RequestSample();
        using Sample sample = await next.WaitAsync(token).ConfigureAwait(false);
        // Check throws for a failed HRESULT; non-negative results pass through.
        Check(sample.Result);
        // Error or end of stream.
        if ((sample.Flags & 3) != 0)
            throw new InvalidOperationException("The camera stream ended or reported an error.");
        // Native or current media type changed.
        if ((sample.Flags & 0x30) != 0) RefreshFormat();
        // Returns false when the reader delivered no sample pointer, otherwise whatever CopySample
        // reports; the using releases the sample either way.
        return sample.Pointer != 0 && CopySample(sample.Pointer, bgra);
    }

    /// <summary>
    /// Uses the same request-then-await sequence as ReadAsync, but returns a VideoFrame, or null
    /// when no sample pointer arrived.
    /// </summary>
    public async Task<BroadcastMonitor.Core.VideoFrame?> ReadFrameAsync(
        long sequence, long started, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        Task<Sample> next = callback!.ExpectSample();
        RequestSample();
        using Sample sample = await next.WaitAsync(token).ConfigureAwait(false);
        Check(sample.Result);
        // Error or end of stream.
        if ((sample.Flags & 3) != 0)
            throw new InvalidOperationException("The camera stream ended or reported an error.");
        // Native or current media type changed.
        if ((sample.Flags & 0x30) != 0) RefreshFormat();
        if (sample.Pointer == 0) return null;
        // Bgra, Uyvy and V210 keep their bytes in a frame of matching pixel format; Bgr and Yuy2
        // go through CopySample into a temporary Mat and then OpenCvInputSource.CopyFrame.
        switch (layout)
        {
            case SampleLayout.Bgra:
            case SampleLayout.Uyvy:
            case SampleLayout.V210:
                return CopyNativeSample(sample.Pointer, sequence, started);
        }
        using Mat sourceMat = new();
        return CopySample(sample.Pointer, sourceMat) ? OpenCvInputSource.CopyFrame(sourceMat,
            sequence, Stopwatch.GetElapsedTime(started), PixelAspectRatio,
            NativeFormat.FramesPerSecond) : null;
    }

    private unsafe BroadcastMonitor.Core.VideoFrame? CopyNativeRows(
        byte* data, int pitch, long sequence, long started)
    {
        // Pitch may be negative, in which case successive rows are read at lower addresses; only a
        // null buffer or a pitch shorter than one packed row returns null.
        if (data == null || Math.Abs(pitch) < rowBytes) return null;
        BroadcastMonitor.Core.VideoPixelFormat source = layout switch
        {
            SampleLayout.Uyvy => BroadcastMonitor.Core.VideoPixelFormat.Uyvy8,
            SampleLayout.V210 => BroadcastMonitor.Core.VideoPixelFormat.V210,
            _ => BroadcastMonitor.Core.VideoPixelFormat.Bgra8
        };
        // The size is checked, so an oversized frame throws OverflowException instead of renting a
        // short buffer; only the HDYC FourCC is tagged Rec709, and other formats take the default
        // color space.
        var frame = BroadcastMonitor.Core.VideoFrame.Rent(
            checked(rowBytes * height), width, height, rowBytes, source, sequence,
            Stopwatch.GetElapsedTime(started), true,
            NativeFormat.FourCC == VideoWriter.FourCC("HDYC") ?
            BroadcastMonitor.Core.VideoColorSpace.Rec709 : default,
            default, PixelAspectRatio, null, NativeFormat.FramesPerSecond);
        try
        {
            // Timing begins only when the shared collector is enabled; otherwise measurement is
            // its default value.
            BroadcastMonitor.Core.OperationPerformanceCollector.Sample measurement =
                BroadcastMonitor.Core.OperationPerformanceCollector.Shared.IsEnabled
                    ? BroadcastMonitor.Core.OperationPerformanceCollector.Shared.Begin(
                        new BroadcastMonitor.Core.PerformanceWorkload(
                            "Camera native frame copy", "CPU", width, height,
                            source.ToString(), "", 0, 0, 0))
                    : default;
            CopyNativePixels(data, pitch, frame);
            measurement.Complete();
            return frame;
        }
        catch
        {
            // On any failure the rented frame is disposed before rethrowing, so only a successful
            // copy hands it to the caller.
            frame.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Packs frame.Height rows of frame.RowBytes back to back and drops pitch padding. With
    /// RowBytes 3840 and pitch 4096, row 2 is read at offset 8192 and written at 7680. Unlike
    /// CopyNativeRows, this method throws instead of returning null.
    /// </summary>
    internal static unsafe void CopyNativePixels(
        byte* data, int pitch, BroadcastMonitor.Core.VideoFrame frame)
    {
        if (data == null || Math.Abs(pitch) < frame.RowBytes)
            throw new ArgumentException("Camera row pitch is smaller than the pixel payload.");
        for (int row = 0; row < frame.Height; row++)
        {
            var source = new ReadOnlySpan<byte>((data + (nint)pitch * row), frame.RowBytes);
            source.CopyTo(frame.WritablePixels.Slice(row * frame.RowBytes, frame.RowBytes));
        }
    }

    private unsafe bool CopyRows(byte* data, int pitch, Mat bgra)
    {
        // Returns false only for a null buffer or a too-short pitch; every layout path after this
        // returns true.
        if (data == null || Math.Abs(pitch) < rowBytes) return false;
        // UYVY and V210 bytes are packed into a temporary frame and converted to Bgra8, then
        // copied row by row because the Mat's step may exceed width * 4 (5120 bytes for width
        // 1280). Sequence and time are zero because the frame is disposed before returning.
        if (layout is SampleLayout.Uyvy or SampleLayout.V210)
        {
            using var bytes = BroadcastMonitor.Core.VideoFrame.Rent(
                checked(rowBytes * height), width, height, rowBytes,
                layout == SampleLayout.Uyvy
                    ? BroadcastMonitor.Core.VideoPixelFormat.Uyvy8
                    : BroadcastMonitor.Core.VideoPixelFormat.V210,
                0, TimeSpan.Zero, true,
                NativeFormat.FourCC == VideoWriter.FourCC("HDYC") ?
                    BroadcastMonitor.Core.VideoColorSpace.Rec709 : default);
            for (int row = 0; row < height; row++)
            {
                new ReadOnlySpan<byte>(data + (nint)pitch * row, rowBytes).CopyTo(
                    bytes.WritablePixels.Slice(row * rowBytes, rowBytes));
            }
            using var converted = BroadcastMonitor.Core.VideoFrameConverter.Convert(
                bytes, BroadcastMonitor.Core.VideoPixelFormat.Bgra8);
            bgra.Create(height, width, MatType.CV_8UC4);
            int outputRow = width * 4;
            for (int row = 0; row < height; row++)
            {
                converted.Pixels.Slice(row * outputRow, outputRow)
                    .CopyTo(new Span<byte>((void*)(bgra.Data +
                        row * bgra.Step()), outputRow));
            }
            return true;
        }
        if (layout == SampleLayout.Bgra)
        {
            // Create leaves an existing Mat of the same size and type in place, so repeated reads
            // reuse the caller's buffer.
            bgra.Create(height, width, MatType.CV_8UC4);
            CopyRows(data, pitch, bgra, rowBytes, height);
            return true;
        }
        // Bgr uses a three-channel Mat and BGR2BGRA; any other layout reaching here is read as
        // two-channel YUY2.
        MatType type = layout == SampleLayout.Bgr ? MatType.CV_8UC3 : MatType.CV_8UC2;
        using Mat native = new();
        native.Create(height, width, type);
        CopyRows(data, pitch, native, rowBytes, height);
        Cv2.CvtColor(native, bgra, layout == SampleLayout.Bgr ?
            ColorConversionCodes.BGR2BGRA : ColorConversionCodes.YUV2BGRA_YUY2);
        return true;
    }

    /// <summary>
    /// Reads rows at the source pitch and writes at the Mat's own step, so padding on either side
    /// is skipped.
    /// </summary>
    private static unsafe void CopyRows(
        byte* data, int pitch, Mat target, int bytes, int rows)
    {
        for (int row = 0; row < rows; row++)
        {
            new ReadOnlySpan<byte>(data + (nint)pitch * row, bytes)
                .CopyTo(new Span<byte>((void*)(target.Data + row * target.Step()), bytes));
        }
    }

    private enum SampleLayout { Unsupported, Bgra, Bgr, Uyvy, Yuy2, V210 }

    /// <summary>
    /// Keys on FormatCode, the subtype GUID's first field; for the Rgb32 field that is 0x16, which
    /// is 22, selecting Bgra.
    /// </summary>
    private static SampleLayout Layout(Guid subtype) => FormatCode(subtype) switch
    {
        21 or 22 => SampleLayout.Bgra, // RGB32 and its explicit alpha form.
        20 => SampleLayout.Bgr, // RGB24
        0x59565955 or 0x43594448 => SampleLayout.Uyvy, // UYVY and HDYC share UYVY order
        0x32595559 => SampleLayout.Yuy2,
        0x30313276 => SampleLayout.V210,
        _ => SampleLayout.Unsupported
    };

    /// <summary>
    /// Splits the packed FrameSize into its high and low 32-bit halves for the first two fields,
    /// and turns FrameRate into high over low. For example, 30000 over 1001 gives about 29.97. The
    /// raw packed rate is kept alongside.
    /// </summary>
    private static CameraCaptureRequest Describe(nint type)
    {
        ulong size = GetUInt64(type, FrameSize);
        ulong rate = GetUInt64(type, FrameRate);
        Guid subtype = GetGuid(type, MediaFoundationAttributes.MF_MT_SUBTYPE);
        return new CameraCaptureRequest((int)(size >> 32), (int)size, Ratio(rate),
            FormatCode(subtype), false, subtype, rate);
    }

    private static int FormatCode(Guid subtype)
    {
        Span<byte> bytes = stackalloc byte[16];
        // The 16-byte span always fits, so the result is not checked; TryWriteBytes writes the
        // first GUID field little-endian, so the int read back equals that field.
        subtype.TryWriteBytes(bytes);
        return BitConverter.ToInt32(bytes);
    }

    private static double Ratio(ulong packed)
    {
        uint denominator = (uint)packed;
        // A zero denominator yields 0 rather than infinity or NaN.
        return denominator == 0 ? 0 : (double)(packed >> 32) / denominator;
    }

    /// <summary>
    /// The caller owns the returned attributes; if setting the source type fails, they are released
    /// here before rethrowing. The 2 is only an initial capacity.
    /// </summary>
    private static nint CreateDeviceAttributes()
    {
        Check(MFCreateAttributes(out nint attributes, 2));
        try
        {
            SetGuid(attributes, SourceType, VideoCapture);
        }
        catch
        {
            Release(attributes);
            throw;
        }
        return attributes;
    }

    /// <summary>
    /// A COM object's first pointer-sized field is its vtable, so this dereferences twice and
    /// returns the function pointer at slot.
    /// </summary>
    private static unsafe nint Method(nint instance, int slot) =>
        ((nint*)*(nint*)instance)[slot];

    private static void Check(int result) => Marshal.ThrowExceptionForHR(result);

    private static void Release(nint pointer)
    {
        if (pointer != 0) Marshal.Release(pointer);
    }

    private const int VideoStream = unchecked((int)0xfffffffc);
    private const int AllStreams = unchecked((int)0xfffffffe);
    private const int CurrentNativeType = unchecked((int)0xffffffff);
    private const int NoMoreTypes = unchecked((int)0xc00d36b9);

    [GeneratedComClass]
    private sealed partial class ReaderCallback : IMediaFoundationReaderCallback
    {
        /// <summary>
        /// Guards pending and closed, which the reader's callback thread and read callers both
        /// touch; only one sample is handed over at a time.
        /// </summary>
        private readonly Lock sync = new();
        private TaskCompletionSource<Sample>? pending;
        private bool closed;

        internal Task<Sample> ExpectSample()
        {
            lock (sync)
            {
                // A sample that completed but was never consumed, as after a cancelled wait, is
                // released before the task is replaced.
                if (pending?.Task.IsCompletedSuccessfully == true)
                {
                    pending.Task.Result.Dispose();
                }
                // Continuations run asynchronously, so the awaiting read does not resume inside
                // OnReadSample's lock on the callback thread.
                return (pending = new TaskCompletionSource<Sample>(
                    TaskCreationOptions.RunContinuationsAsynchronously)).Task;
            }
        }

        public int OnReadSample(int result, int stream, int flags,
            long timestamp, nint sample)
        {
            lock (sync)
            {
                // Callbacks after Close or before any ExpectSample are dropped; returning 0
                // reports success to the reader.
                if (closed || pending == null)
                {
                    return 0;
                }
                if (sample != 0)
                {
                    // AddRef keeps the sample alive after this call returns; the Sample then owns
                    // that one reference and releases it on Dispose.
                    Marshal.AddRef(sample);
                }
                var published = new Sample(result, flags, sample);
                // If the pending task already holds a result, the new sample is released at once.
                if (!pending.TrySetResult(published)) published.Dispose();
            }
            return 0;
        }

        public int OnFlush(int stream) => 0;

        public int OnEvent(int stream, nint mediaEvent) => 0;

        internal void Close()
        {
            lock (sync)
            {
                // Later callbacks are ignored once closed, and an unconsumed completed sample is
                // released.
                closed = true;
                if (pending?.Task.IsCompletedSuccessfully == true)
                {
                    pending.Task.Result.Dispose();
                }
            }
        }
    }

    private sealed class Sample(int result, int flags, nint pointer) : IDisposable
    {
        private nint owned = pointer;
        internal nint Pointer => owned;
        internal int Result => result;
        internal int Flags => flags;
        /// <summary>
        /// Exchange makes Dispose idempotent: a second call swaps out 0, which Release skips, and
        /// Pointer reads 0 afterwards.
        /// </summary>
        public void Dispose() => Release(Interlocked.Exchange(ref owned, 0));
    }

    /// <summary>
    /// Closes the callback first so samples arriving during teardown are dropped, then zeroes
    /// reader so a repeated Dispose releases nothing.
    /// </summary>
    public void Dispose()
    {
        callback?.Close();
        Release(reader);
        reader = 0;
    }
}

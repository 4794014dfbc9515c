/*
 * Reads back what a scope view currently shows as a frozen WPF bitmap, alongside small accessors
 * that downcast the view and return null for other view types. For a RealtimeScopeView with a GPU
 * output texture, both capture paths copy it into a CPU-readable staging texture, map it, and pack
 * its rows into a 4-byte-per-pixel array for Create. Other views go through ScopeOutputCapture.
 * CaptureAsync polls the map without blocking and builds the bitmap on the thread pool, whereas
 * Capture blocks on the UI thread.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Vortice.Direct3D11;
using Vortice.DXGI;
using MapFlags = Vortice.Direct3D11.MapFlags;
namespace BroadcastMonitor.Scopes;
public static class ScopeSnapshot
{
    public static GpuQueueStatistics? GetGpuQueueStatistics(IScopeView view) => (view as RealtimeScopeView)?.OutputSurface is GpuBitmapPresenter presenter ? presenter.QueueStatistics : null;
    /// <summary>
    /// Clock and diagnostics views supply their own image state; every other view falls back to its
    /// output state.
    /// </summary>
    public static ScopeOutputState? CaptureImageState(IScopeView view) => view switch { ClockView clock => clock.CaptureImageState(), BroadcastMonitor.Scopes.DiagnosticsScopeView diagnostics => diagnostics.CaptureImageState(), _ => view.CaptureOutputState() };
    public static BroadcastMonitor.Core.VideoFrame? AcquirePresentedFrame(IScopeView view) => (view as RealtimeScopeView)?.AcquirePresentedFrame();
    public static (BroadcastMonitor.Core.VideoFrame? Frame, bool ImagePaused) AcquireImageSource(IScopeView view, bool secondary = false)
    {
        // A frozen comparison source wins and is flagged as paused. Without one, the secondary
        // slot yields no frame and the primary gets the presented frame.
        if (view is ComparisonScopeView comparison && comparison.AcquireFrozenImageSource(secondary) is { } frozen) return (frozen, true);
        return (secondary ? null : AcquirePresentedFrame(view), false);
    }

    public static async Task<BitmapSource> CaptureAsync(IScopeView view, System.Threading.CancellationToken cancellationToken = default)
    {
        var dispatcher = view.Element.Dispatcher;
        dispatcher.VerifyAccess();
        cancellationToken.ThrowIfCancellationRequested();
        if (view is RealtimeScopeView realtime &&
            realtime.OutputSurface.TryGetOutputTexture(
                out var device, out var context, out var source))
        {
            var alpha = realtime.OutputSurface.AlphaMode;
            if (view is VideoPreviewView &&
                realtime.OutputSurface is GpuBitmapPresenter retained)
                source = retained.PictureSnapshotTexture ?? source;
            var description = source.Description;
            var reference = realtime.SnapshotReferencePixels(
                (int)description.Width, (int)description.Height);
            // The staging copy keeps size and format but drops binding and misc flags and allows
            // CPU reads, as mapping for read requires.
            description.Usage = ResourceUsage.Staging;
            description.BindFlags = 0;
            description.MiscFlags = 0;
            description.CPUAccessFlags = CpuAccessFlags.Read;
            using var staging = device.CreateTexture2D(ref description);

            int width = 0, height = 0;
            byte[]? pixels = null;
#pragma warning disable CS0618
            using var retainedContext = context.QueryInterface<ID3D11DeviceContext1>();
#pragma warning restore CS0618
            long tSubmit = ScopeUiWork.Start();
            // Flush submits the queued copy to the GPU before polling starts.
            try { context.CopyResource(staging, source); context.Flush(); }
            finally { ScopeUiWork.End("snapshot-submit", tSubmit); }
            width = (int)description.Width;
            height = (int)description.Height;
            do
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Stops with OperationCanceledException rather than queuing work on a dispatcher
                // that is shutting down.
                if (dispatcher.HasShutdownStarted) throw new OperationCanceledException("Snapshot dispatcher shut down.");
                pixels = await dispatcher.InvokeAsync(() =>
                {
                    long t = ScopeUiWork.Start();
                    try
                    {
                        // DoNotWait makes Map return at once instead of blocking the UI thread.
                        // The one result code checked next becomes null, which the loop treats as
                        // not ready.
                        var result = retainedContext.Map(staging, 0, MapMode.Read, MapFlags.DoNotWait, out var mapped);
                        if (result.Code == unchecked((int)0x887A000A)) return null;
                        result.CheckError();
                        try
                        {
                            // checked throws on overflow instead of allocating a wrong size; 1920
                            // x 1080 needs 8,294,400 bytes.
                            var data = new byte[checked(width * height * 4)];
                            // Mapped rows can be padded. At width 1000 a packed row is 4000 bytes,
                            // so a 4096-byte pitch forces a per-row copy that skips 96 padding
                            // bytes.
                            if (mapped.RowPitch == width * 4)
                                System.Runtime.InteropServices.Marshal.Copy(mapped.DataPointer, data, 0, data.Length);
                            else for (int y = 0; y < height; y++)
                                System.Runtime.InteropServices.Marshal.Copy(
                                    mapped.DataPointer + y * (int)mapped.RowPitch, data, y * width * 4, width * 4);
                            return data;
                        }
                        finally { retainedContext.Unmap(staging, 0); }
                    }
                    finally
                    {
                        ScopeUiWork.End("snapshot-map-copy", t);
                    }
                }, System.Windows.Threading.DispatcherPriority.Background, cancellationToken).Task.ConfigureAwait(false);
                // Waits 2 ms between failed polls; cancelling during the wait throws.
                if (pixels is null) await Task.Delay(2, cancellationToken).ConfigureAwait(false);
            } while (pixels is null);
            // Format was left unchanged in the description. R8G8B8A8_UNorm tells Create to swap
            // red and blue.
            return await Task.Run(() => Create(width, height, pixels, reference, alpha, description.Format == Format.R8G8B8A8_UNorm), cancellationToken).ConfigureAwait(false);
        }
        // A null raster gives a null result despite the non-nullable return type.
        using var outputCapture = new ScopeOutputCapture(view);
        using var raster = outputCapture.Capture();
        if (raster is null) return null!;
        int rasterWidth = raster.Width;
        int rasterHeight = raster.Height;
        // Size, pixels and alpha mode are read here so the thread-pool work does not touch the
        // raster.
        byte[] rasterPixels = raster.Pixels.ToArray();
        var rasterAlphaMode = raster.AlphaMode;
        return await Task.Run(() => Create(
            rasterWidth, rasterHeight, rasterPixels,
            null, rasterAlphaMode), cancellationToken).ConfigureAwait(false);
    }

    public static BroadcastMonitor.Core.VideoMetadataSample? GetPresentedMetadata(IScopeView view)
        => (view as RealtimeScopeView)?.PresentedMetadata;

    public static BitmapSource Capture(IScopeView view)
    {
        view.Element.Dispatcher.VerifyAccess();
        if (view is RealtimeScopeView realtime &&
            realtime.OutputSurface.TryGetOutputTexture(
                out var device, out var context, out var source))
        {
            var alpha = realtime.OutputSurface.AlphaMode;
            if (view is VideoPreviewView &&
                realtime.OutputSurface is GpuBitmapPresenter retained)
                source = retained.PictureSnapshotTexture ?? source;
            var description = source.Description;
            var reference = realtime.SnapshotReferencePixels(
                (int)description.Width, (int)description.Height);
            description.Usage = ResourceUsage.Staging;
            description.BindFlags = 0;
            description.MiscFlags = 0;
            description.CPUAccessFlags = CpuAccessFlags.Read;
            using var staging = device.CreateTexture2D(ref description);
            context.CopyResource(staging, source);
            // MapFlags.None makes Map wait for the copy, blocking the calling thread until the
            // pixels are readable.
            var mapped = context.Map(staging, 0, MapMode.Read, MapFlags.None);
            try
            {
                int width = (int)description.Width;
                int height = (int)description.Height;
                var data = new byte[checked(width * height * 4)];
                if (mapped.RowPitch == width * 4)
                    System.Runtime.InteropServices.Marshal.Copy(mapped.DataPointer, data, 0, data.Length);
                else
                    for (int y = 0; y < height; y++)
                        System.Runtime.InteropServices.Marshal.Copy(mapped.DataPointer + y * (int)mapped.RowPitch,
                            data, y * width * 4, width * 4);
                var rgba = description.Format == Format.R8G8B8A8_UNorm;
                return Create(width, height, data, reference, alpha, rgba);
            }
            finally { context.Unmap(staging, 0); }
        }
        using var outputCapture = new ScopeOutputCapture(view);
        using var raster = outputCapture.Capture();
        return raster is null ? null! : Create(raster.Width, raster.Height, raster.Pixels.ToArray(),
            null, raster.AlphaMode);
    }

    /// <summary>
    /// Converts the packed pixels in place to BGRA, blends the optional overlay over them and wraps
    /// the result. The overlay must hold at least as many bytes as pixels.
    /// </summary>
    private static BitmapSource Create(int width, int height, byte[] pixels, byte[]? overlay = null,
        ScopeAlphaMode alphaMode = ScopeAlphaMode.Opaque, bool rgba = false)
    {
        // RGBA input has red and blue swapped, told whether the mode is opaque; BGRA input gets
        // SetOpaqueAlpha only when the mode is Opaque.
        if (rgba) BroadcastMonitor.Core.BgraPixelOperations.SwapRedBlue(pixels, alphaMode == ScopeAlphaMode.Opaque);
        else if (alphaMode == ScopeAlphaMode.Opaque) BroadcastMonitor.Core.BgraPixelOperations.SetOpaqueAlpha(pixels);
        if (overlay is not null)
            for (int i = 0; i < pixels.Length; i += 4)
            {
                // Overlay colour is added unscaled, as for premultiplied colour. Overlay 100 at
                // alpha 128 over base 200 gives 100 + (200*127 + 127)/255 = 100 + 100 = 200,
                // clamped at 255.
                int remaining = 255 - overlay[i + 3];
                for (int channel = 0; channel < 3; channel++)
                    pixels[i + channel] = (byte)Math.Min(
                        255, overlay[i + channel] + (pixels[i + channel] * remaining + 127) / 255);
                // Alpha is blended the same way only for premultiplied output; other modes keep
                // the base alpha.
                if (alphaMode == ScopeAlphaMode.Premultiplied)
                    pixels[i + 3] = (byte)Math.Min(
                        255, overlay[i + 3] + (pixels[i + 3] * remaining + 127) / 255);
            }
        // Uses 96 DPI and a stride of width * 4, with Pbgra32 only when the mode is Premultiplied.
        var bitmap = BitmapSource.Create(
            width, height, 96, 96,
            alphaMode == ScopeAlphaMode.Premultiplied ? System.Windows.Media.PixelFormats.Pbgra32 : System.Windows.Media.PixelFormats.Bgra32,
            null, pixels, width * 4);
        // Freezing lets a bitmap built on a thread-pool thread be used from the UI thread.
        bitmap.Freeze();
        return bitmap;
    }
}

/*
 * Turns a scope view's output into ScopeFrame snapshots on the view's dispatcher thread, choosing
 * the path by view type. Audio scopes rasterise themselves, realtime scopes are read from their
 * GPU output texture, and any other view is rendered through a RenderTargetBitmap. The CPU
 * readback of realtime output is split across calls: one call queues a copy into a staging
 * texture, and a later call maps it with DoNotWait, so the returned frame lags by at least one
 * call. CaptureGpu instead copies into a pool of at most four GPU frames. Caption and reference
 * overlays are rasterised separately and cached until their text, size or layout changes, and
 * ScopeOutputState chains apply actions with the resources they own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BroadcastMonitor.Core;
using Vortice.Direct3D11;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.Scopes;

/// <summary>Presentation-thread snapshot service for monitor capture APIs. It never blocks the GPU.</summary>
public sealed class ScopeOutputCapture : IDisposable
{
    /// <summary>
    /// Map returns this code when DoNotWait finds the queued copy not yet finished.
    /// </summary>
    private const int WasStillDrawing = unchecked((int)0x887A000A);

    private readonly IScopeView scope;
    /// <summary>
    /// CPU-readable copy target, recreated when the device or the texture size changes.
    /// </summary>
    private ID3D11Texture2D staging;
    private ScopeFrame latest;
    /// <summary>
    /// True from the moment a copy is queued into staging until it has been read back.
    /// </summary>
    private bool pending;
    /// <summary>
    /// Revision of the copy queued into staging. -1 means none, so the first call queues a copy
    /// unless the surface itself reports -1.
    /// </summary>
    private long submittedRevision = -1;
    /// <summary>
    /// Recorded when the copy is queued, so the read-back frame is tagged with the mode of the
    /// pixels it holds rather than the current mode.
    /// </summary>
    private ScopeAlphaMode submittedAlphaMode;
    private IntPtr deviceIdentity;
    private RenderTargetBitmap cpuBitmap;
    /// <summary>
    /// Pool of GPU copy slots, grown to at most four. latestGpu is the most recently filled slot
    /// and gpuRevision is its revision.
    /// </summary>
    private readonly List<GpuScopeFrame> gpuFrames = new();
    private GpuScopeFrame latestGpu;
    private long gpuRevision = -1;
    private IntPtr gpuDevice;
    private ScopeFrame overlayFrame;
    /// <summary>
    /// Cache key for overlayFrame: the caption text, its pixel rectangle and the output size.
    /// </summary>
    private (string Caption, Rect Rect, int Width, int Height) overlayState;
    private ScopeFrame referenceOverlayFrame;
    private (int Revision, int Width, int Height, string Caption) referenceOverlayKey;
    /// <summary>
    /// referenceOverlayKey and this layout together decide when referenceOverlayFrame has to be
    /// redrawn.
    /// </summary>
    private (Rect Reference, Rect Caption) referenceOverlayLayout;

    public ScopeOutputCapture(IScopeView view) => scope = view;

    /// <summary>Colour-space-neutral caption overlay stage. Scopes without a visible caption overlay return null.</summary>
    public ScopeFrame CaptureOverlay(int targetWidth = 0, int targetHeight = 0)
    {
        scope.Element.Dispatcher.VerifyAccess();
        // A realtime scope with a reference overlay takes precedence, and its caption is drawn
        // into that same frame.
        if (scope is RealtimeScopeView realtimeReference)
        {
            realtimeReference.PrepareReferenceOverlay();
            if (realtimeReference.HasReferenceOverlay) return CaptureReferenceOverlay(realtimeReference, targetWidth, targetHeight);
        }

        // When there is no visible caption, both overlay caches are released before null is
        // returned.
        if (scope is not VideoPreviewView video || video.OutputCaptionOverlay?.Visibility != Visibility.Visible)
        {
            overlayFrame?.Dispose(); overlayFrame = null;
            referenceOverlayFrame?.Dispose(); referenceOverlayFrame = null;
            return null;
        }
        // Forces a layout pass so that the sizes and positions read below are current.
        video.UpdateLayout();
        var width = (int)Math.Ceiling(video.ActualWidth);
        var height = (int)Math.Ceiling(video.ActualHeight);
        var overlay = video.OutputCaptionOverlay;
        if (width < 1 || height < 1 || overlay.ActualWidth < 1 || overlay.ActualHeight < 1) return null;

        var bounds = new Rect(
            overlay.TranslatePoint(default, video), new Size(overlay.ActualWidth, overlay.ActualHeight));
        // With a target size, the caption rectangle is moved from view coordinates into target
        // pixels relative to the picture area. For example, picture X=100 and width 800, target
        // width 1920 and caption X=300 give (300-100)*1920/800 = 480.
        if (targetWidth > 0 && targetHeight > 0)
        {
            var picture = video.OutputPictureBounds;
            if (picture.Width <= 0 || picture.Height <= 0) return null;
            bounds = new Rect((bounds.X - picture.X) * targetWidth / picture.Width,
                (bounds.Y - picture.Y) * targetHeight / picture.Height,
                bounds.Width * targetWidth / picture.Width, bounds.Height * targetHeight / picture.Height);
            width = targetWidth;
            height = targetHeight;
        }

        var state = (video.OutputCaptionText, bounds, width, height);
        // Re-rasterises only when the text, bounds or size differ from the cached state, and
        // disposes the old frame only after the new one exists.
        if (overlayFrame is null || overlayState != state)
        {
            var drawing = new DrawingVisual();
            using (var dc = drawing.RenderOpen())
                dc.DrawRectangle(new VisualBrush(overlay), null, bounds);
            var rendered = Rasterize(drawing, width, height);
            overlayFrame?.Dispose(); overlayFrame = rendered; overlayState = state;
        }
        return overlayFrame.Acquire();
    }

    /// <summary>Non-blocking timeline copy owned by the centralized GPU resource owner.</summary>
    public bool SupportsGpu => scope is RealtimeScopeView && ScopeGpuSelection.UsesDefaultAdapter(scope.Element);

    public GpuScopeFrame CaptureGpu()
    {
        // The work is timed under a name that includes the view type, and finally closes the
        // timing even when capture throws.
        var started = ScopeUiWork.Start();
        try { return CaptureGpuCore(); } finally { ScopeUiWork.End("gpu-output-capture-" + scope.GetType().Name, started); }
    }

    private GpuScopeFrame CaptureGpuCore()
    {
        scope.Element.Dispatcher.VerifyAccess();
        if (scope is not RealtimeScopeView realtime) return null;
        var surface = realtime.OutputSurface;
        if (!surface.TryGetOutputTexture(out var device, out var context, out var texture)) return null;
        var desc = texture.Description;
        // A change of device or texture size discards every pooled slot.
        if (latestGpu is not null && (gpuDevice != device.NativePointer ||
            latestGpu.Width != desc.Width || latestGpu.Height != desc.Height)) ResetGpu();
        // When the output revision is unchanged, the last copy is handed out again without new GPU
        // work.
        if (latestGpu is not null && gpuRevision == surface.OutputRevision) return latestGpu.Acquire();
        var slot = gpuFrames.FirstOrDefault(frame => frame.Available);
        // When no slot is available and four already exist, no copy is made and the previous
        // frame, possibly null, is returned.
        if (slot is null && gpuFrames.Count < 4) { slot = new GpuScopeFrame(device, desc); gpuFrames.Add(slot); }
        if (slot is not null && slot.TryCopy(context, texture, surface.AlphaMode))
        {
            // Flush submits the queued copy to the GPU without waiting for it.
            context.Flush();
            latestGpu = slot; gpuRevision = surface.OutputRevision; gpuDevice = device.NativePointer;
        }
        return latestGpu?.Acquire();
    }

    private void ResetGpu()
    {
        foreach (var frame in gpuFrames) frame.Dispose();
        gpuFrames.Clear(); latestGpu = null; gpuRevision = -1; gpuDevice = IntPtr.Zero;
    }

    public ScopeFrame Capture() => Capture(0, 0);

    internal ScopeFrame Capture(int targetWidth, int targetHeight)
    {
        var started = ScopeUiWork.Start();
        try { return CaptureCore(targetWidth, targetHeight); }
        finally { ScopeUiWork.End("output-capture-" + scope.GetType().Name, started); }
    }

    private ScopeFrame CaptureCore(int targetWidth, int targetHeight)
    {
        scope.Element.Dispatcher.VerifyAccess();

        // Audio scopes produce their own raster and skip every path below.
        if (scope is AudioScopeView audio) return audio.CaptureRaster();
        if (scope is RealtimeScopeView realtime)
        {
            var surface = realtime.OutputSurface;
            if (!surface.TryGetOutputTexture(out var device, out var context, out var texture)) return null;
            var desc = texture.Description;
            if (staging is not null && (deviceIdentity != device.NativePointer ||
                staging.Description.Width != desc.Width || staging.Description.Height != desc.Height)) Dispose();
            if (staging is null)
            {
                // Direct3D 11 lets the CPU map a texture for reading only when it has staging
                // usage and CPU read access, with no bind or misc flags.
                desc.Usage = ResourceUsage.Staging;
                desc.BindFlags = BindFlags.None;
                desc.MiscFlags = ResourceOptionFlags.None;
                desc.CPUAccessFlags = CpuAccessFlags.Read;
                staging = device.CreateTexture2D(desc);
                deviceIdentity = device.NativePointer;
            }

            if (pending)
            {
                // DoNotWait makes Map return at once. While the copy is still running, the
                // previous frame is returned and the read is retried on a later call.
                var mapResult = context.Map(staging, 0, MapMode.Read, MapFlags.DoNotWait, out var mapping);
                if (mapResult.Code == WasStillDrawing) return latest?.Acquire();
                // Any other failing result code throws here.
                mapResult.CheckError();
                ScopeFrame frame = null;
                try
                {
                    var width = (int)desc.Width;
                    var height = (int)desc.Height;
                    // The frame carries the revision and alpha mode that were current when the
                    // copy was queued.
                    frame = ScopeFrame.Rent(width, height, (double)width / height, submittedRevision,
                        TimeSpan.Zero, true, VideoColorSpace.Rec709, transferFunction: VideoTransferFunction.Srgb);
                    frame.SetAlphaMode(submittedAlphaMode);
                    // Mapped rows may be padded. With width 1000 each row holds 4000 bytes; if
                    // RowPitch were 4096, row y would be read from offset y*4096. When the pitch
                    // equals the row size, a single bulk copy is enough.
                    if ((long)mapping.RowPitch == width * 4L)
                        Marshal.Copy(mapping.DataPointer, frame.WritableBuffer, 0, width * height * 4);
                    else for (var y = 0; y < height; y++)
                            Marshal.Copy(mapping.DataPointer + y * (int)mapping.RowPitch, frame.WritableBuffer, y * width * 4, width * 4);
                    latest?.Dispose();
                    latest = frame;
                    // Setting frame to null hands ownership to latest, so the finally block
                    // disposes only a frame whose copy failed.
                    frame = null;
                }
                finally
                {
                    frame?.Dispose();
                    // Unmapping and clearing pending run even when copying throws, so staging can
                    // take the next copy.
                    context.Unmap(staging, 0); pending = false;
                }
            }

            // A new revision is queued only after any pending read has finished, because both
            // share the one staging texture. Its pixels appear on a later call.
            if (submittedRevision != surface.OutputRevision)
            {
                context.CopyResource(staging, texture);
                context.Flush();
                pending = true;
                submittedRevision = surface.OutputRevision;
                submittedAlphaMode = surface.AlphaMode;
            }
            return latest?.Acquire();
        }

        var element = scope.Element;
        if (element.ActualWidth < 1 || element.ActualHeight < 1) return null;
        var targetW = targetWidth > 0 ? targetWidth : (int)Math.Ceiling(element.ActualWidth);
        var targetH = targetHeight > 0 ? targetHeight : (int)Math.Ceiling(element.ActualHeight);
        // The bitmap is reused while its size matches. Pbgra32 at 96 DPI gives one pixel per
        // device-independent unit.
        if (cpuBitmap is null || cpuBitmap.PixelWidth != targetW || cpuBitmap.PixelHeight != targetH)
            cpuBitmap = new RenderTargetBitmap(targetW, targetH, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        PrepareVisualCapture(element);
        // Render draws over existing content, so the reused bitmap is cleared first.
        cpuBitmap.Clear();
        cpuBitmap.Render(element);
        return Copy(cpuBitmap);
    }

    private static void PrepareVisualCapture(DependencyObject element)
    {
        // Walks the whole visual tree depth-first so every nested PhysicalDrawingSurface is
        // prepared before rendering.
        if (element is PhysicalDrawingSurface drawing) drawing.PrepareVisualCapture();
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            PrepareVisualCapture(VisualTreeHelper.GetChild(element, i));
    }

    public static ScopeFrame Rasterize(Visual visual, int width, int height)
    {
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(visual);
        return Copy(bitmap);
    }

    private static ScopeFrame Copy(BitmapSource bitmap)
    {
        // Revision 0 and a zero timestamp: these frames are not tied to any surface revision.
        var frame = ScopeFrame.Rent(bitmap.PixelWidth, bitmap.PixelHeight,
            (double)bitmap.PixelWidth / bitmap.PixelHeight, 0, TimeSpan.Zero, true,
            VideoColorSpace.Rec709, transferFunction: VideoTransferFunction.Srgb);
        // If copying fails, the rented frame is disposed and the error is rethrown.
        try { bitmap.CopyPixels(frame.WritableBuffer, frame.RowBytes, 0); return frame; }
        catch { frame.Dispose(); throw; }
    }

    public void Dispose()
    {
        overlayFrame?.Dispose(); overlayFrame = null;
        referenceOverlayFrame?.Dispose(); referenceOverlayFrame = null;
        ResetGpu();
        // Resetting pending and submittedRevision makes the next realtime capture queue a fresh
        // copy.
        staging?.Dispose(); staging = null; latest?.Dispose(); latest = null; pending = false; submittedRevision = -1;
        cpuBitmap = null;
    }

    private ScopeFrame CaptureReferenceOverlay(RealtimeScopeView realtime, int targetWidth, int targetHeight)
    {
        realtime.PrepareReferenceOverlay();
        if (realtime.HasReferenceOverlay is false)
        {
            referenceOverlayFrame?.Dispose(); referenceOverlayFrame = null;
            return null;
        }

        realtime.UpdateLayout();
        var width = targetWidth > 0 ? targetWidth : (int)Math.Ceiling(realtime.ActualWidth);
        var height = targetHeight > 0 ? targetHeight : (int)Math.Ceiling(realtime.ActualHeight);
        if (width < 1 || height < 1) return null;
        var caption = realtime is VideoPreviewView video ? video.OutputCaptionText : null;
        var state = (realtime.ReferenceOverlayRevision, width, height, caption);
        var reference = realtime.ReferenceImageBounds;
        // The caption rectangle is Rect.Empty when hidden, so showing or hiding the caption
        // changes the layout key.
        var captionBounds = realtime is VideoPreviewView shown && shown.OutputCaptionOverlay?.Visibility == Visibility.Visible
            ? new Rect(shown.OutputCaptionOverlay.TranslatePoint(default, shown), shown.OutputCaptionOverlay.RenderSize) : Rect.Empty;
        var layout = (reference, captionBounds);
        if (referenceOverlayFrame is null || referenceOverlayKey != state || referenceOverlayLayout != layout)
        {
            // With a target size, the overlay fills the whole output; otherwise it is drawn at the
            // reference image bounds in view coordinates.
            var target = targetWidth > 0 ? new Rect(0, 0, width, height) : reference;
            var drawing = new DrawingVisual();
            using (var dc = drawing.RenderOpen())
            {
                realtime.DrawReferenceOverlay(dc, target);
                if (realtime is VideoPreviewView output && output.OutputCaptionOverlay?.Visibility == Visibility.Visible &&
                    output.OutputCaptionOverlay.ActualWidth > 0 && output.OutputCaptionOverlay.ActualHeight > 0)
                {
                    var bounds = new Rect(output.OutputCaptionOverlay.TranslatePoint(default, output),
                        output.OutputCaptionOverlay.RenderSize);
                    // The caption is mapped relative to the reference image. For example,
                    // reference X=50 and width 500, caption X=150 and target width 1000 give
                    // (150-50)/500*1000 = 200.
                    if (targetWidth > 0 && reference.Width > 0 && reference.Height > 0)
                        bounds = new Rect((bounds.X - reference.X) / reference.Width * width,
                            (bounds.Y - reference.Y) / reference.Height * height,
                            bounds.Width / reference.Width * width, bounds.Height / reference.Height * height);
                    dc.DrawRectangle(new VisualBrush(output.OutputCaptionOverlay), null, bounds);
                }
            }
            var rendered = Rasterize(drawing, width, height);
            referenceOverlayFrame?.Dispose(); referenceOverlayFrame = rendered; referenceOverlayKey = state;
            referenceOverlayLayout = layout;
        }
        return referenceOverlayFrame.Acquire();
    }
}

/// <summary>Single publication point for shared scope surface ownership.</summary>
public sealed class ScopeOutputState : IDisposable
{
    /// <summary>
    /// Disposed in order by Dispose. For a chained state, the first entry is the previous state.
    /// </summary>
    private IDisposable[] resources;
    private Action<IScopeView> apply;
    public ScopeOutputState(Action<IScopeView> apply, params IDisposable[] resources)
    { this.resources = resources; this.apply = apply; }
    /// <summary>
    /// Throws ObjectDisposedException once Dispose has cleared apply.
    /// </summary>
    public void Apply(IScopeView target)
        => (apply ?? throw new ObjectDisposedException(nameof(ScopeOutputState))).Invoke(target);
    public ScopeOutputState Then(Action<IScopeView> next, params IDisposable[] owned)
    {
        // Runs the earlier actions first and then next, on the same target.
        Action<IScopeView> combined = target => { Apply(target); next(target); };
        // The new state owns this one, so disposing the end of a chain disposes every earlier
        // state and its resources.
        return new ScopeOutputState(combined, new IDisposable[] { this }.Concat(owned).ToArray());
    }
    public void Dispose()
    {
        // Interlocked.Exchange lets only the first Dispose call release resources, even when calls
        // come from several threads.
        if (Interlocked.Exchange(ref apply, null) is null) return;
        List<Exception> releaseFailures = null;
        foreach (var resource in resources)
        {
            // Every resource is tried even if an earlier one throws, and null entries are skipped.
            // The collected failures are thrown together afterwards.
            try { resource?.Dispose(); }
            catch (Exception ex) { (releaseFailures ??= new()).Add(ex); }
        }
        if (releaseFailures is not null)
            throw new AggregateException("Could not release scope output state.", releaseFailures);
    }
}

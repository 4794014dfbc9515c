/*
 * Renders a Direct3D 11 texture into a WPF Image and publishes each frame in one of two ways: by
 * copying it into a shared texture bound to a D3D11ImageSource, or by reading it back through
 * staging textures into bitmaps. Loaded calls Start, which acquires a ScopeGraphicsDevice, picks
 * the publication path and hooks CompositionTarget.Rendering. Unloaded, window close and adapter
 * changes call Stop, which releases everything. Each Rendering callback runs PresentCoreImpl,
 * which recreates the target when size or binding changes, raises Draw, bumps OutputRevision and
 * tries to publish. Revision counters tie drawn, copied and published frames together, and a
 * publication policy can switch a lagging shared path to bitmaps at run time.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Wpf;
using BroadcastMonitor.Core;
using MapFlags = Vortice.Direct3D11.MapFlags;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// A WPF image surface backed by a Direct3D 11 render target. Frames are
/// published either through a shared D3D11ImageSource or through CPU bitmap
/// readback.
/// </summary>
class PhysicalDrawingSurface : Image
{
    /// <summary>
    /// Device wrapper obtained in Start and disposed in Stop; its Device and Context are cached in
    /// the next two fields, and all three are null while the surface is stopped.
    /// </summary>
    private ScopeGraphicsDevice? graphics;
    private ID3D11Device1? graphicsDevice;
    private ID3D11DeviceContext1? graphicsContext;
    private D3D11ImageSource? sharedImage;
    /// <summary>
    /// True when frames reach the screen through staging readback and bitmaps rather than the
    /// shared D3D11ImageSource. Chosen in Start and can also flip to true at run time when the
    /// publication policy gives up on the shared path.
    /// </summary>
    private bool cpuPublication;
    /// <summary>
    /// Set when the texture is recreated on the CPU path; frozen mode builds a new immutable
    /// BitmapSource per frame instead of writing into a WriteableBitmap.
    /// </summary>
    private bool frozenBitmapPublication;
    /// <summary>
    /// Timestamp taken right after the latest draw, copied into readbackDrawStarted when that
    /// output is enqueued, so draw-to-publication time can be measured per revision.
    /// </summary>
    private long outputDrawStarted;
    /// <summary>
    /// Earliest Stopwatch timestamp at which the CPU path may try mapping or locking again after a
    /// miss; zero means no backoff.
    /// </summary>
    private long bitmapRetryAt;
    /// <summary>
    /// True only while Present runs from a CompositionTarget.Rendering callback. It lets
    /// PublishCpuImage limit bitmap publication to one per composition frame.
    /// </summary>
    private bool compositionPublication;
    private WriteableBitmap? displayBitmap;
    private WriteableBitmap? displaySpareBitmap;
    private WriteableBitmap? displayThirdBitmap;
    /// <summary>
    /// The next five arrays describe two staging readback slots, indexed 0 and 1: whether a copy is
    /// waiting to be published, which OutputRevision it holds, the texture itself, and timestamps
    /// used for latency diagnostics.
    /// </summary>
    private readonly bool[] readbackPending = new bool[2];
    private readonly long[] readbackRevisions = new long[2];
    private readonly ID3D11Texture2D?[] displayReadbacks = new ID3D11Texture2D?[2];
    private readonly long[] readbackStarted = new long[2];
    private readonly long[] readbackDrawStarted = new long[2];
    private readonly ScopePublicationPolicy publicationPolicy = new();
    /// <summary>
    /// OutputRevision most recently copied into a readback slot; -1 means nothing has been enqueued
    /// since the target was recreated.
    /// </summary>
    private long readbackRevision = -1L;
    /// <summary>
    /// Revision of the last readback shown on screen. Slots holding this revision or older are
    /// stale and get discarded.
    /// </summary>
    private long publishedReadbackRevision = -1L;
    private ID3D11Texture2D? backBuffer;
    private ID3D11Texture2D? sharedBuffer;
    private GpuOperationPerformance? drawPerformance;
    private GpuOperationPerformance? readbackPerformance;
    /// <summary>
    /// RenderingTime of the current composition callback, compared against lastBitmapComposition so
    /// a bitmap is published at most once per composed frame.
    /// </summary>
    private TimeSpan compositionTime = TimeSpan.MinValue;
    private TimeSpan lastBitmapComposition = TimeSpan.MinValue;
    /// <summary>
    /// Diagnostics state: last trace write time, last publication time, the largest gap between
    /// publications since the last trace, shared-image lock misses, and when the target was last
    /// recreated (used by DeferResize).
    /// </summary>
    private long traceAt, lastPublication, maximumPublicationGap, lockMisses, lastTargetResize;
    private Window? ownerWindow;
    /// <summary>
    /// invalidated asks for a redraw, rebind forces the target to be recreated and rebound, and
    /// publicationPending means a drawn output has not yet reached the screen. Starting invalidated
    /// ensures the first Rendering callback draws.
    /// </summary>
    private bool invalidated = true, rebind, publicationPending;
    private (int Width, int Height) outputResolution;

    /// <summary>Defines the interpretation of Direct3D texture alpha.</summary>
    internal virtual ScopeAlphaMode AlphaMode => ScopeAlphaMode.Opaque;
    /// <summary>Lets a freeze owner prevent new shared-image publications.</summary>
    protected virtual bool IsDisplayHeld => false;

    /// <summary>Identifies the graphics adapter selected for this display surface.</summary>
    internal string? RenderingAdapterId { get; private set; }
    /// <summary>Names the current frame-publication mechanism.</summary>
    internal string PublicationPath => !cpuPublication
        ? "Shared D3DImage"
        : frozenBitmapPublication ? "Immutable bitmap" : "Asynchronous bitmap";

    /// <summary>Identifies the most recent source-rendering indication accepted for display.</summary>
    internal long PublishedRevision { get; private set; }
    /// <summary>Reports a replacement output that has not completed publication.</summary>
    internal bool HasUnpublishedOutput => backBuffer != null && (cpuPublication
        ? publishedReadbackRevision < OutputRevision
        : publicationPending);

    /// <summary>Reports an earlier picture slot owned by this open.</summary>
    internal bool PreparingAnalysis { get; set; }

    /// <summary>Marks a picture as the highest display priority.</summary>
    internal bool PicturePriority { get; set; }

    /// <summary>Returns the earlier open's slot without admitting this one.</summary>
    internal virtual void FinishAnalysisDraw()
    {
    }

    /// <summary>Reports either this open's reservation or one dependent reservation.</summary>
    internal virtual bool HasPendingAnalysis => PreparingAnalysis;

    /// <summary>Whether this display owns the supplied WPF graphics reference.</summary>
    internal bool UsesGraphics(ScopeGraphicsDevice value)
        => ReferenceEquals(graphics, value);

    /// <summary>Waits for this display's predecessor slot before preparing a picture.</summary>
    internal async Task<bool> BeginAnalysisAsync()
    {
        // The device is captured once so a Stop/Start during an await can be detected by comparing
        // it with graphics afterwards.
        ScopeGraphicsDevice? current = graphics;
        if (current == null)
            return false;
        while (true)
        {
            // Non-priority surfaces ask the scheduler to favour pictures before queuing and again
            // after admission, so picture work is not kept waiting behind them.
            if (!PicturePriority)
                ScopeScheduler.PrioritizePictures(Dispatcher);
            // A false result from the device means admission was refused, and this method returns
            // false without touching PreparingAnalysis.
            if (!await current.BeginAnalysisAsync(this))
                return false;
            try
            {
                if (!PicturePriority)
                    ScopeScheduler.PrioritizePictures(Dispatcher);
                // If the surface was restarted on another device while awaiting, the admission
                // belongs to a device this surface no longer uses, so it is dropped and the caller
                // is told not to proceed.
                if (!UsesGraphics(current))
                {
                    PreparingAnalysis = false;
                    current.ForgetAnalysis(this);
                    return false;
                }

                // Only keeps the admission when this surface is a priority picture or no picture
                // is waiting; otherwise it gives the slot back and retries after yielding below.
                if (PicturePriority || !current.HasPictureWaiters)
                    return true;
            }
            catch
            {
                // Any failure between admission and the decision drops the reservation before
                // rethrowing, so the device is not left holding a slot for a surface that will
                // never finish.
                PreparingAnalysis = false;
                current.ForgetAnalysis(this);
                throw;
            }

            PreparingAnalysis = false;
            current.ForgetAnalysis(this);
            // Several UI operations share Render.  Let equal work run between that service's
            // admission attempts; otherwise upstream monitoring can hold the GPU indefinitely
            // and starve Coverage, false-colour or Zone Plate over synchronous continuations.
            await Dispatcher.Yield(ScopeScheduling.AdmissionPriority);
        }
    }

    /// <summary>Releases an admitted analysis slot and starts the next waiter.</summary>
    internal void EndAnalysisPreparation()
    {
        // Clears this surface's flag first, then lets the device poll for its next analysis
        // waiter.
        PreparingAnalysis = false;
        graphics?.PollAnalysis();
    }

    /// <summary>Identifies the most recently rendered output.</summary>
    internal long OutputRevision { get; private set; }
    /// <summary>Reports successful shared-image publications.</summary>
    internal long PublishedFrames { get; private set; }
    /// <summary>Reports retained slots for in-flight GPU-to-CPU transfers.</summary>
    internal int DesktopReadbackCount
        => (displayReadbacks[0] == null ? 0 : 1) + (displayReadbacks[1] == null ? 0 : 1);

    /// <summary>Reports image-convertible CPU copies of the live viewport.</summary>
    internal int DesktopMutableBitmapCount
        => (displayBitmap == null ? 0 : 1) + (displaySpareBitmap == null ? 0 : 1)
            + (displayThirdBitmap == null ? 0 : 1);
    /// <summary>Reports contended WPF bitmap locks.</summary>
    internal long BitmapLockMisses { get; private set; }
    /// <summary>Reports transfer completions that were not yet available to map.</summary>
    internal long ReadbackNotReady { get; private set; }
    /// <summary>Reports readback slots retained when both are still active.</summary>
    internal long ReadbackSlotsFull { get; private set; }

    /// <summary>Identifies this display in diagnostics.</summary>
    internal string? TraceName { get; set; }

    /// <summary>Determines whether a toolbar-driven resize can publish its retained image.</summary>
    internal static bool DeferResize(
        bool hasTarget,
        bool rebind,
        bool fixedOutput,
        double elapsedMilliseconds)
        => hasTarget && !rebind && !fixedOutput && elapsedMilliseconds < 100d;

    /// <summary>Returns the most recent shared-image publication failure, if any.</summary>
    internal string? PublicationError { get; private set; }

    /// <summary>Renders pending input, publishing it only when the surface is not offscreen.</summary>
    protected void RenderPending() => PresentCore(!OffscreenScopeRenderer.IsOffscreen(this));

    /// <summary>Publishes the current native frame when a compositor can still accept it.</summary>
    internal void PublishReady()
    {
        // Publishes any pending frame, then gives the device a chance to admit queued analysis
        // work.
        PublishPendingImage();
        graphics?.PollAnalysis();
    }

    /// <summary>Rebinds or copies pending output without starting GPU analysis work.</summary>
    internal void PublishPendingImage()
    {
        if (OffscreenScopeRenderer.IsOffscreen(this))
            return;
        // Nothing to do without pending output, and hidden surfaces are never published.
        if (!publicationPending || !IsVisible)
            return;
        // The shared path can only publish while WPF reports the front buffer available; the CPU
        // path has no such precondition.
        if (cpuPublication || (sharedImage != null && sharedImage.IsFrontBufferAvailable))
            TryPublishImage();
    }

    /// <summary>Finishes this display's render work without admitting post-draw analysis.</summary>
    internal void PrepareVisualCapture()
    {
        // Runs the draw without publishing; on the CPU path the readback is then pushed through
        // PublishCpuImage so the retained image keeps up with the output.
        PresentCore(false);
        if (cpuPublication)
            PublishCpuImage();
    }

    /// <summary>Whether the retained image still matches the settled viewport output.</summary>
    internal bool CaptureReady
    {
        get
        {
            // Requires at least one completed draw; OutputRevision is still zero before the first
            // draw.
            if (backBuffer == null || OutputRevision <= 0)
                return false;

            (int width, int height) = DisplayPixelSize;
            // Ready only when the texture matches the current target size, such as after a DPI or
            // layout change has been redrawn at the new size.
            return TextureWidth == width && TextureHeight == height;
        }
    }

    /// <summary>Copies the current display output into a frozen bitmap.</summary>
    internal BitmapSource CaptureVisualBitmap()
    {
        // Direct3D context use and WPF bitmap creation here must happen on the owning UI thread.
        Dispatcher.VerifyAccess();
        // Settles any pending output first (see TryGetOutputTexture), so the captured pixels are
        // the newest revision.
        if (!TryGetOutputTexture(
            out ID3D11Device1 device,
            out ID3D11DeviceContext1 context,
            out ID3D11Texture2D texture))
        {
            throw new InvalidOperationException("No GPU viewport is available for visual capture.");
        }

        Texture2DDescription description = texture.Description;
        // Only four-byte-per-pixel formats are accepted because the copy below assumes width × 4
        // bytes per row.
        if (description.Format is not Format.R8G8B8A8_UNorm and not Format.B8G8R8A8_UNorm)
            throw new InvalidOperationException("Visual capture requires an 8-bit BGRA/RGBA display viewport.");

        int width = checked((int)description.Width);
        int height = checked((int)description.Height);
        (int expectedWidth, int expectedHeight) = PixelSize(
            ActualWidth,
            ActualHeight,
            1,
            1);
        // Expected size uses scale 1, so the texture must have exactly one pixel per layout unit;
        // for example a 640 × 360 element requires a 640 × 360 texture, and a DPI-scaled or
        // deferred-resize texture is rejected.
        if (width != expectedWidth || height != expectedHeight)
            throw new InvalidOperationException(
                $"GPU viewport is {width} × {height}, expected {expectedWidth} × {expectedHeight}. "
                    + "Wait for native-size rendering before capture.");

        // RGBA sources need red and blue swapped to match the BGRA WPF formats used below.
        bool swap = description.Format == Format.R8G8B8A8_UNorm;
        // Reuses the source description but turns it into a CPU-readable staging texture, since
        // GPU render targets cannot be mapped for reading.
        description.Usage = ResourceUsage.Staging;
        description.BindFlags = 0;
        description.MiscFlags = ResourceOptionFlags.None;
        description.CPUAccessFlags = CpuAccessFlags.Read;
        using ID3D11Texture2D readback = device.CreateTexture2D(description);
        context.CopyResource(readback, texture);

        // A blocking Map waits until the copy above has finished on the GPU.
        MappedSubresource mapped = context.Map(readback, 0, MapMode.Read);
        byte[] pixels = new byte[checked(width * height * 4)];
        try
        {
            // The mapped row pitch can be larger than width × 4, so rows are copied one at a time
            // from offset row × RowPitch into a tightly packed array at row × width × 4.
            for (int row = 0; row < height; ++row)
                System.Runtime.InteropServices.Marshal.Copy(
                    mapped.DataPointer + row * checked((int)mapped.RowPitch),
                    pixels,
                    row * width * 4,
                    width * 4);
        }
        finally
        {
            // Unmap runs even if a copy throws, so the staging texture is never left mapped.
            context.Unmap(readback, 0);
        }

        // For opaque output the helper also forces alpha while swapping; BGRA sources that are
        // opaque only need their alpha forced.
        if (swap)
            BgraPixelOperations.SwapRedBlue(
                pixels,
                AlphaMode == ScopeAlphaMode.Opaque);
        else if (AlphaMode == ScopeAlphaMode.Opaque)
            BgraPixelOperations.SetOpaqueAlpha(pixels);

        // Premultiplied content is labelled Pbgra32 so WPF does not premultiply it again; other
        // modes use straight Bgra32 at 96 DPI.
        BitmapSource bitmap = BitmapSource.Create(
            width,
            height,
            96,
            96,
            AlphaMode == ScopeAlphaMode.Premultiplied
                ? PixelFormats.Pbgra32
                : PixelFormats.Bgra32,
            null,
            pixels,
            width * 4);
        // Freezing makes the bitmap immutable and usable from other threads.
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Settles any pending output and returns the texture that holds it.
    /// </summary>
    internal bool TryGetOutputTexture(
        out ID3D11Device1 device,
        out ID3D11DeviceContext1 context,
        out ID3D11Texture2D texture)
    {
        // Direct test calls sometimes consume a render while the source's rebinding cycle
        // is active. Settle any replacement output without asking the scope to render the
        // unchanged input again; the caller's Revision check must see that newer output.
        PresentCore(false);
        // The null-forgiving values may still be null when the surface is stopped; callers rely on
        // the return value, which is false whenever no back buffer exists.
        device = graphicsDevice!;
        context = graphicsContext!;
        texture = backBuffer!;
        return texture != null;
    }

    internal event EventHandler<DrawingSurfaceEventArgs>? LoadContent;
    internal event EventHandler<DrawingSurfaceEventArgs>? UnloadContent;
    /// <summary>
    /// Raised once per draw with the device, context and a flag that is true when the target
    /// texture was just recreated.
    /// </summary>
    internal event EventHandler<PhysicalDrawEventArgs>? Draw;
    /// <summary>
    /// Size of the current back buffer in pixels; both are zero while stopped.
    /// </summary>
    internal int TextureWidth { get; private set; }
    internal int TextureHeight { get; private set; }
    // We need to provide this so that we can map it flat over our presentation surface
    internal ID3D11RenderTargetView? ColorTextureView { get; private set; }
    internal void SetOutputResolution(int width, int height)
    {
        // Both zero restores layout-driven sizing; otherwise each dimension must be 1 to 16384. A
        // mixed pair such as (0, 720) throws, as does anything above 16384.
        if (width is < 0 or > 16384
            || height is < 0 or > 16384
            || (width == 0) != (height == 0))
            throw new ArgumentOutOfRangeException(nameof(width),
                "Output dimensions must both be zero or between 1 and 16384.");
        outputResolution = (width, height);
        // Only marks the surface dirty; the texture is recreated at the new size on the next
        // present.
        Invalidate();
    }
    /// <summary>
    /// A fixed output resolution wins; otherwise layout size is scaled by the monitor DPI, so 800 ×
    /// 600 units at 125% become 1000 × 750 pixels.
    /// </summary>
    internal (int Width, int Height) DisplayPixelSize
        => outputResolution.Width > 0
            ? outputResolution
            : PixelSize(
                ActualWidth,
                ActualHeight,
                VisualTreeHelper.GetDpi(this).DpiScaleX,
                VisualTreeHelper.GetDpi(this).DpiScaleY);
    internal static (int Width, int Height) PixelSize(
        double width,
        double height,
        double scaleX,
        double scaleY) => (Extent(width, scaleX), Extent(height, scaleY));

    private static int Extent(double size, double scale)
    {
        // Non-finite products such as infinity or NaN fall back to a one-pixel extent rather than
        // failing the cast.
        if (!double.IsFinite(size * scale))
            return 1;
        // Rounds half away from zero and clamps to 1..16384. For example 100.5 × 1.5 = 150.75
        // becomes 151, and a 0.2-pixel result becomes 1.
        return (int)Math.Clamp(Math.Round(size * scale, MidpointRounding.AwayFromZero), 1, 16384);
    }
    /// <summary>
    /// Whether publication may bypass shared-image synchronization on any
    /// adapter. Explicitly selected secondary adapters use immutable bitmaps
    /// even when adapter sharing is available; the operating-system default
    /// remains eligible for the shared path whenever the adapter identifies it
    /// as the primary graphics device.
    /// </summary>
    protected virtual bool PreferBitmapPublication
        => DiagnosticEnvironment.GetVariable("BROADCASTMONITOR_SHARED_PRESENTATION") != "1";

    protected PhysicalDrawingSurface()
    {
        // Layout rounding keeps ActualWidth and ActualHeight on whole pixels, which the capture
        // size check depends on.
        UseLayoutRounding = true;
        Loaded += Start;
        // Unloading releases all GPU resources; loading again calls Start anew.
        Unloaded += (_, _) => Stop();
    }
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs args)
    {
        base.OnPropertyChanged(args);
        // A changed adapter choice needs a new device, so a loaded surface is fully stopped and
        // restarted.
        if (args.Property == ScopeGpuSelection.AdapterProperty && IsLoaded)
        {
            Stop();
            Start(this, new RoutedEventArgs());
        }
    }

    internal void Invalidate() => invalidated = true;

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        Invalidate();
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        Invalidate();
    }

    private void Start(object sender, RoutedEventArgs args)
    {
        // Already started, or running inside a designer, where no device should be acquired.
        if (graphicsDevice != null || DesignerProperties.GetIsInDesignMode(this))
            return;

        try
        {
            // Remembers which adapter was resolved, so PresentCoreImpl can notice when routing
            // later picks a different one and restart.
            RenderingAdapterId = ScopeDisplayRouting.Resolve(this);
            graphics = ScopeGraphicsDevice.Acquire(Dispatcher, RenderingAdapterId);
            graphicsDevice = graphics.Device;
            graphicsContext = graphics.Context;
            ownerWindow = Window.GetWindow(this);
            bool offscreenRender = OffscreenScopeRenderer.IsOffscreen(this);
            // Offscreen surfaces use the CPU path unless they are GpuBitmapPresenter instances.
            // On-screen ones use bitmaps when bitmap publication is preferred, when a non-default
            // adapter is selected, or when the CPU-presentation environment switch is set to 1.
            cpuPublication = offscreenRender
                ? this is not GpuBitmapPresenter
                : PreferBitmapPublication || !ScopeGpuSelection.UsesDefaultAdapter(this)
                || DiagnosticEnvironment.GetVariable("BROADCASTMONITOR_CPU_PRESENTATION") == "1";
            if (!cpuPublication && !offscreenRender)
            {
                // Only an on-screen shared path gets a D3D11ImageSource; its front-buffer
                // notifications force a rebind.
                sharedImage = new D3D11ImageSource(ownerWindow!);
                sharedImage.IsFrontBufferAvailableChanged += FrontBufferChanged;
                Source = sharedImage;
            }
            // Resets the policy's baseline to the current counters so earlier runs do not count
            // against this device.
            publicationPolicy.Reset(
                Stopwatch.GetTimestamp(),
                OutputRevision,
                PublishedFrames,
                lockMisses);
            // Listeners create their device resources now; Stop raises UnloadContent with the same
            // device before releasing it.
            LoadContent?.Invoke(this, new DrawingSurfaceEventArgs(
                graphicsDevice,
                graphicsContext));

            if (ownerWindow != null)
                ownerWindow.Closed += Closed;
            // Offscreen surfaces are not driven by composition; they render only when
            // RenderPending, capture or test calls ask.
            if (!offscreenRender)
                CompositionTarget.Rendering += Present;
            Invalidate();
        }
        catch
        {
            // Releases whatever was acquired before the failure, then lets the caller see the
            // error.
            Stop();
            throw;
        }
    }

    private void Closed(object? sender, EventArgs args) => Stop();

    private void FrontBufferChanged(object? sender, DependencyPropertyChangedEventArgs args)
    {
        // Losing or regaining the front buffer invalidates the shared binding, so the next present
        // recreates and rebinds the target.
        rebind = true;
        Invalidate();
    }

    private void Present(object? sender, EventArgs args)
    {
        bool previousCompositionPublication = compositionPublication;
        // Non-Rendering callers leave compositionPublication false, so composition-gated bitmap
        // publication does not wait for a new composition time.
        compositionPublication = args is RenderingEventArgs;
        if (args is RenderingEventArgs rendering)
            compositionTime = rendering.RenderingTime;
        try
        {
            PresentCore(publish: true);
        }
        finally
        {
            // Restores the previous value so a nested call cannot leave the flag set for later
            // direct calls.
            compositionPublication = previousCompositionPublication;
        }
    }

    /// <summary>
    /// Renders and, during live presentation, publishes an already valid output.
    /// Offscreen callers request only the work needed to make capture steady.
    /// </summary>
    private void PresentCore(bool publish)
    {
        long ui = ScopeUiWork.Start();
        try
        {
            PresentCoreImpl(publish);
        }
        finally
        {
            // ScopeUiWork.Start returns zero when timing is off, and End is skipped in that case.
            if (ui != 0)
                ScopeUiWork.End("present-" + TraceName, ui);
        }
    }

    private void PresentCoreImpl(bool publish)
    {
        // Live presentation checks whether display routing now resolves to a different adapter
        // and, if so, rebuilds on the new device before drawing.
        if (publish
            && graphicsDevice != null
            && RenderingAdapterId != ScopeDisplayRouting.Resolve(this))
        {
            Stop();
            Start(this, new RoutedEventArgs());
        }
        // Skipped with no device, or, when publishing, while held, hidden, or while the shared
        // image cannot accept frames. Non-publishing calls still draw.
        if (graphicsDevice == null || (publish
            && (IsDisplayHeld
            || !IsVisible
            || (!cpuPublication && (sharedImage == null || !sharedImage.IsFrontBufferAvailable)))))
            return;

        (int width, int height) = DisplayPixelSize;
        // Nothing changed since the last draw, so no new render is needed; an earlier output may
        // still be waiting to publish.
        if (!invalidated && !rebind && width == TextureWidth && height == TextureHeight)
        {
            if (publish && publicationPending)
            {
                try
                {
                    // Asynchronous readback may complete without a new draw.
                    TryPublishImage();
                }
                catch (Exception ex)
                {
                    PublicationError = ex.ToString();
                }
            }
            return;
        }

        // Size changes within 100 ms of the last target recreation keep the existing texture and
        // only publish it, so a stream of resize events does not reallocate every frame. Rebinds
        // and fixed output sizes never defer.
        if ((width != TextureWidth || height != TextureHeight) && DeferResize(
            backBuffer != null,
            rebind,
            outputResolution.Width > 0,
            Stopwatch.GetElapsedTime(lastTargetResize).TotalMilliseconds))
        {
            if (publish && publicationPending)
            {
                try
                {
                    TryPublishImage();
                }
                catch (Exception ex)
                {
                    PublicationError = ex.ToString();
                }
            }
            return;
        }

        try
        {
            // The target is recreated when missing, when size changed, or when a rebind was
            // requested; the same flag is passed to Draw handlers.
            bool render = backBuffer == null || ColorTextureView == null || width != TextureWidth || height != TextureHeight || rebind;
            if (render)
            {
                // Unbinding the shared image and the pipeline before disposal keeps neither
                // pointing at released textures.
                if (sharedImage != null)
                    BindImage(sharedImage, null);
                graphicsContext!.OMSetRenderTargets((ID3D11RenderTargetView?)null);
                ColorTextureView?.Dispose();
                backBuffer?.Dispose();
                sharedBuffer?.Dispose();
                ColorTextureView = null;
                backBuffer = null;
                sharedBuffer = null;

                // The back buffer is BGRA and usable both as a render target and as a shader
                // input.
                backBuffer = graphicsDevice.CreateTexture2D(new Texture2DDescription
                {
                    Width = (uint)width,
                    Height = (uint)height,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = Format.B8G8R8A8_UNorm,
                    SampleDescription = new SampleDescription(1, 0),
                    BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
                    MiscFlags = ResourceOptionFlags.None
                });
                ColorTextureView = graphicsDevice.CreateRenderTargetView(backBuffer);
                var description = backBuffer.Description;
                if (cpuPublication)
                {
                    // Old staging slots are the previous size, so all are released; slot 0 is
                    // recreated here and slot 1 is only created when first needed.
                    foreach (var readback in displayReadbacks)
                        readback?.Dispose();
                    Array.Clear(displayReadbacks);
                    description.BindFlags = BindFlags.None;
                    description.Usage = ResourceUsage.Staging;
                    description.CPUAccessFlags = CpuAccessFlags.Read;
                    displayReadbacks[0] = graphicsDevice.CreateTexture2D(description);
                    frozenBitmapPublication = ScopeScheduling.FrozenBitmapPublication
                        && !OffscreenScopeRenderer.IsOffscreen(this);
                    displayBitmap = null;
                    // Frozen mode creates a fresh BitmapSource per frame, so no WriteableBitmap is
                    // allocated for it.
                    if (!frozenBitmapPublication)
                        displayBitmap = new WriteableBitmap(
                            width,
                            height,
                            96,
                            96,
                            PixelFormats.Pbgra32,
                            null);
#pragma warning disable CS0618 // Presentation behaviours are dormant diagnostic experiments.
                    // A spare bitmap for rotation is allocated only in mutable mode, when rotation
                    // is enabled, on-screen, and for at most 4 << 22 = 16,777,216 pixels, for
                    // example 4096 × 4096.
                    displaySpareBitmap = !frozenBitmapPublication
                        && ScopeScheduling.RotatePublicationBitmaps
                        && !OffscreenScopeRenderer.IsOffscreen(this)
                        && (long)width * height <= (4L << 22)
                        ? new WriteableBitmap(
                        width,
                        height,
                        96,
                        96,
                        PixelFormats.Pbgra32,
                    null)
                        : null;
                    // A third bitmap needs the spare, a configured count of three, and at most 1
                    // << 23 = 8,388,608 pixels; 3840 × 2160 = 8,294,400 qualifies.
                    displayThirdBitmap = displaySpareBitmap != null
                        && ScopeScheduling.PublicationBitmapCount == 3
                        && (long)width * height <= 1L << 23
                        ? new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null)
                        : null;
                    if (!frozenBitmapPublication)
                        Source = displayBitmap;
#pragma warning restore CS0618
                    // Revision bookkeeping restarts with the new textures, so readbacks of the old
                    // size can never be published.
                    lastBitmapComposition = TimeSpan.MinValue;
                    Array.Clear(readbackPending);
                    Array.Clear(readbackRevisions);
                    readbackRevision = publishedReadbackRevision = -1L;
                    bitmapRetryAt = 0L;
                }
                else if (!OffscreenScopeRenderer.IsOffscreen(this))
                {
                    // The source transform publishes display generations across
                    // devices. The shared texture is therefore deliberately
                    // non-keyed; old generations are dropped by revision.
                    description.MiscFlags = ResourceOptionFlags.Shared;
                    // The shared copy of the back buffer is what the D3D11ImageSource displays;
                    // frames are copied into it under the image lock.
                    sharedBuffer = graphicsDevice.CreateTexture2D(description);
                    BindImage(sharedImage!, sharedBuffer);
                }
                TextureWidth = width;
                TextureHeight = height;
                rebind = false;
                // Starts the 100 ms window that DeferResize measures.
                lastTargetResize = Stopwatch.GetTimestamp();
            }

            // The output target, viewport and scissor are bound before every Draw so handlers
            // render to the full surface.
            graphicsContext!.OMSetRenderTargets(ColorTextureView);
            graphicsContext.RSSetViewport(0, 0, width, height);
            graphicsContext.RSSetScissorRect(0, 0, width, height);
            long ui = ScopeUiWork.Start();
            drawPerformance ??= GpuOperationPerformance.Create(
                graphicsDevice,
                graphicsContext);
            string traceName = string.IsNullOrEmpty(TraceName)
                ? GetType().Name
                : TraceName;
            // GPU timing is optional; when Create returns null or Begin declines, gpuSpan stays
            // false and End is skipped.
            bool gpuSpan = drawPerformance?.Begin(new PerformanceWorkload(
                traceName + ".Draw",
                "",
                width,
                height,
                "BGRA",
                "",
                width,
                height)) ?? false;
            OperationPerformanceCollector.Sample submission = !OperationPerformanceCollector.Shared
                .IsEnabled
                ? default
                : OperationPerformanceCollector.Shared.Begin(new PerformanceWorkload(
                    traceName + ".Draw submission",
                    "CPU",
                    width,
                    height,
                    "BGRA"));
            bool submitted = false;
            try
            {
                // Invoke the draw event
                Draw?.Invoke(this, new PhysicalDrawEventArgs(
                    this,
                    graphicsDevice,
                    graphicsContext,
                    render));
                // submitted is only set when every Draw handler returned, so a throwing handler is
                // reported to the GPU timer as an unsuccessful span.
                submitted = true;
                submission.Complete();
            }
            finally
            {
                if (gpuSpan)
                    drawPerformance!.End(submitted);
                if (ui != 0)
                    ScopeUiWork.End("draw-" + TraceName, ui);
            }
            // Flushing submits the draw to the GPU before any copy or publication is attempted.
            graphicsContext.Flush();
            publicationPending = true;
            // Each draw produces a new revision, which the readback slots and publication counters
            // compare against.
            OutputRevision++;
            if (!cpuPublication)
                publicationPolicy.Drawn(Stopwatch.GetTimestamp());
            outputDrawStarted = ScopeUiWork.Start();
            if (publish)
                TryPublishImage();
            // Cleared only after a successful draw, so an exception leaves the surface invalidated
            // and the next present retries.
            invalidated = false;
        }
        catch (Exception ex)
        {
            // Draw and publication failures are recorded rather than thrown, so one bad frame does
            // not escape the composition callback.
            PublicationError = ex.ToString();
        }
    }

    internal event Action<long>? FramePublished;
    /// <summary>
    /// Forwards subscriptions straight to the publication policy's own event.
    /// </summary>
    internal event Action<ScopePublicationWindow> PublicationWindowObserved
    {
        add => publicationPolicy.Observed += value;
        remove => publicationPolicy.Observed -= value;
    }

    private void RecordPublication(long revision)
    {
        PublishedRevision = revision;
        long now = Stopwatch.GetTimestamp();
        // Only the shared path feeds the policy; bitmap publications are not part of its decision.
        if (!cpuPublication)
            publicationPolicy.Published(now);
        // Gap tracking and the event are skipped entirely when tracing is off and nobody listens.
        if (!SignalPathTrace.Enabled && FramePublished == null)
            return;
        FramePublished?.Invoke(now);
        if (lastPublication != 0)
            maximumPublicationGap = Math.Max(maximumPublicationGap, now - lastPublication);
        lastPublication = now;
    }

    private void TracePublication()
    {
        if (!SignalPathTrace.Enabled)
            return;
        {
            // Writes at most one summary per second per surface, then resets the gap maximum for
            // the next interval.
            if (Stopwatch.GetElapsedTime(traceAt).TotalSeconds >= 1)
            {
                SignalPathTrace.Write("presentation", $"pane={TraceName} path={(cpuPublication ? "bitmap" : "shared")} drawn={OutputRevision} published={PublishedFrames} lockMisses={lockMisses} maxGapMs={SignalPathTrace.Milliseconds(maximumPublicationGap):F1}");
                traceAt = Stopwatch.GetTimestamp();
                maximumPublicationGap = 0;
            }
        }
    }

    private void TryPublishImage()
    {
        try
        {
            TryPublishImageCore();
        }
        finally
        {
            TracePublication();
            // After every shared publication attempt, successful or not, the policy reviews the
            // counters; a true result abandons the shared image for good on this device.
            if (!cpuPublication && publicationPolicy.Observe(
                Stopwatch.GetTimestamp(),
                OutputRevision,
                PublishedFrames,
                lockMisses))
            {
                // Shared publication implies sharedImage is non-null.
#pragma warning disable CS8602
                sharedImage.IsFrontBufferAvailableChanged -= FrontBufferChanged;
                Source = null;
                BindImage(sharedImage, null);
                sharedImage.Dispose();
                sharedImage = null;
#pragma warning restore CS8602
                // Switching to the CPU path with rebind and invalidate set makes the next present
                // recreate the target with staging readbacks and bitmaps.
                cpuPublication = true;
                rebind = true;
                Invalidate();
                SignalPathTrace.Write(
                    "presentation-fallback",
                    $"pane={TraceName} shared-image publication could not keep up; using asynchronous bitmap publication");
            }
        }
    }

    private void TryPublishImageCore()
    {
        long ui = ScopeUiWork.Start();
        try
        {
            TryPublishImageCoreImpl();
        }
        finally
        {
            if (ui != 0)
                ScopeUiWork.End("publish-" + TraceName, ui);
        }
    }

    private void TryPublishImageCoreImpl()
    {
        // The CPU path handles its own readback queue and bitmap locking.
        if (cpuPublication)
        {
            PublishCpuImage();
            return;
        }
        long interop = ScopeUiWork.Start();
        bool locked;
        try
        {
            // A zero timeout keeps the UI thread from blocking on the compositor.
            locked = sharedImage!.TryLock(new Duration(TimeSpan.Zero));
        }
        finally
        {
            if (interop != 0)
                ScopeUiWork.End("shared-image-lock-" + TraceName, interop);
        }
        try
        {
            if (!locked)
            {
                // A miss leaves publicationPending set, so the next Rendering callback tries
                // again; the policy is told which revision was blocked.
                lockMisses++;
                publicationPolicy.Contended(OutputRevision);
                return;
            }
            // The whole back buffer is copied into the shared texture and flushed before WPF is
            // told the full area changed.
            graphicsContext!.CopyResource(sharedBuffer!, backBuffer!);
            graphicsContext.Flush();
            sharedImage.AddDirtyRect(
                new Int32Rect(0, 0, sharedImage.PixelWidth, sharedImage.PixelHeight));

            PublishedFrames++;
            RecordPublication(OutputRevision);
            // Only a completed copy clears the pending flag.
            publicationPending = false;
        }
        finally
        {
            long unlock = ScopeUiWork.Start();
            try
            {
                sharedImage.Unlock();
            }
            finally
            {
                if (unlock != 0)
                    ScopeUiWork.End("shared-image-unlock-" + TraceName, unlock);
            }
        }
    }

    /// <summary>
    /// Rotates to an idle bitmap when the displayed one is the current target,
    /// then tries a non-blocking WPF lock on the target bitmap.
    /// </summary>
    private bool TryLockBitmap()
    {
        // Rotation happens only when the bitmap about to be written is the one on screen. With
        // three bitmaps, the spare moves to the front, the third becomes the spare, and the
        // displayed one goes last.
        if (displaySpareBitmap != null
            && ReferenceEquals(Source, displayBitmap))
        {
            // Two buffers keep the next copy from waiting on the displayed frame.
            // A third buffer gives the displaced one more time before it is reused.
            if (displayThirdBitmap == null)
                (displayBitmap, displaySpareBitmap) = (displaySpareBitmap, displayBitmap);
            else
                (displayBitmap, displaySpareBitmap, displayThirdBitmap) =
                    (displaySpareBitmap, displayThirdBitmap, displayBitmap);
        }
        long diagnostic = PlaybackDiagnostics.Start();
        try
        {
            // Zero timeout again; a false result is counted by the caller as a lock miss.
            return displayBitmap!.TryLock(new Duration(TimeSpan.Zero));
        }
        finally
        {
            if (diagnostic != 0)
                PlaybackDiagnostics.Record("bitmap-lock-" + TraceName, diagnostic);
        }
    }

    private void UnlockBitmap()
    {
        long diagnostic = PlaybackDiagnostics.Start();
        try
        {
            displayBitmap!.Unlock();
        }
        finally
        {
            if (diagnostic != 0)
                PlaybackDiagnostics.Record("bitmap-unlock-" + TraceName, diagnostic);
        }
    }

    private void PublishCpuImage()
    {
        // Slot 0 exists only after the CPU path has created its target, so nothing can be read
        // back before that.
        if (displayReadbacks[0] == null)
            return;

        long now = Stopwatch.GetTimestamp();
        // A publish attempt needs a pending slot and either no composition gating, an offscreen
        // surface, or a Rendering callback whose composition time differs from the last bitmap
        // publication.
        bool publicationRequested =
            (!ScopeScheduling.CompositionBitmapPublication
            || OffscreenScopeRenderer.IsOffscreen(this)
            || compositionPublication && compositionTime != lastBitmapComposition)
            && (readbackPending[0] || readbackPending[1]);
        // Map-first order is used for frozen bitmaps and when configured; otherwise the WPF bitmap
        // is locked first and slots are mapped while it is held.
        if (frozenBitmapPublication || ScopeScheduling.MapBeforeBitmapLock)
        {
            if (publicationRequested && now >= bitmapRetryAt)
                PublishMappedReadback(now);
        }
        else if (publicationRequested && now >= bitmapRetryAt && TryLockBitmap())
        {
            try
            {
                // The newer slot is tried first. For revisions [7, 8] with 6 published, slot 1 is
                // tried and slot 0 only if slot 1 is not ready.
                int newer = readbackRevisions[0] < readbackRevisions[1] ? 1 : 0;
                for (int offset = 0; offset < displayReadbacks.Length; offset++)
                {
                    int index = offset == 0 ? newer : 1 - newer;
                    if (!readbackPending[index])
                        continue;
                    // Slots holding revisions already shown are cleared without mapping.
                    if (readbackRevisions[index] <= publishedReadbackRevision)
                    {
                        readbackPending[index] = false;
                        continue;
                    }

                    MappedSubresource mapped = new();
                    long diagnostic = PlaybackDiagnostics.Start();
                    long ui = ScopeUiWork.Start();
                    SharpGen.Runtime.Result result;
                    try
                    {
                        // DoNotWait makes Map return immediately with a status code when the GPU
                        // copy has not finished.
                        result = graphicsContext!.Map(
                            displayReadbacks[index]!,
                            0,
                            MapMode.Read,
                            MapFlags.DoNotWait,
                            out mapped);
                    }
                    finally
                    {
                        if (diagnostic != 0)
                            PlaybackDiagnostics.Record(
                                "bitmap-map-" + TraceName,
                                diagnostic);
                        if (ui != 0)
                            ScopeUiWork.End("bitmap-map-" + TraceName, ui);
                    }
                    // This status code is treated as not ready yet: the miss is counted, a short
                    // backoff is set, and the older slot is tried.
                    if (result.Code == unchecked((int)0x887A000A))
                    {
                        ReadbackNotReady++;
                        bitmapRetryAt = now + BitmapRetryTicks;
                        continue;
                    }
                    // Any other failure code is thrown after the diagnostics above are recorded.
                    result.CheckError();
                    try
                    {
                        CopyMappedBitmap(index, mapped);
                    }
                    finally
                    {
                        // The slot is unmapped and released for reuse even if the copy throws.
                        graphicsContext.Unmap(displayReadbacks[index]!, 0);
                        readbackPending[index] = false;
                    }
                    // At most one slot is published per call; the other remains pending or is
                    // cleared as stale below.
                    break;
                }
            }
            finally
            {
                // The bitmap lock is released whether or not any slot was mapped.
                UnlockBitmap();
            }
        }
        else if (publicationRequested && now >= bitmapRetryAt)
        {
            // Lock contention is counted and backed off by BitmapRetryTicks.
            BitmapLockMisses++;
            bitmapRetryAt = now + BitmapRetryTicks;
        }

        // After a publication, any slot at or below the shown revision is obsolete; with slots [7,
        // 8] and 8 published, slot 0 is freed.
        for (int index = 0; index < displayReadbacks.Length; index++)
            if (readbackRevisions[index] <= publishedReadbackRevision)
                readbackPending[index] = false;

        // The newest draw has not been copied yet; it is enqueued after the publish step, so what
        // is mapped now comes from earlier calls.
        if (readbackRevision != OutputRevision)
        {
            // Uses the first free slot; -1 means both still wait to be published.
            int target = !readbackPending[0] ? 0 : !readbackPending[1] ? 1 : -1;
            if (target >= 0)
            {
                // Slot 1 is created on first use with slot 0's staging description.
                displayReadbacks[target] ??= graphicsDevice!.CreateTexture2D(
                    displayReadbacks[0]!.Description);
                long diagnostic = PlaybackDiagnostics.Start();
                try
                {
                    bool performanceSpan = false;
                    if (OperationPerformanceCollector.Shared.IsEnabled)
                    {
                        readbackPerformance ??= GpuOperationPerformance.Create(
                            graphicsDevice,
                            graphicsContext);
                        performanceSpan = readbackPerformance!.Begin(new PerformanceWorkload(
                            TraceName + ".Desktop readback copy",
                            "",
                            TextureWidth,
                            TextureHeight,
                            "BGRA"));
                    }
                    bool succeeded = false;
                    try
                    {
                        // Copies the back buffer into staging on the GPU; the Flush below submits
                        // it so a later DoNotWait map can find it complete.
                        graphicsContext!.CopyResource(displayReadbacks[target]!, backBuffer!);
                        succeeded = true;
                    }
                    finally
                    {
                        if (performanceSpan)
                            readbackPerformance!.End(succeeded);
                    }
                    graphicsContext.Flush();
                }
                finally
                {
                    if (diagnostic != 0)
                        PlaybackDiagnostics.Record(
                            "bitmap-enqueue-" + TraceName,
                            diagnostic);
                }
                // Records which revision the slot holds and when the copy was queued, for the
                // latency measurements in CopyMappedBitmap.
                readbackRevisions[target] = readbackRevision = OutputRevision;
                readbackPending[target] = true;
                readbackStarted[target] = ScopeUiWork.Start();
                readbackDrawStarted[target] = outputDrawStarted;
            }
            else
            {
                // Both slots busy: the newest output is kept for a later call, because
                // readbackRevision still differs from OutputRevision.
                ReadbackSlotsFull++;
            }
        }
        // Publication stays pending while any slot is queued or the newest draw has not been
        // copied.
        publicationPending = readbackPending[0] || readbackPending[1]
            || readbackRevision != OutputRevision;
    }

    private unsafe void CopyMappedBitmap(int index, MappedSubresource mapped)
    {
        long ui = ScopeUiWork.Start();
        try
        {
    // Destination rows are tightly packed at four bytes per pixel; the source row pitch may be
    // larger.
    int rowBytes = TextureWidth * 4;
            if (frozenBitmapPublication)
            {
                int stride = checked((int)mapped.RowPitch);
                BitmapSource snapshot = BitmapSource.Create(TextureWidth, TextureHeight,
                    96, 96, PixelFormats.Pbgra32, null, mapped.DataPointer,
                    checked((TextureHeight - 1) * stride + rowBytes), stride);
                // The frozen snapshot owns a copy of the pixels, so the staging texture can be
                // unmapped straight afterwards.
                snapshot.Freeze();
                Source = snapshot;
            }
            else
            {
                // Writes into the WriteableBitmap's back buffer row by row; the caller holds that
                // bitmap's lock through TryLockBitmap.
                for (int row = 0; row < TextureHeight; row++)
#pragma warning disable CS0618
                    Buffer.MemoryCopy(
                        (byte*)mapped.DataPointer + row * (int)mapped.RowPitch,
                        (byte*)displayBitmap!.BackBuffer + row * displayBitmap.BackBufferStride,
                        rowBytes,
                        rowBytes);
                displayBitmap!.AddDirtyRect(new Int32Rect(0, 0, TextureWidth, TextureHeight));
#pragma warning restore CS0618
                // After rotation the written bitmap may not be the displayed one yet, so Source is
                // switched to it.
                if (!ReferenceEquals(Source, displayBitmap))
                    Source = displayBitmap;
            }
            // Marks the revision as shown, which lets PublishCpuImage discard older slots, and
            // clears any backoff.
            publishedReadbackRevision = readbackRevisions[index];
            bitmapRetryAt = 0;
            // Recorded only for composition callbacks, so the gating in PublishCpuImage allows one
            // bitmap per composition time.
            if (compositionPublication)
                lastBitmapComposition = compositionTime;
            PublishedFrames++;
            RecordPublication(publishedReadbackRevision);
            // This captures the reusable staging texture's up-to-two-frame response delay.
            if (readbackStarted[index] != 0)
                ScopeUiWork.End("desktop-transfer-age-" + TraceName, readbackStarted[index]);
            // This captures the complete draw-to-presentation path of the same revision.
            if (readbackDrawStarted[index] != 0)
                ScopeUiWork.End("draw-to-publication-" + TraceName, readbackDrawStarted[index]);
        }
        finally
        {
            if (ui != 0)
                ScopeUiWork.End("bitmap-copy-" + TraceName, ui);
        }
    }

    private void PublishMappedReadback(long now)
    {
        int newer = readbackRevisions[0] < readbackRevisions[1] ? 1 : 0;
        for (int offset = 0; offset < displayReadbacks.Length; offset++)
        {
            int index = offset == 0 ? newer : 1 - newer;
            // Skips idle slots and slots already shown; unlike the lock-first path, stale slots
            // are left for the sweep in PublishCpuImage.
            if (!readbackPending[index] || readbackRevisions[index] <= publishedReadbackRevision)
                continue;

            MappedSubresource mapped = new();
            long ui = ScopeUiWork.Start();
            long diagnostic = PlaybackDiagnostics.Start();
            SharpGen.Runtime.Result result;
            try
            {
                result = graphicsContext!.Map(
                    displayReadbacks[index]!, 0, MapMode.Read,
                    MapFlags.DoNotWait, out mapped);
            }
            finally
            {
                if (ui != 0)
                    ScopeUiWork.End("bitmap-map-" + TraceName, ui);
                if (diagnostic != 0)
                    PlaybackDiagnostics.Record("bitmap-map-" + TraceName, diagnostic);
            }
            // Same not-ready handling as the lock-first path: count, back off, then try the older
            // slot.
            if (result.Code == unchecked((int)0x887A000A))
            {
                ReadbackNotReady++;
                bitmapRetryAt = now + BitmapRetryTicks;
                continue;
            }
            result.CheckError();
            try
            {
                if (frozenBitmapPublication)
                {
                    CopyMappedBitmap(index, mapped);
                    readbackPending[index] = false;
                }
                else if (TryLockBitmap())
                {
                    try
                    {
                        CopyMappedBitmap(index, mapped);
                        readbackPending[index] = false;
                    }
                    finally
                    {
                        UnlockBitmap();
                    }
                }
                else
                {
                    BitmapLockMisses++;
                    bitmapRetryAt = now + BitmapRetryTicks;
                }
            }
            finally
            {
                // The mapping is always released, whether the copy ran, the lock failed or an
                // exception occurred.
                graphicsContext!.Unmap(displayReadbacks[index]!, 0);
            }
            // Stops after the first mapped slot even when the lock failed, leaving the retry to a
            // later call.
            break;
        }
    }

    internal void ReleaseOffscreenResources()
    {
        Stop();
    }

    private void Stop()
    {
        // Event handlers are removed before the device check, so a Stop that runs before Start, or
        // more than once, still leaves no handler attached.
        CompositionTarget.Rendering -= Present;
        if (ownerWindow != null)
            ownerWindow.Closed -= Closed;
        ownerWindow = null;
        // Stop can be called redundantly before Start has acquired a device.
        if (graphicsDevice == null)
            return;

        try
        {
            // Listeners release their resources while the device is still alive; the finally block
            // tears down the surface even if a listener throws.
            UnloadContent?.Invoke(this, new DrawingSurfaceEventArgs(graphicsDevice, graphicsContext!));
        }
        finally
        {
            // Source is cleared before the shared image or bitmaps are released so WPF stops
            // displaying them.
            Source = null;
            if (sharedImage != null)
            {
                sharedImage.IsFrontBufferAvailableChanged -= FrontBufferChanged;
                if (sharedImage != null)
#pragma warning disable CS8602
                    BindImage(sharedImage, null);
                sharedImage.Dispose();
                sharedImage = null;
#pragma warning restore CS8602
            }
            // Unbinding the render target before disposal keeps the context from holding released
            // views.
            graphicsContext?.OMSetRenderTargets((ID3D11RenderTargetView?)null);
            ColorTextureView?.Dispose();
            ColorTextureView = null;
            backBuffer?.Dispose();
            backBuffer = null;
            sharedBuffer?.Dispose();
            sharedBuffer = null;
            foreach (var readback in displayReadbacks)
                readback?.Dispose();
            Array.Clear(displayReadbacks);
            displayBitmap = displaySpareBitmap = displayThirdBitmap = null;
            Array.Clear(readbackPending);
            Array.Clear(readbackRevisions);
            // Revision bookkeeping restarts, matching the state a fresh Start and first draw
            // expect.
            readbackRevision = publishedReadbackRevision = -1L;
            bitmapRetryAt = 0L;
            drawPerformance?.Dispose();
            drawPerformance = null;
            readbackPerformance?.Dispose();
            readbackPerformance = null;
            graphicsContext = null;
            graphicsDevice = null;
            // The device stops tracking this surface's analysis state before the reference is
            // disposed.
            graphics!.ForgetAnalysis(this);
            graphics.Dispose();
            graphics = null;
            TextureHeight = TextureWidth = 0;
            // A later Start will redraw immediately, and no stale publication is pending.
            invalidated = true;
            publicationPending = false;
        }
    }

    /// <summary>
    /// Binding uses the image source's SetRenderTargetDX10 method, looked up once by reflection
    /// including non-public members and wrapped in a delegate; passing null unbinds the texture.
    /// </summary>
    private static readonly Action<D3D11ImageSource, ID3D11Texture2D?> BindImage = typeof(D3D11ImageSource)
        .GetMethod("SetRenderTargetDX10",
            System.Reflection.BindingFlags.Instance
            | System.Reflection.BindingFlags.Public
            | System.Reflection.BindingFlags.NonPublic)!
        .CreateDelegate<Action<D3D11ImageSource, ID3D11Texture2D?>>();
    /// <summary>
    /// Stopwatch.Frequency ticks per second divided by 250 gives a 4 ms backoff, with at least one
    /// tick on very coarse timers.
    /// </summary>
    private static readonly long BitmapRetryTicks = Math.Max(1, Stopwatch.Frequency / 250);
}

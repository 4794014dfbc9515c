/*
 * Composites a list of output layers into one BGRA8 image on a Direct3D 11 device and reads it
 * back into a reusable CPU byte array. Compose clears a render target and draws each layer's
 * chrome, CPU-uploaded content, shared GPU content and overlay into its viewport. It can pass the
 * result through a cube LUT, then copies it into one of two staging textures and maps that back
 * into pixels. The pipelined path keeps up to two copies in flight and returns the previous image
 * while the newest is still on the GPU. Uploaded and opened textures are cached per frame, idle
 * pools are capped at eight entries and 64 MiB, and an unchanged layer list returns the last
 * pixels without drawing.
 */
using BroadcastMonitor.Core;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Rect = System.Windows.Rect;
using MapFlags = Vortice.Direct3D11.MapFlags;

namespace BroadcastMonitor.Scopes;

public sealed class GpuOutputCompositor : IDisposable
{
    private readonly int width;
    private readonly int height;
    /// <summary>
    /// Two readback slots used as a ring; slot 0 is made in the constructor, slot 1 only when a
    /// second copy is queued while the first is still pending.
    /// </summary>
    private readonly ID3D11Texture2D[] staging = new ID3D11Texture2D[2];
    /// <summary>
    /// Upload textures for CPU frames drawn in the last composed pass, keyed by frame so an
    /// unchanged frame is not uploaded again.
    /// </summary>
    private readonly Dictionary<ScopeFrame, Upload> uploads = [];
    /// <summary>
    /// Released uploads kept for reuse, at most eight and 64 MiB in total.
    /// </summary>
    private readonly List<Upload> idleUploads = [];
    private GpuOutputLut? outputLut;
    private CubeLut? lut;
    /// <summary>
    /// Copy of the layers last drawn, cleared whenever a new pass starts so a failed pass is never
    /// taken for a cached one.
    /// </summary>
    private OutputLayer[] lastLayers = [];
    /// <summary>
    /// Shared uploads whose keyed mutex the pipelined path holds for the whole pass; emptied in
    /// Compose's finally.
    /// </summary>
    private readonly List<SharedUpload> heldSharedUploads = [];
    /// <summary>
    /// Scratch collections reused by each Compose call to find cached uploads that the new layer
    /// list no longer references.
    /// </summary>
    private readonly HashSet<GpuScopeFrame> activeGpuFrames = [];
    private readonly HashSet<ScopeFrame> activeCpuFrames = [];
    private readonly List<GpuScopeFrame> staleGpuFrames = [];
    private readonly List<ScopeFrame> staleCpuFrames = [];
    /// <summary>
    /// Last read-back image, width*height*4 bytes in B8G8R8A8 order with no row padding; every
    /// Compose call returns this same array.
    /// </summary>
    private readonly byte[] pixels;
    private ID3D11Device? device;
    private ID3D11DeviceContext? context;
    private ID3D11Texture2D? target;
    /// <summary>
    /// Index of the oldest staging slot still waiting to be mapped.
    /// </summary>
    private int readbackHead;
    /// <summary>
    /// Copies queued into staging and not yet read back, from zero to staging.Length.
    /// </summary>
    private int pendingReadbacks;
    private ID3D11RenderTargetView? targetView;
    private ID3D11VertexShader? vertex;
    private ID3D11PixelShader? pixel;
    private ID3D11PixelShader? overlayPixel;
    private ID3D11SamplerState? sampler;
    private ID3D11BlendState? overlayBlend;
    private bool hasLastLayers, hasPixels;
    private long mapTicks, copyTicks;
    private readonly Dictionary<GpuScopeFrame, SharedUpload> sharedUploads = [];
    /// <summary>
    /// Opened shared textures whose frames left the layer list, kept open so a returning frame
    /// needn't be reopened.
    /// </summary>
    private readonly Dictionary<GpuScopeFrame, SharedUpload> idleSharedUploads = [];
    /// <summary>
    /// notReady counts maps that found the copy unfinished; sharedNotReady counts pipelined passes
    /// dropped because a keyed mutex was not free at once.
    /// </summary>
    private long sharedTicks, notReady, sharedNotReady;

    /// <summary>
    /// Drains every queued readback first so images copied with the old LUT land before the switch;
    /// clearing hasLastLayers forces the next Compose to redraw even for identical layers.
    /// </summary>
    public void SetLut(CubeLut? value)
    {
        if (ReferenceEquals(lut, value)) return;
        while (pendingReadbacks > 0) Readback(true);
        lut = value;
        hasLastLayers = false;
        // While any LUT is set the GPU LUT helper is kept; Compose recreates it on demand.
        if (value is null) { outputLut?.Dispose(); outputLut = null; }
    }

    /// <summary>
    /// Counters hold Stopwatch ticks; ticks × 1000 / Frequency gives milliseconds, e.g. 20,000
    /// ticks at 10 MHz is 2 ms.
    /// </summary>
    public OutputReadbackStatistics Statistics => new(
        ReadbackCount, Interlocked.Read(ref notReady),
        Interlocked.Read(ref mapTicks) * 1000.0 / Stopwatch.Frequency,
        Interlocked.Read(ref copyTicks) * 1000.0 / Stopwatch.Frequency,
        Interlocked.Read(ref sharedTicks) * 1000.0 / Stopwatch.Frequency,
        Interlocked.Read(ref sharedNotReady));

    /// <summary>
    /// Incremented once per image copied into pixels.
    /// </summary>
    internal long ReadbackCount { get; private set; }
    /// <summary>
    /// Changes only when pixels receives a new image, so callers can compare it to tell whether the
    /// returned array changed.
    /// </summary>
    public long CompositionRevision => ReadbackCount;
    /// <summary>
    /// Counts shared textures opened from a handle, not those revived from the idle pool.
    /// </summary>
    internal long SharedOpenCount { get; private set; }
    public GpuOutputCompositor(int width, int height)
    {
        this.width = width; this.height = height;
        // checked makes an oversized image throw OverflowException instead of allocating a
        // wrong-sized array; 1920x1080 gives 8,294,400 bytes.
        pixels = new byte[checked(width * height * 4)];
        // Any failure disposes whatever was created so far before rethrowing; Dispose tolerates
        // the null fields.
        try
        {
            // BGRA support is requested because every texture here uses B8G8R8A8_UNorm.
            D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport,
                [FeatureLevel.Level_11_0], out device, out _, out context).CheckError();
            target = device.CreateTexture2D(Description(width, height,
                BindFlags.RenderTarget | BindFlags.ShaderResource));
            targetView = device.CreateRenderTargetView(target);
            // Staging copies match the target's size and format but are CPU-readable and bind to
            // nothing.
            var stage = Description(width, height, BindFlags.None);
            stage.Usage = ResourceUsage.Staging;
            stage.CPUAccessFlags = CpuAccessFlags.Read;
            staging[0] = device.CreateTexture2D(stage);
            var shader = Path.Combine(AppContext.BaseDirectory, "Shaders", "BitmapPresenter.hlsl");
            vertex = device.CreateVertexShader(ScopeShaderPreparation.Get(shader, "VSMain", "vs_4_0").Span);
            pixel = device.CreatePixelShader(ScopeShaderPreparation.Get(shader, "PSOutput", "ps_4_0").Span);
            overlayPixel = device.CreatePixelShader(ScopeShaderPreparation.Get(shader, "PSOutputOverlay", "ps_4_0").Span);
            sampler = device.CreateSamplerState(SamplerDescription.LinearClamp);
            // Premultiplied-alpha over: result = source + destination × (1 − source alpha), for
            // color and alpha alike; source red 0.5 with alpha 0.5 over white gives red 1.0, green
            // and blue 0.5.
            var blend = BlendDescription.Opaque;
            blend.RenderTarget[0].BlendEnable = true;
            blend.RenderTarget[0].SourceBlend = Blend.One;
            blend.RenderTarget[0].DestinationBlend = Blend.InverseSourceAlpha;
            blend.RenderTarget[0].SourceBlendAlpha = Blend.One;
            blend.RenderTarget[0].DestinationBlendAlpha = Blend.InverseSourceAlpha;
            overlayBlend = device.CreateBlendState(blend);
        }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// Single-mip, non-multisampled B8G8R8A8_UNorm texture of the given size; callers add usage and
    /// CPU access.
    /// </summary>
    private static Texture2DDescription Description(int width, int height, BindFlags bind) => new()
    {
        Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
        Format = Vortice.DXGI.Format.B8G8R8A8_UNorm, SampleDescription = new(1, 0), BindFlags = bind
    };
    /// <summary>
    /// Waits for the GPU and returns the image for exactly these layers.
    /// </summary>
    public byte[] Compose(IReadOnlyList<OutputLayer> layers) => Compose(layers, false);
    /// <summary>
    /// May return the image of an earlier pass while the current one is still being copied.
    /// </summary>
    public byte[] ComposePipelined(IReadOnlyList<OutputLayer> layers) => Compose(layers, true);
    private byte[] Compose(IReadOnlyList<OutputLayer> layers, bool pipeline)
    {
        ObjectDisposedException.ThrowIf(context is null, this);
        // Collects finished copies: the blocking path waits on each, the pipelined path stops at
        // the first still busy.
        while (pendingReadbacks > 0 && Readback(!pipeline)) { }
        // Both staging slots still busy: nothing can be queued, so the last image is returned
        // without drawing.
        if (pendingReadbacks == staging.Length) return pixels;
        // Unchanged layers, compared with !=, skip drawing; in the pipelined path pixels may lag
        // one pass until the queued copy is read.
        if (hasLastLayers && SameLayers(layers)) return pixels;
        // Invalidated up front so an exception or early return below forces the next call to
        // redraw.
        hasLastLayers = false;
        Array.Clear(lastLayers);
        for (var index = 0; index < layers.Count; index++)
        {
            var layer = layers[index];
            if (layer.GpuContent is not null) activeGpuFrames.Add(layer.GpuContent);
            if (layer.Chrome is not null) activeCpuFrames.Add(layer.Chrome);
            if (layer.Content is not null) activeCpuFrames.Add(layer.Content);
            if (layer.Overlay is not null) activeCpuFrames.Add(layer.Overlay);
        }
        foreach (var key in sharedUploads.Keys)
            if (!activeGpuFrames.Contains(key)) staleGpuFrames.Add(key);
        foreach (var key in uploads.Keys)
            if (!activeCpuFrames.Contains(key)) staleCpuFrames.Add(key);
        activeGpuFrames.Clear();
        activeCpuFrames.Clear();
        try
        {
            // A stale shared texture drops its frame lease but may be parked. Idle entries are
            // evicted in the dictionary's enumeration order until fewer than eight remain and the
            // total plus this one fits 64 MiB (67,108,864 bytes); eight 1920x1080 frames take
            // 66,355,200, so the count limit binds first. A texture over 64 MiB alone is disposed.
            foreach (var key in staleGpuFrames)
            {
                sharedUploads.Remove(key, out var upload);
                upload!.ReleaseFrame();
                var bytes = (long)key.Width * key.Height * 4L;
                var retained = 0L;
                foreach (var retainedKey in idleSharedUploads.Keys) retained += (long)retainedKey.Width * retainedKey.Height * 4L;
                while (idleSharedUploads.Count > 0 && (idleSharedUploads.Count >= 8 || retained + bytes > 64 << 20))
                {
                    GpuScopeFrame? oldest = null;
                    foreach (var retainedKey in idleSharedUploads.Keys) { oldest = retainedKey; break; }
                    idleSharedUploads.Remove(oldest!, out var retainedUpload);
                    retainedUpload!.Dispose();
                    retained -= (long)oldest!.Width * oldest.Height * 4L;
                }
                if (bytes <= 64 << 20) idleSharedUploads.Add(key, upload);
                else upload.Dispose();
            }
            // Unlike the shared pool nothing is evicted here: the released upload is parked only
            // if fewer than eight are idle and it fits under 64 MiB with them.
            foreach (var key in staleCpuFrames)
            {
                uploads.Remove(key, out var upload);
                upload!.ReleaseFrame();
                var retained = 0L;
                foreach (var idle in idleUploads) retained += (long)idle.Texture!.Description.Width * idle.Texture.Description.Height * 4L;
                var bytes = (long)upload.Texture!.Description.Width * upload.Texture.Description.Height * 4L;
                if (idleUploads.Count < 8 && retained + bytes <= 64 << 20) idleUploads.Add(upload);
                else upload.Dispose();
            }
        }
        finally { staleGpuFrames.Clear(); staleCpuFrames.Clear(); }
        try
        {
            // After the first image, pipelined passes try every shared texture's mutex with zero
            // timeout before drawing; if one is busy the whole pass is dropped and the last image
            // returned, the finally releasing those already taken.
            if (pipeline && hasPixels)
            {
                foreach (var layer in layers)
                {
                    if (layer.GpuContent is null) continue;
                    var upload = Shared(layer.GpuContent);
                    // Layers showing the same GPU frame share one upload, so its mutex is taken
                    // once.
                    if (upload.Locked) continue;
                    var acquired = GpuScopeFrame.AcquireMutex(upload.Mutex, 1, 0);
                    // 258 is WAIT_TIMEOUT and 128 WAIT_ABANDONED, the standard wait results.
                    if (acquired.Code == 258) { Interlocked.Increment(ref sharedNotReady); return pixels; }
                    if (acquired.Code == 128) throw new InvalidOperationException("Output texture synchronization failed.");
                    acquired.CheckError();
                    upload.Locked = true;
                    heldSharedUploads.Add(upload);
                }
            }
            context.OMSetRenderTargets(targetView);
            // Opaque black fills areas no layer covers.
            context.ClearRenderTargetView(targetView!, new Color4(0, 0, 0, 1));
            context.IASetPrimitiveTopology(Vortice.Direct3D.PrimitiveTopology.TriangleList);
            context.VSSetShader(vertex);
            context.PSSetShader(pixel);
            context.PSSetSampler(0, sampler);
            // Per layer, chrome goes to Bounds, then CPU content, GPU content and overlay to
            // ContentBounds, each drawn over the earlier.
            for (var index = 0; index < layers.Count; index++)
            {
                var layer = layers[index];
                if (layer.Chrome is not null) Draw(layer.Chrome, layer.Bounds);
                if (layer.Content is not null)
                {
                    // Premultiplied content blends over the chrome, other content overwrites it;
                    // opaque state is restored for the next draw.
                    SetContentAlpha(layer.Content.AlphaMode);
                    Draw(layer.Content, layer.ContentBounds);
                    SetContentAlpha(ScopeAlphaMode.Opaque);
                }
                if (layer.GpuContent is not null)
                {
                    SetContentAlpha(layer.GpuContent.AlphaMode);
                    DrawShared(layer.GpuContent, layer.ContentBounds);
                    SetContentAlpha(ScopeAlphaMode.Opaque);
                }
                if (layer.Overlay is not null)
                {
                    // Overlays always use the premultiplied blend, whatever their frame's alpha
                    // mode.
                    context.PSSetShader(overlayPixel);
                    context.OMSetBlendState(overlayBlend);
                    Draw(layer.Overlay, layer.ContentBounds);
                    context.OMSetBlendState(null);
                    context.PSSetShader(pixel);
                }
            }
        }
        finally
        {
            // Every held mutex is released and unmarked even if one release throws; only the first
            // error is rethrown, after all are tried.
            Exception? releaseError = null;
            foreach (var upload in heldSharedUploads)
            {
                try { upload.Mutex.ReleaseSync(1); }
                catch (Exception exception) { releaseError ??= exception; }
                finally { upload.Locked = false; }
            }
            heldSharedUploads.Clear();
            if (releaseError is not null)
                throw new InvalidOperationException("Could not release output texture synchronization.", releaseError);
        }
        context.PSUnsetShaderResource(0);
        // First free slot after the pending ones, e.g. head 1 with one pending gives slot 0.
        var next = (readbackHead + pendingReadbacks) % staging.Length;
        staging[next] ??= device!.CreateTexture2D(staging[0].Description);
        // With a LUT the copy comes from the LUT helper's output, created on first use, instead of
        // the raw target.
        var scopeTexture = lut is null ? target! : (outputLut ??= new(device!, context)).Apply(target!, lut);
        context.CopyResource(staging[next], scopeTexture);
        pendingReadbacks++;
        if (lastLayers.Length != layers.Count) lastLayers = new OutputLayer[layers.Count];
        for (var index = 0; index < layers.Count; index++) lastLayers[index] = layers[index];
        hasLastLayers = true;
        // Pipelined calls after the first only flush and return the earlier image; the first
        // pipelined call and every blocking call read the new copy now.
        if (pipeline && hasPixels) context.Flush(); else Readback(true);
        return pixels;
    }

    /// <summary>
    /// Maps the oldest pending slot into pixels; with wait false it returns false instead of
    /// blocking on an unfinished copy.
    /// </summary>
    private bool Readback(bool wait)
    {
        var start = Stopwatch.GetTimestamp();
        var result = context!.Map(staging[readbackHead], 0, MapMode.Read,
            wait ? MapFlags.None : MapFlags.DoNotWait, out var map);
        Interlocked.Add(ref mapTicks, Stopwatch.GetTimestamp() - start);
        // 0x887A000A is DXGI_ERROR_WAS_STILL_DRAWING, which only a DoNotWait map reports.
        if (result.Code == unchecked((int)0x887A000A)) { Interlocked.Increment(ref notReady); return false; }
        result.CheckError();
        start = Stopwatch.GetTimestamp();
        try
        {
            // Rows may be padded: a pitch of width*4 allows one copy, otherwise each row is copied
            // alone, e.g. width 1000 with pitch 4096 takes 4000 bytes from every 4096.
            if ((long)map.RowPitch == width * 4) Marshal.Copy(map.DataPointer, pixels, 0, pixels.Length);
            else for (var y = 0; y < height; y++)
                Marshal.Copy(map.DataPointer + y * (int)map.RowPitch, pixels, y * width * 4, width * 4);
        }
        finally { context.Unmap(staging[readbackHead], 0); Interlocked.Add(ref copyTicks, Stopwatch.GetTimestamp() - start); }
        pendingReadbacks--;
        // With nothing pending the head resets to 0, so the next copy starts the ring at slot 0.
        readbackHead = pendingReadbacks == 0 ? 0 : (readbackHead + 1) % staging.Length;
        hasPixels = true;
        ReadbackCount++;
        return true;
    }
    private bool SameLayers(IReadOnlyList<OutputLayer> layers)
    {
        if (layers.Count != lastLayers.Length) return false;
        for (var index = 0; index < layers.Count; index++)
            if (layers[index] != lastLayers[index]) return false;
        return true;
    }
    /// <summary>
    /// Premultiplied selects the overlay shader with the over blend; any other mode, the plain
    /// shader with blending off.
    /// </summary>
    private void SetContentAlpha(ScopeAlphaMode mode)
    {
        context!.PSSetShader(mode == ScopeAlphaMode.Premultiplied ? overlayPixel : pixel);
        context.OMSetBlendState(mode == ScopeAlphaMode.Premultiplied ? overlayBlend : null);
    }

    private void Draw(ScopeFrame frame, Rect bounds)
    {
        // Degenerate bounds are skipped before any upload is made.
        if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0) return;
        if (!uploads.TryGetValue(frame, out var upload))
        {
            // Prefers an idle upload of the same size, then the first idle one (Set recreates its
            // texture), then a new one.
            var found = -1;
            for (var index = 0; index < idleUploads.Count; index++)
            {
                var description = idleUploads[index].Texture!.Description;
                if ((long)description.Width == frame.Width && (long)description.Height == frame.Height)
                { found = index; break; }
            }
            if (found < 0 && idleUploads.Count > 0) found = 0;
            if (found >= 0)
            {
                upload = idleUploads[found];
                idleUploads.RemoveAt(found);
            }
            else upload = new Upload();
            // A failed upload is disposed and not cached, so the next call retries.
            try
            {
                upload.Set(device!, context!, frame);
                uploads.Add(frame, upload);
            }
            catch { upload.Dispose(); throw; }
        }
        // The viewport places the three-vertex draw over bounds; no vertex buffer is bound here.
        context!.RSSetViewport((float)bounds.X, (float)bounds.Y, (float)bounds.Width, (float)bounds.Height);
        context.PSSetShaderResource(0, upload.View);
        context.Draw(3, 0);
        context.PSUnsetShaderResource(0);
    }

    /// <summary>
    /// Returns the active upload, revives an idle one with a fresh frame lease, or opens the shared
    /// handle anew.
    /// </summary>
    private SharedUpload Shared(GpuScopeFrame frame)
    {
        if (!sharedUploads.TryGetValue(frame, out var upload))
        {
            if (idleSharedUploads.Remove(frame, out upload)) upload.AcquireFrame();
            else { upload = new(device!, frame); SharedOpenCount++; }
            sharedUploads.Add(frame, upload);
        }
        return upload;
    }
    private void DrawShared(GpuScopeFrame frame, Rect bounds)
    {
        if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0) return;
        var upload = Shared(frame);
        // Locked means Compose holds the mutex for the pass; otherwise it is taken here with a
        // 1000 ms wait, and a timeout or abandoned wait throws.
        if (!upload.Locked)
        {
            var start = Stopwatch.GetTimestamp();
            const uint mutexKey = 1, mutexTimeout = 1000;
            var acquired = GpuScopeFrame.AcquireMutex(upload.Mutex, mutexKey, mutexTimeout);
            Interlocked.Add(ref sharedTicks, Stopwatch.GetTimestamp() - start);
            if (acquired.Code == 258 || acquired.Code == 128)
                throw new InvalidOperationException("Output texture synchronization failed.");
            acquired.CheckError();
        }
        // The finally releases key 1 only when this method acquired it; Compose releases pre-held
        // mutexes.
        try
        {
            context!.RSSetViewport((float)bounds.X, (float)bounds.Y, (float)bounds.Width, (float)bounds.Height);
            context.PSSetShaderResource(0, upload.View);
            context.Draw(3, 0);
            context.PSUnsetShaderResource(0);
        }
        finally { if (!upload.Locked) upload.Mutex.ReleaseSync(1); }
    }
    /// <summary>
    /// Clears pipeline state first, releases views before their textures, and the context and
    /// device last.
    /// </summary>
    public void Dispose()
    {
        hasLastLayers = false; Array.Clear(lastLayers);
        context?.ClearState();
        outputLut?.Dispose(); outputLut = null;
        overlayBlend?.Dispose(); overlayBlend = null;
        overlayPixel?.Dispose(); overlayPixel = null;
        foreach (var upload in sharedUploads.Values) upload.Dispose();
        sharedUploads.Clear();
        foreach (var upload in idleSharedUploads.Values) upload.Dispose();
        idleSharedUploads.Clear();
        foreach (var upload in uploads.Values) upload.Dispose();
        uploads.Clear();
        foreach (var upload in idleUploads) upload.Dispose();
        idleUploads.Clear();
        sampler?.Dispose(); sampler = null;
        vertex?.Dispose(); vertex = null;
        pixel?.Dispose(); pixel = null;
        targetView?.Dispose(); targetView = null;
        foreach (var item in staging) item?.Dispose();
        Array.Clear(staging);
        target?.Dispose(); target = null;
        context?.Dispose(); context = null;
        device?.Dispose(); device = null;
    }

    /// <summary>
    /// Shared texture opened from a GpuScopeFrame with its view and keyed mutex, plus a frame lease
    /// that can be dropped and retaken while the texture stays open.
    /// </summary>
    private sealed class SharedUpload : IDisposable
    {
        public readonly GpuScopeFrame Frame;
        public readonly ID3D11Texture2D Texture;
        public readonly ID3D11ShaderResourceView View;
        public readonly IDXGIKeyedMutex Mutex;
        private bool leased;
        /// <summary>
        /// Set while Compose holds the mutex across a pipelined pass.
        /// </summary>
        public bool Locked;
        /// <summary>
        /// The lease is taken before opening the handle; on failure Dispose drops it and the
        /// null-conditional calls skip what was never created.
        /// </summary>
        public SharedUpload(ID3D11Device device, GpuScopeFrame frame)
        {
            Frame = frame;
            AcquireFrame();
            try
            {
                Texture = device.OpenSharedResource<ID3D11Texture2D>(frame.SharedHandle);
                View = device.CreateShaderResourceView(Texture);
                Mutex = Texture.QueryInterface<IDXGIKeyedMutex>();
            }
            catch { Dispose(); throw; }
        }
        /// <summary>
        /// leased pairs each Acquire with one Dispose of the frame, so repeated calls are harmless.
        /// </summary>
        public void AcquireFrame()
        {
            if (!leased) { Frame.Acquire(); leased = true; }
        }
        public void ReleaseFrame()
        {
            if (!leased) return;
            leased = false;
            Frame.Dispose();
        }
        public void Dispose()
        {
            Mutex?.Dispose(); View?.Dispose(); Texture?.Dispose();
            ReleaseFrame();
        }
    }

    /// <summary>
    /// Reusable shader-readable texture holding one CPU frame's pixels and a lease on that frame.
    /// </summary>
    private sealed class Upload : IDisposable
    {
        public ID3D11Texture2D? Texture;
        public ID3D11ShaderResourceView? View;
        private ScopeFrame? frame;
        /// <summary>
        /// Returns at once if this frame is already uploaded; the texture is rebuilt only on a size
        /// change, whose Dispose also drops the old lease. Pixels are copied with RowBytes as
        /// source pitch, then the lease moves to the new frame.
        /// </summary>
        public void Set(ID3D11Device device, ID3D11DeviceContext context, ScopeFrame value)
        {
            if (ReferenceEquals(frame, value)) return;
            if (Texture is null || (long)Texture.Description.Width != value.Width ||
                (long)Texture.Description.Height != value.Height)
            {
                Dispose();
                Texture = device.CreateTexture2D(Description(value.Width, value.Height, BindFlags.ShaderResource));
                View = device.CreateShaderResourceView(Texture);
            }
            context.UpdateSubresource<byte>(value.Pixels.Span, Texture, 0, (uint)value.RowBytes);
            frame?.Dispose(); frame = value.Acquire();
        }
        public void ReleaseFrame()
        {
            frame?.Dispose(); frame = null;
        }
        /// <summary>
        /// After Dispose the upload can be Set again, since Set recreates a missing texture.
        /// </summary>
        public void Dispose()
        {
            ReleaseFrame();
            View?.Dispose(); View = null; Texture?.Dispose(); Texture = null;
        }
    }
}

/*
 * Uploads CPU video frames into Direct3D 11 textures and recycles those textures through a small
 * per-device pool. GpuTexturePool.Rent may send a frame that carries a LUT to a resident LUT
 * processor. Otherwise it reuses an idle texture with matching row bytes and height, or creates
 * one, and then copies the pixels in, padding rows when needed. Disposing a rented GpuFrameTexture
 * hands it back to its pool once, and the pool either keeps it idle or destroys it. Disposing the
 * pool destroys the idle textures and the resident processor, and any later Rent throws.
 */
using System.Buffers;
using System.Threading;
using BroadcastMonitor.Core;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Feature = Vortice.Direct3D11.Feature;

namespace BroadcastMonitor.Scopes;

internal sealed class GpuFrameTexture : IDisposable
{
    /// <summary>
    /// Non-null while the texture is rented. Dispose swaps it to null atomically, so a second
    /// Dispose does nothing, and Reuse sets it again when the pool hands the texture out once more.
    /// </summary>
    private GpuTexturePool? pool;

    public ID3D11Texture2D Texture { get; }
    public ID3D11ShaderResourceView View { get; }
    public ID3D11UnorderedAccessView? Write { get; }
    public int RowBytes { get; }
    public int Height { get; }

    public GpuFrameTexture(GpuTexturePool pool, ID3D11Device device, int rowBytes, int height, bool output,
        bool packedOutput = false)
    {
        this.pool = pool;
        RowBytes = rowBytes;
        Height = height;
        // Width counts 32-bit texels, so a 7680-byte Bgra8 row gives a width of 1920. Uploads are
        // R32_UInt holding the raw packed bytes. Only output textures get an unordered access
        // view.
        Texture = device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)(rowBytes / 4), Height = (uint)height, MipLevels = 1, ArraySize = 1,
            Format = output && !packedOutput ? Format.R8G8B8A8_UNorm : Format.R32_UInt,
            SampleDescription = new SampleDescription(1, 0),
            BindFlags = BindFlags.ShaderResource | (output ? BindFlags.UnorderedAccess : BindFlags.None)
        });
        // Releases whatever was already created if a view fails, then rethrows.
        try
        {
            View = device.CreateShaderResourceView(Texture);
            if (output) Write = device.CreateUnorderedAccessView(Texture);
        }
        catch
        {
            Write?.Dispose();
            View?.Dispose();
            Texture.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Gbrp16 needs three times the frame height, so a 1080-line frame gives a 3240-row texture.
    /// </summary>
    internal static int UploadHeight(VideoFrame frame) =>
        checked(frame.Height * (frame.PixelFormat == VideoPixelFormat.Gbrp16 ? 3 : 1));

    /// <summary>
    /// Rounds up to whole 32-bit texels, so 10 bytes become 12.
    /// </summary>
    internal static int UploadRowBytes(VideoFrame frame) =>
        checked((frame.RowBytes + 3) / 4 * 4);

    /// <summary>
    /// Requires both texture sides to be at most 16384, each row to hold a full line of the format,
    /// and the buffer to cover every row.
    /// </summary>
    internal static bool SupportsUpload(VideoFrame frame)
    {
        long minimumRowBytes = frame.PixelFormat switch
        {
            VideoPixelFormat.Bgra8 or VideoPixelFormat.Rgb10 => frame.Width * 4L,
            VideoPixelFormat.Bgra16 => frame.Width * 8L,
            VideoPixelFormat.Gbrp16 => frame.Width * 2L,
            VideoPixelFormat.BgraFloat => frame.Width * 16L,
            VideoPixelFormat.Uyvy8 => (frame.Width + 1L) / 2L * 4L,
            VideoPixelFormat.V210 => (frame.Width + 5L) / 6L * 16L,
            VideoPixelFormat.Rgb12 => (frame.Width * 9L + 1L) / 2L,
            _ => long.MaxValue
        };
        return frame.Width is > 0 and <= 16384 &&
            frame.Height > 0 &&
            (long)frame.Height * (frame.PixelFormat == VideoPixelFormat.Gbrp16 ? 3 : 1) <= 16384 &&
            frame.RowBytes >= minimumRowBytes && frame.RowBytes <= 65536 &&
            frame.Length >= (long)frame.RowBytes * frame.Height * (frame.PixelFormat == VideoPixelFormat.Gbrp16 ? 3 : 1);
    }

    public void Dispose() =>
        Interlocked.Exchange(ref pool, null)?.Return(this);

    /// <summary>
    /// Called by the pool when an idle texture is rented again, so Dispose works once more.
    /// </summary>
    internal void Reuse(GpuTexturePool owner) => pool = owner;

    /// <summary>
    /// Frees the native resources directly and skips the pool.
    /// </summary>
    internal void Destroy()
    {
        Write?.Dispose();
        View.Dispose();
        Texture.Dispose();
    }

    internal readonly record struct Key(nint Device);
}

internal sealed class GpuTexturePool : IDisposable
{
    private ID3D11Device device;
    /// <summary>
    /// Guards idle, bytes and disposed. residentSync serializes use of residentLut against Dispose,
    /// and it is always taken before sync.
    /// </summary>
    private readonly Lock sync = new();
    private readonly Lock residentSync = new();
    private readonly List<GpuFrameTexture> idle = [];
    /// <summary>
    /// Checked only when a Bgra16 source reaches that test, and at most once.
    /// </summary>
    private readonly Lazy<bool> dedicatedVideoMemory;
    /// <summary>
    /// Total size of the idle textures, counted as row bytes times height.
    /// </summary>
    private long bytes;
    private bool disposed, output, packedOutput;
    private GpuLutProcessor? residentLut;

    public GpuTexturePool(ID3D11Device device, bool output = false, bool packedOutput = false)
    {
        this.device = device;
        this.output = output;
        this.packedOutput = packedOutput;
        dedicatedVideoMemory = new Lazy<bool>(() => HasDedicatedVideoMemory(device));
    }

    public GpuFrameTexture Rent(VideoFrame frame, ID3D11DeviceContext context, int width = 0, int height = 0)
    {
        // Output pools never take this path. Eligible sources skip the pool and are built by the
        // resident processor.
        if (!output &&
            frame.SourceLut is { } baked && frame.UnprocessedSource is { } source &&
            GpuLutProcessor.SupportsResident(source, baked))
        {
            if (source.PixelFormat != VideoPixelFormat.Bgra16 ||
                GpuLutProcessor.PreferBgra16OnSharedMemory(source, baked) || dedicatedVideoMemory.Value)
            {
                using (residentSync.EnterScope())
                {
                    lock (sync)
                        ObjectDisposedException.ThrowIf(disposed, this);
                    residentLut ??= new GpuLutProcessor(device, context);
                    return residentLut.CreateResident(source, baked);
                }
            }
        }

        // Output sizes come from the requested width at 4 bytes per pixel. Upload sizes come from
        // the padded frame row.
        int rowBytes = output ? checked((width > 0 ? width : frame.Width) * 4) : GpuFrameTexture.UploadRowBytes(frame);
        height = height > 0 ? height : output ? frame.Height : GpuFrameTexture.UploadHeight(frame);
        GpuFrameTexture? texture = null;
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Only an exact size match is reused, since the output flags are fixed for each pool.
            int index = idle.FindIndex(item => item.RowBytes == rowBytes && item.Height == height);
            if (index >= 0)
            {
                texture = idle[index];
                idle.RemoveAt(index);
                bytes -= (long)texture.RowBytes * texture.Height;
                texture.Reuse(this);
            }
        }

        // Creation runs outside the lock, so other Rent and Return calls are not held up.
        if (texture is null)
        {
            long diagnosticStart = PlaybackDiagnostics.Start();
            try { texture = new GpuFrameTexture(this, device, rowBytes, height, output, packedOutput); }
            finally { PlaybackDiagnostics.Record("texture-create", diagnosticStart, frame.Sequence, frame.SynchronizationTimestamp?.Ticks ?? 0, (long)rowBytes * height, output ? 1 : 0); }
        }
        try
        {
            if (!output)
            {
                if (rowBytes == frame.RowBytes)
                {
                    long uploadStart = PlaybackDiagnostics.Start();
                    try
                    {
                        context.UpdateSubresource(frame.Pixels, texture.Texture, 0, (uint)rowBytes);
                    }
                    finally
                    {
                        PlaybackDiagnostics.Record("gpu-upload", uploadStart, frame.Sequence, frame.SynchronizationTimestamp?.Ticks ?? 0,
                            (long)rowBytes * height, device.NativePointer.ToInt64());
                    }
                }
                else
                {
                    // The rented array may be larger than needed, so only rowBytes times height
                    // bytes are uploaded. The padding after each frame row is cleared so that old
                    // pool data never reaches the texture.
                    byte[] padded = ArrayPool<byte>.Shared.Rent(checked(rowBytes * height));
                    try
                    {
                        for (int row = 0; row < height; row++)
                        {
                            Span<byte> destination = padded.AsSpan(row * rowBytes, rowBytes);
                            ReadOnlySpan<byte> pixels = frame.Pixels;
                            pixels.Slice(row * frame.RowBytes, frame.RowBytes).CopyTo(destination);
                            destination.Slice(frame.RowBytes).Clear();
                        }
                        context.UpdateSubresource(padded.AsSpan(0, rowBytes * height), texture.Texture, 0, (uint)rowBytes);
                    }
                    finally { ArrayPool<byte>.Shared.Return(padded); }
                }
            }
        }
        catch
        {
            // Returns the texture to the pool, which may keep it for reuse.
            texture.Dispose();
            throw;
        }
        return texture;
    }

    internal static bool HasDedicatedVideoMemory(ID3D11Device device)
    {
        FeatureDataD3D11Options2 options = default;
        // Counts as dedicated only when the Options2 query succeeds and the adapter does not
        // report unified memory.
        return device.CheckFeatureSupport(Feature.D3D11Options2, ref options) &&
            !options.UnifiedMemoryArchitecture;
    }

    internal void Return(GpuFrameTexture upload)
    {
        lock (sync)
        {
            long additional = (long)upload.RowBytes * upload.Height;
            // Keeps at most two idle textures within 64 MiB in total. With 40 MiB already idle, a
            // 3840x2160 upload of 33,177,600 bytes does not fit, so it is destroyed.
            if (!disposed && idle.Count < 2 && additional <= 64 * 1024 * 1024 - bytes)
            {
                idle.Add(upload);
                bytes += additional;
                return;
            }
        }
        // Destroyed outside the lock.
        upload.Destroy();
    }

    public void Dispose()
    {
        // Takes the locks in the same order as Rent, so the resident processor cannot be in use
        // while it is being disposed.
        using (residentSync.EnterScope())
        lock (sync)
        {
            disposed = true;
            residentLut?.Dispose();
            residentLut = null;
            foreach (GpuFrameTexture texture in idle) texture.Destroy();
            idle.Clear();
            bytes = 0;
        }
    }
}

/*
 * Applies a 3D colour lookup table to video frames on a Direct3D 11 device with a compute shader,
 * and either leaves the result on the GPU or copies it back into a CPU frame. CreateResident
 * uploads the source through a texture pool and gets or builds a float table texture through
 * GetTable. It then rents an output texture and calls Dispatch, which fills a 16-float constant
 * buffer and runs one of three shaders. Apply wraps CreateResident with a cached staging texture,
 * a CopyResource and a row-by-row mapped copy, and times the whole path when the shared collector
 * is enabled. Table and staging textures stay cached across calls until Dispose, which releases
 * the device and context only when this processor created them.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using BroadcastMonitor.Core;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using System.IO;

namespace BroadcastMonitor.Scopes;

/// <summary>LUT manager with resident source, table, and output libraries.</summary>
internal sealed class GpuLutProcessor : IDisposable
{
    private ID3D11Device? device;
    private ID3D11DeviceContext? context;
    private ID3D11ComputeShader? shader;
    private ID3D11ComputeShader? twelveShader;
    private ID3D11ComputeShader? sixteenShader;
    private ID3D11Buffer? constants;
    private GpuTexturePool? uploads;
    private GpuTexturePool? outputs;
    private readonly bool ownsDevice;
    /// <summary>
    /// Staging textures keyed by readback width in 32-bit words and by height; Apply keeps at most
    /// two and drops the first enumerated entry when it needs another size.
    /// </summary>
    private readonly Dictionary<(int Width, int Height), ID3D11Texture2D> readbacks = new();
    /// <summary>
    /// Uploaded tables keyed by the CubeLut instance, so passing the same table object reuses its
    /// texture; tableBytes tracks their total at 16 bytes per table entry.
    /// </summary>
    private readonly Dictionary<CubeLut, LutTexture> tables = new();
    private long tableBytes;
    private const int MaxResidentBgra16LutSize = 33;

    /// <summary>
    /// Uyvy8 and V210 are always rejected. Other formats need the upload path to accept the frame
    /// and Size² of at most 16384, since the table texture is Size² texels wide, which allows sizes
    /// up to 128. Bgra16 additionally needs a size of at most 33.
    /// </summary>
    internal static bool SupportsResident(VideoFrame source, CubeLut lut)
    {
        if (source.PixelFormat is VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210)
        {
            return false;
        }
        return (source.PixelFormat != VideoPixelFormat.Bgra16 || lut.Size <= MaxResidentBgra16LutSize)
               && GpuFrameTexture.SupportsUpload(source)
               && lut.Size * lut.Size <= 16384;
    }
    /// <summary>
    /// Readback also excludes Bgra16, so Bgra16 results are only available through the resident
    /// path.
    /// </summary>
    internal static bool SupportsReadback(VideoFrame source, CubeLut lut)
        => source.PixelFormat != VideoPixelFormat.Bgra16
        && SupportsResident(source, lut);
    /// <summary>
    /// True for frames of at most 1920×1080 pixels with a table of size 17 or less; the long cast
    /// keeps the pixel count from overflowing int.
    /// </summary>
    internal static bool PreferBgra16OnSharedMemory(VideoFrame source, CubeLut lut)
        => (long)source.Width * source.Height <= 1920 * 1080 && lut.Size <= 17;

    /// <summary>Creates a processor on its own D3D11 device using the default adapter.</summary>
    /// <param name="hardware">Whether to use hardware acceleration. Defaults to true.</param>
    public GpuLutProcessor(bool hardware = true)
    {
        // Set before device creation so that a failure in creation or Initialize still lets
        // Dispose release the device and context it built.
        ownsDevice = true;
        try
        {
            // Requests feature level 11.0 only, which the cs_5_0 shaders need; passing false
            // selects the Warp software driver.
            D3D11.D3D11CreateDevice(
                (IDXGIAdapter?)null,
                hardware ? DriverType.Hardware : DriverType.Warp,
                DeviceCreationFlags.None,
                new[] { FeatureLevel.Level_11_0 },
                out device, out context).CheckError();
            Initialize();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Uses a borrowed device and context: ownsDevice stays false, so Dispose leaves both to the
    /// caller.
    /// </summary>
    public GpuLutProcessor(ID3D11Device device, ID3D11DeviceContext context)
    {
        this.device = device;
        this.context = context;
        try { Initialize(); }
        catch { Dispose(); throw; }
    }

    private void Initialize()
    {
        uploads = new GpuTexturePool(device!, false, false);
        outputs = new GpuTexturePool(device!, true, true);
        // The main shader is compiled from the Shaders folder beside the executable with entry
        // point CSMain; the 12-bit and 16-bit variants are created on first use in Dispatch.
        shader = device!.CreateComputeShader(ScopeShaderPreparation.Get(Path.Combine(AppContext.BaseDirectory, "Shaders", "LutProcess.hlsl"), "CSMain", "cs_5_0").Span);
        // 64 bytes hold exactly the 16 floats that Dispatch writes.
        constants = device!.CreateBuffer(new BufferDescription(64, BindFlags.ConstantBuffer, default, default, default, default));
    }

    /// <summary>
    /// Returns an output texture that the caller must dispose. The input upload lease is released
    /// when this method ends, and the output is disposed here only if the dispatch throws.
    /// </summary>
    internal GpuFrameTexture CreateResident(VideoFrame source, CubeLut lut)
    {
        if (!SupportsResident(source, lut))
            throw new NotSupportedException("Frame or table is not supported by the resident GPU LUT path.");
        using FrameResourceLease<GpuFrameTexture> input = source.AcquireResource(
            new GpuFrameTexture.Key(device!.NativePointer),
            (long)GpuFrameTexture.UploadRowBytes(source) * GpuFrameTexture.UploadHeight(source),
            raw => uploads!.Rent(raw, context!));
        // May evict older cached tables to make room before uploading this one.
        LutTexture table = GetTable(lut);
        // Bgr10A2 output rows pack each pixel into 4.5 bytes, rounded up to whole 32-bit words:
        // width 1920 gives (17281/2 + 3)/4 = 2160 bytes. Float results (BgraFloat, and Gbrp16
        // written as BgraFloat) take four words a pixel. Other formats use 0, the pool's default
        // layout.
        int outputStructuredRowBytes = source.PixelFormat switch
        {
            VideoPixelFormat.Rgb12 => ((source.Width * 9 + 1) / 2 + 3) / 4,
            VideoPixelFormat.Bgra16 => source.Width * sizeof(ushort),
            VideoPixelFormat.BgraFloat or VideoPixelFormat.Gbrp16 => source.Width * 4,
            _ => 0
        };
        // Row stride from the switch above; 0 lets the pool choose its default layout.
        var outputValue = outputs!.Rent(source, context!, outputStructuredRowBytes);
        try
        {
            Dispatch(source, lut, input.Value.View, table.View, outputValue.Write);
            return outputValue;
        }
        catch { outputValue.Dispose(); throw; }
    }

    /// <summary>
    /// Tables are evicted from the front of the dictionary until fewer than eight remain and the
    /// new one fits within 64 MiB. A size-33 table costs 33³×16 = 574,992 bytes, and a size-65
    /// table costs 4,394,000.
    /// </summary>
    private LutTexture GetTable(CubeLut lut)
    {
        if (!tables.TryGetValue(lut, out LutTexture? table))
        {
            long cost = (long)lut.Size * lut.Size * lut.Size * 16;
            while (tables.Count >= 8 || tableBytes + cost > 64L * 1024 * 1024)
            {
                var oldest = tables.First();
                tables.Remove(oldest.Key);
                oldest.Value.Dispose();
                tableBytes -= (long)oldest.Key.Size * oldest.Key.Size * oldest.Key.Size * 16;
            }
            // The cube is stored as a 2D texture Size² wide and Size tall, with one 16-byte texel
            // per entry, which gives the Size²×16 row pitch used below.
            var description = Description(lut.Size * lut.Size, lut.Size, BindFlags.ShaderResource);
            description.Format = Format.R32G32B32A32_Float;
            ID3D11Texture2D texture = device!.CreateTexture2D(description);
            try
            {
                var values = new Vector4[lut.Values.Length];
                // Each RGB entry gets a zero fourth component to fit the four-channel float
                // format.
                for (int index = 0; index < values.Length; index++) values[index] = new Vector4(lut.Values.Span[index], 0);
                context!.UpdateSubresource(values, texture, 0, (uint)(lut.Size * lut.Size * 16));
                // The table is cached and its cost counted only after the upload succeeds; on
                // failure only the new texture is disposed.
                table = new LutTexture(texture, device.CreateShaderResourceView(texture));
                tables.Add(lut, table);
                tableBytes += cost;
            }
            catch { texture.Dispose(); throw; }
        }
        return table;
    }

    private void Dispatch(VideoFrame source, CubeLut lut,
        ID3D11ShaderResourceView inputView, ID3D11ShaderResourceView tableView,
        ID3D11UnorderedAccessView outputView)
    {
        int layoutFormat = VideoPixelLayoutInfo.GpuFormat(source);
        Span<float> values = stackalloc float[16];
        values.Clear();
        // Constant layout: slots 0–3 hold width, height, layout code and table size; 4–6 hold the
        // domain minimum and 8–10 the maximum; 12 holds the colour space and 13 a full-range flag.
        // Slots 7, 11, 14 and 15 stay zero from Clear.
        values[0] = source.Width; values[1] = source.Height; values[2] = layoutFormat; values[3] = lut.Size;
        values[4] = lut.DomainMin.X; values[5] = lut.DomainMin.Y; values[6] = lut.DomainMin.Z;
        values[8] = lut.DomainMax.X; values[9] = lut.DomainMax.Y; values[10] = lut.DomainMax.Z;
        values[12] = (int)source.ColorSpace; values[13] = source.CodeRange == VideoCodeRange.Full ? 1 : 0;
        // The constants are uploaded before the shader and its bindings are set.
        context!.UpdateSubresource((ReadOnlySpan<float>)values, constants!);
        try
        {
            ID3D11ComputeShader activeShader = source.PixelFormat switch
            {
                VideoPixelFormat.Rgb12 => twelveShader ??= device!.CreateComputeShader(ScopeShaderPreparation.Get("LutProcess.hlsl", "CSMain12", "cs_5_0").Span),
                VideoPixelFormat.Bgra16 => sixteenShader ??= device!.CreateComputeShader(ScopeShaderPreparation.Get("LutProcess.hlsl", "CSMain16", "cs_5_0").Span),
                _ => shader!,
            };
            // Binds the input at t0, the table at t1 and the output at u0, matching the constant
            // buffer at b0.
            context!.CSSetShader(activeShader);
            context.CSSetConstantBuffer(0, constants);
            context.CSSetShaderResource(0, inputView);
            context.CSSetShaderResource(1, tableView);
            context.CSSetUnorderedAccessView(0, outputView);
            // For Rgb12 each thread covers eight pixels. At width 1920 that gives 240 columns and
            // (240+15)/16 = 15 groups across, while other formats give 120 groups; a height of
            // 1080 gives 68 groups down.
            int dispatchWidth = source.PixelFormat == VideoPixelFormat.Rgb12 ? (source.Width + 7) / 8 : source.Width;
            context.Dispatch((uint)((dispatchWidth + 15) / 16), (uint)((source.Height + 15) / 16), 1);
        }
        finally
        {
            // Unbinding in finally releases the input and output views from the pipeline, even
            // when the dispatch throws.
            context!.CSUnsetShaderResource(0);
            context.CSUnsetShaderResource(1);
            context.CSUnsetUnorderedAccessView(0);
        }
    }

    /// <summary>Applies a LUT in DXGI shader-resource memory and returns an owned frame.</summary>
    /// <param name="source">Source video frame. Must not be null.</param>
    /// <param name="lut">3D LUT to apply. Must not be null or disposed.</param>
    /// <returns>Processed frame with the LUT applied.</returns>
    public unsafe VideoFrame Apply(VideoFrame source, CubeLut lut)
    {
        // A timing sample starts only when the shared collector is enabled; otherwise a default
        // sample is used.
        var gpuTiming = OperationPerformanceCollector.Shared.IsEnabled
            ? OperationPerformanceCollector.Shared.Begin(new PerformanceWorkload(
                "LUT transform including readback", "D3D11 and CPU wall", source.Width, source.Height,
                source.PixelFormat.ToString(), lut.Size.ToString()))
            : default;
        try
        {
        using GpuFrameTexture resident = CreateResident(source, lut);
        // The staging texture is R32_UInt, so its width is the output row size in 32-bit words,
        // which gives it the same shape as the resident texture for CopyResource.
        int readbackWidth = resident.RowBytes / 4;
        int readbackHeight = source.Height;
        var key = (readbackWidth, readbackHeight);
        if (!readbacks.TryGetValue(key, out ID3D11Texture2D? readback))
        {
            if (readbacks.Count >= 2)
            {
                var oldestReadback = readbacks.First();
                readbacks.Remove(oldestReadback.Key);
                oldestReadback.Value.Dispose();
            }
            var description = Description(readbackWidth, readbackHeight, BindFlags.None);
            description.Usage = ResourceUsage.Staging;
            description.CPUAccessFlags = CpuAccessFlags.Read;
            readback = device!.CreateTexture2D(description);
            readbacks.Add(key, readback);
        }
        // CopyResource queues the GPU copy into the staging texture; the Map below then reads the
        // finished data.
        context!.CopyResource(readback, resident.Texture);
        var result = LutFrameProcessor.RentResult(source);
        try
        {
            context.Map(readback, 0, MapMode.Read, 0, out MappedSubresource mapped).CheckError();
            try
            {
                // Copies result.RowBytes per row and advances the source by RowPitch, because
                // mapped rows can be longer than the pixel data.
                for (int row = 0; row < readbackHeight; row++)
                {
                    var src = new ReadOnlySpan<byte>((void*)(mapped.DataPointer + row * (int)mapped.RowPitch), result.RowBytes);
                    src.CopyTo(result.WritablePixels.Slice(row * result.RowBytes, result.RowBytes));
                }
            }
            finally { context.Unmap(readback, 0); }
            return result;
        }
        catch { result.Dispose(); throw; }
        }
        catch
        {
            // On failure the sample is replaced with a default one, so the finally block completes
            // that instead of the started measurement.
            gpuTiming = default;
            throw;
        }
        finally
        {
            gpuTiming.Complete();
        }
    }

    /// <summary>
    /// Base layout: one mip, one array slice, no multisampling, R32_UInt; callers override format,
    /// usage and CPU access as needed.
    /// </summary>
    private static Texture2DDescription Description(int width, int height, BindFlags bind)
    {
        return new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.R32_UInt,
            SampleDescription = new SampleDescription(1, 0),
            BindFlags = bind,
        };
    }

    /// <summary>Releases GPU resources and, when owned, the D3D11 device and context.</summary>
    public void Dispose()
    {
        uploads?.Dispose();
        outputs?.Dispose();
        foreach (ID3D11Texture2D readback in readbacks.Values) readback.Dispose();
        readbacks.Clear();
        foreach (LutTexture table in tables.Values) table.Dispose();
        tables.Clear(); tableBytes = 0;
        constants?.Dispose();
        shader?.Dispose();
        twelveShader?.Dispose();
        sixteenShader?.Dispose();
        if (ownsDevice)
        {
            context?.Dispose();
            device?.Dispose();
        }
    }

    /// <summary>
    /// Pairs a table texture with its shader-resource view so that both are released together, the
    /// view first.
    /// </summary>
    private sealed class LutTexture : IDisposable
    {
        private ID3D11Texture2D texture;
        public LutTexture(ID3D11Texture2D texture, ID3D11ShaderResourceView view) { this.texture = texture; View = view; }
        public ID3D11ShaderResourceView View { get; }
        public void Dispose() { View.Dispose(); texture.Dispose(); }
    }
}

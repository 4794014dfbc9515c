/*
 * Renders a stack of waveform-history slices as a three-dimensional temporal view on the GPU. Each
 * slice's occupied points or histogram bars are uploaded once into an immutable structured buffer,
 * cached per slice and reused until the slice leaves the settings or the contrast changes. Process
 * draws an optional background, then every cached layer as instanced geometry into a square trace
 * texture, then composites that trace with an optional overlay into the output texture exposed by
 * Output and OutputView. Texture size follows the last target size passed to Process, and Dispose
 * releases layers, targets and pipeline objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Buffers;
using Vortice;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.Mathematics;
using Colour = Vortice.Mathematics.Color4;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal sealed class GpuTemporalHistoryProcessor : IDisposable
{
    private readonly Dictionary<WaveformWaterfallHistory.Slice, Layer> layers = new();
    private readonly ID3D11Device device;
    private readonly ID3D11DeviceContext context;
    private ID3D11VertexShader? vertex, screen;
    private ID3D11PixelShader? pixel, composite, backgroundPixel;
    private ID3D11Buffer? constants;
    private ID3D11Texture2D? trace, output, background;
    private ID3D11ShaderResourceView? traceView, outputView, backgroundView;
    /// <summary>
    /// Compared by reference against the incoming background, so any new array is uploaded again
    /// even with equal contents, while edits made in place to the same array are not re-uploaded.
    /// </summary>
    private byte[]? uploadedBackground;
    private ID3D11RenderTargetView? traceTarget, outputTarget;
    private ID3D11BlendState? alpha, additive;
    private ID3D11RasterizerState? rasterizer;
    /// <summary>
    /// A size of 0 means no targets exist; contrast starts at -1 so the first Process records the
    /// real value.
    /// </summary>
    private int size, contrast = -1;
    /// <summary>
    /// Counts layers built since construction and is never reset, so it shows how often caching
    /// missed.
    /// </summary>
    internal int UploadCount { get; private set; }
    internal int LayerCount => layers.Count;
    internal ID3D11Texture2D? Output => output;
    internal ID3D11ShaderResourceView? OutputView => outputView;

    internal GpuTemporalHistoryProcessor(ID3D11Device device, ID3D11DeviceContext context)
    {
        this.device = device;
        this.context = context;
        // If any creation step throws, Dispose releases whatever was already created (its
        // null-conditional calls skip the rest) before the exception is rethrown.
        try
        {
            vertex = device.CreateVertexShader(ScopeShaderPreparation.Get("TemporalHistory.hlsl", "TemporalVS", "vs_5_0").Span);
            pixel = device.CreatePixelShader(ScopeShaderPreparation.Get("TemporalHistory.hlsl", "TemporalPS", "ps_5_0").Span);
            screen = device.CreateVertexShader(ScopeShaderPreparation.Trace("ScreenVS", "vs_5_0").Span);
            composite = device.CreatePixelShader(ScopeShaderPreparation.Get("VolumeScope.hlsl", "VolumeCompositePS", "ps_5_0").Span);
            backgroundPixel = device.CreatePixelShader(ScopeShaderPreparation.Get("PictureHistory.hlsl", "BackgroundPS", "ps_5_0").Span);
            // 64 bytes hold exactly the sixteen 4-byte values packed per slice in Process.
            constants = device.CreateBuffer(new BufferDescription(64, BindFlags.ConstantBuffer, ResourceUsage.Default));
            // Straight alpha blending: colour is src*srcA + dst*(1-srcA), alpha accumulates as
            // srcA + dstA*(1-srcA).
            var blend = BlendDescription.Opaque;
            blend.RenderTarget[0].BlendEnable = true;
            blend.RenderTarget[0].SourceBlend = Blend.SourceAlpha;
            blend.RenderTarget[0].DestinationBlend = Blend.InverseSourceAlpha;
            blend.RenderTarget[0].SourceBlendAlpha = Blend.One;
            blend.RenderTarget[0].DestinationBlendAlpha = Blend.InverseSourceAlpha;
            alpha = device.CreateBlendState(blend);
            // Same setup but the destination is kept in full, giving src*srcA + dst, so
            // overlapping lanes add up.
            blend.RenderTarget[0].DestinationBlend = Blend.One;
            additive = device.CreateBlendState(blend);
            rasterizer = device.CreateRasterizerState(new RasterizerDescription(CullMode.None, FillMode.Solid));
        }
        catch { Dispose(); throw; }
    }

    internal void Process(GpuTemporalHistorySettings settings, int targetSize, ID3D11ShaderResourceView? overlay)
    {
        if (settings.Slices.Length > 150)
            throw new NotSupportedException("Temporal history exceeds capacity.");
        EnsureTarget(targetSize);
        // Layer colours are baked with the contrast at upload time, so a contrast change discards
        // every cached layer.
        if (contrast != settings.Contrast)
        {
            foreach (var layer in layers.Values) layer.Dispose();
            layers.Clear(); contrast = settings.Contrast;
        }
        if (!ReferenceEquals(uploadedBackground, settings.Background))
        {
            // A null background uploads a zero-filled array; row pitch is size*4, e.g. size 512
            // gives 2048-byte rows and 1,048,576 bytes, so a supplied array must hold size*size*4
            // bytes in BGRA order.
            context.UpdateSubresource(settings.Background ?? new byte[size * size * 4], background!, 0, (uint)(size * 4));
            uploadedBackground = settings.Background;
        }
        var retained = new HashSet<WaveformWaterfallHistory.Slice>(settings.Slices);
        // The keys are snapshotted with ToArray because removing from the dictionary while
        // enumerating it would throw.
        foreach (var slice in layers.Keys.Where(slice => !retained.Contains(slice)).ToArray())
        {
            layers[slice].Dispose(); layers.Remove(slice);
        }
        // Reinterprets a float's bits as an int so float and integer constants can share one
        // int[16] upload.
        static int I(double number) => BitConverter.SingleToInt32Bits((float)number);
        var isColorSummary = settings.Mode is HueWidthWaveformMode;
        foreach (var slice in settings.Slices)
        {
            if (layers.ContainsKey(slice)) continue;
            layers.Add(slice, Upload(slice, settings));
            UploadCount++;
        }
        // Weighted colour collapses to one lane; with more than one lane the draws use additive
        // blending instead of alpha.
        int lanes = settings.Mode.UsesWeightedColor ? 1 : settings.Mode.LaneCount;
        try
        {
            context.RSSetViewport(0, 0, size, size);
            context.RSSetState(rasterizer);
            context.OMSetDepthStencilState(null);
            context.IASetInputLayout(null);
            context.GSSetShader(null);
            context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            context.ClearRenderTargetView(traceTarget!, new Colour(0, 0, 0, 1));
            context.OMSetRenderTargets(traceTarget!, null);
            context.OMSetBlendState(null);
            // Drawn opaque with three vertices and no input layout or vertex buffer, so the screen
            // vertex shader builds positions from vertex IDs.
            if (settings.Background != null)
            {
                context.VSSetShader(screen!);
                context.PSSetShader(backgroundPixel);
                context.PSSetShaderResource(0, backgroundView);
                context.Draw(3, 0);
                context.PSSetShaderResource(0, null);
            }
            context.OMSetBlendState(lanes > 1 ? additive : alpha);
            context.VSSetShader(vertex);
            context.PSSetShader(pixel);
            context.VSSetConstantBuffer(0, constants);
            // Draw order flips with the sign of the yaw cosine; a NaN yaw also takes the reversed
            // order because the comparison is negated.
            foreach (var slice in !(Math.Cos(settings.Yaw) >= 0) ? settings.Slices.Reverse() : settings.Slices)
            {
                var layer = layers[slice];
                // Empty slices hold a single placeholder element from Upload and are skipped here
                // by their real count.
                if (layer.Count == 0) continue;
                // Age rises linearly over 15 time units; a slice 6 units old gets 0.4.
                double age = Math.Clamp((settings.Time - slice.Time) / 15, 0, 1);
                // Layout: yaw and pitch cos/sin, zoom, a depth range, a tone-mapped intensity,
                // histogram flag, lanes, tiled flag, colour-summary flag, sample count, size as
                // float and two padding zeros. With age 0.4 and HalfDepth 0.05 the range is 0.05
                // to 0.15; intensity before mapping is 0.52 for histograms and 0.64 otherwise.
                Span<int> values = stackalloc int[16] {
                    I(Math.Cos(settings.Yaw)), I(Math.Sin(settings.Yaw)), I(Math.Cos(settings.Pitch)), I(Math.Sin(settings.Pitch)),
                    I(settings.Zoom), I(Math.Clamp(.5 - age - settings.HalfDepth, -.5, .5)), I(Math.Clamp(.5 - age + settings.HalfDepth, -.5, .5)),
                    I(TraceToneCurve.Map(settings.Histogram ? .8 - .7 * age : 1 - .9 * age, settings.Contrast)),
                    settings.Histogram ? 1 : 0, lanes, settings.Tiled ? 1 : 0, isColorSummary ? 1 : 0, layer.Count, I(size), 0, 0 };
                // Rewritten before every draw since each slice has its own age and count.
                context.UpdateSubresource(values, constants!);
                context.VSSetShaderResource(2, layer.View);
                // One instance per stored sample, 18 vertices each in histogram mode and 6
                // otherwise.
                context.DrawInstanced(settings.Histogram ? 18u : 6u, (uint)layer.Count, 0, 0);
            }
            // The layer buffer is unbound before the composite pass; the trace texture moves from
            // render target to shader input in slot 0.
            context.VSSetShaderResource(2, null);
            context.OMSetBlendState(null);
            context.OMSetRenderTargets(outputTarget!, null);
            context.VSSetShader(screen);
            context.PSSetShader(composite);
            context.PSSetShaderResource(0, traceView);
            context.PSSetShaderResource(1, overlay);
            context.Draw(3, 0);
        }
        finally
        {
            // Runs even when a draw throws, leaving no resource bound as input or target and
            // restoring default blend and rasterizer state.
            context.VSSetShaderResource(2, null);
            context.PSSetShaderResource(0, null);
            context.PSSetShaderResource(1, null);
            context.VSSetConstantBuffer(0, null);
            context.OMSetRenderTargets((ID3D11RenderTargetView?)null, null);
            context.OMSetBlendState(null);
            context.RSSetState(null);
        }
    }

    /// <summary>
    /// Builds one Vector4 per point: column, level, lane and packed colour, then copies them into
    /// an immutable GPU buffer.
    /// </summary>
    private Layer Upload(WaveformWaterfallHistory.Slice slice, GpuTemporalHistorySettings settings)
    {
        var samples = new List<Vector4>();
        // Weighted colour reads density from plane 3 for every lane instead of the lane's own
        // plane.
        bool weighted = settings.Mode.UsesWeightedColor && !settings.Histogram;
        void add(int column, int level, int lane, byte brightness)
        {
            // Position within a plane is level*192 + column.
            var (blue, green, red) = ThreeDimensionalWaveformView.TraceColor(settings.Mode, lane, slice.Density, level * 192 + column, brightness, settings.Histogram);
            // The colour is packed as 0x00BBGGRR and stored as raw float bits in W, so it survives
            // the 16-byte structured element unchanged.
            uint packed = red | (uint)green << 8 | (uint)blue << 16;
            samples.Add(new Vector4(column, level, lane, BitConverter.Int32BitsToSingle((int)packed)));
        }
        if (settings.Histogram)
        {
            // Bar indices wrap every 192 columns into lanes, e.g. index 400 gives column 16 on
            // lane 2 at height Bars[400]; negative bars are left out.
            for (int lane = 0; lane < slice.Bars.Length; lane++)
                if (slice.Bars[lane] >= 0) add(lane % 192, slice.Bars[lane], lane / 192, 255);
        }
        else for (int word = 0; word < slice.Occupied.Length; word++)
            for (ulong bits = slice.Occupied[word]; bits != 0; bits &= bits - 1)
            {
                // bits &= bits - 1 clears the lowest set bit, so each occupied cell is visited
                // once. Each lane covers 24576 = 192*128 cells; index 50000 gives lane 2, local
                // 848, column 80, level 4.
                int index = word * 64 + BitOperations.TrailingZeroCount(bits); int lane = index / 24576;
                int local = index % 24576; byte density = slice.Density[(weighted ? 3 : lane) * 24576 + local];
                // Brightness grows by 20 per density step from 140, so density 3 maps 200 through
                // the tone curve.
                add(local % 192, local / 192, lane, (byte)TraceToneCurve.Byte(140 + density * 20, settings.Contrast));
            }
        int count = samples.Count;
        // Direct3D rejects zero-sized buffers, so one default element is stored while the layer's
        // Count stays 0.
        if (count == 0) samples.Add(default);
        var measurements = device.CreateBuffer(samples.ToArray(), new BufferDescription(
            (uint)(samples.Count * 16), BindFlags.ShaderResource, ResourceUsage.Immutable, CpuAccessFlags.None,
            ResourceOptionFlags.BufferStructured, 16));
        // If view creation fails the new buffer is released before rethrowing.
        try
        {
            return new(measurements, device.CreateShaderResourceView(measurements), count);
        }
        catch { measurements.Dispose(); throw; }
    }

    /// <summary>
    /// Owns both objects and releases the view before the buffer it refers to.
    /// </summary>
    private sealed record Layer(ID3D11Buffer Buffer, ID3D11ShaderResourceView View, int Count) : IDisposable
    {
        public void Dispose() { View.Dispose(); Buffer.Dispose(); }
    }

    /// <summary>
    /// Accepts sizes 1 to 16384 and recreates all three square textures only when the size changes.
    /// </summary>
    private void EnsureTarget(int targetSize)
    {
        if (targetSize is < 1 or > 16384) throw new NotSupportedException("Unsupported temporal target size.");
        if (size == targetSize) return;
        ReleaseTargets(); size = targetSize;
        var description = new Texture2DDescription
        {
            Width = (uint)size, Height = (uint)size, MipLevels = 1, ArraySize = 1,
            Format = Vortice.DXGI.Format.R8G8B8A8_UNorm, SampleDescription = new(1, 0),
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource
        };
        trace = device.CreateTexture2D(description);
        traceView = device.CreateShaderResourceView(trace);
        traceTarget = device.CreateRenderTargetView(trace);
        // The background texture is BGRA to match the byte order uploaded in Process; trace and
        // output use RGBA.
        description.Format = Vortice.DXGI.Format.B8G8R8A8_UNorm;
        background = device.CreateTexture2D(description);
        backgroundView = device.CreateShaderResourceView(background);
        description.Format = Vortice.DXGI.Format.R8G8B8A8_UNorm;
        output = device.CreateTexture2D(description);
        outputView = device.CreateShaderResourceView(output);
        outputTarget = device.CreateRenderTargetView(output);
    }

    private void ReleaseTargets()
    {
        backgroundView?.Dispose(); background?.Dispose();
        // Clearing uploadedBackground makes the next Process upload the background again into the
        // new texture.
        backgroundView = null; background = null; uploadedBackground = null;
        traceView?.Dispose(); traceTarget?.Dispose(); trace?.Dispose();
        traceView = null; traceTarget = null; trace = null;
        outputView?.Dispose(); outputTarget?.Dispose(); output?.Dispose();
        outputView = null; outputTarget = null; output = null; size = 0;
    }

    public void Dispose()
    {
        // Layers go first, then size-dependent targets, then shaders, the constant buffer and
        // states.
        foreach (var layer in layers.Values) layer.Dispose(); layers.Clear();
        ReleaseTargets();
        vertex?.Dispose(); pixel?.Dispose(); screen?.Dispose(); composite?.Dispose();
        backgroundPixel?.Dispose(); constants?.Dispose(); alpha?.Dispose(); additive?.Dispose(); rasterizer?.Dispose();
    }
}

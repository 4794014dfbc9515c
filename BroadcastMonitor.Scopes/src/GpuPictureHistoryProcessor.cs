/*
 * Renders a set of picture slices, plus an optional live picture, as blended layers into a square
 * trace texture. It then composites that trace with a caller-supplied overlay into an output
 * texture, which callers read through Output and OutputView. The constructor builds the fixed
 * shaders, a 32-layer picture texture array, a constant buffer, and the blend and rasterizer
 * states. Process sizes the square targets, uploads the background and any picture not already
 * cached in a layer, then issues the draws. The uploaded array records which byte array sits in
 * each layer, so an unchanged picture array is reused across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace BroadcastMonitor.Scopes;

internal sealed class GpuPictureHistoryProcessor : IDisposable
{
    /// <summary>
    /// Capacity is the number of layers in the picture array, and each layer holds one 192 by 128
    /// picture.
    /// </summary>
    private const int Capacity = 32, Width = 192, Height = 128;
    private readonly ID3D11Device device;
    private readonly ID3D11DeviceContext context;
    private ID3D11VertexShader vertex, screen;
    private ID3D11PixelShader pixel, composite, backgroundPixel;
    private ID3D11Buffer constants;
    private ID3D11Texture2D pictures, trace, output, background;
    private ID3D11ShaderResourceView picturesView, traceView, outputView, backgroundView;
    /// <summary>
    /// The background array last copied into the background texture; because it is compared by
    /// reference, changed contents need a new array instance to be uploaded again.
    /// </summary>
    private byte[] uploadedBackground;
    private ID3D11RenderTargetView traceTarget, outputTarget;
    private ID3D11BlendState blend;
    private ID3D11RasterizerState rasterizer;
    /// <summary>
    /// For each picture layer, the byte array whose contents it holds, or null when the layer is
    /// free.
    /// </summary>
    private readonly byte[][] uploaded = new byte[Capacity][];
    private readonly uint[] upload = new uint[Width * Height];
    private int size;

    /// <summary>
    /// Running total of picture layer uploads, never reset; it rises only when a needed array is
    /// not already cached.
    /// </summary>
    internal int UploadCount { get; private set; }
    /// <summary>
    /// The texture is replaced whenever the target size changes, so callers should read it again
    /// after each Process.
    /// </summary>
    internal ID3D11Texture2D Output => output;
    internal ID3D11ShaderResourceView OutputView => outputView;

    internal GpuPictureHistoryProcessor(ID3D11Device device, ID3D11DeviceContext context)
    {
        this.device = device;
        this.context = context;
        // A failure part way through disposes whatever was already created; Dispose tolerates null
        // fields.
        try
        {
            vertex = device.CreateVertexShader(ScopeShaderPreparation.Get("PictureHistory.hlsl", "PictureVS", "vs_5_0").Span);
            pixel = device.CreatePixelShader(ScopeShaderPreparation.Get("PictureHistory.hlsl", "PicturePS", "ps_5_0").Span);
            screen = device.CreateVertexShader(ScopeShaderPreparation.Trace("ScreenVS", "vs_5_0").Span);
            composite = device.CreatePixelShader(ScopeShaderPreparation.Get("VolumeScope.hlsl", "VolumeCompositePS", "ps_5_0").Span);
            backgroundPixel = device.CreatePixelShader(ScopeShaderPreparation.Get("PictureHistory.hlsl", "BackgroundPS", "ps_5_0").Span);
            // 48 bytes holds the twelve 32-bit values written for each draw in Process.
            constants = device.CreateBuffer(new BufferDescription(48, BindFlags.ConstantBuffer));
            pictures = device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)Width,
                Height = (uint)Height,
                ArraySize = Capacity,
                MipLevels = 1,
                Format = Format.R8G8B8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                BindFlags = BindFlags.ShaderResource
            });
            picturesView = device.CreateShaderResourceView(pictures);
            // Blends source alpha over inverse source alpha, so a slice with zero alpha leaves the
            // trace unchanged and later draws cover earlier ones.
            var additive = BlendDescription.Opaque;
            additive.RenderTarget[0].BlendEnable = true;
            additive.RenderTarget[0].SourceBlend = Blend.SourceAlpha;
            additive.RenderTarget[0].DestinationBlend = Blend.InverseSourceAlpha;
            additive.RenderTarget[0].SourceBlendAlpha = Blend.One;
            additive.RenderTarget[0].DestinationBlendAlpha = Blend.InverseSourceAlpha;
            blend = device.CreateBlendState(additive);
            rasterizer = device.CreateRasterizerState(new RasterizerDescription(CullMode.None, FillMode.Solid));
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    internal void Process(GpuPictureHistorySettings settings, int targetSize, ID3D11ShaderResourceView overlay)
    {
        // Allows at most 31 slices, which together with the live picture fills the 32 layers.
        if (settings.Slices.Length > Capacity - 1) throw new NotSupportedException("Picture history exceeds texture capacity.");
        EnsureTarget(targetSize);
        // A null background still overwrites the texture with zeros, but the background pass below
        // is skipped in that case.
        if (uploadedBackground != settings.Background)
        {
            context.UpdateSubresource(settings.Background ?? new byte[size * size * 4], background, 0, (uint)(size * 4));
            uploadedBackground = settings.Background;
        }
        // Arrays hash by reference, so the same slice array listed twice takes only one layer.
        var needed = new HashSet<byte[]>(settings.Slices.Select(slice => slice.Density));
        if (settings.Live != null) needed.Add(settings.Live);
        var slots = new Dictionary<byte[], int>();
        foreach (var image in needed)
        {
            var index = Array.FindIndex(uploaded, item => item == image);
            if (index < 0)
            {
                // When no layer holds this array, takes a free layer or one whose picture this
                // call does not need.
                index = Array.FindIndex(uploaded, item => item == null || !needed.Contains(item)); if (index < 0) throw new InvalidOperationException("No free picture texture slot.");
                for (int row = 0; row < Height; row++)
                {
                    // Each picture holds four 192 by 128 byte planes (red, green, blue, then an
                    // on/off alpha plane) with rows stored bottom-up; destination row 0 reads
                    // source row 127, which starts at byte 24384.
                    int sourceRow = (Height - 1 - row) * Width, destination = row * Width;
                    for (int column = 0; column < Width; column++)
                    {
                        var offset = sourceRow + column;
                        // Any nonzero byte in the fourth plane makes the texel opaque, and zero
                        // makes it fully transparent.
                        var alpha = image[73728 + offset] == 0 ? 0u : 0xFF000000;
                        // Red goes in the low byte, so on a little-endian machine the bytes land
                        // in R8G8B8A8 order.
                        upload[destination + column] = (uint)(image[offset] | image[24576 + offset] << 8 | image[49152 + offset] << 16 | alpha);
                    }
                }
                context.UpdateSubresource(upload, pictures, (uint)index, Width * 4);
                uploaded[index] = image;
                UploadCount++;
            }
            slots.Add(image, index);
        }
        // Forgets layers whose picture this call does not need, so later calls treat them as free.
        for (int index = 0; index < Capacity; index++) if (uploaded[index] != null && !needed.Contains(uploaded[index])) uploaded[index] = null;
        try
        {
            context.RSSetViewport(0, 0, size, size);
            context.RSSetState(rasterizer);
            context.OMSetDepthStencilState(null);
            context.IASetInputLayout(null);
            context.GSSetShader(null);
            context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            context.ClearRenderTargetView(traceTarget, new Color4(0, 0, 0, 1));
            context.OMSetRenderTargets(traceTarget);
            context.OMSetBlendState(null);
            // The background pass draws one full-screen triangle with blending off, onto the
            // opaque black clear.
            if (settings.Background != null)
            {
                context.VSSetShader(screen);
                context.PSSetShader(backgroundPixel);
                context.PSSetShaderResource(0, backgroundView);
                context.Draw(3, 0);
                context.PSSetShaderResource(0, null);
            }
            context.OMSetBlendState(blend);
            context.VSSetShader(vertex);
            context.PSSetShader(pixel);
            context.VSSetConstantBuffer(0, constants);
            context.PSSetConstantBuffer(0, constants);
            context.PSSetShaderResource(2, picturesView);
            // Floats are passed as raw bits in an int span so that the layer index can sit beside
            // them as an integer.
            static int Bits(double number) => BitConverter.SingleToInt32Bits((float)number);
            void Draw(byte[] image, double age)
            {
                // Age 0 gives the values .5 and 1, and age 1 gives -.5 and .1; the ninth value
                // selects the picture layer.
                ReadOnlySpan<int> values = [Bits(Math.Cos(settings.Yaw)), Bits(Math.Sin(settings.Yaw)), Bits(Math.Cos(settings.Pitch)), Bits(Math.Sin(settings.Pitch)), Bits(settings.Zoom), Bits(settings.Aspect), Bits(.5 - age), Bits(1 - .9 * age), slots[image], Bits(.004), 0, 0];
                context.UpdateSubresource(values, constants);
                // No input layout is bound, so the vertex shader must build all 18 vertices from
                // the vertex index.
                context.Draw(18, 0);
            }
            // Draw order flips with the sign of cos(yaw). The live picture is drawn last in
            // forward order and first in reversed order.
            bool reverse = Math.Cos(settings.Yaw) < 0;
            if (reverse && settings.Live != null) Draw(settings.Live, 0);
            foreach (var slice in reverse ? settings.Slices.Reverse() : settings.Slices)
                if (slice.Time != settings.Time) Draw(slice.Density, Math.Clamp((settings.Time - slice.Time) / 15, 0, 1));
            if (!reverse && settings.Live != null) Draw(settings.Live, 0);
            context.PSSetShaderResource(2, null);
            context.OMSetBlendState(null);
            // Binding the output target removes the trace as a target, which Direct3D 11 requires
            // before the trace can be read as a shader resource.
            context.OMSetRenderTargets(outputTarget);
            context.VSSetShader(screen);
            context.PSSetShader(composite);
            context.PSSetShaderResource(0, traceView);
            context.PSSetShaderResource(1, overlay);
            context.Draw(3, 0);
        }
        finally
        {
            // Unbinds the resources, targets and states set here so the output and trace can be
            // used elsewhere; the shaders stay bound.
            context.PSSetShaderResource(0, null);
            context.PSSetShaderResource(1, null);
            context.PSSetShaderResource(2, null);
            context.VSSetConstantBuffer(0, null);
            context.PSSetConstantBuffer(0, null);
            context.OMSetRenderTargets((ID3D11RenderTargetView)null);
            context.OMSetBlendState(null);
            context.RSSetState(null);
        }
    }

    private void EnsureTarget(int targetSize)
    {
        // Sizes must be 1 to 16384, and an unchanged size keeps the existing targets.
        if (targetSize < 1 || targetSize > 16384) throw new NotSupportedException("Unsupported picture target size.");
        if (size == targetSize) return;
        ReleaseTargets();
        size = targetSize;
        var description = new Texture2DDescription
        {
            Width = (uint)size,
            Height = (uint)size,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.R8G8B8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource
        };
        trace = device.CreateTexture2D(description);
        traceView = device.CreateShaderResourceView(trace);
        traceTarget = device.CreateRenderTargetView(trace);
        // The background texture uses BGRA byte order, unlike the RGBA trace and output.
        var backgroundDescription = description;
        backgroundDescription.Format = Format.B8G8R8A8_UNorm;
        background = device.CreateTexture2D(backgroundDescription);
        backgroundView = device.CreateShaderResourceView(background);
        output = device.CreateTexture2D(description);
        outputView = device.CreateShaderResourceView(output);
        outputTarget = device.CreateRenderTargetView(output);
    }
    private void ReleaseTargets()
    {
        backgroundView?.Dispose();
        background?.Dispose();
        backgroundView = null;
        background = null;
        // Cleared so that the new background texture is filled on the next Process.
        uploadedBackground = null;
        traceView?.Dispose();
        traceTarget?.Dispose();
        trace?.Dispose();
        traceView = null;
        traceTarget = null;
        trace = null;
        outputView?.Dispose();
        outputTarget?.Dispose();
        output?.Dispose();
        outputView = null;
        outputTarget = null;
        output = null;
        size = 0;
    }
    public void Dispose()
    {
        // The device and context are not disposed, since the constructor received them from the
        // caller.
        ReleaseTargets();
        picturesView?.Dispose();
        pictures?.Dispose();
        vertex?.Dispose();
        pixel?.Dispose();
        screen?.Dispose();
        composite?.Dispose();
        backgroundPixel?.Dispose();
        constants?.Dispose();
        blend?.Dispose();
        rasterizer?.Dispose();
        // Emptying the cache drops the references to the caller's picture arrays.
        Array.Clear(uploaded);
    }
}

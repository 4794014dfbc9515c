/*
 * Turns CPU-side video sample data into GPU textures and binds them for shader passes.
 * GpuSampleColors stores one label byte per grid cell, and GpuSampleMask stores one 32-bit texel
 * per mask word. Each has a Key record pairing a device pointer with its source data, so cached
 * textures stay apart per device. GpuSampleMaskBinding gets a mask texture through the frame's
 * resource cache and binds it, with a small constant buffer, to the vertex and compute stages.
 * Callers must call Unbind after the pass and dispose the returned lease.
 */
using BroadcastMonitor.Core;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace BroadcastMonitor.Scopes;

 internal sealed class GpuSampleColors : IDisposable
{
    private readonly ID3D11Texture2D texture;
    internal ID3D11ShaderResourceView View { get; }

    internal GpuSampleColors(ID3D11Device device, ID3D11DeviceContext context, VideoSampleColors colors)
    {
        texture = device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)colors.GridWidth, Height = (uint)colors.GridHeight,
            MipLevels = 1, ArraySize = 1, Format = Format.R8_UInt,
            SampleDescription = new SampleDescription(1, 0), BindFlags = BindFlags.ShaderResource
        });
        try
        {
            // The row pitch equals GridWidth because each cell is one byte.
            context.UpdateSubresource(colors.Labels, texture, 0, (uint)colors.GridWidth);
            View = device.CreateShaderResourceView(texture);
        }
        catch { texture.Dispose(); throw; }
    }

    /// <summary>
    /// The view is released before the texture it refers to.
    /// </summary>
    public void Dispose() { View.Dispose(); texture.Dispose(); }

    internal readonly record struct Key(nint Device, VideoSampleColors Colors);
}

internal sealed class GpuSampleMask : IDisposable
{
    private readonly ID3D11Texture2D texture;
    internal ID3D11ShaderResourceView View { get; }
    internal GpuSampleMask(ID3D11Device device, ID3D11DeviceContext context, VideoSampleMask mask)
    {
        // The width is counted in mask words, not pixels, with one 32-bit texel per word.
        texture = device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)mask.WordsPerRow, Height = (uint)mask.Height, MipLevels = 1, ArraySize = 1,
            Format = Format.R32_UInt, SampleDescription = new SampleDescription(1, 0),
            BindFlags = BindFlags.ShaderResource
        });
        try
        {
            // The pitch is four bytes per word; for example, 60 words per row give 240 bytes.
            context.UpdateSubresource(mask.Words, texture, 0, (uint)(mask.WordsPerRow * 4));
            View = device.CreateShaderResourceView(texture);
        }
        catch { texture.Dispose(); throw; }
    }

    public void Dispose() { View.Dispose(); texture.Dispose(); }

    internal readonly record struct Key(nint Device, VideoSampleMask Mask);
}

internal sealed class GpuSampleMaskBinding : IDisposable
{
    private readonly ID3D11Device device;
    private readonly ID3D11DeviceContext context;
    private readonly ID3D11Buffer constants;

    internal GpuSampleMaskBinding(ID3D11Device device, ID3D11DeviceContext context)
    {
        this.device = device;
        this.context = context;
        constants = device.CreateBuffer(new BufferDescription(16, BindFlags.ConstantBuffer));
        // The buffer holds the uints 1, 0, 0, 0. It is 16 bytes because constant buffers come in
        // 16-byte units, and it is written once and shared by every Bind.
        context.UpdateSubresource<uint>([1, 0, 0, 0], constants);
    }

    internal FrameResourceLease<GpuSampleMask> Bind(VideoFrame frame, VideoSampleMask mask)
    {
        // The mask must cover the frame exactly; a mismatch throws before anything is cached or
        // bound.
        if (mask.Width != frame.Width || mask.Height != frame.Height)
            throw new ArgumentException("GPU mask must match source dimensions.", nameof(mask));
        // The cache cost is twice the mask's byte length. It is computed in checked long
        // arithmetic, so overflow throws instead of wrapping.
        var lease = frame.AcquireResource(new GpuSampleMask.Key(device.NativePointer, mask),
            checked(mask.ByteLength * 2L), _ => new GpuSampleMask(device, context, mask));
        try
        {
            // The same shader slot 15 and constant slot 3 are used for both stages, and Unbind
            // clears exactly these.
            context.VSSetShaderResource(15, lease.Value.View);
            context.CSSetShaderResource(15, lease.Value.View);
            context.VSSetConstantBuffer(3, constants);
            context.CSSetConstantBuffer(3, constants);
            return lease;
        }
        catch
        {
            // On failure the bindings are undone and the lease is released, so the caller receives
            // nothing to clean up.
            Unbind();
            lease.Dispose();
            throw;
        }
    }

    internal void Unbind()
    {
        context.VSSetShaderResource(15, null);
        context.CSSetShaderResource(15, null);
        context.VSSetConstantBuffer(3, null);
        context.CSSetConstantBuffer(3, null);
    }

    public void Dispose() => constants.Dispose();
}

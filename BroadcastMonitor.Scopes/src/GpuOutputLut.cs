/*
 * Runs an Output LUT as a pixel-shader pass from a source texture into a GPU render target, so
 * pixel data stays on the GPU. The first Apply creates the target, views, shader and constant
 * buffer. The LUT table texture and the constants are rebuilt only when a different LUT arrives,
 * so repeated calls with the same LUT only bind and draw. The returned texture belongs to this
 * object and is released in Dispose.
 */
using global::BroadcastMonitor.Core;
using Vortice;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace BroadcastMonitor.Scopes;

/// <summary>Applies an Output LUT on the GPU without reading pixels into managed code.</summary>
sealed class GpuOutputLut(ID3D11Device device, ID3D11DeviceContext context) : IDisposable
{
    ID3D11Texture2D? table, result;
    ID3D11ShaderResourceView? tableView, sourceView;
    ID3D11RenderTargetView? resultView;
    ID3D11PixelShader? shader;
    ID3D11Buffer? constants;
    CubeLut? current;

    /// <summary>Applies the LUT on the GPU and returns a reusable render target.</summary>
    /// <remarks>The result is valid until the next Apply.</remarks>
    internal ID3D11Texture2D Apply(ID3D11Texture2D source, CubeLut lut)
    {
        if (result is null)
        {
            result = device.CreateTexture2D(source.Description);
            resultView = device.CreateRenderTargetView(result);
            sourceView = device.CreateShaderResourceView(source);
            const string name = "OutputLut.hlsl";
            shader = device.CreatePixelShader(ScopeShaderPreparation.Get(name, "PSMain", "ps_4_0").Span);
            constants = device.CreateBuffer(new BufferDescription(48, BindFlags.ConstantBuffer));
        }
        if (current != lut)
        {
            tableView?.Dispose(); tableView = null; table?.Dispose(); table = null;
            // The 3D table is flattened into rows of at most 16384 texels, with a partial last row
            // rounded up; for Size 33, perRow is 1089 and the 35937 values fill 33 rows.
            var perRow = Math.Min(16384, lut.Size * lut.Size);
            table = device.CreateTexture2D(new() { Width = (uint)perRow, Height = (uint)((lut.Values.Length + perRow - 1) / perRow), MipLevels = 1,
                ArraySize = 1, Format = Vortice.DXGI.Format.R32G32B32A32_Float, SampleDescription = new(1, 0), BindFlags = BindFlags.ShaderResource });
            // Each entry gains alpha 1 to match the four-float format, and unused tail texels stay
            // zero; the row pitch below is perRow times 16 bytes.
            var padded = new System.Numerics.Vector4[perRow * (int)table.Description.Height];
            for (var index = 0; index < lut.Values.Length; ++index)
                padded[index] = new(lut.Values.Span[index], 1);
            context.UpdateSubresource<System.Numerics.Vector4>(padded, table, rowPitch: (uint)(perRow * 16));
            tableView = device.CreateShaderResourceView(table);
            // Twelve floats fill the 48-byte buffer as three four-float rows: size and row width,
            // then domain minimum, then domain maximum, each padded with zero.
            Span<float> values = stackalloc float[12] { lut.Size, perRow, 0, 0, lut.DomainMin.X, lut.DomainMin.Y, lut.DomainMin.Z, 0, lut.DomainMax.X, lut.DomainMax.Y, lut.DomainMax.Z, 0 };
            context.UpdateSubresource<float>(values, constants!);
            current = lut;
        }
        context.OMSetRenderTargets(resultView!); context.OMSetBlendState(null);
        context.RSSetViewport(0, 0, source.Description.Width, source.Description.Height, 0, 1);
        context.PSSetShader(shader); context.PSSetConstantBuffer(0, constants); context.PSSetShaderResource(0, sourceView); context.PSSetShaderResource(1, tableView);
        try { context.Draw(3, 0); }
        finally
        {
            // Unbinding in finally keeps the source and result from staying bound as input and
            // target, so the result can be read as a shader resource afterward.
            context.PSUnsetShaderResource(0); context.PSUnsetShaderResource(1); context.PSSetConstantBuffer(0, null);
            context.PSSetShader(null); context.OMSetRenderTargets((ID3D11RenderTargetView?)null);
        }
        return result!;
    }

    public void Dispose()
    { tableView?.Dispose(); table?.Dispose(); sourceView?.Dispose(); resultView?.Dispose(); result?.Dispose();
      shader?.Dispose(); constants?.Dispose(); }
}

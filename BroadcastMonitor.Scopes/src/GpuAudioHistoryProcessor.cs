/*
 * Keeps a GPU ring buffer of audio-meter history and draws it as line traces into a Direct3D 11
 * render target. Draw uploads only samples newer than the last uploaded sequence into a 3001-row
 * float texture. A compute pass then filters that history into a levels texture with one column
 * per device pixel of the plot, and an instanced draw joins adjacent columns into quads for each
 * trace. The generation, uploaded-sequence and epoch fields carry upload state between calls, so a
 * new source generation or skipped sequences restart the upload.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using SharpGen.Runtime;
using Color = Vortice.Mathematics.Color4;
using System.IO;
using Rect = System.Windows.Rect;

namespace BroadcastMonitor.Scopes;

internal sealed class GpuAudioHistoryProcessor : IDisposable
{
    /// <summary>
    /// Each history row holds time, a gap flag, 64 channel powers and three loudness powers (69
    /// floats). The 67 traces are those 64 channels plus the three loudness values, and a sequence
    /// number modulo Capacity picks the row.
    /// </summary>
    private const int Capacity = 3001, Columns = 69, Traces = 67;
    private readonly ID3D11Device device;
    private readonly ID3D11DeviceContext context;
    private ID3D11ComputeShader filter;
    private ID3D11VertexShader vertex;
    private ID3D11PixelShader pixel;
    private ID3D11Buffer constants, colors;
    private ID3D11RasterizerState rasterizer;
    private ID3D11BlendState blend;
    private ID3D11Texture2D? history;
    private ID3D11Texture2D? levels;
    private ID3D11ShaderResourceView historyView;
    private ID3D11ShaderResourceView? levelsView;
    private ID3D11UnorderedAccessView? levelsWrite;
    private int columns;
    /// <summary>
    /// An uploadedSequence of 0 means nothing is uploaded yet, so it forces a restart on the next
    /// non-empty call.
    /// </summary>
    private long generation = -1, uploadedSequence;
    /// <summary>
    /// Time of the first sample after a restart; row times are stored relative to it so they keep
    /// precision as 32-bit floats.
    /// </summary>
    private double epoch;
    /// <summary>
    /// Reused for every uploaded row, so uploading allocates nothing per sample.
    /// </summary>
    private readonly float[] uploadRow = new float[Columns];
    private AudioScopeView.HistorySample[]? lastSamples;
    private int channelCount;
    internal long UploadedRows { get; private set; }
    internal ID3D11Texture2D? FilteredLevels => levels;
    public GpuAudioHistoryProcessor(ID3D11Device device, ID3D11DeviceContext context)
    {
        this.device = device;
        this.context = context;
        // If any creation step throws, the resources made so far are released before the exception
        // propagates.
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Shaders", "AudioHistory.hlsl");
            filter = device.CreateComputeShader(ScopeShaderPreparation.Get(path, "FilterCS", "cs_5_0").Span);
            vertex = device.CreateVertexShader(ScopeShaderPreparation.Get(path, "LineVS", "vs_5_0").Span);
            pixel = device.CreatePixelShader(ScopeShaderPreparation.Get(path, "LinePS", "ps_5_0").Span);
            constants = device.CreateBuffer(new(64, BindFlags.ConstantBuffer));
            // One float4 per trace: RGB, plus a fourth component of 1 for channel traces and 2.5
            // for the three loudness traces.
            colors = device.CreateBuffer(new(Traces * 16, BindFlags.ConstantBuffer));
            float[] values = new float[Traces * 4];
            for (int i = 0; i < Traces; i++)
            {
                System.Windows.Media.Color c = i < 64 ? AudioChannelColors.Color(i)
                    : i switch { 64 => System.Windows.Media.Color.FromRgb(255, 170, 60),
                    65 => System.Windows.Media.Color.FromRgb(255, 95, 165),
                    _ => System.Windows.Media.Color.FromRgb(235, 235, 245) };
                values[i * 4] = c.R / 255f;
                values[i * 4 + 1] = c.G / 255f;
                values[i * 4 + 2] = c.B / 255f;
                values[i * 4 + 3] = i < 64 ? 1f : 2.5f;
            }
            context.UpdateSubresource<float>(values, colors);
            rasterizer = device.CreateRasterizerState(new(CullMode.None, FillMode.Solid));
            // Source-over alpha blending, so overlapping traces mix instead of overwriting each
            // other.
            BlendDescription blendDescription = BlendDescription.Opaque;
            blendDescription.RenderTarget[0].BlendEnable = true;
            blendDescription.RenderTarget[0].SourceBlend = Blend.SourceAlpha;
            blendDescription.RenderTarget[0].DestinationBlend = Blend.InverseSourceAlpha;
            blendDescription.RenderTarget[0].SourceBlendAlpha = Blend.One;
            blendDescription.RenderTarget[0].DestinationBlendAlpha = Blend.InverseSourceAlpha;
            blend = device.CreateBlendState(blendDescription);
            // Written only from the CPU through UpdateSubresource, so it needs no unordered-access
            // binding.
            history = device.CreateTexture2D(new(Format.R32_Float, (uint)Columns, Capacity,
                1, 1, BindFlags.ShaderResource));
            historyView = device.CreateShaderResourceView(history);
        }
        catch
        {
            Dispose();
            throw;
        }
    }
    public void Draw(AudioScopeView.HistorySample[] samples, long sourceGeneration, Rect plot,
        double now, ID3D11RenderTargetView target, int width, int height,
        float dpiX, float dpiY, double traceWidth)
    {
        // The clear runs before the empty check, so an empty history still yields a blank plot.
        context.ClearRenderTargetView(target, new Color(11f / 255f, 16f / 255f, 20f / 255f, 1f));
        if (samples.Length == 0)
        {
            generation = sourceGeneration;
            uploadedSequence = 0;
            return;
        }
        // Restart when the source generation changed, nothing is uploaded yet, or sequences were
        // skipped. For example, if 100 was uploaded and the first sample is 105, then 100 < 104
        // and the ring is refilled from scratch.
        if (generation != sourceGeneration || uploadedSequence == 0
            || uploadedSequence < samples[0].Sequence - 1)
        {
            generation = sourceGeneration;
            uploadedSequence = 0;
            epoch = samples[0].Time;
        }
        // Skips the loop when the newest sample is already on the GPU.
        if (samples[^1].Sequence > uploadedSequence)
        {
            foreach (AudioScopeView.HistorySample sample in samples)
            {
                if (sample.Sequence <= uploadedSequence)
                {
                    continue;
                }
                float[] row = uploadRow;
                // -1 marks no data, both for channel columns a sample lacks and for every level
                // column of a gap row.
                Array.Fill(row, -1f);
                row[0] = (float)(sample.Time - epoch);
                row[1] = sample.Gap ? 1f : 0f;
                if (!sample.Gap)
                {
                    for (int i = 0; i < Math.Min(64, sample.Rms.Length); i++)
                    {
                        row[i + 2] = Power(sample.Rms[i]);
                    }
                    row[66] = Power(sample.Loudness.Momentary);
                    row[67] = Power(sample.Loudness.ShortTerm);
                    row[68] = Power(sample.Loudness.Integrated);
                }
                // For example, sequence 3005 lands in row 4. After more than 3001 rows, the oldest
                // rows are overwritten.
                int slot = (int)(sample.Sequence % Capacity);
                // The row pitch is 69 floats times 4 bytes, and the box limits the write to the
                // single target row.
                context.UpdateSubresource<float>(row, history!, 0, Columns * 4,
                    0, new Box(0, slot, 0, Columns, slot + 1, 1));
                uploadedSequence = sample.Sequence;
                UploadedRows++;
            }
        }
        // For example, a 400-unit-wide plot at dpiX 1.25 gives 500 + 1 = 501 columns. The clamp
        // keeps the width between 2 and 16384, the Direct3D 11 texture width limit.
        int needed = Math.Clamp((int)Math.Ceiling(plot.Width * dpiX) + 1, 2, 16384);
        // The levels texture and its views are rebuilt only when the column count changes, with
        // the old views released before their texture.
        if (columns != needed)
        {
            levelsWrite?.Dispose();
            levelsView?.Dispose();
            levels?.Dispose();
            columns = needed;
            levels = device.CreateTexture2D(new(Format.R32_Float, (uint)columns, (uint)Traces,
                1, 1, BindFlags.ShaderResource | BindFlags.UnorderedAccess));
            levelsView = device.CreateShaderResourceView(levels);
            levelsWrite = device.CreateUnorderedAccessView(levels);
        }
        // The count is recomputed only for a new array instance; a reused array keeps its previous
        // count.
        if (!ReferenceEquals(lastSamples, samples))
        {
            channelCount = samples.Max(sample => Math.Min(64, sample.Rms.Length));
            lastSamples = samples;
        }
        // The 16 floats fill the 64-byte constant buffer in the order the shaders read them. Entry
        // 9 is the ring row of the oldest sample, and entry 10 is how many rows follow from there.
        float[] values =
        {
            (float)plot.X, (float)plot.Y, (float)plot.Width, (float)plot.Height,
            dpiX, dpiY, width, height, (float)(now - epoch), samples[0].Sequence % Capacity,
            samples.Length, columns, channelCount, (float)traceWidth, 0, 0
        };
        context.UpdateSubresource<float>(values, constants);
        try
        {
            context.CSSetShader(filter); context.CSSetConstantBuffer(0, constants);
            context.CSSetShaderResource(0, historyView);
            context.CSSetUnorderedAccessView(0, levelsWrite!);
            // Each group covers 64 columns, so 501 columns need 8 groups. The y dimension covers
            // the channels plus the three loudness traces.
            context.Dispatch((uint)((columns + 63) / 64), (uint)(channelCount + 3), 1);
            // The UAV is unbound before the vertex stage reads the same texture through its SRV,
            // because Direct3D 11 does not allow one resource bound both ways at once.
            context.CSSetUnorderedAccessView(0, null!);
            context.CSSetShaderResource(0, null!);
            context.CSSetShader(null);
            context.OMSetRenderTargets(target);
            context.OMSetBlendState(blend);
            context.OMSetDepthStencilState(null);
            context.RSSetViewport(0, 0, width, height, 0, 1);
            context.RSSetState(rasterizer);
            context.IASetInputLayout(null);
            context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            context.VSSetShader(vertex);
            context.VSSetConstantBuffer(0, constants);
            context.VSSetConstantBuffer(1, colors);
            context.VSSetShaderResource(1, levelsView);
            context.PSSetShader(pixel);
            context.PSSetConstantBuffer(0, constants);
            // Six vertices make two triangles per segment, with one segment per adjacent column
            // pair per trace. For example, 501 columns and 2 channels give 500 × 5 = 2500
            // instances.
            context.DrawInstanced(6, (uint)((columns - 1) * (channelCount + 3)), 0, 0);
        }
        finally
        {
            // The finally block clears every binding, even when a call throws, so later users of
            // the shared context inherit none of this pipeline state.
            context.CSSetShaderResource(0, null!);
            context.CSSetUnorderedAccessView(0, null!);
            context.CSSetConstantBuffer(0, null!);
            context.VSSetShaderResource(1, null!);
            context.VSSetConstantBuffer(0, null!);
            context.VSSetConstantBuffer(1, null!);
            context.PSSetConstantBuffer(0, null!);
            context.OMSetBlendState(null);
            context.UnsetRenderTargets();
            context.RSSetState(null);
        }
    }

    // dB to linear power, so the filter averages power rather than
    // decibels; non-finite levels become -1 (no data).
    private static float Power(double db)
    {
        // For example, -20 dB becomes 0.01, while negative infinity becomes -1.
        return double.IsFinite(db) ? (float)Math.Pow(10, db / 10.0) : -1f;
    }
    public void Dispose()
    {
        // Null-conditional calls let this also run from a constructor that failed partway through.
        levelsWrite?.Dispose(); levelsView?.Dispose(); levels?.Dispose();
        historyView?.Dispose(); history?.Dispose(); blend?.Dispose();
        rasterizer?.Dispose(); colors?.Dispose(); constants?.Dispose();
        pixel?.Dispose(); vertex?.Dispose(); filter?.Dispose();
    }
}

/*
 * Composites two scope graphs into one B8G8R8A8 render target, with each panel drawn into its own
 * horizontal slice. Prepare must run before Process each frame. Prepare creates or rebuilds each
 * panel's trace processors and caches the comparison pixel shader that Draw later looks up.
 * Process sizes the output to the whole frame and lets each Panel upload its guide bitmap and run
 * its trace processors. It then draws three vertices through that panel's views and constant
 * buffers, and clears every binding afterwards so Output and OutputView can be used by later GPU
 * work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using PrimitiveTopology = Vortice.Direct3D.PrimitiveTopology;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Owns a pair of independently processed graphs and presents them side by
/// side into one intermediate target.
/// </summary>
sealed class GpuScopeGraphCompositor : IDisposable
{
    readonly ID3D11Device device;
    readonly ID3D11DeviceContext context;
    /// <summary>
    /// Each panel owns its own guide texture and trace processors, so the two graphs keep separate
    /// history.
    /// </summary>
    readonly Panel first;
    readonly Panel second;
    readonly ID3D11VertexShader vertex;
    readonly ID3D11PixelShader rasterShader;
    /// <summary>
    /// Comparison pixel shaders are compiled on first use and keyed by display mode. Draw indexes
    /// this directly, so PreparePanel must already have seen the mode.
    /// </summary>
    readonly Dictionary<ComparisonDisplay, ID3D11PixelShader> shaders = [];
    /// <summary>
    /// Four floats (16 bytes) bound to pixel-shader slot 1. D3D11 constant buffer sizes must be a
    /// multiple of 16 bytes.
    /// </summary>
    readonly ID3D11Buffer colors;
    /// <summary>
    /// Eight floats (32 bytes) bound to pixel-shader slot 2, of which the last two are padding.
    /// </summary>
    readonly ID3D11Buffer split;
    readonly ID3D11SamplerState sampler;

    ID3D11Texture2D? output;
    ID3D11RenderTargetView? target;
    ID3D11ShaderResourceView? view;

    /// <summary>
    /// The single compositor output current after this thread's process call.
    /// </summary>
    internal ID3D11Texture2D? Output => output;

    /// <summary>
    /// Shader-resource view over the current compositor output.
    /// </summary>
    internal ID3D11ShaderResourceView? OutputView => view;

    /// <summary>
    /// Every vertex and pixel shader here comes from this one HLSL file beside the executable,
    /// selected by entry point.
    /// </summary>
    static string ShaderPath => Path.Combine(AppContext.BaseDirectory, "Shaders", "BitmapPresenter.hlsl");

    /// <summary>
    /// Creates independent panels and the shaders they are drawn with.
    /// </summary>
    internal GpuScopeGraphCompositor(ID3D11Device device, ID3D11DeviceContext context)
    {
        this.device = device;
        this.context = context;
        // The panels are created before the try, so a failing shader or buffer creation still
        // releases them through Dispose.
        first = new(device, context);
        second = new(device, context);
        try
        {
            vertex = device.CreateVertexShader(ScopeShaderPreparation.Get(ShaderPath, "VSMain", "vs_4_0").Span);
            rasterShader = device.CreatePixelShader(ScopeShaderPreparation.Get(ShaderPath, "PSMain", "ps_4_0").Span);
            colors = device.CreateBuffer(new(16, BindFlags.ConstantBuffer));
            split = device.CreateBuffer(new(32, BindFlags.ConstantBuffer));
            sampler = device.CreateSamplerState(SamplerDescription.PointClamp);
        }
        catch
        {
            // Dispose copes with fields left null by a partial construction, because each release
            // is null-conditional.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Prepares both processors/shaders using this frame's two snapshots.
    /// </summary>
    internal void Prepare(ScopeFrame frame)
    {
        PreparePanel(first, frame.FirstGraph);
        PreparePanel(second, frame.SecondGraph);
    }

    void PreparePanel(Panel panel, ScopeFrame frame)
    {
        panel.Prepare(frame);
        // Single-trace frames use rasterShader, so only comparison frames need a compiled shader,
        // and each mode is compiled once.
        if (frame.ComparisonTrace is null ||
            shaders.ContainsKey(frame.ComparisonDisplay))
            return;
        // GreenMagenta uses the base entry point, and any other mode appends its enum name; for
        // example, SideBySide loads "PSComparisonSideBySide".
        string entry = frame.ComparisonDisplay == ComparisonDisplay.GreenMagenta
            ? "PSComparison"
            : "PSComparison" + frame.ComparisonDisplay;
        shaders.Add(frame.ComparisonDisplay, device.CreatePixelShader(
            ScopeShaderPreparation.Get(ShaderPath, entry, "ps_4_0").Span));
    }

    /// <summary>
    /// Renders both snapshots into one opaque target. No CPU readback occurs.
    /// </summary>
    internal void Process(ScopeFrame frame)
    {
        // The output spans the whole frame, and the two panels share it by viewport offset.
        EnsureOutput(frame.Width, frame.Height);
        try
        {
            Draw(first, frame.FirstGraph, 0);
            // The second panel starts where the first ends; for example, a first graph 960 pixels
            // wide places the second at x = 960.
            Draw(second, frame.SecondGraph, frame.FirstGraph.Width);
        }
        finally
        {
            // This repeats the unbinding in case Draw threw before doing its own. Leaving the
            // output bound as a render target, or inputs bound to the pixel stage, would conflict
            // with later use of these resources.
            context.PSUnsetShaderResource(0);
            context.PSUnsetShaderResource(1);
            context.PSUnsetShaderResource(2);
            context.PSSetConstantBuffer(1, null);
            context.PSSetConstantBuffer(2, null);
            context.OMSetRenderTargets((ID3D11RenderTargetView?)null);
        }
    }

    void Draw(Panel panel, ScopeFrame frame, int left)
    {
        // The panel's processing runs before any of this draw's bindings are set, so its guide
        // upload and trace work happen while no compositor view is bound.
        panel.Process(frame);
        context.OMSetRenderTargets(target);
        context.OMSetBlendState(null);
        context.OMSetDepthStencilState(null);
        context.RSSetState(null);
        // The viewport width is this panel's graph width, so the draw covers only its slice of the
        // shared output.
        context.RSSetViewport(left, 0, frame.Width, frame.Height, 0, 1);
        context.IASetInputLayout(null);
        // No input layout or vertex buffer is bound, so the vertex shader receives no vertex data
        // for the three vertices drawn below.
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        context.VSSetShader(vertex);
        context.GSSetShader(null);
        // This throws if Prepare never saw this display mode, because the dictionary is filled
        // only there.
        context.PSSetShader(frame.ComparisonTrace is null ? rasterShader
            : shaders[frame.ComparisonDisplay]);
        context.PSSetShaderResource(0, panel.TraceView);
        context.PSSetShaderResource(1, panel.OtherView);
        context.PSSetShaderResource(2, panel.GuidesView);
        context.PSSetSampler(0, sampler);

        // Only the third float is set: 1 when the trace is drawn white, otherwise 0.
        float[] constants =
        [
            0, 0, frame.TraceSettings.WhiteTrace ? 1 : 0, 0
        ];
        context.UpdateSubresource<float>(constants, colors);
        context.PSSetConstantBuffer(1, colors);

        ComparisonSplit divider = frame.SplitSettings;
        // Each divider axis is encoded as 0 when off, 1 when on and -1 when swapped. The two flip
        // flags are 0 or 1.
        float[] settings =
        [
            (float)divider.X, (float)divider.Y,
            divider.Vertical ? divider.SwapVertical ? -1 : 1 : 0,
            divider.Horizontal ? divider.SwapHorizontal ? -1 : 1 : 0,
            divider.FlipHorizontal ? 1 : 0,
            divider.FlipVertical ? 1 : 0, 0, 0
        ];
        context.UpdateSubresource<float>(settings, split);
        context.PSSetConstantBuffer(2, split);
        context.Draw(3, 0);
        // Unbinding after each draw takes this panel's views off the pixel stage before the second
        // panel processes and rebinds.
        context.PSUnsetShaderResource(0);
        context.PSUnsetShaderResource(1);
        context.PSUnsetShaderResource(2);
        context.OMSetRenderTargets((ID3D11RenderTargetView?)null);
    }

    void EnsureOutput(int width, int height)
    {
        // The textures are recreated only when the frame size changes, so the same output persists
        // across frames of equal size.
        if (output is not null &&
            output.Description.Width == width &&
            output.Description.Height == height)
        {
            return;
        }

        // The views are released before the texture they were created over.
        view?.Dispose();
        target?.Dispose();
        output?.Dispose();
        output = device.CreateTexture2D(Description(
            width,
            height,
            BindFlags.ShaderResource | BindFlags.RenderTarget));
        target = device.CreateRenderTargetView(output);
        view = device.CreateShaderResourceView(output);
    }

    static Texture2DDescription Description(
        int width,
        int height,
        BindFlags flags) => new()
    {
        Width = (uint)width,
        Height = (uint)height,
        MipLevels = 1,
        ArraySize = 1,
        Format = Format.B8G8R8A8_UNorm,
        SampleDescription = new(1, 0),
        Usage = ResourceUsage.Default,
        BindFlags = flags
    };

    /// <summary>
    /// Clears both panels' accumulation without recreating panel textures.
    /// </summary>
    internal void ResetHistory()
    {
        first.ResetHistory();
        second.ResetHistory();
    }

    public void Dispose()
    {
        first.Dispose();
        second.Dispose();
        view?.Dispose();
        target?.Dispose();
        output?.Dispose();
        foreach (var item in shaders.Values)
            item.Dispose();
        rasterShader?.Dispose();
        vertex?.Dispose();
        colors?.Dispose();
        split?.Dispose();
        sampler?.Dispose();
    }

    /// <summary>
    /// Holds one graph's guide atlas and up to two trace processors, a primary one and a comparison
    /// one.
    /// </summary>
    sealed class Panel(ID3D11Device device, ID3D11DeviceContext context) : IDisposable
    {
        GpuTraceProcessor? trace;
        GpuTraceProcessor? other;
        /// <summary>
        /// These record the density mode each processor was built with, and a processor is rebuilt
        /// when the setting changes.
        /// </summary>
        bool density;
        bool otherDensity;
        ID3D11Texture2D? guides;
        ID3D11ShaderResourceView? guidesView;

        /// <summary>
        /// Trace atlas consumed by this panel's shader resource slot 0.
        /// </summary>
        internal ID3D11ShaderResourceView? TraceView { get; private set; }

        /// <summary>
        /// Comparison atlas, null for a single-trace screen.
        /// </summary>
        internal ID3D11ShaderResourceView? OtherView { get; private set; }

        /// <summary>
        /// Full guide atlas consumed by this panel's shader resource slot 2.
        /// </summary>
        internal ID3D11ShaderResourceView? GuidesView => guidesView;

        /// <summary>
        /// Updates only the frame-locked parameters for both atlases.
        /// </summary>
        internal void Prepare(ScopeFrame frame)
        {
            // Without a trace source, no processor is created or prepared; existing processors
            // only lose their accumulated history.
            if (frame.TraceSource is null)
            {
                ResetHistory();
                return;
            }

            PrepareTrace(ref trace, ref density, frame.TraceSettings);
            // A frame without a comparison keeps the comparison processor allocated but clears its
            // history.
            if (frame.ComparisonTrace is { } comparison)
                PrepareTrace(ref other, ref otherDensity,
                    comparison.TraceSettings);
            else
                other?.ResetTraceHistory();
        }

        /// <summary>
        /// Recreates the processor when its density mode changes, then prepares it.
        /// </summary>
        void PrepareTrace(
            ref GpuTraceProcessor? processor,
            ref bool compute,
            GpuTraceSettings settings)
        {
            // The density flag is passed to the processor's constructor, so changing it requires a
            // new processor rather than a reconfiguration.
            if (processor is not null && compute != settings.Density)
            {
                processor.Dispose();
                processor = null;
            }
            compute = settings.Density;
            processor ??= new(device, context, compute);
            processor.Prepare(settings);
        }

        /// <summary>
        /// Copies this panel's guide graph into its own atlas, then conditionally
        /// processes trace atlases for the current comparison pairing.
        /// </summary>
        internal void Process(ScopeFrame frame)
        {
            // The guide atlas matches the frame size and is reallocated only when that size
            // changes. Its pixels, however, are uploaded on every call, using RowBytes as the
            // source row pitch.
            if (guides is null ||
                guides.Description.Width != frame.Width ||
                guides.Description.Height != frame.Height)
            {
                guidesView?.Dispose();
                guides?.Dispose();
                guides = device.CreateTexture2D(
                    GpuScopeGraphCompositor.Description(
                        frame.Width,
                        frame.Height,
                        BindFlags.ShaderResource));
                guidesView = device.CreateShaderResourceView(guides);
            }
            context.UpdateSubresource<byte>(frame.Pixels.Span, guides,
                0, (uint)frame.RowBytes);
            // With no trace source, the shader reads the guide atlas in slot 0 as well as slot 2,
            // and slot 1 stays empty.
            OtherView = null;
            TraceView = guidesView;
            if (frame.TraceSource is null)
                return;

            // A side-by-side comparison halves the trace width; for example, 1920 gives 960, and
            // Math.Max keeps a 1-pixel frame from yielding 0.
            int rectangleWidth = frame.ComparisonDisplay ==
                ComparisonDisplay.SideBySide
                    ? Math.Max(1, frame.Width / 2)
                    : frame.Width;
            // The null-forgiving operator relies on Prepare having created this processor for a
            // non-null TraceSource. The guide view is passed only when there is no comparison
            // trace.
            trace!.Process(frame.TraceSource, frame.TraceSettings,
                rectangleWidth, frame.Height,
                frame.ComparisonTrace is null ? guidesView : null);
            TraceView = trace.OutputView;
            if (frame.ComparisonTrace is not { } comparison)
                return;

            // This likewise relies on Prepare having created the comparison processor from the
            // same frame's ComparisonTrace.
            other!.Process(comparison.TraceSource!,
                comparison.TraceSettings, rectangleWidth,
                frame.Height, null);
            OtherView = other.OutputView;
        }

        internal void ResetHistory()
        {
            // Only history is cleared here; the processors and the guide atlas stay allocated.
            trace?.ResetTraceHistory();
            other?.ResetTraceHistory();
        }

        public void Dispose()
        {
            trace?.Dispose();
            other?.Dispose();
            guidesView?.Dispose();
            guides?.Dispose();
        }
    }
}

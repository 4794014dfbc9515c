/*
 * Draws video-frame scopes on a Direct3D 11 device. Each Process call uploads the frame, fills a
 * shared constant buffer, and adds per-sample beam energy into an offscreen density texture. When
 * the processor is built for compute density, the energy goes into UAV count bins with a peak
 * reduction instead. A full-screen triangle then composites that energy over an optional guide
 * overlay into a BGRA output. Temporal history, picture history and volume settings hand the whole
 * frame to child processors, and OutputView and Output follow the same priority. Targets and
 * shaders are created lazily and rebuilt only when size, format or raster mode change.
 * ProcessPhase is a separate entry that draws audio phase or channel waveforms into a caller's
 * target, keeping a ping-pong history of faded traces.
 */
using System;
using System.Buffers;
using System.Numerics;
using BroadcastMonitor.Core;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace BroadcastMonitor.Scopes;

/// <summary>GPU traces: rasterize beams into a density target, then composite.</summary>
internal sealed class GpuTraceProcessor : IDisposable
{
    /// <summary>
    /// Shaders for the alternative beam geometries. Prepare creates them lazily, only for the
    /// BeamGeometry in use, so they may stay null; Dispose releases them with null-conditional
    /// calls.
    /// </summary>
    private ID3D11VertexShader stripVertex, pointVertex;
    private ID3D11GeometryShader beamGeometry;
    private ID3D11PixelShader scalarPixel, scalarComposite;
    private ID3D11PixelShader preparedPixel, preparedScalarPixel;
    private ID3D11PixelShader discardPixel, discardScalarPixel;
    private ID3D11VertexShader preparedVertex;
    /// <summary>
    /// Whether the current density texture is R32_Float. It is part of the key EnsureTargets
    /// compares before rebuilding.
    /// </summary>
    private bool scalarTarget;
    /// <summary>
    /// Set once in the constructor from an R32_Float format check. It stays false in
    /// compute-density mode or when the check throws.
    /// </summary>
    private readonly bool supportsScalarTarget;
    /// <summary>
    /// One timer per stage index, each created on first use by BeginStage and disposed in Dispose.
    /// </summary>
    private readonly GpuOperationPerformance[] stageTimers = new GpuOperationPerformance[4];

    /// <summary>
    /// Returns null when performance collection is off or when the timer declines Begin, so callers
    /// end the stage with timer?.End. The variant label prefers Quad over Vector over Waveform, and
    /// the workload records both the frame size and the current target size.
    /// </summary>
    private GpuOperationPerformance? BeginStage(
        int index, string operation, VideoFrame frame, GpuTraceSettings settings)
    {
        if (!OperationPerformanceCollector.Shared.IsEnabled) return null;
        var timer = stageTimers[index] ??= GpuOperationPerformance.Create(device, context);
        var variant = settings.QuadBalance ? "Quad" :
            settings.Vector ? "Vector" : "Waveform";
        return timer.Begin(new PerformanceWorkload(
            "GPU trace." + operation, "",
            frame.Width, frame.Height,
            frame.PixelFormat.ToString(), variant, width, height, 0))
            ? timer : null;
    }

    /// <summary>
    /// Taken from the static default when the instance is constructed. Later changes to the default
    /// do not reach existing instances.
    /// </summary>
    internal GpuBeamGeometry BeamGeometry { get; set; } = DefaultBeamGeometry;
    internal bool ScalarVectorDensity { get; set; } = DefaultScalarVectorDensity;

    /// <summary>
    /// Null in compute-density mode and before the first Process has built targets.
    /// </summary>
    internal ID3D11Texture2D? TraceDensity => density;
    private GpuVolumeProcessor? volumeProcessor;
    private GpuPictureHistoryProcessor? pictureHistoryProcessor;
    private GpuTemporalHistoryProcessor? temporalHistoryProcessor;
    /// <summary>
    /// Recomputed on every Process call and read by OutputView and Output to pick which texture is
    /// shown.
    /// </summary>
    private bool temporalHistoryActive, pictureHistoryActive;
    private GpuSampleMaskBinding? maskBinding;
    private ID3D11Buffer? sampleColorConstants, contrastConstants;
    /// <summary>
    /// Starts at -1, so the first BindContrast call with a non-negative percent uploads.
    /// </summary>
    private int uploadedContrast = -1;
    private bool volumeActive;
    /// <summary>
    /// Keeps a 16-byte constant buffer whose first float is the clamped percent divided by 100. For
    /// example, 40 uploads 0.4 and 150 uploads 1.0. It uploads only when the raw percent differs
    /// from the last one, but binds slot 7 for both vertex and pixel stages on every call.
    /// </summary>
    private void BindContrast(int percent)
    {
        contrastConstants ??= device.CreateBuffer(new BufferDescription(
            16, BindFlags.ConstantBuffer), (nint)0);
        if (uploadedContrast != percent)
        {
            Span<float> contrast = stackalloc float[4];
            contrast[0] = Math.Clamp(percent, 0, 100) / 100f;
            context.UpdateSubresource(contrast, contrastConstants, 0);
            uploadedContrast = percent;
        }
        context.PSSetConstantBuffer(7, contrastConstants);
        context.VSSetConstantBuffer(7, contrastConstants);
    }

    /// <summary>
    /// The device and immediate context are used for every resource and draw here; the processor
    /// does not create either.
    /// </summary>
    private readonly ID3D11Device device;
    private readonly ID3D11DeviceContext context;
    private readonly GpuTexturePool uploads;
    private readonly bool computeDensity;
    private ID3D11VertexShader traceVertex, screenVertex, quadVertex;
    private ID3D11GeometryShader quadGeometry;
    private ID3D11VertexShader phaseVertex;
    private ID3D11PixelShader phaseHistoryPixel, phasePresentPixel;
    /// <summary>
    /// Two float16 textures used alternately for the phase history. One holds the last result while
    /// the other receives the next one.
    /// </summary>
    private readonly ID3D11Texture2D?[] phaseHistory = new ID3D11Texture2D?[2];
    private readonly ID3D11RenderTargetView?[] phaseHistoryTargets = new ID3D11RenderTargetView?[2];
    private readonly ID3D11ShaderResourceView?[] phaseHistoryViews = new ID3D11ShaderResourceView?[2];
    /// <summary>
    /// Index of the phase history texture holding the latest result; the next pass writes to 1 -
    /// index.
    /// </summary>
    private int phaseHistoryIndex;
    private bool phaseHistoryValid;
    /// <summary>
    /// Last line width and mode seen by ProcessPhase. A change in either invalidates the history so
    /// old traces are not faded in with new geometry.
    /// </summary>
    private double phaseHistoryWidth;
    private bool phaseHistoryWaveform;
    /// <summary>
    /// Ping-pong pair for trace persistence, sized to the current targets and created by
    /// EnsureTraceHistory.
    /// </summary>
    private readonly ID3D11Texture2D?[] traceHistory = new ID3D11Texture2D?[2];
    private readonly ID3D11RenderTargetView?[] traceHistoryTargets = new ID3D11RenderTargetView?[2];
    private readonly ID3D11ShaderResourceView?[] traceHistoryViews = new ID3D11ShaderResourceView?[2];
    private ID3D11PixelShader? tracePresentPixel;
    private ID3D11Buffer? persistenceConstants;
    private int traceHistoryIndex;
    /// <summary>
    /// An identity of -1 means no epoch has been recorded, so the next Persist restarts. A
    /// timestamp of 0 means there is no previous frame, so retention is 0.
    /// </summary>
    private long traceHistoryIdentity = -1, traceHistoryAt;
    /// <summary>
    /// The settings, frame format and colour revision the trace history was built from. Persist
    /// compares them to decide whether to restart.
    /// </summary>
    private GpuTraceSettings? historySettings;
    private long historyColorRevision;
    private (int w, int h, VideoPixelFormat pixelFormat, VideoColorSpace color, VideoTransferFunction transfer) historyFormat;
    /// <summary>
    /// Clears only the bookkeeping, not the textures. The next Persist therefore passes a retention
    /// of 0 and starts from the new energy alone.
    /// </summary>
    internal void ResetTraceHistory() { traceHistoryIdentity = -1; traceHistoryAt = 0; }
    internal void ResetPhaseHistory() => phaseHistoryValid = false;
    private ID3D11Texture2D? phasePoints;
    private ID3D11ShaderResourceView? phasePointsView;
    /// <summary>
    /// Staging array for UploadPhasePoints, resized to the full phase points texture area.
    /// </summary>
    private Vector2[] phaseUpload = Array.Empty<Vector2>();
    /// <summary>
    /// The phase points texture size only grows. phaseHistoryChannels is the channel count the
    /// audio colour texture was built for.
    /// </summary>
    private int phasePointsWidth, phasePointsHeight, phaseHistoryChannels;
    private ulong phaseSelectedChannels;
    private ID3D11Texture2D? audioColors;
    private ID3D11ShaderResourceView? audioColorsView;
    private ID3D11PixelShader? tracePixel, compositePixel;
    private ID3D11Buffer? constants;
    private ID3D11BlendState? additive;
    private ID3D11RasterizerState? rasterizer;
    /// <summary>
    /// Density holds summed beam energy, output is the BGRA8 composite, and linear is the light
    /// table texture created in the constructor.
    /// </summary>
    private ID3D11Texture2D? density, output, linear;
    private ID3D11RenderTargetView? densityTarget, outputTarget;
    private ID3D11ShaderResourceView? densityView, outputView, linearView;
    /// <summary>
    /// Size of the current targets; ReleaseTargets resets it to zero.
    /// </summary>
    private int width, height;
    private bool histogramTarget;

    /// <summary>
    /// Compute-density resources. The accumulate shader fills the 16-slice bins, and the reduce
    /// shader writes the peak count into a 1x1 texture.
    /// </summary>
    private ID3D11ComputeShader? accumulate, reduce;
    private ID3D11Texture2D? bins, peak;
    private ID3D11UnorderedAccessView? binsUav, peakUav;
    private ID3D11ShaderResourceView? binsView, peakView;
    /// <summary>
    /// The table array last uploaded. Tables are cached per transfer function and reused, so a
    /// reference comparison detects a change.
    /// </summary>
    private float[]? uploadedLinearTable;
    private readonly float[] linearUpload = Array.Empty<float>();
    private ID3D11Texture2D? rowMap;
    private ID3D11ShaderResourceView? rowMapView;
    private (int width, int height, int source, bool color, bool spline,
        double x, double y, int layout) mappingKey = (-1, 0, 0, false, false, 0d, 0d, -1);
    private readonly int[] mapping = new int[Guard.MaxPixels];
    /// <summary>
    /// Incremented only when UploadLinearTable actually writes the texture, not when it finds the
    /// same table already uploaded.
    /// </summary>
    internal int LinearTableUploads { get; private set; }
    private ID3D11Buffer? vectorLayoutConstants;
    private ID3D11Texture2D? vectorLayoutPalette;
    private ID3D11ShaderResourceView? vectorLayoutPaletteView;
    /// <summary>
    /// The palette memory last uploaded. It is compared as a memory region, not by content.
    /// </summary>
    private ReadOnlyMemory<uint> uploadedVectorPalette;
    private (int width, int height) vectorPaletteSize;

    /// <summary>
    /// Priority is temporal history, then picture history, then volume, then the trace output,
    /// matching the order Process uses to pick the active path.
    /// </summary>
    public ID3D11ShaderResourceView? OutputView =>
        temporalHistoryActive ? temporalHistoryProcessor!.OutputView :
        pictureHistoryActive ? pictureHistoryProcessor!.OutputView :
        volumeActive ? volumeProcessor!.OutputView : outputView;

    internal ID3D11Texture2D? Output =>
        temporalHistoryActive ? temporalHistoryProcessor!.Output :
        pictureHistoryActive ? pictureHistoryProcessor!.Output :
        volumeActive ? volumeProcessor!.Output : output;

    private ID3D11VertexShader tiledWaveVertex;
    /// <summary>
    /// Null until the first MRT request checks format support; the result is then cached for the
    /// device.
    /// </summary>
    private bool? supportsWaveMrt;
    private ID3D11RasterizerState tiledWaveRasterizer;
    private ID3D11Buffer tiledWaveConstants;
    private ID3D11Texture2D waveAuxiliary;
    private ID3D11RenderTargetView waveAuxiliaryTarget;
    private ID3D11ShaderResourceView waveAuxiliaryView;
    /// <summary>
    /// Holds the density and auxiliary targets only in the MRT modes. DrawBeams treats a length of
    /// 2 as the sign of MRT rendering.
    /// </summary>
    private ID3D11RenderTargetView[] waveTargets = Array.Empty<ID3D11RenderTargetView>();
    private ID3D11BlendState waveMaskedBlend;
    private ID3D11PixelShader waveMaskedComposite;
    private ID3D11PixelShader waveMonoPixel, wavePairPixel;
    private ID3D11PixelShader waveMonoComposite, wavePairComposite;
    /// <summary>
    /// The mode the current targets were actually built for. It can differ from WaveformRaster when
    /// WaveTarget falls back or when EnsureTargets drops padding that would exceed Guard.MaxPixels.
    /// </summary>
    private GpuWaveformRaster waveTargetMode;

    internal GpuWaveformRaster WaveformRaster { get; set; } = DefaultWaveformRaster;
    /// <summary>Whether the current waveform render target is the masked monochrome target.</summary>
    internal bool MaskedWaveformTarget => waveTargetMode == GpuWaveformRaster.MonoMask;
    /// <summary>
    /// True when the density texture is wider than the output by 32, 64 or 128 columns.
    /// </summary>
    internal bool PaddedWaveformTarget => waveTargetMode is GpuWaveformRaster.Pad32 or GpuWaveformRaster.Pad64
        or GpuWaveformRaster.Pad128;

    /// <summary>
    /// Extra density columns for the padded modes. For example, a 1920-wide output in Pad64 gets a
    /// 1984-wide density texture, while the output stays 1920 wide.
    /// </summary>
    private static int WavePadding(GpuWaveformRaster mode) => mode switch
    {
        GpuWaveformRaster.Pad32 => 32,
        GpuWaveformRaster.Pad64 => 64,
        GpuWaveformRaster.Pad128 => 128,
        _ => 0,
    };

    /// <summary>Auxiliary waveform target of the MRT rasterizers.</summary>
    internal ID3D11Texture2D? WaveformAuxiliary => waveAuxiliary;
    /// <summary>Whether the waveform target is the monochrome MRT pair.</summary>
    internal bool MonochromeWaveformTarget => waveTargetMode == GpuWaveformRaster.MonoMrt;

    /// <summary>
    /// Chooses the raster mode this frame can use. Any scope feature beyond a plain waveform falls
    /// back to Reference, as does a WaveformRaster outside the Tiles32 to Pad128 enum range.
    /// Monochrome modes fall back when colour, highlight or per-sample colours are involved, and
    /// MRT modes fall back when the device lacks the formats.
    /// </summary>
    private GpuWaveformRaster WaveTarget(VideoFrame frame, GpuTraceSettings settings)
    {
        bool scope = computeDensity || settings.Vector || settings.Histogram || settings.ChannelPlot ||
            settings.QuadBalance || settings.XChannel >= 0 || settings.YChannel >= 0 ||
            settings.Persistence != 0 || settings.OutlineRadius != 0 || BeamGeometry != GpuBeamGeometry.Triangles;
        if (scope || WaveformRaster is < GpuWaveformRaster.Tiles32 or > GpuWaveformRaster.Pad128)
            return GpuWaveformRaster.Reference;
        if (WaveformRaster is GpuWaveformRaster.MonoMrt or GpuWaveformRaster.MonoMask &&
            (settings.Colored || settings.Highlight != null || frame.SampleColors != null))
            return GpuWaveformRaster.Reference;
        if (WaveformRaster is GpuWaveformRaster.MonoMrt or GpuWaveformRaster.PairMrt)
        {
            // Both MRT formats must be loadable, renderable and blendable, because beams blend
            // into them additively and the composite reads them.
            const FormatSupport required = FormatSupport.ShaderLoad | FormatSupport.RenderTarget |
                FormatSupport.Blendable;
            supportsWaveMrt ??= (device.CheckFormatSupport(Format.R32_Float) & required) == required &&
                (device.CheckFormatSupport(Format.R32G32_Float) & required) == required;
            if (supportsWaveMrt != true) return GpuWaveformRaster.Reference;
        }
        return WaveformRaster;
    }

    /// <summary>
    /// Creates the resources for the requested WaveformRaster rather than for WaveTarget's result,
    /// so some may exist and go unused after a fallback. The padded modes need nothing beyond the
    /// wider density texture.
    /// </summary>
    private void PrepareWaveformRaster(GpuTraceSettings settings)
    {
        if (computeDensity || settings.Vector || settings.QuadBalance ||
            WaveformRaster == GpuWaveformRaster.Reference) return;
        if (WaveformRaster is GpuWaveformRaster.Pad32 or GpuWaveformRaster.Pad64
            or GpuWaveformRaster.Pad128) return;
        if (WaveformRaster == GpuWaveformRaster.MonoMask)
        {
            if (waveMaskedBlend == null)
            {
                // Copies the additive blend but leaves blue out of the write mask. Beams in the
                // masked mode therefore never change the density's blue channel from its cleared
                // value.
                BlendDescription maskedBlend = additive!.Description;
                maskedBlend.RenderTarget[0].RenderTargetWriteMask =
                    ColorWriteEnable.Red | ColorWriteEnable.Green | ColorWriteEnable.Alpha;
                waveMaskedBlend = device.CreateBlendState(maskedBlend);
            }
            waveMaskedComposite ??= device.CreatePixelShader(ScopeShaderPreparation.Trace("WaveMaskedCompositePS", "ps_5_0").Span);
        }
        else if (WaveformRaster is GpuWaveformRaster.MonoMrt or GpuWaveformRaster.PairMrt)
        {
            // The MRT modes need a beam shader and a composite shader for both the mono and the
            // pair variant; all four are created together.
            waveMonoPixel ??= device.CreatePixelShader(ScopeShaderPreparation.Trace("WaveMonoPS", "ps_5_0").Span);
            wavePairPixel ??= device.CreatePixelShader(ScopeShaderPreparation.Trace("WavePairPS", "ps_5_0").Span);
            waveMonoComposite ??= device.CreatePixelShader(ScopeShaderPreparation.Trace("WaveMonoCompositePS", "ps_5_0").Span);
            wavePairComposite ??= device.CreatePixelShader(ScopeShaderPreparation.Trace("WavePairCompositePS", "ps_5_0").Span);
        }
        else
        {
            // The remaining modes, the Tiles variants, use a scissor-enabled rasterizer and a
            // 16-byte buffer that carries each strip's first column and column count.
            tiledWaveVertex ??= device.CreateVertexShader(ScopeShaderPreparation.Trace("TiledWaveVS", "vs_5_0").Span);
            tiledWaveRasterizer ??= device.CreateRasterizerState(new RasterizerDescription(CullMode.None,
                FillMode.Solid) { ScissorEnable = true });
            tiledWaveConstants ??= device.CreateBuffer(new BufferDescription(16, BindFlags.ConstantBuffer), (nint)0);
        }
    }

    /// <summary>
    /// Splits the output into vertical strips of 32, 64 or 128 pixels. Each strip is drawn under a
    /// scissor rectangle with only the source columns whose beams can reach it. It returns false,
    /// drawing nothing, for geometries, canvases or plots it does not handle, so DrawBeams falls
    /// through to the ordinary draw.
    /// </summary>
    private bool TryDrawWaveformTiles(VideoFrame frame, GpuTraceSettings settings,
        int columns, int rows, int stepX, int scopeKind)
    {
        if (WaveformRaster is not (GpuWaveformRaster.Tiles32 or GpuWaveformRaster.Tiles64
            or GpuWaveformRaster.Tiles128) || BeamGeometry != GpuBeamGeometry.Triangles || scopeKind != 0 ||
            settings.XChannel >= 0 || settings.CanvasScale != 1 || settings.CanvasOffsetX != 0 ||
            (settings.CanvasWidth > 0 && settings.CanvasWidth != frame.Width) ||
            frame.Width < 2 || width < 2) return false;
        int tile = WaveformRaster switch { GpuWaveformRaster.Tiles32 => 32,
            GpuWaveformRaster.Tiles64 => 64, _ => 128 };
        // Halo in output pixels around a strip. For example, a TraceWidth of 1.5 gives ceil(4.5) =
        // 5.
        double halo = Math.Ceiling(settings.TraceWidth + 1 + 2);
        // Maps an output x to a sampled column index. For a 1920-wide frame drawn into 960 with
        // stepX 2, this is 1919 / 959 / 2, about 1.0005 columns per pixel.
        double scale = (frame.Width - 1d) / (width - 1d) / stepX;
        context.RSSetState(tiledWaveRasterizer!);
        context.VSSetShader(tiledWaveVertex!);
        context.VSSetConstantBuffer(5, tiledWaveConstants);
        for (int x = 0; x < width; x += tile)
        {
            int right = Math.Min(width, x + tile);
            // First column, widened by two for rounding and clamped into the grid. For the strip
            // at x 64 with halo 5, floor(59 * 1.0005) - 2 = 57.
            int left = Math.Clamp((int)Math.Floor((x - halo) * scale) - 2, 0, columns - 1);
            // Exclusive end column, at least left + 1 so every strip draws something. For the
            // strip ending at 128, ceil(133 * 1.0005) + 2 = 136.
            int last = Math.Clamp((int)Math.Ceiling((right + halo) * scale) + 2, left + 1, columns);
            Span<int> parameters = stackalloc int[4] { left, last - left, 0, 0 };
            context.UpdateSubresource(parameters, tiledWaveConstants!);
            context.RSSetScissorRect(x, 0, right - x, height);
            // Six vertices (two triangles) per instance for each column-by-row sample in the
            // range. The checked cast throws OverflowException rather than wrapping.
            context.DrawInstanced(6, checked((uint)((last - left) * rows)), 0, 0);
        }
        context.VSSetConstantBuffer(5, null);
        // Restores the non-scissored rasterizer so later passes, including the composite, are not
        // clipped to the last strip.
        context.RSSetState(rasterizer);
        return true;
    }

    private void DisposeWaveformRaster()
    {
        waveMaskedBlend?.Dispose(); waveMaskedComposite?.Dispose(); tiledWaveVertex?.Dispose();
        tiledWaveRasterizer?.Dispose(); tiledWaveConstants?.Dispose();
        waveMonoPixel?.Dispose(); wavePairPixel?.Dispose();
        waveMonoComposite?.Dispose(); wavePairComposite?.Dispose();
    }

    /// <summary>Process-default beam geometry for newly constructed instances.</summary>
    internal static GpuBeamGeometry DefaultBeamGeometry { get; set; } = GpuBeamGeometry.Triangles;
    /// <summary>Whether new instances may use R32_Float density for vectorscopes.</summary>
    internal static bool DefaultScalarVectorDensity { get; set; } = true;
    internal static GpuWaveformRaster DefaultWaveformRaster { get; set; } = GpuWaveformRaster.Reference;

    /// <summary>The accumulated compute-density bins (R32 uint).</summary>
    internal ID3D11Texture2D? Bins => bins;

    /// <summary>
    /// Also limits the frame to 16 million pixels. For example, 3840x2160 (about 8.3 million)
    /// passes and 4096x4096 (about 16.8 million) fails.
    /// </summary>
    internal static bool SupportsDensity(VideoFrame frame) =>
        Supports(frame) && (long)frame.Width * frame.Height <= 16_000_000L;

    /// <summary>
    /// Applies the same ceiling step rule as Process and caps the sampled grid at 4 million
    /// samples. A 3840x2160 frame into 960x540 uses step 4 on both axes, giving 960x540 samples and
    /// passing. At full resolution the same frame gives 8.3 million and fails.
    /// </summary>
    internal static bool SupportsQuadDensity(VideoFrame frame, bool full, int w, int h)
    {
        if (!SupportsDensity(frame) || !SupportsDensityTarget(w, h, false)) return false;
        int stepX = full ? 1 : Math.Max(1, (frame.Width + w - 1) / w);
        int stepY = full ? 1 : Math.Max(1, (frame.Height + h - 1) / h);
        return (long)((frame.Width + stepX - 1) / stepX) * ((frame.Height + stepY - 1) / stepY)
            <= 4_000_000L;
    }

    /// <summary>
    /// Each side must be within 1..Guard.MaxPixels, and 16 floats per cell must fit in 256 MiB. For
    /// example, 2048x2048 gives exactly 268,435,456 bytes and passes, 4096x4096 fails, and a
    /// histogram counts one row only.
    /// </summary>
    internal static bool SupportsDensityTarget(int w, int h, bool histogram) =>
        w is > 0 and <= Guard.MaxPixels && h is > 0 and <= Guard.MaxPixels &&
        (long)w * (histogram ? 1 : h) * 16 * sizeof(float) <= 268_435_456L;

    /// <summary>
    /// computeDensity fixes the pipeline for the instance's lifetime: compute bins and a density
    /// composite, or rasterised beams. If any creation step fails, the partly built resources are
    /// disposed and the exception is rethrown.
    /// </summary>
    public GpuTraceProcessor(ID3D11Device device, ID3D11DeviceContext context,
        bool computeDensity = false)
    {
        this.device = device;
        this.context = context;
        this.computeDensity = computeDensity;
        // The texture pool is created before the try block, so Dispose can always call it
        // directly.
        uploads = new GpuTexturePool(device, false, false);
        // The scalar-target check is skipped in compute mode, and a throwing check counts as
        // unsupported.
        if (!computeDensity)
        {
            try
            {
                FormatSupport required = FormatSupport.ShaderLoad | FormatSupport.RenderTarget |
                    FormatSupport.Blendable;
                supportsScalarTarget = (device.CheckFormatSupport(Format.R32_Float) & required) == required;
            }
            catch { supportsScalarTarget = false; }
        }
        try
        {
            traceVertex = device.CreateVertexShader(ScopeShaderPreparation.Trace("TraceVS", "vs_5_0").Span);
            screenVertex = device.CreateVertexShader(ScopeShaderPreparation.Trace("ScreenVS", "vs_5_0").Span);
            tracePixel = device.CreatePixelShader(ScopeShaderPreparation.Trace("TracePS", "ps_5_0").Span);
            // The same slot holds the density composite in compute mode and the ordinary composite
            // otherwise.
            compositePixel = device.CreatePixelShader(ScopeShaderPreparation.Trace(
                computeDensity ? "DensityPS" : "CompositePS", "ps_5_0").Span);
            if (computeDensity)
            {
                accumulate = device.CreateComputeShader(ScopeShaderPreparation.Trace("AccumulateCS", "cs_5_0").Span);
                reduce = device.CreateComputeShader(ScopeShaderPreparation.Trace("PeakCS", "cs_5_0").Span);
            }
            // 224 bytes hold the 56 ints that WriteConstants writes.
            constants = device.CreateBuffer(new BufferDescription(224,
                BindFlags.ConstantBuffer), (nint)0);
            persistenceConstants = device.CreateBuffer(new BufferDescription(16,
                BindFlags.ConstantBuffer), (nint)0);
            // Adds source to destination for both colour and alpha, so overlapping beams sum their
            // energy instead of replacing it.
            BlendDescription blend = BlendDescription.Opaque;
            blend.RenderTarget[0].BlendEnable = true;
            blend.RenderTarget[0].SourceBlend = Blend.One;
            blend.RenderTarget[0].DestinationBlend = Blend.One;
            blend.RenderTarget[0].BlendOperation = BlendOperation.Add;
            blend.RenderTarget[0].SourceBlendAlpha = Blend.One;
            blend.RenderTarget[0].DestinationBlendAlpha = Blend.One;
            blend.RenderTarget[0].BlendOperationAlpha = BlendOperation.Add;
            additive = device.CreateBlendState(blend);
            rasterizer = device.CreateRasterizerState(new RasterizerDescription(CullMode.None, FillMode.Solid));
            // 4096x16 float texels hold the 65,536 entries of a transfer function's light table.
            linear = device.CreateTexture2D(new Texture2DDescription
            {
                Width = 4096, Height = 16, MipLevels = 1, ArraySize = 1,
                Format = Format.R32_Float, SampleDescription = new SampleDescription(1, 0),
                BindFlags = BindFlags.ShaderResource,
            });
            linearView = device.CreateShaderResourceView(linear);
            if (computeDensity)
            {
                // The row map copies the light table's description, giving the same size and
                // format.
                rowMap = device.CreateTexture2D(linear.Description);
                rowMapView = device.CreateShaderResourceView(rowMap);
            }
        }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// A frame is supported exactly when the picture processor accepts it with these fixed RGB
    /// settings.
    /// </summary>
    public static bool Supports(VideoFrame frame)
    {
        return GpuPictureProcessor.Supports(frame, new GpuPictureSettings(
            VideoChannelView.Rgb, false, false, false, false, 100, 0, 65, 75, false, DetailStrength: 200));
    }

    /// <summary>
    /// The single-channel R32 density is used only for a plain coloured vectorscope. A custom trace
    /// colour mode 2 or 3, a layout, hue or opponent views, channel plots, gamut, persistence,
    /// outline or highlight all need the four-channel target.
    /// </summary>
    private static bool SupportsScalarTrace(GpuTraceSettings settings) =>
        settings.VectorTraceColor is not (2 or 3) &&
        settings.VectorLayout == null &&
        settings.Vector && settings.Colored && !settings.HueSaturation && !settings.OpponentChroma && !settings.QuadBalance &&
        settings.XChannel < 0 && settings.YChannel < 0 && !settings.ChannelPlot &&
        settings.ChromaticityGamut < 0 && settings.Persistence == 0 &&
        settings.OutlineRadius == 0 && settings.Highlight == null;

    /// <summary>
    /// Creates shaders and child processors lazily before drawing. History and volume settings
    /// return right after creating their processor, so no trace shaders are built for them; the
    /// waveform raster resources are prepared first in every case.
    /// </summary>
    internal void Prepare(GpuTraceSettings settings)
    {
        PrepareWaveformRaster(settings);
        if (settings.TemporalHistory != null)
        {
            temporalHistoryProcessor ??= new GpuTemporalHistoryProcessor(device, context);
            return;
        }
        if (settings.PictureHistory != null)
        {
            pictureHistoryProcessor ??= new GpuPictureHistoryProcessor(device, context);
            return;
        }
        if (settings.Volume != null)
        {
            volumeProcessor ??= new GpuVolumeProcessor(device, context);
            return;
        }
        if (!computeDensity && supportsScalarTarget && ScalarVectorDensity && SupportsScalarTrace(settings))
        {
            scalarPixel ??= device.CreatePixelShader(ScopeShaderPreparation.Trace("ScalarTracePS", "ps_5_0").Span);
            scalarComposite ??= device.CreatePixelShader(ScopeShaderPreparation.Trace("ScalarCompositePS", "ps_5_0").Span);
        }
        if (!computeDensity && !settings.QuadBalance)
        {
            if (BeamGeometry == GpuBeamGeometry.DiscardZero)
            {
                discardPixel ??= device.CreatePixelShader(ScopeShaderPreparation.Trace("DiscardTracePS", "ps_5_0").Span);
                discardScalarPixel ??= device.CreatePixelShader(ScopeShaderPreparation.Trace(
                    "DiscardScalarTracePS", "ps_5_0").Span);
            }
            if (BeamGeometry == GpuBeamGeometry.Prepared)
            {
                preparedVertex ??= device.CreateVertexShader(ScopeShaderPreparation.Trace("PreparedTraceVS", "vs_5_0").Span);
                preparedPixel ??= device.CreatePixelShader(ScopeShaderPreparation.Trace("PreparedTracePS", "ps_5_0").Span);
                preparedScalarPixel ??= device.CreatePixelShader(ScopeShaderPreparation.Trace(
                    "PreparedScalarTracePS", "ps_5_0").Span);
            }
            if (BeamGeometry == GpuBeamGeometry.Strip)
                stripVertex ??= device.CreateVertexShader(ScopeShaderPreparation.Trace("TraceStripVS", "vs_5_0").Span);
            if (BeamGeometry == GpuBeamGeometry.Geometry)
            {
                pointVertex ??= device.CreateVertexShader(ScopeShaderPreparation.Trace("TracePointVS", "vs_5_0").Span);
                beamGeometry ??= device.CreateGeometryShader(ScopeShaderPreparation.Trace("TraceGS", "gs_5_0").Span);
            }
        }
        if (!computeDensity && settings.QuadBalance)
        {
            quadVertex ??= device.CreateVertexShader(ScopeShaderPreparation.Trace("QuadVS", "vs_5_0").Span);
            quadGeometry ??= device.CreateGeometryShader(ScopeShaderPreparation.Trace("QuadGS", "gs_5_0").Span);
        }
    }

    /// <summary>
    /// Builds both float16 history textures at the current target size and clears them to zero.
    /// ReleaseTargets nulls slot 0, so the next call after a resize rebuilds them.
    /// </summary>
    private void EnsureTraceHistory()
    {
        if (traceHistory[0] != null) return;
        tracePresentPixel ??= device.CreatePixelShader(ScopeShaderPreparation.Trace("TracePresentPS", "ps_5_0").Span);
        for (int i = 0; i < 2; i++)
        {
            traceHistory[i] = device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
                Format = Format.R16G16B16A16_Float, SampleDescription = new SampleDescription(1, 0),
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
            });
            traceHistoryTargets[i] = device.CreateRenderTargetView(traceHistory[i]);
            traceHistoryViews[i] = device.CreateShaderResourceView(traceHistory[i]);
            context.ClearRenderTargetView(traceHistoryTargets[i], new Color4(0, 0, 0, 0));
        }
    }

    /// <param name="histogram">A 1-high accumulator -- histograms only.</param>
    private void EnsureTargets(int w, int h, bool histogram, bool scalar = false,
        GpuWaveformRaster waveMode = GpuWaveformRaster.Reference)
    {
        // Drops to Reference when the padded width would exceed Guard.MaxPixels, for example a
        // 16300-wide target in Pad128.
        if (w + WavePadding(waveMode) > Guard.MaxPixels) waveMode = GpuWaveformRaster.Reference;
        // A null outputView, which follows ReleaseTargets or a fresh instance, forces a rebuild
        // even when the other key fields match.
        if (width == w && height == h && histogramTarget == histogram && scalarTarget == scalar &&
            waveTargetMode == waveMode && outputView != null) return;
        // Releasing also resets trace and phase history, so any target change restarts
        // persistence.
        ReleaseTargets();
        if (computeDensity)
        {
            // Sixteen R32_UInt slices of w by h cells, or one row for a histogram, written through
            // the UAV and read as a shader resource.
            bins = device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)w, Height = (uint)(histogram ? 1 : h), MipLevels = 1, ArraySize = 16,
                Format = Format.R32_UInt, SampleDescription = new SampleDescription(1, 0),
                BindFlags = BindFlags.UnorderedAccess | BindFlags.ShaderResource,
            });
            binsUav = device.CreateUnorderedAccessView(bins);
            binsView = device.CreateShaderResourceView(bins);
            peak = device.CreateTexture2D(new Texture2DDescription
            {
                Width = 1, Height = 1, MipLevels = 1, ArraySize = 1, Format = Format.R32_UInt,
                SampleDescription = new SampleDescription(1, 0),
                BindFlags = BindFlags.UnorderedAccess | BindFlags.ShaderResource,
            });
            peakUav = device.CreateUnorderedAccessView(peak);
            peakView = device.CreateShaderResourceView(peak);
        }
        else
        {
            // Padded width, with the format chosen by mode: RG32 float for MRT, R32 float for
            // scalar vectors, and RGBA32 float otherwise.
            density = device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)(w + WavePadding(waveMode)), Height = (uint)h, MipLevels = 1, ArraySize = 1,
                Format = waveMode is GpuWaveformRaster.MonoMrt or GpuWaveformRaster.PairMrt
                    ? Format.R32G32_Float : scalar ? Format.R32_Float : Format.R32G32B32A32_Float,
                SampleDescription = new SampleDescription(1, 0),
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
            });
            densityTarget = device.CreateRenderTargetView(density);
            densityView = device.CreateShaderResourceView(density);
            if (waveMode is GpuWaveformRaster.MonoMrt or GpuWaveformRaster.PairMrt)
            {
                // The second MRT target keeps the unpadded width and is R32 for mono or RG32 for
                // pair.
                waveAuxiliary = device.CreateTexture2D(new Texture2DDescription
                {
                    Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1,
                    Format = waveMode == GpuWaveformRaster.MonoMrt ? Format.R32_Float : Format.R32G32_Float,
                    SampleDescription = new SampleDescription(1, 0),
                    BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
                });
                waveAuxiliaryTarget = device.CreateRenderTargetView(waveAuxiliary);
                waveAuxiliaryView = device.CreateShaderResourceView(waveAuxiliary);
                waveTargets = [densityTarget, waveAuxiliaryTarget];
            }
        }
        // The output is always BGRA8 at exactly w by h, whatever the density layout.
        output = device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
        });
        outputTarget = device.CreateRenderTargetView(output);
        outputView = device.CreateShaderResourceView(output);
        // Recorded only after every creation step succeeds, so an exception leaves the key
        // unmatched and the next call retries.
        width = w; height = h; histogramTarget = histogram; scalarTarget = scalar;
        waveTargetMode = waveMode;
    }

    /// <summary>
    /// Disposes every size-dependent texture and view, including the phase history. The next
    /// ProcessPhase sees a null slot and recreates it.
    /// </summary>
    private void ReleaseTargets()
    {
        ResetTraceHistory();
        for (int i = 0; i < 2; i++)
        {
            traceHistoryViews[i]?.Dispose(); traceHistoryTargets[i]?.Dispose(); traceHistory[i]?.Dispose();
            traceHistoryViews[i] = null; traceHistoryTargets[i] = null; traceHistory[i] = null;
        }
        for (int i = 0; i < 2; i++)
        {
            phaseHistoryViews[i]?.Dispose(); phaseHistoryTargets[i]?.Dispose(); phaseHistory[i]?.Dispose();
            phaseHistoryViews[i] = null; phaseHistoryTargets[i] = null; phaseHistory[i] = null;
        }
        phaseHistoryValid = false;
        binsUav?.Dispose(); binsView?.Dispose(); bins?.Dispose();
        peakUav?.Dispose(); peakView?.Dispose(); peak?.Dispose();
        binsUav = peakUav = null; binsView = peakView = null; bins = peak = null;
        waveAuxiliaryView?.Dispose(); waveAuxiliaryTarget?.Dispose(); waveAuxiliary?.Dispose();
        waveAuxiliaryView = null; waveAuxiliaryTarget = null; waveAuxiliary = null;
        waveTargets = Array.Empty<ID3D11RenderTargetView>();
        outputView?.Dispose(); densityView?.Dispose(); outputTarget?.Dispose();
        densityTarget?.Dispose(); output?.Dispose(); density?.Dispose();
        outputView = densityView = null; outputTarget = densityTarget = null;
        output = density = null;
        // Zero width and height guarantee the next EnsureTargets cannot match the cache key.
        width = height = 0;
    }

    /// <summary>
    /// Disposes child processors, lazily created shaders, targets, the pool and the constructor's
    /// objects. Null-conditional calls let the constructor's catch block run this on a partly built
    /// instance.
    /// </summary>
    public void Dispose()
    {
        vectorLayoutPaletteView?.Dispose(); vectorLayoutPalette?.Dispose(); vectorLayoutConstants?.Dispose();
        sampleColorConstants?.Dispose(); contrastConstants?.Dispose(); maskBinding?.Dispose();
        volumeProcessor?.Dispose();
        pictureHistoryProcessor?.Dispose();
        temporalHistoryProcessor?.Dispose();
        DisposeWaveformRaster();
        foreach (var timer in stageTimers) timer?.Dispose();
        quadVertex?.Dispose(); quadGeometry?.Dispose(); stripVertex?.Dispose(); pointVertex?.Dispose();
        beamGeometry?.Dispose(); scalarPixel?.Dispose(); scalarComposite?.Dispose(); preparedVertex?.Dispose();
        preparedPixel?.Dispose(); preparedScalarPixel?.Dispose();
        discardPixel?.Dispose(); discardScalarPixel?.Dispose();
        phasePointsView?.Dispose(); phasePoints?.Dispose(); phaseVertex?.Dispose(); phaseConstants?.Dispose();
        audioColorsView?.Dispose(); audioColors?.Dispose();
        phaseHistoryPixel?.Dispose(); phasePresentPixel?.Dispose();
        tracePresentPixel?.Dispose(); persistenceConstants?.Dispose();
        rowMapView?.Dispose(); rowMap?.Dispose();
        ReleaseTargets(); uploads.Dispose();
        linearView?.Dispose(); linear?.Dispose(); constants?.Dispose(); additive?.Dispose(); rasterizer?.Dispose();
        accumulate?.Dispose(); reduce?.Dispose();
        traceVertex?.Dispose(); screenVertex?.Dispose(); tracePixel?.Dispose(); compositePixel?.Dispose();
    }

    /// <summary>
    /// Shared by all instances and keyed by transfer function. Each key keeps one array, so
    /// UploadLinearTable can compare by reference.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<VideoTransferFunction, float[]> LinearTables = new();
    private ID3D11Buffer? phaseConstants;

    /// <summary>
    /// The plot ScopeTrace.hlsl draws for the settings (its Trace.Frame.w): ChannelPlot is the Color
    /// Balance Plot (6), an X and a Y channel plot one against the other (3).
    /// </summary>
    internal static int PlotKind(GpuTraceSettings settings) => settings.QuadBalance ? 5 : settings.ChromaticityGamut >= 0 ? 4
        : settings.ChannelPlot ? 6 : settings.XChannel >= 0 && settings.YChannel >= 0 ? 3
        : settings.Histogram ? 2 : settings.Vector ? 1 : 0;

    /// <summary>
    /// Draws the frame's trace for the settings into a targetWidth x targetHeight output, over the
    /// guides in overlay when given (ScopeTrace.hlsl holds the slot contract).
    /// </summary>
    internal void Process(VideoFrame frame, GpuTraceSettings settings, int targetWidth, int targetHeight,
        ID3D11ShaderResourceView? overlay = null)
    {
        // Runs on every call, so the shaders and processors for these settings exist before any
        // draw below.
        Prepare(settings);
        // History and volume views replace the trace pipeline, with the priority of OutputView.
        temporalHistoryActive = settings.TemporalHistory != null;
        // Only one of the three alternative paths is active, in the same priority as OutputView.
        pictureHistoryActive = !temporalHistoryActive && settings.PictureHistory != null;
        volumeActive = !temporalHistoryActive && !pictureHistoryActive && settings.Volume != null;
        if (temporalHistoryActive) { temporalHistoryProcessor!.Process(settings.TemporalHistory!, targetWidth, overlay); return; }
        if (pictureHistoryActive) { pictureHistoryProcessor!.Process(settings.PictureHistory!, targetWidth, overlay!); return; }
        if (volumeActive) { volumeProcessor!.Process(frame, settings, targetWidth, overlay); return; }
        // Must match the decision Prepare used to create the scalar shaders.
        bool scalar = !computeDensity && supportsScalarTarget && ScalarVectorDensity && SupportsScalarTrace(settings);
        var waveMode = WaveTarget(frame, settings);
        EnsureTargets(targetWidth, targetHeight, computeDensity && settings.Histogram, scalar, waveMode);
        // EnsureTargets may have downgraded the mode, so the mode the targets were built with is
        // used from here on.
        waveMode = waveTargetMode;
        UploadLinearTable(frame.TransferFunction);
        // Ceiling of frame size over target size. For example, 1920 into 512 gives (1920 + 511) /
        // 512 = 4, then 480 columns.
        int stepX = settings.FullResolution ? 1 : Math.Max(1, (frame.Width + targetWidth - 1) / targetWidth);
        int stepY = settings.FullResolution ? 1 : Math.Max(1, (frame.Height + targetHeight - 1) / targetHeight);
        int columns = (frame.Width + stepX - 1) / stepX, rows = (frame.Height + stepY - 1) / stepY;
        int kind = PlotKind(settings);
        WriteConstants(frame, settings, kind, stepX, stepY);
        // Leases the uploaded frame texture for this call; disposing the lease at the end returns
        // it to the pool.
        using var source = uploads.Rent(frame, context);
        // A mask is bound only when the settings carry one, and the binding helper is created on
        // first use.
        using var mask = settings.Mask is { } sampleMask ? (maskBinding ??= new(device, context)).Bind(frame, sampleMask) : (FrameResourceLease<GpuSampleMask>?)null;
        BindContrast(settings.TraceContrast);
        BindVectorLayout(settings, targetWidth, targetHeight);
        // One constant buffer at slot 0 serves the vertex, geometry, pixel and compute stages.
        context.VSSetConstantBuffer(0, constants);
        context.GSSetConstantBuffer(0, constants);
        context.PSSetConstantBuffer(0, constants);
        context.CSSetConstantBuffer(0, constants);
        context.VSSetShaderResource(0, source.View);
        context.VSSetShaderResource(1, linearView);
        context.CSSetShaderResource(0, source.View);
        context.CSSetShaderResource(1, linearView);
        context.RSSetViewport(0, 0, width, height);
        context.RSSetState(rasterizer);
        context.OMSetDepthStencilState(null);
        context.IASetInputLayout(null);
        // Times the whole pass from accumulation or beams through the composite, ending in the
        // finally block.
        var timer = BeginStage(0, computeDensity ? "Accumulate" : "Beams", frame, settings);
        try
        {
            ID3D11ShaderResourceView traceEnergy;
            if (computeDensity)
            {
                // Counts per cell (slice 0) and colour sums (1..3), then the peak count.
                context.ClearUnorderedAccessView(binsUav!, new Int4(0));
                // Both UAVs start at zero so each frame's counts and peak are independent.
                context.ClearUnorderedAccessView(peakUav!, new Int4(0));
                context.CSSetShader(accumulate);
                context.CSSetUnorderedAccessView(0, binsUav);
                // One 16x16 thread group per block of sampled cells. For example, 480x270 samples
                // give 30 by 17 groups.
                context.Dispatch((uint)((columns + 15) / 16), (uint)((rows + 15) / 16), 1);
                context.CSSetUnorderedAccessView(0, null);
                context.CSSetShader(reduce);
                context.CSSetShaderResource(8, binsView);
                context.CSSetUnorderedAccessView(1, peakUav);
                // Scans the target cells for the peak count; a histogram has one row, so one group
                // high.
                context.Dispatch((uint)((width + 15) / 16), (uint)((settings.Histogram ? 1 : height) + 15) / 16, 1);
                context.CSSetUnorderedAccessView(1, null);
                context.CSSetShaderResource(8, null);
                context.CSSetShader(null);
                // The pixel composite reads the bins at slot 8 and the peak at slot 10.
                context.PSSetShaderResource(8, binsView);
                context.PSSetShaderResource(10, peakView);
                traceEnergy = binsView!;
            }
            else
            {
                // Beam energy lands in the density texture, which is then either read directly or
                // passed through persistence.
                DrawBeams(frame, settings, waveMode, scalar, columns, rows, stepX, kind);
                traceEnergy = densityView!;
                // Persistence runs only with the four-channel Reference target. Otherwise the
                // history is reset so a later switch back starts from zero.
                if (settings.Persistence > 0 && !scalar && waveMode == GpuWaveformRaster.Reference)
                    traceEnergy = Persist(frame, settings);
                else ResetTraceHistory();
            }
            // The composite reads the energy at output pixels; the guides in t2 are under it.
            context.OMSetBlendState(null);
            context.OMSetRenderTargets(outputTarget!, null);
            context.VSSetShader(screenVertex);
            context.GSSetShader(null);
            context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            context.PSSetShaderResource(2, overlay);
            if (!computeDensity)
            {
                // Energy goes to slot 4 for scalar, slot 5 for MRT and slot 3 otherwise. The
                // auxiliary view at slot 6 is null outside MRT.
                context.PSSetShaderResource(scalar ? 4u : waveMode is GpuWaveformRaster.MonoMrt or GpuWaveformRaster.PairMrt ? 5u : 3u, traceEnergy);
                context.PSSetShaderResource(6, waveAuxiliaryView);
            }
            // The composite shader must match the density layout written by the beam pass.
            context.PSSetShader(scalar ? scalarComposite : waveMode switch
            {
                GpuWaveformRaster.MonoMrt => waveMonoComposite,
                GpuWaveformRaster.PairMrt => wavePairComposite,
                GpuWaveformRaster.MonoMask => waveMaskedComposite,
                _ => compositePixel
            });
            // A single full-screen triangle generated by screenVertex without a vertex buffer or
            // input layout.
            context.Draw(3, 0);
        }
        finally
        {
            timer?.End(true);
            // Clears shader-resource slots 0 to 10 for the pixel and vertex stages, so no view of
            // density, bins or history stays bound as an input when those textures are written
            // next time.
            for (uint slot = 0; slot <= 10; slot++) { context.PSSetShaderResource(slot, null); context.VSSetShaderResource(slot, null); }
            context.CSSetShaderResource(0, null);
            context.CSSetShaderResource(1, null);
            context.OMSetRenderTargets((ID3D11RenderTargetView?)null);
            maskBinding?.Unbind();
            UnbindVectorLayout();
        }
    }

    /// <summary>
    /// Adds one beam spot per sampled pixel into the density target with additive blending.
    /// </summary>
    private void DrawBeams(VideoFrame frame, GpuTraceSettings settings, GpuWaveformRaster waveMode, bool scalar,
        int columns, int rows, int stepX, int kind)
    {
        // Clears the density target, and the auxiliary target too in MRT modes, so each frame's
        // energy starts from zero.
        var cleared = new Color4(0, 0, 0, 0);
        context.ClearRenderTargetView(densityTarget!, cleared);
        if (waveTargets.Length == 2) context.ClearRenderTargetView(waveAuxiliaryTarget!, cleared);
        // The masked mode uses the blend that leaves blue unwritten; every other mode sums
        // additively.
        context.OMSetBlendState(waveMode == GpuWaveformRaster.MonoMask ? waveMaskedBlend : additive);
        if (waveTargets.Length == 2) context.OMSetRenderTargets(waveTargets, null);
        else context.OMSetRenderTargets(densityTarget!, null);
        // Samples are the sampled grid, columns by rows. The checked cast throws rather than
        // wrapping past uint.
        uint samples = checked((uint)((long)columns * rows));
        // Quad balance emits one point per sample, expanded by its geometry shader. It ignores
        // BeamGeometry and the tiled path.
        if (settings.QuadBalance)
        {
            context.VSSetShader(quadVertex);
            context.GSSetShader(quadGeometry);
            context.GSSetConstantBuffer(0, constants);
            context.PSSetShader(tracePixel);
            context.IASetPrimitiveTopology(PrimitiveTopology.PointList);
            context.Draw(samples, 0);
            context.GSSetShader(null);
            return;
        }
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        // MRT modes draw six-vertex instances with their own pixel shaders, whatever the
        // BeamGeometry.
        if (waveMode is GpuWaveformRaster.MonoMrt or GpuWaveformRaster.PairMrt)
        {
            context.VSSetShader(traceVertex);
            context.PSSetShader(waveMode == GpuWaveformRaster.MonoMrt ? waveMonoPixel : wavePairPixel);
            context.DrawInstanced(6, samples, 0, 0);
            return;
        }
        // The pixel shader depends on geometry and the scalar target; the Strip and Geometry cases
        // share the default shaders.
        context.PSSetShader(BeamGeometry switch
        {
            GpuBeamGeometry.Prepared => scalar ? preparedScalarPixel : preparedPixel,
            GpuBeamGeometry.DiscardZero => scalar ? discardScalarPixel : discardPixel,
            _ => scalar ? scalarPixel : tracePixel
        });
        context.VSSetShader(traceVertex);
        // Tiling only accepts Triangles geometry, so when it succeeds the default pixel shader and
        // traceVertex are already in place.
        if (TryDrawWaveformTiles(frame, settings, columns, rows, stepX, kind)) return;
        switch (BeamGeometry)
        {
            // A four-vertex strip per instance forms each beam quad.
            case GpuBeamGeometry.Strip:
                context.VSSetShader(stripVertex);
                context.IASetPrimitiveTopology(PrimitiveTopology.TriangleStrip);
                context.DrawInstanced(4, samples, 0, 0);
                break;
            // One point per sample, expanded by the geometry shader, which needs the shared
            // constants bound to its stage.
            case GpuBeamGeometry.Geometry:
                context.VSSetShader(pointVertex);
                context.GSSetShader(beamGeometry);
                context.GSSetConstantBuffer(0, constants);
                context.IASetPrimitiveTopology(PrimitiveTopology.PointList);
                context.Draw(samples, 0);
                context.GSSetShader(null);
                break;
            case GpuBeamGeometry.Prepared:
                context.VSSetShader(preparedVertex);
                context.DrawInstanced(6, samples, 0, 0);
                break;
            default:
                context.DrawInstanced(6, samples, 0, 0);
                break;
        }
    }

    /// <summary>
    /// Keeps the stronger of the new energy and the faded history in the next history buffer,
    /// which the composite then reads. A new epoch, format or setting restarts the history.
    /// </summary>
    private ID3D11ShaderResourceView Persist(VideoFrame frame, GpuTraceSettings settings)
    {
        // Persistence needs history textures matching the current targets.
        EnsureTraceHistory();
        var format = (frame.Width, frame.Height, frame.PixelFormat, frame.ColorSpace, frame.TransferFunction);
        // Copies the settings without the fields that may change while keeping history, so a
        // change to any other field restarts it.
        var kept = settings with { Persistence = 0, HistoryEpoch = 0, Intensity = 0, TraceContrast = 0 };
        long now = System.Diagnostics.Stopwatch.GetTimestamp();
        // Restarts on a new epoch, another frame format, or different kept settings.
        bool restart = traceHistoryIdentity != settings.HistoryEpoch || historyFormat != format || historySettings != kept;
        // Retention is 0 on a restart or when no earlier frame time exists. Otherwise
        // PhasePersistence.Retention derives it from the persistence setting and the seconds since
        // the last frame.
        float retention = restart || traceHistoryAt == 0 ? 0 : PhasePersistence.Retention(settings.Persistence,
            System.Diagnostics.Stopwatch.GetElapsedTime(traceHistoryAt, now).TotalSeconds);
        context.UpdateSubresource(stackalloc float[4] { retention, 0, 0, 0 }, persistenceConstants!);
        // Writes into the texture not holding the last result, reading density at slot 3 and the
        // previous history at slot 7.
        int next = 1 - traceHistoryIndex;
        context.OMSetBlendState(null);
        context.OMSetRenderTargets(traceHistoryTargets[next]!, null);
        context.VSSetShader(screenVertex);
        context.GSSetShader(null);
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        context.PSSetShader(tracePresentPixel);
        context.PSSetConstantBuffer(1, persistenceConstants);
        context.PSSetShaderResource(3, densityView);
        context.PSSetShaderResource(7, traceHistoryViews[traceHistoryIndex]);
        context.Draw(3, 0);
        context.PSSetShaderResource(7, null);
        context.PSSetShaderResource(3, null);
        // The state is updated only after the draw is issued, so the next call fades this result.
        traceHistoryIndex = next;
        traceHistoryIdentity = settings.HistoryEpoch;
        traceHistoryAt = now;
        historyFormat = format;
        historySettings = kept;
        // The composite reads the new history in place of the raw density.
        return traceHistoryViews[next]!;
    }

    private void UploadLinearTable(VideoTransferFunction transfer)
    {
        // 4096 x 16 entries, entry n for code n / 65535, shared per transfer function.
        var table = LinearTables.GetOrAdd(transfer, static key =>
            [.. VideoInspectionAnalysis.LightTable(key).Take(4096 * 16).Select(value => (float)value)]);
        // The same cached array means the texture already holds this table.
        if (ReferenceEquals(uploadedLinearTable, table)) return;
        // The row pitch is 4096 floats, 16,384 bytes, one table row per texture row.
        context.UpdateSubresource<float>(table, linear!, 0, 4096 * sizeof(float));
        uploadedLinearTable = table;
        LinearTableUploads++;
    }

    private void WriteConstants(VideoFrame frame, GpuTraceSettings settings, int kind, int stepX, int stepY)
    {
        // 56 ints fill the 224-byte constant buffer; the values below fill the first 48.
        Span<int> data = stackalloc int[56];
        // Reinterprets a float's bits as an int, so floats travel in the int array and the shader
        // reads them as floats.
        static int F(double value) => BitConverter.SingleToInt32Bits((float)value);
        // Bit 0 is linear light, bit 1 colour, and so on up to bit 11 density, each set only when
        // its setting is on.
        int flags = (settings.LinearLight ? 1 : 0) | (settings.Colored ? 2 : 0) | (settings.Logarithmic ? 4 : 0)
            | (settings.Brightness ? 8 : 0) | (settings.WhiteTrace ? 16 : 0) | (settings.HueSaturation ? 32 : 0)
            | (settings.OpponentChroma ? 64 : 0) | (settings.ChannelLogX ? 128 : 0) | (settings.ChannelLogY ? 256 : 0)
            | (settings.QuadChannelColors ? 512 : 0) | (settings.QuadRotate45 ? 1024 : 0) | (settings.Density ? 2048 : 0);
        // Luma weights of the frame's colour space. 2(1 - kr) and 2(1 - kb) are the chroma scale
        // factors; BT.709's kr of 0.2126 gives 1.5748.
        var (kr, kb) = VideoInspectionAnalysis.Weights(frame.ColorSpace);
        // An explicit gamut index wins; otherwise the gamut is resolved from the frame's colour
        // space.
        var gamut = settings.ChromaticityGamut >= 0 ? (ChromaticityGamut)settings.ChromaticityGamut
            : ChromaticityReference.Resolve(ChromaticityGamut.Source, frame.ColorSpace);
        var xyz = ChromaticityReference.Matrix(gamut);
        var highlight = settings.Highlight;
        // Sixteen-byte rows for the shader. Highlight bounds go in as raw ints, and the 3x3 matrix
        // is padded to three four-float rows with a zero fourth element.
        int[] values =
        [
            frame.Width, frame.Height, VideoPixelLayoutInfo.GpuFormat(frame), kind,
            width, height, stepX, stepY,
            settings.XChannel, settings.YChannel, settings.SplitTones ? 1 : 0, settings.VectorTraceColor,
            flags, settings.ChromaticityGamut, settings.OutlineRadius, settings.Persistence,
            F(settings.Magnification), F(settings.HorizontalPan), F(settings.VerticalPan), F(settings.TraceWidth),
            F(settings.Intensity / 100.0), F(settings.ShadowSplit / 100.0), F(settings.HighlightSplit / 100.0), 0,
            F(settings.CanvasWidth), F(settings.CanvasOffsetX), F(settings.CanvasScale), 0,
            highlight?.X ?? 0, highlight?.Y ?? 0, highlight?.Width ?? 0, highlight?.Height ?? 0,
            F(kr), F(kb), F(2 * (1 - kr)), F(2 * (1 - kb)),
            F(xyz[0]), F(xyz[1]), F(xyz[2]), 0, F(xyz[3]), F(xyz[4]), F(xyz[5]), 0, F(xyz[6]), F(xyz[7]), F(xyz[8]), 0,
        ];
        values.CopyTo(data);
        context.UpdateSubresource<int>(data, constants!);
    }

    /// <summary>
    /// Draws the audio phase (goniometer or X/Y) or the channel waveforms into target, keeping a
    /// faded history of earlier traces (ScopeTrace.hlsl PhaseVS, PhaseHistoryPS, PhasePresentPS).
    /// </summary>
    internal void ProcessPhase(AudioPhasePoint[] points, int targetWidth, int targetHeight,
        float centerX, float centerY, float halfWidth, float halfHeight, double gain,
        ID3D11RenderTargetView? target, int intensity, bool xy, double retention, bool changed,
        bool waveform, double[][]? waveformSamples, ulong selectedChannels, double lineWidth,
        bool whiteTrace, bool uniformWaveformTrace, int contrast)
    {
        // Nothing is drawn without a target, and the history is left as it was.
        if (target is null) return;
        phaseVertex ??= device.CreateVertexShader(ScopeShaderPreparation.Trace("PhaseVS", "vs_5_0").Span);
        phaseHistoryPixel ??= device.CreatePixelShader(ScopeShaderPreparation.Trace("PhaseHistoryPS", "ps_5_0").Span);
        phasePresentPixel ??= device.CreatePixelShader(ScopeShaderPreparation.Trace("PhasePresentPS", "ps_5_0").Span);
        phaseConstants ??= device.CreateBuffer(new BufferDescription(64, BindFlags.ConstantBuffer), (nint)0);
        // A target size change rebuilds both history textures and invalidates the history, since
        // old pixels no longer line up.
        if (phaseHistory[0] == null || phaseHistory[0]!.Description.Width != (uint)targetWidth ||
            phaseHistory[0]!.Description.Height != (uint)targetHeight)
        {
            for (int i = 0; i < 2; i++)
            {
                phaseHistoryViews[i]?.Dispose(); phaseHistoryTargets[i]?.Dispose(); phaseHistory[i]?.Dispose();
                phaseHistory[i] = device.CreateTexture2D(new Texture2DDescription
                {
                    Width = (uint)targetWidth, Height = (uint)targetHeight, MipLevels = 1, ArraySize = 1,
                    Format = Format.R16G16B16A16_Float, SampleDescription = new SampleDescription(1, 0),
                    BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
                });
                phaseHistoryTargets[i] = device.CreateRenderTargetView(phaseHistory[i]);
                phaseHistoryViews[i] = device.CreateShaderResourceView(phaseHistory[i]);
            }
            phaseHistoryValid = false;
        }
        // Line width or mode changes restart the history, so old traces do not linger in another
        // geometry.
        if (phaseHistoryWidth != lineWidth || phaseHistoryWaveform != waveform || phaseSelectedChannels != selectedChannels)
            phaseHistoryValid = false;
        phaseHistoryWidth = lineWidth; phaseHistoryWaveform = waveform; phaseSelectedChannels = selectedChannels;
        // Waveform mode has one channel per sample array, and count is the longest array. Phase
        // mode has one channel and one point per entry.
        int channels = waveform ? waveformSamples?.Length ?? 0 : 1;
        int count = waveform ? channels == 0 ? 0 : waveformSamples!.Max(samples => samples.Length) : points.Length;
        // New points are uploaded only when they changed and form at least one segment. Otherwise
        // the last upload stays and only the fade runs.
        if (changed && count >= 2 && channels > 0) UploadPhasePoints(points, waveform ? waveformSamples : null, channels, count);
        Span<int> data = stackalloc int[16];
        static int F(double value) => BitConverter.SingleToInt32Bits((float)value);
        // Sixteen ints make the 64-byte phase buffer. The 64-bit channel mask is split into its
        // low and high 32 bits.
        int[] values =
        [
            F(centerX), F(centerY), F(halfWidth), F(halfHeight),
            F(gain), F(intensity / 100.0), F(lineWidth), F(Math.Clamp(contrast, 0, 100) / 100.0),
            count, channels, (xy ? 1 : 0) | (waveform ? 2 : 0) | (whiteTrace ? 4 : 0) | (uniformWaveformTrace ? 8 : 0), 0,
            (int)(uint)selectedChannels, (int)(uint)(selectedChannels >> 32), targetWidth, targetHeight,
        ];
        values.CopyTo(data);
        context.UpdateSubresource<int>(data, phaseConstants);
        // Retention is forced to 0 while the history is invalid, so the first pass starts from an
        // empty image.
        context.UpdateSubresource(stackalloc float[4] { phaseHistoryValid ? (float)retention : 0, 0, 0, 0 }, persistenceConstants!);
        int next = 1 - phaseHistoryIndex;
        try
        {
            context.RSSetViewport(0, 0, targetWidth, targetHeight);
            context.RSSetState(rasterizer);
            context.OMSetDepthStencilState(null);
            context.IASetInputLayout(null);
            context.GSSetShader(null);
            context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            context.VSSetConstantBuffer(2, phaseConstants);
            context.PSSetConstantBuffer(2, phaseConstants);
            context.PSSetConstantBuffer(1, persistenceConstants);
            // The faded previous history, then the new segments added on top.
            context.OMSetRenderTargets(phaseHistoryTargets[next]!, null);
            context.OMSetBlendState(null);
            context.VSSetShader(screenVertex);
            context.PSSetShader(phaseHistoryPixel);
            // Slot 13 is null when the history is invalid, so the history pass reads no earlier
            // image.
            context.PSSetShaderResource(13, phaseHistoryValid ? phaseHistoryViews[phaseHistoryIndex] : null);
            context.Draw(3, 0);
            context.PSSetShaderResource(13, null);
            if (changed && count >= 2 && channels > 0)
            {
                context.OMSetBlendState(additive);
                context.VSSetShader(phaseVertex);
                context.PSSetShader(tracePixel);
                context.VSSetShaderResource(11, phasePointsView);
                context.VSSetShaderResource(12, audioColorsView);
                // Each channel draws count - 1 segments of six vertices. For example, 3 channels
                // of 1024 samples give 3069 instances.
                context.DrawInstanced(6, checked((uint)((count - 1) * channels)), 0, 0);
                context.VSSetShaderResource(11, null);
                context.VSSetShaderResource(12, null);
            }
            context.OMSetBlendState(null);
            // The caller's target receives the presented history. The history texture itself stays
            // for the next fade.
            context.OMSetRenderTargets(target, null);
            context.VSSetShader(screenVertex);
            context.PSSetShader(phasePresentPixel);
            context.PSSetShaderResource(13, phaseHistoryViews[next]);
            context.Draw(3, 0);
        }
        finally
        {
            context.PSSetShaderResource(13, null);
            context.OMSetRenderTargets((ID3D11RenderTargetView?)null);
        }
        // Advanced only after the passes complete; an exception leaves the previous index and
        // validity as they were.
        phaseHistoryIndex = next;
        phaseHistoryValid = true;
    }

    private void UploadPhasePoints(AudioPhasePoint[] points, double[][]? waveform, int channels, int count)
    {
        // The points texture only grows, so its width is at least count and its height at least
        // channels. For example, 512 then 1024 samples resizes once, and a later 600 reuses the
        // 1024-wide texture.
        if (phasePoints == null || phasePointsWidth < count || phasePointsHeight < channels)
        {
            phasePointsView?.Dispose(); phasePoints?.Dispose();
            phasePointsWidth = Math.Max(count, phasePointsWidth);
            phasePointsHeight = Math.Max(channels, phasePointsHeight);
            phasePoints = device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)phasePointsWidth, Height = (uint)phasePointsHeight, MipLevels = 1, ArraySize = 1,
                Format = Format.R32G32_Float, SampleDescription = new SampleDescription(1, 0),
                BindFlags = BindFlags.ShaderResource,
            });
            phasePointsView = device.CreateShaderResourceView(phasePoints);
        }
        // The staging array covers the whole texture, one row per channel at phasePointsWidth
        // entries.
        if (phaseUpload.Length != phasePointsWidth * phasePointsHeight) phaseUpload = new Vector2[phasePointsWidth * phasePointsHeight];
        for (int channel = 0; channel < channels; channel++)
            for (int index = 0; index < count; index++)
            {
                // Shorter channels repeat their last sample, so their trace ends flat.
                phaseUpload[channel * phasePointsWidth + index] = waveform is null
                    ? new((float)points[index].X, (float)points[index].Y)
                    : new((float)waveform[channel][Math.Min(index, waveform[channel].Length - 1)], 0);
            }
        // The row pitch is the texture width times 8 bytes, two floats per point. Waveform samples
        // fill x and leave y at 0.
        context.UpdateSubresource<Vector2>(phaseUpload, phasePoints, 0, (uint)(phasePointsWidth * 8));
        // The colour texture is rebuilt only when the channel count changes, and it keeps at least
        // one entry.
        if (audioColors == null || phaseHistoryChannels != channels)
        {
            audioColorsView?.Dispose(); audioColors?.Dispose();
            var colors = new Vector4[Math.Max(1, channels)];
            for (int channel = 0; channel < colors.Length; channel++)
            {
                var color = AudioChannelColors.Color(channel);
                colors[channel] = new(color.R / 255f, color.G / 255f, color.B / 255f, 1);
            }
            audioColors = device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)colors.Length, Height = 1, MipLevels = 1, ArraySize = 1,
                Format = Format.R32G32B32A32_Float, SampleDescription = new SampleDescription(1, 0),
                BindFlags = BindFlags.ShaderResource,
            });
            context.UpdateSubresource<Vector4>(colors, audioColors, 0, (uint)(colors.Length * 16));
            audioColorsView = device.CreateShaderResourceView(audioColors);
            phaseHistoryChannels = channels;
        }
    }

    /// <summary>
    /// Always binds the 48-byte layout buffer at slot 6, with element 1 set to 0 when no layout
    /// exists so shaders can skip it. The palette texture is bound only when a layout is present.
    /// </summary>
    private void BindVectorLayout(GpuTraceSettings settings, int targetWidth, int targetHeight)
    {
        vectorLayoutConstants ??= device.CreateBuffer(new BufferDescription(48,
            BindFlags.ConstantBuffer), (nint)0);
        var layout = settings.VectorLayout;
        var transform = layout?.Transform ?? default;
        Span<int> constants = stackalloc int[12] {
            (int)transform.Layout, layout == null ? 0 : 1,
            BitConverter.SingleToInt32Bits((float)transform.Rotation),
            transform.Expanded ? 1 : 0,
            BitConverter.SingleToInt32Bits((float)transform.Kr),
            BitConverter.SingleToInt32Bits((float)transform.Kb),
            BitConverter.SingleToInt32Bits((float)(2 * (1 - transform.Kr))),
            BitConverter.SingleToInt32Bits((float)(2 * (1 - transform.Kb))),
            BitConverter.SingleToInt32Bits((float)transform.RadialExpansion),
            BitConverter.SingleToInt32Bits((float)transform.HueFocus),
            BitConverter.SingleToInt32Bits(transform.RadialExpansion > 0 ? (float)(1 / Math.Log(1 +
                transform.RadialExpansion)) : 0f),
            0 };
        context.UpdateSubresource(constants, vectorLayoutConstants);
        context.VSSetConstantBuffer(6, vectorLayoutConstants);
        context.CSSetConstantBuffer(6, vectorLayoutConstants);
        context.PSSetConstantBuffer(6, vectorLayoutConstants);
        if (layout == null) return;
        // Split tones draw three graphs side by side, so each palette covers a third. For example,
        // a 1536-wide target gives 512.
        int layoutWidth = settings.SplitTones ? targetWidth / 3 : targetWidth;
        var palette = layout.Palette;
        // The palette must have exactly one entry per graph pixel. The checked multiply throws on
        // overflow, and a size mismatch throws ArgumentException.
        if (palette.Length != checked(layoutWidth * targetHeight)) throw new ArgumentException(
            "Vector layout palette must match one graph.");
        // A new palette size rebuilds the texture and clears the record of what was uploaded,
        // forcing the upload below.
        if (vectorLayoutPalette == null || vectorPaletteSize != (layoutWidth, targetHeight))
        {
            vectorLayoutPaletteView?.Dispose();
            vectorLayoutPalette?.Dispose();
            vectorLayoutPalette = device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)layoutWidth, Height = (uint)targetHeight, MipLevels = 1, ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
                BindFlags = BindFlags.ShaderResource,
            });
            vectorLayoutPaletteView = device.CreateShaderResourceView(vectorLayoutPalette);
            vectorPaletteSize = (layoutWidth, targetHeight);
            uploadedVectorPalette = default;
        }
        // ReadOnlyMemory equality compares the memory region, not its contents. A palette is
        // uploaded only when a different region arrives, or after a rebuild.
        if (!uploadedVectorPalette.Equals(layout.Palette))
        {
            context.UpdateSubresource<uint>(layout.Palette.Span, vectorLayoutPalette!,
                rowPitch: (uint)(layoutWidth * 4));
            uploadedVectorPalette = layout.Palette;
        }
        context.PSSetShaderResource(9, vectorLayoutPaletteView);
    }

    /// <summary>
    /// Clears the layout buffer at slot 6 in all three stages and the palette at slot 9 after
    /// Process.
    /// </summary>
    private void UnbindVectorLayout()
    {
        context.VSSetConstantBuffer(6, null);
        context.CSSetConstantBuffer(6, null);
        context.PSSetConstantBuffer(6, null);
        context.PSSetShaderResource(9, null);
    }
}

/// <summary>Size limits the GPU trace path guards: Direct3D 11's largest texture side.</summary>
internal static class Guard
{
    /// <summary>
    /// Bounds each target side in SupportsDensityTarget and the padded density width in
    /// EnsureTargets.
    /// </summary>
    internal const int MaxPixels = 16384;
}

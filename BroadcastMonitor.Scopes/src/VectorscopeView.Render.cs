/*
 * Renders the vectorscope for one video frame. Sampled chroma is projected onto a square plot and
 * counted in a density plane, which is filtered, tone-mapped and drawn; graticule decorations are
 * then layered on top. Render picks one of three layouts: a single plot, one tonal band when a
 * band inspection is set, or three shadows/midtones/highlights lanes side by side. In both band
 * modes it steers RenderGraph through the shared activeBand, renderShadowBoundary and
 * renderHighlightBoundary fields, and resets activeBand to -1 afterwards. RenderGraph either runs
 * parallel CPU workers that fill per-worker density planes and merges them, or hands the frame to
 * a GPU trace through SetAnalysisTrace. The drawing helpers write into the pixels field, so they
 * only work after RenderGraph has pointed it at the rented plot.
 */
using BroadcastMonitor.Core;
using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using System.Threading.Tasks;

namespace BroadcastMonitor.Scopes;

/// <summary>2-axis U/V chroma vector display with primary/secondary target graticules.
/// Shadows/mids/highlights split: three side-by-side vectorscopes partitioned by luma.</summary>
internal sealed partial class VectorscopeView : RealtimeScopeView, IScopeControls, IColorInspectorScope, IChannelInspection, IScopePaneOverlay, IScopeWhiteBalanceRequest
{
    /// <summary>
    /// Returns 0 below lower, 1 from lower up to but not including upper, and 2 from upper upward.
    /// With lower 25 and upper 75, a luma of 25 gives 1 and 75 gives 2.
    /// </summary>
    internal static int TonalBand(double percent, int lower, int upper) => percent < lower ? 0 : percent < upper ? 1 : 2;
    /// <summary>
    /// A negative activeBand includes every luma. Otherwise a luma is included only when its band,
    /// judged against the render-time boundaries rather than the live ones, equals the active band.
    /// </summary>
    private bool IncludesLuma(double percent) => activeBand < 0 || TonalBand(percent, renderShadowBoundary, renderHighlightBoundary) == activeBand;

    /// <summary>
    /// The result is a frame rented through ScopeFrame.Rent, and the caller owns it. On the split
    /// path the combined frame is disposed and the exception rethrown if any lane fails, so a frame
    /// is only handed over on success.
    /// </summary>
    protected override ScopeFrame Render(VideoFrame frame, int targetWidth, int targetHeight)
    {
        // Cluster analysis sees the whole frame before any band or split choice is made, except
        // under a custom layout.
        if (!CustomLayout) AnalyzeClusters(frame);
        // An active band inspection renders that one band through the regular point renderer.
        if (InspectionBand >= 0 && !comparisonRender)
        {
            // IncludesLuma reads the render copies of the boundaries, so they must be set before
            // RenderGraph runs.
            renderShadowBoundary = shadowBoundary; renderHighlightBoundary = highlightBoundary;
            activeBand = InspectionBand;
            // activeBand goes back to -1 in the finally block, so a failed banded render does not
            // leave later renders banded.
            try
            {
                var graph = RenderGraph(frame, targetWidth, targetHeight);
                // The label uses the live boundaries; with 20 and 80, band 1 reads "MIDTONES
                // 20-80%".
                var name = activeBand switch { 0 => $"SHADOWS <{shadowBoundary}%", 1 => $"MIDTONES {shadowBoundary}-{highlightBoundary}%", _ => $"HIGHLIGHTS >={highlightBoundary}%" };
                // The label sits 4 pixels in from the top-left corner. Its scale grows by one step
                // per 640 pixels of plot width, with a minimum of 1.
                Raster.Text(graph.WritableBuffer, graph.Width, graph.Height, 4, 4, name, Math.Max(1, graph.Width / 640), false);
                return graph;
            }
            finally { activeBand = -1; }
        }
        // Comparison renders never split, even when split tones are on.
        if (!splitTones || comparisonRender)
        {
            return RenderGraph(frame, targetWidth, targetHeight);
        }
        // Three equal plots side by side, sized for the pane rather than the source frame.
        double laneAspect = VectorscopeLayoutTransform.AspectRatio(vectorLayout);
        // The lane side is a third of the width, plus 0.5, divided by the lane aspect, floored,
        // then capped by the height. For 1920 by 600 at aspect 1.0: 640.5 floors to 640, and the
        // cap gives 600.
        int plot = Math.Max(1, Math.Min((int)Math.Floor((targetWidth / 3 + 0.5) / laneAspect), targetHeight));
        // The lane width never exceeds a third of the target. Continuing the example, it is
        // min(640, round(600 * 1.0)) = 600, so the combined frame is 1800 by 600.
        int sectionWidth = Math.Min(Math.Max(1, targetWidth / 3), Math.Max(1, (int)Math.Round(plot * laneAspect)));
        var combined = ScopeFrame.Rent(sectionWidth * 3, plot, DisplayAspectRatio, frame.Sequence, frame.Timestamp, frame.HasSignal,
            VideoColorSpace.Rec709, VideoTransferFunction.Sdr);
        renderShadowBoundary = shadowBoundary; renderHighlightBoundary = highlightBoundary;
        // These are RenderGraph's GPU conditions without the activeBand test, because each lane is
        // rendered with a band set.
        var gpu = (!CustomLayout || !LayoutReference) && SampleMask == null && !inspectionMonochrome && gpuTrace && GpuTraceAvailable &&
            GpuTraceProcessor.Supports(frame);
        // splitGpu makes RenderGraph's gpuDensity true for every lane, so each lane only draws
        // decorations and gets no trace of its own. The combined frame then receives a single
        // trace below. The density target is checked at the combined size.
        splitGpu = (!CustomLayout || !LayoutReference) && SampleMask == null && (gpu || (!inspectionMonochrome && GpuDensityAvailable &&
            GpuTraceProcessor.SupportsDensity(frame) && GpuTraceProcessor.SupportsDensityTarget(sectionWidth * 3, plot, false)));
        try
        {
            for (int section = 0; section < 3; section++)
            {
                // Each lane index is the band it shows: 0 shadows, 1 midtones, 2 highlights.
                activeBand = section;
                using var rendered = RenderGraph(frame, sectionWidth, plot);
                // Each row of the lane is copied into its third of the combined buffer at byte
                // offset (y * sectionWidth * 3 + section * sectionWidth) * 4. Row 0 of lane 2 with
                // a width of 600 starts at byte 4800. The copy assumes the lane is sectionWidth by
                // plot pixels.
                for (int y = 0; y < plot; y++)
                    rendered.Pixels.Span.Slice(y * sectionWidth * 4, sectionWidth * 4)
                        .CopyTo(combined.WritableBuffer.AsSpan((y * sectionWidth * 3 + section * sectionWidth) * 4));
                string label = section switch { 0 => $"SHADOWS <{renderShadowBoundary}%", 1 => $"MIDTONES {renderShadowBoundary}-{renderHighlightBoundary}%", _ => $"HIGHLIGHTS >={renderHighlightBoundary}%" };
                // Lane labels scale with the plot height and are offset 4 pixels into their own
                // lane.
                Raster.Text(combined.WritableBuffer, sectionWidth * 3, plot, section * sectionWidth + 4, 4, label, Math.Max(1, plot / 640), false);
            }
            // A single trace covers all three lanes. The inline settings differ from
            // RenderGraph's: they set the flag before the boundaries to true and pass the render
            // boundaries, where RenderGraph passes false, 33 and 67.
            if (splitGpu && CustomLayout)
                SetAnalysisTrace(combined, frame, LayoutGpuSettings(frame, !gpu, true));
            else if (splitGpu)
            {
                SetAnalysisTrace(combined, frame, new GpuTraceSettings(true, false, colorTrace, false, false, nativeResolution,
                    magnificationControl.Value, WhiteTrace ? 100 : traceIntensity, !gpu, false, persistence.Percent,
                    PersistenceEpoch, 0, WhiteTrace ? 1 : traceWidth.Value, 0, 0, -1, 0, false, 0, true,
                    renderShadowBoundary, renderHighlightBoundary, -1, -1, false, false, false, false, null, 1, null,
                    hueSaturation, false, false, null, opponentChroma, null, null, null, EffectiveTraceColor, 0));
            }
            return combined;
        }
        catch
        {
            // The rented combined frame is never handed out on failure, so it is disposed here
            // before rethrowing.
            combined.Dispose();
            throw;
        }
        finally { activeBand = -1; splitGpu = false; }
    }

    /// <summary>
    /// Draws one square plot whose side is the smaller of the two targets. When activeBand is set,
    /// only that band's samples are drawn. Render disposes lane results with using but returns
    /// single and inspection plots to its caller.
    /// </summary>
    private ScopeFrame RenderGraph(VideoFrame frame, int targetWidth, int targetHeight)
    {
        // A custom layout is drawn entirely by RenderLayoutGraph, and none of the steps below run.
        if (CustomLayout) return RenderLayoutGraph(frame, targetWidth, targetHeight);
        traceWidth.SetPlotSize(targetWidth, targetHeight, false);
        bool nativeResolution = this.nativeResolution;
        // Colored traces are suppressed in monochrome inspection and in comparison renders.
        bool colored = this.colorTrace && !inspectionMonochrome && !comparisonRender;
        bool primaryTargets = this.primaryTargets, fullBarsTargets = this.fullBarsTargets, iqLines = this.iqLines, skinToneTargets = this.skinToneTargets;
        // White trace forces full intensity.
        int traceIntensity = WhiteTrace ? 100 : this.traceIntensity;
        int size = Math.Max(1, Math.Min(targetWidth, targetHeight));
        var plot = ScopeFrame.Rent(size, size, 1.0, frame.Sequence, frame.Timestamp, frame.HasSignal,
            VideoColorSpace.Rec709, VideoTransferFunction.Sdr);
        // The drawing helpers read the pixels field, so it must point at this plot before any of
        // them run.
        pixels = plot.WritableBuffer;
        // A rented plot may still carry a previous frame's content.
        Array.Clear(pixels, 0, size * size * 4);
        // A GPU trace is only used for unmasked, unbanded, non-monochrome plots on formats the
        // processor supports.
        bool gpu = !CustomLayout && SampleMask == null && !inspectionMonochrome && activeBand < 0 && gpuTrace && GpuTraceAvailable &&
            GpuTraceProcessor.Supports(frame);
        // gpuDensity is also true when Render has set splitGpu, which skips CPU accumulation for
        // every lane.
        bool gpuDensity = SampleMask == null && (splitGpu || gpu || (!inspectionMonochrome && activeBand < 0 && GpuDensityAvailable &&
            GpuTraceProcessor.SupportsDensity(frame) && GpuTraceProcessor.SupportsDensityTarget(size, size, false)));
        // The three CPU planes are reallocated together, and only when the plot area changes.
        if (!gpuDensity) { if (density!.Length != size * size) { density = new long[size * size]; filteredDensity = new long[size * size]; blurScratch = new long[size * size]; } }
        // For size 600, center is 300 and radius is (int)258.0 = 258.
        int center = size / 2, radius = (int)(size * 0.43);
        double magnification = magnificationControl.Value;
        // The divisor is the full-scale code value per format: 1023, 4095 or 65535 for the deep
        // RGB formats, 32768 for 16-bit and float BGRA, and 255 otherwise.
        int rgbScale = frame.PixelFormat switch { VideoPixelFormat.Rgb10 => 1023, VideoPixelFormat.Rgb12 => 4095, VideoPixelFormat.Gbrp16 => 65535,
            VideoPixelFormat.Bgra16 or VideoPixelFormat.BgraFloat => 32768, _ => 255 };
        var (kr, kb, axisV, axisU) = VectorscopeReference.Matrix(frame.ColorSpace);
        var (rw, gw, bw) = VectorscopeReference.LumaWeights(frame.ColorSpace);
        double kg = 1 - kr - kb;
        bool extendedRgb = ExtendedRgbReader.Supports(frame.PixelFormat);
        bool classifyTones = activeBand >= 0;
        // Steps are 16.16 fixed-point pixels per code value. With magnification 1, radius 258, an
        // axis value of 1 and rgbScale 255, the step is round(516 * 65536 / 255) = 132614.
        int rgbUStep = (int)Math.Round(magnification * 2 * radius * 65536 / (axisU * rgbScale));
        int rgbVStep = (int)Math.Round(magnification * 2 * radius * 65536 / (axisV * rgbScale));
        // Neutral chroma is code 512 for 10-bit and 128 otherwise, and 448 or 112 codes away from
        // neutral reach the radius. For 8-bit at radius 258 the step is round(258 * 65536 / 112) =
        // 150967, so a code of 240 lands on the rim.
        int yuvCenter = frame.BitDepth == 10 ? 512 : 128, yuvStep = (int)Math.Round(magnification * radius * 65536 / (frame.BitDepth == 10 ? 448 : 112));
        bool rgbSource = frame.PixelFormat is VideoPixelFormat.Bgra8 or VideoPixelFormat.Rgb10 or VideoPixelFormat.Rgb12 or
            VideoPixelFormat.Bgra16 or VideoPixelFormat.BgraFloat or VideoPixelFormat.Gbrp16;
        // Packed YUV without source trace, projection or band steps two columns at a time; every
        // other case samples each column.
        int baseStepX = SourceTrace || RgbProjection || rgbSource || activeBand >= 0 ? 1 : 2;
        int frameColumns = frame.Width / baseStepX;
        // Decimation is the ceiling of sampled columns per plot side. For width 3840 with
        // baseStepX 2, that is 1920 columns; with size 600 it is 4, giving stepX 8. The row step
        // is ceil(2160 / 600) = 4.
        int decimation = nativeResolution ? 1 : Math.Max(1, (frameColumns + size - 1) / size);
        int stepX = decimation * baseStepX;
        int stepY = nativeResolution ? 1 : Math.Max(1, (frame.Height + size - 1) / size);
        var nativeMask = HasSampleMask ? frame.SampleMask : null;
        // Scanning the projection mask and batching extended RGB both need every column visited,
        // so they require stepX == 1.
        bool scanProjectionMask = stepX == 1 && SampleMask == null && SelectedRgbBlocks.Matches(frame, nativeMask);
        bool batchExtended = stepX == 1 && !RgbProjection && activeBand < 0 && ScopeColorSimd.IsSupported && extendedRgb &&
            frame.PixelFormat != VideoPixelFormat.Gbrp16 && SampleMask == null && (!HasSampleMask || SelectedRgbBlocks.Matches(frame, nativeMask));
        bool batchChromaPairs = baseStepX == 2 && stepX == 2 &&
            activeBand < 0 && SampleMask == null && SelectedRgbBlocks.Matches(frame, nativeMask);
        int planeColumns = (frame.Width + baseStepX - 1) / baseStepX;
        int columns = (frame.Width + stepX - 1) / stepX, rows = (frame.Height + stepY - 1) / stepY;
        // The gain compares all plane samples with the decimated ones, and the tone map is
        // configured with it below.
        int sampleGain = DensityRaster.SampleGain((long)planeColumns * frame.Height, (long)columns * rows);
        int size2 = size * size;
        AnalysisTraceHighlight? highlight = null;
        var hsvKernelTier = 0;
        DensityPass? densityPass = null;
        if (!gpuDensity)
        {
        // Formats ordered after Gbrp16 skip accumulation entirely.
        if (frame.PixelFormat <= VideoPixelFormat.Gbrp16)
        {
            // The tight HSV path is limited to full-resolution Gbrp16 at 3840 by 2160 or larger,
            // with no band, masks or highlight bounds.
            bool tightHsv = NativeHsvPolynomial.IsSimdSupported && PlanarKernel == PlanarVectorKernel.Reference && cpuArithmetic == VectorCpuArithmetic.Float32 && hueSaturation && nativeResolution &&
                frame.PixelFormat == VideoPixelFormat.Gbrp16 && frame.Width >= 3840 && frame.Height >= 2160 && activeBand < 0 &&
                !HasSampleMask && frame.SampleMask == null && SampleMask == null && HighlightBounds(frame) == null;
            bool reusableHsv = tightHsv && HsvFrameHasRuns(frame);
            // Worker count scales with the processor count, capped below oversubscription.
            int requestedWorkers = PlanarWorkers > 0 && frame.PixelFormat == VideoPixelFormat.Gbrp16 && RgbProjection
                ? Math.Clamp(PlanarWorkers, 1, Math.Min(12, Math.Max(1, System.Environment.ProcessorCount - 2)))
                : HsvWorkerDegree(System.Environment.ProcessorCount, size2, tightHsv, reusableHsv);
            // There are never more workers than rows.
            int workers = Math.Min(requestedWorkers, frame.Height);
            // Stored planes are discarded when the plot area changes. Otherwise the array only
            // grows and existing planes are reused on later frames.
            if (workerDensityStorage.Length != 0 && workerDensityStorage[0].Length != size2)
                workerDensityStorage = [];
            if (workerDensityStorage.Length < workers)
            {
                int previous = workerDensityStorage.Length;
                Array.Resize(ref workerDensityStorage, workers);
                for (int worker = previous; worker < workers; worker++) workerDensityStorage[worker] = new long[size2];
            }
            // The worker view is rebuilt when the count differs or its first plane is no longer
            // the stored one.
            if (workerDensity!.Length != workers || workers > 0 && !ReferenceEquals(workerDensity[0], workerDensityStorage[0]))
                workerDensity = workerDensityStorage.Take(workers).ToArray();
            highlight = PrepareHighlight(frame, size2, workers);
            var kernel = ResolvePlanarKernel();
            // Tight HSV without reusable runs forces the dynamic tight-square kernel.
            if (tightHsv && !reusableHsv) kernel = PlanarVectorKernel.HsvDynamicTightSquare;
            // The tier (0 to 3) groups the kernels and later picks the ExpandSquare flags: tier 2
            // or higher sets the first flag, and only tier 3 sets the second.
            hsvKernelTier = kernel is PlanarVectorKernel.HsvDynamicSquareParallel or PlanarVectorKernel.HsvDynamic8Square or PlanarVectorKernel.HsvDynamicTightSquare or PlanarVectorKernel.HsvAdaptiveSquareParallel ? 3 : kernel is PlanarVectorKernel.HsvDynamicSquareLookup ? 2 : kernel is PlanarVectorKernel.HsvDynamicSquare or PlanarVectorKernel.HsvDynamicSquareLegacy or PlanarVectorKernel.HsvAdaptiveSquare ? 1 : 0;
            // Row-wise planar kernels need full-column Gbrp16, a non-reference kernel, no band, no
            // masks and no highlight.
            bool planarRows = frame.PixelFormat == VideoPixelFormat.Gbrp16 && PlanarKernel != PlanarVectorKernel.Reference &&
                stepX == 1 && activeBand < 0 && !HasSampleMask && frame.SampleMask == null && SampleMask == null && highlight == null;
            // The packed layout is cached and recreated only when size, center, radius or
            // magnification change.
            var packedLayout = NativeHsvPolynomial.IsSimdSupported && planarRows && hueSaturation &&
                (kernel is PlanarVectorKernel.HsvFusedPacked or PlanarVectorKernel.HsvFusedPackedNarrow)
                ? hsvPackedLayout is { } cached && cached.Size == size && cached.Center == center && cached.Radius == radius && cached.Magnification == magnification
                    ? cached : hsvPackedLayout = NativeHsvDensityLayout.Create(size, center, radius, magnification)
                : null;
            var planarProjection = planarRows && RgbProjection && kernel is PlanarVectorKernel.HsvExactFast or
                PlanarVectorKernel.HsvRelative or PlanarVectorKernel.HsvFusedPacked or PlanarVectorKernel.HsvFusedPackedNarrow
                ? new NativeFixedVectorscope(opponentChroma, radius, magnification) : default;
            var hsvProjection = planarRows && hueSaturation && IsHsvRow(kernel) ? HsvPlan(radius, magnification, kernel) : null;
            int nextHsvRow = 0;
            // The chunk is 1, 4 or 16 for the dynamic HSV kernels, and 0 for other kernels or when
            // rows are not planar HSV.
            int hsvChunk = planarRows && hueSaturation ? kernel switch { PlanarVectorKernel.HsvDynamic1 or PlanarVectorKernel.HsvDynamicFused or PlanarVectorKernel.HsvDynamicPairs or PlanarVectorKernel.HsvDynamicLookup or PlanarVectorKernel.HsvDynamicNarrow or PlanarVectorKernel.HsvDynamicSquare or PlanarVectorKernel.HsvDynamicSquareLookup or PlanarVectorKernel.HsvDynamicSquareLegacy or PlanarVectorKernel.HsvDynamicSquareParallel or PlanarVectorKernel.HsvDynamic8 or PlanarVectorKernel.HsvDynamic8Square or PlanarVectorKernel.HsvDynamicTightSquare => 1, PlanarVectorKernel.HsvDynamic4 => 4, PlanarVectorKernel.HsvDynamic16 => 16, _ => 0 } : 0;
            var profile = HsvWorkProfile;
            profile?.Reset(workers);
            // One pass holds the frame's projection constants; each worker fills its own plane.
            var pass = new DensityPass
            {
                owner = this, frame = frame, stepY = stepY, size = size, center = center, radius = radius,
                magnification = magnification, rgbUStep = rgbUStep, rgbVStep = rgbVStep, rw = rw, gw = gw, bw = bw,
                rgbScale = rgbScale, highlight = highlight!, scanProjectionMask = scanProjectionMask, nativeMask = nativeMask!,
                stepX = stepX, extendedRgb = extendedRgb, classifyTones = classifyTones, kr = kr, kg = kg, kb = kb,
                batchExtended = batchExtended, yuvCenter = yuvCenter, yuvStep = yuvStep, batchChromaPairs = batchChromaPairs,
                rgbSource = rgbSource, baseStepX = baseStepX, colored = colored,
            };
            // The pass is kept so its RenderRow can run after the planes are merged and filtered.
            densityPass = pass;
            var densityWorker = new DensityWorker
            {
                profile = profile!, packedLayout = packedLayout!, hsvChunk = hsvChunk, nextHsvRow = nextHsvRow,
                planarKernel = kernel, planarProjection = planarProjection, hsvProjection = hsvProjection!,
                planarRows = planarRows, workers = workers, pass = pass,
            };
            // The options are indexed by the requested count, not the count clamped to the frame
            // height.
            Parallel.For(0, workers, PlanarWorkerOptions[requestedWorkers - 1], densityWorker.Run);
            // A packed layout needs its own merge into the shared density plane.
            if (packedLayout is not null) packedLayout.Merge(workerDensity, density!);
            else DensityPlaneMerge.Merge(workerDensity, density!);
        }
        else
        {
            // Nothing is accumulated here. densityPass stays null, so the RenderRow pass below is
            // skipped.
            Array.Clear(density!);
        }
        // This is plot pixels per chroma code unit. For RGB at radius 258 and magnification 1 it
        // is 516 / 255, about 2.02; for 8-bit YUV it is 150967 / 65536, about 2.30.
        double chromaScale = RgbProjection ? 1 : rgbSource ? 2 * radius * magnification / rgbScale : yuvStep / 65536.0;
        // Filtering writes into filteredDensity and uses blurScratch as its intermediate buffer.
        VectorscopeDensity.Filter(density!, blurScratch!, filteredDensity!, size, chromaScale, densityKernel);
        highlight?.Merge();
        highlight?.Filter(size, chromaScale, densityKernel);
        // The tone map must be configured before RenderRow converts density into pixels.
        toneMap.Configure(sampleGain, traceIntensity, TraceContrastPercent);
        if (SourceTrace) PrepareSourceTrace(frame, size, size, false, chromaScale);
        if (densityPass is not null) Parallel.For(0, size, ScopeParallel.Options, densityPass.RenderRow);
        }
        else if (activeBand < 0) SetAnalysisTrace(plot, frame, new GpuTraceSettings(true, false, colored, false, false, nativeResolution,
            magnification, traceIntensity, !gpu, false, persistence.Percent,
            PersistenceEpoch, 0, WhiteTrace ? 1 : traceWidth.Value, 0, 0, -1, 0, false, 0, false, 33, 67, -1, -1, false, false, false, false, null, 1, null,
            hueSaturation, false, false, null, opponentChroma, null, null, null, EffectiveTraceColor, 0));
        // White trace, width expansion and persistence only apply to CPU-drawn traces; GPU plots
        // reset persistence instead.
        if (!gpuDensity)
        {
        ApplyWhiteTrace(pixels!, size, size);
        if (!WhiteTrace)
        {
            // Square expansion is used only for HSV kernels with a non-zero tier.
            if (hueSaturation && hsvKernelTier != 0)
                traceWidth.ExpandSquare(pixels!, size, size, true,
                    hsvKernelTier >= 2, hsvKernelTier == 3);
            else
                traceWidth.Expand(pixels!, size, size, true);
        }
        (activeBand < 0 ? persistence : bandPersistence[activeBand]).Apply(pixels!, size, size, frame, PersistenceEpoch, null, persistence.Percent);
        }
        else persistence.Reset();
        CompositeComparison(size, size);
        // Comparison renders without decorations stop here and return the bare trace.
        if (comparisonRender && !comparisonDecorations) return plot;
        // With signal gain, the graticule stays at unit scale. Otherwise it follows the
        // magnification, and the ring labels shrink to match: at magnification 2 the first ring
        // reads 12.5%.
        var decorationGain = signalGain ? 1.0 : magnification;
        if (comparisonRender || colorBackground)
            DrawColorBackground(size, center, radius, magnification, frame.ColorSpace, gpuDensity && !comparisonRender);
        if (reticuleEnabled)
        {
            // The horizontal and vertical axes each span one radius either side of center.
            gridIntensity.GridLine(pixels, size, size, center - radius, center, center + radius, center, false);
            gridIntensity.GridLine(pixels, size, size, center, center - radius, center, center + radius, false);
            int m = Math.Max(1, size / 640);
            // Four rings sit at quarter radii, each drawn as 360 one-degree dots; at radius 258
            // the first ring is 258 / 4 = 64 pixels out.
            for (int ring = 1; ring <= 4; ring++)
            {
                var ringRadius = radius * ring / 4;
                for (int degree = 0; degree < 360; degree++)
                {
                    var radians = degree * Math.PI / 180;
                    gridIntensity.Blend(pixels, size, size, center + (int)(Math.Cos(radians) * ringRadius), center + (int)(Math.Sin(radians) * ringRadius), 48, 58, 48, 180, false);
                }
                // Ring labels are divided by the decoration gain so they stay true to the rings.
                var label = (25d * ring / decorationGain).ToString("0.#", CultureInfo.InvariantCulture) + "%";
                // Each label sits just right of center and just below the top of its ring, clamped
                // to the top edge.
                gridIntensity.Text(pixels, size, size, center + 4 * m, Math.Max(0, center - ringRadius + 2 * m), label, m, false);
            }
        }
        if (hueSaturation && reticuleEnabled)
        {
            DrawHueTargets(size, center, radius, decorationGain);
        }
        // Bar targets, white balance guides, IQ lines and skin tone range are only drawn outside
        // hue/saturation mode. Targets are drawn at 75% and 100% bar levels.
        if (!hueSaturation && primaryTargets)
            DrawPrimaryTargets(size, center, radius, decorationGain, frame.ColorSpace, 0.75);
        if (!hueSaturation && fullBarsTargets)
            DrawPrimaryTargets(size, center, radius, decorationGain, frame.ColorSpace, 1.0);
        if (!hueSaturation && whiteBalanceGuides && VectorscopeWhiteBalance.Supports(frame))
            DrawWhiteBalanceGuides(size, center, radius, frame.ColorSpace);
        if (!hueSaturation && iqLines)
            DrawIqLines(size, center, radius, frame.ColorSpace);
        if (!hueSaturation && skinToneTargets && VectorscopeReference.SupportsSkinGuide(frame)) DrawSkinToneRange(size, center, radius, frame.ColorSpace);
        if (inspectionMonochrome)
        {
            for (int index = 0; index < size * size * 4; index += 4)
            {
                // The weights sum to 256 and 128 is added before dividing, so the result rounds to
                // nearest and white stays 255.
                byte value = (byte)((pixels[index] * 19 + pixels[index + 1] * 183 + pixels[index + 2] * 54 + 128) / 256);
                pixels[index] = pixels[index + 1] = pixels[index + 2] = value;
            }
        }
        return plot;
    }

    /// <summary>
    /// Adds one row of masked chroma pairs into a density plane, using 16.16 fixed-point positions
    /// from yuvCenter and yuvStep. Selected samples also go into the highlight plane of the given
    /// worker.
    /// </summary>
    private static void AccumulateSelectedChromaPairs(VideoFrame frame, VideoSampleMask mask, int y,
        long[] density, int size, int center, int yuvCenter, int yuvStep,
        AnalysisTraceHighlight? highlight, int worker)
    {
        var rowWords = mask.Words.Slice(y * mask.WordsPerRow, mask.WordsPerRow);
        var rowPixels = frame.Pixels.Slice(y * frame.RowBytes, frame.RowBytes);
        bool v210 = frame.PixelFormat == VideoPixelFormat.V210;
        long centerLimited = (long)center << 16;
        // A chroma pair is plotted once when either of its two samples is selected.
        for (int word = 0; word < rowWords.Length; word++)
        {
            uint bits = rowWords[word];
            // OR-ing each bit with its neighbour and masking the even bits marks a pair when
            // either sample is set; bits 0b10 give pair bit 0, so x is word * 32. Pairs never
            // straddle words because 32 is even. pair &= pair - 1 clears the lowest set bit.
            for (uint pair = (bits | (bits >> 1)) & 0x55555555u; pair != 0; pair &= pair - 1)
            {
                int x = word * 32 + System.Numerics.BitOperations.TrailingZeroCount(pair);
                int u, v;
                if (v210)
                {
                    // v210 packs six pixels into 16 bytes of four little-endian words with 10-bit
                    // fields. Since x is even, the offset within the block is 0, 2 or 4, and each
                    // case reads its chroma pair from its own words and shifts.
                    int block = x / 6, offset = block * 16;
                    switch (x - block * 6)
                    {
                        case 0:
                            var first = ReadV210Word(rowPixels, offset);
                            u = Ten(first);
                            v = Ten(first >> 20);
                            break;
                        case 2:
                            u = Ten(ReadV210Word(rowPixels, offset + 4) >> 10);
                            v = Ten(ReadV210Word(rowPixels, offset + 8));
                            break;
                        default:
                            u = Ten(ReadV210Word(rowPixels, offset + 8) >> 20);
                            v = Ten(ReadV210Word(rowPixels, offset + 12) >> 10);
                            break;
                    }
                }
                else
                {
                    // These are the bytes at 2x and 2x + 2, the two chroma bytes of the pair's
                    // four-byte group.
                    u = rowPixels[x * 2];
                    v = rowPixels[x * 2 + 2];
                }
                var du = centerLimited + (long)(u - yuvCenter) * yuvStep;
                // V is subtracted because screen y grows downward.
                var dv = centerLimited - (long)(v - yuvCenter) * yuvStep;
                VectorscopeDensity.Add(density, size, du, dv);
                if (highlight?.Includes(x, y) == true) VectorscopeDensity.Add(highlight.Workers[worker], size, du, dv);
            }
        }
    }

    /// <summary>
    /// Assembles a little-endian 32-bit word from four bytes.
    /// </summary>
    private static uint ReadV210Word(ReadOnlySpan<byte> source, int offset) =>
        source[offset] | (uint)source[offset + 1] << 8 | (uint)source[offset + 2] << 16 | (uint)source[offset + 3] << 24;
    /// <summary>
    /// Keeps the low 10 bits of a packed field.
    /// </summary>
    private static int Ten(uint value) => (int)(value & 1023);

    /// <summary>
    /// The magnification argument receives the decoration gain. Labels sit at 60-degree steps
    /// clockwise from the top, starting with R, and are placed 5 * m pixels beyond the scaled
    /// radius, nudged by 2m and 3m.
    /// </summary>
    private void DrawHueTargets(int size, int center, int radius, double magnification)
    {
        int m = Math.Max(1, size / 640);
        string[] names = ["R", "Y", "G", "C", "B", "M"];
        for (int degrees = 0; degrees < 360; degrees += 60)
        {
            var radians = (90 - degrees) * Math.PI / 180;
            int x = center + (int)Math.Round(Math.Cos(radians) * (radius * magnification + 5 * m)) - 2 * m;
            int y = center - (int)Math.Round(Math.Sin(radians) * (radius * magnification + 5 * m)) - 3 * m;
            gridIntensity.Text(pixels, size, size, x, y, names[degrees / 60], m, false);
        }
    }

    private void DrawPrimaryTargets(int size, int center, int radius, double magnification,
        VideoColorSpace colorSpace, double level)
    {
        // kr and kb are the standard luma coefficients, and cr and cb equal 2(1 - kr) and 2(1 -
        // kb); for Rec.709, 2 * (1 - 0.2126) = 1.5748.
        var (kr, kb, cr, cb) = colorSpace switch
        {
            VideoColorSpace.Rec601 => (0.299, 0.114, 1.402, 1.772),
            VideoColorSpace.Rec2020 => (0.2627, 0.0593, 1.4746, 1.8814),
            _ => (0.2126, 0.0722, 1.5748, 1.8556)
        };
        double kg = 1 - kr - kb;
        (char Label, double U, double V, byte B, byte G, byte R)[] targets =
        [
            ('R', -2 * kr / cb * level, 2 * (1 - kr) / cr * level,
                (byte)55, (byte)75, (byte)225),
            ('G', -2 * kg / cb * level, -2 * kg / cr * level,
                (byte)55, (byte)220, (byte)75),
            ('B', 2 * (1 - kb) / cb * level, -2 * kb / cr * level,
                (byte)225, (byte)95, (byte)65),
            ('C', 2 * kr / cb * level, -2 * (1 - kr) / cr * level,
                (byte)210, (byte)210, (byte)65),
            ('M', 2 * kg / cb * level, 2 * kg / cr * level,
                (byte)205, (byte)65, (byte)210),
            ('Y', -2 * (1 - kb) / cb * level, 2 * kb / cr * level,
                (byte)55, (byte)210, (byte)210)
        ];
        // The half box size is at least 3 pixels.
        int half = Math.Max(3, size / 160);
        int labelScale = Math.Max(1, size / 640);
        foreach (var (label, colorU, colorV, blue, green, red) in targets)
        {
            (double U, double V) scope = opponentChroma
                ? VectorscopeOpponent.Project(label switch { 'R' => level, 'G' => 0, 'B' => 0, 'C' => 0, 'M' => level, _ => level }, label switch { 'R' => 0, 'G' => level, 'B' => 0, 'C' => level, 'M' => 0, _ => level }, label switch { 'R' => 0, 'G' => 0, 'B' => level, 'C' => level, 'M' => level, _ => 0 })
                : (colorU / 2, colorV / 2);
            int x = center + (int)Math.Round(scope.U * 2 * radius * magnification), y = center - (int)Math.Round(scope.V * 2 * radius * magnification);
            // A target is skipped only when its whole box falls outside the plot.
            if (x + half < 0 || x - half >= size || y + half < 0 || y - half >= size)
                continue;
            // The four lines draw the square outline of the target box.
            gridIntensity.Line(pixels, size, size, x - half, y - half, x + half, y - half, blue, green, red, 210, false);
            gridIntensity.Line(pixels, size, size, x + half, y - half, x + half, y + half, blue, green, red, 210, false);
            gridIntensity.Line(pixels, size, size, x + half, y + half, x - half, y + half, blue, green, red, 210, false);
            gridIntensity.Line(pixels, size, size, x - half, y + half, x - half, y - half, blue, green, red, 210, false);
            gridIntensity.Text(pixels, size, size, x + half + 2, y - Raster.TextHeight(labelScale) / 2, label.ToString(), labelScale, false);
        }
    }

    private void DrawWhiteBalanceGuides(int size, int center, int radius, VideoColorSpace space)
    {
        // Each guide angle is converted with GuideAngle before drawing, so the guides follow
        // opponent mode.
        var (warm, cool) = VectorscopeWhiteBalance.Angles(space);
        DrawGuide(GuideAngle(warm, space), "WARM", "COOL", 85, 110, 130);
        DrawGuide(GuideAngle(cool, space), "GREEN", "MAGENTA", 115, 130, 100);

        // Draws a line through center at the given angle and puts the plus label 90% of the way
        // toward the positive end.
        void DrawGuide(double degrees, string plus, string minus, byte blue, byte green, byte red)
        {
            double radians = degrees * Math.PI / 180;
            // dy is negated when drawing because screen y grows downward.
            int dx = (int)Math.Round(Math.Cos(radians) * radius), dy = (int)Math.Round(Math.Sin(radians) * radius);
            gridIntensity.Line(pixels, size, size, center - dx, center + dy, center + dx, center - dy, blue, green, red, 145, false);
            int m = Math.Max(1, size / 640);
            gridIntensity.Text(pixels, size, size, center + dx * 9 / 10, center - dy * 9 / 10, plus, m, false);
        }
    }

    /// <summary>Project an internal Scope Opponent chroma direction to the displayed angle.</summary>
    private double GuideAngle(double degrees, VideoColorSpace space) =>
        opponentChroma ? VectorscopeOpponent.FromChromaAngle(degrees, space) : degrees;

    private void DrawIqLines(int size, int center, int radius, VideoColorSpace colorSpace)
    {
        DrawAxis(size, center, radius, GuideAngle(VectorscopeReference.IqAngle(true, colorSpace), colorSpace), "I", 105, 115, 105);
        DrawAxis(size, center, radius, GuideAngle(VectorscopeReference.IqAngle(false, colorSpace), colorSpace), "Q", 85, 100, 115);
    }

    /// <summary>
    /// Draws a full-diameter line at the given angle through center, labelled 90% of the way out on
    /// the positive side.
    /// </summary>
    private void DrawAxis(int size, int center, int radius, double degrees, string label, byte b, byte g, byte r)
    {
        var radians = degrees * Math.PI / 180;
        int dx = (int)Math.Round(Math.Cos(radians) * radius), dy = (int)Math.Round(Math.Sin(radians) * radius);
        gridIntensity.Line(pixels, size, size, center - dx, center + dy, center + dx, center - dy, b, g, r, 145, false);
        int m = Math.Max(1, size / 640);
        gridIntensity.Text(pixels, size, size, center + dx * 9 / 10, center - dy * 9 / 10, label, m, false);
    }

}

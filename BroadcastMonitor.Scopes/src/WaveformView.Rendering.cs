/*
 * Draws the waveform scope into a rented BGRA ScopeFrame. Render either draws one graph or, for a
 * vertical parade with several lanes, draws the lanes side by side at lane height and then stacks
 * them. RenderGraph sends component and luma modes to a GPU trace when one can be used. Otherwise
 * it counts samples into the per-plane density arrays through one fill routine, chosen by pixel
 * format, mode and sampling geometry, and turns those counts into phosphor colours before adding
 * persistence, comparison, background, grid and indicators. The rowLookup scales and the pixels,
 * density and comparison fields are shared state, and they must be set before the fill routines
 * run.
 */
namespace BroadcastMonitor.Scopes;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using BroadcastMonitor.Core;

internal sealed partial class WaveformView : RealtimeScopeView, IScopeControls, IChannelInspection
{
    /// <summary>
    /// Runs one render with a second frame to compare against. The comparison fields hold their
    /// values only for the call, so RenderGraph and CompositeComparison can read them without
    /// taking extra parameters.
    /// </summary>
    internal ScopeFrame RenderComparison(
        VideoFrame frame, int width, int height, ScopeFrame other, bool decorations,
        ComparisonCanvas canvas, ComparisonDisplay display = ComparisonDisplay.GreenMagenta)
    {
        // A canvas at the left edge whose scaled width equals the frame width within 1e-6 is
        // rebuilt at the frame's own width, keeping its height and vertical scale. For example, a
        // 1920-wide frame at scale 0.5 on a 960-wide canvas is rebuilt as new(1920, height, 0, 0,
        // 1, verticalScale).
        if (canvas.Left(frame.Width) == 0 &&
            Math.Abs(frame.Width * canvas.Scale - canvas.Width) < 0.000001)
            canvas = new(frame.Width, canvas.Height, 0, 0, 1, canvas.VerticalScale);
        comparisonCanvas = canvas;
        comparisonDisplay = display;
        comparisonRender = true;
        comparisonOther = other;
        comparisonDecorations = decorations;
        // The finally block clears the flag and the other frame even when rendering throws, so a
        // later ordinary render never composites against a stale frame. The canvas, display and
        // decoration fields keep their values, but they are only read while comparisonRender is
        // true.
        try { return RenderWithMembership(frame, width, height); }
        finally
        {
            comparisonRender = false;
            comparisonOther = null;
        }
    }

    /// <summary>
    /// Blends the other frame into the current pixels, but only for a comparison render that has
    /// decorations turned on.
    /// </summary>
    private void CompositeComparison(int width, int height)
    {
        // A missing other frame is passed as empty memory, and the pixel count is width × height.
        if (comparisonRender && comparisonDecorations)
            ComparisonRaster.Composite(
                pixels, comparisonOther?.Pixels ?? ReadOnlyMemory<byte>.Empty, width * height,
                comparisonDisplay, WhiteTrace, true);
    }

    protected override ScopeFrame Render(VideoFrame frame, int targetWidth, int targetHeight)
    {
        var lanes = InspectionMode.LaneCount;
        // Only the vertical layout with more than one lane takes the stacking path. Every other
        // case goes straight to a single graph with the chosen layout.
        if (layout != ParadeLayout.Vertical || lanes <= 1)
            return RenderGraph(frame, targetWidth, targetHeight, layout, out _);
        var graphWidth = Math.Max(1, targetWidth);
        var graphHeight = Math.Max(1, targetHeight);
        // Uses ceiling division so the lanes cover the full height. For example, a height of 1000
        // with 3 lanes gives 334 rows per lane.
        var laneHeight = Math.Max(1, (graphHeight + lanes - 1) / lanes);
        var savedOther = comparisonOther;
        // The other frame arrives in the stacked shape, so it is split into side-by-side lanes to
        // match the tiled raster that is drawn below.
        var unstackedOther = comparisonOther == null
            ? null
            : ParadeLayouts.Unstack(comparisonOther, graphWidth, laneHeight, lanes);
        try
        {
            // RenderGraph reads comparisonOther from the field, so the unstacked copy is swapped
            // in for this call only.
            comparisonOther = unstackedOther;
            // The lanes are drawn tiled across a raster lanes times as wide at lane height. For
            // example, 640 × 3 = 1920 columns by 334 rows. The checked keyword throws on overflow
            // instead of wrapping to a small width.
            using var rendered = RenderGraph(
                frame, checked(graphWidth * lanes), laneHeight, ParadeLayout.Tiled, out _);
            // Stacks the tiled lanes back into the requested width × height. The using declaration
            // disposes the intermediate frame after Stack returns.
            return ParadeLayouts.Stack(
                rendered, graphWidth, graphHeight, lanes);
        }
        finally
        {
            // Puts back the caller's frame and disposes only the unstacked copy made here.
            comparisonOther = savedOther;
            unstackedOther?.Dispose();
        }
    }

    /// <summary>
    /// Draws one graph with the given layout and reports any value statistics measured along the
    /// way. The GPU paths and the hue-width path return early, and every other path passes through
    /// accumulation, blur, colour conversion and post-processing.
    /// </summary>
    internal ScopeFrame RenderGraph(VideoFrame frame, int targetWidth, int targetHeight, ParadeLayout selectedLayout,
            out ValueStatistics[]? measuredIndicators)
    {
        // Takes a timestamp only when stage profiling is on. The local Profile function moves it
        // forward after each stage.
        var profileStart = CpuStageProfile == null ? 0 : Stopwatch.GetTimestamp();
        traceWidth.SetPlotSize(targetWidth, targetHeight, true);
        measuredIndicators = null;
        // Volatile.Write publishes the frame's aspect ratio to readers on other threads.
        Volatile.Write(ref sourceAspectRatio, frame.DisplayAspectRatio);
        var selectedMode = InspectionMode;
        renderVerticalPan = InspectionPan;
        // True when a sample mask is set or the analysis canvas differs from the plain frame in
        // width, offset or scale. Most native fast paths below require this to be false.
        var sampleGeometry = HasSampleMask || AnalysisWidth(frame) != frame.Width || AnalysisLeft(frame) != 0 || AnalysisScale != 1;
        // In a comparison render, the grid is drawn only when decorations are on.
        var displayedGrid = gridEnabled && (!comparisonRender || comparisonDecorations);
        var native = nativeResolution;
        var monochromeBrightness = useLumaBrightness && selectedMode is LumaWaveformMode or LuminanceWaveformMode;
        // The logarithmic scale applies only at inspection range 0, and never to the three hue
        // mode ids.
        var logarithmic = InspectionRange == 0 && representation == WaveformRepresentation.Logarithmic
            && selectedMode.Id is not "hue" and not "hue-color" and not "hue-width";
        // A white trace always draws at full intensity.
        var intensity = WhiteTrace ? 100 : traceIntensity;
        var width = Math.Max(1, targetWidth);
        var height = Math.Max(1, targetHeight);
        var densityCriteria = native && selectedMode is YCrCbParadeWaveformMode
            && CanBatchRgbIndicators(frame);
        // The batched RGB mask path needs a sample mask on the frame rather than on the view, no
        // comparison, a batchable frame, and selected blocks that match the frame's mask.
        var needsRgbMask = HasSampleMask && SampleMask == null && !comparisonRender &&
            (selectedMode is RgbParadeWaveformMode || densityCriteria) && CanBatchRgbIndicators(frame)
            && SelectedRgbBlocks.Matches(frame, frame.SampleMask);
        // The zoom must be configured before any GetRow call. The PrepareScale calls that follow
        // set up each value scale that a later fill path may look up, and several of them can run
        // for one frame.
        rowLookup.ConfigureZoom(height, logarithmic, InspectionMagnification, renderVerticalPan);
        if (frame.PixelFormat == VideoPixelFormat.Gbrp16 &&
            (selectedMode is RgbParadeWaveformMode || selectedMode is YrgbParadeWaveformMode))
            rowLookup.PrepareScale(65535);
        if (frame.PixelFormat is not (VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210) &&
            (selectedMode is LumaWaveformMode or ColorizedLumaWaveformMode or LuminanceWaveformMode or
            ColorizedLuminanceWaveformMode or HueWaveformMode or SaturationWaveformMode or
            YCrCbParadeWaveformMode or YrgbParadeWaveformMode))
            rowLookup.PrepareScale(32768);
        if (needsRgbMask || densityCriteria || native &&
            (selectedMode is RgbParadeWaveformMode or SaturationWaveformMode or ColorizedLumaWaveformMode) &&
            ExtendedRgbReader.SupportsInterleaved(frame.PixelFormat))
            rowLookup.PrepareScale(VideoPixelLayoutInfo.Scale(frame.PixelFormat));
        // Rents the output frame. Its width and height are clamped to at least 1, so an empty
        // target still gets a 1 × 1 raster.
        var buffer = ScopeFrame.Rent(width, height, DisplayAspectRatio,
            frame.Sequence, frame.Timestamp, frame.HasSignal,
            // The waveform raster is already measured in encoded luma code space.
            VideoColorSpace.Unknown, VideoTransferFunction.Unknown);
        // Helpers such as Composite, DrawGrid and CompositeComparison write into this field rather
        // than taking the buffer as a parameter.
        pixels = buffer.WritableBuffer;
        waveformHighlightBounds = HighlightBounds(frame);
        // The plain GPU trace is preferred. GPU density is tried only when the plain trace cannot
        // be used, and neither is used when the view has its own sample mask.
        var canUseGpu = SampleMask == null && gpuTrace && GpuTraceAvailable;
        var canUseGpuDensity = SampleMask == null && !canUseGpu && GpuDensityAvailable &&
            GpuTraceProcessor.SupportsDensity(frame) && GpuTraceProcessor.SupportsDensityTarget(width, height, false);
        // GPU component path: the raster is cleared, then background and grid are drawn before the
        // trace so the trace lands on top. Persistence percent and epoch are passed to the GPU,
        // and the CPU persistence history is reset. CanvasOffsetX moves the comparison canvas left
        // by half the extra analysis width. For example, a Left of 100 with an analysis width of
        // 2120 on a 1920-wide frame gives 100 − 100 = 0.
        if ((canUseGpu || canUseGpuDensity) && GpuTraceProcessor.Supports(frame) &&
            selectedMode is ComponentWaveformMode component)
        {
            Array.Clear(pixels, 0, width * height * 4);
            ApplyVideoBackground(frame, width, height, selectedMode, selectedLayout, false);
            if (displayedGrid) DrawGrid(frame, selectedMode, selectedLayout, width, height, logarithmic);
            SetAnalysisTrace(
                buffer, frame, new(false, ChannelValueCalculator.NeedsLinear(component.Channel),
                false, logarithmic, false, native, InspectionMagnification, intensity,
                Density: !canUseGpu,
                Persistence: persistence.Percent,
                HistoryEpoch: PersistenceEpoch, CanvasWidth: AnalysisWidth(frame),
                TraceWidth: WhiteTrace ? 1 : traceWidth.Value, VerticalPan: renderVerticalPan,
                OutlineRadius: background == WaveformBackground.Black ? 0 : outlineRadius,
                XChannel: (int)component.Channel,
                CanvasOffsetX: comparisonRender ? comparisonCanvas.Left(frame.Width) - (AnalysisWidth(frame) - frame.Width) / 2 : 0,
                CanvasScale: AnalysisScale));
            persistence.Reset();
            DrawValueIndicators(frame, selectedMode, selectedLayout, width, height, logarithmic);
            return buffer;
        }
        // Same GPU sequence for the luma and luminance modes. The second flag selects luminance,
        // and the fifth passes the luma-brightness setting.
        if ((canUseGpu || canUseGpuDensity) && GpuTraceProcessor.Supports(frame) &&
            selectedMode is LumaWaveformMode or LuminanceWaveformMode or ColorizedLumaWaveformMode or ColorizedLuminanceWaveformMode)
        {
            Array.Clear(pixels, 0, width * height * 4);
            ApplyVideoBackground(frame, width, height, selectedMode, selectedLayout, false);
            if (displayedGrid) DrawGrid(frame, selectedMode, selectedLayout, width, height, logarithmic);
            SetAnalysisTrace(
                buffer, frame, new(false, selectedMode is LuminanceWaveformMode or ColorizedLuminanceWaveformMode, selectedMode.UsesWeightedColor, logarithmic,
                useLumaBrightness, native, InspectionMagnification, intensity, Density: !canUseGpu,
                Persistence: persistence.Percent,
                HistoryEpoch: PersistenceEpoch, CanvasWidth: AnalysisWidth(frame),
                TraceWidth: WhiteTrace ? 1 : traceWidth.Value, VerticalPan: renderVerticalPan,
                OutlineRadius: background == WaveformBackground.Black ? 0 : outlineRadius,
                CanvasOffsetX: comparisonRender ? comparisonCanvas.Left(frame.Width) - (AnalysisWidth(frame) - frame.Width) / 2 : 0,
                CanvasScale: AnalysisScale));
            persistence.Reset();
            DrawValueIndicators(frame, selectedMode, selectedLayout, width, height, logarithmic);
            return buffer;
        }
        // When magnification is not 1, each plane gets one extra row. For example, width 512,
        // height 256 and magnification 2 give 512 × 257 cells.
        var planeLength = checked(width * (height + (InspectionMagnification == 1 ? 0 : 1)));
        // The planes are reallocated when the plane count or length changes, and cleared
        // otherwise, because the fill routines add to the existing counts.
        if (density.Length != selectedMode.PlaneCount || density.Any(plane => plane.Length != planeLength))
        {
            density = Enumerable.Range(0, selectedMode.PlaneCount)
                .Select(_ => new int[planeLength]).ToArray();
        } else foreach (var plane in density) Array.Clear(plane);
        // The blur target and scratch planes are needed only for the non-native path, which blurs
        // the counts.
        if (!native && (filteredDensity.Length != selectedMode.PlaneCount ||
            filteredDensity.Any(plane => plane.Length != width * height)))
        {
            filteredDensity = Enumerable.Range(0, selectedMode.PlaneCount)
                .Select(_ => new int[width * height]).ToArray();
            blurScratch = Enumerable.Range(0, selectedMode.PlaneCount)
                .Select(_ => new int[width * height]).ToArray();
        }

        // A tiled parade splits the width between its lanes. For example, 1920 columns with 3
        // lanes gives 640 columns per lane.
        var plotWidth = selectedLayout == ParadeLayout.Tiled
            ? Math.Max(1, width / selectedMode.LaneCount) : width;
        // Native rendering keeps the default gain of 256. Otherwise the gain is computed from the
        // fraction of frame samples that the sampled rows and columns actually visit.
        var sampleGain = 256;
        if (!native)
        {
            // The row stride is a ceiling division, and sampling starts half a stride down. For
            // example, a 2160-row frame on 512 rows gives stride 5 and half 2, so (2157 / 5) + 1 =
            // 432 rows are sampled.
            var stride = Math.Max(1, (frame.Height + height - 1) / height);
            var half = stride / 2;
            var strideSamples = half >= frame.Height ? 0 : (frame.Height - 1 - half) / stride + 1;
            sampleGain = DensityRaster.SampleGain((long)frame.Width * frame.Height,
                (long)Math.Max(1d, plotWidth * frame.Width * AnalysisScale / AnalysisWidth(frame)) * strideSamples);
        }
        // Highlight counts get their own planes, which are reused and cleared in the same way as
        // density.
        if (waveformHighlightBounds != null)
        {
            if (highlightWaveformDensity.Length != selectedMode.PlaneCount ||
                highlightWaveformDensity.Any(plane => plane.Length != width * height))
            {
                highlightWaveformDensity = Enumerable.Range(0, selectedMode.PlaneCount)
                    .Select(_ => new int[width * height]).ToArray();
            }
            else foreach (var plane in highlightWaveformDensity) Array.Clear(plane);
        }
        // The planar 16-bit RGB path is used only for native, unmasked, unhighlighted,
        // non-comparison rendering whose plot is no wider than the frame, and only for the listed
        // modes or modes that carry an HSV indicator level.
        var canUsePlanarRgb = UsePlanarRgbDensity && frame.PixelFormat == VideoPixelFormat.Gbrp16 && native
            && !sampleGeometry && !comparisonRender && !HasSampleMask && frame.SampleMask == null
            && SampleMask == null && waveformHighlightBounds == null
            && plotWidth <= frame.Width
            && (selectedMode is RgbParadeWaveformMode or LumaWaveformMode or LuminanceWaveformMode or
                YCrCbParadeWaveformMode || HsvIndicatorLevel(selectedMode) != IndicatorLevel.None);
        var usesNativeExtended = native && !sampleGeometry
            && plotWidth <= frame.Width && ScopeSampleVectors.SupportsSimd(
                frame.PixelFormat, ScopeSampleVectors.Kind(selectedMode));
        var usesHighlightedSimd = waveformHighlightBounds != null && usesNativeExtended;
        var usesNativeYuv = waveformHighlightBounds == null &&
            frame.PixelFormat is VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210;
        // Value indicators are measured only for frames of at most 8,847,360 pixels, which is
        // exactly 4096 × 2160.
        var needsValueIndicators = native && !sampleGeometry && !usesNativeYuv && frame.SampleMask == null && plotWidth <= frame.Width
            && NeedsValueIndicators(frame) && (long)frame.Width * frame.Height <= 8_847_360;
        // HSV levels are captured per pixel only when the planar path, which measures indicators
        // itself, is not in use.
        var semanticIndicatorLevel = needsValueIndicators && !canUsePlanarRgb
            ? HsvIndicatorLevel(selectedMode) : IndicatorLevel.None;
        var indicatorScale = VideoPixelLayoutInfo.Scale(frame.PixelFormat);
        // Per-pixel RGB capture applies to the RGB parade on formats other than BGRA8, when the
        // scale is 32768 or the frame has at most 8,294,400 (3840 × 2160) pixels.
        using var rgbCapture = needsValueIndicators && selectedMode is RgbParadeWaveformMode
            && frame.PixelFormat != VideoPixelFormat.Bgra8
            && (indicatorScale == 32768 || (long)frame.Width * frame.Height <= 8_294_400)
            ? new RgbIndicatorCapture(frame.Width * frame.Height, indicatorScale, plotWidth) : null;
        // Always created. It is sized to zero pixels when no HSV level is wanted.
        using var semanticIndicators = new IndicatorLevelCapture(
            semanticIndicatorLevel == IndicatorLevel.None ? 0 : frame.Width * frame.Height);
        var hsvLevels = semanticIndicators.Buffer;
        Profile("prepare");
        // The first matching branch fills density, so order matters where conditions overlap. For
        // example, a highlighted SIMD frame is taken before the native BGRA branch.
        if (canUsePlanarRgb)
            measuredIndicators = FillPlanarRgbDensity(frame, selectedMode, selectedLayout,
                width, plotWidth, rgbCapture);
        else if (selectedMode is ComponentWaveformMode componentMode)
            measuredIndicators = FillComponentDensity(frame, componentMode, width, height, plotWidth, native);
        else if (selectedMode is LumaWaveformMode && native && !comparisonRender &&
            plotWidth <= frame.Width && CanBatchRgbIndicators(frame) &&
            SampleMask == null && (!HasSampleMask || SelectedRgbBlocks.Matches(frame, frame.SampleMask)))
        {
            // Batched luma looks up rows on the 32768 scale, which is prepared here on top of any
            // earlier scale.
            rowLookup.PrepareScale(32768);
            measuredIndicators = FillBatchedComponentDensity(frame, selectedMode, null, width,
                plotWidth, HasSampleMask ? frame.SampleMask : null);
        }
        else if (native && !comparisonRender && SampleMask == null && plotWidth <= frame.Width &&
            CanBatchRgbIndicators(frame) && (selectedMode is ColorizedLumaWaveformMode ||
            (HasSampleMask && HsvIndicatorLevel(selectedMode) != IndicatorLevel.None)) &&
            (!HasSampleMask || SelectedRgbBlocks.Matches(frame, frame.SampleMask)))
            measuredIndicators = FillWeightedExtendedRgb(frame, selectedMode, width,
                plotWidth, HasSampleMask ? frame.SampleMask : null);
        else if ((needsRgbMask || densityCriteria && !sampleGeometry && !comparisonRender) &&
                plotWidth <= frame.Width)
            measuredIndicators = FillParadeBatches(frame, selectedLayout, width, height,
                plotWidth, native, frame.SampleMask, densityCriteria);
        else if (selectedMode is HueWidthWaveformMode)
        {
            // The hue-width path builds its own background and persistence and returns early,
            // skipping blur, colour conversion and gap filling.
            var tiled = selectedLayout == ParadeLayout.Tiled && width > 1;
            FillHueWidthDensity(frame, width, height, native, tiled);
            ApplyHueWidthBackground(width, height, sampleGain, intensity, tiled);
            // In a comparison render, persistence runs before the composite, and the hue
            // background is added only with decorations. In a tiled layout it starts at half the
            // width.
            if (comparisonRender)
            {
                persistence.Apply(pixels, width, height, frame, PersistenceEpoch);
                CompositeComparison(width, height);
                if (comparisonDecorations) ApplyHueBackground(width, height, tiled ? width / 2 : 0);
            }
            else if (persistence.Percent > 0)
            {
                // Persistence fades toward the hue background of each row instead of toward black.
                var background = HuePersistenceBackground(height);
                persistence.Apply(pixels, width, height, frame, PersistenceEpoch, (_, y) => background[y]);
            }
            else persistence.Reset();
            ApplyVideoBackground(frame, width, height, selectedMode, selectedLayout, true);
            if (displayedGrid) DrawGrid(frame, selectedMode, tiled ? ParadeLayout.Tiled : ParadeLayout.Overlay, width, height, false);
            DrawValueIndicators(frame, selectedMode, selectedLayout, width, height, logarithmic);
            return buffer;
        }
        else if (!sampleGeometry && selectedMode is LuminanceWaveformMode or ColorizedLuminanceWaveformMode)
            measuredIndicators = FillLuminanceDensity(frame, selectedMode, width, height, plotWidth, native);
        else if (usesHighlightedSimd)
            FillPackedRgbBatches(frame, selectedMode, selectedLayout, width, plotWidth, hsvLevels, rgbCapture);
        else if (waveformHighlightBounds == null && !sampleGeometry && native && frame.PixelFormat == VideoPixelFormat.Bgra8 &&
            selectedMode is LumaWaveformMode or YCrCbParadeWaveformMode or RgbParadeWaveformMode
            or ColorizedLumaWaveformMode or HueWaveformMode or SaturationWaveformMode)
            FillNativeBgraDensity(frame, selectedMode, selectedLayout, width, height, plotWidth, logarithmic, hsvLevels);
        else if (waveformHighlightBounds == null && !sampleGeometry && native &&
            frame.PixelFormat is VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210 &&
            selectedMode is LumaWaveformMode or YCrCbParadeWaveformMode or RgbParadeWaveformMode
            or ColorizedLumaWaveformMode or HueWaveformMode or SaturationWaveformMode)
            FillNativeYuvDensity(frame, selectedMode, selectedLayout, width, height, plotWidth, logarithmic);
        else if (usesNativeExtended &&
            frame.PixelFormat is VideoPixelFormat.Rgb10 or VideoPixelFormat.Rgb12 or VideoPixelFormat.Bgra16
            or VideoPixelFormat.BgraFloat or VideoPixelFormat.Gbrp16)
            FillPackedRgbBatches(frame, selectedMode, selectedLayout, width, plotWidth, hsvLevels, rgbCapture);
        else
            Parallel.For(0, plotWidth, ScopeParallel.Options, column => AccumulateSampledColumn(
                frame, selectedMode, selectedLayout, column, width, height, plotWidth, native, logarithmic,
                monochromeBrightness, hsvLevels, rgbCapture));
        // Measurements from the HSV capture take precedence over those from the RGB capture.
        // Either one replaces any result that the fill routine returned.
        if (semanticIndicators.Buffer != null) measuredIndicators = semanticIndicators.Measure(32768);
        else if (rgbCapture != null) measuredIndicators = rgbCapture.Measure();
        Profile("accumulation-and-replay");

        var displayedDensity = density;
        // Sampled counts are blurred with a separable Gaussian, one plane per task, and colour
        // conversion then reads the blurred planes.
        if (!native && selectedMode is not HueWidthWaveformMode)
        {
            Parallel.For(0, density.Length, ScopeParallel.Options,
                plane => SeparableGaussian.Blur(density[plane], width, height, filteredDensity[plane], blurScratch[plane]));
            displayedDensity = filteredDensity;
        }
        // Plain hue and saturation modes draw white traces, while their colorized variants do not.
        var whiteHsvTrace = selectedMode is HueWaveformMode and not ColorizedHueWaveformMode
                        or SaturationWaveformMode and not ColorizedSaturationWaveformMode;
        var tracePlaneCount = selectedMode.TraceColors.Count;
        var colors = GetTraceColors(selectedMode.TraceColors);

        Parallel.For(0, height, ScopeParallel.Options, y =>
        {
            for (var plot = 0; plot < width; plot++)
            {
                var index = y * width + plot;
                // Colour-weighted modes keep colour sums in the trace planes and hit counts in the
                // last plane; the other modes count hits in every trace plane.
                var total = selectedMode.UsesWeightedColor ? displayedDensity[^1][index] : 0;
                int blue = 0, green = 0, red = 0;
                for (var plane = 0; plane < tracePlaneCount; plane++)
                {
                    // Weighted modes judge brightness by the hit count in the last plane. Other
                    // modes use each plane's own count.
                    var hits = selectedMode.UsesWeightedColor ? total : displayedDensity[plane][index];
                    var level = DensityRaster.PhosphorStrength(hits, selectedMode.DensityScale, sampleGain, intensity, TraceContrastPercent);
                    // Planes whose phosphor level is 0 add nothing to the pixel.
                    if (level == 0) continue;
                    // A white hue or saturation trace lights every primary fully, so they add to
                    // white; the colorized modes scale each primary by its mean weight.
                    var trace = !selectedMode.UsesWeightedColor || whiteHsvTrace ? level
                        : level * Math.Min(255, displayedDensity[plane][index] / Math.Max(1, total)) / 255;
                    // Trace() lists each colour's bytes blue first, the BGRA pixel order.
                    blue += colors[plane].Item2 * trace / 255;
                    green += colors[plane].Item3 * trace / 255;
                    red += colors[plane].Item4 * trace / 255;
                }
                // Writes the summed channel values into the pixel at this index.
                Composite(pixels, index, blue, green, red);
            }
        });

        // The largest code value for each format. The row gap between adjacent codes is derived
        // from it.
        var traceMaximum = frame.PixelFormat switch
        {
            VideoPixelFormat.V210 or VideoPixelFormat.Rgb10 => 1023,
            VideoPixelFormat.Rgb12 => 4095,
            VideoPixelFormat.Gbrp16 => 65535,
            VideoPixelFormat.Bgra16 or VideoPixelFormat.BgraFloat => 32768,
            _ => 255
        };
        // Vertical distance between neighbouring code values, rounded up. For example, an 8-bit
        // frame on 511 rows at magnification 1 gives 510 / 255 = 2, so a 1-row gap is filled.
        // Filling never covers more than 3 rows.
        var traceFill = Math.Max(1, (int)Math.Ceiling((height - 1) * InspectionMagnification / traceMaximum));
        if (traceFill > 1 && selectedMode is not HueWidthWaveformMode)
            TraceInterpolation.FillVerticalGaps(pixels, width, height, Math.Min(3, traceFill - 1));
        Profile("raster");
        // Post-processing order: white trace, then width expansion, then persistence on the trace
        // raster. After that come the comparison blend, background, hue background and grid, with
        // indicators drawn last so they sit on top.
        ApplyWhiteTrace(pixels, width, height);
        if (!WhiteTrace) traceWidth.Expand(pixels, width, height, false);
        persistence.Apply(pixels, width, height, frame, PersistenceEpoch);
        CompositeComparison(width, height);
        ApplyVideoBackground(frame, width, height, selectedMode, selectedLayout, true);
        if (selectedMode is HueWaveformMode && (!comparisonRender || comparisonDecorations)) ApplyHueBackground(width, height, 0);
        if (displayedGrid) DrawGrid(frame, selectedMode, selectedLayout, width, height, logarithmic);
        Profile("trace-and-background");
        DrawValueIndicators(frame, selectedMode, selectedLayout, width, height, logarithmic, measuredIndicators);
        Profile("indicators");
        return buffer;

        // Reports the time since the previous stage (or the start) when stage profiling is on.
        void Profile(string stage)
        {
            // Each call reports the time since the previous stage, then moves the mark forward so
            // the next stage measures only itself.
            if (CpuStageProfile is not { } report) return;
            var now = Stopwatch.GetTimestamp();
            report(stage, Stopwatch.GetElapsedTime(profileStart, now).TotalMilliseconds);
            profileStart = now;
        }
    }

    /// <summary>
    /// Counts 8-bit BGRA pixels straight into density, with each column covering the full frame
    /// height. Luma uses plane 0, chroma and RGB use planes 0 to 2, and the colour modes put colour
    /// sums in planes 0 to 2 and hit counts in plane 3.
    /// </summary>
    private void FillNativeBgraDensity(VideoFrame frame, IWaveformMode selectedMode, ParadeLayout selectedLayout, int width, int height, int plotWidth, bool logarithmic, ushort[]? hsvLevels)
    {
        // Lanes are offset only for a multi-lane mode in tiled layout. Otherwise all planes share
        // the column.
        var tiled = selectedMode.LaneCount > 1 && selectedLayout == ParadeLayout.Tiled;
        // Values 0, 1, 3, 4 and 5 stand for luma, YCrCb, colorized luma, hue and saturation. Any
        // other mode, such as the RGB parade, falls through to 2 and is drawn as RGB.
        var modeKind = selectedMode is LumaWaveformMode ? 0 : selectedMode is YCrCbParadeWaveformMode ? 1 :
            selectedMode is ColorizedLumaWaveformMode ? 3 : selectedMode is HueWaveformMode ? 4 :
            selectedMode is SaturationWaveformMode ? 5 : 2;
        Parallel.For(0, plotWidth, ScopeParallel.Options, column =>
        {
            // Each plot column covers a span of source columns. For example, a 1920-wide frame on
            // 640 columns gives column 10 the range 30 to 32.
            var sampleStart = column * frame.Width / plotWidth;
            // Guarantees at least one source column when the plot is wider than the frame.
            var sampleEnd = Math.Max(sampleStart + 1, (column + 1) * frame.Width / plotWidth);
            // The second and third lanes start one third and two thirds of the way across the
            // width.
            var component2X = tiled ? width / 3 + column : column;
            var component3X = tiled ? width * 2 / 3 + column : column;
            var source = frame.Pixels;
            for (var y = 0; y < frame.Height; y++)
                for (var sampleX = sampleStart; sampleX < sampleEnd; sampleX++)
                {
                    // Source pixels are 4 bytes each, and rows are RowBytes apart. Blue, green and
                    // red are read, and the fourth byte is ignored.
                    var sourceIndex = y * frame.RowBytes + sampleX * 4;
                    int blue = source[sourceIndex], green = source[sourceIndex + 1], red = source[sourceIndex + 2];
                    var luma = modeKind is 0 or 3 ? ComponentReader.DerivedLuma(red, green, blue, 255) : 0;
                    if (modeKind is 4 or 5)
                    {
                        ComponentReader.HueSaturation(red, green, blue, 255, out var hue, out var saturation);
                        int hueRed, hueGreen, hueBlue;
                        // In saturation mode, a pixel with zero saturation counts as white.
                        if (modeKind == 5 && saturation == 0) hueRed = hueGreen = hueBlue = 255;
                        else ComponentReader.HueColor(hue, out hueRed, out hueGreen, out hueBlue);
                        // Hue mode scales the colour by saturation, so greys add no colour but
                        // still count a hit in plane 3.
                        if (modeKind == 4)
                        {
                            hueRed = hueRed * saturation / 255;
                            hueGreen = hueGreen * saturation / 255;
                            hueBlue = hueBlue * saturation / 255;
                        }
                        ScopeCalculations.Hsv(red, green, blue, out var hsvHue, out var hsvSaturation);
                        var hsvLevel = modeKind == 4 ? hsvHue : hsvSaturation;
                        // Captured levels are indexed by source pixel, using frame.Width as the
                        // row stride.
                        if (hsvLevels != null) hsvLevels[y * frame.Width + sampleX] = (ushort)hsvLevel;
                        var scale = 32768;
                        var target = rowLookup.GetRow(hsvLevel, scale) * width + column;
                        density[0][target] += hueRed;
                        density[1][target] += hueGreen;
                        density[2][target] += hueBlue;
                        density[3][target]++;
                    }
                    else if (modeKind == 3)
                    {
                        var max = Math.Max(red, Math.Max(green, blue));
                        // Normalises each channel to the brightest one with rounding. For example,
                        // (200, 100, 50) becomes (255, 128, 64), and black becomes white.
                        var hueRed = max == 0 ? 255 : (red * 255 + max / 2) / max;
                        var hueGreen = max == 0 ? 255 : (green * 255 + max / 2) / max;
                        var hueBlue = max == 0 ? 255 : (blue * 255 + max / 2) / max;
                        // When enabled, the normalised colour is scaled by the pixel's luma.
                        if (selectedMode is ColorizedLumaWaveformMode { ApplyLumaBrightness: true })
                            ColorizedLumaWaveformMode.ApplyBrightness(ref hueRed, ref hueGreen, ref hueBlue, luma, 32768);
                        var target = rowLookup.GetRow(luma, 32768) * width + column;
                        density[0][target] += hueRed;
                        density[1][target] += hueGreen;
                        density[2][target] += hueBlue;
                        density[3][target]++;
                    }
                    else if (modeKind == 0) density[0][rowLookup.GetRow(luma, 32768) * width + column]++;
                    else if (modeKind == 1)
                    {
                        // The three values from Chroma go to three lanes. Their x positions are
                        // clamped to the last column, so a lane cannot run past the raster.
                        ScopeCalculations.Chroma(red, green, blue, 255, out var b, out var u, out var v);
                        density[0][rowLookup.GetRow(b, 32768) * width + column]++;
                        density[1][rowLookup.GetRow(u, 32768) * width + Math.Min(component2X, width - 1)]++;
                        density[2][rowLookup.GetRow(v, 32768) * width + Math.Min(component3X, width - 1)]++;
                    }
                    else
                    {
                        // RGB rows use the 255 scale because the raw bytes are looked up directly.
                        density[0][rowLookup.GetRow(red, 255) * width + column]++;
                        density[1][rowLookup.GetRow(green, 255) * width + Math.Min(component2X, width - 1)]++;
                        density[2][rowLookup.GetRow(blue, 255) * width + Math.Min(component3X, width - 1)]++;
                    }
                }
        });
    }
}

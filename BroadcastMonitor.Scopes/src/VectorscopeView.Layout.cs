/*
 * Draws the vectorscope when a layout other than the plain circle is selected, and keeps the
 * layout controls in step with that choice. RenderLayoutGraph picks one of two paths. On the GPU
 * path it sets up trace settings and lays a cached guide overlay over the frame. On the CPU path
 * it builds a density plane, in parallel when the frame is large enough, tone-maps it, colors it
 * from a cached palette, applies persistence and draws the guides. Both paths write into the
 * shared pixels field, and DrawLayoutGpuOverlay briefly points that field at its own buffer. The
 * control handlers update the layout fields and then call UpdateLayoutAvailability.
 */
using BroadcastMonitor.Core;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace BroadcastMonitor.Scopes;

internal sealed partial class VectorscopeView : RealtimeScopeView, IScopeControls, IColorInspectorScope, IChannelInspection, IScopePaneOverlay, IScopeWhiteBalanceRequest
{
    private void DrawSkinToneRange(int size, int center, int radius, VideoColorSpace colorSpace)
    {
        // Draws one line from the center to the rim along the given angle, in radians. Its color
        // is taken from the trace color at the rim and pulled toward a dim gray.
        void DrawBoundary(double angle)
        {
            // Screen y grows downward, so the sine is subtracted to make positive angles point up.
            int x = center + (int)Math.Round(Math.Cos(angle) * radius), y = center - (int)Math.Round(Math.Sin(angle) * radius);
            var (blue, green, red) = TraceColorAt(x, y, center, radius, 1, colorSpace);
            int minimum = Math.Min(blue, Math.Min(green, red));
            int range = Math.Max(blue, Math.Max(green, red)) - minimum;
            // Each channel keeps its place between the pixel's own minimum and maximum but is
            // squeezed into ±15.9 around 53. For example, the lowest channel becomes round(53 −
            // 0.5·31.8) = 37 and the highest becomes 69. A gray rim color (range 0) gives 53 for
            // all three channels.
            const double chroma = 53 * 0.6;
            byte ReticuleChannel(byte channel) => (byte)Math.Round(range == 0 ? 53 : 53 + ((channel - minimum) / (double)range - 0.5) * chroma);
            gridIntensity.Line(pixels, size, size, center, center, x, y, ReticuleChannel(blue), ReticuleChannel(green), ReticuleChannel(red), 180, false);
        }
        // The two boundary axes are fixed hue angles in degrees. GuideAngle adjusts them for the
        // color space before they are converted to radians.
        DrawBoundary(GuideAngle(125.27665497440547, colorSpace) * Math.PI / 180);
        DrawBoundary(GuideAngle(128.7546759832986, colorSpace) * Math.PI / 180);
    }

    /// <summary>
    /// Maps a screen point to the color the trace would have there. The point's offset from the
    /// center is measured in units of radius × magnification, and the divisor is kept at least 1.
    /// </summary>
    private (byte Blue, byte Green, byte Red) TraceColorAt(int x, int y, int center, int radius, double magnification, VideoColorSpace colorSpace)
    {
        double divisor = Math.Max(1, radius * magnification);
        if (opponentChroma)
            return VectorscopeOpponent.Color((x - center) / divisor, (center - y) / divisor);
        if (hueSaturation)
            return VectorscopeHsv.Color((x - center) / divisor, (center - y) / divisor);
        // In the default chroma mode the offset becomes a 10-bit code value around 512. A point
        // one full radius to the right at magnification 1 gives 512 + 448 = 960. Points beyond the
        // range are clamped to 0–1023.
        int matrixU = Math.Clamp(512 + (int)Math.Round((x - center) * 448 / divisor, MidpointRounding.AwayFromZero), 0, 1023);
        int matrixV = Math.Clamp(512 + (int)Math.Round((center - y) * 448 / divisor, MidpointRounding.AwayFromZero), 0, 1023);
        return VectorscopeTraceColor.FromChroma(matrixU, matrixV, 1023, colorSpace);
    }

    internal bool LayoutReference { get; set; }
    internal bool LayoutSimd { get; set; }
    /// <summary>
    /// A white trace forces intensity 100 and width 1. Color is used only when color trace is on
    /// and neither monochrome inspection nor comparison rendering is active.
    /// </summary>
    private GpuTraceSettings LayoutGpuSettings(VideoFrame frame, bool densityMode, bool split) => new(true, false, colorTrace && !inspectionMonochrome && !comparisonRender, false, false, nativeResolution,
        magnificationControl.Value, WhiteTrace ? 100 : traceIntensity, densityMode, false, persistence.Percent, PersistenceEpoch, 0, WhiteTrace ? 1 : traceWidth.Value, 0, 0,
        -1, 0, false, 0, split, shadowBoundary, highlightBoundary, -1, -1, false, false, false, false, null, 1, null, hueSaturation, false, false, null, opponentChroma, null, null,
        new(DisplayTransformFor(frame.ColorSpace), layoutPalette), EffectiveTraceColor);
    /// <summary>
    /// In inspector mode with backend 2 or higher this is always false. Otherwise the GPU is used
    /// only when there is no reference mode, no sample mask and no monochrome inspection, and
    /// either the GPU trace supports the frame or GPU density supports both the frame and the
    /// target size.
    /// </summary>
    private bool LayoutGpuAvailable(VideoFrame frame, int width, int height) => !inspectorMode || inspectorBackend < 2
        ? !LayoutReference && SampleMask is null && !inspectionMonochrome && ((gpuTrace && GpuTraceAvailable && GpuTraceProcessor.Supports(frame)) ||
            (GpuDensityAvailable && GpuTraceProcessor.SupportsDensity(frame) && GpuTraceProcessor.SupportsDensityTarget(width, height, false)))
        : false;
    /// <summary>
    /// The guides are drawn once into their own buffer and copied over the whole pixel buffer each
    /// frame. The drawing is repeated only when the cache key changes or the buffer size no longer
    /// matches.
    /// </summary>
    private void DrawLayoutGpuOverlay(VideoFrame frame, int width, int height, VectorscopeLayoutTransform transform)
    {
        var key = (width, height, PersistenceEpoch, frame.ColorSpace, frame.TransferFunction, transform, hueSaturation, opponentChroma);
        if (layoutOverlayKey != key || layoutGpuOverlay.Length != width * height * 4)
        {
            layoutGpuOverlay = new byte[width * height * 4];
            // DrawLayoutGuides writes through the pixels field, so the field is pointed at the
            // overlay for the duration and restored in finally, even if drawing throws.
            byte[] output = pixels;
            try
            {
                pixels = layoutGpuOverlay;
                DrawLayoutGuides(width, height, frame, transform);
            }
            finally
            {
                pixels = output;
            }
            layoutOverlayKey = key;
        }
        // CopyTo starts at index 0 and replaces every byte the GPU path cleared, so the guide
        // overlay becomes the base image.
        layoutGpuOverlay.CopyTo(pixels, 0);
    }
    /// <summary>
    /// True for any setup other than an unrotated, unexpanded circular layout. Several controls are
    /// limited when it is true.
    /// </summary>
    private bool CustomLayout => vectorLayout != VectorscopeLayout.Circular || hueRotation != 0 || expandCenter || temporaryCenterExpansion;
    private VectorscopeLayoutTransform VectorDisplayTransform => DisplayTransformFor(layoutColorSpace);
    private VectorscopeLayoutTransform DisplayTransformFor(VideoColorSpace space)
    {
        var (kr, kb, _, _) = VectorscopeReference.Matrix(space);
        // The luma coefficients kr and kb come from the color space's matrix. Inspector mode
        // changes the last two parameters.
        return new(vectorLayout, hueRotation, expandCenter || temporaryCenterExpansion, magnificationControl.Value, !RgbProjection && vectorLayout != 0, kr, kb, inspectorMode ? 2.5 : 9, inspectorMode ? 0.6 : 0);
    }
    /// <summary>
    /// Each wheel step moves hue by 5° against the step sign. The value is shifted by 180 before
    /// HsvHue.Normalize and back afterwards, so the wrap happens around ±180 instead of 0. Setting
    /// the slider fires its ValueChanged handler, which updates hueRotation.
    /// </summary>
    private void RotateHue(int steps) => hueRotationSlider.Value = HsvHue.Normalize(hueRotation - steps * 5 + 180) - 180;

    internal void SetTemporaryCenterExpansion(bool enabled)
    {
        // Does nothing in inspector mode, and returns early when the state would not change, so no
        // redundant render is requested.
        if (inspectorMode || temporaryCenterExpansion == enabled)
            return;
        temporaryCenterExpansion = enabled;
        UpdateLayoutAvailability();
        InvalidateRender();
    }

    private void UpdateMagnificationPresentation()
    {
        // In layouts where the mouse wheel rotates hue, the help text points to the slider or
        // pinch for magnification instead of scrolling.
        string gesture = vectorLayout is VectorscopeLayout.Rectangular or VectorscopeLayout.Semicircular or VectorscopeLayout.Sector
            ? "Use the slider or pinch to change magnification; the mouse wheel rotates hue."
            : "Scroll over the graph to adjust magnification.";
        // In gain mode only the trace scales and the guides stay fixed; in zoom mode both scale
        // together.
        magnificationControl.SetPresentation(
            signalGain ? "Gain" : "Zoom",
            (signalGain ? "Scale only the trace against fixed guides · 0.75×–5×. " : "Scale the trace and targets together · 0.75×–5×. ") + gesture);
    }

    private void InitializeLayoutOptions()
    {
        layoutSelector.ToolTip = "Compare layouts in separate panes on the same input. Sector compresses the full hue turn into 90 degrees with neutral at the lower left. "
            + "Alternate layouts, rotation and expanded scales support native GPU density/CRT rendering with SIMD CPU fallback.";
        hueRotationSlider.ToolTip = "Rotate circular hue directions or move the hue wrap point. In Semicircular or Sector, scroll over the graph to rotate hue by 5° per notch.";
        // The selector's item order is assumed to match the VectorscopeLayout enum values, because
        // the index is cast straight to the enum.
        layoutSelector.SelectionChanged += (_, _) =>
        {
            // A negative SelectedIndex, meaning no selection, falls back to Circular.
            vectorLayout = (VectorscopeLayout)Math.Max(0, layoutSelector.SelectedIndex);
            UpdateLayoutAvailability();
            UpdateMagnificationPresentation();
        };
        hueRotationSlider.ValueChanged += (_, _) =>
        {
            hueRotation = hueRotationSlider.Value;
            hueRotationReadout.Text = hueRotation.ToString("0", CultureInfo.InvariantCulture) + "°";
            UpdateLayoutAvailability();
        };
        // The Checked and Unchecked handlers both refresh availability, because expandCenter feeds
        // into CustomLayout.
        expandedCenterToggle.Checked += (_, _) =>
        {
            expandCenter = true;
            UpdateLayoutAvailability();
        };
        expandedCenterToggle.Unchecked += (_, _) =>
        {
            expandCenter = false;
            UpdateLayoutAvailability();
        };
    }

    private void UpdateLayoutAvailability()
    {
        // The CPU arithmetic choice is offered only for RGB projection on the default circular
        // layout.
        cpuArithmeticSelector.IsEnabled = RgbProjection && !CustomLayout;
        // Toggles missing from the dictionary are skipped. HSV mode disables all six. A custom
        // layout disables only iqLines and colorClusters, because the other four have layout-aware
        // drawing below.
        foreach (string name in new[] { "primaryTargets", "fullBarsTargets", "iqLines", "skinToneTargets", "whiteBalanceGuides", "colorClusters" })
        if (toggles.TryGetValue(name, out CheckBox? control))
            control.IsEnabled = !hueSaturation && (!CustomLayout || name is "primaryTargets" or "fullBarsTargets" or "skinToneTargets" or "whiteBalanceGuides");
        if (clusterSurface is not null)
            clusterSurface.Visibility = CustomLayout ? Visibility.Collapsed : Visibility.Visible;
        if (clusterPane is not null)
            clusterPane.Visibility = !CustomLayout && !hueSaturation && clustersEnabled && !comparisonColors ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RestoreLayoutSettings(IReadOnlyDictionary<string, string> settings)
    {
        // Enum.TryParse also accepts numeric strings, so IsDefined rejects numbers outside the
        // enum. Any unusable value selects index 0, which is Circular.
        if (settings.TryGetValue("layout", out string? layout))
            layoutSelector.SelectedIndex = Enum.TryParse(layout, out VectorscopeLayout parsed) && Enum.IsDefined(parsed) ? (int)parsed : 0;
        // A missing, unparsable or non-finite rotation leaves the slider unchanged. Finite values
        // are clamped to ±180. Setting these controls fires their handlers, which update the
        // matching fields.
        if (settings.TryGetValue("hueRotation", out string? rotation) && double.TryParse(rotation, NumberStyles.Float, CultureInfo.InvariantCulture, out double savedRotation) && double.IsFinite(savedRotation))
            hueRotationSlider.Value = Math.Clamp(savedRotation, -180, 180);
        if (settings.TryGetValue("expandCenter", out string? expanded) && bool.TryParse(expanded, out bool savedExpanded))
            expandedCenterToggle.IsChecked = savedExpanded;
    }

    private ScopeFrame RenderLayoutGraph(VideoFrame frame, int targetWidth, int targetHeight)
    {
        double aspect = VectorscopeLayoutTransform.AspectRatio(vectorLayout);
        // Fits the largest plot of the layout's aspect ratio inside the target. For example,
        // aspect 2 with a target of 800×600 gives height min(600, floor(800.5/2)) = 400 and width
        // round(400·2) = 800.
        int height = Math.Max(1, Math.Min(targetHeight, (int)Math.Floor((targetWidth + .5) / aspect))), width = Math.Min(targetWidth, Math.Max(1, (int)Math.Round(height * aspect)));
        var scopeFrame = ScopeFrame.Rent(width, height, aspect, frame.Sequence, frame.Timestamp, frame.HasSignal, VideoColorSpace.Unknown, VideoTransferFunction.Unknown);
        // The rented frame is disposed if anything throws, so a failed render does not leak it. On
        // success, ownership passes to the caller.
        try
        {
        pixels = scopeFrame.WritableBuffer;
        Array.Clear(pixels);
        layoutColorSpace = frame.ColorSpace;
        var transform = DisplayTransformFor(frame.ColorSpace);
        // A set split-GPU flag always takes this path. Otherwise it needs no active band and a
        // usable GPU.
        if (splitGpu || (activeBand < 0 && LayoutGpuAvailable(frame, width, height)))
        {
            traceWidth.SetPlotSize(width, height);
            PrepareLayoutPalette(width, height, frame.ColorSpace, transform);
            // Density mode is requested whenever the GPU trace itself cannot handle the frame. In
            // that case LayoutGpuAvailable accepted the frame through its density branch.
            if (activeBand < 0)
                SetAnalysisTrace(scopeFrame, frame, LayoutGpuSettings(frame, !gpuTrace || !GpuTraceAvailable || !GpuTraceProcessor.Supports(frame), false));
            DrawLayoutGpuOverlay(frame, width, height, transform);
            return scopeFrame;
        }
        // checked makes an overflowing plot size throw here instead of allocating a wrong-sized
        // plane.
        int length = checked(width * height);
        if (layoutDensity.Length != length)
            layoutDensity = new long[length];
        else
            Array.Clear(layoutDensity);
        // Without native resolution, source rows are decimated to about one per plot row. For
        // example, 1080 source rows on a 400-row plot give rowStep 2 and 540 traced rows.
        int rowStep = nativeResolution ? 1 : Math.Max(1, frame.Height / height), rows = (frame.Height + rowStep - 1) / rowStep;
        // Reference mode and frames under 65536 pixels are traced on one thread. Otherwise the
        // thread count is capped by both the parallel limit and the number of traced rows.
        int workers = LayoutReference || (long)frame.Width * frame.Height < 65536 ? 1 : Math.Min(ScopeParallel.MaxDegree, rows);
        // Per-worker planes are reallocated only when the worker count or plane length changes.
        // Each worker accumulates into its own plane, and these are merged into layoutDensity
        // afterwards.
        if (workers > 1 && (layoutWorkers.Length != workers || layoutWorkers[0].Length != length))
            layoutWorkers = Enumerable.Range(0, workers).Select(_ => new long[length]).ToArray();
        // SIMD tracing needs native resolution, no sample mask, no reference mode and a frame that
        // LayoutNativeSimdSupported accepts.
        bool simd = !LayoutReference && LayoutSimd && nativeResolution && !HasSampleMask && LayoutNativeSimdSupported(frame);
        if (simd && layoutRows.Length != workers)
            layoutRows = Enumerable.Range(0, workers).Select(_ => new VideoInspectionRow()).ToArray();
        var highlight = PrepareHighlight(frame, length, workers);
        var (kr, kb, rCr, bCb) = VectorscopeReference.Matrix(frame.ColorSpace);
        // UYVY and V210 carry one chroma pair per two pixels, so when the trace plots chroma the
        // columns are stepped in pairs.
        bool paired = !SourceTrace && !RgbProjection && activeBand < 0 && frame.PixelFormat is VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210;
        // stepX is rounded down to a multiple of pairStep. For example, a paired 1920-wide frame
        // on a 400-wide plot gives max(2, 4)/2·2 = 4.
        int pairStep = paired ? 2 : 1, stepX = nativeResolution ? pairStep : Math.Max(pairStep, frame.Width / Math.Max(1, width)) / pairStep * pairStep, stepY = rowStep;
        var layoutPass = new LayoutPass
        {
            owner = this, frame = frame, width = width, height = height, length = length, workers = workers, stepY = stepY,
            simd = simd, kr = kr, kb = kb, rCr = rCr, bCb = bCb, paired = paired, transform = transform,
            highlight = highlight!, stepX = stepX,
        };
        void Trace(int worker) => layoutPass.Accumulate(worker);
        void Render(int y) => layoutPass.RenderRow(y);
        if (workers == 1) Trace(0);
        else { System.Threading.Tasks.Parallel.For(0, workers, ScopeParallel.Options, Trace); DensityPlaneMerge.Merge(layoutWorkers, layoutDensity); }
        highlight?.Merge();
        // The tone map gain compares the samples the source holds with the samples actually
        // plotted, so decimation does not dim the trace.
        int sourceColumns = (frame.Width + pairStep - 1) / pairStep, plottedColumns = (frame.Width + stepX - 1) / stepX;
        toneMap.Configure(DensityRaster.SampleGain(sourceColumns * (long)frame.Height, plottedColumns * (long)((frame.Height + stepY - 1) / stepY)), WhiteTrace ? 100 : traceIntensity, TraceContrastPercent);
        bool colored = colorTrace && !inspectionMonochrome && !comparisonRender;
        if (SourceTrace)
            PrepareSourceTrace(frame, width, height, true, 1);
        bool white = WhiteTrace;
        (layoutPass.colored, layoutPass.white) = (colored, white);
        // The palette is needed for colored traces and backgrounds, except in reference mode,
        // which computes colors per pixel instead.
        if (!LayoutReference && (colored || colorBackground || comparisonRender))
            PrepareLayoutPalette(width, height, frame.ColorSpace, transform);
        System.Threading.Tasks.Parallel.For(0, height, ScopeParallel.Options, Render);
        ApplyWhiteTrace(pixels, width, height);
        traceWidth.SetPlotSize(width, height);
        if (!WhiteTrace)
            traceWidth.Expand(pixels, width, height, true);
        (activeBand < 0 ? persistence : bandPersistence[activeBand]).Apply(pixels, width, height, frame, PersistenceEpoch, null, persistence.Percent);
        CompositeComparison(width, height);
        if (!comparisonRender || comparisonDecorations)
            DrawLayoutGuides(width, height, frame, transform);
        // Pixels are stored blue, green, red, alpha. The weights 19, 183 and 54 add up to 256 and
        // match the Rec. 709 luma coefficients, and the +128 rounds the result.
        if (inspectionMonochrome)
            for (int at = 0; at < width * height * 4; at += 4)
            {
                byte luma = (byte)((pixels[at] * 19 + pixels[at + 1] * 183 + pixels[at + 2] * 54 + 128) / 256);
                pixels[at] = pixels[at + 1] = pixels[at + 2] = luma;
            }
        return scopeFrame;
        }
        catch
        {
            scopeFrame.Dispose();
            throw;
        }
    }
    /// <summary>
    /// AVX2 is required, frames narrower than 64 pixels are rejected, and Gbrp16 frames always use
    /// the scalar path.
    /// </summary>
    private static bool LayoutNativeSimdSupported(VideoFrame frame) => System.Runtime.Intrinsics.X86.Avx2.IsSupported && frame.Width >= 64 && frame.PixelFormat != VideoPixelFormat.Gbrp16;

    private void PrepareLayoutPalette(int width, int height, VideoColorSpace space, VectorscopeLayoutTransform transform)
    {
        // The palette is rebuilt only when the size, transform, color space or chroma mode
        // changes.
        var key = (width, height, transform, space, hueSaturation, opponentChroma);
        if (layoutPaletteKey == key && layoutPalette.Length == width * height)
            return;
        layoutPalette = new uint[width * height];
        System.Threading.Tasks.Parallel.For(0, height, ScopeParallel.Options, y =>
        {
            for (int x = 0; x < width; x++)
            {
                // Palette coordinates are normalized to 0–1 across the plot before unprojection.
                double px = x / (double)width, py = y / (double)height;
                var (u, v) = transform.Unproject(px, py);
                var (blue, green, red) = LayoutColor(u, v, space);
                // Each entry packs blue in bits 0–7, green in 8–15 and red in 16–23, and bit 24
                // marks pixels that lie inside the layout; DrawLayoutGuides skips any entry
                // without that bit.
                layoutPalette[y * width + x] = (uint)(blue | green << 8 | red << 16 | (transform.Contains(px, py) ? 0x0100_0000 : 0));
            }
        });
        layoutPaletteKey = key;
    }
    /// <summary>
    /// Layout chroma of ±0.5 is scaled to the same extent as one full radius in TraceColorAt: u·896
    /// = ±448 code values, and u·2 = ±1 in opponent and HSV modes.
    /// </summary>
    private (byte Blue, byte Green, byte Red) LayoutColor(double u, double v, VideoColorSpace space) =>
        opponentChroma ? VectorscopeOpponent.Color(u * 2, v * 2)
        : hueSaturation ? VectorscopeHsv.Color(u * 2, v * 2)
        : VectorscopeTraceColor.FromChroma(Math.Clamp(512 + (int)Math.Round(u * 896), 0, 1023), Math.Clamp(512 + (int)Math.Round(v * 896), 0, 1023), 1023, space);
    /// <summary>
    /// Spreads one sample bilinearly over the four neighboring cells using 16.16 fixed point. For
    /// example, x = 2.25 and y = 3.5 add 24576 to cells (2,3) and (2,4) and 8192 to cells (3,3) and
    /// (3,4), which sums to 65536.
    /// </summary>
    private static void AddLayoutDensity(long[] plane, int width, int height, double x, double y)
    {
        const long Unit = 1 << 16;
        // Non-finite points and points off the plot are dropped. Points between −1 and 0 still
        // pass this test and deposit only their in-range share.
        if (!double.IsFinite(x) || !double.IsFinite(y) || x < -1 || y < -1 || x >= width || y >= height)
            return;
        int left = (int)Math.Floor(x), top = (int)Math.Floor(y);
        double rightWeight = x - left, bottomWeight = y - top;
        for (int row = 0; row <= 1; row++)
            for (int column = 0; column <= 1; column++)
                if ((uint)(left + column) < width && (uint)(top + row) < height)
                    plane[(top + row) * width + left + column] += (long)Math.Round((column == 0 ? 1 - rightWeight : rightWeight) * (row == 0 ? 1 - bottomWeight : bottomWeight) * Unit);
    }
    private void DrawLayoutGuides(int width, int height, VideoFrame frame, VectorscopeLayoutTransform transform)
    {
        var space = frame.ColorSpace;
        // Tints pixels inside the layout with the palette color, scaled by the headroom left above
        // the brightest channel. Full blue over black adds 30, while over brightness 200 it adds
        // only 6. The added amount never exceeds 255 − brightness, so channels cannot wrap.
        if (colorBackground || comparisonRender)
        {
            for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                byte blue, green, red;
                if (LayoutReference)
                {
                    if (!transform.Contains(x / (double)width, y / (double)height))
                        continue;
                    var (u, v) = transform.Unproject(x / (double)width, y / (double)height);
                    (blue, green, red) = LayoutColor(u, v, space);
                }
                else
                {
                    uint color = layoutPalette[y * width + x];
                    if ((color & 0x0100_0000) == 0)
                        continue;
                    blue = (byte)color;
                    green = (byte)(color >> 8);
                    red = (byte)(color >> 16);
                }
                int at = y * width * 4 + x * 4, brightness = Math.Max(pixels[at], Math.Max(pixels[at + 1], pixels[at + 2]));
                pixels[at] += (byte)(blue * 30 / 255 * (255 - brightness) / 255);
                pixels[at + 1] += (byte)(green * 30 / 255 * (255 - brightness) / 255);
                pixels[at + 2] += (byte)(red * 30 / 255 * (255 - brightness) / 255);
            }
        }
        // In gain mode the guides stay at magnification 1 while the trace keeps the zoomed
        // transform.
        var guides = transform with { Magnification = signalGain ? 1.0 : transform.Magnification };
        if (reticuleEnabled)
        {
            byte reticule = 180;
            // Four rings at 25% steps. Stepping from 0 to 360 inclusive closes each ring, and each
            // ring's label sits at the hue that rotation maps back to zero.
            for (int ring = 1; ring <= 4; ring++)
            {
                double magnitude = ring / 4.0;
                for (int at = 0; at <= 360; at++)
                {
                    var (u, v) = guides.VectorAtHue(at, magnitude);
                    var (xReticule, yReticule) = guides.Project(u, v);
                    gridIntensity.Blend(pixels, width, height, (int)(xReticule * width), (int)(yReticule * height), 48, 58, 48, reticule, false);
                }
                var (labelU, labelV) = guides.VectorAtHue(-hueRotation, magnitude);
                var (labelReticuleX, labelReticuleY) = guides.Project(labelU, labelV);
                gridIntensity.Text(pixels, width, height, (int)(labelReticuleX * width) + 3, (int)(labelReticuleY * height) + 2, ring * 25 + "%", 1, false);
            }
            for (int hue = 0; hue < 360; hue += 60)
            {
                var (u, v) = guides.VectorAtHue(hue, 1);
                var (x, y) = guides.Project(u, v);
                // Labels are clamped to stay inside the plot. Chroma-hue modes show color letters
                // and other modes show degrees.
                gridIntensity.Text(pixels, width, height, Math.Clamp((int)(x * width) - 5, 0, Math.Max(0, width - 20)), Math.Clamp((int)(y * height) - 12, 0, Math.Max(0, height - 10)), hueSaturation || opponentChroma || guides.ChromaHue ? new[] { "R", "Y", "G", "C", "B", "M" }[hue / 60] : hue.ToString(CultureInfo.InvariantCulture), 1, false);
            }
            var (neutralReticuleX, neutralReticuleY) = guides.Project(0, 0);
            gridIntensity.Text(pixels, width, height, (int)(neutralReticuleX * width) + 3, (int)(neutralReticuleY * height) + 3, "N", 1, false);
            string scaleLabel = (expandCenter || temporaryCenterExpansion ? "LOG · " : "") + (hueSaturation ? "HSV SATURATION" : "CHROMA MAGNITUDE");
            var (labelWidth, _) = ScopeText.Measure(scaleLabel, 1);
            // In Sector the label moves to the right, away from the corner where the neutral point
            // sits.
            int scaleLabelX = vectorLayout == VectorscopeLayout.Sector ? Math.Max(4, width - labelWidth - 4) : 4;
            Raster.Text(pixels, width, height, scaleLabelX, 4, scaleLabel, 1, false);
        }
        DrawInspectorTarget(width, height, transform);
        if (!hueSaturation)
        {
            if (primaryTargets) DrawLayoutTargets(width, height, space, guides, 0.75);
            if (fullBarsTargets) DrawLayoutTargets(width, height, space, guides, 1.0);
            if (skinToneTargets && VectorscopeReference.SupportsSkinGuide(frame))
                DrawLayoutSkinTargets(width, height, space, guides);
            // White balance guides use the unmodified transform, so they follow the magnification
            // even in gain mode.
            if (whiteBalanceGuides && VectorscopeWhiteBalance.Supports(frame))
                DrawLayoutWhiteBalanceGuides(width, height, space, transform);
        }
    }
    private void DrawLayoutTargets(int width, int height, VideoColorSpace space, VectorscopeLayoutTransform guides, double level)
    {
        var (kr, kb, rCr, bCb) = VectorscopeReference.Matrix(space);
        // The marker half-size grows with the plot and is at least 3. For example, 1920×1080 gives
        // 6. The text scale steps up once the height reaches each multiple of 640.
        int marker = Math.Max(3, Math.Min(width, height) / 160), scale = Math.Max(1, height / 640);
        for (int hue = 0; hue < 360; hue += 60)
        {
            HsvHue.UnitRgb(hue, out double red, out double green, out double blue);
            red *= level; green *= level; blue *= level;
            // Targets are the six 60° primaries and secondaries at the given level. Their chroma
            // is (B−Y)/bCb and (R−Y)/rCr under the space's luma coefficients.
            double luma = kr * red + (1 - kr - kb) * green + kb * blue;
            double u, v;
            if (opponentChroma)
            {
                (u, v) = VectorscopeOpponent.Project(red, green, blue);
            }
            else
            {
                u = (blue - luma) / bCb;
                v = (red - luma) / rCr;
            }
            var (reticuleX, reticuleY) = guides.Project(u, v);
            int x = (int)Math.Round(reticuleX * width), y = (int)Math.Round(reticuleY * height);
            // Markers lying completely outside the plot are skipped. Markers that are partly
            // visible are still drawn.
            if (x + marker < 0 || x - marker >= width || y + marker < 0 || y - marker >= height) continue;
            var (b, g, r) = hue switch { 0 => (55, 75, 225), 60 => (55, 210, 210), 120 => (55, 220, 75), 180 => (210, 210, 65), 240 => (225, 95, 65), _ => (205, 65, 210) };
            gridIntensity.Line(pixels, width, height, x - marker, y - marker, x + marker, y - marker, (byte)b, (byte)g, (byte)r, 210, false);
            gridIntensity.Line(pixels, width, height, x + marker, y - marker, x + marker, y + marker, (byte)b, (byte)g, (byte)r, 210, false);
            gridIntensity.Line(pixels, width, height, x + marker, y + marker, x - marker, y + marker, (byte)b, (byte)g, (byte)r, 210, false);
            gridIntensity.Line(pixels, width, height, x - marker, y + marker, x - marker, y - marker, (byte)b, (byte)g, (byte)r, 210, false);
            gridIntensity.Text(pixels, width, height, x + marker + 2, y - Raster.TextHeight(scale) / 2, (new[] { "R", "Y", "G", "C", "B", "M" })[hue / 60], scale, false);
        }
    }
    private void DrawLayoutSkinTargets(int width, int height, VideoColorSpace space, VectorscopeLayoutTransform guides)
    {
        // Uses the same two axes as DrawSkinToneRange. The polyline runs in 128 steps out to
        // magnitude 0.5, which is the layout's full-radius chroma.
        foreach (double axis in new[] { 125.27665497440547, 128.7546759832986 })
        {
            double angle = GuideAngle(axis, space) * Math.PI / 180;
            (double X, double Y) previous = default;
            for (int step = 1; step <= 128; step++)
            {
                double magnitude = step / 256.0;
                var (u, v) = guides.Project(Math.Cos(angle) * magnitude, Math.Sin(angle) * magnitude);
                // The first step only seeds the previous point. Each later step draws one segment
                // in normalized plot coordinates.
                if (step > 1)
                    gridIntensity.Line(pixels, width, height, (int)(previous.X * width), (int)(previous.Y * height), (int)(u * width), (int)(v * height), 43, 54, 63, 180, false);
                previous = (u, v);
            }
        }
    }
}

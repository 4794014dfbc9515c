/*
 * Turns video frames into waveform scope densities and measures luma statistics from BGRA pixels.
 * Each Fill method either takes a batched native-resolution path or falls back to a per-column
 * Parallel.For. The batched path is chosen only when the format, sample mask and comparison state
 * allow it. Tables that map code values and source columns to plot rows and columns are cached in
 * fields. Each cache is keyed by height, magnification, render pan or widths, and is rebuilt only
 * when its key changes. ReferencePlanes describes each lane's coordinate system so points can be
 * converted between plot and reference values.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using BroadcastMonitor.Core;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace BroadcastMonitor.Scopes;

internal sealed partial class WaveformView : RealtimeScopeView, IScopeControls, IChannelInspection
{
    // Cached hue background rows, keyed by height, magnification and pan
    private (byte b, byte g, byte r)[] huePersistenceBackground = [];
    /// <summary>
    /// Null until the first build; compared with (height, InspectionMagnification,
    /// renderVerticalPan) so the rows are recomputed only when one of them changes.
    /// </summary>
    private (int height, double magnification, double pan)? huePersistenceKey;
    private const string HueWidthDescription = "Green: hue, width = saturation · White: luma · Neutral pixels: luma only · Hue wraps at 360°";
    /// <summary>
    /// Maps each of 32768 code values to a plot row under the current zoom and render pan; built
    /// together with hueWidthThicknesses and guarded by hueWidthKey.
    /// </summary>
    private int[] hueWidthCenters = [];
    private int[] hueWidthThicknesses = [];
    private (int height, double magnification, double pan)? hueWidthKey;
    /// <summary>
    /// Source-column maps for the luma and chroma halves of the batched hue-width path; both are
    /// rebuilt when any part of hueWidthColumnKey changes, and they share one array when the two
    /// widths are equal.
    /// </summary>
    private int[] hueWidthLumaColumns = [];
    private int[] hueWidthChromaColumns = [];
    private (int width, int lumaPlot, int chromaPlot) hueWidthColumnKey;
    /// <summary>
    /// Maps every source x to the plot column it falls in; rebuilt only when the frame width or
    /// luminancePlotWidth changes.
    /// </summary>
    private int[] luminanceColumns = [];
    private int luminancePlotWidth;
    private int[] packedRgbColumns = [];
    private int packedRgbPlotWidth;
    private uint[] packedRgbSampleColumns = [];
    private byte[] backgroundTrace = [];

    private readonly IWaveformMode[] modes;
    private readonly StackPanel options;
    private readonly ComboBox modeSelector;
    private readonly ComboBox layoutSelector;
    private readonly ToggleButton logScale;
    private readonly ComboBox backgroundSelector;
    private readonly ScopeGridIntensity gridIntensity;
    private WaveformBackground background = WaveformBackground.Black;
    private double sourceAspectRatio = 16.0 / 9.0;
    private readonly ComboBox outlineSelector;
    private int outlineRadius;
    private readonly CheckBox lumaBrightness;
    private readonly CheckBox gridToggle;
    private readonly CheckBox minimumToggle;
    private readonly CheckBox maximumToggle;
    private readonly CheckBox averageToggle;
    private bool showMinimum;
    private bool showMaximum;
    private bool showAverage;
    private readonly CheckBox resolutionToggle;
    private readonly CheckBox gpuTraceToggle;
    private readonly CheckBox halfFrameRateToggle;
    private bool gpuTrace;
    private readonly TraceWidth traceWidth;
    private readonly ScopeMagnification magnification;
    private readonly GraphVerticalPan graphPan;
    private double verticalPan;
    /// <summary>
    /// The hue caches key on this render value, not on verticalPan, so their rows follow whatever
    /// pan the render uses.
    /// </summary>
    private double renderVerticalPan;
    private readonly Slider intensitySlider;
    private readonly TextBlock intensityReadout;
    private readonly ChannelInspection channelInspection;
    /// <summary>
    /// Each Fill method calls PrepareScale(32768) before use so rows are looked up on the same
    /// 15-bit code scale.
    /// </summary>
    private readonly WaveformRowLookup rowLookup = new();
    private byte[] pixels = [];
    private int[][] density = [];
    private int[][] filteredDensity = [];
    private int[][] blurScratch = [];
    private IWaveformMode mode;
    private ParadeLayout layout;
    private WaveformRepresentation representation = WaveformRepresentation.Linear;
    private bool gridEnabled;
    private bool nativeResolution;
    private bool useLumaBrightness;
    private int traceIntensity;
    private readonly TracePersistence persistence;
    private int[][] highlightWaveformDensity = [];
    private CropRectangle waveformHighlightBounds;
    private bool comparisonRender;
    private bool comparisonDecorations;
    private ScopeFrame? comparisonOther;
    private ComparisonDisplay comparisonDisplay;
    private ComparisonCanvas comparisonCanvas;
    private readonly CheckBox referenceGuidesToggle;
    private readonly ComboBox rightRulerSelector;
    private readonly ComboBox referenceRangeSelector;
    private bool referenceGuides;
    private WaveformRuler rightRuler = WaveformRuler.Off;
    private WaveformRange referenceRange = WaveformRange.Full;
    private (ScopeTraceColor color, byte b, byte g, byte r)[] traceColors = [];

    protected override bool ReferenceGutter => true;

    protected override IReadOnlyList<ReferencePlane> ReferencePlanes
    {
        // Builds one reference plane per lane of the inspected mode, each with two converters
        // between plot points and reference values.
        get
        {
            var selected = InspectionMode;
            var planes = new List<ReferencePlane>();
            var lanes = selected.LaneCount;
            for (var referenceLane = 0; referenceLane < lanes; referenceLane++)
            {
                // The for-loop variable is a single variable shared by every lambda, so without
                // this per-iteration copy each converter would see the final value, lanes.
                var planeLane = referenceLane;
                // In tiled layout each lane has its own plot slot; in the other layouts every lane
                // maps into slot 0 of a single plot.
                var plotLanes = layout == ParadeLayout.Tiled ? lanes : 1;
                var index = layout == ParadeLayout.Tiled ? referenceLane : 0;
                // Hue modes, and the second lane of hue-width, are plotted in degrees from 0 to
                // 360 instead of 0 to 100 percent.
                var largerRange = selected is HueWaveformMode || selected is HueWidthWaveformMode && referenceLane == 1;
                var chroma = selected is ComponentWaveformMode { Channel: PlotChannel.Cb or PlotChannel.Cr };
                // Cb and Cr are centred on zero, so their planes run from -0.5 to 0.5.
                var zero = chroma ? -0.5 : 0;
                var maximum = chroma ? 0.5 : largerRange ? 360.0 : 100.0;
                // The log scale applies only at InspectionRange 0 with logarithmic representation,
                // and never to degree ranges or to hue-width.
                var logarithmic = InspectionRange == 0 && representation == WaveformRepresentation.Logarithmic && !largerRange && selected is not HueWidthWaveformMode;
                planes.Add(new(
                    $"waveform:{selected.Id}:{referenceLane}",
                    selected.DisplayName + (lanes > 1 ? $" · lane {referenceLane + 1}" : ""),
                    "% picture width", chroma ? "normalized" : largerRange ? "degrees" : "%",
                    0,
                    100,
                    zero,
                    maximum,
                    point => ReferencePlaneToGraph(point, index, plotLanes, chroma, maximum, logarithmic),
                    point => GraphToReferencePlane(point, planeLane, lanes, chroma, maximum, logarithmic)));
            }
            return planes;
        }
    }

    /// <summary>
    /// Returns statistics only from the batched path; the per-column fallback returns null.
    /// </summary>
    private ValueStatistics[] FillComponentDensity(
        VideoFrame frame,
        ComponentWaveformMode mode,
        int width,
        int height,
        int plotWidth,
        bool native)
    {
        var calculator = ComponentWaveformMode.Prepare(frame);
        var transform = calculator.Transform;
        var excursions = ChannelValueCalculator.IsExtrema(mode.Channel);
        // Samples can be read straight from the YUV data only for UYVY8 or V210 frames plotting a
        // native YUV channel.
        var directYuv = ChannelValueCalculator.IsNativeYuv(mode.Channel) && frame.PixelFormat is VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210;
        rowLookup.PrepareScale(32768);
        var sampleMask = HasSampleMask ? frame.SampleMask : null;
        // The batched path needs native resolution, no comparison render, at most one source pixel
        // per plot column, batchable RGB indicators, extended-level support for the channel and no
        // SampleMask. If a sample mask exists, it must match the selected RGB blocks.
        if (native && !comparisonRender && plotWidth <= frame.Width && CanBatchRgbIndicators(frame) && ComponentExtendedLevels.Supports(mode.Channel) && SampleMask is null
            && (!HasSampleMask || SelectedRgbBlocks.Matches(frame, sampleMask)))
            return FillBatchedComponentDensity(frame, mode, calculator, width, plotWidth, sampleMask);
        // Each plot column is filled independently, so columns can run in parallel.
        Parallel.For(0, plotWidth, ScopeParallel.Options,
            column => FillComponentColumn(frame, mode, calculator, transform, excursions, directYuv, width, height, plotWidth, native, column));
        return null;
    }

    private (byte b, byte g, byte r)[] HuePersistenceBackground(int height)
    {
        var key = (height, InspectionMagnification, renderVerticalPan);
        if (huePersistenceKey == key)
            return huePersistenceBackground;
        // Reallocates only when the height changes; otherwise every entry is overwritten in place.
        if (huePersistenceBackground.Length != height)
            huePersistenceBackground = new (byte b, byte g, byte r)[height];
        for (var y = 0; y < height; y++)
            huePersistenceBackground[y] = HueBackground(y, height);
        huePersistenceKey = key;
        return huePersistenceBackground;
    }

    private (byte b, byte g, byte r) HueBackground(int y, int height)
    {
        // Levels outside 0 to 1, which zoom and pan can push rows into, get no tint.
        var level = UnzoomLevel(y, height);
        if (level < 0 || level > 1)
            return (0, 0, 0);
        // Spreads the level over 1536 hue steps; for example, level 0.5 gives step 768, and level
        // 1 wraps back to step 0.
        ComponentReader.HueColor(height <= 1 ? 0 : (int)(level * 1536) % 1536, out var red, out var green, out var blue);
        // Pixel order is BGRA
        return ((byte)(blue * 30 / 255), (byte)(green * 30 / 255), (byte)(red * 30 / 255));
    }

    private void ApplyHueBackground(int width, int height, int startX = 0)
    {
        // Each task writes only its own row of 4-byte pixels, so rows run in parallel; columns
        // before startX are left untouched.
        Parallel.For(0, height, ScopeParallel.Options, y =>
        {
            // HueBackground returns the tint in BGRA order.
            var (blue, green, red) = HueBackground(y, height);
            for (var x = startX; x < width; x++)
            {
                var index = (y * width + x) * 4;
                // The tint is scaled by (255 - peak): a pixel whose brightest channel is 255 gets
                // none. The added amount never exceeds 255 - peak, so the byte sum cannot wrap.
                var peak = Math.Max(pixels[index], Math.Max(pixels[index + 1], pixels[index + 2]));
                pixels[index] += (byte)((blue * (255 - peak) + 127) / 255);
                pixels[index + 1] += (byte)((green * (255 - peak) + 127) / 255);
                pixels[index + 2] += (byte)((red * (255 - peak) + 127) / 255);
            }
        });
    }

    private void ApplyHueWidthBackground(int width, int height, int sampleGain, int intensity, bool tiled)
    {
        // Spread on each side of the trace. Trace width 3 gives 1, and a white trace always gives
        // 0.
        var amount = ((WhiteTrace ? 1.0 : traceWidth.Value) - 1) / 2;
        Parallel.For(0, height, ScopeParallel.Options,
            y => ApplyHueWidthBackgroundRow(y, width, height, sampleGain, intensity, tiled, amount));
    }

    private void FillHueWidthDensity(VideoFrame frame, int width, int height, bool native, bool tiled)
    {
        var zoom = magnification.Value;
        var zoomed = zoom != 1;
        // Rows per full code range once zoomed; for example, height 400 at zoom 2 gives 800, and
        // the value never goes below 1.
        var period = zoomed ? Math.Max(1, (int)Math.Round(height * zoom)) : height;
        var key = (height, zoom, renderVerticalPan);
        if (hueWidthKey != key)
        {
            // Allocated once at first use and refilled in place on later key changes.
            if (hueWidthCenters.Length == 0)
            {
                hueWidthCenters = new int[32768];
                hueWidthThicknesses = new int[16];
            }
            for (var code = 0; code < hueWidthCenters.Length; code++)
                hueWidthCenters[code] = ZoomedPlotRow(code, 32768, height, false, zoom, renderVerticalPan);
            for (var thickness = 1; thickness < hueWidthThicknesses.Length; thickness++)
                hueWidthThicknesses[thickness] = Math.Max(1, (int)Math.Round(thickness * zoom));
            hueWidthKey = key;
        }
        var extended = ExtendedRgbReader.Supports(frame.PixelFormat);
        if (extended)
            rowLookup.PrepareScale(32768);
        // Tiled layout puts luma on the left half and chroma on the right; an odd width gives the
        // extra column to chroma, so 801 becomes 400 and 401.
        var lumaWidth = tiled ? width / 2 : width;
        var chromaWidth = tiled ? width - lumaWidth : width;
        // The batched path excludes Gbrp16 and needs SIMD luminance support, native resolution, no
        // comparison render, at most one source pixel per chroma column and no SampleMask.
        if (extended && frame.PixelFormat != VideoPixelFormat.Gbrp16 && LuminanceTransform.IsSimdSupported && native && !comparisonRender && SampleMask is null && chromaWidth <= frame.Width
            && (!HasSampleMask || SelectedRgbBlocks.Matches(frame, frame.SampleMask)))
        {
            var sampleMask = HasSampleMask ? frame.SampleMask : null;
            // A mask that includes no pixels leaves the density untouched.
            if (sampleMask?.IncludedPixels == 0)
                return;
            if (hueWidthColumnKey != (frame.Width, lumaWidth, chromaWidth))
            {
                hueWidthLumaColumns = HueWidthColumns(frame, lumaWidth);
                hueWidthChromaColumns = lumaWidth == chromaWidth ? hueWidthLumaColumns : HueWidthColumns(frame, chromaWidth);
                hueWidthColumnKey = (frame.Width, lumaWidth, chromaWidth);
            }
            // The first batch writes from x 0 across lumaWidth columns; a second batch starting at
            // lumaWidth runs only in tiled layout.
            FillHueWidthBatch(frame, width, height, zoomed, period, hueWidthLumaColumns, lumaWidth, 0, true, !tiled, sampleMask);
            if (tiled)
                FillHueWidthBatch(frame, width, height, zoomed, period, hueWidthChromaColumns, chromaWidth, lumaWidth, false, true, sampleMask);
            return;
        }
        // Fallback path: every plot column is filled independently.
        Parallel.For(0, width, ScopeParallel.Options,
            column => FillHueWidthColumn(frame, width, height, native, tiled, zoomed, period, column));
    }

    IEnumerable<ScopeControl> IScopeControls.GetControls() =>
    [
        ScopeControl.Choice<IWaveformMode>("mode", "Mode", modeSelector, option => option.Id, option => option.DisplayName, null, null),
        ScopeControl.Choice<LayoutOption>("layout", "Layout", layoutSelector, option => option.Value.ToString(), option => option.Name, null, null),
        ScopeControl.ToggleChoice("representation", "Representation", logScale, new ScopeControlChoice("Linear", "Linear"), new ScopeControlChoice("Logarithmic", "Log"), false),
        ScopeControl.IndexedChoice("background", "Background", backgroundSelector, ["black", "rgb", "rgb-dimmed", "luma", "luma-dimmed"]),
        ScopeControl.IndexedChoice("outline", "Outline", outlineSelector, ["off", "1-pixel", "2-pixels"]),
        ScopeControl.Toggle("y-brightness", "Use Y brightness", lumaBrightness, null),
        ScopeControl.Toggle("grid", "Grid", gridToggle, null),
        ScopeControl.Toggle("minimum-line", "Minimum line", minimumToggle, null),
        ScopeControl.Toggle("maximum-line", "Maximum line", maximumToggle, null),
        ScopeControl.Toggle("average-line", "Average line", averageToggle, null),
        ScopeControl.Toggle("full-resolution", "Full input resolution", resolutionToggle, null),
        ScopeControl.Toggle("gpu-trace", "CRT trace (GPU)", gpuTraceToggle, null),
        ScopeControl.Toggle("half-frame-rate", "Half frame rate", halfFrameRateToggle, null),
        ScopeControl.Number("intensity", "Trace intensity", intensitySlider, "%", null),
        traceContrast.AutomationControl(),
        traceWidth.AutomationControl(),
        traceWidth.AutoControl(),
        gridIntensity.AutomationControl(),
        persistence.AutomationControl(),
        magnification.AutomationControl(),
        ScopeControl.BoundedNumber("pan-y", "Vertical pan", () => verticalPan, SetVerticalPan, -0.5, 0.5, 0.025, null, false, () => CanPanVertical),
        ScopeControl.Action("reset-vertical-pan", "Reset vertical pan", ResetVerticalPan, null),
    ];

    protected override string FormatGraphHover(Point position, VideoFrame frame)
    {
        var selected = InspectionMode;
        // Vertical layout stacks lanes, so there the lane and its local Y are taken from the
        // vertical position instead.
        var (lane, laneX) = ScopeHoverCoordinates.Lane(position.X, selected.LaneCount, layout == ParadeLayout.Tiled);
        var logarithmic = InspectionRange == 0 && representation == WaveformRepresentation.Logarithmic
            && selected.Id is not ("hue" or "hue-color" or "hue-width");
        var y = position.Y;
        if (layout == ParadeLayout.Vertical)
            (lane, y) = ScopeHoverCoordinates.Lane(position.Y, selected.LaneCount, true);
        var level = ScopeHoverCoordinates.WaveformLevel(y, InspectionMagnification, InspectionPan, logarithmic);
        // Converts the lane fraction to a source column clamped to the frame; for example, 0.5 on
        // a 1920-wide frame gives 960.
        var sourceX = Math.Clamp((int)(laneX * frame.Width), 0, frame.Width - 1);
        return $"Cursor · {selected.DisplayName} · Lane:{lane + 1} X:{sourceX} · Level:{ScopeHoverCoordinates.Level(selected, level)}";
    }

    internal static ValueStatistics MeasureBgraLumaReference(VideoFrame frame) =>
        MeasureLevel(frame, IndicatorLevel.Luma, null, null, false);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Vector256<int> DivideBgraLuma(Vector256<int> numerator, bool shifts)
    {
        // Both paths give floor(numerator / 510). The shift path halves the value, then estimates
        // the quotient by 255 as (x + x>>8)>>8. The estimate can fall one short, and the remainder
        // step adds one when the remainder reaches 255. For example, half = 255 gives an estimate
        // of 0 and a remainder of 255, and so a result of 1.
        if (!shifts)
            return HsvSimd.Divide(numerator, Vector256.Create(510));
        // Divide by 510 as a halving followed by an exact divide by 255
        var half = Avx2.ShiftRightLogical(numerator, 1);
        var quotient = Avx2.ShiftRightLogical(half + Avx2.ShiftRightLogical(half, 8), 8);
        var remainder = half - (Avx2.ShiftLeftLogical(quotient, 8) - quotient);
        return quotient + Avx2.ShiftRightLogical(remainder + Vector256.Create(1), 8);
    }

    internal static ValueStatistics MeasureBgraLumaCandidate(VideoFrame frame, BgraLumaKernel kernel)
    {
        // Every non-reference kernel must match the scalar formula used for the row tail: (13933·R
        // + 46871·G + 4732·B + 255) / 510. The weights sum to 65536, so white gives 32768.
        if (kernel == BgraLumaKernel.Reference)
            return MeasureBgraLumaReference(frame);
        // Starts at the largest possible luma so that any pixel lowers it.
        var minimum = 32768;
        var maximum = 0;
        var sum = 0L;
        var vectorMinimum = Vector256.Create(minimum);
        var vectorMaximum = Vector256<int>.Zero;
        Vector256<int> red = default, green = default, blue = default;
        for (var y = 0; y < frame.Height; y++)
        {
            var row = frame.Pixels.Slice(y * frame.RowBytes, frame.RowBytes);
            var x = 0;
            // The Scalar kernel, or missing AVX2, skips the vector loop; the scalar loop below
            // then handles every pixel, and also the last width % 8 pixels of each row.
            if (kernel != BgraLumaKernel.Scalar && Avx2.IsSupported)
            {
                // Kept per row and flushed into the long sum after each row, so an int lane only
                // ever holds one row's share of values up to 32768.
                var vectorSum = Vector256<int>.Zero;
                for (; x <= frame.Width - 8; x += 8)
                {
                    Vector256<int> numerator;
                    if (kernel == BgraLumaKernel.SimdMadd)
                    {
                        // Loads 32 bytes, which is 8 BGRA pixels.
                        var bytes = Vector256.LoadUnsafe(ref MemoryMarshal.GetReference(row), (nuint)(x * 4));
                        // The green weight does not fit a signed 16-bit lane: 46871 = 65536 - 18665
                        var halfWeights = Vector128.Create((short)4732, (short)-18665, (short)13933, (short)0, (short)4732, (short)-18665, (short)13933, (short)0);
                        var weights = Vector256.Create(halfWeights, halfWeights);
                        // Zero-extended bytes multiplied pairwise give two ints per pixel: B·4732
                        // − G·18665 and R·13933 + A·0. Horizontal add works within 128-bit halves,
                        // so the permute restores pixel order. Masking G out and shifting it left
                        // by 8 adds G·65536, which restores the full 46871 green weight.
                        var low = Avx2.MultiplyAddAdjacent(Avx2.ConvertToVector256Int16(bytes.GetLower()), weights);
                        var high = Avx2.MultiplyAddAdjacent(Avx2.ConvertToVector256Int16(bytes.GetUpper()), weights);
                        numerator = Avx2.PermuteVar8x32(Avx2.HorizontalAdd(low, high), Vector256.Create(0, 1, 4, 5, 2, 3, 6, 7))
                            + ((bytes.AsUInt32() & Vector256.Create(0xFF00u)) << 8).AsInt32()
                            + Vector256.Create(255);
                    }
                    else
                    {
                        if (kernel == BgraLumaKernel.SimdDirect)
                        {
                            var packed = Vector256.LoadUnsafe(ref MemoryMarshal.GetReference(row), (nuint)(x * 4)).AsUInt32();
                            var byteMask = Vector256.Create(255u);
                            // BGRA in little-endian order puts R at bits 16 to 23, G at bits 8 to
                            // 15 and B at bits 0 to 7.
                            red = (packed >> 16 & byteMask).AsInt32();
                            green = (packed >> 8 & byteMask).AsInt32();
                            blue = (packed & byteMask).AsInt32();
                        }
                        else
                            PackedRgbSimd.Read(row, x, VideoPixelFormat.Bgra8, out red, out green, out blue);
                        numerator = red * Vector256.Create(13933) + green * Vector256.Create(46871) + blue * Vector256.Create(4732) + Vector256.Create(255);
                    }
                    // Every vector kernel except SimdDivide uses the shift-based divide.
                    var luma = DivideBgraLuma(numerator, kernel != BgraLumaKernel.SimdDivide);
                    vectorMinimum = Avx2.Min(vectorMinimum, luma);
                    vectorMaximum = Avx2.Max(vectorMaximum, luma);
                    vectorSum += luma;
                }
                sum += Vector256.Sum(vectorSum);
            }
            for (; x < frame.Width; x++)
            {
                var offset = x * 4;
                // Byte order is B, G, R, A, so offset + 2 is red.
                var luma = (13933 * row[offset + 2] + 46871 * row[offset + 1] + 4732 * row[offset] + 255) / 510;
                minimum = Math.Min(minimum, luma);
                maximum = Math.Max(maximum, luma);
                sum += luma;
            }
        }
        // Unused vector lanes keep their start values, 32768 and 0, so folding them in cannot
        // change the result.
        for (var lane = 0; lane < 8; lane++)
        {
            minimum = Math.Min(minimum, vectorMinimum.GetElement(lane));
            maximum = Math.Max(maximum, vectorMaximum.GetElement(lane));
        }
        var count = (long)frame.Width * frame.Height;
        // An empty frame returns default statistics instead of dividing by zero.
        if (count != 0)
            return new ValueStatistics(minimum / 32768.0, maximum / 32768.0, sum / 32768.0 / count, count);
        return default;
    }

    private ValueStatistics[] FillBatchedComponentDensity(VideoFrame frame, IWaveformMode mode, ChannelValueCalculator calculator, int width, int plotWidth, VideoSampleMask? mask)
    {
        // Empty masks still return one default statistic when indicators are needed, so callers
        // get a result of the expected shape.
        var indicators = NeedsValueIndicators(frame);
        if (mask?.IncludedPixels == 0)
            return indicators ? new ValueStatistics[1] : null;
        // Plot columns are split into 16-column partitions; for example, plotWidth 1000 gives 63.
        var partitions = (plotWidth + 16 - 1) / 16;
        var partial = indicators ? new RgbCodeSum[partitions] : null;
        var columns = PackedRgbColumns(frame.Width, plotWidth);
        var rows = rowLookup.NominalRgbRows;
        var trace = density[0];
        var highlight = waveformHighlightBounds;
        var highlighted = highlight is null ? null : highlightWaveformDensity[0];
        var channel = mode is ComponentWaveformMode selected ? selected.Channel : PlotChannel.Luma;
        // The linear-light table is built only for channels that need it.
        var linear = ChannelValueCalculator.NeedsLinear(channel) ? ScopeCalculations.LinearCodeTable(frame.TransferFunction, 32768) : null;
        if (!indicators)
        {
            // With the byte type argument no sums are collected, so only the density is filled.
            Parallel.For(0, partitions, ScopeParallel.Options,
                partition => FillMeasurementCore<byte>(trace, columns, rows, linear, highlighted, highlight, frame, mask, mode, calculator, width, plotWidth, channel, partial, partition));
            return null;
        }
        Parallel.For(0, partitions, ScopeParallel.Options,
            partition => FillMeasurementCore<RgbCodeSum>(trace, columns, rows, linear, highlighted, highlight, frame, mask, mode, calculator, width, plotWidth, channel, partial, partition));
        // Partial sums are merged on one thread after every partition finishes. Finish divides by
        // the included pixel count; checked arithmetic throws if that count exceeds int.
        var merged = new RgbCodeSum();
        foreach (var item in partial)
            merged.Merge(item);
        return [merged.Finish(checked((int)(mask?.IncludedPixels ?? checked((long)frame.Width * frame.Height))))];
    }

    private ValueStatistics[] FillLuminanceDensity(
        VideoFrame frame,
        IWaveformMode selectedMode,
        int width,
        int height,
        int plotWidth,
        bool native)
    {
        var transform = LuminanceTransform.For(frame, false);
        rowLookup.PrepareScale(32768);
        var color = selectedMode is ColorizedLuminanceWaveformMode;
        var brightness = selectedMode is ColorizedLuminanceWaveformMode { ApplyLumaBrightness: true };
        var scale = 32768;
        // The native path is used only when each plot column covers at least one source pixel.
        if (native && plotWidth <= frame.Width)
        {
            var nativeFrameSamples = frame.Width * frame.Height;
            // Levels are recorded per pixel only when indicators are needed and the frame has at
            // most 8847360 samples. Larger frames are filled without recording, and the method
            // returns null for them.
            if (NeedsValueIndicators(frame) && nativeFrameSamples <= 8847360)
            {
                // The rented array may be longer than requested, so only the first
                // nativeFrameSamples entries are measured. The array is returned in finally even
                // if filling throws.
                var recorded = System.Buffers.ArrayPool<ushort>.Shared.Rent(nativeFrameSamples);
                try
                {
                    FillNativeLuminance(frame, transform, width, plotWidth, color, brightness, recorded);
                    return MeasureRecordedLevels(recorded.AsSpan(0, nativeFrameSamples), scale);
                }
                finally
                {
                    System.Buffers.ArrayPool<ushort>.Shared.Return(recorded);
                }
            }
            FillNativeLuminance(frame, transform, width, plotWidth, color, brightness, null);
            return null;
        }
            var format = frame.PixelFormat;
        var memory = frame.PixelMemory;
        var stride = frame.RowBytes;
        // Outside native mode rows are decimated; for example, height 2160 into 540 plot rows
        // gives stepY 4, starting at y 2.
        var stepY = native ? 1 : Math.Max(1, (frame.Height + height - 1) / height);
        Parallel.For(0, plotWidth, ScopeParallel.Options, column =>
        {
            // Each column covers source x from startX to end. Native mode reads every pixel,
            // otherwise only the middle one; for example, 1920 into 480 gives column 10 the range
            // 40 to 44 and reads x 42.
            var startX = column * frame.Width / plotWidth;
            // Math.Max keeps at least one pixel per column when the plot is wider than the frame.
            var end = Math.Max(startX + 1, (column + 1) * frame.Width / plotWidth);
            var step = native ? 1 : end - startX;
            var offset = native ? startX : startX + (end - startX) / 2;
            for (var y = stepY / 2; y < frame.Height; y += stepY)
            {
                var row = memory.Span.Slice(y * stride, stride);
                for (var x = offset; x < end; x += step)
                {
                    transform.ReadRgb(frame, row, x, format, out var r, out var g, out var b);
                    var plot = transform.PlotLuminance(r, g, b);
                    AccumulateLuminance(column, width, scale, color, brightness, plot, r, g, b,
                        InHighlight(waveformHighlightBounds, x, y));
                }
            }
        });
        return null;
    }

    private void FillNativeLuminance(
        VideoFrame frame,
        LuminanceTransform transform,
        int width,
        int plotWidth,
        bool color,
        bool brightness,
        ushort[]? recorded)
    {
        // Every source x receives a column because the last span ends exactly at frame.Width; for
        // example, 1920 into 480 gives each column 4 pixels.
        if (luminanceColumns.Length != frame.Width || luminancePlotWidth != plotWidth)
        {
            luminanceColumns = new int[frame.Width];
            luminancePlotWidth = plotWidth;
            for (var column = 0; column < plotWidth; column++)
                luminanceColumns.AsSpan(column * frame.Width / plotWidth, (column + 1) * frame.Width / plotWidth - column * frame.Width / plotWidth).Fill(column);
        }
        var format = frame.PixelFormat;
        // Shared float luminance is used only for uncoloured traces. The using statement disposes
        // it after Parallel.For has finished.
        using var shared = color ? null : SharedFloatLuminance.TryAcquire(frame);
        var cached = shared?.Value;
        // When cached values exist, raw pixel memory is not passed, so segments read from the
        // cache.
        var memory = cached is not null ? default(ReadOnlyMemory<byte>) : frame.PixelMemory;
        // Work is split into segments of 16 plot columns.
        Parallel.For(0, (plotWidth + 16 - 1) / 16, ScopeParallel.Options,
            segment => FillNativeLuminanceSegment(frame, transform, format, memory, cached, width, plotWidth, color, brightness, recorded, segment));
    }
}

/*
 * Builds the waveform's density buffers, measures per-frame channel statistics, paints an optional
 * video background under the trace, maps inspected source pixels to plot positions, and saves and
 * restores the view's settings. Statistics come from per-tile or per-row RgbCodeReduction partials
 * that are filled in parallel and then merged on one thread before Finish. The column map from
 * PackedRgbColumns is cached, and rebuilding it clears packedRgbSampleColumns, so
 * FillParadeBatches rebuilds its sampling bitmap after any change of geometry. All accumulation
 * writes into the shared density and highlightWaveformDensity arrays as flat row-major buffers, at
 * row times width plus column.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal sealed partial class WaveformView : RealtimeScopeView, IScopeControls, IChannelInspection
{
    /// <summary>
    /// Adds one sample at the plot row that rowLookup gives for this level and scale. The
    /// monochrome path only increments the count in density[0]. The color path rescales RGB so the
    /// largest channel becomes 255, which keeps the hue and drops the intensity. Brightness can
    /// then reapply the level.
    /// </summary>
    private void AccumulateLuminance(int column, int width, int scale, bool color, bool brightness,
        int level, int red, int green, int blue, bool selected)
    {
        int index = rowLookup.GetRow(level, scale) * width + column;
        if (!color)
        {
            density[0][index]++;
            if (selected)
                highlightWaveformDensity[0][index]++;
            return;
        }

        // When all three channels are zero, maximum stays 0 and the color stays white at
        // 255,255,255, so neither branch divides by zero.
        int maximum = Math.Max(red, Math.Max(green, blue)), red8 = 255, green8 = 255, blue8 = 255;
        if (maximum > 0)
        {
            if (scale <= 1023)
            {
                // For ten-bit scales, maximum and the channel each fit in ten bits, so
                // maximum*1024+channel is a single index into the precomputed table.
                int numerator = maximum << 10;
                red8 = NormalizedTenBit[numerator + red];
                green8 = NormalizedTenBit[numerator + green];
                blue8 = NormalizedTenBit[numerator + blue];
            }
            else
            {
                // Rounded integer ratio. For red=512, green=256, blue=0:
                // red8=(130560+256)/512=255, green8=(65280+256)/512=128, blue8=256/512=0.
                red8 = (red * 255 + maximum / 2) / maximum;
                green8 = (green * 255 + maximum / 2) / maximum;
                blue8 = (blue * 255 + maximum / 2) / maximum;
            }
        }
        if (brightness)
            ColorizedLumaWaveformMode.ApplyBrightness(ref red8, ref green8, ref blue8, level, scale);
        // Passes monochrome false and leaves trackHighlight at false, so selected samples may be
        // recolored but are never added to highlightWaveformDensity here.
        AccumulateWaveformColor(index, red8, green8, blue8, selected, false);
    }

    private static ValueStatistics MeasurePackedLuma(VideoFrame frame, VideoPixelFormat format)
    {
        // The SIMD candidate is used only when the feature flag is on and the hardware supports
        // it.
        if (!OptimizedPackedLuma || !LuminanceTransform.IsSimdSupported)
            return MeasurePackedLumaReference(frame, format);
        return MeasurePackedLumaCandidate(frame, true);
    }

    /// <summary>
    /// Sums indicator levels and tracks the minimum and maximum code. Each row first runs a vector
    /// loop over batches of 6 pixels (V210) or 8 pixels (other formats), keeping lane-wise minima
    /// and maxima in lower and upper. A scalar tail then handles the leftover pixels, or the whole
    /// row when simd is off. The lanes are folded once after all rows, and the result is mapped
    /// through the level table.
    /// </summary>
    internal static ValueStatistics MeasurePackedLumaCandidate(VideoFrame frame, bool simd)
    {
        bool tenBit = frame.PixelFormat == VideoPixelFormat.V210;
        int full = tenBit ? 1023 : 255;
        int batch = tenBit ? 6 : 8;
        double[] level = IndicatorLevels.For(full);
        double sum = 0;
        int minimum = full, maximum = 0;
        // lower starts at full scale and upper at zero, so lanes that receive no samples cannot
        // lower the minimum or raise the maximum.
        Vector256<int> limit = Vector256.Create(full), lower = limit, upper = Vector256<int>.Zero;
        for (int y = 0; y < frame.Height; y++)
        {
            ReadOnlySpan<byte> row = frame.Pixels.Slice(y * frame.RowBytes, frame.RowBytes);
            int x = 0;
            if (simd && LuminanceTransform.IsSimdSupported)
                for (; x <= frame.Width - batch; x += batch)
                {
                    NativeYuvSimd.Read(row, x, frame.PixelFormat,
                        out var sample, out _, out _);
                    lower = Vector256.Min(lower, sample);
                    upper = Vector256.Max(upper, sample);
                    // Each sampled code indexes level directly, so codes must lie within 0..full.
                    for (int i = 0; i < batch; i++) sum += level[sample[i]];
                }
            for (; x < frame.Width; x++)
            {
                PackedYuvReader.Read(frame, x, y, out int y8, out _, out _, out _);
                sum += level[y8];
                minimum = Math.Min(minimum, y8);
                maximum = Math.Max(maximum, y8);
            }
        }
        // Only the first batch lanes are folded. For V210 this leaves out lanes 6 and 7 of the
        // eight-lane vector.
        for (int i = 0; i < batch; i++)
        {
            minimum = Math.Min(minimum, lower[i]);
            maximum = Math.Max(maximum, upper[i]);
        }
        long pixels = (long)frame.Width * frame.Height;
        // An empty frame returns default statistics, which also skips the level[full]/level[0]
        // pair that would otherwise be left over. A 1920x1080 frame gives pixels=2,073,600.
        return pixels == 0 ? default : new(level[minimum], level[maximum], sum / pixels, pixels);
    }

    /// <summary>
    /// Maps each source column to the plot column that covers it. The ranges
    /// floor(p*src/plot)..floor((p+1)*src/plot) split 0..sourceWidth without gaps. For 1920 source
    /// columns and 640 plot columns, plot p owns source columns 3p..3p+2. When there are more plot
    /// columns than source columns, some ranges are empty and those plot columns receive nothing.
    /// </summary>
    private int[] PackedRgbColumns(int sourceWidth, int plotWidth)
    {
        if (packedRgbColumns.Length != sourceWidth || packedRgbPlotWidth != plotWidth)
        {
            packedRgbColumns = new int[sourceWidth];
            // Clearing the bitmap forces FillParadeBatches to rebuild it for the new geometry.
            packedRgbSampleColumns = [];
            packedRgbPlotWidth = plotWidth;
            for (int plot = 0; plot < plotWidth; plot++)
                packedRgbColumns.AsSpan(
                    plot * sourceWidth / plotWidth,
                    (plot + 1) * sourceWidth / plotWidth - plot * sourceWidth / plotWidth).Fill(plot);
        }
        return packedRgbColumns;
    }

    /// <summary>
    /// Gathers the per-frame inputs into one ModeTileBinner and runs one parallel task per tile of
    /// 16 plot columns. For example, plotWidth 1000 gives (1000+15)/16 = 63 tiles.
    /// </summary>
    private void FillPackedRgbBatches(VideoFrame frame, IWaveformMode mode,
        ParadeLayout layout, int width, int plotWidth, ushort[] hsvLevels,
        RgbIndicatorCapture? rgbCapture)
    {
        LuminanceTransform transform = LuminanceTransform.For(frame, false);
        int kind = ScopeSampleVectors.Kind(mode);
        int batch = frame.PixelFormat == VideoPixelFormat.V210 ? 6 : 8;
        bool brightness = mode is ColorizedLumaWaveformMode { ApplyLumaBrightness: true };
        // Extended color reading is used only for kinds 3, 4 and 5, and only when the pixel format
        // supports it.
        bool extendedColor = (kind is 3 or 4 or 5) && ExtendedRgbReader.Supports(frame.PixelFormat);
        int[] columns = PackedRgbColumns(frame.Width, plotWidth);
        var binner = new ModeTileBinner { plotWidth = plotWidth, frame = frame, batch = batch, mode = mode,
            hsvLevels = hsvLevels, rgbCapture = rgbCapture, columns = columns, view = this, transform = transform,
            kind = kind, brightness = brightness, width = width, extendedColor = extendedColor, layout = layout };
        Parallel.For(0, (plotWidth + 15) / 16, ScopeParallel.Options, binner.BinTile);
    }

    private ValueStatistics[]? FillPlanarRgbDensity(VideoFrame frame, IWaveformMode mode, ParadeLayout layout,
        int width, int plotWidth, RgbIndicatorCapture? capture)
    {
        // The kind codes are chosen here from the mode type: RGB parade 2, YCrCb parade 1,
        // luminance 6, hue 4, saturation 5, and 0 otherwise.
        int kind = mode is RgbParadeWaveformMode ? 2
            : mode is YCrCbParadeWaveformMode ? 1
            : mode is LuminanceWaveformMode ? 6
            : mode is HueWaveformMode ? 4
            : mode is SaturationWaveformMode ? 5 : 0;
        // RGB parade bins on the unsigned 16-bit row table with a scale of 65535. Every other kind
        // uses the nominal table with 32768.
        int scale = kind is 2 ? 65535 : 32_768;
        int[] rows = kind is 2 ? rowLookup.Unsigned16Rows : rowLookup.NominalRgbRows;
        int[] columns = PackedRgbColumns(frame.Width, plotWidth);
        // Checked arithmetic, so a plane larger than int range throws instead of wrapping.
        int plane = checked(frame.RowBytes * frame.Height);
        LuminanceTransform? transform = kind is 6 ? LuminanceTransform.For(frame, false) : null;
        const int blockSize = 16;
        int groups = (plotWidth + blockSize - 1) / blockSize;
        // Statistics are skipped for RGB parade, when no indicator needs them, and when the pixel
        // count exceeds int range, because total below is an int.
        bool measure = kind is not 2 && NeedsValueIndicators(frame) &&
            (long)frame.Width * frame.Height <= int.MaxValue;
        // One reduction slot per tile, so the parallel tiles never share a slot. The slots are
        // merged serially afterwards.
        RgbCodeReduction[]? reductions = measure ? new RgbCodeReduction[groups] : null;
        var binner = new PlanarTileBinner { frame = frame, plotWidth = plotWidth, plane = plane, capture = capture,
            measure = measure, reductions = reductions, kind = kind, transform = transform, columns = columns,
            rows = rows, width = width, view = this, layout = layout, mode = mode, scale = scale };
        Parallel.For(0, groups, ScopeParallel.Options, binner.BinTile);
        if (!measure) return null;
        RgbCodeReduction codes = default;
        foreach (RgbCodeReduction result in reductions!)
        {
            codes.Red.Merge(result.Red);
            codes.Green.Merge(result.Green);
            codes.Blue.Merge(result.Blue);
        }
        int total = frame.Width * frame.Height;
        // Kind 1 (YCrCb parade) reports three channels. Every other measured kind reports only the
        // first reduction.
        if (kind is not 1)
            return [codes.Red.Finish(total)];
        return [codes.Red.Finish(total), codes.Green.Finish(total), codes.Blue.Finish(total)];
    }

    /// <summary>
    /// Batching requires AVX2, an interleaved format that ExtendedRgbReader supports, a width of
    /// 8..32768 and at least one row.
    /// </summary>
    private static bool CanBatchRgbIndicators(VideoFrame frame)
    {
        if (!Avx2.IsSupported || !ExtendedRgbReader.SupportsInterleaved(
            frame.PixelFormat)) return false;
        int width = frame.Width;
        return width >= 8 && width <= 32768 && frame.Height > 0;
    }

    /// <summary>
    /// Returns red, green and blue statistics over the masked pixels, or over the whole frame when
    /// there is no mask. The checked cast throws if the count exceeds int range.
    /// </summary>
    private static ValueStatistics[] MeasureRgbBatches(VideoFrame frame, VideoSampleMask? mask)
    {
        int total = checked((int)(mask?.IncludedPixels ?? (long)frame.Width * frame.Height));
        if (total == 0)
            return [default, default, default];
        // Frames of at least 921,600 pixels (1280x720 exactly) are split across up to MaxDegree
        // workers, but never more workers than rows. Smaller frames run on one thread.
        int workers = (long)frame.Width * frame.Height >= 921_600
            ? Math.Min(frame.Height, ScopeParallel.MaxDegree) : 1;
        bool isFloat = frame.PixelFormat == VideoPixelFormat.BgraFloat;
        ReadOnlyMemory<byte> pixels = frame.PixelMemory;
        // Reduces a band of rows. Unmasked rows read 16 pixels at a time while TryReadSixteenInts
        // succeeds. A failed or partial read hands the rest of the row, starting at that x, to the
        // scalar path.
        RgbCodeReduction Rows(int first, int last)
        {
            RgbCodeReduction result = default;
            for (int y = first; y < last; y++)
            {
                ReadOnlySpan<byte> row = pixels.Span.Slice(y * frame.RowBytes, frame.RowBytes);
                if (mask is null)
                {
                    int x = 0;
                    for (; x + 16 <= frame.Width &&
                        ExtendedRgbReader.TryReadSixteenInts(row, x,
                            frame.PixelFormat, out var red, out var green, out var blue); x += 16)
                    {
                        result.Red.AddVector(red);
                        result.Green.AddVector(green);
                        result.Blue.AddVector(blue);
                    }
                    for (; x < frame.Width; x++) AddScalar(row, x, frame.PixelFormat, ref result);
                    continue;
                }
                // Masked rows are read one pixel at a time so each pixel can be tested against the
                // mask.
                for (int x = 0; x < frame.Width; x++)
                {
                    if (!mask.Includes(x, y)) continue;
                    ExtendedRgbReader.ReadLevels(row, x, frame.PixelFormat, out int red,
                        out int green, out int blue);
                    result.Red.Add(red);
                    result.Green.Add(green);
                    result.Blue.Add(blue);
                }
            }
            return result;
        }
        RgbCodeReduction result;
        if (workers == 1)
            result = Rows(0, frame.Height);
        else
        {
            RgbCodeReduction[] partial = new RgbCodeReduction[workers];
            Parallel.For(0, workers, ScopeParallel.Options, worker =>
            {
                // Integer band split. With 1080 rows and 8 workers, each band has 135 rows and the
                // bands together cover every row exactly once.
                int first = frame.Height * worker / workers;
                int last = frame.Height * (worker + 1) / workers;
                partial[worker] = Rows(first, last);
            });
            result = default;
            foreach (RgbCodeReduction row in partial)
            {
                result.Red.Merge(row.Red);
                result.Green.Merge(row.Green);
                result.Blue.Merge(row.Blue);
            }
        }
        // Finish divides by the included-pixel total, not by the number of rows read.
        return [result.Red.Finish(total), result.Green.Finish(total), result.Blue.Finish(total)];
    }

    /// <summary>
    /// Reads one pixel's channel levels and adds each to its channel's reduction.
    /// </summary>
    private static void AddScalar(ReadOnlySpan<byte> row, int x,
        VideoPixelFormat format, ref RgbCodeReduction result)
    {
        ExtendedRgbReader.ReadLevels(row, x, format, out int red,
            out int green, out int blue);
        result.Red.Add(red);
        result.Green.Add(green);
        result.Blue.Add(blue);
    }

    /// <summary>
    /// Bins the RGB or YCrCb parade into density[0..2] in parallel tiles of 16 plot columns.
    /// Statistics are gathered only for native-resolution passes that need indicators. A mask with
    /// no included pixels returns right away: three defaults when measuring, otherwise null.
    /// </summary>
    private ValueStatistics[]? FillParadeBatches(VideoFrame frame, ParadeLayout layout,
        int width, int height, int plotWidth, bool native, VideoSampleMask? mask,
        bool yCrCb)
    {
        bool measure = native && NeedsValueIndicators(frame);
        if (mask?.IncludedPixels == 0)
            return measure ? [default, default, default] : null;
        int blockSize = 16;
        int groups = (plotWidth + blockSize - 1) / blockSize;
        RgbCodeReduction[]? partial = measure ? new RgbCodeReduction[groups] : null;
        int[] columns = PackedRgbColumns(frame.Width, plotWidth);
        int[] rows = rowLookup.NominalRgbRows;
        // Non-native passes sample only the center source column of each plot column. The centers
        // are marked in a bitmap of 32 columns per uint. For 1920 source and 640 plot columns,
        // plot p spans 3p..3p+3 and marks column 3p+1.
        if (!native && packedRgbSampleColumns.Length == 0)
        {
            packedRgbSampleColumns = new uint[(frame.Width + 31) >> 5];
            for (int plot = 0; plot < plotWidth; plot++)
            {
                int first = plot * frame.Width / plotWidth;
                int stop = (plot + 1) * frame.Width / plotWidth;
                int center = first + (stop - first) / 2;
                packedRgbSampleColumns[center >> 5] |= 1u << (center & 31);
            }
        }
        uint[]? sampledColumns = native ? null : packedRgbSampleColumns;
        // Non-native passes also skip rows, using a step of ceil(frame height / plot height). For
        // example, 2160 rows over 540 gives every fourth row.
        int stepY = native ? 1
            : Math.Max(1, (frame.Height + height - 1) / height);
        // The tiled layout puts green at one third and blue at two thirds of the width. Other
        // layouts leave all three channels at offset 0, so they overlay.
        int greenOffset = layout == ParadeLayout.Tiled ? width / 3 : 0;
        int blueOffset = layout == ParadeLayout.Tiled ? 2 * width / 3 : 0;
        int[] redDensity = density[0], greenDensity = density[1], blueDensity = density[2];
        var highlight = waveformHighlightBounds;
        bool isFloat = frame.PixelFormat == VideoPixelFormat.BgraFloat;
        ReadOnlyMemory<byte> memory = frame.PixelMemory;
        var binner = new ParadeRowBinner { frame = frame, plotWidth = plotWidth, stepY = stepY, memory = memory, mask = mask,
            sampledColumns = sampledColumns, yCrCb = yCrCb, isFloat = isFloat, @partial = partial, columns = columns,
            rows = rows, width = width, greenOffset = greenOffset, blueOffset = blueOffset, redDensity = redDensity,
            greenDensity = greenDensity, blueDensity = blueDensity, highlight = highlight, view = this };
        if (!measure)
        {
            // The generic argument picks the variant. The RgbCodeReduction instantiation also
            // fills the partial reductions.
            Parallel.For(0, groups, ScopeParallel.Options, binner.Process<byte>);
            return null;
        }
        Parallel.For(0, groups, ScopeParallel.Options, binner.Process<RgbCodeReduction>);
        RgbCodeReduction total = default;
        foreach (RgbCodeReduction result in partial!)
        {
            total.Red.Merge(result.Red);
            total.Green.Merge(result.Green);
            total.Blue.Merge(result.Blue);
        }
        int count = checked((int)(mask?.IncludedPixels ?? (long)frame.Width * frame.Height));
        return [total.Red.Finish(count), total.Green.Finish(count), total.Blue.Finish(count)];
    }

    /// <summary>
    /// Paints the source video, scaled into the plot, underneath the existing trace. A channel
    /// never darkens what is already drawn because each one is combined with Math.Max. Dimmed
    /// backgrounds halve the intensity.
    /// </summary>
    private void ApplyVideoBackground(VideoFrame frame, int width, int height,
        IWaveformMode selectedMode, ParadeLayout selectedLayout, bool applyOutline = true)
    {
        if (ComparisonCategoryPass)
            return;
        var effective = background;
        if (effective == WaveformBackground.Black || !frame.HasSignal ||
            comparisonRender && !comparisonDecorations)
            return;
        bool luma = effective is WaveformBackground.LumaVideo or WaveformBackground.LumaVideoDimmed;
        int divisor = effective is WaveformBackground.LumaVideoDimmed or WaveformBackground.RgbVideoDimmed
            ? 2 : 1;
        int radius = applyOutline ? outlineRadius : 0;
        byte[]? trace = null;
        if (radius > 0)
        {
            // The trace is copied before any background pixels are written. The outline search
            // then sees only trace pixels, even while other rows are being painted at the same
            // time.
            int bytes = checked(width * height * 4);
            if (backgroundTrace.Length != bytes) backgroundTrace = new byte[bytes];
            pixels.AsSpan(0, bytes).CopyTo(backgroundTrace);
            trace = backgroundTrace;
        }
        int lanes = selectedLayout == ParadeLayout.Tiled ? selectedMode.LaneCount : 1;
        int canvasWidth = AnalysisWidth(frame);
        int left = AnalysisLeft(frame);
        Parallel.For(0, height, ScopeParallel.Options, y =>
        {
            int sourceY = Math.Min(frame.Height - 1, (int)((long)y * frame.Height / height));
            for (int x = 0; x < width; x++)
            {
                // Maps the plot column to a source column inside its lane. Comparison canvas
                // offset and scale are applied. With width 600, 3 lanes and no comparison, x=250
                // falls in lane 1 (first 200, last 400), and a 1920-wide frame gives sourceX =
                // 50*1920/200 = 480.
                int lane = Math.Min(lanes - 1, x * lanes / width);
                int first = lane * width / lanes, last = (lane + 1) * width / lanes;
                int sourceX = (int)Math.Floor(((x - first) * (double)canvasWidth /
                    Math.Max(1, last - first) - left) / AnalysisScale);
                // The unsigned compare also rejects negative columns, so columns outside the frame
                // stay unpainted.
                if ((uint)sourceX >= (uint)frame.Width) continue;
                int red, green, blue, maximum;
                if (luma)
                {
                    ComponentReader.LumaNative(frame, sourceX, sourceY, out int level, out maximum);
                    red = green = blue = level;
                }
                else ComponentReader.RgbNative(frame, sourceX, sourceY,
                    out red, out green, out blue, out maximum);
                int offset = (y * width + x) * 4;
                int shade = 0;
                // The shade is the brightest trace channel within a disc of the outline radius.
                // Each pixel costs (2r+1)^2 probes.
                if (trace is not null)
                    for (int dy = -radius; dy <= radius; dy++)
                        for (int dx = -radius; dx <= radius; dx++)
                        {
                            int traceX = x + dx, traceY = y + dy;
                            if (dx * dx + dy * dy <= radius * radius && (uint)traceX < width &&
                                (uint)traceY < height)
                            {
                                int traceOffset = (traceY * width + traceX) * 4;
                                shade = Math.Max(shade, Math.Max(trace[traceOffset],
                                    Math.Max(trace[traceOffset + 1], trace[traceOffset + 2])));
                            }
                        }
                // The buffer is in BGRA order. Each channel is scaled to 0..255 by the reader's
                // maximum, then divided by the dim divisor.
                pixels[offset] = Math.Max(pixels[offset],
                    WaveformBackgroundShade.Apply(blue * 255 / maximum / divisor, shade));
                pixels[offset + 1] = Math.Max(pixels[offset + 1],
                    WaveformBackgroundShade.Apply(green * 255 / maximum / divisor, shade));
                pixels[offset + 2] = Math.Max(pixels[offset + 2],
                    WaveformBackgroundShade.Apply(red * 255 / maximum / divisor, shade));
                pixels[offset + 3] = 255;
            }
        });
    }

    internal bool UsePlanarRgbDensity { get; set; }

    internal Action<string, double>? CpuStageProfile { get; set; }

    protected override bool SupportsColorInspection => true;

    protected override bool SupportsRegionInspection => true;

    private int InspectionRange => channelInspection.ToneRange(mode, modes);

    private IWaveformMode InspectionMode => channelInspection.Resolve(mode, modes);

    public bool SupportsLuminanceInspection =>
        modes.Any(option => option.Id == "luminance");

    public bool SupportsInspectionChannel(VideoChannelView channel) =>
        ChannelInspection.Supports(modes, channel);

    /// <summary>
    /// A channel this view cannot show is replaced by null. Luminance is kept only when a luminance
    /// mode exists. When Set reports no change, the controls and the render are left untouched.
    /// </summary>
    public void SetChannelInspection(VideoChannelView? channel, bool monochrome,
        int range = 0, RgbChannels channels = RgbChannels.None, bool luminance = false)
    {
        if (channel is { } selected && !SupportsInspectionChannel(selected)) channel = null;
        if (!channelInspection.Set(channel, monochrome, range, channels,
            luminance && SupportsLuminanceInspection)) return;
        UpdateReferenceControls();
        InvalidateRender();
    }

    /// <summary>
    /// The inspection values are read into locals first, so the callback applies them as they were
    /// at capture time, not as they are when it runs.
    /// </summary>
    public override ScopeOutputState CaptureOutputState()
    {
        VideoChannelView? channel = channelInspection.Channel;
        bool monochrome = channelInspection.Monochrome;
        bool luminance = channelInspection.Luminance;
        int range = channelInspection.Range;
        RgbChannels channels = channelInspection.Channels;
        return base.CaptureOutputState().Then(target =>
        {
            if (target is IChannelInspection clone)
                clone.SetChannelInspection(channel, monochrome, range, channels, luminance);
        });
    }

    public override void CopyOutputStateTo(IScopeView target)
    {
        base.CopyOutputStateTo(target);
        if (target is IChannelInspection clone)
            clone.SetChannelInspection(channelInspection.Channel,
                channelInspection.Monochrome, channelInspection.Range,
                channelInspection.Channels, channelInspection.Luminance);
    }

    /// <summary>
    /// Adds a color sample to the flat buffers: density[0..2] sum the channels and density[3]
    /// counts hits. When highlight bounds are set, a white trace or monochrome sample becomes gray
    /// at its brightest channel (or 255 for white), and selected samples become yellow. Only
    /// selected samples with trackHighlight are also added to the highlight buffers.
    /// </summary>
    private void AccumulateWaveformColor(int index, int red, int green, int blue, bool selected,
        bool monochrome, bool trackHighlight = false)
    {
        if (waveformHighlightBounds is not null)
        {
            int saturation = WhiteTrace ? 255 : Math.Max(red, Math.Max(green, blue));
            if (WhiteTrace || monochrome) red = green = blue = saturation;
            if (selected) red = green = saturation;
            if (selected) blue = 0;
        }
        density[0][index] += red;
        density[1][index] += green;
        density[2][index] += blue;
        density[3][index]++;
        if (selected && trackHighlight)
        {
            highlightWaveformDensity[0][index] += red;
            highlightWaveformDensity[1][index] += green;
            highlightWaveformDensity[2][index] += blue;
            highlightWaveformDensity[3][index]++;
        }
    }

    protected override IEnumerable<Point> InspectorPoints(VideoFrame frame, int x, int y)
    {
        return CaptureSampleProjection(frame)(x, y);
    }

    /// <summary>
    /// Captures the mode, layout, zoom, pan and log flag when called, then returns a mapping from a
    /// source pixel to normalized plot points for up to four samples.
    /// </summary>
    protected override Func<int, int, IEnumerable<Point>> CaptureSampleProjection(
        VideoFrame frame)
    {
        IWaveformMode selected = InspectionMode;
        ParadeLayout selectedLayout = layout;
        double zoom = InspectionMagnification, pan = InspectionPan;
        bool logarithmic = InspectionRange == 0 &&
            representation == WaveformRepresentation.Logarithmic &&
            selected.Id is not ("hue" or "hue-color" or "hue-width");
        return (x, y) =>
        {
            Span<WaveformSample> samples = stackalloc WaveformSample[4];
            int count = selected.ReadSamples(frame, x, y, samples);
            var points = new System.Collections.Generic.List<Point>();
            for (int index = 0; index < count; index++)
            {
                    WaveformSample sample = samples[index];
                    // The pixel center is normalized to the frame width. For x=959 of 1920,
                    // plotX=0.5. In tiled layout, lane 1 of 3 maps this to (1+0.5)/3 = 0.5.
                    double plotX = (x + 0.5) / frame.Width;
                    if (selectedLayout == ParadeLayout.Tiled)
                        plotX = ((selected is HueWidthWaveformMode ? 1 - sample.Lane : sample.Lane) + plotX) / selected.LaneCount;
                    // ZoomedPlotRow is evaluated on 10001 rows and divided by 10000, which gives a
                    // 0..1 vertical position. Hue-width modes count lanes in reverse.
                    double plotY = ZoomedPlotRow(sample.Level, sample.Scale, 10001,
                        logarithmic, zoom, pan) / 10_000d;
                    if (selectedLayout == ParadeLayout.Vertical)
                        plotY = ((selected is HueWidthWaveformMode ? 1 - sample.Lane : sample.Lane) + plotY) / selected.LaneCount;
                    points.Add(new Point(plotX, plotY));
                }
            return points;
        };
    }

    /// <summary>
    /// Hue modes never use the logarithmic scale, matching the exclusion in
    /// CaptureSampleProjection.
    /// </summary>
    private static bool SupportsLogScale(IWaveformMode selected) =>
        selected.Id is not ("hue" or "hue-color" or "hue-width");

    /// <summary>
    /// Video backgrounds use the source frame's aspect ratio, read with Volatile.Read.
    /// </summary>
    public override double DisplayAspectRatio => background != WaveformBackground.Black
        ? Volatile.Read(ref sourceAspectRatio) : base.DisplayAspectRatio;

    /// <summary>
    /// Range inspection uses a fixed 3x zoom panned to +1/3, -1/3 or the center. Otherwise the
    /// user's magnification and pan apply.
    /// </summary>
    private double InspectionMagnification => InspectionRange == 0 ? magnification.Value : 3.0;

    private double InspectionPan => InspectionRange switch
    {
        1 => 1.0 / 3, -1 => -1.0 / 3, 2 => 0, _ => verticalPan,
    };

    internal bool CanPanVertical => magnification.Value > 1;

    /// <summary>
    /// The movement is divided by the zoom so a drag moves a consistent share of the view.
    /// Non-finite input is ignored.
    /// </summary>
    internal void PanVertical(double movement)
    {
        if (double.IsFinite(movement))
            SetVerticalPan(verticalPan + movement / magnification.Value);
    }

    internal void ResetVerticalPan() => SetVerticalPan(0);

    private void SetVerticalPan(double value)
    {
        // Clamps the pan so the zoomed window stays inside the plot. At 4x the limit is 0.5-0.125
        // = 0.375, and at 1x or below it is 0. An unchanged value skips the re-render.
        double limit = Math.Max(0, .5 - .5 / magnification.Value);
        double next = Math.Clamp(value, -limit, limit);
        if (next == verticalPan) return;
        verticalPan = next;
        InvalidateRender();
    }

    public WaveformView(IWaveformMode initialMode)
        : this(initialMode, ProductEdition.Professional, true, false)
    {
    }

public override FrameworkElement PrimarySelector => modeSelector;

public override FrameworkElement? OptionsElement => options;

/// <summary>
/// Serializes each setting as a string keyed by name. verticalPan uses the invariant culture to
/// match its invariant parse in RestoreSettings.
/// </summary>
public override IReadOnlyDictionary<string, string> CaptureSettings() => new Dictionary<string, string>
{
    ["gpuTrace"] = gpuTrace.ToString(), ["halfFrameRate"] = HalfFrameRate.ToString(), ["mode"] = mode.Id, ["background"] = background.ToString(),
    ["outline"] = outlineRadius.ToString(), ["layout"] = layout.ToString(), ["representation"] = representation.ToString(),
    ["grid"] = gridEnabled.ToString(), ["referenceGuides"] = referenceGuides.ToString(), ["rightRuler"] = rightRuler.ToString(),
    ["referenceRange"] = referenceRange.ToString(), ["minimumLine"] = showMinimum.ToString(), ["maximumLine"] = showMaximum.ToString(),
    ["averageLine"] = showAverage.ToString(), ["fullInputResolution"] = nativeResolution.ToString(), ["useYBrightness"] = useLumaBrightness.ToString(),
    ["traceWidth"] = traceWidth.Setting, ["autoTraceSize"] = traceWidth.AutoSetting,
    ["magnification"] = magnification.Setting,
    ["verticalPan"] = verticalPan.ToString(CultureInfo.InvariantCulture),
    ["gridIntensity"] = gridIntensity.Setting,
    ["traceContrast"] = traceContrast.Setting, ["traceIntensity"] = traceIntensity.ToString(),
    ["persistence"] = persistence.Setting
};

/// <summary>
/// Applies only the keys that are present and parse. Most values go through the UI controls rather
/// than straight into fields. Missing or invalid entries leave the current state.
/// </summary>
public override void RestoreSettings(IReadOnlyDictionary<string, string> settings)
{
    gridIntensity.Restore(settings);
    traceContrast.Restore(settings);
    traceWidth.Restore(settings);
    if (settings.TryGetValue("outline", out var outline) && int.TryParse(outline, out int outlineIndex))
        outlineSelector.SelectedIndex = Math.Clamp(outlineIndex, 0, 2);
    if (settings.TryGetValue("background", out var background) &&
        Enum.TryParse(background, true, out WaveformBackground backgroundMode) &&
        Enum.IsDefined(backgroundMode))
        backgroundSelector.SelectedIndex = (int)backgroundMode;
    magnification.Restore(settings, "magnification");
    // SetVerticalPan clamps using magnification.Value, so this step comes after the magnification
    // restore.
    if (settings.TryGetValue("verticalPan", out var pan) &&
        double.TryParse(pan, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) &&
        double.IsFinite(value))
        SetVerticalPan(value);
    persistence.Restore(settings);
    if (settings.TryGetValue("mode", out var modeId))
        modeSelector.SelectedItem = modes.FirstOrDefault(x => x.Id == modeId) ?? modes[0];
    if (settings.TryGetValue("layout", out var layoutName) && ParadeLayouts.TryParse(layoutName, out var restoredLayout))
        layoutSelector.SelectedItem = layoutSelector.Items.Cast<LayoutOption>().FirstOrDefault(x => x.Value == restoredLayout) ?? layoutSelector.Items[0];
    if (settings.TryGetValue("representation", out var representation) &&
        Enum.TryParse(representation, true, out WaveformRepresentation restored))
        logScale.IsChecked = restored == WaveformRepresentation.Logarithmic;
    RestoreToggle(settings, "gpuTrace", gpuTraceToggle);
    RestoreToggle(settings, "halfFrameRate", halfFrameRateToggle);
    RestoreToggle(settings, "grid", gridToggle);
    RestoreReferenceSettings(settings);
    RestoreToggle(settings, "minimumLine", minimumToggle);
    RestoreToggle(settings, "maximumLine", maximumToggle);
    RestoreToggle(settings, "averageLine", averageToggle);
    RestoreToggle(settings, "fullInputResolution", resolutionToggle);
    RestoreToggle(settings, "useYBrightness", lumaBrightness);
    if (settings.TryGetValue("traceIntensity", out var intensity) && int.TryParse(intensity, out int intensityValue))
        intensitySlider.Value = Math.Clamp(intensityValue, 0, 300);
}

/// <summary>
/// Sets the checkbox only when the key exists and parses as a boolean.
/// </summary>
private static void RestoreToggle(IReadOnlyDictionary<string, string> settings,
    string key, CheckBox toggle)
{
    if (settings.TryGetValue(key, out string? value) && bool.TryParse(value, out bool enabled))
        toggle.IsChecked = enabled;
}

    /// <summary>
    /// Pushes the brightness flag to every colorized mode so they all agree with useLumaBrightness.
    /// </summary>
    private void SetColorizedBrightness(bool enabled)
    {
        useLumaBrightness = enabled;
        foreach (var selectedMode in modes.OfType<IColorizedWaveformMode>())
            selectedMode.ApplyLumaBrightness = enabled;
    }

    private static bool SupportsLumaBrightness(IWaveformMode selectedMode) =>
        selectedMode is IColorizedWaveformMode or LumaWaveformMode or LuminanceWaveformMode;
    protected override bool CanPrepareBeforeGpuAdmission => true;
    protected override VideoPixelFormat? RequestedFormat => InspectionMode.RequiredFormat;
    /// <summary>
    /// The analysis geometry comes from the comparison canvas during comparison renders and from
    /// the frame otherwise.
    /// </summary>
    private int AnalysisWidth(VideoFrame frame) =>
        comparisonRender ? comparisonCanvas.Width : frame.Width;
    private double AnalysisScale => comparisonRender ? comparisonCanvas.Scale : 1;
    private int AnalysisLeft(VideoFrame frame) =>
        comparisonRender ? comparisonCanvas.Left(frame.Width) : 0;
    internal bool SupportsComparisonCategoryGpu =>
        InspectionMode is ComponentWaveformMode or LumaWaveformMode or
            LuminanceWaveformMode or ColorizedLumaWaveformMode or
            ColorizedLuminanceWaveformMode;
}

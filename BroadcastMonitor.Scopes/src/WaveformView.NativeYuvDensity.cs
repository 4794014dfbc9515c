/*
 * Builds waveform density buffers from packed 4:2:2 YUV frames (8-bit UYVY or 10-bit V210), plus
 * the lookup tables, plot-row mapping, grid drawing and per-frame level statistics that go with
 * them. FillNativeYuvDensity picks one of three paths: the tiled RGB kernel,
 * FillNativeV210Overlay, or a generic per-column Parallel.For loop. Converted samples end up in
 * the shared density planes, indexed as row * width + column, with rows taken from rowLookup.
 * RGB-derived modes convert YCbCr with 16.16 fixed-point multipliers computed once per frame, and
 * 10-bit paths replace divisions with the static byte tables. MeasureLevel and
 * MeasurePackedLumaReference reduce a frame to ValueStatistics through IndicatorReduction.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;
internal sealed partial class WaveformView : RealtimeScopeView, IScopeControls, IChannelInspection
{
    /// <summary>
    /// Work is parallelized by output column, and each iteration reads the source samples that fall
    /// under that column.
    /// </summary>
    private void FillNativeYuvDensity(BroadcastMonitor.Core.VideoFrame frame, IWaveformMode selectedMode, ParadeLayout selectedLayout, int width, int height, int plotWidth, bool logarithmic)
    {
        // Limited-range constants, where any bit depth other than 10 is treated as 8-bit. For
        // 10-bit: scale 1023, black 64, luma span 876, chroma centre 512, chroma half-span 448.
        // yMultiplier stretches the luma span to full scale in 16.16 fixed point: 8-bit gives
        // round(255/219*65536) = 76310, and 10-bit gives round(1023/876*65536) = 76534.
        int scale = frame.BitDepth == 10 ? 1023 : 255, black = scale == 1023 ? 64 : 16, v = scale == 1023 ? 876 : 219, center = scale == 1023 ? 512 : 128, uv = scale == 1023 ? 448 : 112, yMultiplier = (int)Math.Round(scale / (double)v * 65536);
        // Standard YCbCr-to-RGB coefficients for Rec.601 and Rec.2020. Every other colour space
        // uses the Rec.709 values.
        var (rCr, gCb, gCr, bCb) = frame.ColorSpace switch
        {
            VideoColorSpace.Rec601 =>
            (1.402, -0.344136, -0.714136, 1.772),
            VideoColorSpace.Rec2020 =>
            (1.4746, -0.164553, -0.571353, 1.8814),
            _ =>
            (1.5748, -0.1873, -0.4681, 1.8556)
        };
        // Each coefficient is rescaled so that a chroma offset in code values (±uv) maps onto the
        // 0..scale RGB range, again as 16.16 fixed point. For example, 8-bit Rec.709 red:
        // round(1.5748*255/224*65536) = 117489.
        int rCrMultiplier = (int)Math.Round(rCr * scale / (double)(2 * uv) * 65536), gCbMultiplier = (int)Math.Round(gCb * scale / (double)(2 * uv) * 65536), gCrMultiplier = (int)Math.Round(gCr * scale / (double)(2 * uv) * 65536), bCbMultiplier = (int)Math.Round(bCb * scale / (double)(2 * uv) * 65536);
        bool tiled = selectedMode.LaneCount > 1 && selectedLayout == ParadeLayout.Tiled;
        // Any mode not listed here gets kind 2, which plots derived red, green and blue into three
        // lanes.
        int modeKind = selectedMode switch
        {
            LumaWaveformMode => 0,
            YCrCbParadeWaveformMode => 1,
            ColorizedLumaWaveformMode => 3,
            HueWaveformMode => 4,
            SaturationWaveformMode => 5,
            _ => 2,
        };
        // RGB modes go to the dedicated tiled kernel unless the legacy kernel is selected or the
        // plot is wider than the frame (the upsampling case).
        if (modeKind == 2 && YuvRgbKernel != YuvWaveformKernel.Legacy && plotWidth <= frame.Width)
        {
            FillTiledYuvRgb(frame, selectedLayout, width, plotWidth, scale, black, center, yMultiplier, rCrMultiplier, gCbMultiplier, gCrMultiplier, bCbMultiplier);
            return;
        }
        // Non-tiled V210 is handled by the overlay routine. So the V210 branch below is reached
        // only for tiled layouts.
        if (!tiled && frame.PixelFormat == VideoPixelFormat.V210)
        {
            FillNativeV210Overlay(frame, width, height, modeKind, black, center, yMultiplier, rCrMultiplier, gCbMultiplier, gCrMultiplier, bCbMultiplier, selectedMode is ColorizedLumaWaveformMode colored && colored.ApplyLumaBrightness, logarithmic);
            return;
        }
        Parallel.For(0, plotWidth, ScopeParallel.Options, column =>
        {
            // first..end is the source sample range for this column. Math.Max guarantees at least
            // one sample when plotWidth exceeds frame.Width. For example, with 1920 samples and
            // 960 columns, column 10 covers samples 20 and 21. In tiled layout, the second and
            // third lanes start at one third and two thirds of width.
            int first = column * frame.Width / plotWidth, end = Math.Max(first + 1, (column + 1) * frame.Width / plotWidth), target = column, secondTarget = tiled ? width / 3 + column : column, thirdTarget = tiled ? width * 2 / 3 + column : column;
            if (ScopeColorSimd.IsSupported && frame.PixelFormat == VideoPixelFormat.V210 && modeKind == 2)
                for (int yRow = 0; yRow < frame.Height; yRow++)
                    for (int group = first / 6; group <= (end - 1) / 6; group++)
                    {
                        // Each V210 group is 16 bytes carrying six pixels, so group = sample / 6.
                        int offset = yRow * frame.RowBytes + group * 16;
                        var source = frame.Pixels; uint pixels01 = ReadWord(source, offset), pixels23 = ReadWord(source, offset + 4), pixels45 = ReadWord(source, offset + 8), pixels67 = ReadWord(source, offset + 12);
                        // The first output is discarded. The other three are the same outputs the
                        // overlay path passes to AccumulateV210Rgb as red, green and blue, and
                        // they are plotted on a 1023 scale.
                        ScopeColorSimd.V210(pixels01, pixels23, pixels45, pixels67, yMultiplier, rCrMultiplier, gCbMultiplier, gCrMultiplier, bCbMultiplier, out _, out var yValues, out var uValues, out var vValues);
                        // This restricts the group's six samples to the column's range. For
                        // example, first 20 and end 22 inside group 3 (samples 18–23) gives sample
                        // indices 2 and 3.
                        for (int sample = Math.Max(0, first - group * 6); sample < Math.Min(6, end - group * 6); sample++)
                        {
                            density[0][rowLookup.GetRow(yValues.GetElement(sample), 1023) * width + target]++; density[1][rowLookup.GetRow(uValues.GetElement(sample), 1023) * width + Math.Min(secondTarget, width - 1)]++; density[2][rowLookup.GetRow(vValues.GetElement(sample), 1023) * width + Math.Min(thirdTarget, width - 1)]++;
                        }
                    }
            else
            for (int yRow = 0; yRow < frame.Height; yRow++)
                for (int x = first; x < end; x++)
                {
                    // yy, cb and cr arrive at the frame's own bit depth, which is why the rows use
                    // scale rather than 1023.
                    PackedYuvReader.Read(frame, x, yRow, out int yy, out int cb, out int cr, out _); int yPlane = rowLookup.GetRow(yy, scale);
                    if (modeKind == 0) { density[0][yPlane * width + target]++; continue; }
                    // In YCrCb parade, lane 1 receives Cr and lane 2 receives Cb.
                    if (modeKind == 1) { density[0][yPlane * width + target]++; density[1][rowLookup.GetRow(cr, scale) * width + Math.Min(secondTarget, width - 1)]++; density[2][rowLookup.GetRow(cb, scale) * width + Math.Min(thirdTarget, width - 1)]++; continue; }
                    // Fixed-point conversion. Adding 32768 rounds before the >>16, and the clamp
                    // removes overshoot from out-of-gamut YCbCr. For example, with 8-bit yy 235
                    // and neutral chroma: (219*76310 + 32768) >> 16 = 255.
                    int luminance = (yy - black) * yMultiplier;
                    int u = cb - center, vChroma = cr - center;
                    int red = Math.Clamp((luminance + vChroma * rCrMultiplier + 32768) >> 16, 0, scale), green = Math.Clamp((luminance + u * gCbMultiplier + vChroma * gCrMultiplier + 32768) >> 16, 0, scale), blue = Math.Clamp((luminance + u * bCbMultiplier + 32768) >> 16, 0, scale);
                    if (modeKind is 4 or 5) AccumulateHueSaturation(target, width, height, modeKind, red, green, blue, scale, logarithmic);
                    else if (modeKind == 3)
                    {
                        // Colorized luma keeps only the hue of the pixel by scaling its largest
                        // component to 255. Black (maximum 0) becomes white. For example, RGB
                        // 510/255/0 becomes 255/128/0.
                        int maximum = Math.Max(red, Math.Max(green, blue));
                        int red8 = maximum == 0 ? 255 : (red * 255 + maximum / 2) / maximum;
                        int green8 = maximum == 0 ? 255 : (green * 255 + maximum / 2) / maximum;
                        int blue8 = maximum == 0 ? 255 : (blue * 255 + maximum / 2) / maximum;
                        if (selectedMode is ColorizedLumaWaveformMode colored && colored.ApplyLumaBrightness)
                            ColorizedLumaWaveformMode.ApplyBrightness(ref red8, ref green8, ref blue8, yy, scale);
                        // All four planes share one cell. Planes 0–2 sum the colour and plane 3
                        // counts the samples that contributed.
                        int row = rowLookup.GetRow(yy, scale) * width + target;
                        density[0][row] += red8;
                        density[1][row] += green8;
                        density[2][row] += blue8;
                        density[3][row]++;
                    }
                    else
                    { density[0][rowLookup.GetRow(red, scale) * width + target]++; density[1][rowLookup.GetRow(green, scale) * width + Math.Min(secondTarget, width - 1)]++; density[2][rowLookup.GetRow(blue, scale) * width + Math.Min(thirdTarget, width - 1)]++; }
                }
        });
    }
    /// <summary>
    /// Overlay-only V210 path. When the plot width differs from the frame width, it parallelizes by
    /// output column. Otherwise it parallelizes by six-sample group, and each sample maps to its
    /// own column.
    /// </summary>
    private void FillNativeV210Overlay(BroadcastMonitor.Core.VideoFrame frame, int width, int height, int modeKind, int black, int center, int yMultiplier, int rCrMultiplier, int gCbMultiplier, int gCrMultiplier, int bCbMultiplier, bool applyLumaBrightness, bool logarithmic)
    {
        // Rounds up so that a trailing partial group is included. For example, 1280 samples give
        // 214 groups.
        int groups = (frame.Width + 5) / 6;
        if (width != frame.Width)
        {
            Parallel.For(0, width, ScopeParallel.Options, column =>
            {
                // Uses the same column-to-sample mapping as the generic path, plus the first and
                // last V210 groups that the range touches.
                int firstSample = column * frame.Width / width, endSample = Math.Max(firstSample + 1, (column + 1) * frame.Width / width), firstGroup = firstSample / 6, lastGroup = (endSample - 1) / 6;
                var source = frame.Pixels;
                for (int yRow = 0; yRow < frame.Height; yRow++)
                    for (int group = firstGroup; group <= lastGroup; group++)
                    {
                        int groupOffset = yRow * frame.RowBytes + group * 16;
                        uint first = ReadWord(source, groupOffset), second = ReadWord(source, groupOffset + 4), third = ReadWord(source, groupOffset + 8), fourth = ReadWord(source, groupOffset + 12);
                        int firstInGroup = Math.Max(0, firstSample - group * 6), afterLastInGroup = Math.Min(6, endSample - group * 6);
                        // The SIMD unpack is used only for RGB-derived modes (kinds 2–5). Luma and
                        // YCrCb modes need raw codes and take the scalar switch.
                        if (ScopeColorSimd.IsSupported && modeKind >= 2)
                        {
                            ScopeColorSimd.V210(first, second, third, fourth, yMultiplier, rCrMultiplier, gCbMultiplier, gCrMultiplier, bCbMultiplier, out var lumaValues, out var redValues, out var greenValues, out var blueValues);
                            for (int sample = firstInGroup; sample < afterLastInGroup; sample++)
                                AccumulateV210Rgb(column, width, height, modeKind, lumaValues.GetElement(sample), redValues.GetElement(sample), greenValues.GetElement(sample), blueValues.GetElement(sample), applyLumaBrightness, logarithmic);
                        }
                        else
                        for (int sample = firstInGroup; sample < afterLastInGroup; sample++)
                        {
                            int yy, cb, cr;
                            // V210 packing: word 1 = Cb0, Y0, Cr0 at bits 0/10/20; word 2 = Y1,
                            // Cb2, Y2; word 3 = Cr2, Y3, Cb4; word 4 = Y4, Cr4, Y5. Each pair of
                            // pixels shares one Cb/Cr pair.
                            switch (sample)
                            {
                                case 0:
                                    yy = Ten(first >> 10); cb = Ten(first); cr = Ten(first >> 20); break;
                                case 1:
                                    yy = Ten(second); cb = Ten(first); cr = Ten(first >> 20); break;
                                case 2:
                                    yy = Ten(second >> 20); cb = Ten(second >> 10); cr = Ten(third); break;
                                case 3:
                                    yy = Ten(third >> 10); cb = Ten(second >> 10); cr = Ten(third); break;
                                case 4:
                                    yy = Ten(fourth); cb = Ten(third >> 20); cr = Ten(fourth >> 10); break;
                                default:
                                    yy = Ten(fourth >> 20); cb = Ten(third >> 20); cr = Ten(fourth >> 10); break;
                            }
                            // Here x is the output column, not the source sample.
                            AccumulateV210(column, width, height, modeKind, yy, cb, cr, black, center, yMultiplier, rCrMultiplier, gCbMultiplier, gCrMultiplier, bCbMultiplier, applyLumaBrightness, logarithmic);
                        }
                    }
            });
            return;
        }
        // One task per group. Its six samples land in columns firstSample..firstSample+5.
        Parallel.For(0, groups, ScopeParallel.Options, group =>
        {
            int firstSample = group * 6;
            for (int yRow = 0; yRow < frame.Height; yRow++)
            {
                var source = frame.Pixels;
                int groupOffset = yRow * frame.RowBytes + group * 16;
                uint first = ReadWord(source, groupOffset), second = ReadWord(source, groupOffset + 4), third = ReadWord(source, groupOffset + 8), fourth = ReadWord(source, groupOffset + 12);
                if (ScopeColorSimd.IsSupported && modeKind >= 2)
                {
                    ScopeColorSimd.V210(first, second, third, fourth, yMultiplier, rCrMultiplier, gCbMultiplier, gCrMultiplier, bCbMultiplier, out var lumaValues, out var redValues, out var greenValues, out var blueValues);
                    // The last group can be partial. For example, with 1280 samples the group
                    // starting at 1278 contributes 2 samples.
                    for (int sample = 0; sample < Math.Min(6, frame.Width - firstSample); sample++)
                        AccumulateV210Rgb(firstSample + sample, width, height, modeKind, lumaValues.GetElement(sample), redValues.GetElement(sample), greenValues.GetElement(sample), blueValues.GetElement(sample), applyLumaBrightness, logarithmic);
                }
                else
                for (int sample = 0; sample < 6 && firstSample + sample < frame.Width; sample++)
                {
                    int yy, cb, cr;
                    switch (sample)
                    {
                        case 0: yy = Ten(first >> 10); cb = Ten(first); cr = Ten(first >> 20); break;
                        case 1: yy = Ten(second); cb = Ten(first); cr = Ten(first >> 20); break;
                        case 2: yy = Ten(second >> 20); cb = Ten(second >> 10); cr = Ten(third); break;
                        case 3: yy = Ten(third >> 10); cb = Ten(second >> 10); cr = Ten(third); break;
                        case 4: yy = Ten(fourth); cb = Ten(third >> 20); cr = Ten(fourth >> 10); break;
                        default: yy = Ten(fourth >> 20); cb = Ten(third >> 20); cr = Ten(fourth >> 10); break;
                    }
                    AccumulateV210(firstSample + sample, width, height, modeKind, yy, cb, cr, black, center, yMultiplier, rCrMultiplier, gCbMultiplier, gCrMultiplier, bCbMultiplier, applyLumaBrightness, logarithmic);
                }
            }
        });
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private void AccumulateV210(int x, int width, int height, int modeKind, int yy, int cb, int cr, int black, int center, int yMultiplier, int rCrMultiplier, int gCbMultiplier, int gCrMultiplier, int bCbMultiplier, bool applyLumaBrightness, bool logarithmic)
    {
        // Luma and YCrCb modes plot raw 10-bit codes. In this overlay path, all YCrCb lanes share
        // column x.
        if (modeKind == 0)
        {
            density[0][rowLookup.GetRow(yy, 1023) * width + x]++;
            return;
        }
        if (modeKind == 1)
        {
            density[0][rowLookup.GetRow(yy, 1023) * width + x]++;
            density[1][rowLookup.GetRow(cr, 1023) * width + x]++;
            density[2][rowLookup.GetRow(cb, 1023) * width + x]++;
            return;
        }
        // Same fixed-point YCbCr-to-RGB conversion as the generic path, fixed at the 10-bit scale.
        int luminance = (yy - black) * yMultiplier, u = cb - center, vChroma = cr - center;
        int red = Math.Clamp((luminance + vChroma * rCrMultiplier + 32768) >> 16, 0, 1023);
        int green = Math.Clamp((luminance + u * gCbMultiplier + vChroma * gCrMultiplier + 32768) >> 16, 0, 1023);
        int blue = Math.Clamp((luminance + u * bCbMultiplier + 32768) >> 16, 0, 1023);
        AccumulateV210Rgb(x, width, height, modeKind, yy, red, green, blue, applyLumaBrightness, logarithmic);
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private void AccumulateV210Rgb(int x, int width, int height, int modeKind, int yy, int red, int green, int blue, bool applyLumaBrightness, bool logarithmic)
    {
        if (modeKind is 4 or 5)
        {
            AccumulateHueSaturation(x, width, height, modeKind, red, green, blue, 1023, logarithmic);
            return;
        }
        if (modeKind == 3)
        {
            // The table lookup replaces the division (c*255 + max/2) / max. The row is selected by
            // maximum << 10. Because component ≤ maximum, the index stays within the filled part
            // of the row.
            int maximum = Math.Max(red, Math.Max(green, blue)), maximumTableOffset = maximum << 10;
            int red8 = maximum == 0 ? 255 : NormalizedTenBit[maximumTableOffset + red];
            int green8 = maximum == 0 ? 255 : NormalizedTenBit[maximumTableOffset + green];
            int blue8 = maximum == 0 ? 255 : NormalizedTenBit[maximumTableOffset + blue];
            if (applyLumaBrightness)
            {
                // BrightnessTenBit maps luma to a row of the 256-entry ModulatedEightBit table,
                // which scales each component by that brightness.
                int brightnessTableOffset = BrightnessTenBit[yy] << 8;
                red8 = ModulatedEightBit[brightnessTableOffset + red8];
                green8 = ModulatedEightBit[brightnessTableOffset + green8];
                blue8 = ModulatedEightBit[brightnessTableOffset + blue8];
            }
            int row = rowLookup.GetRow(yy, 1023) * width + x;
            density[0][row] += red8;
            density[1][row] += green8;
            density[2][row] += blue8;
            density[3][row]++;
            return;
        }
        density[0][rowLookup.GetRow(red, 1023) * width + x]++;
        density[1][rowLookup.GetRow(green, 1023) * width + x]++;
        density[2][rowLookup.GetRow(blue, 1023) * width + x]++;
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private void AccumulateHueSaturation(int x, int width, int height, int modeKind, int red, int green, int blue, int scale, bool logarithmic)
    {
        // Colour comes from the hue. In saturation mode, fully unsaturated pixels are drawn white.
        ComponentReader.HueSaturation(red, green, blue, scale, out int hue, out int saturation);
        int red8, green8, blue8;
        if (modeKind == 5 && saturation == 0) red8 = green8 = blue8 = 255;
        else ComponentReader.HueColor(hue, out red8, out green8, out blue8);
        // Hue mode dims the colour by saturation. For example, scale 1023 and saturation 512 turn
        // 255 into 127.
        if (modeKind == 4) { red8 = red8 * saturation / scale; green8 = green8 * saturation / scale; blue8 = blue8 * saturation / scale; }
        ScopeCalculations.Hsv(red, green, blue, out int hueLevel, out int saturationLevel);
        int level = modeKind == 4 ? hueLevel : saturationLevel;

        // Hue and saturation levels are plotted on a fixed 32768 scale, the same scale
        // MeasureLevel uses for those kinds.
        const int plotScale = 32768;
        int row = rowLookup.GetRow(level, plotScale) * width + x;
        density[0][row] += red8;
        density[1][row] += green8;
        density[2][row] += blue8;
        density[3][row]++;
    }
    /// <summary>
    /// 1024 rows of 1024 entries, where the row is the maximum and the column is the component. Row
    /// 0 stays zero because callers substitute 255 when the maximum is 0. For example, maximum 510
    /// and component 255 give 128.
    /// </summary>
    private static byte[] BuildNormalizedTenBit()
    {
        var values = new byte[1024 * 1024];
        for (int maximum = 1; maximum < 1024; maximum++)
            for (int component = 0; component <= maximum; component++)
                values[maximum * 1024 + component] = (byte)((component * 255 + maximum / 2) / maximum);
        return values;
    }
    /// <summary>
    /// A row per brightness holding round(component * brightness / 255). For example, component 200
    /// at brightness 128 gives 100.
    /// </summary>
    private static byte[] BuildModulatedEightBit()
    {
        var values = new byte[256 * 256];
        for (int component = 0; component < 256; component++)
            for (int brightness = 0; brightness < 256; brightness++)
                values[brightness * 256 + component] = (byte)((component * brightness + 127) / 255);
        return values;
    }
    /// <summary>
    /// 4096-step table of log10(1 + 9x), which maps 0..1 onto 0..1 and is stored as 0..65535. Index
    /// 0 gives 0, index 4095 gives 65535, and the midpoint gives about 48500.
    /// </summary>
    private static ushort[] BuildLogCurve()
    {
        var values = new ushort[4096];
        for (int index = 0; index < values.Length; index++)
        {
            double normalized = index / 4095d;
            values[index] = (ushort)Math.Round(Math.Log10(1 + 9 * normalized) * 65535);
        }
        return values;
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    internal static int ZoomedPlotRow(int level, int scale, int height, bool logarithmic, double zoom, double pan = 0)
    {
        // Zoom and pan scale around mid-height in floating point, and the log curve is computed
        // exactly rather than from the table. The result is not clamped: with zoom 2, a full-scale
        // level gives row -0.5*(height-1), above the plot. Callers must check the range.
        if (zoom != 1 || pan != 0)
        {
            double normalized = Math.Clamp(level / (double)Math.Max(1, scale), 0, 1);
            if (logarithmic) normalized = Math.Log10(1 + 9 * normalized);
            return (int)Math.Round((0.5 - (normalized - 0.5 - pan) * zoom) * (height - 1));
        }
        return PlotRow(level, scale, height, logarithmic);
    }
    internal static int PlotRow(int level, int scale, int height, bool logarithmic)
    {
        level = Math.Clamp(level, 0, scale);
        // Row 0 is the top. Level 0 maps to height-1 and level scale maps to 0. The long
        // arithmetic avoids overflow on tall plots with large scales.
        if (!logarithmic) return height - 1 - (int)((long)level * (height - 1) / Math.Max(1, scale));
        // The log path quantizes the level to the 4096-entry LogCurve before scaling to rows.
        int index = (int)((long)level * 4095 / Math.Max(1, scale));
        return height - 1 - (int)((long)LogCurve[index] * (height - 1) / 65535);
    }
    /// <summary>
    /// Reads one little-endian 32-bit V210 word.
    /// </summary>
    private static uint ReadWord(ReadOnlySpan<byte> source, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(offset));
    /// <summary>
    /// Keeps the low 10 bits, so callers shift first to select the field.
    /// </summary>
    private static int Ten(uint value) => (int)value & 1023;
    /// <summary>
    /// Inverts the linear form of ZoomedPlotRow: it solves y/(height-1) = 0.5 - (n - 0.5 - pan) *
    /// zoom for the normalized level n.
    /// </summary>
    private double UnzoomLevel(int y, int height) => 0.5 + renderVerticalPan + (0.5 - y / (double)Math.Max(1, height - 1)) / InspectionMagnification;
    private void DrawGrid(BroadcastMonitor.Core.VideoFrame frame, IWaveformMode selectedMode, ParadeLayout selectedLayout, int width, int height, bool logarithmic)
    {
        // Five horizontal lines at quarter steps of a 0..4 scale. Lines pushed off the plot by
        // zoom or pan are skipped.
        for (int division = 0; division <= 4; division++)
        {
            int y = ZoomedPlotRow(4 - division, 4, height, logarithmic, InspectionMagnification, renderVerticalPan);
            if ((uint)y < (uint)height) gridIntensity.GridLine(pixels, width, height, 0, y, width - 1, y, false);
        }
        if (selectedLayout == ParadeLayout.Tiled)
            for (int lane = 1; lane < selectedMode.LaneCount; lane++)
                gridIntensity.GridLine(pixels, width, height, lane * width / selectedMode.LaneCount, 0, lane * width / selectedMode.LaneCount, height - 1, false);
        // Text scale grows by one step per 960 pixels of panel width. For example, a 3840-pixel
        // overlay gives scale 4. When the layout field is Vertical, the width is divided by the
        // lane count first.
        int scale = Math.Max(1, width / (layout == ParadeLayout.Vertical ? selectedMode.LaneCount : 1) / 960);
        IReadOnlyList<string> labels = selectedMode.GridLabels;
        int panelCount = selectedLayout == ParadeLayout.Tiled ? selectedMode.LaneCount : 1;
        for (int panel = 0; panel < panelCount; panel++)
        {
            // Label index 0 sits on level 4, the top line. Each next index moves down one quarter.
            for (int index = 0; index < labels.Count; index++)
            {
                int panelLeft = panel * width / panelCount;
                int x = panelLeft + 4 * scale;
                int y = ZoomedPlotRow(4 - index, 4, height, logarithmic, InspectionMagnification, renderVerticalPan);
                if ((uint)y < (uint)height)
                {
                    int textHeight = Raster.TextHeight(scale);
                    // The top label is drawn below its line and the others above it, clamped so
                    // the text stays inside the plot.
                    int textY = Math.Clamp(y + (index == 0 ? 2 : -textHeight - 2 * scale), 0, Math.Max(0, height - textHeight));
                    // For the hue-width mode, tiled panels label the first panel with luma
                    // percentages (100% down to 0%) and the others as hue. In overlay, the
                    // percentages are also drawn at the right edge.
                    string label = selectedMode is HueWidthWaveformMode && selectedLayout == ParadeLayout.Tiled
                        ? panel == 0 ? $"{(100 - index * 25)}% Y" : labels[index] + " H"
                        : labels[index];
                    gridIntensity.Text(pixels, width, height, x, textY, label, scale, false);
                    if (selectedMode is HueWidthWaveformMode && selectedLayout == ParadeLayout.Overlay)
                    {
                        string tile2 = $"{(100 - index * 25)}% Y";
                        gridIntensity.Text(pixels, width, height, Math.Max(0, width - 60 * scale), textY, tile2, scale, false);
                    }
                }
            }
        }
        DrawReferenceLevels(frame, selectedMode, width, height, scale, logarithmic);
    }
    /// <summary>
    /// Tuples are in blue, green, red order, so PureRed has 255 in the last field. Unlisted colours
    /// fall back to a pale green.
    /// </summary>
    private static (byte Blue, byte Green, byte Red) Trace(ScopeTraceColor color) => color switch
    {
        ScopeTraceColor.PureWhite => ((byte)255, (byte)255, (byte)255),
        ScopeTraceColor.PureRed => ((byte)0, (byte)0, (byte)255),
        ScopeTraceColor.PureGreen => ((byte)0, (byte)255, (byte)0),
        ScopeTraceColor.PureBlue => ((byte)255, (byte)0, (byte)0),
        ScopeTraceColor.Red => ((byte)45, (byte)65, (byte)255),
        ScopeTraceColor.Green => ((byte)65, (byte)255, (byte)90),
        ScopeTraceColor.Blue => ((byte)255, (byte)110, (byte)70),
        _ => ((byte)225, (byte)245, (byte)225),
    };
    /// <summary>
    /// Starts checked, and forwards each check change to the callback.
    /// </summary>
    private static CheckBox IndicatorToggle(string label, Action<bool> changed)
    {
        var toggle = new CheckBox { Content = label, IsChecked = true, ToolTip = "Current-frame component statistics from included native samples; independent of trace persistence and resolution." };
        toggle.Checked += (_, _) => changed(true); toggle.Unchecked += (_, _) => changed(false); return toggle;
    }
    /// <summary>
    /// Colorized variants are matched by type pattern. The plain hue and saturation modes require
    /// an exact type match, so a derived type of either falls through to None.
    /// </summary>
    private static IndicatorLevel HsvIndicatorLevel(IWaveformMode mode) => mode switch
    {
        ColorizedHueWaveformMode => IndicatorLevel.Hue,
        ColorizedSaturationWaveformMode => IndicatorLevel.Saturation,
        _ => mode.GetType() == typeof(HueWaveformMode) ? IndicatorLevel.Hue : mode.GetType() == typeof(SaturationWaveformMode) ? IndicatorLevel.Saturation : IndicatorLevel.None
    };
    /// <summary>
    /// Two fast paths skip the per-pixel loop: packed luma over the whole frame, and BGRA luma on
    /// frames at most 32768 wide. Both require no sample mask and no filter. Otherwise every pixel
    /// passing both filters is read, converted to a level for the requested kind, clamped to
    /// 0..scale, and added to the reducer.
    /// </summary>
    private static ValueStatistics MeasureLevel(BroadcastMonitor.Core.VideoFrame frame, IndicatorLevel kind, Func<int, int, bool>? includes, ComponentWaveformMode? component, bool optimizeBgra = true)
    {
        var pixelFormat = frame.PixelFormat;
        bool native = pixelFormat is VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210;
        bool nativeLuma = kind == IndicatorLevel.Luma && native;

        if (nativeLuma && frame.SampleMask == null && includes == null)
            return MeasurePackedLuma(frame, pixelFormat);

        if (optimizeBgra && BgraLumaMethod != BgraLumaKernel.Reference && kind == IndicatorLevel.Luma && pixelFormat == VideoPixelFormat.Bgra8 && frame.SampleMask == null && includes == null && frame.Width <= 32768)
            return MeasureBgraLumaCandidate(frame, BgraLumaMethod);

        var calculator = component is null ? null : ComponentWaveformMode.Prepare(frame);
        var transform = calculator?.Transform ?? LuminanceTransform.For(frame, false);
        // In the native component path no RGB is read, so r, g and b stay 0 and the component
        // reads the frame by its coordinates.
        bool nativeComponentPath = component is not null && native && ChannelValueCalculator.IsNativeYuv(component.Channel);
        // Extrema channels use unclamped RGB reads. This check runs before the native one, so it
        // wins when both apply.
        bool boundComponentPath = component is not null && ChannelValueCalculator.IsExtrema(component.Channel);
        // Only native luma keeps the transform's code scale. Every other kind is measured on
        // 0..32768.
        int scale = nativeLuma ? transform.Scale : 32768;
        var levels = IndicatorLevels.For(scale);
        var reducer = new IndicatorReduction();
        var source = frame.Pixels;
        for (int yCoordinate = 0; yCoordinate < frame.Height; yCoordinate++)
        {
            var row = source.Slice(yCoordinate * frame.RowBytes, frame.RowBytes);
            for (int xCoordinate = 0; xCoordinate < frame.Width; xCoordinate++)
            {
                if (frame.SampleMask != null && !frame.SampleMask.Includes(xCoordinate, yCoordinate)) continue;
                if (includes != null && !includes(xCoordinate, yCoordinate)) continue;
                int yy, cb, cr, saturation;
                if (nativeLuma)
                {
                    PackedYuvReader.Read(frame, xCoordinate, yCoordinate, out yy, out cb, out cr, out saturation);
                }
                else
                {
                    int r = 0, g = 0, b = 0;
                    if (boundComponentPath) transform.ReadRgbUnclamped(frame, row, xCoordinate, pixelFormat, out r, out g, out b);
                    else if (!nativeComponentPath) transform.ReadRgb(frame, row, xCoordinate, pixelFormat, out r, out g, out b);
                    switch (kind)
                    {
                        case IndicatorLevel.Luma: yy = ComponentReader.DerivedLuma(r, g, b, transform.Scale); break;
                        case IndicatorLevel.Luminance: yy = transform.PlotLuminance(r, g, b); break;
                        case IndicatorLevel.Component: yy = component!.Level(calculator!, frame, xCoordinate, yCoordinate, r, g, b); break;
                        case IndicatorLevel.Hue: ScopeCalculations.Hsv(r, g, b, out yy, out saturation); break;
                        default:
                            // Any remaining kind is treated as saturation: (max - min) / max on
                            // the 32768 scale, rounded, with negatives zeroed first. For example,
                            // RGB 200/100/50 gives 24576.
                            r = Math.Max(0, r); g = Math.Max(0, g); b = Math.Max(0, b);
                            int maximum = Math.Max(r, Math.Max(g, b)), minimum = Math.Min(r, Math.Min(g, b));
                            yy = maximum == 0 ? 0 : (int)(((long)(maximum - minimum) * scale + maximum / 2) / maximum); break;
                    }
                }
                reducer.Add(Math.Clamp(yy, 0, scale), levels);
            }
        }
        return reducer.Finish(levels);
    }
    /// <summary>
    /// Luma-only statistics read straight from packed bytes: UYVY luma is every odd byte, and V210
    /// luma comes from its fixed bit positions in each 16-byte group.
    /// </summary>
    internal static ValueStatistics MeasurePackedLumaReference(BroadcastMonitor.Core.VideoFrame frame, VideoPixelFormat format)
    {
        bool tenBit = format == VideoPixelFormat.V210;
        var levels = IndicatorLevels.For(tenBit ? 1023 : 255);
        var reducer = new IndicatorReduction();
        var source = frame.Pixels;
        for (int yCoordinate = 0; yCoordinate < frame.Height; yCoordinate++)
        {
            var row = source.Slice(yCoordinate * frame.RowBytes, frame.RowBytes);
            if (!tenBit)
            {
                for (int x = 0; x < frame.Width; x++) reducer.Add(row[x * 2 + 1], levels);
                continue;
            }
            int sample = 0, offset = 0;
            // Whole groups are unpacked while at least six samples remain. The unsigned shifts
            // make the sign of the cast irrelevant.
            while (sample <= frame.Width - 6)
            {
                uint first = BinaryPrimitives.ReadUInt32LittleEndian(row[offset..]), second = BinaryPrimitives.ReadUInt32LittleEndian(row[(offset + 4)..]), third = BinaryPrimitives.ReadUInt32LittleEndian(row[(offset + 8)..]), fourth = BinaryPrimitives.ReadUInt32LittleEndian(row[(offset + 12)..]);
                reducer.Add((int)first >>> 10 & 1023, levels); reducer.Add((int)second & 1023, levels); reducer.Add((int)second >>> 20 & 1023, levels);
                reducer.Add((int)third >>> 10 & 1023, levels); reducer.Add((int)fourth & 1023, levels); reducer.Add((int)fourth >>> 20 & 1023, levels);
                sample += 6; offset += 16;
            }
            // Any trailing samples that do not fill a group are read one at a time through
            // PackedYuvReader.
            for (; sample < frame.Width; sample++) { PackedYuvReader.Read(frame, sample, yCoordinate, out int yy, out _, out _, out _); reducer.Add(yy, levels); }
        }
        return reducer.Finish(levels);
    }
}

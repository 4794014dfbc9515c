/*
 * Builds vectorscope images from a video frame in two stages: worker threads sample frame rows and
 * count where each pixel's chroma lands in per-worker density arrays, and a render step turns the
 * view's density counts into BGRA pixels. DensityPass holds the per-frame settings and the
 * per-sample deposit code for the round scope. DensityWorker picks the rows and the read path for
 * each pixel format. LayoutPass does both jobs for the custom-layout view, with its own density
 * and colour rules. Workers find their arrays by worker index, and highlight counts go into
 * parallel per-worker arrays. The remaining nested classes route slider and cluster-pane UI events
 * back to the owning view.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Diagnostics;
using System.Threading;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal sealed partial class VectorscopeView : RealtimeScopeView, IScopeControls, IColorInspectorScope, IChannelInspection, IScopePaneOverlay, IScopeWhiteBalanceRequest
{
    /// <summary>
    /// Keeps the shadow and highlight split sliders ordered. Each handler stores its slider's value
    /// as a whole percentage, shows it, and moves the other slider's limit one step past it.
    /// Example: setting shadow to 30 raises the highlight minimum to 31, and setting highlight to
    /// 70 lowers the shadow maximum to 69, so the shadow boundary stays below the highlight
    /// boundary.
    /// </summary>
    private sealed class SplitSliderHandlers
    {
        public System.Windows.Controls.TextBlock shadowReadout;

        public System.Windows.Controls.TextBlock highlightReadout;

        public VectorscopeView owner;

        internal void OnShadowSplitChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            // The cast truncates, so a slider value of 30.9 is stored as 30.
            owner.shadowBoundary = (int)owner.shadowSplit.Value;
            shadowReadout.Text = $"{owner.shadowBoundary}%";
            owner.highlightSplit.Minimum = owner.shadowBoundary + 1;
        }

        internal void OnHighlightSplitChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            owner.highlightBoundary = (int)owner.highlightSplit.Value;
            highlightReadout.Text = $"{owner.highlightBoundary}%";
            owner.shadowSplit.Maximum = owner.highlightBoundary - 1;
        }
    }

    /// <summary>
    /// Settings for one density pass plus the code that deposits a single sample. Scope positions
    /// are 16.16 fixed point: center &lt;&lt; 16 is the scope centre, and the low 16 bits carry the
    /// fraction of a cell handed to VectorscopeDensity.Add. Callers pass their own WorkerState and
    /// RowState, so every deposit goes into the calling worker's arrays.
    /// </summary>
    private sealed class DensityPass
    {
        public VectorscopeView owner;

        public VideoFrame frame;

        public int stepY;

        public int size;

        public int center;

        public int radius;

        public double magnification;

        /// <summary>
        /// Scales in 16.16 form, applied to the blue and red colour differences of integer RGB
        /// samples here and in the SIMD path of DensityWorker.Run.
        /// </summary>
        public int rgbUStep;

        public int rgbVStep;

        /// <summary>
        /// Integer luma weights for red, green and blue. AddRgbLevels divides their weighted sum by
        /// 65536 · rgbScale, so they act as 16.16 coefficients.
        /// </summary>
        public int rw;

        public int gw;

        public int bw;

        public int rgbScale;

        public AnalysisTraceHighlight highlight;

        public bool scanProjectionMask;

        public VideoSampleMask nativeMask;

        public int stepX;

        public bool extendedRgb;

        public bool classifyTones;

        public double kr;

        public double kg;

        public double kb;

        public bool batchExtended;

        /// <summary>
        /// Neutral chroma code and the fixed-point distance per code step for Y′CbCr samples; (cb −
        /// yuvCenter) · yuvStep is added straight to the 16.16 centre.
        /// </summary>
        public int yuvCenter;

        public int yuvStep;

        public bool batchChromaPairs;

        public bool rgbSource;

        /// <summary>
        /// When this is 2, the scalar loop in DensityWorker.Run may replace an excluded sample with
        /// its right-hand neighbour.
        /// </summary>
        public int baseStepX;

        public bool colored;

        /// <summary>
        /// Deposits one integer RGB sample. The weighted sum is luma scaled by 65536, so the colour
        /// differences B − Y and R − Y are formed in 16.16 form and scaled by the per-axis steps. B
        /// − Y sets the horizontal position and R − Y the vertical one.
        /// </summary>
        internal void AddRgbLevels(int x, int y, int red, int green, int blue, ref WorkerState state)
        {
            long weighted = (long)rw * (long)red + (long)gw * (long)green + (long)bw * (long)blue;
            // Tone-band filter. The weighted sum becomes a percentage of full scale. Example: with
            // weights summing to 65536 and rgbScale 255, a white pixel gives 65536·255·100 /
            // (65536·255) = 100.
            if (owner.activeBand >= 0 && !owner.IncludesLuma((double)weighted * 100.0 / (65536.0 * (double)rgbScale)))
            {
                return;
            }

            // Example: with center 256 the origin is 256·65536 = 16777216, and a B − Y of 0.5 cell
            // in 16.16 moves pointX by 32768.
            long origin = (long)center << 16;
            long blueDifference = ((long)blue << 16) - weighted;
            long chromaUnit = (long)rgbUStep;
            long chromaRow = (long)rgbVStep;
            long pointX = origin + (blueDifference * chromaUnit >> 16);
            // Subtracted because screen rows grow downward, so a positive R − Y plots above the
            // centre.
            long pointY = origin - ((((long)red << 16) - weighted) * chromaRow >> 16);
            VectorscopeDensity.Add(state.local, size, pointX, pointY);
            // Highlighted pixels are also counted in a second array chosen by worker index, so the
            // highlight overlay can be drawn from its own counts.
            if (highlight?.Includes(x, y) ?? false)
            {
                VectorscopeDensity.Add(highlight.Workers[state.worker], size, pointX, pointY);
            }
        }

        /// <summary>
        /// Deposits one sample through the view's ProjectRgb, using normalized doubles instead of
        /// integer codes. Extended formats are read as normalized floats, and the others are read
        /// through VideoInspectionAnalysis. Either way, the tone-band test runs before projection
        /// when classifyTones is set.
        /// </summary>
        internal void AddProjectedSample(ReadOnlySpan<byte> source, int x, ref WorkerState state, ref RowState row)
        {
            double red;
            double green;
            double blue;
            if (extendedRgb)
            {
                ExtendedRgbReader.ReadNormalized(frame, source, x, frame.PixelFormat, out red, out green, out blue, out var _);
                if (classifyTones && !owner.IncludesLuma((kr * red + kg * green + kb * blue) * 100.0))
                {
                    return;
                }
            }
            else
            {
                NativeVideoSample nativeVideoSample = VideoInspectionAnalysis.Read(frame, source, x, false);
                red = nativeVideoSample.Red;
                green = nativeVideoSample.Green;
                blue = nativeVideoSample.Blue;
                if (classifyTones)
                {
                    // Y′CbCr samples use their luma code, normalized with the limited-range
                    // offsets: black 16 over 219 steps at 8 bits, or black 64 over 876 steps when
                    // the scale is 1023. Example: code 502 at 10 bits gives (502 − 64) / 876 =
                    // 0.5. RGB samples use the weighted sum instead.
                    double luma = ((!nativeVideoSample.Yuv) ? (kr * red + kg * green + kb * blue) : ((double)(nativeVideoSample.First - ((nativeVideoSample.Scale != 1023) ? 16 : 64)) / ((nativeVideoSample.Scale == 1023) ? 876.0 : 219.0)));
                    if (!owner.IncludesLuma(luma * 100.0))
                    {
                        return;
                    }
                }
            }

            (double uOffset, double vOffset) projected = owner.ProjectRgb(red, green, blue);
            double uOffset = projected.uOffset;
            double vOffset = projected.vOffset;
            // An offset of 0.5 reaches the scope radius at magnification 1. Example: uOffset 0.25,
            // radius 200, magnification 1 gives 0.25·2·200 = 100 cells, stored as 100·65536.
            long pointX = ((long)center << 16) + (long)Math.Round(uOffset * 2.0 * radius * magnification * 65536.0);
            long pointY = ((long)center << 16) - (long)Math.Round(vOffset * 2.0 * radius * magnification * 65536.0);
            VectorscopeDensity.Add(state.local, size, pointX, pointY);
            if (highlight?.Includes(x, row.y) ?? false)
            {
                VectorscopeDensity.Add(highlight.Workers[state.worker], size, pointX, pointY);
            }
        }

        /// <summary>
        /// Reads eight adjacent pixels as integer codes in one SIMD step, then deposits only the
        /// lanes whose bits are set in lanes. Bit n stands for pixel x + n, and byte.MaxValue
        /// selects all eight.
        /// </summary>
        internal void AddExtendedBlock(ReadOnlySpan<byte> source, int x, uint lanes, ref WorkerState state, ref RowState row)
        {
            Vector256<int> reds = default(Vector256<int>);
            Vector256<int> greens = default(Vector256<int>);
            Vector256<int> blues = default(Vector256<int>);
            if (frame.PixelFormat == VideoPixelFormat.BgraFloat)
            {
                PackedRgbSimd.ReadFloatCodes(source, x, out reds, out greens, out blues);
            }
            else
            {
                PackedRgbSimd.ReadBgra16Codes(source, x, out reds, out greens, out blues);
            }

            // Visits set bits from lowest to highest; lanes & (lanes − 1) clears the bit just
            // handled. Example: 0b1010 deposits lane 1 and then lane 3.
            while (lanes != 0)
            {
                int lane = System.Numerics.BitOperations.TrailingZeroCount(lanes);
                AddRgbLevels(x + lane, row.y, reds.GetElement(lane), greens.GetElement(lane), blues.GetElement(lane), ref state);
                lanes &= lanes - 1;
            }
        }

        /// <summary>
        /// Single-pixel counterpart of AddExtendedBlock, used for row tails and sparse mask blocks.
        /// </summary>
        internal void AddExtendedSample(ReadOnlySpan<byte> source, int x, ref WorkerState state, ref RowState row)
        {
            ExtendedRgbReader.ReadLevels(frame, source, x, frame.PixelFormat, out var red, out var green, out var blue);
            AddRgbLevels(x, row.y, red, green, blue, ref state);
        }

        /// <summary>
        /// Deposits one chroma pair without a luma test; callers apply any tone-band filter before
        /// calling.
        /// </summary>
        internal void AddChromaPair(int x, int cb, int cr, ref WorkerState state, ref RowState row)
        {
            long pointX = ((long)center << 16) + (long)(cb - yuvCenter) * (long)yuvStep;
            long pointY = ((long)center << 16) - (long)(cr - yuvCenter) * (long)yuvStep;
            VectorscopeDensity.Add(state.local, size, pointX, pointY);
            if (highlight?.Includes(x, row.y) ?? false)
            {
                VectorscopeDensity.Add(highlight.Workers[state.worker], size, pointX, pointY);
            }
        }

        /// <summary>
        /// Writes one BGRA row of the scope image from the view's filtered density. Colour
        /// precedence runs from the fixed default or the position-based trace colour, then the
        /// source trace, then white trace colour, then forced white for a highlight, and finally
        /// the highlight mix. Later steps override earlier ones.
        /// </summary>
        internal void RenderRow(int y)
        {
            Span<byte> span = owner.pixels;
            for (int i = 0; i < size; i++)
            {
                int cell = y * size + i;
                int offset = cell * 4;
                long count = owner.filteredDensity[cell];
                // Colour bytes of empty cells are not written; only their alpha is set, below.
                if (count != 0L)
                {
                    // Strength comes from the tone map before any override. Only the highlight
                    // white-trace case replaces it with full strength.
                    int strength = owner.toneMap.Strength(count);
                    byte blue;
                    byte green;
                    byte red;
                    if (!colored)
                    {
                        blue = 150;
                        green = byte.MaxValue;
                        red = 170;
                    }
                    else
                    {
                        (byte, byte, byte) traceColor = owner.TraceColorAt(i, y, center, radius, magnification, frame.ColorSpace);
                        blue = traceColor.Item1;
                        green = traceColor.Item2;
                        red = traceColor.Item3;
                    }

                    if (owner.SourceTrace)
                    {
                        (byte, byte, byte) sourceColor = owner.SourceTraceAt(cell);
                        blue = sourceColor.Item1;
                        green = sourceColor.Item2;
                        red = sourceColor.Item3;
                    }

                    if (owner.WhiteTraceColor)
                    {
                        int white = 255;
                        red = (byte)white;
                        green = (byte)white;
                        blue = (byte)white;
                    }

                    // With a highlight active and WhiteTrace on, every traced cell is drawn pure
                    // white at full strength, leaving the highlight mix as the only colour change.
                    if (owner.WhiteTrace && highlight != null)
                    {
                        int white = 255;
                        red = (byte)white;
                        green = (byte)white;
                        blue = (byte)white;
                        strength = 255;
                    }

                    highlight?.Mix(cell, count, ref blue, ref green, ref red);
                    // Each channel is scaled by strength / 255. Example: blue 150 at strength 128
                    // gives 150·128 / 255 = 75.
                    span[offset] = (byte)((int)blue * strength / 255);
                    span[offset + 1] = (byte)((int)green * strength / 255);
                    span[offset + 2] = (byte)((int)red * strength / 255);
                }

                // Alpha is forced opaque for every cell, traced or not.
                span[offset + 3] = byte.MaxValue;
            }
        }
    }

    /// <summary>
    /// Runs one worker of a density pass. The worker clears its own array in workerDensity and then
    /// fills it from the rows it owns. The rows are the centres of stepY-high bands, so the row
    /// count is ceil(Height / stepY). Depending on settings and pixel format, each row goes through
    /// a planar accumulator, RGB projection, batched extended RGB, a direct V210 chroma path,
    /// batched chroma pairs, or a SIMD-then-scalar loop.
    /// </summary>
    private sealed class DensityWorker
    {
        public HsvWorkerProfile profile;

        public NativeHsvDensityLayout packedLayout;

        public int hsvChunk;

        public int nextHsvRow;

        public PlanarVectorKernel planarKernel;

        public NativeFixedVectorscope planarProjection;

        public NativeFixedHsv hsvProjection;

        public bool planarRows;

        public int workers;

        public DensityPass pass;

        internal void Run(int worker)
        {
            WorkerState state = default(WorkerState);
            Vector256<int> simdRed = default(Vector256<int>);
            Vector256<int> simdGreen = default(Vector256<int>);
            Vector256<int> simdBlue = default(Vector256<int>);
            int packedRed = 0;
            int packedGreen = 0;
            int packedBlue = 0;
            int packedAlpha = 0;
            state.worker = worker;
            long timestamp = ((profile != null) ? Stopwatch.GetTimestamp() : 0);
            state.local = pass.owner.workerDensity[state.worker];
            // Only the packed layout's cell count is cleared when a layout is set; otherwise the
            // whole array is cleared.
            Array.Clear(state.local, 0, packedLayout?.CellCount ?? state.local.Length);
            VideoFrame frame = pass.frame;
            // Chunked mode: workers claim hsvChunk rows at a time from the shared counter, so
            // faster workers take more rows. nextHsvRow must start at 0 for the pass.
            if (hsvChunk != 0)
            {
                int rowCount = (frame.Height + pass.stepY - 1) / pass.stepY;
                int processed = 0;
                while (true)
                {
                    // Interlocked.Add returns the new total, so subtracting the chunk gives this
                    // claim's first row. Example: with chunk 4, successive claims get rows 0, 4, 8
                    // and so on, and a claim at or past rowCount ends the loop.
                    int first = Interlocked.Add(ref nextHsvRow, hsvChunk) - hsvChunk;
                    if (first >= rowCount)
                    {
                        break;
                    }

                    int last = Math.Min(rowCount, first + hsvChunk);
                    processed += last - first;
                    for (int i = first; i < last; i++)
                    {
                        // Samples the middle of each band, clamped to the last row. Example:
                        // Height 1080 and stepY 4 give 270 rows; row 269 maps to 269·4 + 2 = 1078.
                        int y = Math.Min(frame.Height - 1, i * pass.stepY + pass.stepY / 2);
                        pass.owner.AccumulatePlanarRow(frame, y, state.local, pass.size, pass.center, pass.radius, pass.magnification, pass.rgbUStep, pass.rgbVStep, pass.rw, pass.gw, pass.bw, planarKernel, planarProjection, hsvProjection, packedLayout);
                    }
                }

                profile?.Complete(state.worker, timestamp, processed);
                return;
            }

            // Static mode: worker w takes rows w, w + workers, w + 2·workers, and so on.
            int rows = (frame.Height + pass.stepY - 1) / pass.stepY;
            for (int j = state.worker; j < rows; j += workers)
            {
                RowState row = new RowState
                {
                    y = Math.Min(frame.Height - 1, j * pass.stepY + pass.stepY / 2)
                };
                if (planarRows)
                {
                    pass.owner.AccumulatePlanarRow(frame, row.y, state.local, pass.size, pass.center, pass.radius, pass.magnification, pass.rgbUStep, pass.rgbVStep, pass.rw, pass.gw, pass.bw, planarKernel, planarProjection, hsvProjection, packedLayout);
                    continue;
                }

                if (pass.owner.RgbProjection)
                {
                    ReadOnlySpan<byte> pixels = frame.Pixels;
                    ReadOnlySpan<byte> source = pixels.Slice(row.y * frame.RowBytes, frame.RowBytes);
                    if (pass.scanProjectionMask)
                    {
                        // Each mask word covers 32 pixels, with bit n standing for pixel k·32 + n.
                        ReadOnlySpan<uint> maskWords = pass.nativeMask.Words.Slice(row.y * pass.nativeMask.WordsPerRow, pass.nativeMask.WordsPerRow);
                        for (int k = 0; k < maskWords.Length; k++)
                        {
                            int baseX = k << 5;
                            uint bits = maskWords[k];
                            // A full word deposits all 32 pixels without walking bits.
                            if (bits == uint.MaxValue)
                            {
                                for (int l = baseX; l < baseX + 32; l++)
                                {
                                    pass.AddProjectedSample(source, l, ref state, ref row);
                                }

                                continue;
                            }

                            // Deposits only set bits, lowest first, clearing each one after use.
                            while (bits != 0)
                            {
                                int bit = System.Numerics.BitOperations.TrailingZeroCount(bits);
                                pass.AddProjectedSample(source, baseX + bit, ref state, ref row);
                                bits &= bits - 1;
                            }
                        }
                    }
                    else
                    {
                        for (int m = 0; m < frame.Width; m += pass.stepX)
                        {
                            if (pass.owner.IncludesSample(m, row.y))
                            {
                                pass.AddProjectedSample(source, m, ref state, ref row);
                            }
                        }
                    }

                    continue;
                }

                int start;
                if (pass.batchExtended)
                {
                    ReadOnlySpan<byte> pixels = frame.Pixels;
                    ReadOnlySpan<byte> source = pixels.Slice(row.y * frame.RowBytes, frame.RowBytes);
                    // Without a mask, full 8-pixel blocks go through SIMD and the remaining 0 to 7
                    // pixels go one at a time.
                    if (pass.nativeMask == null)
                    {
                        int x = 0;
                        for (; x <= frame.Width - 8; x += 8)
                        {
                            pass.AddExtendedBlock(source, x, byte.MaxValue, ref state, ref row);
                        }

                        for (; x < frame.Width; x++)
                        {
                            pass.AddExtendedSample(source, x, ref state, ref row);
                        }
                    }
                    else
                    {
                        SelectedRgbBlocks selectedRgbBlocks = new SelectedRgbBlocks(pass.nativeMask, row.y);
                        while (selectedRgbBlocks.MoveNext(out var blockX, out var lanes))
                        {
                            // A block goes through SIMD only when all eight pixels fit in the row
                            // and more than one lane is selected. A single lane, or a block past
                            // the row end, is deposited per sample.
                            if (blockX <= frame.Width - 8 && !System.Numerics.BitOperations.IsPow2(lanes))
                            {
                                pass.AddExtendedBlock(source, blockX, lanes, ref state, ref row);
                                continue;
                            }

                            while (lanes != 0)
                            {
                                int lane = System.Numerics.BitOperations.TrailingZeroCount(lanes);
                                pass.AddExtendedSample(source, blockX + lane, ref state, ref row);
                                lanes &= lanes - 1;
                            }
                        }
                    }
                }
                else if (!pass.owner.HasSampleMask && pass.owner.activeBand < 0 && frame.PixelFormat == VideoPixelFormat.V210 && pass.stepX == 2)
                {
                    ReadOnlySpan<byte> pixels = frame.Pixels;
                    // V210 packs six pixels into 16 bytes as four 32-bit words, so a row holds
                    // ceil(Width / 6) groups. Example: width 1920 gives 320 groups.
                    int groups = (frame.Width + 5) / 6;
                    for (int group = 0; group < groups; group++)
                    {
                        int offset = row.y * frame.RowBytes + group * 16;
                        uint word = ReadV210Word(pixels, offset);
                        uint word2 = ReadV210Word(pixels, offset + 4);
                        uint word3 = ReadV210Word(pixels, offset + 8);
                        uint word4 = ReadV210Word(pixels, offset + 12);
                        // The shifts pick the Cb and Cr fields of the V210 layout for pixels 0, 2
                        // and 4 of the group. With no mask and no tone band, the luma fields are
                        // not read. Pairs that start past the row width are skipped.
                        pass.AddChromaPair(group * 6, Ten(word), Ten(word >> 20), ref state, ref row);
                        if (group * 6 + 2 < frame.Width)
                        {
                            pass.AddChromaPair(group * 6 + 2, Ten(word2 >> 10), Ten(word3), ref state, ref row);
                        }

                        if (group * 6 + 4 < frame.Width)
                        {
                            pass.AddChromaPair(group * 6 + 4, Ten(word3 >> 20), Ten(word4 >> 10), ref state, ref row);
                        }
                    }
                }
                else if (pass.batchChromaPairs)
                {
                    // Mask-driven chroma-pair batching is handled by the view's static helper,
                    // which also takes the worker index for the highlight array.
                    AccumulateSelectedChromaPairs(frame, pass.nativeMask, row.y, state.local, pass.size, pass.center, pass.yuvCenter, pass.yuvStep, pass.highlight, state.worker);
                }
                else
                {
                    start = 0;
                    // SIMD fast path: taken only for unmasked, unbanded, non-extended RGB sources
                    // sampled at every pixel. It handles whole 8-pixel blocks and leaves start at
                    // the first pixel it did not cover.
                    if (!pass.owner.HasSampleMask && pass.owner.activeBand < 0 && ScopeColorSimd.IsSupported && !ExtendedRgbReader.Supports(frame.PixelFormat) && pass.rgbSource && pass.stepX == 1)
                    {
                        ReadOnlySpan<byte> pixels = frame.Pixels;
                        ReadOnlySpan<byte> source = pixels.Slice(row.y * frame.RowBytes, frame.RowBytes);
                        while (start <= frame.Width - 8)
                        {
                            PackedRgbSimd.Read(source, start, frame.PixelFormat, out simdRed, out simdGreen, out simdBlue);
                            ScopeColorSimd.RgbChroma(simdRed, simdGreen, simdBlue, pass.rw, pass.gw, pass.bw, out var u, out var v);
                            for (int lane = 0; lane < 8; lane++)
                            {
                                // The SIMD results are the RGB colour differences, scaled the same
                                // way as in AddRgbLevels.
                                long pointX = ((long)pass.center << 16) + ((long)u.GetElement(lane) * (long)pass.rgbUStep >> 16);
                                long pointY = ((long)pass.center << 16) - ((long)v.GetElement(lane) * (long)pass.rgbVStep >> 16);
                                VectorscopeDensity.Add(state.local, pass.size, pointX, pointY);
                                if (pass.highlight?.Includes(start + lane, row.y) ?? false)
                                {
                                    VectorscopeDensity.Add(pass.highlight.Workers[state.worker], pass.size, pointX, pointY);
                                }
                            }

                            start += 8;
                        }
                    }

                    int x;
                    // Scalar loop for pixels the fast path skipped; this is the whole row when the
                    // fast path was not taken.
                    for (x = start; x < frame.Width; x += pass.stepX)
                    {
                        int sampleX = x;
                        if (!pass.owner.IncludesSample(x, row.y))
                        {
                            // For subsampled pairs with baseStepX 2, an excluded pixel can still
                            // be counted through its right-hand neighbour. Only the Y′CbCr read
                            // below uses that neighbour's position.
                            if (pass.baseStepX != 2 || x + 1 >= frame.Width || !pass.owner.IncludesSample(x + 1, row.y))
                            {
                                continue;
                            }

                            sampleX = x + 1;
                        }

                        // RGB formats: 8-bit BGRA is read inline as blue, green, red bytes, and
                        // other packed RGB formats go through PackedRgbReader. Both paths use
                        // AddRgbLevels.
                        if (frame.PixelFormat is VideoPixelFormat.Bgra8 or VideoPixelFormat.Rgb10 or VideoPixelFormat.BgraFloat or VideoPixelFormat.Bgra16 or VideoPixelFormat.Rgb12 or VideoPixelFormat.Gbrp16)
                        {
                            if (frame.PixelFormat == VideoPixelFormat.Bgra8)
                            {
                                ReadOnlySpan<byte> pixels = frame.Pixels;
                                int offset = row.y * frame.RowBytes + x * 4;
                                byte blueByte = pixels[offset];
                                byte greenByte = pixels[offset + 1];
                                byte redByte = pixels[offset + 2];
                                pass.AddRgbLevels(x, row.y, redByte, greenByte, blueByte, ref state);
                            }
                            else
                            {
                                PackedRgbReader.Read(frame, x, row.y, out packedRed, out packedGreen, out packedBlue, out packedAlpha);
                                pass.AddRgbLevels(x, row.y, packedRed, packedGreen, packedBlue, ref state);
                            }
                        }
                        else
                        {
                            PackedYuvReader.Read(frame, sampleX, row.y, out var luma, out var cb, out var cr, out var scale);
                            // Same limited-range luma normalization as in AddProjectedSample,
                            // applied only when a tone band is active.
                            if (pass.owner.activeBand >= 0 && !pass.owner.IncludesLuma((double)(luma - ((scale != 1023) ? 16 : 64)) * 100.0 / (double)((scale == 1023) ? 876 : 219)))
                            {
                                continue;
                            }

                            long pointX = ((long)pass.center << 16) + (long)(cb - pass.yuvCenter) * (long)pass.yuvStep;
                            long pointY = ((long)pass.center << 16) - (long)(cr - pass.yuvCenter) * (long)pass.yuvStep;
                            VectorscopeDensity.Add(state.local, pass.size, pointX, pointY);
                            if (pass.highlight?.Includes(x, row.y) ?? false)
                            {
                                VectorscopeDensity.Add(pass.highlight.Workers[state.worker], pass.size, pointX, pointY);
                            }
                        }
                    }

                    continue;
                }
            }

            // Row count for interleaved workers. Example: 10 rows and 4 workers give worker 1 the
            // value (10 − 1 + 3) / 4 = 3 (rows 1, 5 and 9). Math.Max keeps it at 0 for a worker
            // index beyond the row count.
            profile?.Complete(state.worker, timestamp, Math.Max(0, (rows - state.worker + workers - 1) / workers));
        }
    }

    /// <summary>
    /// Density pass for the custom-layout view. Accumulate maps each included sample through the
    /// layout transform into a width × height grid, and RenderRow turns the grid's counts into BGRA
    /// pixels. Workers take interleaved rows; a single worker writes straight into layoutDensity,
    /// while several workers each clear and fill their own layoutWorkers array.
    /// </summary>
    private sealed class LayoutPass
    {
        public VectorscopeView owner;

        public VideoFrame frame;

        public int width;

        public int height;

        public int length;

        public int workers;

        public int stepY;

        public bool simd;

        public double kr;

        public double kb;

        public double rCr;

        public double bCb;

        public bool paired;

        public VectorscopeLayoutTransform transform;

        public AnalysisTraceHighlight highlight;

        public int stepX;

        public bool colored;

        public bool white;

        /// <summary>
        /// Each call allocates a fresh, zeroed array of length cells.
        /// </summary>
        internal long[] CreateWorkerDensity(int worker)
        {
            return new long[length];
        }

        internal void Accumulate(int worker)
        {
            // With a single worker the shared array is used and is not cleared here.
            long[] density = ((workers == 1) ? owner.layoutDensity : owner.layoutWorkers[worker]);
            if (workers > 1)
            {
                Array.Clear(density);
            }

            NativeVideoSample previous = default(NativeVideoSample);
            bool havePrevious = false;
            double previousX = 0.0;
            double previousY = 0.0;
            LayoutDensityPoint previousPoint = default(LayoutDensityPoint);
            // Interleaves rows across workers. Example: 3 workers and stepY 2 give worker 1 rows
            // 2, 8, 14 and so on.
            for (int y = worker * stepY; y < frame.Height; y += workers * stepY)
            {
                ReadOnlySpan<byte> span = frame.Pixels.Slice(y * frame.RowBytes, frame.RowBytes);
                VideoInspectionRow inspectionRow = (simd ? owner.layoutRows[worker] : null);
                inspectionRow?.ReadLayout(frame, span, kr, kb, rCr, bCb);
                for (int x = 0; x < frame.Width; x += stepX)
                {
                    // In paired mode, a pixel is also included when its right-hand neighbour is
                    // selected.
                    bool included = owner.IncludesSample(x, y) || (paired && x + 1 < frame.Width && owner.IncludesSample(x + 1, y));
                    if (!included)
                    {
                        continue;
                    }

                    NativeVideoSample sample = ((inspectionRow == null) ? VideoInspectionAnalysis.Read(frame, span, x, false) : inspectionRow.LayoutSample(x));
                    // Luma for the tone-band test, as a 0 to 1 value. It comes from the SIMD row
                    // when there is one, from limited-range luma codes for Y′CbCr, or from the
                    // weighted RGB sum otherwise.
                    double light = ((inspectionRow != null) ? inspectionRow.Light[x] : (sample.Yuv ? (((double)sample.First - ((sample.Scale != 1023) ? 16 : 64)) / ((sample.Scale == 1023) ? 876.0 : 219.0)) : (kr * sample.Red + (1.0 - kr - kb) * sample.Green + kb * sample.Blue)));
                    if (!owner.IncludesLuma(light * 100.0))
                    {
                        continue;
                    }

                    // The projection is recomputed only when the sample's colour changes. Chroma
                    // is compared for Y′CbCr without RGB projection, and RGB otherwise. Runs of
                    // equal pixels, including across rows, reuse the previous point. In
                    // LayoutReference mode the projection is recomputed for every sample.
                    if (!havePrevious || owner.LayoutReference || ((sample.Yuv && !owner.RgbProjection) ? (sample.Second != previous.Second || sample.Third != previous.Third) : (sample.Red != previous.Red || sample.Green != previous.Green || sample.Blue != previous.Blue)))
                    {
                        double u;
                        double v;
                        if (owner.RgbProjection)
                        {
                            (double uOffset, double vOffset) projected = owner.ProjectRgb(sample.Red, sample.Green, sample.Blue);
                            u = projected.uOffset;
                            v = projected.vOffset;
                        }
                        else if (inspectionRow != null)
                        {
                            u = inspectionRow.LayoutU[x];
                            v = inspectionRow.LayoutV[x];
                        }
                        else if (sample.Yuv)
                        {
                            double neutral = ((sample.Scale == 1023) ? 512 : 128);
                            double range = ((sample.Scale == 1023) ? 896 : 224);
                            u = (double)(sample.Second - neutral) / range;
                            v = (double)(sample.Third - neutral) / range;
                        }
                        else
                        {
                            u = (sample.Blue - light) / bCb;
                            v = (sample.Red - light) / rCr;
                        }

                        // Neutral samples are set exactly to u = v = 0. That means Y′CbCr with
                        // both chroma codes at the neutral value (128, or 512 at 10 bits), or
                        // finite equal RGB when not projecting RGB.
                        if ((sample.Yuv && ((double)sample.Second == ((sample.Scale != 1023) ? 128 : 512) && sample.Third == sample.Second)) || (!owner.RgbProjection && !sample.Yuv && double.IsFinite(sample.Red) && sample.Red == sample.Green && sample.Green == sample.Blue))
                        {
                            u = (v = 0.0);
                        }

                        (double u, double v) layout = transform.Project(u, v);
                        // The transform returns normalized coordinates, which are scaled here to
                        // grid cells.
                        previousX = layout.Item1 * (double)width;
                        previousY = layout.Item2 * (double)height;
                        if (!owner.LayoutReference)
                        {
                            previousPoint = LayoutDensityPoint.Create(width, height, previousX, previousY);
                        }

                        previous = sample;
                        havePrevious = true;
                    }

                    // Reference mode deposits by fractional position for each sample. The other
                    // mode adds 1 through the precomputed LayoutDensityPoint.
                    if (owner.LayoutReference)
                    {
                        VectorscopeView.AddLayoutDensity(density, width, height, previousX, previousY);
                        if (highlight?.Includes(x, y) ?? false)
                        {
                            VectorscopeView.AddLayoutDensity(highlight.Workers[worker], width, height, previousX, previousY);
                        }
                    }
                    else
                    {
                        previousPoint.Add(density, 1);
                        if (highlight?.Includes(x, y) ?? false)
                        {
                            previousPoint.Add(highlight.Workers[worker], 1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Renders one layout row. Empty cells get only opaque alpha. Traced cells take the default
        /// colour, then a colour by position or from the palette, then the source trace and white
        /// overrides, then the highlight mix, and are finally scaled by strength.
        /// </summary>
        internal void RenderRow(int y)
        {
            for (int i = 0; i < width; i++)
            {
                int cell = y * width + i;
                int offset = cell * 4;
                long count = owner.layoutDensity[cell];
                if (count <= 0)
                {
                    owner.pixels[offset + 3] = byte.MaxValue;
                    continue;
                }

                byte blue = 150;
                byte green = byte.MaxValue;
                byte red = 170;
                if (colored)
                {
                    if (owner.LayoutReference)
                    {
                        (double u, double v) unprojected = transform.Unproject((double)i / (double)width, (double)y / (double)height);
                        double u = unprojected.u;
                        double v = unprojected.v;
                        (byte, byte, byte) layoutColor = owner.LayoutColor(u, v, frame.ColorSpace);
                        blue = layoutColor.Item1;
                        green = layoutColor.Item2;
                        red = layoutColor.Item3;
                    }
                    else
                    {
                        // The palette packs one colour per cell as blue in the low byte, then
                        // green, then red.
                        uint packed = owner.layoutPalette![cell];
                        blue = (byte)packed;
                        green = (byte)(packed >> 8);
                        red = (byte)(packed >> 16);
                    }
                }

                if (owner.SourceTrace)
                {
                    (byte, byte, byte) sourceColor = owner.SourceTraceAt(cell);
                    blue = sourceColor.Item1;
                    green = sourceColor.Item2;
                    red = sourceColor.Item3;
                }

                // Unlike DensityPass, strength is computed after the highlight mix, and white mode
                // draws at full strength.
                if (white || owner.WhiteTraceColor)
                {
                    int full = 255;
                    red = (byte)full;
                    green = (byte)full;
                    blue = (byte)full;
                }

                highlight?.Mix(cell, count, ref blue, ref green, ref red);
                int strength = (white ? 255 : owner.toneMap.Strength(count));
                owner.pixels[offset] = (byte)((int)blue * strength / 255);
                owner.pixels[offset + 1] = (byte)((int)green * strength / 255);
                owner.pixels[offset + 2] = (byte)((int)red * strength / 255);
                owner.pixels[offset + 3] = byte.MaxValue;
            }
        }
    }

    /// <summary>
    /// Connects the cluster pane's toggle, refresh timer, sizing, lifetime and mouse events to the
    /// owning view. Every handler reads and writes the view's fields directly.
    /// </summary>
    private sealed class ClusterHandlers
    {
        public VectorscopeView owner;

        public System.Windows.Controls.CheckBox toggle;
        public System.Windows.Threading.DispatcherTimer refresh;

        /// <summary>
        /// Applies white balance only in manual cluster mode, and only when the chosen cluster has
        /// a reference with at least 12 points and the view has an action set. Because the handler
        /// is async void, exceptions from the action are not returned to a caller.
        /// </summary>
        internal async void OnApplyWhiteBalance(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!owner.manualCluster)
            {
                return;
            }

            WhiteBalanceReference whiteBalanceReference = owner.chosenCluster?.WhiteBalanceReference;
            if (whiteBalanceReference != null)
            {
                IReadOnlyList<WhiteBalancePoint> points = whiteBalanceReference.Points;
                if (points != null && points.Count >= 12 && owner.autoWhiteBalanceAction != null)
                {
                    await owner.autoWhiteBalanceAction(whiteBalanceReference);
                }
            }
        }

        internal void ApplyToggle()
        {
            VectorscopeView view = owner;
            bool? isChecked = toggle.IsChecked;
            // An indeterminate (null) check state counts as off.
            view.clustersEnabled = isChecked.GetValueOrDefault();
            owner.ResetClusters();
            // The pane is shown only in normal scope mode: no custom layout, no hue-saturation
            // view, no comparison colours, and clusters enabled.
            owner.clusterPane.Visibility = ((!owner.CustomLayout && !owner.hueSaturation && owner.clustersEnabled && !owner.comparisonColors) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed);
            owner.InvalidateRender();
        }

        internal void OnToggleChecked(object sender, System.Windows.RoutedEventArgs e)
        {
            ApplyToggle();
        }

        internal void OnToggleUnchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            ApplyToggle();
        }

        internal void OnSizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            // Keeps the pane 8 pixels in from each side, clamped between 100 and 245. Example:
            // width 200 gives 184, width 90 gives 100, and width 400 gives 245.
            owner.clusterPane.MaxWidth = Math.Min(245.0, Math.Max(100.0, owner.ActualWidth - 16.0));
            owner.clusterSurface.InvalidateVisual();
        }

        internal void OnRefreshTick(object sender, System.EventArgs e)
        {
            // The timer repaints only while cluster analysis is deferred, so idle ticks cost
            // nothing.
            if (owner.clustersEnabled && owner.clusterAnalysisDeferred)
            {
                owner.InvalidateRender();
            }
        }

        internal void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            refresh.Start();
            // Removing before adding keeps a single subscription when the control is loaded more
            // than once. The direct call then syncs the targets at once.
            owner.inspectorTargets.Changed -= owner.ColorTargets_Changed;
            owner.inspectorTargets.Changed += owner.ColorTargets_Changed;
            owner.ColorTargets_Changed();
        }

        internal void OnUnloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            refresh.Stop();
            // Cluster state is reset, and the subscription undone, so an unloaded view holds no
            // stale clusters.
            owner.ResetClusters();
            owner.inspectorTargets.Changed -= owner.ColorTargets_Changed;
        }

        internal void OnClusterMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            owner.UpdateClusterHover(e.GetPosition(owner.clusterSurface));
        }

        internal void OnPresenterMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            owner.presenter.ToolTip = null;
        }

        internal void OnClusterMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only a plain left click without modifiers, in normal cluster mode, selects a
            // cluster.
            if (!(System.Windows.Input.Keyboard.Modifiers != 0 || owner.CustomLayout || owner.hueSaturation || !owner.clustersEnabled || owner.comparisonColors || e.ChangedButton != System.Windows.Input.MouseButton.Left))
            {
                System.Windows.Point position = e.GetPosition(owner.clusterSurface);
                // A negative result means no cluster is under the pointer, and the event is left
                // unhandled.
                int cluster = owner.ClusterAt(position);
                if (cluster >= 0)
                {
                    owner.SelectCluster(cluster);
                    e.Handled = true;
                }
            }
        }
    }

    /// <summary>
    /// LayoutKind.Auto lets the runtime order these fields freely, so this struct and the others
    /// below cannot be marshaled to native code.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct DepositState
    {
        public int radius;

        public double magnification;

        public long centerFixed;

        public bool interior;

        public bool uncheckedDeposit;

        public long[] density;

        public int size;
    }

    /// <summary>
    /// Red, green and blue for four samples at once, one Vector256&lt;double&gt; lane per sample.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct RgbLanes
    {
        public Vector256<double> r;

        public Vector256<double> g;

        public Vector256<double> b;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct ProjectedLanes
    {
        public Vector256<double> xx;

        public Vector256<double> yy;

        public int invalid;
    }

    /// <summary>
    /// Per-worker state passed by ref: the worker's density array and the index that selects its
    /// slot in highlight.Workers.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct WorkerState
    {
        public long[] local;

        public int worker;
    }

    /// <summary>
    /// The sampled row, passed by ref to the deposit methods so highlight tests use the same y as
    /// the read.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct RowState
    {
        public int y;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct GraticuleState
    {
        public int radius;

        public VectorscopeView owner;

        public int size;

        public int center;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct ScaleOffset
    {
        public int scale;

        public double dx;

        public double dy;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct LayoutColorState
    {
        public VectorscopeView owner;

        public VideoColorSpace space;

        public VectorscopeLayoutTransform directions;

        public int width;

        public int height;
    }
}

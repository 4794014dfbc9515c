/*
 * Bins the pixels of a video frame into density grids for the waveform and parade plots, one tile
 * at a time. Each binner's BinTile takes a tile index covering sixteen plot columns, maps it to a
 * range of frame columns, and walks every row of the frame. Pixels are read eight or six at a time
 * through vector readers when a full, aligned batch fits, and one at a time otherwise. Each pixel
 * becomes one or more levels or codes, which increment cells at rows[level] * width + column.
 * Several binners also total RGB codes per tile or per worker into one array slot each, for later
 * combination.
 */
using BroadcastMonitor.Core;
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BroadcastMonitor.Scopes;

internal sealed partial class WaveformView : RealtimeScopeView, IScopeControls, IChannelInspection
{
    private sealed partial class YuvParadeTileBinner {
      /// <summary>
      /// Converts each Y'CbCr sample in this tile's frame columns to fixed-point RGB codes clamped
      /// to 0..scale, and passes them to AddSample for the three parade grids. Pixels are walked in
      /// batch-aligned blocks, so a block that straddles start or end is read whole but only its
      /// columns first..last are binned.
      /// </summary>
      internal void BinTile(int tile) {
        // Plot columns tile*16 up to (tile+1)*16, capped at plotWidth, are scaled to frame
        // columns. For example, frame width 1920, plotWidth 960 and tile 2 give start 64 and end
        // 96. One tile's end equals the next tile's start, so the tiles share no frame column.
        int start = tile * 16 * this.frame.Width / this.plotWidth;

        int end = Math.Min(this.plotWidth, (tile + 1) * 16) * this.frame.Width / this.plotWidth;
        for (int y = 0; y < this.frame.Height; y++) {
          // Each row is RowBytes long, which may be more than the pixel data itself, so rows are
          // addressed by that stride and not by width.
          System.ReadOnlySpan<byte> row = this.frame.Pixels.Slice(y * this.frame.RowBytes, this.frame.RowBytes);
          {
            // Rounds start down to a multiple of batch. With batch 8, start 70 and end 96, the
            // first block is 64, binning columns 70 to 71, and then blocks 72, 80 and 88 follow.
            int block = start / this.batch * this.batch;
            while (block < end) {
              int first = Math.Max(start, block);

              int last = Math.Min(end, block + this.batch);
              // The vector path is taken only when a whole batch fits inside the row. The last
              // partial block of a row falls through to the scalar path.
              if (this.simd && block <= this.frame.Width - this.batch) {
                System.Runtime.Intrinsics.Vector256<int> luma, cb, cr;
                NativeYuvSimd.Read(row, block, this.frame.PixelFormat, out luma, out cb, out cr);

                // Luma is offset by black and scaled by yMultiplier in 16.16 fixed point. The
                // 32768 added here makes the later shift by 16 round to nearest rather than floor.
                System.Runtime.Intrinsics.Vector256<int> lumaTerm = (luma - System.Runtime.Intrinsics.Vector256.Create(this.black)) * System.Runtime.Intrinsics.Vector256.Create(this.yMultiplier) + System.Runtime.Intrinsics.Vector256.Create(32768);
                cb -= System.Runtime.Intrinsics.Vector256.Create(this.center);
                cr -= System.Runtime.Intrinsics.Vector256.Create(this.center);

                // The additions bind tighter than the shift, so the whole luma-plus-chroma sum is
                // shifted down 16 bits before ClampCodes limits it to 0..scale.
                System.Runtime.Intrinsics.Vector256<int> red = this.ClampCodes(lumaTerm + cr * System.Runtime.Intrinsics.Vector256.Create(this.rCrMultiplier) >> 16);

                System.Runtime.Intrinsics.Vector256<int> green = this.ClampCodes(lumaTerm + cb * System.Runtime.Intrinsics.Vector256.Create(this.gCbMultiplier) + cr * System.Runtime.Intrinsics.Vector256.Create(this.gCrMultiplier) >> 16);

                System.Runtime.Intrinsics.Vector256<int> blue = this.ClampCodes(lumaTerm + cb * System.Runtime.Intrinsics.Vector256.Create(this.bCbMultiplier) >> 16);
                // Only columns first..last-1 of the block are binned, and x - block picks each
                // one's lane.
                for (int x = first; x < last; x++) {
                  this.AddSample(x, System.Runtime.Intrinsics.Vector256.GetElement<int>(red, x - block), System.Runtime.Intrinsics.Vector256.GetElement<int>(green, x - block), System.Runtime.Intrinsics.Vector256.GetElement<int>(blue, x - block));
                }
              }
              else {
                // The words start at zero so they are always assigned on the 8-bit path, which
                // never reads them.
                uint word0 = 0u;
                uint word1 = 0u;
                uint word2 = 0u;
                uint word3 = 0u;
                if (this.v210) {
                  // V210 packs six pixels into four little-endian 32-bit words, or 16 bytes. For
                  // example, block 12 starts at byte 32. All four words are read once and serve
                  // every pixel of the group.
                  int offset = block / 6 * 16;
                  word0 = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(row.Slice(offset));
                  word1 = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(row.Slice(offset + 4));
                  word2 = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(row.Slice(offset + 8));
                  word3 = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(row.Slice(offset + 12));
                }
                for (int x = first; x < last; x++) {
                  int luma, cb, cr;
                  if (!this.v210) {
                    // In the 8-bit 4:2:2 layout each pixel pair is stored as Cb, Y0, Cr, Y1. Here
                    // x & -2 clears the low bit so both pixels of a pair use the same chroma. For
                    // x = 5: pair is 4, luma is row[11], cb is row[8] and cr is row[10].
                    int pair = x & -2;
                    luma = (int)row[x * 2 + 1];
                    cb = (int)row[pair * 2];
                    cr = (int)row[pair * 2 + 2];
                  }
                  else {
                    (int, int, int) components;
                    // x - block is the pixel's position within the six-pixel V210 group. Each
                    // tuple is (luma, cb, cr), taken from 10-bit fields at bit shifts 0, 10 or 20.
                    // Odd positions reuse the chroma of the even position before them.
                    switch (x - block) {
                      case 0:
                      components = (WaveformView.Ten(word0 >> 10), WaveformView.Ten(word0), WaveformView.Ten(word0 >> 20));
                      break;
                      case 1:
                      components = (WaveformView.Ten(word1), WaveformView.Ten(word0), WaveformView.Ten(word0 >> 20));
                      break;
                      case 2:
                      components = (WaveformView.Ten(word1 >> 20), WaveformView.Ten(word1 >> 10), WaveformView.Ten(word2));
                      break;
                      case 3:
                      components = (WaveformView.Ten(word2 >> 10), WaveformView.Ten(word1 >> 10), WaveformView.Ten(word2));
                      break;
                      case 4:
                      components = (WaveformView.Ten(word3), WaveformView.Ten(word2 >> 20), WaveformView.Ten(word3 >> 10));
                      break;
                      default:
                      components = (WaveformView.Ten(word3 >> 20), WaveformView.Ten(word2 >> 20), WaveformView.Ten(word3 >> 10));
                      break;
                    }
                    (luma, cb, cr) = components;
                  }
                  // Mirrors the vector path's arithmetic, with Math.Clamp in place of ClampCodes.
                  int lumaTerm = (luma - this.black) * this.yMultiplier + 32768;
                  cb -= this.center;
                  cr -= this.center;
                  this.AddSample(x, Math.Clamp(lumaTerm + cr * this.rCrMultiplier >> 16, 0, this.scale), Math.Clamp(lumaTerm + cb * this.gCbMultiplier + cr * this.gCrMultiplier >> 16, 0, this.scale), Math.Clamp(lumaTerm + cb * this.bCbMultiplier >> 16, 0, this.scale));
                }
              }
              // Moves forward one batch, so blocks stay on multiples of batch and match the SIMD
              // alignment test above.
              block += this.batch;
            }
          }
        }
      }
      /// <summary>
      /// Maps each code through rows to a plot row. Red uses the pixel's column as is. In the tiled
      /// layout green and blue are shifted by one third and two thirds of width, capped at width -
      /// 1. For example, width 900 and column 10 give 310 and 610. rows must have an entry for
      /// every code 0..scale.
      /// </summary>
      internal void AddSample(int x, int r, int g, int b) {
        int column = this.columns[x];
        this.redDensity[this.rows[r] * this.width + column]++;
        this.greenDensity[this.rows[g] * this.width + Math.Min(this.tiled ? this.width / 3 + column : column, this.width - 1)]++;
        this.blueDensity[this.rows[b] * this.width + Math.Min(this.tiled ? this.width * 2 / 3 + column : column, this.width - 1)]++;
      }
      /// <summary>
      /// Clamps each lane to 0..scale, matching Math.Clamp in the scalar path.
      /// </summary>
      internal System.Runtime.Intrinsics.Vector256<int> ClampCodes(System.Runtime.Intrinsics.Vector256<int> codes) {
        return System.Runtime.Intrinsics.Vector256.Min<int>(System.Runtime.Intrinsics.Vector256.Max<int>(codes, System.Runtime.Intrinsics.Vector256<int>.Zero), System.Runtime.Intrinsics.Vector256.Create(this.scale));
      }
    }


    private sealed class ComponentTraceBinner {
      public BroadcastMonitor.Core.VideoFrame frame;
      public int plotWidth;
      public BroadcastMonitor.Core.VideoSampleMask mask;
      /// <summary>
      /// Holds one entry per tile, written only when BinTile runs with T as RgbCodeSum.
      /// </summary>
      public WaveformView.RgbCodeSum[] @partial;
      public PlotChannel channel;
      public int[] linear;
      public ChannelValueCalculator calculator;
      public IWaveformMode mode;
      /// <summary>
      /// Indexed by levels clamped to 0..32768, so it needs at least 32769 entries.
      /// </summary>
      public int[] rows;
      public int width;
      /// <summary>
      /// Maps a frame column to its plot column.
      /// </summary>
      public int[] columns;
      public int[] trace;
      public BroadcastMonitor.Core.CropRectangle highlight;
      /// <summary>
      /// Uses the same cell index as trace, counting only pixels inside highlight.
      /// </summary>
      public int[] highlighted;
      /// <summary>
      /// T carries no data of its own here. It only decides whether levels are also summed, through
      /// state.reduce.
      /// </summary>
      internal void BinTile<T>(int tile) where T : struct {

        WaveformView.ComponentTraceState<T> state = default(WaveformView.ComponentTraceState<T>);
        state.reduce = typeof(T) == typeof(WaveformView.RgbCodeSum);

        int start = tile * 16 * this.frame.Width / this.plotWidth;

        int end = Math.Min(this.plotWidth, (tile + 1) * 16) * this.frame.Width / this.plotWidth;

        // Flushes the vector sum about every 32768 samples. For example, end - start = 64 gives
        // 512 rows per flush. When not reducing this is 0, so nextFlush is -1 and never matches a
        // row.
        int rowsPerFlush = state.reduce ? 32768 / (end - start) : 0;

        int nextFlush = rowsPerFlush - 1;
        state.totals = default(WaveformView.RgbCodeSum);
        state.vector = new WaveformView.RgbVectorSum();
        for (int y = 0; y < this.frame.Height; y++) {
          System.ReadOnlySpan<byte> row = this.frame.Pixels.Slice(y * this.frame.RowBytes, this.frame.RowBytes);
          // Without a mask, whole eight-pixel vectors are binned with lanes 255, meaning all eight
          // lanes. A scalar loop then handles the remainder of the range.
          if (this.mask is null) {
            int x = start;
            for (; x <= end - 8; x += 8) {
              this.AddVector<T>(row, x, y, 255u, ref state);
            }
            for (; x < end; x++) {
              this.AddScalarSample<T>(row, x, y, ref state);
            }
          }
          else {
            // For each run of masked-in pixels, the enumerator yields a block start first and a
            // bitmask lanes marking which of the eight pixels from first are selected.
            SelectedRgbBlocks blocks = new SelectedRgbBlocks(this.mask, y, start, end, default(System.ReadOnlySpan<uint>));
            while (blocks.MoveNext(out int first, out uint lanes)) {
              // Falls back to scalar reads when the block would run past the row's last eight
              // pixels, or when exactly one lane is set, because IsPow2 is true for a single bit.
              if (first > this.frame.Width - 8 || System.Numerics.BitOperations.IsPow2(lanes)) {
                // Visits set bits from low to high: TrailingZeroCount gives the lane and lanes &
                // (lanes - 1) clears it. For example, lanes 0b1010 visits lanes 1 and 3.
                while (lanes != 0u) {
                  this.AddScalarSample<T>(row, first + System.Numerics.BitOperations.TrailingZeroCount(lanes), y, ref state);
                  lanes &= lanes - 1u;
                }
                continue;
              }
              this.AddVector<T>(row, first, y, lanes, ref state);
            }
          }
          // Rows nextFlush, nextFlush + rowsPerFlush and so on fold the vector sum into totals and
          // restart it. With 512 rows per flush that happens after rows 511, 1023 and onward.
          if (state.reduce && y == nextFlush) {
            state.vector.Flush(ref state.totals);
            state.vector = new WaveformView.RgbVectorSum();

            nextFlush += rowsPerFlush;
          }
        }
        // Folds in the rows since the last periodic flush before storing the tile's total in its
        // own slot.
        if (state.reduce) {
          state.vector.Flush(ref state.totals);
          @partial[tile] = state.totals;
        }
      }
      /// <summary>
      /// Reads eight levels and clamps them to 0..32768. It then adds them to the vector sum when
      /// reducing, and bins each selected lane.
      /// </summary>
      internal void AddVector<T>(System.ReadOnlySpan<byte> row, int x, int y, uint lanes, ref WaveformView.ComponentTraceState<T> state) where T : struct {
        System.Runtime.Intrinsics.Vector256<int> levels = ComponentExtendedLevels.Read(row, x, this.frame.PixelFormat, this.channel, this.linear, this.calculator);
        levels = System.Runtime.Intrinsics.X86.Avx2.Min(System.Runtime.Intrinsics.X86.Avx2.Max(levels, System.Runtime.Intrinsics.Vector256<int>.Zero), System.Runtime.Intrinsics.Vector256.Create(32768));
        if (state.reduce) {
          if (lanes == 255u) {
            state.vector.Add(levels);
          }
          else {
            // Broadcasts lanes to every element and keeps a lane only when all of its RgbLaneBits
            // bits are set in lanes. Unselected lanes stay out of the sum.
            state.vector.AddSelected(levels, System.Runtime.Intrinsics.X86.Avx2.CompareEqual(System.Runtime.Intrinsics.Vector256.Create((int)lanes) & WaveformView.RgbLaneBits, WaveformView.RgbLaneBits));
          }
        }
        while (lanes != 0u) {
          int lane = System.Numerics.BitOperations.TrailingZeroCount(lanes);
          this.AddLevel(x + lane, y, System.Runtime.Intrinsics.Vector256.GetElement<int>(levels, lane));
          lanes &= lanes - 1u;
        }
      }
      internal void AddScalarSample<T>(System.ReadOnlySpan<byte> row, int x, int y, ref WaveformView.ComponentTraceState<T> state) where T : struct {
        // Reads one pixel through mode and clamps to the same 0..32768 range as the vector path.
        // The level goes straight into totals, bypassing the vector sum.
        int level = Math.Clamp(ComponentExtendedLevels.ReadScalar(this.frame, row, x, y, this.mode, this.calculator), 0, 32768);
        if (state.reduce) {
          state.totals.Add(level);
        }
        this.AddLevel(x, y, level);
      }
      internal void AddLevel(int x, int y, int level) {
        // Cells are row-major with width columns, and rows turns the level into the plot row.
        int index = this.rows[level] * this.width + this.columns[x];
        this.trace[index]++;
        if (WaveformView.InHighlight(this.highlight, x, y)) {
          this.highlighted[index]++;
        }
      }
    }


    /// <summary>
    /// Bins luminance levels into the view's accumulation through AccumulateLuminance. Levels come
    /// from precomputed rows when cached is set, or from the pixel memory otherwise. Each level is
    /// also stored in recorded when that array is present.
    /// </summary>
    private sealed class LuminanceTileBinner {
      public BroadcastMonitor.Core.VideoFrame frame;
      public int plotWidth;
      public SharedFloatLuminance cached;
      public System.ReadOnlyMemory<byte> memory;
      public BroadcastMonitor.Core.VideoPixelFormat format;
      public LuminanceTransform transform;
      public ushort[] recorded;
      public WaveformView view;
      public int width;
      public bool color;
      public bool brightness;
      internal void BinTile(int tile) {
        int start = tile * 16 * this.frame.Width / this.plotWidth;

        int end = Math.Min(this.plotWidth, (tile + 1) * 16) * this.frame.Width / this.plotWidth;
        for (int y = 0; y < this.frame.Height; y++) {
          if (this.cached != null) {
            // Cached rows already hold levels, so zero is passed for red, green and blue.
            System.ReadOnlySpan<ushort> levels = this.cached.Row(y);
            for (int x = start; x < end; x++) {
              this.AddLuminance(x, y, (int)levels[x], 0, 0, 0);
            }
          }
          else {
            System.ReadOnlySpan<byte> row = this.memory.Span.Slice(y * this.frame.RowBytes, this.frame.RowBytes);
            int x = start;
            if (LuminanceTransform.SupportsSimd(this.frame.PixelFormat) && this.format == VideoPixelFormat.V210) {
              // V210 is read one six-pixel group at a time, from the group holding start through
              // the group holding end - 1.
              for (int group = start / 6; group <= (end - 1) / 6; group++) {
                System.Runtime.Intrinsics.Vector256<int> level, red, green, blue;

                level = this.transform.ReadV210PlotBatch(row, group, out red, out green, out blue);
                // Clips each group's lanes to [start, end). For example, start 64 and end 96 give
                // groups 10 to 15. Group 10 covers pixels 60 to 65, so only lanes 4 and 5 are
                // binned. Group 15 covers 90 to 95, so all six lanes are.
                for (int lane = Math.Max(0, start - group * 6); lane < Math.Min(6, end - group * 6); lane++) {
                  this.AddLuminance(group * 6 + lane, y, System.Runtime.Intrinsics.Vector256.GetElement<int>(level, lane), System.Runtime.Intrinsics.Vector256.GetElement<int>(red, lane), System.Runtime.Intrinsics.Vector256.GetElement<int>(green, lane), System.Runtime.Intrinsics.Vector256.GetElement<int>(blue, lane));
                }
              }
            }
            else {
              if (LuminanceTransform.SupportsSimd(this.frame.PixelFormat) && this.format != VideoPixelFormat.V210) {
                // An odd start on the 4:2:2 format is handled as one scalar pixel, so the
                // eight-pixel batches below begin on an even x, at a chroma pair boundary.
                if ((x & 1) != 0 && (this.format == VideoPixelFormat.Uyvy8 || this.format == VideoPixelFormat.Uyvy8)) {
                  int red, green, blue;
                  this.transform.ReadRgb(this.frame, row, x, this.format, out red, out green, out blue);
                  this.AddLuminance(x, y, this.transform.PlotLuminance(red, green, blue), red, green, blue);
                  x++;
                }
                // Eight-pixel batches run only while a full batch fits before end.
                for (; x <= end - 8; x += 8) {
                  System.Runtime.Intrinsics.Vector256<int> level, red, green, blue;

                  level = this.transform.ReadEightPlotBatch(row, x, this.format, out red, out green, out blue);
                  for (int lane = 0; lane < 8; lane++) {
                    this.AddLuminance(x + lane, y, System.Runtime.Intrinsics.Vector256.GetElement<int>(level, lane), System.Runtime.Intrinsics.Vector256.GetElement<int>(red, lane), System.Runtime.Intrinsics.Vector256.GetElement<int>(green, lane), System.Runtime.Intrinsics.Vector256.GetElement<int>(blue, lane));
                  }
                }
              }
              // Handles the tail after the batches. When SIMD is not supported for the frame's
              // format, this loop covers the whole range from start.
              for (; x < end; x++) {
                int red, green, blue;
                this.transform.ReadRgb(this.frame, row, x, this.format, out red, out green, out blue);
                this.AddLuminance(x, y, this.transform.PlotLuminance(red, green, blue), red, green, blue);
              }
            }
          }
        }
      }
      internal void AddLuminance(int x, int y, int level, int red, int green, int blue) {
        if (this.recorded != null) {
          // recorded is row-major with the frame width as its stride and stores each level
          // truncated to 16 bits.
          this.recorded[y * this.frame.Width + x] = (ushort)level;
        }
        // Passes 32768 as the level scale, the plot column from luminanceColumns, and whether the
        // pixel lies inside the waveform highlight.
        this.view.AccumulateLuminance(this.view.luminanceColumns[x], this.width, 32768, this.color, this.brightness, level, red, green, blue, WaveformView.InHighlight(this.view.waveformHighlightBounds, x, y));
      }
    }


    private sealed partial class ModeTileBinner {
      public int plotWidth;
      public BroadcastMonitor.Core.VideoFrame frame;
      public int batch;
      public IWaveformMode mode;
      /// <summary>
      /// When set, holds each pixel's first level, row-major with the frame width as stride.
      /// </summary>
      public ushort[] hsvLevels;
      public WaveformView.RgbIndicatorCapture rgbCapture;
      public int[] columns;
      public WaveformView view;
      public LuminanceTransform transform;
      public int kind;
      public bool brightness;
      public int width;
      public bool extendedColor;
      public ParadeLayout layout;
      /// <summary>
      /// Reads each pixel of the tile through vector batches where alignment allows, falling back
      /// to the mode's own sample reader otherwise. Levels go to AddSample per lane, or to the
      /// view's colour accumulation for kinds of 3 and above. The RGB capture, when present,
      /// records pixels into a reduction that is completed once per tile.
      /// </summary>
      internal void BinTile(int tile) {
        int firstColumn = tile * 16;

        int lastColumn = Math.Min(this.plotWidth, firstColumn + 16);

        int start = firstColumn * this.frame.Width / this.plotWidth;

        int end = lastColumn * this.frame.Width / this.plotWidth;
        // ReadSamples fills at most four samples per pixel. The buffer is allocated once, outside
        // the loops, and reused.
        System.Span<WaveformSample> samples = stackalloc WaveformSample[4];

        WaveformView.RgbCodeReduction reduction;
        reduction = default(WaveformView.RgbCodeReduction);
        for (int y = 0; y < this.frame.Height; y++) {

          System.ReadOnlySpan<byte> row = this.frame.Pixels.Slice(y * this.frame.RowBytes, this.frame.RowBytes);

          int x = start;
          while (x < end) {
            BroadcastMonitor.Core.VideoPixelFormat format = this.frame.PixelFormat;
            // A batch needs a full run before end, an x on a multiple of 6 for V210, and an even x
            // for the 4:2:2 format. Any other position reads a single pixel below.
            if (x <= end - this.batch
                && (format != VideoPixelFormat.V210 || x % 6 == 0)
                && (format != VideoPixelFormat.Uyvy8 && format != VideoPixelFormat.Uyvy8 || (x & 1) == 0)) {
              ScopeSampleVectors vectors = ScopeSampleVectors.Read(row, x, format, this.transform, this.kind, this.brightness);
              if (this.hsvLevels != null) {
                for (int lane = 0; lane < this.batch; lane++) {
                  this.hsvLevels[y * this.frame.Width + x + lane] = (ushort)System.Runtime.Intrinsics.Vector256.GetElement<int>(vectors.A, lane);
                }
              }
              for (int lane = 0; lane < this.batch; lane++) {
                int column = this.columns[x + lane];

                int level = System.Runtime.Intrinsics.Vector256.GetElement<int>(vectors.A, lane);
                // Kinds below 3 bin into lanes. Kind 0 bins only A into lane 0 with FirstScale.
                // Kinds 1 and 2 also bin B and C into lanes 1 and 2 with Scale, and record the
                // triple to the capture.
                if (this.kind < 3) {
                  this.AddSample(level, vectors.FirstScale, 0, column, 1, WaveformView.InHighlight(this.view.waveformHighlightBounds, x + lane, y), default(System.ReadOnlySpan<WaveformSample>));
                  if (this.kind > 0) {

                    int second = System.Runtime.Intrinsics.Vector256.GetElement<int>(vectors.B, lane);

                    int third = System.Runtime.Intrinsics.Vector256.GetElement<int>(vectors.C, lane);
                    this.rgbCapture?.Record(ref reduction, y * this.frame.Width + x + lane, level, second, third);
                    this.AddSample(second, vectors.Scale, 1, column, 1, WaveformView.InHighlight(this.view.waveformHighlightBounds, x + lane, y), default(System.ReadOnlySpan<WaveformSample>));
                    this.AddSample(third, vectors.Scale, 2, column, 1, WaveformView.InHighlight(this.view.waveformHighlightBounds, x + lane, y), default(System.ReadOnlySpan<WaveformSample>));
                  }
                }
                else {

                  // For kinds of 3 and above, the row comes from the view's rowLookup and the
                  // pixel's RGB values colour that cell instead of incrementing a lane.
                  int index = this.view.rowLookup.GetRow(level, vectors.FirstScale) * this.width + column;

                  int red = System.Runtime.Intrinsics.Vector256.GetElement<int>(vectors.R, lane);

                  int green = System.Runtime.Intrinsics.Vector256.GetElement<int>(vectors.G, lane);

                  int blue = System.Runtime.Intrinsics.Vector256.GetElement<int>(vectors.Blue, lane);

                  bool highlighted = WaveformView.InHighlight(this.view.waveformHighlightBounds, x + lane, y);

                  // True for a hue mode that is not the colorized hue mode, or a saturation mode
                  // that is not the colorized saturation mode.
                  bool plain = this.mode is HueWaveformMode
                    ? this.mode is not ColorizedHueWaveformMode
                    : this.mode is SaturationWaveformMode && this.mode is not ColorizedSaturationWaveformMode;
                  this.view.AccumulateWaveformColor(index, red, green, blue, highlighted, plain, this.extendedColor);
                }
              }
              x += this.batch;
              continue;
            }

            // The scalar fallback reads one pixel. Each of the count samples carries its own
            // level, scale, lane and weight.
            int count = this.mode.ReadSamples(this.frame, x, y, samples);
            if (this.hsvLevels != null) {
              this.hsvLevels[y * this.frame.Width + x] = (ushort)samples[0].Level;
            }
            this.rgbCapture?.Record(ref reduction, y * this.frame.Width + x, samples[0].Level, samples[1].Level, samples[2].Level);
            for (int sample = 0; sample < count; sample++) {
              this.AddSample(samples[sample].Level, samples[sample].Scale, samples[sample].Lane, this.columns[x], samples[sample].Weight, WaveformView.InHighlight(this.view.waveformHighlightBounds, x, y), samples);
            }
            x++;
          }
        }
        // Hands the tile's reduction to the capture once, after all rows, keyed by tile.
        this.rgbCapture?.Complete(tile, reduction);
      }
    }


    /// <summary>
    /// Bins frames stored as three planes of 16-bit little-endian samples, converting each pixel's
    /// RGB according to kind. It optionally sums per-tile measurements into reductions and records
    /// raw RGB to the capture.
    /// </summary>
    private sealed class PlanarTileBinner {
      public BroadcastMonitor.Core.VideoFrame frame;
      public int plotWidth;
      public int plane;
      public WaveformView.RgbIndicatorCapture capture;
      public bool measure;
      public WaveformView.RgbCodeReduction[] reductions;
      public int kind;
      public LuminanceTransform transform;
      public int[] columns;
      public int[] rows;
      public int width;
      public WaveformView view;
      public ParadeLayout layout;
      public IWaveformMode mode;
      public int scale;
      internal void BinTile(int tile) {
        WaveformView.PlanarTileState state = default(WaveformView.PlanarTileState);
        int start = tile * 16 * this.frame.Width / this.plotWidth;

        int end = Math.Min(this.plotWidth, (tile + 1) * 16) * this.frame.Width / this.plotWidth;
        state.rgb = default(WaveformView.RgbCodeReduction);
        for (int y = 0; y < this.frame.Height; y++) {

          int offset = y * this.frame.RowBytes;

          System.ReadOnlySpan<byte> greenPlane, bluePlane, redPlane;
          // Each row holds green at the row offset, blue plane bytes later and red 2 * plane bytes
          // later. Each plane's row slice is Width * 2 bytes.
          greenPlane = this.frame.Pixels.Slice(offset, this.frame.Width * 2);

          System.ReadOnlySpan<byte> pixels = this.frame.Pixels;

          bluePlane = pixels.Slice(this.plane + offset, this.frame.Width * 2);

          redPlane = pixels.Slice(this.plane * 2 + offset, this.frame.Width * 2);
          int x = start;
          for (; x <= end - 4; x += 4) {
            // Reads four pixels per 64-bit load. Because the load is little-endian, pixel x sits
            // in the low 16 bits, and each shift by 16 brings the next pixel down. For example, x
            // = 8 reads bytes 16 to 23, which hold pixels 8 to 11.
            ulong red = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(redPlane.Slice(x * 2));

            ulong green = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(greenPlane.Slice(x * 2));

            ulong blue = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(bluePlane.Slice(x * 2));
            for (int lane = 0; lane < 4; lane++) {
              this.AddPixel(x + lane, y, (int)(red & 65535ul), (int)(green & 65535ul), (int)(blue & 65535ul), ref state);
              red >>= 16;
              green >>= 16;
              blue >>= 16;
            }
          }
          for (; x < end; x++) {
            this.AddPixel(x, y, (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(redPlane.Slice(x * 2)), (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(greenPlane.Slice(x * 2)), (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(bluePlane.Slice(x * 2)), ref state);
          }
        }
        this.capture?.Complete(tile, state.rgb);
        if (this.measure) {
          this.reductions[tile] = state.rgb;
        }
      }
      /// <summary>
      /// Kind 2 keeps raw RGB, 1 computes chroma, 6 plot luminance, 4 hue and 5 saturation
      /// components. Any other kind uses derived luma. All conversions treat 65535 as full scale.
      /// </summary>
      internal void AddPixel(int x, int y, int r, int g, int b, ref WaveformView.PlanarTileState state) {
        int first;

        int second = 0;

        int third = 0;

        int fourth = 0;
        if (this.kind == 2) {
          first = r;
          second = g;
          third = b;
          // Only kind 2 records raw pixels to the capture.
          this.capture?.Record(ref state.rgb, y * this.frame.Width + x, r, g, b);
        }
        else if (this.kind == 1) {
          ScopeCalculations.Chroma(r, g, b, 65535, out first, out second, out third);
        }
        else if (this.kind == 6) {
          first = this.transform.PlotLuminance(r, g, b);
        }
        else if (this.kind == 4) {
          HueWaveformMode.ReadComponents(r, g, b, 65535, out first, out second, out third, out fourth);
        }
        else if (this.kind == 5) {
          SaturationWaveformMode.ReadComponents(r, g, b, 65535, out first, out second, out third, out fourth);
        }
        else {
          first = ComponentReader.DerivedLuma(r, g, b, 65535);
        }
        // The first value is summed into the Red slot for every kind. Green and Blue get second
        // and third only for kind 1.
        if (this.measure) {
          state.rgb.Red.Add(first);
          if (this.kind == 1) {
            state.rgb.Green.Add(second);
            state.rgb.Blue.Add(third);
          }
        }

        int column = this.columns[x];
        // Hue and saturation add weighted sums into density planes 0 to 2 and a pixel count into
        // plane 3. Unlike AddCode, this path does not clamp first before indexing rows.
        if (this.kind == 4 || this.kind == 5) {

          int index = this.rows[first] * this.width + column;
          this.view.density[0][index] += second;
          this.view.density[1][index] += third;
          this.view.density[2][index] += fourth;
          this.view.density[3][index]++;
        }
        else {
          this.AddCode(first, 0, column);
        }
        // Kinds 1 and 2 also bin their second and third values into lanes 1 and 2.
        if (this.kind == 1 || this.kind == 2) {
          this.AddCode(second, 1, column);
          this.AddCode(third, 2, column);
        }
      }
      internal void AddCode(int code, int lane, int column) {
        // In the tiled layout each lane is shifted by lane * width / LaneCount. For example, width
        // 900, three lanes, lane 2 and column 10 give 610, capped at width - 1. The code is
        // clamped to 0..scale before the row lookup.
        int position = this.layout == ParadeLayout.Tiled ? lane * this.width / this.mode.LaneCount + column : column;
        this.view.density[lane][this.rows[Math.Clamp(code, 0, this.scale)] * this.width + Math.Min(position, this.width - 1)]++;
      }
    }


    /// <summary>
    /// Sums the red, green and blue codes over a span of rows, using vector reads where eight
    /// pixels fit and scalar reads otherwise. Pixels outside mask are skipped.
    /// </summary>
    private sealed class RgbLevelReducer {
      public BroadcastMonitor.Core.VideoFrame frame;
      public int workers;
      public System.ReadOnlyMemory<byte> pixels;
      public BroadcastMonitor.Core.VideoSampleMask mask;
      public bool isFloat;
      internal WaveformView.RgbCodeReduction ReduceRows(int start, int end) {
        WaveformView.RgbCodeReduction reduction;
        reduction = default(WaveformView.RgbCodeReduction);

        for (int y = start; y < end; y++) {
          System.ReadOnlySpan<byte> row = this.pixels.Span.Slice(y * this.frame.RowBytes, this.frame.RowBytes);

          // The vector sums are restarted for every row and flushed into reduction before the next
          // row begins.
          WaveformView.RgbVectorSum redSum = new WaveformView.RgbVectorSum();

          WaveformView.RgbVectorSum greenSum = new WaveformView.RgbVectorSum();

          WaveformView.RgbVectorSum blueSum = new WaveformView.RgbVectorSum();

          if (this.mask is not null) {
            SelectedRgbBlocks blocks = new SelectedRgbBlocks(this.mask, y);
            while (blocks.MoveNext(out int first, out uint lanes)) {
              // Uses the same scalar fallback rule as the component trace: near the row's end, or
              // when only one lane is selected.
              if (first > this.frame.Width - 8 || BitOperations.IsPow2(lanes)) {
                while (lanes != 0u) {
                  WaveformView.AddScalar(row, first + BitOperations.TrailingZeroCount(lanes), this.frame.PixelFormat, ref reduction);
                  lanes &= lanes - 1u;
                }
                continue;
              }
              System.Runtime.Intrinsics.Vector256<int> red, green, blue;

              this.ReadVector(row, first, out red, out green, out blue);
              if (lanes == 255u) {
                redSum.Add(red);
                greenSum.Add(green);
                blueSum.Add(blue);
              }
              else {

                System.Runtime.Intrinsics.Vector256<int> selected = System.Runtime.Intrinsics.X86.Avx2.CompareEqual(System.Runtime.Intrinsics.Vector256.Create((int)lanes) & WaveformView.RgbLaneBits, WaveformView.RgbLaneBits);
                redSum.AddSelected(red, selected);
                greenSum.AddSelected(green, selected);
                blueSum.AddSelected(blue, selected);
              }
            }
            redSum.Flush(ref reduction.Red);
            greenSum.Flush(ref reduction.Green);
            blueSum.Flush(ref reduction.Blue);
          }
          else {
            int x = 0;
            for (; x <= this.frame.Width - 8; x += 8) {
              System.Runtime.Intrinsics.Vector256<int> red, green, blue;

              this.ReadVector(row, x, out red, out green, out blue);
              redSum.Add(red);
              greenSum.Add(green);
              blueSum.Add(blue);
            }
            // Vector sums are flushed before the scalar tail, which adds its pixels directly to
            // reduction.
            redSum.Flush(ref reduction.Red);
            greenSum.Flush(ref reduction.Green);
            blueSum.Flush(ref reduction.Blue);
            for (; x < this.frame.Width; x++) {
              WaveformView.AddScalar(row, x, this.frame.PixelFormat, ref reduction);
            }
          }
        }
        return reduction;
      }
      internal void ReadVector(System.ReadOnlySpan<byte> row, int x, out System.Runtime.Intrinsics.Vector256<int> r, out System.Runtime.Intrinsics.Vector256<int> g, out System.Runtime.Intrinsics.Vector256<int> b) {
        // isFloat picks the float reader over the 16-bit BGRA reader. Both return nominal codes
        // for eight pixels.
        if (this.isFloat) {
          BroadcastMonitor.Core.PackedRgbSimd.ReadFloatNominal(row, x, out r, out g, out b);
          return;
        }
        BroadcastMonitor.Core.PackedRgbSimd.ReadBgra16Nominal(row, x, out r, out g, out b);
      }
    }

    private sealed class RgbLevelWorker {
      public WaveformView.RgbCodeReduction[] @partial;
      public WaveformView.RgbLevelReducer reducer;
      internal void Reduce(int worker) {
        // Splits rows evenly and contiguously among workers. For example, Height 1080 and 4
        // workers give rows 0 to 269, 270 to 539 and so on. Each worker writes only its own slot
        // of @partial.
        this.@partial[worker] = this.reducer.ReduceRows(this.reducer.frame.Height * worker / this.reducer.workers, this.reducer.frame.Height * (worker + 1) / this.reducer.workers);
      }
    }

    private sealed partial class ParadeRowBinner {
      public BroadcastMonitor.Core.VideoFrame frame;
      public int plotWidth;
      public int stepY;
      public System.ReadOnlyMemory<byte> memory;
      public BroadcastMonitor.Core.VideoSampleMask mask;
      public uint[] sampledColumns;
      public bool yCrCb;
      public bool isFloat;
      public WaveformView.RgbCodeReduction[] @partial;
      public int[] columns;
      public int[] rows;
      public int width;
      public int greenOffset;
      public int blueOffset;
      public int[] redDensity;
      public int[] greenDensity;
      public int[] blueDensity;
      public BroadcastMonitor.Core.CropRectangle highlight;
      public WaveformView view;
    }
}

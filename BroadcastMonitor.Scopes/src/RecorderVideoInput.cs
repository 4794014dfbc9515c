/*
 * Turns captured video frames into tightly packed raw buffers in an ffmpeg pixel format, and picks
 * the encoder's output format. The constructor fixes frame size, source pixel format, the ffmpeg
 * input format name and the packed frame length from one frame. Pack then rejects any frame that
 * differs and fills the first Length bytes of a caller's buffer by copying rows, unpacking v210 or
 * 10/12-bit RGB into 16-bit planes, or converting to float planes in G, B, R and optional A order
 * with premultiplied alpha undone. ChooseOutput ranks encoder formats by parsing names with
 * HasAlpha, Depth and Chroma.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using SysTask = System.Threading.Tasks.Task;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal sealed class RecorderVideoInput {
  /// <summary>
  /// Size and source format are taken from the constructing frame; Pack throws if a later frame
  /// differs in any of them.
  /// </summary>
  private readonly int width, height;
  internal string Format { get; }
  internal int Length { get; }

  private readonly VideoPixelFormat sourceFormat;

  internal RecorderVideoInput(VideoFrame frame) {
    width = frame.Width;
    height = frame.Height;
    sourceFormat = frame.PixelFormat;
    // Premultiplied Bgra8 goes to float planes so unpremultiplying keeps precision; float and
    // 16-bit sources drop the alpha plane only when opaque, and unlisted formats fall back to
    // float planes with alpha.
    Format = frame.PixelFormat switch {
      VideoPixelFormat.Uyvy8 => "uyvy422",
      VideoPixelFormat.V210 => "yuv422p10le",
      VideoPixelFormat.Bgra8 => frame.AlphaMode != VideoAlphaMode.Premultiplied ? "bgra" : "gbrapf32le",
      VideoPixelFormat.Gbrp16 => "gbrp16le",
      VideoPixelFormat.Rgb10 => "gbrp10le",
      VideoPixelFormat.Rgb12 => "gbrp12le",
      VideoPixelFormat.BgraFloat or VideoPixelFormat.Bgra16 => frame.AlphaMode == VideoAlphaMode.Opaque ? "gbrpf32le" : "gbrapf32le",
      _ => "gbrapf32le"
    };
    // Bytes per frame: 2 per pixel for uyvy, 4 for bgra, 16-bit samples for one luma plus two
    // half-width chroma planes (width 1921 gives chroma width 961, so (1921 + 1922) * height * 2),
    // otherwise 16 or 12 bytes for four or three float planes, or 6 for three 16-bit planes;
    // checked arithmetic throws OverflowException on huge sizes.
    Length = Format == "uyvy422" ? checked(width * height * 2) :
             Format == "bgra" ? checked(width * height * 4) :
             Format == "yuv422p10le" ? checked((width + 2 * ((width + 1) / 2)) * height * 2) :
             checked(width * height * (Format == "gbrapf32le" ? 16 : Format == "gbrpf32le" ? 12 : 6));
  }

  /// <summary>
  /// The encoder pixel format for "auto": the captured layout when the encoder takes it,
  /// otherwise the supported format that best keeps alpha (when the source has it), then bit
  /// depth, then chroma resolution, earlier entries of the encoder's list winning ties. With no
  /// list from the encoder, "auto" is kept and ffmpeg chooses.
  /// </summary>
  internal static string ChooseOutput(string captured, IReadOnlyList<string> supported, bool alpha) {
    // Only "auto" entries are dropped, so a list containing nothing but "auto" also yields "auto".
    var candidates = supported.Where(format => format != "auto").ToArray();
    if (candidates.Length == 0) return "auto";
    if (candidates.Contains(captured)) return captured;
    int depth = Depth(captured), chroma = Chroma(captured);
    // Alpha match scores 4, sufficient depth 2, same chroma 1; for captured gbrpf32le without
    // alpha, yuv420p scores 4 while yuv444p16le and gbrp10le both score 5, and the earlier one
    // wins.
    return candidates.Select((format, index) => (format, index, score:
        (HasAlpha(format) == alpha ? 4 : 0) + (Depth(format) >= depth ? 2 : 0) + (Chroma(format) == chroma ? 1 : 0)))
      .OrderByDescending(item => item.score).ThenBy(item => item.index).First().format;
  }

  /// <summary>
  /// Prefixes cover whole families, so gbrapf32le and any yuva format count as having alpha.
  /// </summary>
  internal static bool HasAlpha(string format) =>
    format.StartsWith("yuva", StringComparison.Ordinal) || format.StartsWith("gbrap", StringComparison.Ordinal)
    || format is "bgra" or "rgba" or "argb" or "abgr" or "ya8" or "ya16le" or "rgba64le" or "bgra64le";

  /// <summary>Bits per component: "p10"/"p010"/"10le" give 10, "f32" gives 32, plain names 8.</summary>
  internal static int Depth(string format) {
    // Checks run from most to least specific: f32 first, then 64 or 16 before 12 and 10, so
    // rgba64le gives 16.
    if (format.Contains("f32", StringComparison.Ordinal)) return 32;
    if (format.Contains("64", StringComparison.Ordinal) || format.Contains("16", StringComparison.Ordinal)) return 16;
    if (format.Contains("12", StringComparison.Ordinal)) return 12;
    if (format.Contains("10", StringComparison.Ordinal) || format.Contains("210", StringComparison.Ordinal)) return 10;
    return 8;
  }

  /// <summary>Chroma subsampling as 420, 422 or 444 (RGB counts as 444).</summary>
  internal static int Chroma(string format) =>
    format.Contains("420", StringComparison.Ordinal) || format.StartsWith("nv12", StringComparison.Ordinal) || format.StartsWith("p010", StringComparison.Ordinal) || format.StartsWith("p016", StringComparison.Ordinal) ? 420
    : format.Contains("422", StringComparison.Ordinal) || format.StartsWith("p210", StringComparison.Ordinal) || format.StartsWith("uyvy", StringComparison.Ordinal) || format.StartsWith("yuyv", StringComparison.Ordinal) ? 422
    : 444;

  internal void Pack(VideoFrame frame, byte[] destination) {
    // Measurement begins only when the collector is enabled; otherwise a default value stands in
    // and Complete is still called on it.
    var measured = OperationPerformanceCollector.Shared.IsEnabled ? OperationPerformanceCollector.Shared.Begin(new("Recorder native packing", "CPU", frame.Width, frame.Height, frame.PixelFormat.ToString())) : default;
    try {
      if (frame.Width != width || frame.Height != height || frame.PixelFormat != sourceFormat) throw new InvalidOperationException("Native video format changed; recording stopped.");
      if (Format == "gbrp16le") {
        // The source is read as three consecutive planes of height rows each at RowBytes stride,
        // and every row's width * 2 bytes land back to back with no padding.
        for (var plane = 0; plane < height * 3; plane++) {
          var source = frame.Pixels.Slice(plane * frame.RowBytes, width * 2);
          source.CopyTo(destination.AsSpan(plane * width * 2));
        }
        return;
      }
      if (Format is "bgra" or "uyvy422") {
        var rowLength = width * (Format == "bgra" ? 4 : 2);
        // Row-by-row copying drops any stride padding beyond width pixels.
        for (var row = 0; row < height; row++) frame.Pixels.Slice(row * frame.RowBytes, rowLength).CopyTo(destination.AsSpan(row * rowLength, rowLength));
        // Opaque frames get their alpha bytes forced to opaque, since the captured alpha byte
        // carries no meaning there.
        if (Format == "bgra" && frame.AlphaMode == VideoAlphaMode.Opaque) BgraPixelOperations.SetOpaqueAlpha(destination.AsSpan(0, Length));
        return;
      }
      if (Format == "yuv422p10le") {
        PackV210(frame, destination.AsMemory(0, Length));
        return;
      }
      if (Format is "gbrp10le" or "gbrp12le") {
        PackRgb(frame, destination.AsMemory(0, Length));
        return;
      }
      if (ExtendedRgbReader.Supports(frame.PixelFormat)) {
        PackExtendedRgb(frame, destination.AsMemory(0, Length));
        return;
      }
      if (frame.PixelFormat != VideoPixelFormat.Bgra8) throw new NotSupportedException($"Recorder packing does not support {frame.PixelFormat}.");
      var pixels = width * height;
      // Rows run in parallel; each row writes only its own pixel indices in every plane.
      System.Threading.Tasks.Parallel.For(0, height, y => {
        for (var x = 0; x < width; x++) {
          var pixel = y * width + x;
          var source = frame.Pixels.Slice(y * frame.RowBytes + x * 4, 4);
          double blue = source[0] / 255.0, green = source[1] / 255.0, red = source[2] / 255.0, alpha = source[3] / 255.0;
          // Premultiplied colour is divided back out, e.g. red 64 with alpha 128 gives 0.251 /
          // 0.502 = 0.5; zero alpha yields black instead of dividing by zero.
          if (frame.AlphaMode == VideoAlphaMode.Premultiplied) {
            if (alpha > 0) {
              red /= alpha;
              green /= alpha;
              blue /= alpha;
            } else red = green = blue = 0;
          }
          BinaryPrimitives.WriteSingleLittleEndian(destination.AsSpan(pixel * 4), (float)green);
          BinaryPrimitives.WriteSingleLittleEndian(destination.AsSpan((pixels + pixel) * 4), (float)blue);
          BinaryPrimitives.WriteSingleLittleEndian(destination.AsSpan((pixels * 2 + pixel) * 4), (float)red);
          if (Format == "gbrapf32le")
            BinaryPrimitives.WriteSingleLittleEndian(destination.AsSpan((pixels * 3 + pixel) * 4), (float)alpha);
        }
      });
    } catch {
      // On failure Complete in the finally block runs on a default value rather than on the
      // measurement begun above.
      measured = default;
      throw;
    } finally {
      measured.Complete();
    }
  }

  /// <summary>
  /// Unpacks v210 into planar 10-bit YUV 4:2:2: luma plane width * height, then Cb and Cr planes of
  /// ((width + 1) / 2) * height 16-bit samples, matching Length.
  /// </summary>
  private void PackV210(VideoFrame frame, Memory<byte> destination) {
    var chromaWidth = (width + 1) / 2;
    var lumaLength = width * height;
    var chromaLength = chromaWidth * height;
    System.Threading.Tasks.Parallel.For(0, height, row => {
      var source = frame.Pixels.Slice(row * frame.RowBytes, frame.RowBytes);
      // Spans cannot be captured by the lambda, so each row takes its own span from the Memory.
      var luma = MemoryMarshal.Cast<byte, ushort>(destination.Span);
      var chromaOffset = row * chromaWidth;
      var lumaRow = luma.Slice(row * width, width);
      var cb = luma.Slice(lumaLength + chromaOffset, chromaWidth);
      var cr = luma.Slice(lumaLength + chromaLength + chromaOffset, chromaWidth);
      int pixel = 0, input = 0;
      // Each 16-byte group holds six pixels as twelve 10-bit codes: Cb0 Y0 Cr0, Y1 Cb1 Y2, Cr1 Y3
      // Cb2, Y4 Cr2 Y5, at bit shifts 0, 10 and 20 of each word.
      while (pixel < width) {
        var first = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(input));
        var second = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(input + 4));
        var third = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(input + 8));
        var fourth = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(input + 12));
        var chroma = pixel / 2;
        lumaRow[pixel] = Code(first >> 10); cb[chroma] = Code(first); cr[chroma] = Code(first >> 20);
        // Breaks stop a partial last group at the row width; width 7 writes one full group then
        // Y6, Cb3 and Cr3 only.
        if (pixel + 1 >= width) break;
        lumaRow[pixel + 1] = Code(second);
        if (pixel + 2 >= width) break;
        lumaRow[pixel + 2] = Code(second >> 20); cb[chroma + 1] = Code(second >> 10); cr[chroma + 1] = Code(third);
        if (pixel + 3 >= width) break;
        lumaRow[pixel + 3] = Code(third >> 10);
        if (pixel + 4 >= width) break;
        lumaRow[pixel + 4] = Code(fourth); cb[chroma + 2] = Code(third >> 20); cr[chroma + 2] = Code(fourth >> 10);
        if (pixel + 5 >= width) break;
        lumaRow[pixel + 5] = Code(fourth >> 20);
        pixel += 6; input += 16;
      }
    });
  }
  /// <summary>
  /// Keeps the low 10 bits of a v210 word after shifting.
  /// </summary>
  private static ushort Code(uint value) => (ushort)(value & 0x3FF);

  /// <summary>
  /// Unpacks 10- or 12-bit packed RGB into three 16-bit planes in G, B, R order.
  /// </summary>
  private void PackRgb(VideoFrame frame, Memory<byte> destination) {
    var pixels = width * height;
    var twelve = sourceFormat == VideoPixelFormat.Rgb12;
    System.Threading.Tasks.Parallel.For(0, height, row => {
      var source = frame.Pixels.Slice(row * frame.RowBytes, frame.RowBytes);
      var destinationWords = MemoryMarshal.Cast<byte, ushort>(destination.Span);
      var rowOffset = row * width;
      var green = destinationWords.Slice(rowOffset, width);
      var blue = destinationWords.Slice(pixels + rowOffset, width);
      var red = destinationWords.Slice(pixels * 2 + rowOffset, width);
      if (!twelve) {
        for (var x = 0; x < width; x++) {
          // Rgb10 stores each pixel as a big-endian 32-bit word with red at bits 20 to 29, green
          // 10 to 19, blue 0 to 9.
          var packed = BinaryPrimitives.ReadUInt32BigEndian(source.Slice(x * 4));
          red[x] = Code(packed >> 20); green[x] = Code(packed >> 10); blue[x] = Code(packed);
        }
        return;
      }
      int input = 0, output = 0;
      // Rgb12 packs two pixels into 9 bytes (six 12-bit values): a little-endian 64-bit read gives
      // R0, G0, B0, R1, G1 and blue 1's low 4 bits at bit 60, whose high 8 bits come from byte 8.
      while (output + 1 < width) {
        var value = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(input));
        red[output] = Code12(value); green[output] = Code12(value >> 12); blue[output] = Code12(value >> 24);
        red[output + 1] = Code12(value >> 36); green[output + 1] = Code12(value >> 48);
        blue[output + 1] = (ushort)((value >> 60) | ((uint)source[input + 8] << 4));
        output += 2; input += 9;
      }
      // An odd final pixel spans 5 bytes: its blue takes 8 low bits from the word's top byte and 4
      // high bits from the next byte, the rest masked off by Code12.
      if (output < width) {
        var packed = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(input));
        red[output] = Code12(packed); green[output] = Code12(packed >> 12);
        blue[output] = Code12((uint)((packed >> 24) | (source[input + 4] << 8)));
      }
    });
  }
  private static ushort Code12(ulong value) => (ushort)(value & 0xFFF);
  /// <summary>
  /// Converts interleaved BGRA float or 16-bit samples into float planes in G, B, R and optional A
  /// order, undoing premultiplied alpha as in the Bgra8 path.
  /// </summary>
  private void PackExtendedRgb(VideoFrame frame, Memory<byte> destination) {
    var pixels = width * height;
    var sixteen = sourceFormat == VideoPixelFormat.Bgra16;
    var writeAlpha = Format == "gbrapf32le";
    var premultiplied = frame.AlphaMode == VideoAlphaMode.Premultiplied;
    System.Threading.Tasks.Parallel.For(0, height, row => {
      var source = frame.Pixels.Slice(row * frame.RowBytes, frame.RowBytes);
      // Both views cover the same row; stepping four elements per pixel works for either element
      // size.
      var floats = MemoryMarshal.Cast<byte, float>(source);
      var words = MemoryMarshal.Cast<byte, ushort>(source);
      var output = MemoryMarshal.Cast<byte, float>(destination.Span);
      var offset = row * width;
      var gp = output.Slice(offset, width);
      var bp = output.Slice(pixels + offset, width);
      var rp = output.Slice(2 * pixels + offset, width);
      // Without an alpha plane this stays an empty span and is never written.
      var ap = writeAlpha ? output.Slice(3 * pixels + offset, width) : default;
      for (var pixel = 0; pixel < width; pixel++) {
        var component = pixel * 4;
        // Bgra16 samples are divided by 32768, so 32768 maps to 1.0 and larger codes exceed 1.0.
        double blue = sixteen ? words[component] / 32768.0 : floats[component];
        double green = sixteen ? words[component + 1] / 32768.0 : floats[component + 1];
        double red = sixteen ? words[component + 2] / 32768.0 : floats[component + 2];
        double alpha = sixteen ? words[component + 3] / 32768.0 : floats[component + 3];
        if (premultiplied) {
          if (alpha > 0) { red /= alpha; green /= alpha; blue /= alpha; }
          else red = green = blue = 0;
        }
        gp[pixel] = (float)green; bp[pixel] = (float)blue; rp[pixel] = (float)red;
        if (writeAlpha) ap[pixel] = (float)alpha;
      }
    });
  }
}

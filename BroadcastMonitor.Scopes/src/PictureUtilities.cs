/*
 * Provides in-place tone curves, BT.709 grayscale and color inversion over packed BGRA byte
 * arrays, plus a checkerboard composite that turns alpha into visible, opaque output. It also
 * holds a normalized zoom-and-pan viewport and a moving zebra-stripe brush. The tone routines step
 * four bytes per pixel, change only B, G and R, and need the array length to be a whole number of
 * pixels. The SIMD paths cover whole 256-bit groups and leave any tail to scalar loops. The
 * viewport's Crop rectangle, in 0..1 source units, is what PositionHighlightBrush uses to keep the
 * stripes fixed to source pixels while the view zooms or pans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal static class PictureToneInspection
{
    /// <summary>
    /// Maps one 8-bit value through the curve selected by mode: 0 is identity, 2 is smoothstep
    /// 255·(3x²−2x³), other positive modes a cube 255·x³ that darkens mid-tones, and negative modes
    /// the mirrored cube that lifts them. 32512 is about half of 65025 (255²), so each division
    /// rounds to nearest. Example for 128: mode 1 gives 32, mode −1 gives 255−32 = 223, mode 2
    /// gives 128.
    /// </summary>
    internal static byte Map(int value, int mode)
    {
        if (mode == 0)
        {
            return (byte)value;
        }
        if (mode == 2)
        {
            return (byte)((value * value * (765 - 2 * value) + 32512) / 65025);
        }

        // Negative modes flip both input and result, mirroring the cube about mid-gray.
        var t = mode > 0 ? value : 255 - value;
        var output = (t * t * t + 32512) / 65025;
        return (byte)(mode > 0 ? output : 255 - output);
    }

    // ITU-R BT.709 luma gray in 16.16 fixed point over BGRA.
    internal static void Monochrome(byte[] pixels)
    {
        var index = 0;
        // Each 256-bit vector holds eight little-endian BGRA pixels as uints, so B is bits 0–7, G
        // 8–15, R 16–23 and A 24–31; the cast covers only whole vectors.
        if (Avx2.IsSupported)
        {
            var vectors = MemoryMarshal.Cast<byte, Vector256<uint>>(pixels.AsSpan());
            // 16.16 coefficients exceed AVX2's signed 16-bit VPMULLW; 32-bit
            // VPMULLD products match the scalar sums below.
            var mask = Vector256.Create(255u);
            var keepAlpha = Vector256.Create(0xFF000000u);
            var blue = Vector256.Create(13933u);
            var green = Vector256.Create(46871u);
            var red = Vector256.Create(4732u);
            var offset = Vector256.Create(32768u);
            var restore = Vector256.Create(65793u);
            foreach (ref var pixelGroup in vectors)
            {
                var b = pixelGroup & mask;
                var g = Avx2.ShiftRightLogical(pixelGroup, 8) & mask;
                // Y = (13933·R + 46871·G + 4732·B + 32768) >> 16, with R taken from bits 16–23 and
                // B from bits 0–7. The weights sum to 65536, so white stays 255 and Y never
                // exceeds 255, which keeps the copy below out of the alpha byte. Example: pure red
                // gives (13933·255 + 32768) >> 16 = 54.
                var r = Avx2.ShiftRightLogical(Avx2.MultiplyLow(Avx2.ShiftRightLogical(pixelGroup, 16) & mask, blue) +
                    Avx2.MultiplyLow(g, green) + Avx2.MultiplyLow(b, red) + offset, 16);
                // Multiplying by 0x010101 copies Y into the B, G and R bytes.
                pixelGroup = (pixelGroup & keepAlpha) | Avx2.MultiplyLow(r, restore);
            }
            // Scalar work resumes after the last whole vector of 32 bytes, which is eight pixels.
            index = vectors.Length * Vector256<byte>.Count;
        }
        // This loop handles the tail, or the whole array without AVX2; it reads index+2, so the
        // length must be a multiple of four.
        while (index < pixels.Length)
        {
            pixels[index] = pixels[index + 1] = pixels[index + 2] = (byte)((13933 * pixels[index + 2] +
                46871 * pixels[index + 1] + 4732 * pixels[index] + 32768) >> 16);
            index += 4;
        }
    }

    /// <summary>
    /// Inverts B, G and R in place by XOR with 0xFF on the three low bytes of each pixel, since
    /// 255−v equals v XOR 255. The work narrows from 32-byte vectors to 8-byte pixel pairs to one
    /// last pixel.
    /// </summary>
    internal static void Invert(byte[] pixels)
    {
        var bytes = pixels.AsSpan();
        if (Vector256.IsHardwareAccelerated)
        {
            var mask = Vector256.Create(0x00FFFFFFu);
            foreach (ref var pixelGroup in MemoryMarshal.Cast<byte, Vector256<uint>>(bytes))
            {
                pixelGroup ^= mask;
            }
            // Skips the bytes the vector loop handled; fewer than 32 remain, which is up to three
            // pixel pairs and one single pixel.
            var vectorBytes = bytes.Length / Vector256<byte>.Count * Vector256<byte>.Count;
            bytes = bytes[vectorBytes..];
        }
        var qwords = MemoryMarshal.Cast<byte, ulong>(bytes);
        foreach (ref var pixelPair in qwords)
        {
            // The zero alpha byte in the mask leaves source alpha unchanged.
            pixelPair ^= 0x00FFFFFF_00FFFFFFUL;
        }
        // When the length is a multiple of four, at most one pixel is left here.
        for (var pixel = qwords.Length * 8; pixel < bytes.Length; pixel += 4)
        {
            bytes[pixel] = (byte)(255 - bytes[pixel]);
            bytes[pixel + 1] = (byte)(255 - bytes[pixel + 1]);
            bytes[pixel + 2] = (byte)(255 - bytes[pixel + 2]);
        }
    }

    /// <summary>
    /// Builds a 256-entry table from Map once, so each channel costs one lookup instead of a
    /// multiply and divide; every fourth byte, the alpha, is left as it is.
    /// </summary>
    internal static void Apply(byte[] pixels, int mode)
    {
        Span<byte> lut = stackalloc byte[256];
        for (var value = 0; value < lut.Length; value++)
        {
            lut[value] = Map(value, mode);
        }
        for (var index = 0; index < pixels.Length; index += 4)
        {
            pixels[index] = lut[pixels[index]];
            pixels[index + 1] = lut[pixels[index + 1]];
            pixels[index + 2] = lut[pixels[index + 2]];
        }
    }
}

// A 16 px light/dark checkerboard makes transparency legible over any signal,
// without depending on a separate background.
internal static class PictureTransparency
{
    internal const int TileSize = 16;

    /// <summary>
    /// Replaces pixels with opaque output, blending color over the checkerboard by one of three
    /// weights: the source frame's alpha, the buffer's own alpha, or their product when both apply.
    /// pixels must hold width·height tightly packed BGRA values, while source rows are read at
    /// RowBytes apart.
    /// </summary>
    internal static void Composite(VideoFrame frame, byte[] pixels, bool useOutputAlpha = false)
    {
        var width = frame.Width;
        var height = frame.Height;
        var stride = width * 4;
        var hasAlpha = frame.AlphaMode != VideoAlphaMode.Opaque &&
                (frame.PixelFormat == VideoPixelFormat.Bgra8 ||
                 ExtendedRgbReader.Supports(frame.PixelFormat));
        var premultiplied = frame.AlphaMode == VideoAlphaMode.Premultiplied;
        // With no alpha source there is nothing to reveal, so only the alpha bytes are set to 255.
        if (!hasAlpha && !useOutputAlpha)
        {
            BgraPixelOperations.SetOpaqueAlpha(pixels.AsSpan(0, stride * height));
            return;
        }
        // The frame is converted to BGRA only when its alpha is used, and the finally block
        // disposes the converted frame if it is disposable.
        var bgra = hasAlpha ? VideoFrameConverter.Convert(frame, VideoPixelFormat.Bgra8) : null;
        try
        {
            // Independent rows with fixed work: worker count cannot change the
            // deterministic checkerboard or either blending policy.
            Parallel.For(0, height, ScopeParallel.Options, y =>
            {
                var sourceValues = bgra is null
                    ? ReadOnlySpan<uint>.Empty
                    : MemoryMarshal.Cast<byte, uint>(bgra.Pixels.Slice(y * bgra.RowBytes, stride));
                var values = MemoryMarshal.Cast<byte, uint>(pixels.AsSpan(y * stride, stride));
                var tileRow = y / TileSize;
                // The vector path returns how many leading pixels it blended, a multiple of eight,
                // and the scalar loop finishes the row.
                var processed = Avx2.IsSupported
                    ? BlendVectors(sourceValues, values, tileRow, useOutputAlpha, premultiplied)
                    : 0;
                for (var x = processed; x < width; x++)
                {
                    var output = values[x];
                    // Without source alpha the weight starts at 255, so under useOutputAlpha it
                    // becomes the output alpha itself: (255·a + 127)/255 = a.
                    var sourceA = sourceValues.IsEmpty ? 255 : (int)(sourceValues[x] >> 24);
                    if (useOutputAlpha)
                    {
                        sourceA = (sourceA * (int)(output >> 24) + 127) / 255;
                    }
                    var checker = ((x / TileSize + tileRow) & 1) == 0 ? 255 : 192;
                    // Premultiplied color already carries its alpha, so it is added at full
                    // weight, and zero alpha keeps any leftover color hidden. Example of 200 at
                    // alpha 128 over a 192 tile: (200·128 + 192·127 + 127)/255 = 196. Its
                    // premultiplied form 100 gives (100·255 + 24511)/255 = 196 as well.
                    var foreground = premultiplied && sourceA != 0 ? 255 : sourceA;
                    var bias = checker * (255 - sourceA) + 127;
                    values[x] = Blend((byte)output, foreground, bias) |
                        Blend((byte)(output >> 8), foreground, bias) << 8 |
                        Blend((byte)(output >> 16), foreground, bias) << 16 | 0xFF000000;
                }
            });
        }
        finally
        {
            (bgra as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// Min caps premultiplied color that exceeds its alpha. In the straight case the sum is at most
    /// 255·255 + 127 = 65152, so the cap does not bind.
    /// </summary>
    private static uint Blend(int color, int weight, int bias)
        => (uint)Math.Min(255, (color * weight + bias) / 255);

    // Copies each pixel's alpha byte into all four of its bytes.
    private static readonly Vector256<byte> expandAlpha = Vector256.Create(
        Vector128.Create((byte)0, 0, 0, 0, 4, 4, 4, 4, 8, 8, 8, 8, 12, 12, 12, 12),
        Vector128.Create((byte)0, 0, 0, 0, 4, 4, 4, 4, 8, 8, 8, 8, 12, 12, 12, 12));

    /// <summary>
    /// Blends eight pixels per step under the same weight rules as the scalar loop and returns
    /// where it stopped. Eight divides TileSize and x starts at zero, so each group lies in one
    /// tile and one checker value serves all eight.
    /// </summary>
    private static int BlendVectors(ReadOnlySpan<uint> source, Span<uint> output,
        int rowTile, bool useOutputAlpha, bool premultiplied)
    {
        var zero = Vector256<byte>.Zero;
        var full = Vector256.Create((byte)255);
        var opaqueMask = Vector256.Create(0xFF000000u);
        var x = 0;
        for (; x <= output.Length - 8; x += 8)
        {
            var backdrop = MemoryMarshal.Read<Vector256<uint>>(
                MemoryMarshal.AsBytes(output.Slice(x)));
            // Without a source, the weight is the buffer's own alpha; Composite reaches this case
            // only with useOutputAlpha set.
            var alpha = source.IsEmpty
                ? Avx2.ShiftRightLogical(backdrop, 24)
                : Avx2.ShiftRightLogical(MemoryMarshal.Read<Vector256<uint>>(
                    MemoryMarshal.AsBytes(source.Slice(x))), 24);
            if (useOutputAlpha && !source.IsEmpty)
            {
                alpha = HsvSimd.DivideBy255(
                    Avx2.MultiplyLow(alpha, Avx2.ShiftRightLogical(backdrop, 24)).AsInt32() +
                    Vector256.Create(127)).AsUInt32();
            }

            // After the shift each alpha sits in the low byte of its uint, and the per-lane
            // shuffle copies it across B, G, R and A; A is overwritten later.
            var foreground = Avx2.Shuffle(alpha.AsByte(), expandAlpha);
            var inverse = full - foreground;
            var tiles = Vector256.Create(((x / TileSize + rowTile) & 1) == 0
                ? (ushort)255 : (ushort)192);
            // Unpacking and PackUnsignedSaturate both work within 128-bit lanes, so pixels return
            // in their original order. These sums are the scalar bias, checker·(255−a) + 127.
            var imageLow = Avx2.MultiplyLow(Avx2.UnpackLow(inverse, zero).AsUInt16(), tiles) +
                Vector256.Create((ushort)127);
            var imageHigh = Avx2.MultiplyLow(Avx2.UnpackHigh(inverse, zero).AsUInt16(), tiles) +
                Vector256.Create((ushort)127);
            Vector256<byte> color;
            if (premultiplied)
            {
                // Color where alpha is zero is cleared, then bias/255 is added with saturation.
                // Because (c·255 + bias)/255 = c + bias/255, this equals the scalar Blend,
                // including its cap.
                color = Avx2.AddSaturate(backdrop.AsByte() & ~Avx2.CompareEqual(foreground, zero),
                    Avx2.PackUnsignedSaturate(
                        Divide255(imageLow).AsInt16(), Divide255(imageHigh).AsInt16()));
            }
            else
            {
                var weightedLow = Avx2.MultiplyLow(Avx2.UnpackLow(backdrop.AsByte(), zero).AsUInt16(),
                    Avx2.UnpackLow(foreground, zero).AsUInt16()) + imageLow;
                var weightedHigh = Avx2.MultiplyLow(Avx2.UnpackHigh(backdrop.AsByte(), zero).AsUInt16(),
                    Avx2.UnpackHigh(foreground, zero).AsUInt16()) + imageHigh;
                color = Avx2.PackUnsignedSaturate(
                    Divide255(weightedLow).AsInt16(), Divide255(weightedHigh).AsInt16());
            }
            var output32 = color.AsUInt32() | opaqueMask;
            MemoryMarshal.Write(MemoryMarshal.AsBytes(output.Slice(x)), in output32);
        }
        return x;
    }

    // Exact integer division by 255 for the blend sums above, which stay below 65,535.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<ushort> Divide255(Vector256<ushort> value)
        => Avx2.ShiftRightLogical(value + Vector256.Create((ushort)1) +
            Avx2.ShiftRightLogical(value, 8), 8);
}

/// <summary>
/// (CenterX, CenterY) is the view center in normalized source units, 0..1 across the frame with y
/// growing downward, and Zoom is at least 1 wherever Clamp is used.
/// </summary>
internal record struct PictureViewport(double Zoom = 1, double CenterX = .5, double CenterY = .5)
{
    internal static PictureViewport Fit => new(1, .5, .5);
    internal static PictureViewport UpperThird => new(2, .5, 1.0 / 3);
    /// <summary>
    /// Crop is the visible square of side 1/Zoom around the center; for UpperThird it spans x
    /// .25–.75 and y 1/12–7/12.
    /// </summary>
    internal Rect Crop => new(CenterX - .5 / Zoom, CenterY - .5 / Zoom, 1 / Zoom, 1 / Zoom);

    /// <summary>
    /// Sections follow a numeric keypad: 1–3 form the bottom row and 7–9 the top row, left to
    /// right, each viewed at 3x. Example: section 1 gives column 0 and row value 2, so its center
    /// is (1/6, 5/6).
    /// </summary>
    internal static PictureViewport GridSection(int section)
    {
        if (section is < 1 or > 9)
        {
            throw new ArgumentOutOfRangeException(nameof(section));
        }
        var column = (section - 1) % 3;
        var fromBottom = 2 - (section - 1) / 3;
        return new(3, (column + .5) / 3, (fromBottom + .5) / 3);
    }

    /// <summary>
    /// Adds the section's bit to the mask trimmed to nine bits, using bit 0 for section 1, because
    /// &amp; binds tighter than |. A section out of range returns 0, not the old mask.
    /// </summary>
    internal static int SectionMask(int section, int sections)
        => section is < 1 or > 9 ? 0 : sections & 0x1ff | (1 << (section - 1));

    /// <summary>
    /// Averages the centers of the selected sections and keeps the zoom of the highest-numbered
    /// one, falling back to Fit when no bit is set. Example with GridSection and mask 0b101: center
    /// (.5, 5/6) at zoom 3. The result is not clamped.
    /// </summary>
    internal static PictureViewport AverageSections(int sections,
        Func<int, PictureViewport> target)
    {
        double x = 0, y = 0, zoom = 1;
        var count = 0;
        for (var section = 1; section <= 9; section++)
        {
            if ((sections & (1 << (section - 1))) == 0)
            {
                continue;
            }
            var viewport = target(section);
            x += viewport.CenterX;
            y += viewport.CenterY;
            zoom = viewport.Zoom;
            count++;
        }
        return count == 0 ? Fit : new PictureViewport(zoom, x / count, y / count);
    }

    // Returns null ("no face") rather than guessing the center.
    internal static PictureViewport? FrameFaces(IEnumerable<Rect> faces,
        int width, int height, int faceNumber = 0)
    {
        if (width <= 0 || height <= 0)
        {
            return null;
        }
        var bounds = Rect.Empty;
        var visibleFaces = new List<Rect>();
        // Drops empty, non-finite or non-positive rectangles and keeps only the part of each face
        // inside the frame.
        foreach (var raw in faces)
        {
            if (raw.IsEmpty || !double.IsFinite(raw.X) || !double.IsFinite(raw.Y) ||
                !double.IsFinite(raw.Width) || !double.IsFinite(raw.Height) ||
                raw.Width <= 0 || raw.Height <= 0)
            {
                continue;
            }
            var visible = Rect.Intersect(raw, new Rect(0, 0, width, height));
            if (!visible.IsEmpty && visible.Width > 0 && visible.Height > 0)
            {
                visibleFaces.Add(visible);
            }
        }
        // A positive faceNumber picks one face, or null when there are too few; zero or below
        // frames the union of all faces.
        if (faceNumber > 0)
        {
            // Faces are numbered left to right by their centers; equal
            // horizontal centers are ordered top to bottom.
            if (faceNumber > visibleFaces.Count)
            {
                return null;
            }
            bounds = visibleFaces.OrderBy(face => face.X + face.Width / 2d)
                .ThenBy(face => face.Y + face.Height / 2d)
                .ElementAt(faceNumber - 1);
        }
        else
        {
            foreach (var visible in visibleFaces)
            {
                // Union with the starting Rect.Empty yields the first face; if no faces are
                // visible, bounds stays empty and null is returned.
                bounds.Union(visible);
            }
        }
        if (bounds.IsEmpty)
        {
            return null;
        }

        // Pad the faces by 18% on each side; the zoom stays between 1x and 4x.
        bounds.Inflate(bounds.Width * .18, bounds.Height * .18);
        bounds.Intersect(new Rect(0, 0, width, height));
        // The zoom fits the padded box in both directions. Example: on 1920×1080 a 100×100 face
        // pads to 136×136, so min(14.1, 7.9) is capped at 4.
        var zoom = Math.Clamp(Math.Min(width / bounds.Width, height / bounds.Height), 1, 4);

        // Lower the view center by 4% of the visible height for headroom,
        // but no further than the spare vertical space allows.
        var visibleHeight = height / zoom;
        var verticalHeadroom = Math.Max(0, (visibleHeight - bounds.Height) / 2);
        var targetX = bounds.Left + bounds.Width / 2;
        // Continuing the example: the visible height is 270 and the spare space is (270−136)/2 =
        // 67, so the center drops by 10.8 pixels.
        var targetY = bounds.Top + bounds.Height / 2 +
            Math.Min(visibleHeight * .04, verticalHeadroom);
        return Clamp(zoom, targetX / width, targetY / height);
    }

    /// <summary>
    /// Each step scales by 1.25, and limiting steps to ±100 keeps Math.Pow finite.
    /// </summary>
    internal PictureViewport ZoomAt(int steps, Point anchor)
        => ZoomBy(Math.Pow(1.25, Math.Clamp(steps, -100, 100)), anchor);

    /// <summary>
    /// Clamps the zoom to 1x–16x while keeping the source point under anchor fixed; anchor runs
    /// 0..1 across the current view. That point is Center + x/Zoom before and newCenter + x/zoom
    /// after, which gives the shift below. Example: going from zoom 1 to 2 at anchor (1, .5) sets
    /// CenterX to .75, pinning the right edge.
    /// </summary>
    internal PictureViewport ZoomBy(double factor, Point anchor)
    {
        if (!double.IsFinite(factor) || factor <= 0 || !double.IsFinite(anchor.X) ||
            !double.IsFinite(anchor.Y))
        {
            return this;
        }
        var zoom = Math.Clamp(Zoom * factor, 1, 16);
        var x = Math.Clamp(anchor.X, 0, 1) - .5;
        var y = Math.Clamp(anchor.Y, 0, 1) - .5;
        var ratio = 1 / Zoom - 1 / zoom;
        return Clamp(zoom, CenterX + x * ratio, CenterY + y * ratio);
    }

    /// <summary>
    /// movement is in view units, so dividing by Zoom converts it to source units; it is subtracted
    /// so the picture follows the drag.
    /// </summary>
    internal PictureViewport Pan(Vector movement)
        => Clamp(Zoom, CenterX - movement.X / Zoom, CenterY - movement.Y / Zoom);

    /// <summary>
    /// Keeps the center at least half a crop from each edge so Crop stays within 0..1; at zoom 1
    /// the center is pinned to .5.
    /// </summary>
    private static PictureViewport Clamp(double zoom, double x, double y)
    {
        var half = .5 / zoom;
        return new PictureViewport(zoom, Math.Clamp(x, half, 1 - half),
            Math.Clamp(y, half, 1 - half));
    }
}

internal static class PictureZebraPattern
{
    internal const int Period = 16;
    /// <summary>
    /// A tick is 100 ns, so the phase advances every 125 ms and wraps after 16 steps, every two
    /// seconds; the mask requires Period to be a power of two.
    /// </summary>
    internal static int Phase(TimeSpan timestamp)
        => (int)((timestamp.Ticks / 1_250_000L) & (Period - 1));

    /// <summary>
    /// The transparent square sets the drawing's bounds to the full tile, so Stretch.Fill maps it
    /// exactly onto the Viewport. The white shapes are bounded by parallel diagonals and form
    /// stripes when tiled. Only the drawing is frozen, because the brush's Viewport changes on
    /// every frame.
    /// </summary>
    internal static DrawingBrush CreateHighlightBrush()
    {
        var drawing = new DrawingGroup();
        drawing.Children.Add(new GeometryDrawing(Brushes.Transparent, null,
            new RectangleGeometry(new Rect(0, 0, Period, Period))));
        drawing.Children.Add(new GeometryDrawing(Brushes.White, null,
            Geometry.Parse("M 0,0 H 8 L 0,8 Z M 16,0 V 8 L 8,16 H 0 Z")));
        drawing.Freeze();
        var brush = new DrawingBrush(drawing)
        {
            TileMode = TileMode.Tile,
            ViewportUnits = BrushMappingMode.Absolute,
            Stretch = Stretch.Fill
        };
        return brush;
    }

    // DrawingBrush.ViewportUnits=Absolute keeps the moving unit independent of the
    // scaled output rectangle. Its x=0 edge is source pixel 0, so panning shifts
    // by the visible crop's fractional source offset; zoom scales by source/output.
    internal static void PositionHighlightBrush(DrawingBrush brush, Rect bounds, Rect crop,
        int sourceWidth, int sourceHeight, int phase)
    {
        // These are output pixels per source pixel in each direction. Example: a 960-wide bounds
        // showing half of 1920 source pixels gives scale 1, and crop.X .25 with phase 4 puts the
        // tile origin 484 pixels left of bounds.X.
        var renderScale = bounds.Width / (sourceWidth * crop.Width);
        var clippedScale = bounds.Height / (sourceHeight * crop.Height);
        brush.Viewport = new Rect(bounds.X - (crop.X * sourceWidth + phase) * renderScale,
            bounds.Y - crop.Y * sourceHeight * clippedScale,
            Period * renderScale,
            Period * clippedScale);
    }
}

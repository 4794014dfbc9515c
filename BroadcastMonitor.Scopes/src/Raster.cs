/*
 * Drawing helpers for 4-byte BGRA pixel buffers: alpha-blending a single pixel, Bresenham lines
 * built on that blend, and text drawn through ScopeText.
 */
namespace BroadcastMonitor.Scopes;

internal static class Raster
{
    public static void Clear(byte[] pixels, byte value = 0) => Array.Fill(pixels, value);

    public static void Blend(byte[] pixels, int width, int height,
        int x, int y, byte b, byte g, byte r, byte alpha, bool transparent = false)
    {
        // The uint casts reject negative and too-large coordinates in one compare each, so parts
        // of a line beyond the canvas are skipped.
        if ((uint)x >= (uint)width || (uint)y >= (uint)height)
        {
            return;
        }

        var offset = (y * width + x) * 4;
        int invertedAlpha = 255 - alpha;
        // Integer blend: black under colour 255 at alpha 180 gives (0·75 + 255·180)/255 = 180.
        pixels[offset] = (byte)((pixels[offset] * invertedAlpha + b * alpha) / 255);
        pixels[offset + 1] = (byte)((pixels[offset + 1] * invertedAlpha + g * alpha) / 255);
        pixels[offset + 2] = (byte)((pixels[offset + 2] * invertedAlpha + r * alpha) / 255);
        // In transparent mode alpha builds up: existing 100 under a new 180 gives 180 + 100·75/255
        // = 209. Otherwise the pixel becomes opaque.
        pixels[offset + 3] = transparent
            ? (byte)(alpha + pixels[offset + 3] * invertedAlpha / 255)
            : (byte)255;
    }

    public static void GridLine(byte[] pixels, int width, int height,
        int x1, int y1, int x2, int y2, bool transparent = false)
        => Line(pixels, width, height, x1, y1, x2, y2, 48, 58, 48, 180, transparent);

    public static void Line(byte[] pixels, int width, int height,
        int x1, int y1, int x2, int y2, byte b, byte g, byte r, byte alpha, bool transparent = false)
    {
        // Integer Bresenham covering every direction. With deltaY negative, a single error term
        // chooses x, y or both steps, and both endpoints are drawn.
        var deltaX = Math.Abs(x2 - x1);
        int stepX = x1 < x2 ? 1 : -1;
        var deltaY = -Math.Abs(y2 - y1);
        int stepY = y1 < y2 ? 1 : -1;
        var error = deltaX + deltaY;
        while (true)
        {
            Blend(pixels, width, height, x1, y1, b, g, r, alpha, transparent);
            if (x1 == x2 && y1 == y2)
            {
                break;
            }

            var doubleError = error * 2;
            // Both branches can fire in one pass, which gives a diagonal step.
            if (doubleError >= deltaY)
            {
                error += deltaY;
                x1 += stepX;
            }

            if (doubleError <= deltaX)
            {
                error += deltaX;
                y1 += stepY;
            }
        }
    }

    public static int TextHeight(int scale = 1) => ScopeText.Height(scale);

    public static void Text(byte[] pixels, int width, int height,
        int x, int y, string text, int scale = 1, bool transparent = false)
        => ScopeText.Draw(pixels, width, height, x, y, text, scale, transparent, 100);
}

/*
 * Colour options for scope traces, with a CPU pass that applies them to pixel bytes in place.
 * WhiteTrace affects neither Active nor Apply.
 */
namespace BroadcastMonitor.Scopes;

internal record struct ScopeColorInspection(
    bool Monochrome = false,
    bool Invert = false,
    bool WhiteTrace = false)
{
    internal bool Active => Monochrome || Invert;

    /// <summary>
    /// Works on 4-byte pixels and changes only the first three bytes: monochrome sets them to their
    /// maximum, then invert subtracts each from 255, so (10, 200, 50) becomes (55, 55, 55).
    /// </summary>
    internal void Apply(Span<byte> pixels)
    {
        if (!Active) return;
        for (var index = 0; index < pixels.Length; index += 4)
        {
            if (Monochrome)
                pixels[index] = pixels[index + 1] = pixels[index + 2] =
                    Math.Max(pixels[index], Math.Max(pixels[index + 1], pixels[index + 2]));
            if (Invert)
            {
                pixels[index] = (byte)(255 - pixels[index]);
                pixels[index + 1] = (byte)(255 - pixels[index + 1]);
                pixels[index + 2] = (byte)(255 - pixels[index + 2]);
            }
        }
    }
}

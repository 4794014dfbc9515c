/*
 * Precomputes a 256×256 byte table that darkens a code by up to 20% as halo rises, reaching full
 * effect from halo 32 on; Apply expects both inputs in 0 to 255.
 */
namespace BroadcastMonitor.Scopes;

internal static class WaveformBackgroundShade
{
    private static readonly byte[] Table = CreateTable();

    private static byte[] CreateTable()
    {
        byte[] values = new byte[65_536];
        for (int halo = 0; halo < 256; ++halo)
        for (int code = 0; code < 256; ++code)
            values[halo * 256 + code] = (byte)(code * (1 - .20 * Math.Min(1, halo * 8d / 255)));
        return values;
    }

    internal static byte Apply(int code, int halo) => Table[halo * 256 + code];
}

/*
 * Builds two tables once for a given radius and magnification by asking a NativeFixedVectorscope
 * to round every possible opponent-axis value, so TryProject maps a pixel to x and y with two
 * array reads.
 */
using System.Runtime.CompilerServices;
namespace BroadcastMonitor.Scopes;

/// <summary>Precomputed opponent-axis projections of a fixed-point vectorscope,
/// indexed by g - b and 2r - g - b.</summary>
sealed class OpponentProjectionLookup
{
    internal int Radius { get; }
    internal double Magnification { get; }
    /// <summary>
    /// The 131071 entries cover g - b from -65535 to 65535, and the vertical table's 262141 entries
    /// cover 2r - g - b from -131070 to 131070, so channels must lie in 0..65535.
    /// </summary>
    readonly int[] horizontal = new int[(1 << 16) * 2 - 1];
    readonly int[] vertical = new int[(1 << 17) * 2 - 3];
    internal OpponentProjectionLookup(int radius, double magnification)
    {
        Radius = radius;
        Magnification = magnification;
        var owner = new NativeFixedVectorscope(true, radius, magnification);
        for (var h = 0; h < horizontal.Length; ++h)
            horizontal[h] = owner.RoundOpponentAxis(h - 65535, true, out var coordinate)
                ? (int)coordinate : int.MinValue;
        for (var v = 0; v < vertical.Length; ++v)
            vertical[v] = owner.RoundOpponentAxis(v - 131070, false, out var coordinate)
                ? (int)coordinate : int.MinValue;
    }    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal bool TryProject(int r, int g, int b, out long x, out long y)
    {
        var up = horizontal[g - b + 65535];
        var vp = vertical[2 * r - g - b + 131070];
        x = up; y = vp;
        // int.MinValue marks a value the vectorscope declined to round; x and y are written either
        // way.
        return up != int.MinValue && vp != int.MinValue;
    }

}

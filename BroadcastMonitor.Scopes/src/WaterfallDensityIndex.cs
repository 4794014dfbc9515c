/*
 * Turns a density byte buffer into an occupancy bitmask with one bit per byte, set where the byte
 * is nonzero; with weighted set, the first 73,728 bytes are skipped and bit numbering starts after
 * them. A 256-bit vector loop tests 32 bytes at a time, and a scalar loop handles the tail, or the
 * whole buffer when vectors are unavailable.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;

namespace BroadcastMonitor.Scopes;

internal static class WaterfallDensityIndex
{
    internal static ulong[] Build(byte[] density, bool weighted, bool simd = true)
    {
        var offset = weighted ? 73_728 : 0;
        var end = density.Length - offset;
        var mask = new ulong[(end + 63) / 64];
        var index = 0;

        if (simd && Vector256.IsHardwareAccelerated)
        {
            ref var reference = ref MemoryMarshal.GetArrayDataReference(density);
            for (; index <= end - Vector256<byte>.Count; index += Vector256<byte>.Count)
            {
                var values = Vector256.LoadUnsafe(ref reference, (nuint)(offset + index));
                var empty = Vector256.Equals(values, Vector256<byte>.Zero);
                for (var occupied = ~Vector256.ExtractMostSignificantBits(empty); occupied != 0; occupied &= occupied - 1)
                {
                    var bin = index + BitOperations.TrailingZeroCount(occupied);
                    // Bit `bin` lives in word bin / 64 at position bin % 64, so bin 70 sets word
                    // 1, bit 6.
                    mask[bin >> 6] |= 1UL << (bin & 63);
                }
            }
        }

        for (; index < end; index++)
            if (density[offset + index] != 0)
                mask[index >> 6] |= 1UL << (index & 63);

        return mask;
    }
}

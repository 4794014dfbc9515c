/*
 * Unpacks part of a video row into 32-bit lanes of luma, Cb and Cr, repeating each chroma value
 * for the two pixels that share it. V210 rows yield six pixels from one 16-byte group. Every other
 * format is read as 8-bit interleaved bytes for eight pixels, with chroma in even bytes and luma
 * in odd ones.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal static class NativeYuvSimd
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void Read(
        ReadOnlySpan<byte> row,
        int x,
        VideoPixelFormat format,
        out Vector256<int> yy,
        out Vector256<int> cb,
        out Vector256<int> cr)
    {
        if (format == VideoPixelFormat.V210)
        {
            // x / 6 picks the group holding pixel x, so output always starts at that group's first
            // pixel. The 16 bytes are four words, each with three 10-bit fields at shifts 0, 10
            // and 20.
            var group = Vector256.Create(
                Vector128.AsUInt32(Vector128.LoadUnsafe(
                    ref MemoryMarshal.GetReference(row.Slice(x / 6 * 16, 16)))),
                Vector128<uint>.Zero);
            // Only lanes 0 to 5 carry pixels: luma comes from word 0 at shift 10, word 1 at 0 and
            // 20, word 2 at 10, and word 3 at 0 and 20. Lanes 6 and 7 repeat word 0's low field.
            var sourceLanes = Vector256.Create(0, 1, 1, 2, 3, 3, 0, 0);
            var yShift = Vector256.Create(10u, 0, 20u, 10, 0, 20, 0, 0);
            var chroma = Vector256.Create(0, 0, 1, 1, 2, 2, 0, 0);
            var crLanes = Vector256.Create(0, 0, 2, 2, 3, 3, 0, 0);
            var cbShift = Vector256.Create(0u, 0, 10, 10, 20, 20, 0, 0);
            var crShift = Vector256.Create(20u, 20, 0, 0, 10, 10, 0, 0);
            var mask = Vector256.Create(0x3ff);
            var regrouped = Avx2.PermuteVar8x32(
                Vector256.AsInt32(group), sourceLanes);
            yy = Vector256.AsInt32(Avx2.ShiftRightLogicalVariable(
                regrouped.AsUInt32(), yShift)) & mask;
            cb = Vector256.AsInt32(Avx2.ShiftRightLogicalVariable(
                Avx2.PermuteVar8x32(Vector256.AsInt32(group), chroma)
                    .AsUInt32(),
                cbShift)) & mask;
            cr = Vector256.AsInt32(Avx2.ShiftRightLogicalVariable(
                Avx2.PermuteVar8x32(Vector256.AsInt32(group), crLanes)
                    .AsUInt32(),
                crShift)) & mask;
            return;
        }

        // x must be even so the 16 bytes start on a chroma byte. Slice also throws when fewer than
        // 16 bytes remain after byte 2x.
        if ((x & 1) != 0)
            throw new ArgumentOutOfRangeException(nameof(x));
        var source = Vector128.LoadUnsafe(
            ref MemoryMarshal.GetReference(row.Slice(x * 2, 16)));
        // Shuffle index 128 has its high bit set and writes zero, so only the low eight bytes are
        // filled; ConvertToVector256Int32 zero-extends those eight.
        var y = Ssse3.Shuffle(source, Vector128.Create(
            (byte)1, 3, 5, 7, 9, 11, 13, 15, 128, 128, 128, 128, 128, 128,
            128, 128));
        var u = Ssse3.Shuffle(source, Vector128.Create(
            (byte)0, 0, 4, 4, 8, 8, 12, 12, 128, 128, 128, 128, 128, 128,
            128, 128));
        var v = Ssse3.Shuffle(source, Vector128.Create(
            (byte)2, 2, 6, 6, 10, 10, 14, 14, 128, 128, 128, 128, 128, 128,
            128, 128));
        yy = Avx2.ConvertToVector256Int32(y);
        cb = Avx2.ConvertToVector256Int32(u);
        cr = Avx2.ConvertToVector256Int32(v);
    }
}

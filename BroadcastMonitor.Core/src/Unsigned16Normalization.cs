/*
 * Halves every native-order 16-bit sample in place with round-half-up, (v+1)>>1. Depending on
 * maximumVectorBytes and hardware support, it uses AVX2 averaging, a 128-bit shift-and-add, or
 * scalar code. The vector paths handle whole vectors and leave the tail to the scalar loop.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace BroadcastMonitor.Core;

internal static class Unsigned16Normalization
{
	[MethodImpl(MethodImplOptions.AggressiveOptimization)]
	internal static void Normalize(Span<byte> pixels, int maximumVectorBytes = 32)
	{
		switch (maximumVectorBytes)
		{
			// 0 forces the scalar loop.
			case 0 or 16 or 32: break;
			default: throw new ArgumentOutOfRangeException(nameof(maximumVectorBytes));
		}
		if (maximumVectorBytes >= 32 && Avx2.IsSupported)
		{
			var vectors = MemoryMarshal.Cast<byte, Vector256<ushort>>(pixels);
			var zero = Vector256<ushort>.Zero;
			int i = 0;
			for (; i <= vectors.Length - 4; i += 4)
			{
				// Average computes (a+b+1)>>1 per lane, so averaging with zero equals the scalar
				// result; e.g. 3 becomes 2. The loop is unrolled four vectors at a time.
				vectors[i] = Avx2.Average(vectors[i], zero);
				vectors[i + 1] = Avx2.Average(vectors[i + 1], zero);
				vectors[i + 2] = Avx2.Average(vectors[i + 2], zero);
				vectors[i + 3] = Avx2.Average(vectors[i + 3], zero);
			}
			for (; i < vectors.Length; i++) vectors[i] = Avx2.Average(vectors[i], zero);
			pixels = pixels[(vectors.Length * Vector256<byte>.Count)..];
		}
		else if (maximumVectorBytes >= 16 && Vector128.IsHardwareAccelerated)
		{
			var vectors = MemoryMarshal.Cast<byte, Vector128<ushort>>(pixels);
			// Use the same unsigned half-up result as the scalar path; an AND keeps bit 0
			// by construction instead of depending on a hardware rounding mode.
			var rounding = Vector128.Create((ushort)1);
			// v>>1 plus the low bit equals (v+1)>>1 without overflowing, so 65535 gives 32768.
			foreach (ref var vector in vectors) vector = (vector >> 1) + (vector & rounding);
			pixels = pixels[(vectors.Length * Vector128<byte>.Count)..];
		}
		// The int promotion keeps 65535+1 from wrapping. A trailing odd byte is not part of any
		// ushort and stays unchanged.
		foreach (ref var value in MemoryMarshal.Cast<byte, ushort>(pixels)) value = (ushort)((value + 1) >> 1);
	}
}

using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

// Exact vector classifier for the on-picture signal monitor. It reproduces the scalar
// NativeVideoSample tests lane for lane: integer illegal-code masks, then floating-point
// RGB from the frame's decode weights for the super/sub-legal checks.
internal readonly struct YuvComplianceBatch
{
	private const double RgbEpsilon = 1e-9;
	// Opaque red in BGRA.
	private const uint ViolationColor = 0xFFFF0000u;
	private readonly Vector256<int> codeLow, yHigh, cHigh, cCenter;
	private readonly Vector256<double> yRange, cRange, redCr, blueCb, kr, kb, greenRange;
	private readonly Vector256<double> rgbLow, rgbHigh;
	internal int Width { get; }

	internal YuvComplianceBatch(VideoFrame frame)
	{
		// A 4:2:2 row is processed six pixels per vector, other formats eight; this width also
		// marks which formats use 10-bit codes.
		Width = frame.PixelFormat == VideoPixelFormat.V210 ? 6 : 8;
		// The 4:2:2 path works in codes four times the 8-bit ones, so 16 becomes 64 and 235
		// becomes 940.
		int scale = Width == 6 ? 4 : 1;
		codeLow = Vector256.Create(16 * scale);
		yHigh = Vector256.Create(235 * scale);
		cHigh = Vector256.Create(240 * scale);
		cCenter = Vector256.Create(128 * scale);
		yRange = Vector256.Create(219.0 * scale);
		cRange = Vector256.Create(224.0 * scale);
		(double R, double B) = VideoInspectionAnalysis.DecodeWeights(frame.ColorSpace);
		{ double kr = R, kb = B; this.kr = Vector256.Create(kr); this.kb = Vector256.Create(kb); redCr = Vector256.Create(2 * (1 - kr)); blueCb = Vector256.Create(2 * (1 - kb)); greenRange = Vector256.Create(1 - kr - kb); }
		// The epsilon lets rounding noise at exactly 0 or 1 pass the range test, matching the
		// scalar check in Violates.
		rgbLow = Vector256.Create(-RgbEpsilon);
		rgbHigh = Vector256.Create(1 + RgbEpsilon);
	}

	/// <summary>
	/// The scalar rule the vector path must agree with, so that both paths flag the same pixels.
	/// </summary>
	internal static bool Violates(NativeVideoSample sample) =>
		sample.IllegalCodes ||
		sample.MinimumRgb < -RgbEpsilon || sample.MaximumRgb > 1 + RgbEpsilon;

	// Writes the compliance picture row by row, in parallel bands for large frames, using the
	// vector classifier where AVX2 is available and the scalar sample for the remaining pixels.
	internal static void ApplyPicture(VideoFrame frame, byte[] output)
	{
		YuvComplianceBatch classifier = new(frame);
		bool simd = Avx2.IsSupported;
		void row(int y)
		{
			ReadOnlySpan<byte> source = frame.Pixels.Slice(y * frame.RowBytes, frame.RowBytes);
			Span<uint> destination = MemoryMarshal.Cast<byte, uint>(
				output.AsSpan(y * frame.Width * 4, frame.Width * 4));
			int x = 0;
			if (simd)
			{
				// Only whole vector groups run here; the scalar loop below picks up the leftover
				// pixels, e.g. a 1920-wide 4:2:2 row leaves 0 and a 1921-wide row leaves 1.
				for (int step = classifier.Width; x <= frame.Width - step; x += step)
					for (uint bits = (uint)classifier.Violations(source, x, frame.PixelFormat); bits != 0; bits &= bits - 1)
						destination[x + System.Numerics.BitOperations.TrailingZeroCount(bits)] = ViolationColor;
			}
			// Pixels that do not violate are left unchanged in output; only violations are
			// written.
			for (; x < frame.Width; x++)
				if (Violates(VideoInspectionAnalysis.Read(frame, source, x, false)))
					destination[x] = ViolationColor;
		}
		// Runs bands in parallel only from 921600 pixels upward (for example 1280x720) and only
		// when more than one degree of parallelism is allowed.
		if (ScopeParallel.MaxDegree > 1 && (long)frame.Width * frame.Height >= 921600L)
			Parallel.For(0, frame.Height, ScopeParallel.Options, row);
		else for (int y = 0; y < frame.Height; y++) row(y);
	}

	// Returns a bit per lane (lane i = 1 << i) set when the pixel at x violates.
	internal int Violations(ReadOnlySpan<byte> row, int x, VideoPixelFormat format)
	{
		NativeYuvSimd.Read(row, x, format, out Vector256<int> Y, out Vector256<int> CB, out Vector256<int> CR);
		Vector256<int> illegal = Avx2.CompareGreaterThan(codeLow, Avx2.Min(Y, Avx2.Min(CB, CR)))
			| Avx2.CompareGreaterThan(Y, yHigh)
			| Avx2.CompareGreaterThan(Avx2.Max(CB, CR), cHigh);
		int full = (1 << Width) - 1;
		// The mask keeps only the lanes that hold real pixels, so the unused lanes 6 and 7 of a
		// 4:2:2 group are dropped.
		int bits = Avx.MoveMask(illegal.AsSingle()) & full;
		// When every lane already has an illegal code, the floating-point RGB test is skipped.
		if (bits == full) return bits;
		// Codes are shifted to a zero black level and zero-centred chroma before the RGB
		// conversion.
		Y -= codeLow; CB -= cCenter; CR -= cCenter;
		// Each half of four lanes is converted only when at least one of its lanes has not already
		// been flagged.
		if ((bits & 0x0F) != 0x0F) bits |= Outside(Y.GetLower(), CB.GetLower(), CR.GetLower());
		if ((bits & (full & 0xF0)) != (full & 0xF0)) bits |= Outside(Y.GetUpper(), CB.GetUpper(), CR.GetUpper()) << 4;
		return bits & full;
	}

	// Four lanes, same expression order as NativeVideoSample.Convert.
	private int Outside(Vector128<int> y, Vector128<int> cb, Vector128<int> cr)
	{
		Vector256<double> luma = Avx.Divide(Avx.ConvertToVector256Double(y), yRange);
		Vector256<double> blue = luma + blueCb * Avx.Divide(Avx.ConvertToVector256Double(cb), cRange);
		Vector256<double> red = luma + redCr * Avx.Divide(Avx.ConvertToVector256Double(cr), cRange);
		// Green is solved from the luma equation; the order of operations follows the scalar code
		// so the rounding matches.
		Vector256<double> green = Avx.Divide(luma - kr * red - kb * blue, greenRange);
		Vector256<double> minimum = Avx.Min(red, Avx.Min(green, blue));
		Vector256<double> maximum = Avx.Max(red, Avx.Max(green, blue));
		return Avx.MoveMask(Avx.CompareLessThan(minimum, rgbLow) | Avx.CompareGreaterThan(maximum, rgbHigh));
	}
}

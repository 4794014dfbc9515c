using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace BroadcastMonitor.Scopes;

internal sealed record AudioSurroundReading(double[] Levels, double[][] Correlations)
{
    public static AudioSurroundReading Empty { get; } = new([], []);
}

/// <summary>
/// Holds the latest per-channel levels and channel-pair correlations.
/// </summary>
internal sealed class AudioSurroundAnalysis
{
    private double[] sums = [], powers = [], products = [];
    private Vector128<int>[] pairFirst = [], pairSecond = [];
    private readonly bool simd;
    private long frames, count;
    private int rate, selectedRow, selectedColumn;
    private (int A, int B)[] pairs = [];
    private AudioSurroundReading reading = AudioSurroundReading.Empty;

    /// <summary>
    /// The vector path needs AVX2 as well as the caller's consent.
    /// </summary>
    public AudioSurroundAnalysis(bool useSimd = true) =>
        simd = useSimd && Avx2.IsSupported;
    public AudioSurroundReading Reading => reading;
}

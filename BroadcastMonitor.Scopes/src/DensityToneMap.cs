/*
 * Maps raw density counts to small integer strengths through tables built from
 * VectorscopeDensity.Strength for one gain, intensity and contrast setting. Configure
 * binary-searches the long range for the lowest density reaching each strength, then fills a
 * 14336-entry lookup indexed by a log-linear code of the density. Strength uses that lookup as a
 * first guess and steps up through the thresholds. Before Configure, every density maps to zero.
 */
using System.Numerics;

namespace BroadcastMonitor.Scopes;

internal sealed class DensityToneMap
{
    /// <summary>
    /// thresholds[s] is the smallest density whose strength is at least s; index 0 stays 0.
    /// </summary>
    private long[] thresholds = new long[1];
    private readonly byte[] buckets = new byte[14 * 1024];
    private int gain = -1;
    private int intensity = -1;
    private int contrast = -1;
    internal ReadOnlySpan<long> Transitions => thresholds;

    internal void Configure(int sampleGain, int intensityPercent, int contrastPercent = 0)
    {
        if (sampleGain < 1 || intensityPercent < 0 || intensityPercent > 300 ||
            contrastPercent < 0 || contrastPercent > 100) throw new ArgumentOutOfRangeException();
        if (gain == sampleGain && intensity == intensityPercent && contrast == contrastPercent) return;
        gain = sampleGain;
        intensity = intensityPercent;
        contrast = contrastPercent;
        int maxStrength = VectorscopeDensity.Strength(long.MaxValue, gain, intensity, contrast);
        thresholds = new long[maxStrength + 1];
        for (int strength = 1; strength <= maxStrength; strength++)
        {
            long low = 0, high = long.MaxValue, result;
            // The search relies on VectorscopeDensity.Strength never falling as density rises.
            while (low < high)
            {
                long candidate = low + (high - low) / 2;
                if (VectorscopeDensity.Strength(candidate, gain, intensity, contrast) >= strength) high = candidate;
                else low = candidate + 1;
            }
            result = low;
            thresholds[strength] = result;
        }
        for (int code = 0; code < buckets.Length; code++)
        {
            // Codes below 256 stand for themselves, and each later block of 256 codes covers a
            // doubled range at half the resolution. Code 756 gives shift 1 and sample (256+244)<<1
            // = 1000, the lowest density that encodes to 756.
            int shift = Math.Max(0, (code >> 8) - 1);
            long sample = code < 256 ? code : (256 + (code & 255L)) << shift;
            buckets[code] = (byte)Search(sample);
        }
    }

    internal int Strength(long density)
    {
        if (density <= 0) return 0;
        // Keeps the top nine bits: density 1000 has Log2 9, so shift 1 and code 256+500 = 756. The
        // largest long gives shift 54 and code 14335, the last bucket.
        int shift = Math.Max(0, BitOperations.Log2((ulong)density) - 8);
        int code = (shift << 8) + (int)(density >> shift);
        int strength = buckets[code];
        while (strength + 1 < thresholds.Length && density >= thresholds[strength + 1]) strength++;
        return strength;
    }

    private int Search(long density)
    {
        // Returns the largest index whose threshold does not exceed density; thresholds[0] being 0
        // keeps low valid for any non-negative density.
        if (density >= thresholds[^1]) return thresholds.Length - 1;
        int low = 0, high = thresholds.Length - 1;
        while (low + 1 < high)
        {
            int middle = (low + high) >> 1;
            if (density >= thresholds[middle]) low = middle; else high = middle;
        }
        return low;
    }
}

/*
 * Analyses one block of audio for speech-band balance, tonality and acoustic-feedback tones. Add
 * fills the block sample by sample. Complete windows it, runs an in-place radix-2 FFT and derives
 * low-frequency and speech-band power. It then finds narrow peaks and tracks them across calls
 * through the previous list, reporting a peak once it has held a steady level for
 * MinimumFeedbackSeconds of consecutive blocks. Complete must therefore be called once per block,
 * in order.
 */
using System.Numerics;

namespace BroadcastMonitor.Scopes;

internal sealed class AudioFeedbackAnalysis
{
    private double[] samples = [];
    private Complex[] spectrum = [];
    private double[] magnitudes = [];
    internal double[] SpeechBands { get; } = new double[8];
    internal double LowFrequencyPower { get; private set; }
    internal double SpeechPower { get; private set; }
    internal double TonalFraction { get; private set; }
    /// <summary>
    /// Holds the peaks from the prior call with their accumulated seconds and last dB levels; the
    /// list is replaced wholesale each call, so a peak missed once starts over.
    /// </summary>
    private List<(double Frequency, double Since, double[] Powers)> previous = [];
    internal const double MinimumFeedbackSeconds = 0.5;
    internal const double SteadyAmplitudeToleranceDb = 1;

    public void Add(double sample, int frame, int count)
    {
        // A new length reallocates the buffer, discarding earlier samples.
        if (samples.Length != count) samples = new double[count];
        samples[frame] = sample;
    }

    public double[] Complete(int sampleRate, double meanPower)
    {
        // Near-silence clears every output and the tracked peaks, so any feedback timing restarts.
        if (meanPower <= 1e-20)
        {
            SpeechPower = TonalFraction = LowFrequencyPower = 0;
            Array.Clear(SpeechBands); previous.Clear();
            return [];
        }
        // The block is zero-padded to the next power of two; for example, 4800 frames give an
        // 8192-point transform.
        int frames = samples.Length, fft = 1; while (fft < frames) fft <<= 1;
        if (spectrum.Length != fft) spectrum = new Complex[fft];
        // Hann-windowed power: the window's own power correction factor,
        // and its mean-subtracted samples, are captured in the same pass
        // that fills the transform's input.
        double coherentGain = 0, normalized = 0, mean = samples.Average();
        // natural counts in bit-reversed order by adding one from the top bit, so each input lands
        // at its reversed index as the butterflies need; with 8 points, input 3 goes to slot 6.
        for (int shuffled = 0, natural = 0; shuffled < fft; shuffled++)
        {
            if (shuffled > 0)
            {
                int bit = fft >> 1;
                while ((natural & bit) != 0) { natural ^= bit; bit >>= 1; }
                natural ^= bit;
            }
            if (shuffled < frames)
            {
                double hann = 0.5 - 0.5 * Math.Cos(2 * Math.PI * shuffled / (frames - 1));
                normalized += hann * hann; coherentGain += hann;
                spectrum[natural] = new Complex((samples[shuffled] - mean) * hann, 0);
            }
            else spectrum[natural] = Complex.Zero;
        }
        // Iterative radix-2 Cooley-Tukey butterflies.
        for (int size = 2; size <= fft; size <<= 1)
        {
            Complex twiddle = Complex.FromPolarCoordinates(1, -2 * Math.PI / size);
            for (int start = 0; start < fft; start += size)
            {
                Complex factor = Complex.One;
                for (int k = 0; k < size / 2; k++)
                {
                    Complex low = spectrum[start + k];
                    Complex high = factor * spectrum[start + k + size / 2];
                    spectrum[start + k] = low + high;
                    spectrum[start + k + size / 2] = low - high;
                    factor *= twiddle;
                }
            }
        }
        if (magnitudes.Length != fft / 2 + 1) magnitudes = new double[fft / 2 + 1];
        for (int bin = 0; bin < magnitudes.Length; bin++) magnitudes[bin] = spectrum[bin].Magnitude;
        var candidates = new List<(int Bin, double Frequency, double Specific)>();
        double resolution = (double)sampleRate / fft;
        int narrowHalf = Math.Max(3, (int)Math.Ceiling(25 / resolution));
        SpeechPower = LowFrequencyPower = 0;
        Array.Clear(SpeechBands);
        var strongest = new List<(int Bin, double Power)>();
        // Gives one-sided power per bin normalised by the window's energy, so summed bins give
        // band power.
        double scale = 2.0 / (fft * normalized);
        for (int bin = 1; bin < fft / 2; bin++)
        {
            double frequency = bin * resolution, power = magnitudes[bin] * magnitudes[bin] * scale;
            if (frequency >= 5 && frequency < 40) LowFrequencyPower += power;
            if (frequency < 300 || frequency >= 3400) continue;
            SpeechPower += power;
            // Eight equal 387.5 Hz bands; 1000 Hz falls in band 1, since 700 × 8 / 3100 ≈ 1.8.
            SpeechBands[Math.Min(7, (int)((frequency - 300) * 8 / 3100))] += power;
            if (magnitudes[bin] > magnitudes[bin - 1] && magnitudes[bin] >= magnitudes[bin + 1]) strongest.Add((bin, power));
        }
        // Takes the three strongest local maxima in the speech range; bins within about 10 Hz of
        // them, and at least two bins, form the tonal share.
        int[] tonalBins = [.. strongest.OrderByDescending(item => item.Power).Take(3).Select(item => item.Bin)];
        double speechTonal = 0;
        int tonalHalf = Math.Max(2, (int)Math.Ceiling(10 / resolution));
        for (int bin = Math.Max(1, (int)Math.Ceiling(300 / resolution));
             bin < Math.Min(fft / 2, 3400 / resolution); bin++)
        {
            foreach (int peak in tonalBins)
                if (Math.Abs(peak - bin) <= tonalHalf) { speechTonal += magnitudes[bin] * magnitudes[bin] * scale; break; }
        }
        TonalFraction = SpeechPower > 0 ? Math.Clamp(speechTonal / SpeechPower, 0, 1) : 0;
        if (SpeechPower > 0) for (int band = 0; band < SpeechBands.Length; band++) SpeechBands[band] /= SpeechPower;
        // The candidate range is 200 Hz to 12 kHz, kept far enough from both ends that bin ±
        // narrowHalf stays inside the array.
        for (int bin = Math.Max(narrowHalf, (int)Math.Ceiling(200 / resolution));
             bin < Math.Min(fft / 2 - narrowHalf, 12000 / resolution); bin++)
        {
            double magnitude = magnitudes[bin];
            if (magnitude <= magnitudes[bin - 1] || magnitude < magnitudes[bin + 1]) continue;
            // Dividing by the squared coherent gain makes a pure sine of amplitude A read A²/2,
            // its mean power.
            double power = 2 * magnitude * magnitude / (coherentGain * coherentGain);
            if (power < 0.0001 || power < meanPower * 0.1) continue;
            double localMax = Math.Max(magnitudes[bin - narrowHalf], magnitudes[bin + narrowHalf]);
            // Narrowness test: the peak must be ten times the magnitudes narrowHalf bins away,
            // which is at least 3 bins or about 25 Hz.
            if (magnitude < localMax * 10) continue;
            double left = Math.Log(Math.Max(1e-20, magnitudes[bin - 1])), mid = Math.Log(Math.Max(1e-20, magnitude)), right = Math.Log(Math.Max(1e-20, magnitudes[bin + 1]));
            // A parabolic fit on log magnitudes gives a sub-bin offset within half a bin; equal
            // neighbours give zero.
            double shift = Math.Clamp(0.5 * (left - right) / (left - 2 * mid + right), -0.5, 0.5);
            double frequency = (bin + shift) * resolution;
            candidates.Add((bin, frequency, power));
        }
        // Noise floor: power summed over every bin outside each candidate's
        // neighbourhood.
        double noiseFloor = 0;
        int peakIndex = 0;
        // Candidates are in ascending bin order, so one pointer is enough to skip each candidate's
        // ±narrowHalf neighbourhood.
        for (int bin = 1; bin < fft / 2; bin++)
        {
            while (peakIndex < candidates.Count && candidates[peakIndex].Bin + narrowHalf < bin) peakIndex++;
            if (peakIndex < candidates.Count && candidates[peakIndex].Bin - narrowHalf <= bin) continue;
            double magnitude = magnitudes[bin];
            noiseFloor += 2 * magnitude * magnitude / (fft * normalized);
        }
        // A candidate must stand 10^0.6 above the noise floor and keep a
        // steady amplitude for MinimumFeedbackSeconds to count as feedback.
        var detected = new List<(double Frequency, double Since, double[] Powers)>();
        foreach (var peak in candidates)
        {
            if (noiseFloor < 1e-6 || peak.Specific < noiseFloor * Math.Pow(10, 0.6)) continue;
            double peakDb = 10 * Math.Log10(peak.Specific);
            // Matches the nearest prior peak within the larger of 5 Hz or two bins; with no match,
            // the default tuple yields no powers and zero seconds.
            var previousPeak = previous.Where(item => Math.Abs(item.Frequency - peak.Frequency) <= Math.Max(5, resolution * 2)).OrderBy(item => Math.Abs(item.Frequency - peak.Frequency)).FirstOrDefault();
            double[] powers = previousPeak.Powers ?? [];
            // A drop of more than 1 dB below the highest of the last three levels restarts timing.
            // At 4800 frames per 48 kHz block, each call adds 0.1 s, so a steady peak is reported
            // on its fifth call.
            bool restarted = powers.Length != 0 && peakDb < powers.Max() - SteadyAmplitudeToleranceDb;
            double sinceAt = (restarted ? 0 : previousPeak.Since) + (double)frames / sampleRate;
            double[] accumulatedPowers = restarted ? [peakDb] : [.. powers.TakeLast(2), peakDb];
            detected.Add((peak.Frequency, sinceAt, accumulatedPowers));
        }
        previous = detected;
        return [.. detected.Where(item => item.Since >= MinimumFeedbackSeconds).Select(item => Math.Round(item.Frequency)).Order()];
    }
}

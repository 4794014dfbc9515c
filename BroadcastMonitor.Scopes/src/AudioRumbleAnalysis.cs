/*
 * Keeps a rolling history of the last 50 spectral windows and, once it is full, tests each
 * non-excluded window against level, silence, tonality, spectral-change and low-band energy
 * thresholds. Five passing windows in a row set the recommendation, while ten failing windows in a
 * row or any excluded window clear it. The run counters persist between calls, so Complete should
 * receive windows once each, in time order.
 */
namespace BroadcastMonitor.Scopes;

/// <summary>
/// Detects unusually strong low-frequency content below the intelligibility band so the user can enable high-pass filtering.
/// </summary>
internal sealed class AudioRumbleAnalysis
{
    private readonly Queue<Window> history = new();
    private int qualifying;
    private int clearing;

    /// <summary>
    /// Gets the level in decibels of the low-frequency band.
    /// </summary>
    internal double LowFrequencyDb { get; private set; } = -120.0;

    /// <summary>
    /// Gets whether stable rumble should enable automatic high-pass filtering.
    /// </summary>
    internal bool RecommendHighPass { get; private set; }

    /// <summary>
    /// Adds one analysed FFT window.
    /// </summary>
    /// <param name="spectrum">Spectral features of the current window.</param>
    /// <param name="excluded">When set to <c>true</c>, the window is still recorded but cannot qualify, and the recommendation is cleared.</param>
    internal void Complete(AudioFeedbackAnalysis spectrum, bool excluded)
    {
        LowFrequencyDb = AudioMeterAnalysis.Decibels(Math.Sqrt(spectrum.LowFrequencyPower));
        history.Enqueue(
            new Window(
                SpeechDb: AudioMeterAnalysis.Decibels(Math.Sqrt(spectrum.SpeechPower)),
                LowPower: spectrum.LowFrequencyPower,
                SpeechPower: spectrum.SpeechPower,
                Tonality: spectrum.TonalFraction,
                Bands: spectrum.SpeechBands.ToArray()));
        // The cap keeps exactly 50 windows, and the test below needs a full history, so the first
        // 49 calls never qualify.
        if (history.Count > 50)
        {
            history.Dequeue();
        }

        var qualifyingWindow = false;
        if (!excluded && history.Count == 50)
        {
            var windows = history.ToArray();
            // Sorting 50 ascending levels and taking index 40 picks the 41st quietest, a
            // loud-speech reference near the 80th percentile.
            var referenceDb = windows.Select(item => item.SpeechDb).Order().ElementAt(40);
            // Example: a reference of -30 dB gives a cutoff of max(-55, -42) = -42 dB.
            var reference = windows
                .Where(item => item.SpeechDb > Math.Max(-55.0, referenceDb - 12.0))
                .ToArray();
            // Silence uses the relative cutoff alone, without the -55 dB floor applied to
            // reference windows.
            var silenceCount = windows.Count(item => item.SpeechDb <= referenceDb - 12.0);
            var continuity = 0.0;
            var continuityCount = 0;
            for (var index = 1; index < windows.Length; index++)
            {
                // Only pairs where both windows are above the cutoff add their summed band
                // differences, so quiet gaps do not count as spectral change.
                if (windows[index].SpeechDb <= referenceDb - 12.0 || windows[index - 1].SpeechDb <= referenceDb - 12.0)
                {
                    continue;
                }
                continuity += windows[index].Bands
                    .Zip(windows[index - 1].Bands, (first, second) => Math.Abs(first - second))
                    .Sum();
                continuityCount++;
            }
            var signalAdequate = referenceDb > -45.0;
            var sufficientReference = reference.Length >= 15;
            var adequateSilence = silenceCount is >= 5 and <= 30;
            // With 15 reference windows, 3 tonal ones already mark the history as a single tone.
            var singleTone = reference.Count(item => item.Tonality > 0.65) >= reference.Length * 0.2;
            // The count check avoids dividing by zero when no loud consecutive pairs exist.
            var continuous = continuityCount > 0 && continuity / continuityCount > 0.12;
            var averageLow = windows.Average(item => item.LowPower);
            var averageSpeech = windows.Average(item => item.SpeechPower);
            var activeLowWindows = windows.Count(item => item.LowPower > 1.0e-5);
            qualifyingWindow = signalAdequate
                && sufficientReference
                && adequateSilence
                && !singleTone
                && continuous
                && averageLow > 1.0e-5
                && averageLow > averageSpeech * 0.1
                && activeLowWindows >= 40
                && LowFrequencyDb > -50.0;
        }

        // Any failing window restarts the run of passing windows.
        qualifying = qualifyingWindow ? qualifying + 1 : 0;
        clearing = qualifyingWindow ? 0 : clearing + 1;
        if (qualifying >= 5)
        {
            RecommendHighPass = true;
        }
        // This check runs after the set, so an excluded window clears the flag even when five
        // passing windows were just reached.
        if (excluded || clearing >= 10)
        {
            RecommendHighPass = false;
        }
    }

    private sealed record Window(double SpeechDb, double LowPower, double SpeechPower, double Tonality, double[] Bands);
}

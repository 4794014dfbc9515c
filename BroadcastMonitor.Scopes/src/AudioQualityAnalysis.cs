/*
 * Measures each audio channel in consecutive 200 ms windows and publishes one AudioQualityReading
 * per channel after every window. Process takes per-sample work: clip counting, a 400 ms
 * K-weighted loudness ring, band-pass speech energy and Goertzel tone filters. It also feeds each
 * channel's feedback detector and a shared phase analyser. CompleteWindow turns the accumulators
 * into levels, quiet-floor, hum, speech-channel and rumble results, then clears the per-window
 * sums. A change of sample rate, channel count or channel mask discards all history and rebuilds
 * state, so results restart from zero. Describe formats a reading array as multi-line text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Holds mutable per-stream state and is not synchronised; Readings is replaced by a fresh array at
/// the end of each window rather than edited in place.
/// </summary>
public sealed class AudioQualityAnalysis
{
    /// <summary>
    /// Plain text that nothing in this class reads, so any threshold change in the code must be
    /// mirrored here by hand.
    /// </summary>
    public const string Limitations = "Phase/polarity advice compares related speaker pairs (front L/R, matching surrounds/heights and Center against fronts), or adjacent pairs when speaker positions are unspecified; LFE is excluded. Both channels must exceed −60 dBFS AC RMS. It requires correlation below −0.3 for at least 80% of eligible 200 ms windows over ten seconds, including at least eight seconds of active audio. It clears after two seconds without qualifying negative correlation or when the proportion falls below 65%. Correlation is DC-independent and zero-lag: intentional stereo widening, effects and delays can also trigger advice; it cannot identify which channel is reversed. Check polarity and mono compatibility before changing wiring. High-pass advice requires speech-like spectral variation and relative pauses over ten seconds, plus persistent 5–40 Hz energy above −50 dBFS and within 10 dB of speech-band energy. Predominantly tonal material and LFE channels are excluded. Speech-band, noise-in-pauses and high-pass assessments share channel selection. Surround assessment prefers Center, falling back to front left/right after Center stays below −60 dBFS RMS for two seconds. Advice takes approximately eleven seconds to appear and two seconds to clear; music can still resemble speech. Audio is unchanged and no optimal cutoff or slope is inferred. Signal heuristics, not a speech recognition or intelligibility score. Quiet estimate is the lowest tenth of observed 200 ms levels over up to 10 seconds; requires pauses to approximate a noise floor. Music and bass tones can resemble mains hum. Feedback detection flags prominent stationary tones from 200 Hz to 12 kHz after at least 0.5 seconds (three 200 ms windows), with other spectral energy at least −60 dBFS and each tone at least 6 dB above that remaining energy; test tones and sustained musical notes can also trigger it. Tone amplitude must stay within 1 dB of its recent peak or increase across the evidence window; falling tones reset evidence. Frequencies are approximate. Levels are dBFS, not LUFS or true peak. Level assessment uses per-channel K-weighted momentary loudness (400 ms LUFS), not integrated programme loudness. Peak, noise and hum measurements remain dBFS; peaks are sample peaks, not true peak.";
    /// <summary>
    /// Index order is relied on in CompleteWindow: 0–2 are the 50 Hz family, 3–5 the 60 Hz family,
    /// and 6–8 (45, 55, 65 Hz) are neighbouring reference bins that a hum fundamental must clearly
    /// exceed.
    /// </summary>
    private static readonly double[] Frequencies = [50, 100, 150, 60, 120, 180, 45, 55, 65];
    private Channel[] channels = [];
    private AudioPhaseAnalysis? phase;
    private double[] coefficients = [];
    /// <summary>
    /// frames counts frames in the current window and returns to zero after each CompleteWindow.
    /// </summary>
    private int sampleRate, frames;
    private uint channelMask;
    /// <summary>
    /// seconds is time since the last rebuild; centerInactiveSeconds is how long the center channel
    /// has stayed below −60 dBFS RMS.
    /// </summary>
    private double seconds, centerInactiveSeconds;
    /// <summary>
    /// Speaker positions resolved from the packet, or −1 when the layout has no such speaker.
    /// </summary>
    private int centerChannel = -1, lfeChannel = -1, frontLeft = -1, frontRight = -1;

    public AudioQualityReading[] Readings { get; private set; } = [];

    /// <summary>
    /// Emptying channels makes the next Process call see a channel-count change and rebuild
    /// everything.
    /// </summary>
    public void Reset()
    { phase = null; channels = []; Readings = []; frames = 0; seconds = centerInactiveSeconds = 0; frontLeft = frontRight = -1; sampleRate = 0; channelMask = 0; centerChannel = lfeChannel = -1; }

    public void Process(AudioPacket packet)
    {
        var perf = OperationPerformanceCollector.Shared.IsEnabled ? OperationPerformanceCollector.Shared.Begin(new PerformanceWorkload(
            "Audio quality", "CPU", packet.FrameCount, packet.Channels,
            packet.IsPcm32 ? "Pcm32" : "Float64", "", 0, 0, packet.SampleRate)) : default;
        try
        {
            if (sampleRate != packet.SampleRate || channels.Length != packet.Channels || channelMask != packet.ChannelMask)
            {
                // Reset runs first because it zeroes sampleRate and channelMask, which are then
                // set from the packet.
                Reset(); sampleRate = packet.SampleRate; phase = new(packet); channelMask = packet.ChannelMask;
                centerChannel = packet.FindChannel(AudioSpeaker.FrontCenter); lfeChannel = packet.FindChannel(AudioSpeaker.LowFrequency);
                frontLeft = packet.FindChannel(AudioSpeaker.FrontLeft); frontRight = packet.FindChannel(AudioSpeaker.FrontRight);
                channels = [.. Enumerable.Range(0, packet.Channels).Select(_ => new Channel
                {
                    Shelf = AudioLoudnessAnalysis.Shelf(sampleRate),
                    HighPass = AudioLoudnessAnalysis.HighPass(sampleRate),
                    LoudnessEnergy = new double[Math.Max(1, (int)Math.Round(sampleRate * .4))]
                })];
                // Goertzel coefficient 2·cos(2πf/fs) for each probe frequency.
                coefficients = [.. Frequencies.Select(f => 2 * Math.Cos(2 * Math.PI * f / sampleRate))];
            }
            // One-pole smoothing factors 1−e^(−2πfc/fs); at 48 kHz these are about 0.0385 for 300
            // Hz and 0.359 for 3400 Hz.
            double low = 1 - Math.Exp(-2 * Math.PI * 300 / sampleRate), high = 1 - Math.Exp(-2 * Math.PI * 3400 / sampleRate);
            var samples = packet.Samples;
            for (var f = 0; f < packet.FrameCount; f++)
            {
                for (var c = 0; c < channels.Length; c++)
                {
                    var channel = channels[c]; var raw = samples[f * channels.Length + c];
                    // Non-finite samples count as clips and are zeroed so NaN or infinity cannot
                    // poison the filters and running sums.
                    if (!double.IsFinite(raw)) { channel.Clips++; raw = 0; }
                    else if (raw >= packet.PositiveClipLevel || raw <= -1) channel.Clips++;
                    double loudnessSample = channel.HighPass.Process(channel.Shelf.Process(raw));
                    double loudnessEnergy = loudnessSample * loudnessSample;
                    // Running sum over the ring: once the ring is full, the oldest energy is
                    // subtracted before being overwritten.
                    if (channel.LoudnessCount == channel.LoudnessEnergy.Length) channel.LoudnessSum -= channel.LoudnessEnergy[channel.LoudnessIndex];
                    else channel.LoudnessCount++;
                    channel.LoudnessEnergy[channel.LoudnessIndex] = loudnessEnergy;
                    channel.LoudnessSum += loudnessEnergy;
                    channel.LoudnessIndex = (channel.LoudnessIndex + 1) % channel.LoudnessEnergy.Length;
                    channel.Feedback.Add(raw, frames, sampleRate / 5);
                    channel.Power += raw * raw; channel.Peak = Math.Max(channel.Peak, Math.Abs(raw));
                    // The difference of the 300 Hz and 3400 Hz low-pass outputs approximates the
                    // 300–3400 Hz band, whose energy feeds the speech ratio. Filter state is kept
                    // across windows.
                    channel.Low += low * (raw - channel.Low); channel.High += high * (raw - channel.High);
                    double band = channel.High - channel.Low; channel.Speech += band * band;
                    // Goertzel recurrence s[n] = x + coeff·s[n−1] − s[n−2], run separately for
                    // each probe frequency.
                    for (var k = 0; k < coefficients.Length; k++) { double y = raw + coefficients[k] * channel.One[k] - channel.Two[k]; channel.Two[k] = channel.One[k]; channel.One[k] = y; }
                }
                phase!.Add(samples.Slice(f * channels.Length, channels.Length));
                // A window is sampleRate/5 frames, for example 9600 at 48 kHz. Windows span packet
                // boundaries, and one packet can complete several windows.
                if (++frames == sampleRate / 5) CompleteWindow();
            }
        }
        catch
        {
            // The begun measurement is dropped on failure, so finally completes only a default
            // value.
            perf = default;
            throw;
        }
        finally
        {
            perf.Complete();
        }
    }

    private void CompleteWindow()
    {
        seconds += (double)frames / sampleRate;
        phase!.Complete(frames, sampleRate);
        var readings = new AudioQualityReading[channels.Length];
        // A mean power of 1e-6 equals −60 dBFS RMS; any louder window restarts the center
        // inactivity count.
        if (centerChannel >= 0) centerInactiveSeconds = channels[centerChannel].Power / frames >= 1e-6 ? 0 : centerInactiveSeconds + (double)frames / sampleRate;
        for (var index = 0; index < channels.Length; index++)
        {
            var channel = channels[index]; var dB = AudioMeterAnalysis.Decibels(Math.Sqrt(channel.Power / frames)); channel.Quiet.Enqueue(dB);
            // 50 windows of 200 ms keep ten seconds of level history.
            if (channel.Quiet.Count > 50) channel.Quiet.Dequeue();
            // Silence needs both RMS ≤ −80 dBFS and peak ≤ −70 dBFS; the reading treats it as
            // silent after about one second.
            channel.SilentSeconds = dB <= -80 && AudioMeterAnalysis.Decibels(channel.Peak) <= -70 ? channel.SilentSeconds + (double)frames / sampleRate : 0;
            var sorted = channel.QuietScratch.AsSpan(); var tones = channel.HumScratch.AsSpan(); var tonePower = channel.ToneScratch.AsSpan(); var q = 0;
            foreach (var value in channel.Quiet) sorted[q++] = value;
            // Only the first q scratch slots are filled until the history is full, so only those
            // are sorted.
            var observed = sorted[..q]; observed.Sort(); tones.Clear();
            for (var k = 0; k < coefficients.Length; k++)
            {
                double magnitude = channel.One[k] * channel.One[k] + channel.Two[k] * channel.Two[k] - coefficients[k] * channel.One[k] * channel.Two[k];
                // Goertzel power normalised by 2/N² gives roughly the mean-square level of that
                // tone; negative rounding results are clamped to zero first.
                magnitude = Math.Max(0, magnitude); tonePower[k] = 2 * magnitude / ((double)frames * frames);
                // k/3 sums 50/100/150 Hz into tones[0] and 60/120/180 Hz into tones[1].
                if (k < 6) tones[k / 3] += tonePower[k];
            }
            int hum = 0;
            for (var pair = 0; pair < 2; pair++)
            {
                double one = tonePower[pair * 3], deviation = AudioMeterAnalysis.Decibels(Math.Sqrt(one));
                // Hum needs all four: fundamental above −45 dBFS, within 12 dB of channel RMS, at
                // least a quarter of its family's power, and more than ten times the stronger
                // neighbour bin (45/55 Hz for 50, 55/65 Hz for 60).
                double harmonics = Math.Max(tonePower[6 + pair], tonePower[7 + pair]); bool active = deviation > -45 && deviation > dB - 12 && one >= tones[pair] * .25 && one > harmonics * 10;
                // Evidence grows only while the level stays within 3 dB of the previous window.
                // For example, −30 then −31 dB continues the count, while a jump to −36 dB
                // restarts it at 0.2 s.
                channel.HumSeconds[pair] = active ? (Math.Abs(deviation - channel.LastHumDb[pair]) <= 3 ? channel.HumSeconds[pair] : 0) + (double)frames / sampleRate : 0;
                channel.LastHumDb[pair] = deviation;
                // The 1.999 limit absorbs rounding in summed 0.2 s steps. If both families
                // qualify, 60 replaces 50 only when its family power is larger.
                if (channel.HumSeconds[pair] >= 1.999 && (hum == 0 || tones[pair] > tones[0])) hum = pair == 0 ? 50 : 60;
            }
            var feedback = channel.Feedback.Complete(sampleRate, channel.Power / frames);
            // Speech-like assessment covers every non-LFE channel without a center. With a center,
            // it uses the center alone until it has been quiet for about two seconds, then front
            // left/right.
            bool speech = index != lfeChannel && (centerChannel < 0 || (centerInactiveSeconds < 1.999 ? index == centerChannel : index == frontLeft || index == frontRight));
            channel.Rumble.Complete(channel.Feedback, !speech);
            // Loudness is NaN until the 400 ms ring has filled. Math.Max guards against the
            // running sum drifting slightly negative. The quiet estimate takes the
            // tenth-percentile entry, for example index 5 of 50 values.
            readings[index] = new AudioQualityReading(dB, AudioMeterAnalysis.Decibels(channel.Peak), observed[observed.Length / 10], AudioMeterAnalysis.Decibels(Math.Sqrt(tones[0])), AudioMeterAnalysis.Decibels(Math.Sqrt(tones[1])), channel.Power > 0 ? Math.Clamp(channel.Speech / channel.Power, 0, 1) : 0, channel.Clips / frames, seconds, channel.SilentSeconds >= .999, hum, centerChannel < 0 ? AudioQualityRole.Unspecified : index == centerChannel ? AudioQualityRole.PrimaryCenter : AudioQualityRole.Secondary, channel.LoudnessCount == channel.LoudnessEnergy.Length ? AudioLoudnessAnalysis.Loudness(Math.Max(0, channel.LoudnessSum) / channel.LoudnessCount) : double.NaN)
            { PhaseComparisons = [.. phase.Readings.Where(pair => pair.FirstChannel == index)], AssessSpeech = speech, FeedbackFrequenciesHz = feedback, RecommendHighPass = channel.Rumble.RecommendHighPass, LowFrequencyDb = channel.Rumble.LowFrequencyDb };
            // Per-window accumulators and Goertzel state restart every window. Filter state, the
            // level history and hum evidence carry over.
            channel.Power = channel.Peak = channel.Speech = channel.Clips = 0; Array.Clear(channel.One); Array.Clear(channel.Two);
        }
        Readings = readings; frames = 0;
    }

    /// <summary>
    /// Silent channels are hidden except the center. The center is listed first; the sort is
    /// stable, so the others keep their order. Channel numbers are 1-based from the original index.
    /// </summary>
    public static string Describe(AudioQualityReading[] readings) => readings.Length == 0 ? "Audio quality · waiting for current audio" :
        readings.All(reading => reading.IsSilent && reading.Role != AudioQualityRole.PrimaryCenter) ? "Audio quality · no active audio channels (silent channels ignored)" :
        string.Join("\n", readings.Select((reading, index) => new { reading, index }).Where(item => !item.reading.IsSilent || item.reading.Role == AudioQualityRole.PrimaryCenter)
            .OrderBy(item => item.reading.Role == AudioQualityRole.PrimaryCenter ? 0 : 1).Select(item => $"{(item.reading.Role == AudioQualityRole.PrimaryCenter ? "Center · " : "")}CH {item.index + 1} · {item.reading.Summary}"));

    /// <summary>
    /// Per-channel state. The scratch arrays are preallocated so that CompleteWindow sorts and sums
    /// without allocating each window.
    /// </summary>
    private sealed class Channel
    { public double Power, Peak, Low, High, Speech, Clips, SilentSeconds; public AudioLoudnessAnalysis.Biquad Shelf, HighPass; public int LoudnessIndex, LoudnessCount; public double LoudnessSum; public readonly AudioFeedbackAnalysis Feedback = new(); public readonly AudioRumbleAnalysis Rumble = new(); public double[] LoudnessEnergy = []; public readonly double[] One = new double[9], Two = new double[9]; public readonly Queue<double> Quiet = new(); public readonly double[] QuietScratch = new double[50], HumScratch = new double[2], ToneScratch = new double[Frequencies.Length], HumSeconds = new double[2], LastHumDb = new double[] { -120, -120 }; }
}

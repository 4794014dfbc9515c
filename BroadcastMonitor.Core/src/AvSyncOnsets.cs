/*
 * Detects flash onsets from per-frame brightness and beep onsets from audio sample blocks, each
 * gated by hysteresis, and pairs them to measure the audio-minus-video offset in milliseconds.
 * Video and Audio each append an onset to a short list and then call Match. Match pairs the newest
 * compatible flash and beep, removes both, and publishes a Reading with the latest offset and the
 * median and spread of up to ten recent ones. Both inputs share all state, so a backward source
 * timestamp or a non-finite brightness from either side clears everything through Reset.
 */
namespace BroadcastMonitor.Core;

// Pairs unipolar flash onsets with burst onsets. The consumers must precede
// this measurement with an independently validated stream-clock mapping.
internal sealed class AvSyncOnsets
{
    private readonly bool UseSourceTimestamps;
    private readonly List<Onset> Flashes = [];
    private readonly List<Onset> Beeps = [];
    /// <summary>
    /// Rolling window of at most ten matched offsets in milliseconds, all taken on one clock kind,
    /// which SourceClock records.
    /// </summary>
    private readonly Queue<double> Offsets = [];
    private bool FlashArmed, BeepArmed;
    private double SilentSeconds;
    private double LastAudioSource = double.NegativeInfinity;
    private double LastVideoSource = double.NegativeInfinity;
    /// <summary>
    /// Stays null until the first match; true when offsets come from source timestamps, false when
    /// they come from arrival times.
    /// </summary>
    private bool? SourceClock;

    public AvSyncOnsets(bool useSourceTimestamps) => UseSourceTimestamps = useSourceTimestamps;

    public AvSyncReading? Reading { get; private set; }

    public void Reset()
    {
        Flashes.Clear();
        Beeps.Clear();
        Offsets.Clear();
        FlashArmed = BeepArmed = false;
        SilentSeconds = 0;
        LastAudioSource = LastVideoSource = double.NegativeInfinity;
        SourceClock = null;
        Reading = null;
    }

    public void Video(double brightness, double arrival, double? source, double frameMs, double threshold)
    {
        // FFmpeg can report several windows from one source stream after its input
        // clock jumps/restarts. Keep matching within this newest warm-up epoch.
        if (source < LastVideoSource) Reset();
        if (source is not null) LastVideoSource = source.Value;
        // A non-finite brightness discards all pending onsets and the current reading, not just
        // this frame.
        if (!double.IsFinite(brightness)) { Reset(); return; }
        // Hysteresis is the only purely internal rejection of a codec/noise leading edge.
        if (brightness < threshold * 0.5) FlashArmed = true;
        if (brightness < threshold || !FlashArmed) return;
        FlashArmed = false;
        Add(Flashes, new Onset(arrival, source, frameMs));
        Match();
    }

    public void Audio(ReadOnlySpan<double> samples, int frames, int channels, int channel, int rate, double arrivalEnd, double? sourceStart, double thresholdDb)
    {
        // An out-of-range channel index drops beep arming and the accumulated silence, so a later
        // valid buffer must see 100 ms of quiet again.
        if ((uint)channel >= (uint)channels) { BeepArmed = false; SilentSeconds = 0; return; }
        if (sourceStart < LastAudioSource) Reset();
        if (sourceStart is not null) LastAudioSource = sourceStart.Value;
        var duration = (double)frames / rate;
        var arrivalStart = arrivalEnd - duration;
        // The threshold is in decibels of mean-square power; -20 dB gives 0.01, and a block counts
        // as silence below a quarter of that (0.0025, about 6 dB lower).
        var linearThreshold = Math.Pow(10, thresholdDb / 10);
        // Blocks of about one millisecond, e.g. 48 frames at 48000 Hz; rates below 1000 use
        // single-frame blocks.
        var step = Math.Max(1, rate / 1000);
        for (var start = 0; start < frames; start += step)
        {
            var count = Math.Min(step, frames - start);
            var sum = 0.0;
            for (var frame = start; frame < start + count; frame++)
            {
                var sample = samples[frame * channels + channel];
                // Non-finite samples add nothing but still count in the divisor below.
                if (double.IsFinite(sample)) sum += sample * sample;
            }
            sum /= count;
            if (sum < linearThreshold * 0.25)
            {
                SilentSeconds += (double)count / rate;
                // Blocks between the silence and loud levels leave SilentSeconds and BeepArmed
                // unchanged, so quiet keeps accumulating across them.
                if (SilentSeconds >= 0.100) BeepArmed = true;
            }
            else if (sum >= linearThreshold)
            {
                if (BeepArmed)
                {
                    var offset = (double)start / rate;
                    // The onset time is the block start inside this buffer; its resolution is the
                    // whole buffer's duration in milliseconds.
                    Add(Beeps, new Onset(arrivalStart + offset, sourceStart is null ? null : sourceStart + offset, duration * 1000));
                    Match();
                }
                BeepArmed = false;
                SilentSeconds = 0;
            }
        }
    }

    private static void Add(List<Onset> events, Onset onset)
    {
        // Keeps only onsets at most three seconds older than the new one, then caps the list at 16
        // by dropping the earliest added.
        events.RemoveAll(item => onset.Arrival - item.Arrival > 3);
        if (events.Count == 16) events.RemoveAt(0);
        events.Add(onset);
    }

    private void Match()
    {
        // Scans the newest flash and newest beep first; a match stops only the inner loop, so the
        // outer loop goes on with older flashes and one call can form several pairs, with Reading
        // keeping the last.
        for (var vi = Flashes.Count - 1; vi >= 0; vi--)
        for (var ai = Beeps.Count - 1; ai >= 0; ai--)
        {
            var video = Flashes[vi];
            var audio = Beeps[ai];
            if (Math.Abs(video.Arrival - audio.Arrival) > 1) continue;
            // Never mix clocks or share a partial pair among readings.
            var useCommon = UseSourceTimestamps && video.Source is not null && audio.Source is not null;
            // Positive values mean the audio onset came later than the video onset.
            var difference = (useCommon ? audio.Source!.Value - video.Source!.Value : audio.Arrival - video.Arrival) * 1000;
            if (Math.Abs(difference) > 500) continue;
            // Switching between source and arrival clocks discards older offsets so the median
            // never mixes them.
            if (SourceClock != useCommon) { Offsets.Clear(); SourceClock = useCommon; }
            Offsets.Enqueue(difference);
            if (Offsets.Count > 10) Offsets.Dequeue();
            var ordered = Offsets.Order().ToArray();
            // Offsets {10, 20, 40} give median 20 and spread 30; {10, 20} give median 15.
            var median = ordered.Length % 2 == 1 ? ordered[ordered.Length / 2] : (ordered[ordered.Length / 2 - 1] + ordered[ordered.Length / 2]) / 2;
            // Carries the latest difference, median, spread (max minus min), count, clock kind,
            // both resolutions and the later arrival time.
            Reading = new AvSyncReading(difference, median, ordered[^1] - ordered[0], Offsets.Count,
                useCommon, video.Resolution, audio.Resolution, Math.Max(video.Arrival, audio.Arrival));
            Flashes.RemoveAt(vi);
            Beeps.RemoveAt(ai);
            break;
        }
    }

    private sealed record Onset(double Arrival, double? Source, double Resolution);
}

/*
 * Computes broadcast audio meter data from interleaved sample packets. It produces per-channel
 * RMS, decaying peak and held peak levels with selectable release ballistics, plus a phase
 * correlation and trace for a channel pair. It also produces momentary, short-term and gated
 * integrated loudness for a channel pair. AudioMeterAnalysis accumulates sample statistics across
 * Process calls and turns them into dB readings when Readings is called, while Decay ages the
 * levels between packets. AudioHistoryRmsAccumulator averages successive reading sets in the power
 * domain, and AudioLoudnessAnalysis filters two channels and keeps sliding energy windows plus
 * overlapping blocks for gating. Changing the channel count, sample rate or channel selection
 * discards accumulated state.
 */
using System.Runtime.InteropServices;
using BroadcastMonitor.Core;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Runtime.CompilerServices;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// TruePeakDb and HeldTruePeakDb default to -120, the same floor that Decibels and PowerDb return
/// for silence.
/// </summary>
public sealed record AudioMeterReading(double RmsDb, double PeakDb, double HeldDb, double TruePeakDb = -120, double HeldTruePeakDb = -120);
/// <summary>
/// Empty uses NaN for all three values, which is also what Reading reports for a window that has
/// not yet filled.
/// </summary>
internal readonly record struct AudioLoudnessReading(double Momentary, double ShortTerm, double Integrated)
{ public static AudioLoudnessReading Empty { get; } = new(double.NaN, double.NaN, double.NaN); }

/// <summary>
/// Averages several reading sets per channel by converting each RmsDb back to linear power,
/// summing, and converting the mean back to dB.
/// </summary>
internal sealed class AudioHistoryRmsAccumulator
{
    private double[] power = [];
    private int count;
    /// <summary>
    /// Powers at or below 1e-12 map to -120 dB instead of taking the log of a near-zero or zero
    /// value.
    /// </summary>
    internal static double PowerDb(double value) => value > 1e-12 ? 10 * Math.Log10(value) : -120;
    public void Reset() { Array.Clear(power); count = 0; }
    public void Add(AudioMeterReading[] readings)
    {
        // A change in channel count discards the running sums, because the old per-channel totals
        // no longer line up with the new readings.
        if (power.Length != readings.Length) { power = new double[readings.Length]; count = 0; }
        // Example: -20 dB and -10 dB add 0.01 and 0.1, so Take later yields 10·log10(0.055) ≈
        // -12.6 dB for that channel.
        for (int i = 0; i < readings.Length; i++) power[i] += Math.Pow(10, readings[i].RmsDb / 10);
        count++;
    }
    public double[] Take()
    {
        // If nothing was added since the last reset, every channel comes back as NaN rather than
        // -120, so a caller can tell "no data" from silence.
        double[] levels = power.Select(value => count > 0 ? PowerDb(value / count) : double.NaN).ToArray();
        Reset();
        return levels;
    }
}

/// <summary>
/// Keeps per-channel running state between calls. powerSum collects squared samples, power holds
/// the last averaged mean square, peak decays exponentially and held only rises until cleared.
/// </summary>
public sealed class AudioMeterAnalysis
{
    /// <summary>
    /// Counts the frames folded into powerSum since the last Readings or Decay, so the mean square
    /// can be formed over exactly those frames.
    /// </summary>
    private long powerFrames;
    private double[] power = [], powerSum = [], peak = [], held = [];
    private readonly AudioTruePeakAnalysis truePeak = new();
    public const double FloorDb = -60;
    public int Channels => power.Length;
    internal void ResetContinuity() => truePeak.ResetContinuity();
    /// <summary>
    /// Release rates are in dB per second. For example, DinReturn gives 40/3 ≈ 13.3 dB/s, and any
    /// profile not listed falls back to 20/1.7 ≈ 11.8 dB/s.
    /// </summary>
    public static double ReleaseDbPerSecond(AudioMeterBallistics profile) => profile switch
    { AudioMeterBallistics.DinReturn => 40.0 / 3, AudioMeterBallistics.BbcReturn => 30.0 / 3.5, _ => 20.0 / 1.7 };
    /// <summary>
    /// Amplitudes at or below 1e-6 (-120 dB) are reported as exactly -120.
    /// </summary>
    public static double Decibels(double amplitude) => amplitude > 1e-6 ? 20 * Math.Log10(amplitude) : -120;
    /// <summary>
    /// Maps a dB level onto 0..1 within a meter segment. For example, level -18, bottom -20 and
    /// size 6 give 2/6 ≈ 0.33, and values outside the segment clamp to 0 or 1.
    /// </summary>
    public static double SegmentFraction(double level, double bottom, double size) => Math.Clamp((level - bottom) / size, 0, 1);
    public void Process(AudioPacket packet, AudioMeterBallistics profile)
        => Process(packet, 0, packet.FrameCount, profile);
    internal void Process(AudioPacket packet, int frameOffset, int frameCount, AudioMeterBallistics profile)
    {
        using OperationPerformanceCollector.Sample performance = OperationPerformanceCollector.Shared.IsEnabled
            ? OperationPerformanceCollector.Shared.Begin(new(
                Operation: "Audio meters", Backend: "CPU", Width: frameCount, Height: packet.Channels,
                Format: packet.IsPcm32 ? "Pcm32" : "Float64", Mode: profile.ToString(),
                SampleRate: packet.SampleRate))
            : default;
        // The range check is written as offset > FrameCount − count so that offset + count cannot
        // overflow. Together with the two checks before it, it requires 0 ≤ offset and offset +
        // count ≤ FrameCount.
        ArgumentOutOfRangeException.ThrowIfNegative(frameOffset);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(frameCount);
        if (frameOffset > packet.FrameCount - frameCount) throw new ArgumentOutOfRangeException(nameof(frameCount));

        // A channel-count change reallocates every buffer, which drops all accumulated power, peak
        // and hold for the old layout.
        if (Channels != packet.Channels)
        {
            power = new double[packet.Channels]; powerSum = new double[packet.Channels];
            peak = new double[packet.Channels]; held = new double[packet.Channels];
            powerFrames = 0;
        }
        // Converts the dB-per-second release into a per-sample amplitude factor. At 48 kHz with
        // DinReturn this is 10^(-13.33/960000) ≈ 0.999968, which compounds to -13.3 dB after one
        // second.
        double release = Math.Pow(10, -ReleaseDbPerSecond(profile) / (20 * packet.SampleRate));
        // Frame positions become interleaved sample positions. Checked arithmetic throws
        // OverflowException instead of wrapping on very large packets.
        int sampleOffset = checked(frameOffset * packet.Channels);
        int sampleCount = checked(frameCount * packet.Channels);
        if (packet.IsPcm32) ProcessPcm32(packet.Pcm32Samples.Slice(sampleOffset, sampleCount), frameCount, release);
        else ProcessFloating(packet.Samples.Slice(sampleOffset, sampleCount), release);
        powerFrames += frameCount;
        truePeak.Process(packet, frameOffset, frameCount, profile, false);
    }
    /// <summary>
    /// Samples are interleaved frames of Channels values. Channels are taken four at a time with
    /// AVX when available, and any remaining channels go through the scalar loop.
    /// </summary>
    private void ProcessFloating(ReadOnlySpan<double> samples, double release)
    {
        int channels = Channels;
        var limit = Vector256.Create(double.PositiveInfinity);
        var decay = Vector256.Create(release);
        for (int frame = 0; frame < samples.Length; frame += channels) {
            int channel = 0;
            if (Avx.IsSupported) for (; channel <= channels - Vector256<double>.Count; channel += Vector256<double>.Count) {
                var raw = Vector256.LoadUnsafe(ref MemoryMarshal.GetReference(samples), (uint)(frame + channel));
                // Any lane whose magnitude is not below +∞ is zeroed, which covers NaN and ±∞
                // because those comparisons are false. This matches the scalar IsFinite check.
                var sample = Vector256.ConditionalSelect(Vector256.LessThan(Vector256.Abs(raw), limit), raw, Vector256<double>.Zero);
                var absolute = Vector256.Abs(sample);
                Vector256.StoreUnsafe(Vector256.LoadUnsafe(ref powerSum[0], (uint)channel) + sample * sample, ref powerSum[0], (uint)channel);
                // A new peak replaces the stored one only when it exceeds the previous peak after
                // one sample of release, which gives an instant attack and an exponential fall.
                Vector256.StoreUnsafe(Avx.Max(absolute, Vector256.LoadUnsafe(ref peak[0], (uint)channel) * decay), ref peak[0], (uint)channel);
                Vector256.StoreUnsafe(Avx.Max(absolute, Vector256.LoadUnsafe(ref held[0], (uint)channel)), ref held[0], (uint)channel);
            }
            // Also handles every channel when AVX is missing or there are fewer than four
            // channels.
            for (; channel < channels; channel++) {
                double raw = samples[frame + channel], sample = double.IsFinite(raw) ? raw : 0, absolute = Math.Abs(sample);
                powerSum[channel] += sample * sample;
                peak[channel] = Math.Max(absolute, peak[channel] * release);
                held[channel] = Math.Max(held[channel], absolute);
            }
        }
    }
    private void ProcessPcm32(ReadOnlySpan<int> samples, int frameCount, double release)
    {
        // Divides by 2^31 so that 32-bit PCM maps into [-1, 1). int.MinValue becomes exactly -1.0,
        // giving a magnitude of 1.0.
        const double scale = 1 / 2147483648.0;
        // The vector path needs at least four channels per frame, because each step converts four
        // ints to four doubles.
        if (!Avx.IsSupported || Channels < Vector128<int>.Count) {
            for (int offset = 0; offset < samples.Length; offset += Channels)
                for (int channel = 0; channel < Channels; channel++) {
                    double sample = samples[offset + channel] * scale, absolute = Math.Abs(sample);
                    powerSum[channel] += sample * sample;
                    peak[channel] = Math.Max(absolute, peak[channel] * release);
                    held[channel] = Math.Max(held[channel], absolute);
                }
            return;
        }

        var scaleVector = Vector256.Create(scale);
        var decay = Vector256.Create(release);
        ref int source = ref MemoryMarshal.GetReference(samples);
        ref double powerRef = ref MemoryMarshal.GetArrayDataReference(powerSum);
        ref double peakRef = ref MemoryMarshal.GetArrayDataReference(peak);
        ref double heldRef = ref MemoryMarshal.GetArrayDataReference(held);
        for (int frame = 0; frame < frameCount; frame++) {
            int offset = frame * Channels;
            int channel = 0;
            for (; channel <= Channels - Vector128<int>.Count; channel += Vector128<int>.Count) {
                var sample = Avx.ConvertToVector256Double(Vector128.LoadUnsafe(ref source, (uint)(offset + channel))) * scaleVector;
                // Computes the absolute value as max(x, −x), which is exact here because converted
                // integers are always finite.
                var absolute = Avx.Max(sample, -sample);
                Vector256.StoreUnsafe(Vector256.LoadUnsafe(ref powerRef, (uint)channel) + sample * sample, ref powerRef, (uint)channel);
                Vector256.StoreUnsafe(Avx.Max(absolute, Vector256.LoadUnsafe(ref peakRef, (uint)channel) * decay), ref peakRef, (uint)channel);
                Vector256.StoreUnsafe(Avx.Max(absolute, Vector256.LoadUnsafe(ref heldRef, (uint)channel)), ref heldRef, (uint)channel);
            }
            for (; channel < Channels; channel++) {
                double sample = samples[offset + channel] * scale, absolute = Math.Abs(sample);
                powerSum[channel] += sample * sample;
                peak[channel] = Math.Max(absolute, peak[channel] * release);
                held[channel] = Math.Max(held[channel], absolute);
            }
        }
    }
    /// <summary>
    /// Ages the meters across a gap with no audio. Peaks fall by the release rate times seconds,
    /// the mean-square state is cleared, and held values are left untouched.
    /// </summary>
    public void Decay(double seconds, AudioMeterBallistics profile)
    {
        truePeak.Decay(seconds, profile);
        // Example: two seconds of BbcReturn (≈8.57 dB/s) scales peaks by 10^(-17.1/20) ≈ 0.14.
        double release = Math.Pow(10, -ReleaseDbPerSecond(profile) * seconds / 20);
        powerFrames = 0;
        for (int i = 0; i < Channels; i++) { power[i] = 0; powerSum[i] = 0; peak[i] *= release; }
    }
    public void ClearHold(int channel)
    { truePeak.ClearHold(channel); if (channel >= 0 && channel < Channels) held[channel] = 0; }

    public AudioMeterReading[] Readings()
    {
        // Without new frames since the last call, the previous mean square in power is reported
        // again until Decay zeroes it.
        if (powerFrames > 0) {
            for (int i = 0; i < Channels; i++) { power[i] = powerSum[i] / powerFrames; powerSum[i] = 0; }
            powerFrames = 0;
        }
        // RMS is the square root of the mean square over the frames since the last Readings call,
        // and each level is converted to dB with the -120 floor.
        return Enumerable.Range(0, Channels).Select(channel => new AudioMeterReading(
            Decibels(Math.Sqrt(power[channel])), Decibels(peak[channel]), Decibels(held[channel]),
            truePeak.PeakDb(channel), truePeak.HeldDb(channel))).ToArray();
    }
    public static AudioPhaseReading Phase(AudioPacket packet, int left, int right)
        => Phase(packet.Samples, packet.FrameCount, packet.Channels, left, right);
    internal static AudioPhaseReading Phase(AudioBusBuffer buffer)
        => Phase(buffer.Samples, buffer.FrameCount, 2, 0, 1);
    /// <summary>
    /// Returns a trace of the last 2048 frames at most, plus a correlation computed over all
    /// frames. Identical channels give 1, inverted channels give -1, and silence on either side
    /// gives NaN.
    /// </summary>
    private static AudioPhaseReading Phase(ReadOnlySpan<double> samples, int frameCount, int channels, int left, int right)
    {
        using OperationPerformanceCollector.Sample performance = OperationPerformanceCollector.Shared.IsEnabled
            ? OperationPerformanceCollector.Shared.Begin(new(
                Operation: "Audio phase trace", Backend: "CPU", Width: frameCount, Height: channels, Format: "Float64"))
            : default;
        // An invalid channel pair yields an empty trace and NaN instead of throwing.
        if (left < 0 || right < 0 || left >= channels || right >= channels)
            return new AudioPhaseReading([], double.NaN);
        double powerLeft = 0, powerRight = 0, cross = 0;
        int length = Math.Min(frameCount, 2048);
        var points = new AudioPhasePoint[length];
        for (int frame = 0; frame < frameCount; frame++) {
            double lv = samples[frame * channels + left], rv = samples[frame * channels + right];
            if (!double.IsFinite(lv)) lv = 0;
            if (!double.IsFinite(rv)) rv = 0;
            powerLeft += lv * lv; powerRight += rv * rv; cross += lv * rv;
            // Only the final length frames are written. With 5000 frames, frames 2952..4999 fill
            // points 0..2047.
            int write = frame - (frameCount - length);
            // Each point holds half the right-minus-left difference first and half the sum second.
            if (write >= 0) points[write] = new AudioPhasePoint((rv - lv) / 2, (lv + rv) / 2);
        }
        return new AudioPhaseReading(points, (powerLeft * powerRight > 1e-20)
            ? Math.Clamp(cross / Math.Sqrt(powerLeft * powerRight), -1, 1) : double.NaN);
    }
}
/// <summary>
/// Tracks loudness for one channel pair. Each channel passes through a shelf biquad and then a
/// high-pass biquad, and the summed squared outputs feed a 0.4 s ring, a 3 s ring and a list of 0.4
/// s block energies.
/// </summary>
internal sealed class AudioLoudnessAnalysis
{
    private int sampleRate, momentaryIndex, momentaryCount, shortIndex, shortCount, blockCountdown, blockStep;
    private Biquad[] shelf = [], highPass = [];
    private double[] momentary = [], shortTerm = [];
    private double momentarySum, shortSum;
    /// <summary>
    /// Block energies saved for integrated loudness. This list grows without limit until
    /// ClearIntegrated or a reset.
    /// </summary>
    private readonly List<double> blocks = [];
    private int leftChannel = -1, rightChannel = -1;
    public void Process(AudioPacket packet, int left, int right)
    {
        Process(packet.Samples, packet.FrameCount, packet.Channels, packet.SampleRate, left, right);
    }
    public void Process(AudioBusBuffer buffer)
        => Process(buffer.Samples, buffer.FrameCount, 2, buffer.SampleRate, 0, 1);

    private void Process(ReadOnlySpan<double> samples, int frameCount, int channels, int rate, int left, int right)
    {
        using OperationPerformanceCollector.Sample performance = OperationPerformanceCollector.Shared.IsEnabled
            ? OperationPerformanceCollector.Shared.Begin(new(
                Operation: "Audio loudness", Backend: "CPU", Width: frameCount, Height: channels,
                Format: "Float64", SampleRate: rate))
            : default;
        // The first call always resets, because the initial state has rate 0 and channels -1. A
        // reset also happens on an invalid pair, and after that the method just returns.
        if (rate != sampleRate || left != leftChannel || right != rightChannel) Reset(rate, left, right);
        if (left < 0 || right < 0 || left >= channels || right >= channels) return;

        for (int frame = 0; frame < frameCount; frame++) {
            double channelEnergy = 0;
            for (int side = 0; side < 2; side++) {
                int channel = side == 0 ? left : right;
                double raw = samples[frame * channels + channel];
                double value = double.IsFinite(raw) ? raw : 0;
                // Filter state lives in each Biquad struct inside the arrays. Calling Process
                // through the array element updates that state in place.
                value = highPass[side].Process(shelf[side].Process(value));
                channelEnergy += value * value;
            }
            Push(channelEnergy, momentary, ref momentaryIndex, ref momentaryCount, ref momentarySum);
            Push(channelEnergy, shortTerm, ref shortIndex, ref shortCount, ref shortSum);
            // After the first block, a new block starts every blockStep frames. At 48 kHz that is
            // a 19200-frame (0.4 s) window every 4800 frames, so consecutive blocks overlap by
            // 75%.
            if (--blockCountdown == 0) {
                // A block is recorded only once the momentary ring is full, so partial windows
                // never reach the gating.
                if (momentaryCount == momentary.Length) blocks.Add(momentarySum / momentary.Length);
                blockCountdown = blockStep;
            }
        }
    }
    private static void Push(double energy, double[] ring, ref int index, ref int count, ref double sum)
    {
        // Keeps a running sum by removing the value about to be overwritten once the ring is full.
        // This avoids re-summing the window every frame.
        if (count == ring.Length) sum -= ring[index]; else count++;
        ring[index] = energy; sum += energy; index = (index + 1) % ring.Length;
    }
    /// <summary>
    /// Integration restarts with the next block scheduled one full momentary window ahead.
    /// </summary>
    public void ClearIntegrated() { blocks.Clear(); blockCountdown = Math.Max(1, momentary.Length); }
    public void Reset() => Reset(0, -1, -1);
    public AudioLoudnessReading Reading()
    {
        // Momentary and short-term values stay NaN until their rings hold a full window (0.4 s and
        // 3 s).
        double momentaryLoudness = momentaryCount == momentary.Length ? Loudness(momentarySum / momentary.Length) : double.NaN;
        double shortLoudness = shortCount == shortTerm.Length ? Loudness(shortSum / shortTerm.Length) : double.NaN;
        return new(momentaryLoudness, shortLoudness, Integrated());
    }
    /// <summary>
    /// -0.691 is the fixed offset added to 10·log10 of the mean energy, and energies at or below
    /// 1e-20 map to -120.
    /// </summary>
    internal static double Loudness(double energy) => energy > 1e-20 ? -0.691 + 10 * Math.Log10(energy) : -120;
    private double Integrated()
    {
        double absoluteSum = 0; int absoluteCount = 0;
        // Absolute gate: blocks below -70 are left out. If none remain, the integrated value is
        // NaN.
        foreach (double energy in blocks) if (Loudness(energy) >= -70) { absoluteSum += energy; absoluteCount++; }
        if (absoluteCount == 0) return double.NaN;
        // Relative gate: blocks must also reach the absolute-gated mean loudness minus 10. The
        // result is the loudness of the mean energy of the blocks that pass both gates.
        double relativeGate = Loudness(absoluteSum / absoluteCount) - 10, relativeSum = 0; int relativeCount = 0;
        foreach (double energy in blocks) {
            double loudness = Loudness(energy);
            if (loudness >= -70 && loudness >= relativeGate) { relativeSum += energy; relativeCount++; }
        }
        return relativeCount == 0 ? double.NaN : Loudness(relativeSum / relativeCount);
    }
    private void Reset(int newSampleRate, int newLeftChannel, int newRightChannel)
    {
        sampleRate = newSampleRate; leftChannel = newLeftChannel; rightChannel = newRightChannel;
        // Window lengths are in frames. At 44.1 kHz that is 17640 for momentary and 132300 for
        // short-term, with a minimum of 1 so that a zero rate still gives valid rings.
        momentary = new double[Math.Max(1, (int)Math.Round(sampleRate * .4))];
        shortTerm = new double[Math.Max(1, sampleRate * 3)];
        blockStep = Math.Max(1, sampleRate / 10); blockCountdown = momentary.Length;
        momentaryIndex = momentaryCount = shortIndex = shortCount = 0;
        momentarySum = shortSum = 0; blocks.Clear();
        shelf = new Biquad[2]; highPass = new Biquad[2];
        // Each side gets fresh filters, so no filter history carries over from the previous rate
        // or channel pair.
        for (int i = 0; i < 2; i++) { shelf[i] = Shelf(sampleRate); highPass[i] = HighPass(sampleRate); }
    }
    internal struct Biquad(double b0, double b1, double b2, double a1, double a2)
    {
        private readonly double b0 = b0, b1 = b1, b2 = b2, a1 = a1, a2 = a2; private double x1, x2, y1, y2;
        public double Process(double input)
        {
            // Direct-form I: the output uses the current input, the two previous inputs and the
            // two previous outputs, with the feedback terms subtracted.
            double output = b0*input + b1*x1 + b2*x2 - a1*y1 - a2*y2;
            x2 = x1; x1 = input; y2 = y1; y1 = output; return output;
        }
    }
    /// <summary>
    /// The coefficients come from a tangent-prewarped bilinear design at the given rate and are
    /// normalised by d, so the leading feedback coefficient is 1.
    /// </summary>
    internal static Biquad Shelf(int rate) { double k=Math.Tan(Math.PI*1681.974450955533/rate), k2=k*k, g=Math.Pow(10,0.19999219269866736), root=Math.Pow(g,.4996667741545416), d=1+k/.7071752369554196+k2;
        return new((g+root*k/.7071752369554196+k2)/d,2*(k2-g)/d,(g-root*k/.7071752369554196+k2)/d,2*(k2-1)/d,(1-k/.7071752369554196+k2)/d); }
    /// <summary>
    /// The numerator is fixed at 1, -2, 1, and only the feedback terms depend on the rate.
    /// </summary>
    internal static Biquad HighPass(int rate) { double k=Math.Tan(Math.PI*38.13547087602444/rate), d=1+k/.5003270373238773+k*k;
        return new(1,-2,1,2*(k*k-1)/d,(1-k/.5003270373238773+k*k)/d); }
}

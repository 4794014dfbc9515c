/*
 * Measures per-channel true peak by oversampling each incoming sample through one or more
 * four-phase FIR stages and taking the largest magnitude among the sample and all of its
 * interpolated values. Process feeds a packet's frames through per-channel filter cascades and
 * updates a released peak and an unreleased held peak. When collection is on for a packet read
 * from its first frame without gaps, it also gathers per-packet true peak, sample peak, clip and
 * invalid flags, and publishes them once the last frame arrives. Decay and ResetContinuity cover
 * time without packets: they release the meter and discard filter history and packet continuity.
 */
using System.Diagnostics;
using System.Numerics;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>ITU polyphase reconstruction, stream-consistent meter ballistics, and per-packet diagnostics.</summary>
internal sealed class AudioTruePeakAnalysis
{
    /// <summary>
    /// Four phase rows of twelve taps each for the first stage; Transpose turns them into twelve
    /// vectors, one per tap, with one lane per phase.
    /// </summary>
    private static readonly double[][] Coefficients =
    [
        [0.001708984375, 0.010986328125, -0.0196533203125, 0.033203125, -0.0594482421875, 0.1373291015625, .97216796875, -0.102294921875, 0.047607421875, -0.026611328125, 0.014892578125, -0.00830078125],
        [-0.0291748046875, 0.029296875, -0.0517578125, 0.089111328125, -0.16650390625, 0.465087890625, .77978515625, -0.2003173828125, 0.1015625, -0.0582275390625, 0.0330810546875, -0.0189208984375],
        [-0.0189208984375, 0.0330810546875, -0.0582275390625, 0.1015625, -0.2003173828125, .77978515625, 0.465087890625, -0.16650390625, 0.089111328125, -0.0517578125, 0.029296875, -0.0291748046875],
        [-0.00830078125, 0.014892578125, -0.026611328125, 0.047607421875, -0.102294921875, 0.97216796875, 0.1373291015625, -0.0594482421875, 0.033203125, -0.0196533203125, 0.010986328125, 0.001708984375]
    ];
    /// <summary>
    /// Used for every stage except stage 0 at rates of 44.1 kHz or more.
    /// </summary>
    private static readonly double[][] ExtraStage = BuildExtraStage();
    private static readonly Vector256<double>[] ReferenceVectors = Transpose(Coefficients);
    private static readonly Vector256<double>[] ExtraVectors = Transpose(ExtraStage);

    /// <summary>
    /// One four-phase FIR stage. Push returns all four phase outputs for the newest input at once:
    /// lane p holds the sum of each stored sample times phase p's coefficient for that sample's
    /// tap.
    /// </summary>
    private sealed class Filter(bool reference)
    {
        private readonly Vector256<double>[] coefficients = reference ? ReferenceVectors : ExtraVectors;
        /// <summary>
        /// The history is twice the tap count (12 or 32 taps), so the tap window starting at
        /// position is always contiguous and needs no wrap checks.
        /// </summary>
        private readonly double[] history = new double[reference ? 12 * 2 : 16 * 4];
        private int position;

        public Vector256<double> Push(double sample)
        {
            // Each coefficient vector covers one tap, so this count is the tap count (12 or 32),
            // not the number of phases.
            int phases = coefficients.Length;
            // position moves backwards and wraps from 0 to the tap count minus one, so
            // history[position + tap] is the sample that is tap steps old.
            position = (position == 0 ? phases : position) - 1;
            // Writing the mirror copy at position + taps keeps the second half identical to the
            // first.
            history[position] = history[position + phases] = sample;
            Vector256<double> result = Vector256<double>.Zero;
            for (int tap = 0; tap < phases; tap++)
            {
                result += Vector256.Create(history[position + tap]) * coefficients[tap];
            }
            return result;
        }
    }

    private Filter[][] filters = [];
    private double[] peaks = [];
    private double[] held = [];
    private double[] packetPeaks = [];
    private double[] samplePeaks = [];
    private bool[] clipped = [];
    private bool[] invalid = [];
    private int rate;
    private bool historyDirty;
    private AudioPacket? collectingPacket;
    private AudioPacket? precedingPacket;
    private AudioPacket? completedPacket;
    private int nextFrame;
    private bool collect;
    private bool packetContiguous;

    internal double[] PacketPeaks => packetPeaks;
    internal double[] SamplePeaks => samplePeaks;
    internal bool[] Clipped => clipped;
    internal bool[] Invalid => invalid;

    /// <summary>
    /// Requires exactly four rows of equal length; row i becomes lane i of every tap vector.
    /// </summary>
    private static Vector256<double>[] Transpose(double[][] values) => Enumerable.Range(0, values[0].Length)
        .Select(tap => Vector256.Create(values[0][tap], values[1][tap], values[2][tap], values[3][tap])).ToArray();

    /// <summary>
    /// Builds a 32-tap, four-phase windowed-sinc interpolator. Phase p centres its sinc at tap 15 −
    /// p/4, so phase 0 is centred at tap 15 and phase 1 at 14.75. It applies a Blackman window over
    /// the 32 taps, then divides by the phase's sum so each phase has unity gain at DC.
    /// </summary>
    private static double[][] BuildExtraStage()
    {
        const int taps = 32;
        double[][] result = Enumerable.Range(0, 4).Select(_ => new double[taps]).ToArray();
        for (int phase = 0; phase < 4; phase++)
        {
            double sum = 0;
            for (int tap = 0; tap < taps; tap++)
            {
                double x = tap - (taps / 2.0 - 1 - phase / 4.0);
                // The guard avoids 0/0 at the sinc's centre, which only phase 0 hits exactly.
                double sinc = Math.Abs(x) < 1e-12 ? 1 : Math.Sin(Math.PI * x) / (Math.PI * x);
                double window = 0.42 - .5 * Math.Cos(2 * Math.PI * tap / (taps - 1))
                    + .08 * Math.Cos(4 * Math.PI * tap / (taps - 1));
                sum += result[phase][tap] = sinc * window;
            }
            for (int tap = 0; tap < taps; tap++)
            {
                result[phase][tap] /= sum;
            }
        }
        return result;
    }

    /// <summary>
    /// Feeds frames offset to offset + frames − 1 of a packet. A packet may arrive over several
    /// calls, and per-packet measurements are collected only when those calls start at frame 0 and
    /// continue without gaps.
    /// </summary>
    public void Process(AudioPacket packet, int offset, int frames, AudioMeterBallistics ballistics,
        bool measureSignal = false)
    {
        // A matching contiguous packet resumes conservatively in the requested state (true peak or
        // sample peak). Restart/target/stream changes abolish all preceding-frame assumptions.
        if (!ReferenceEquals(collectingPacket, packet) || (offset == 0 && nextFrame != 0))
        {
            // The packet completed just before becomes the predecessor passed to Publish; it is
            // null unless that packet was read in full without gaps.
            precedingPacket = completedPacket;
            completedPacket = null;
            collectingPacket = packet;
            nextFrame = 0;
            packetContiguous = offset == 0;
            // Shared collection needs a complete predecessor and a current packet of at least 64
            // frames each; measureSignal forces collection without those checks.
            collect = offset == 0 && (measureSignal || (SharedAudioSignalMeasurements.Requested
                && precedingPacket?.FrameCount >= 64 && packet.FrameCount >= 64));
            if (collect)
            {
                // Arrays are reused when the channel count matches, so holders of PacketPeaks and
                // the other arrays see them cleared in place.
                if (packetPeaks.Length != packet.Channels)
                {
                    packetPeaks = new double[packet.Channels];
                    samplePeaks = new double[packet.Channels];
                    clipped = new bool[packet.Channels];
                    invalid = new bool[packet.Channels];
                }
                else
                {
                    Array.Clear(packetPeaks);
                    Array.Clear(samplePeaks);
                    Array.Clear(clipped);
                    Array.Clear(invalid);
                }
            }
        }

        // A skipped or repeated frame range ends collection for this packet and drops the
        // predecessor, so nothing is published for it.
        if (offset != nextFrame) { collect = packetContiguous = false; precedingPacket = null; }

        // Marks the filters as holding history, so ResetContinuity knows it must rebuild them.
        historyDirty = true;
        if (rate != packet.SampleRate || peaks.Length != packet.Channels)
        {
            // From 44.1 kHz the ITU's 12-tap 4× FIR is the first stage; lower rates cascade 32-tap
            // windowed-sinc 4× stages until the oversampled rate reaches 176.4 kHz.
            rate = packet.SampleRate;
            int stages = 1;
            // Each stage multiplies the rate by four. At 48 kHz one stage reaches 192 kHz; 22.05
            // kHz needs two (88.2, then 352.8 kHz); 8 kHz needs three.
            for (int factor = rate * 4; factor < 176_400; factor *= 4) stages++;
            filters = Enumerable.Range(0, packet.Channels).Select(_ =>
                Enumerable.Range(0, stages).Select(stage => new Filter(rate >= 44_100 && stage == 0)).ToArray())
                .ToArray();
            peaks = new double[packet.Channels];
            held = new double[packet.Channels];
        }

        // Per-sample multiplier for the released peak. A release of R dB/s gives
        // 10^(−R/(20·rate)), so one second of samples lowers the level by exactly R dB.
        double release = Math.Pow(10, -AudioMeterAnalysis.ReleaseDbPerSecond(ballistics) / (20 * rate));
        ReadOnlySpan<int> pcm = packet.IsPcm32 ? packet.Pcm32Samples : default;
        ReadOnlySpan<double> floats = packet.IsPcm32 ? default : packet.Samples;
        for (int frame = offset; frame < offset + frames; frame++)
        {
            for (int channel = 0; channel < packet.Channels; channel++)
            {
                int index = frame * packet.Channels + channel;
                // 32-bit PCM is divided by 2^31, which maps the integer range to [−1, 1).
                double sample = packet.IsPcm32 ? pcm[index] / 2_147_483_648.0 : floats[index];
                bool finite = double.IsFinite(sample);
                if (collect)
                {
                    invalid[channel] |= !finite;
                    if (finite)
                    {
                        samplePeaks[channel] = Math.Max(samplePeaks[channel], Math.Abs(sample));
                        // Clipping is flagged at or above the packet's positive clip level, or at
                        // or below −1.
                        clipped[channel] |= sample >= packet.PositiveClipLevel || sample <= -1;
                    }
                }
                // Non-finite input is fed as zero so that NaN or infinity cannot enter the filter
                // history and corrupt later outputs.
                sample = finite ? sample : 0;
                // The instantaneous value is the larger of the sample's magnitude and the largest
                // interpolated magnitude.
                double current = Math.Max(Math.Abs(sample), Interpolate(filters[channel], 0, sample));
                if (collect) packetPeaks[channel] = Math.Max(packetPeaks[channel], current);
                // peaks falls by the release factor every sample, while held keeps its maximum
                // until ClearHold.
                peaks[channel] = Math.Max(current, peaks[channel] * release);
                held[channel] = Math.Max(current, held[channel]);
            }
        }
        nextFrame = offset + frames;
        // Results are published only after the last frame. completedPacket is kept only for
        // gap-free reads, so the next packet can name it as its predecessor.
        if (nextFrame == packet.FrameCount)
        {
            if (collect) SharedAudioSignalMeasurements.Publish(packet, precedingPacket,
                packetPeaks, samplePeaks, clipped, invalid);
            completedPacket = packetContiguous ? packet : null;
        }
    }

    /// <summary>
    /// Runs the cascade recursively: each of a stage's four outputs is pushed, in phase order, into
    /// the next stage. With n stages one input yields 4^n values, and the largest magnitude among
    /// them is returned.
    /// </summary>
    private static double Interpolate(Filter[] stages, int stage, double sample)
    {
        // Keep successive outputs from the same polyphase stage adjacent before descending to the
        // next factor-four stage; ITU-R BS.1770's ordering matters for the interpolated peaks.
        Vector256<double> outputs = stages[stage].Push(sample);
        if (stage + 1 == stages.Length)
        {
            return Math.Max(Math.Max(Math.Abs(outputs.GetElement(0)), Math.Abs(outputs.GetElement(1))),
                Math.Max(Math.Abs(outputs.GetElement(2)), Math.Abs(outputs.GetElement(3))));
        }
        double result = 0;
        for (int phase = 0; phase < 4; phase++)
        {
            result = Math.Max(result, Interpolate(stages, stage + 1, outputs.GetElement(phase)));
        }
        return result;
    }

    /// <summary>Continuously released generation-aware maximum paired with its held-maximum marker.</summary>
    public double PeakDb(int channel) => AudioMeterAnalysis.Decibels(peaks[channel]);
    public double HeldDb(int channel) => AudioMeterAnalysis.Decibels(held[channel]);

    /// <summary>Reset one channel's held maximum.</summary>
    public void ClearHold(int channel)
    {
        // The unsigned comparison rejects both negative and too-large channel numbers in one test.
        if ((uint)channel < (uint)held.Length) held[channel] = 0;
    }

    /// <summary>
    /// Releases peaks by the time that passed without packets; for example, 2 s at R dB/s lowers
    /// them by 2R dB. It then drops continuity, because the next packet cannot be contiguous with
    /// the last.
    /// </summary>
    public void Decay(double seconds, AudioMeterBallistics ballistics)
    {
        double release = Math.Pow(10, -AudioMeterAnalysis.ReleaseDbPerSecond(ballistics) * seconds / 20);
        for (int i = 0; i < peaks.Length; i++)
        {
            peaks[i] *= release;
        }
        ResetContinuity();
    }

    public void ResetContinuity()
    {
        (collectingPacket, completedPacket, precedingPacket, collect, packetContiguous) =
            (null, null, null, false, false);
        // Filters untouched since the last reset are already empty, so rebuilding them is skipped.
        if (!historyDirty)
        {
            return;
        }
        // Clearing the filter taps isolates the meter from a pause, target switch or disabled meter.
        foreach (Filter[] channel in filters)
        {
            for (int stage = 0; stage < channel.Length; stage++)
            {
                channel[stage] = new Filter(rate >= 44_100 && stage == 0);
            }
        }
        historyDirty = false;
    }
}

/*
 * Generates a 48 kHz stereo float test signal for NAudio: a tone (sine, square, triangle or
 * sawtooth, optionally swept) or white, pink or brown noise, with burst gating, pan, right-channel
 * inversion and level. Other threads post new settings and speech through UpdateSettings, and each
 * Read first calls ApplySettings, which turns every difference into a short ramp or crossfade
 * before committing it. In channel identification mode Read plays four segments in turn: left
 * announcement, left tone, right announcement, right tone. Each buffer is copied into a preview
 * ring for CopyPreview and published to the optional feed, and a finished one-shot sweep stamps
 * EndTimestamp.
 */
using NAudio.Wave;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BroadcastMonitor.Scopes;

internal sealed class ToneSignalProvider : IWaveProvider
{
    internal const int SampleRate = 48_000;
    /// <summary>
    /// 240 frames is 5 ms at 48 kHz, and every fade, level ramp, pan ramp and crossfade in this
    /// class lasts this long.
    /// </summary>
    private const int RampFrames = 240;
    internal const int PreviewFrames = 960;
    private readonly ToneAudioFeed? feed;
    private readonly long generation;
    /// <summary>
    /// settings is what the audio thread plays. requestedSettings is the latest value from
    /// UpdateSettings, and ApplySettings copies it across at the start of each Read.
    /// </summary>
    private ToneSettings settings;
    private ToneSettings requestedSettings;
    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 2);
    /// <summary>
    /// sweepFrame is the position within the sweep period. burstFrame is the position within a
    /// cycle of burstCycleFrames frames, of which the first burstOnFrames are on.
    /// </summary>
    private long legFrames, sweepFrame, burstFrame, burstCycleFrames, burstOnFrames;
    private double burstTransitionStart;
    private int burstTransitionRemaining;
    private double logRatio, gain, targetGain, gainStep, lastSignal, transitionStart;
    private double lastBurstGain = 1;
    private int gainRemaining, transitionRemaining, stereoRemaining;
    private double leftGain, rightGain, targetLeftGain, targetRightGain, leftStep, rightStep;
    private ToneChannelAnnouncements? announcements;
    /// <summary>
    /// The announcements captured at the start of the current identification segment, so a
    /// replacement from UpdateSettings only takes effect at the next segment.
    /// </summary>
    private ToneChannelAnnouncements? segmentAnnouncements;
    /// <summary>
    /// Identification segment 0 to 3. Even segments play the announcement and odd ones the tone;
    /// segments 0 and 1 use the left channel, 2 and 3 the right.
    /// </summary>
    private int idSegment;
    private long idFrame;
    private double lastLeft, lastRight, idTransitionLeft, idTransitionRight;
    private int idTransitionRemaining;
    private bool Sweeping => settings.Sweep && !settings.IsNoise;
    private bool FiniteSweep => !Identifying && Sweeping && settings.Repeat == ToneSweepRepeat.Once;
    private bool Identifying => settings.ChannelIdentification && announcements != null;
    private readonly float[] previewLeft = new float[PreviewFrames], previewRight = new float[PreviewFrames];
    private readonly System.Threading.Lock previewLock = new();
    private int write;
    /// <summary>
    /// frame counts every output frame, and while it is 0 no change is crossfaded because nothing
    /// has played yet. endTimestamp stays 0 until a one-shot sweep completes.
    /// </summary>
    private long frame, endTimestamp;
    private double phase;
    internal ToneSignalProvider(ToneSettings settings, ToneAudioFeed? feed = null,
        long generation = 0, ToneChannelAnnouncements? announcements = null)
    {
        this.feed = feed;
        this.generation = generation;
        this.announcements = announcements;
        this.settings = requestedSettings = settings;
        legFrames = LegFrames(settings);
        logRatio = Math.Log(settings.TargetHz / settings.BaseHz);
        // Converts dB to linear amplitude: -6 dB gives 10^(-0.3), about 0.501.
        gain = targetGain = Math.Pow(10, settings.LevelDb / 20);
        (leftGain, rightGain) = StereoGains(settings);
        UpdateBurstTiming(settings);
    }
    internal ToneSettings RequestedSettings => Volatile.Read(ref requestedSettings);
    /// <summary>
    /// Speech is stored before the settings, and both are volatile writes, so a Read that sees the
    /// new settings also sees the new speech. Null speech keeps the current announcements.
    /// </summary>
    internal void UpdateSettings(ToneSettings next, ToneChannelAnnouncements? speech = null)
    {
        if (speech != null) Volatile.Write(ref announcements, speech);
        Volatile.Write(ref requestedSettings, next);
    }
    private static long LegFrames(ToneSettings value) =>
        Math.Max(1, (long)Math.Round(value.SweepSeconds * SampleRate));
    internal long EndTimestamp => Volatile.Read(ref endTimestamp);
    public int Read(byte[] buffer, int offset, int count) =>
        Read(buffer.AsSpan(offset, count));
    public int Read(Span<byte> buffer)
    {
        // A finished sweep keeps returning 0, which NAudio takes as the end of the stream.
        if (EndTimestamp != 0) return 0;
        ApplySettings();
        int block = WaveFormat.BlockAlign, frames = buffer.Length / block;
        bool finite = FiniteSweep;
        // A one-shot sweep stops exactly at its end. With legFrames 48000, sweepFrame 47000 and
        // room for 4800 frames, only 1000 frames are written.
        if (finite) frames = (int)Math.Min(frames, legFrames - sweepFrame);
        if (frames == 0) return 0;
        int bytes = frames * block;
        var samples = MemoryMarshal.Cast<byte, float>(buffer[..bytes]);
        for (int index = 0; index < samples.Length; index += 2)
        {
            double left, right;
            // Identification output skips the start fade, burst, pan and inversion; only the level
            // and crossfade in WriteOutput apply.
            if (Identifying)
            {
                (left, right) = ChannelIdSample();
                WriteOutput(samples, index, left, right);
                continue;
            }
            double value = settings.IsNoise ? Noise() : Tone();
            // Fades in over the first 240 frames of the stream (frame 120 gives 0.5). The next
            // line fades a one-shot sweep out so that its last frame is 0.
            double fade = Math.Min(1, frame / (double)RampFrames);
            if (finite) fade = Math.Min(fade, (legFrames - sweepFrame - 1) / (double)RampFrames);
            value = Math.Clamp(value, -1, 1);
            if (transitionRemaining > 0)
            {
                // The counter counts down, so the old value's weight falls from 1 to 1/240, moving
                // linearly from transitionStart to the new signal.
                double transition = transitionRemaining-- / (double)RampFrames;
                value += (transitionStart - value) * transition;
            }
            // Stored after the crossfade but before fade, burst and pan, so the next crossfade
            // starts from the waveform being played.
            lastSignal = value;
            if (stereoRemaining > 0)
            {
                int remaining = --stereoRemaining;
                leftGain = remaining == 0 ? targetLeftGain : leftGain + leftStep;
                rightGain = remaining == 0 ? targetRightGain : rightGain + rightStep;
            }
            double signal = fade * value * BurstGain();
            WriteOutput(samples, index, signal * leftGain, signal * rightGain);
            if (Sweeping) sweepFrame++;
        }
        lock (previewLock)
        {
            int start = Math.Max(0, samples.Length - PreviewFrames * 2);
            for (int index = start; index < samples.Length; index += 2)
            {
                previewLeft[write] = samples[index];
                previewRight[write] = samples[index + 1];
                if (++write == PreviewFrames) write = 0;
            }
        }
        feed?.Publish(generation, samples);
        if (finite && sweepFrame == legFrames) Volatile.Write(ref endTimestamp, Stopwatch.GetTimestamp());
        return bytes;
    }
    /// <summary>
    /// Both paths pass through here, so level ramps and the identification crossfade act on tones,
    /// noise and announcements alike. It also records the output frame for later crossfades.
    /// </summary>
    private void WriteOutput(Span<float> samples, int index, double left, double right)
    {
        if (gainRemaining > 0)
        {
            int remaining = --gainRemaining;
            gain = remaining == 0 ? targetGain : gain + gainStep;
        }
        left *= gain;
        right *= gain;
        if (idTransitionRemaining > 0)
        {
            int remaining = idTransitionRemaining--;
            double transition = remaining / (double)RampFrames;
            left += (idTransitionLeft - left) * transition;
            right += (idTransitionRight - right) * transition;
        }
        samples[index] = (float)(lastLeft = left);
        samples[index + 1] = (float)(lastRight = right);
        frame++;
    }
    private long IdToneFrames => Sweeping ? legFrames : SampleRate * 2L;
    private (double Left, double Right) ChannelIdSample()
    {
        bool rightSide = idSegment >= 2;
        bool tag = (idSegment & 1) == 0;
        if (idFrame == 0 || segmentAnnouncements == null)
            segmentAnnouncements = Volatile.Read(ref announcements);
        var voice = rightSide ? segmentAnnouncements!.Right : segmentAnnouncements!.Left;
        long length = tag ? voice.Length : IdToneFrames;
        double value;
        if (tag) value = voice[(int)idFrame];
        else
        {
            // The tone position follows idFrame, so every tone segment sweeps from its start.
            sweepFrame = idFrame;
            value = settings.IsNoise ? Noise() : Tone();
            if (transitionRemaining > 0) value += (transitionStart - value) * transitionRemaining-- / RampFrames;
            lastSignal = value;
        }
        // The ramp is capped at half the segment so the fade in and fade out never overlap; a
        // 300-frame segment gets a 150-frame ramp.
        long ramp = Math.Max(1, Math.Min(RampFrames, length / 2));
        double fade = Math.Min(1, Math.Min(idFrame, length - idFrame - 1) / (double)ramp);
        double signal = Math.Clamp(value, -1, 1) * fade;
        // At a segment end the next of the four segments starts, with the oscillator at zero phase
        // and any pending tone crossfade dropped.
        if (++idFrame == length)
        {
            idFrame = 0;
            idSegment = (idSegment + 1) % 4;
            phase = 0;
            transitionRemaining = 0;
        }
        return rightSide ? (0, signal) : (signal, 0);
    }
    /// <summary>
    /// Copies the ring oldest first, and each span must hold PreviewFrames floats. With write at
    /// 100, slots 100..959 fill 0..859 and slots 0..99 fill 860..959.
    /// </summary>
    internal void CopyPreview(Span<float> left, Span<float> right)
    {
        lock (previewLock)
        {
            previewLeft.AsSpan(write).CopyTo(left);
            previewLeft.AsSpan(0, write).CopyTo(left[(PreviewFrames - write)..]);
            previewRight.AsSpan(write).CopyTo(right);
            previewRight.AsSpan(0, write).CopyTo(right[(PreviewFrames - write)..]);
        }
    }
    /// <summary>
    /// PanPercent runs from 0 to 100, and 50 is centred at full level on both sides. A value of 0
    /// gives (1, 0), 75 gives (0.5, 1) and 100 gives (0, 1). InvertRight flips the right channel's
    /// polarity.
    /// </summary>
    private static (double Left, double Right) StereoGains(ToneSettings settings)
    {
        double steer = Math.Clamp(settings.PanPercent, 0, 100) / 50;
        return (Math.Min(1, 2 - steer), Math.Min(1, steer) * (settings.InvertRight ? -1 : 1));
    }
    private void UpdateBurstTiming(ToneSettings value)
    {
        burstCycleFrames = (long)Math.Round(value.BurstSeconds * SampleRate);
        burstOnFrames = (long)Math.Round(burstCycleFrames * value.DutyPercent / 100);
    }
    /// <summary>
    /// Within the on part of the cycle the gain is a trapezoid with a ramp at each end, and it is 0
    /// for the rest. After a burst setting change it crossfades from lastBurstGain.
    /// </summary>
    private double BurstGain()
    {
        double gain = 1;
        if (settings.Burst)
        {
            long ramp = Math.Max(1, Math.Min(RampFrames, burstOnFrames / 2));
            gain = burstFrame >= burstOnFrames ? 0 :
                Math.Min(1, Math.Min(burstFrame, burstOnFrames - burstFrame - 1) / (double)ramp);
            if (++burstFrame == burstCycleFrames) burstFrame = 0;
        }
        if (burstTransitionRemaining > 0)
            gain += (burstTransitionStart - gain) * burstTransitionRemaining-- / RampFrames;
        return lastBurstGain = gain;
    }
    /// <summary>
    /// Every comparison here uses the old settings, so settings is replaced only at the end.
    /// Starting or stopping a sweep restarts it at the base frequency.
    /// </summary>
    private void ApplySettings()
    {
        var next = RequestedSettings;
        if (next == settings) return;
        bool wasSweeping = Sweeping, wasIdentifying = Identifying;
        bool identifying = next.ChannelIdentification && Volatile.Read(ref announcements) != null;
        long idToneFrames = IdToneFrames;
        bool sweepEnabled = next.Sweep && !next.IsNoise;
        long nextLegFrames = LegFrames(next);
        if (!wasSweeping || !sweepEnabled) sweepFrame = 0;
        else if (nextLegFrames != legFrames || next.Repeat != settings.Repeat)
        {
            // Keeps the proportional position when the sweep length or repeat mode changes. A Loop
            // at 0.25 of a 48000-frame leg becomes frame 24000 of a 96000-frame leg.
            double fraction = SweepFraction(sweepFrame);
            // rising is true when the old ping-pong position lies in its second leg, where the
            // fraction falls back toward 0. Mapping that to 2 - fraction keeps it on that leg: an
            // old 0.3 becomes 1.7 legs, which SweepFraction reads as 0.3 on the way back.
            bool rising = settings.Repeat == ToneSweepRepeat.PingPong && sweepFrame % (2 * legFrames) >= legFrames;
            if (next.Repeat == ToneSweepRepeat.PingPong && rising) fraction = 2 - fraction;
            long nextLength = next.Repeat == ToneSweepRepeat.PingPong ? 2 * nextLegFrames : nextLegFrames;
            sweepFrame = Math.Min(nextLength - 1, (long)Math.Round(fraction * nextLegFrames));
        }
        if (next.LevelDb != settings.LevelDb)
        {
            targetGain = Math.Pow(10, next.LevelDb / 20);
            gainRemaining = RampFrames;
            gainStep = (targetGain - gain) / RampFrames;
        }
        if (next.PanPercent != settings.PanPercent || next.InvertRight != settings.InvertRight)
        {
            (targetLeftGain, targetRightGain) = StereoGains(next);
            stereoRemaining = RampFrames;
            leftStep = (targetLeftGain - leftGain) / RampFrames;
            rightStep = (targetRightGain - rightGain) / RampFrames;
        }
        // A crossfade runs when the waveform changes, a sweep starts or stops, or, for tones only,
        // any frequency parameter changes. Noise() uses no frequency, so those changes are ignored
        // for noise.
        if (next.Signal != settings.Signal || wasSweeping != sweepEnabled || (!next.IsNoise &&
            (next.BaseHz != settings.BaseHz || sweepEnabled && (next.TargetHz != settings.TargetHz ||
            next.Curve != settings.Curve || next.SweepSeconds != settings.SweepSeconds ||
            next.Repeat != settings.Repeat))))
        {
            transitionStart = lastSignal;
            transitionRemaining = frame == 0 ? 0 : RampFrames;
        }
        if (next.Burst != settings.Burst || next.BurstSeconds != settings.BurstSeconds ||
            next.DutyPercent != settings.DutyPercent)
        {
            double previous = burstFrame / (double)burstCycleFrames;
            UpdateBurstTiming(next);
            // The relative position is kept only while burst stays on; otherwise the cycle
            // restarts.
            burstFrame = settings.Burst && next.Burst
                ? Math.Min(burstCycleFrames - 1, (long)Math.Round(previous * burstCycleFrames))
                : 0;
            burstTransitionStart = lastBurstGain;
            burstTransitionRemaining = frame == 0 ? 0 : RampFrames;
        }
        // Entering or leaving identification restarts the sequence, sweep and burst, and
        // crossfades from the last output frame.
        if (identifying != wasIdentifying)
        {
            idFrame = 0;
            idSegment = 0;
            sweepFrame = 0;
            burstFrame = 0;
            idTransitionLeft = lastLeft;
            idTransitionRight = lastRight;
            idTransitionRemaining = frame == 0 ? 0 : RampFrames;   // click-free in and back out
        }
        else if (identifying && (idSegment & 1) != 0)
        {
            // While a tone segment plays, its position is rescaled to the new length: frame 48000
            // of 96000 becomes frame 24000 of a 48000-frame sweep.
            long nextLength = sweepEnabled ? nextLegFrames : SampleRate * 2L;
            if (nextLength != idToneFrames) idFrame = Math.Min(nextLength - 1,
                (long)Math.Round(idFrame / (double)idToneFrames * nextLength));
        }
        settings = next;
        legFrames = nextLegFrames;
        logRatio = Math.Log(next.TargetHz / next.BaseHz);
    }
    /// <summary>
    /// Loop runs from 0 to 1 and restarts. PingPong goes from 0 to 1 and back over two legs. Once
    /// stops at 1. For PingPong with legFrames 100 at position 150: 1 - |1 - 1.5| = 0.5.
    /// </summary>
    private double SweepFraction(long position) => settings.Repeat switch
    {
        ToneSweepRepeat.Loop => position % legFrames / (double)legFrames,
        ToneSweepRepeat.PingPong => 1 - Math.Abs(1 - position % (2 * legFrames) / (double)legFrames),
        _ => Math.Min(1, position / (double)legFrames),
    };
    /// <summary>
    /// Linear interpolates in hertz, while the other curves interpolate exponentially, with Cosine
    /// easing the fraction first. From 20 to 20000 Hz at fraction 0.5, the exponential curve gives
    /// 20 × √1000, about 632 Hz.
    /// </summary>
    internal double FrequencyAt(long position)
    {
        if (!Sweeping) return settings.BaseHz;
        double fraction = Identifying ? Math.Min(1, (double)position / legFrames) : SweepFraction(position);
        if (settings.Curve == ToneSweepCurve.Linear)
            return settings.BaseHz + (settings.TargetHz - settings.BaseHz) * fraction;
        if (settings.Curve == ToneSweepCurve.Cosine) fraction = (1 - Math.Cos(Math.PI * fraction)) / 2;
        return settings.BaseHz * Math.Exp(logRatio * fraction);
    }
    private double Tone()
    {
        double step = FrequencyAt(sweepFrame) / SampleRate;
        double shifted = phase + .5;
        if (shifted >= 1) shifted--;
        // Square and sawtooth subtract or add EdgeCorrection at their jumps to soften the step;
        // triangle and sine have no jump.
        double value = settings.Signal switch
        {
            ToneSignal.Square => (phase < .5 ? 1 : -1) + EdgeCorrection(phase, step) - EdgeCorrection(shifted, step),
            ToneSignal.Triangle => 1 - 4 * Math.Abs(phase - .5),
            ToneSignal.Sawtooth => 2 * phase - 1 - EdgeCorrection(phase, step),
            _ => Math.Sin(phase * 2 * Math.PI)
        };
        phase += step;
        if (phase >= 1) phase--;
        return value;
    }
    /// <summary>
    /// Adds a polynomial term within one step on either side of a jump at phase 0. Just after the
    /// jump it returns -(1 - phase/step)², and just before it returns the mirrored positive term.
    /// At phase = step / 2 it returns -0.25.
    /// </summary>
    private static double EdgeCorrection(double phase, double step)
    {
        if (phase < step) { double x = 1 - phase / step; return -x * x; }
        if (phase > 1 - step) { double x = 1 + (phase - 1) / step; return x * x; }
        return 0;
    }
    private double pink0, pink1, pink2, pink3, pink4, pink5, pink6, brown;
    private double Noise()
    {
        var random = Random.Shared;
        double white = 2 * random.NextDouble() - 1;
        if (settings.Signal == ToneSignal.WhiteNoise) return white;
        if (settings.Signal == ToneSignal.BrownNoise)
        {
            brown += .002 * (white - brown);
            return brown * 9;
        }
        // Pink noise is six one-pole filters of white noise plus a direct white term and the
        // previous sample's white term (pink6), summed and scaled by 0.11.
        pink0 = .99886 * pink0 + white * .0555179;
        pink1 = .99332 * pink1 + white * .0750759;
        pink2 = .969 * pink2 + white * .153852;
        pink3 = .8665 * pink3 + white * .3104856;
        pink4 = .55 * pink4 + white * .5329522;
        pink5 = -.7616 * pink5 - white * .016898;
        double pink = pink0 + pink1 + pink2 + pink3 + pink4 + pink5 + pink6 + white * .5362;
        pink6 = white * .115926;
        return pink * .11;
    }
}

using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.Tests.Scopes;

// The audio scope's engines fed as the view feeds them: one packet after another from the
// source's audio hub.
public class AudioAnalysisTests
{
    private static AudioPacket[] Sine(double frequency, double amplitude, double seconds, int rate = 48_000,
        bool invertRight = false, int packetFrames = 1_600)
    {
        int total = (int)(seconds * rate);
        var packets = new List<AudioPacket>();
        for (int start = 0; start < total; start += packetFrames)
        {
            int frames = Math.Min(packetFrames, total - start);
            var samples = new double[frames * 2];
            for (int i = 0; i < frames; i++)
            {
                double value = amplitude * Math.Sin(2 * Math.PI * frequency * (start + i) / rate);
                samples[i * 2] = value;
                samples[i * 2 + 1] = invertRight ? -value : value;
            }
            packets.Add(new AudioPacket(samples, 2, rate));
        }
        return [.. packets];
    }

    [Fact]
    public void StereoSineAtMinus20DbfsReadsMinus20LufsAndMinus20Dbtp()
    {
        var loudness = new AudioLoudnessAnalysis();
        var meters = new AudioMeterAnalysis();
        foreach (var packet in Sine(997, 0.1, 10))
        {
            loudness.Process(packet, 0, 1);
            meters.Process(packet, AudioMeterBallistics.Digital);
        }
        var reading = loudness.Reading();
        Assert.InRange(reading.Integrated, -20.1, -19.9);
        Assert.InRange(reading.Momentary, -20.1, -19.9);
        Assert.InRange(reading.ShortTerm, -20.1, -19.9);
        var left = meters.Readings()[0];
        Assert.InRange(left.TruePeakDb, -20.2, -19.8);
        Assert.InRange(left.PeakDb, -20.1, -19.9);
    }

    [Fact]
    public void SilenceIsGatedOutOfIntegratedLoudness()
    {
        var loudness = new AudioLoudnessAnalysis();
        foreach (var packet in Sine(997, 0, 5)) loudness.Process(packet, 0, 1);
        // Nothing passes the −70 LUFS absolute gate, so there is no programme loudness.
        Assert.True(double.IsNaN(loudness.Reading().Integrated) || loudness.Reading().Integrated <= -70);
    }

    [Fact]
    public void ToneSpectrumPeaksAtItsBin()
    {
        var spectrum = new AudioSpectrumAnalysis(useSimd: false);
        foreach (var packet in Sine(1_000, 0.5, 1)) spectrum.Process(packet, 0, 1, transform: true);
        var reading = spectrum.Reading();
        Assert.NotEmpty(reading.Magnitudes);
        int peak = Array.IndexOf(reading.Magnitudes, reading.Magnitudes.Max());
        Assert.InRange(peak, reading.BinForFrequency(1_000) - 1, reading.BinForFrequency(1_000) + 1);
    }

    [Fact]
    public void StereoProgramDefaultsKeepLeftAndRightApart()
    {
        // A plain stereo source that names its front left and right speakers.
        var packet = new AudioPacket([0.5, -0.25], 2, 48_000, (uint)(AudioSpeaker.FrontLeft | AudioSpeaker.FrontRight));
        var layout = new AudioChannelLayout(packet);
        var program = new AudioBusBuffer();
        Assert.True(AudioBusMixer.Mix(packet, layout.DefaultLeft, layout.DefaultRight, program));
        Assert.Equal([0.5, -0.25], program.Samples.ToArray());
    }

    [Fact]
    public void PhaseCorrelationOfInvertedChannelIsMinusOneAndOfEqualChannelsPlusOne()
    {
        var inverted = AudioMeterAnalysis.Phase(Sine(440, 0.5, 0.1, invertRight: true, packetFrames: 4_800)[0], 0, 1);
        var equal = AudioMeterAnalysis.Phase(Sine(440, 0.5, 0.1, packetFrames: 4_800)[0], 0, 1);
        Assert.InRange(inverted.Correlation, -1.0001, -0.999);
        Assert.InRange(equal.Correlation, 0.999, 1.0001);
        // A channel index outside the packet gives no trace rather than a fault.
        var missing = AudioMeterAnalysis.Phase(Sine(440, 0.5, 0.1, packetFrames: 4_800)[0], 0, 5);
        Assert.Empty(missing.Points);
        Assert.True(double.IsNaN(missing.Correlation));
    }
}

/*
 * Resamples audio packets to interleaved 48 kHz stereo floats and hands them out in chunks sized
 * to video frames. Push keeps a 128-frame ring per channel and emits each 48 kHz output once the
 * newest input covers its position, filtering other rates through a 512-phase windowed-sinc table.
 * Read dequeues one video frame's worth, carrying the fractional remainder between calls.
 */
namespace BroadcastMonitor.Core;

public sealed class OutputAudioBuffer
{
    private const int Taps = 64;
    private const int Phases = 512;
    private readonly Queue<float> samples = new();
    private readonly double[,] history = new double[2, 128];
    private double[][]? coefficients;
    private long inputIndex;
    private long nextOutput;
    private int sampleRate;
    private long remainder;

    public void Push(AudioPacket packet)
    {
        if (sampleRate != packet.SampleRate)
        {
            samples.Clear();
            inputIndex = nextOutput = 0;
            sampleRate = packet.SampleRate;
            coefficients = sampleRate == 48000 ? null : CreateFilter(sampleRate);
        }
        for (var i = 0; i < packet.FrameCount; i++)
        {
            for (var channel = 0; channel < 2; channel++)
            {
                // Mono input is copied to both channels, and channels beyond two are ignored.
                var index = i * packet.Channels + Math.Min(channel, packet.Channels - 1);
                var value = packet.IsPcm32 ? packet.Pcm32Samples[index] / 2147483648.0 : packet.Samples[index];
                value = double.IsFinite(value) ? Math.Clamp(value, -1, 1) : 0;
                // Prefilling the ring with the first sample means taps that wrap to before frame 0
                // read that value, not zeros.
                if (inputIndex == 0) for (var j = 0; j < 128; j++) history[channel, j] = value;
                history[channel, inputIndex & 127] = value;
            }
            while (nextOutput * sampleRate < (inputIndex + 1) * 48000)
            {
                var output = nextOutput * sampleRate;
                var baseFrame = output / 48000 - 32;
                // E.g. at 44100 Hz, output 1 sits at input position 44100/48000 = 0.91875, so
                // baseFrame is -32 and phase is 470.
                var phase = (int)(output % 48000 * Phases / 48000);
                for (var channel = 0; channel < 2; channel++)
                {
                    var value = history[channel, inputIndex & 127];
                    if (coefficients != null)
                    {
                        value = 0;
                        for (var tap = 0; tap < Taps; tap++) value += coefficients[phase][tap] * history[channel, (int)((baseFrame + tap - 32 + 1) & 127)];
                    }
                    samples.Enqueue((float)Math.Clamp(value, -1, 1));
                }
                // Beyond 9600 floats, which is 100 ms of stereo at 48 kHz, the oldest pair is
                // dropped.
                if (samples.Count > 9600) { samples.Dequeue(); samples.Dequeue(); }
                nextOutput++;
            }
            inputIndex++;
        }
    }

    private static double[][] CreateFilter(int rate)
    {
        // Above 48 kHz the cutoff falls with the rate to limit aliasing.
        var cutoff = Math.Min(1, 48000.0 / rate) * 0.94;
        var filters = new double[Phases][];
        for (var phase = 0; phase < Phases; phase++)
        {
            var coefficients = filters[phase] = new double[Taps];
            double sum = 0;
            for (var tap = 0; tap < Taps; tap++)
            {
                var x = tap - 32 + 1 - phase / (double)Phases;
                var arg = Math.PI * cutoff * x;
                var window = .42 - .5 * Math.Cos(2 * Math.PI * tap / (Taps - 1)) + .08 * Math.Cos(4 * Math.PI * tap / (Taps - 1));
                coefficients[tap] = cutoff * (Math.Abs(arg) < 1e-12 ? 1 : Math.Sin(arg) / arg) * window;
                sum += coefficients[tap];
            }
            for (var tap = 0; tap < Taps; tap++) coefficients[tap] /= sum;
        }
        return filters;
    }

    public float[] Read(VideoMode mode)
    {
        // With FrameDuration 1001 and TimeScale 30000, 48048000 gives 1601 frames and leaves
        // 18000, so the next call yields 1602.
        remainder += checked(48000L * mode.FrameDuration);
        var frames = checked((int)(remainder / mode.TimeScale));
        remainder %= mode.TimeScale;
        var result = new float[frames * 2];
        // If the queue runs short, the remaining floats stay zero.
        for (var i = 0; i < result.Length && samples.Count > 0; i++) result[i] = samples.Dequeue();
        return result;
    }
}

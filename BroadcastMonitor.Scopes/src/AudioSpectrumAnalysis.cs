/*
 * Turns interleaved audio into a dB power spectrum and a scrolling waterfall. Process folds each
 * frame to one mono value and writes it into a circular buffer of FftSize samples. After every hop
 * of new samples, Analyze windows the buffer and runs a real FFT through a half-size complex FFT,
 * using tables from a cached AudioSpectrumPlan, then stores a dB value per bin. With enhanced
 * bass, the mono stream is also low-passed, decimated by four and fed to a nested instance whose
 * finer bins fill a prefix of the output. Reading copies the spectrum under the lock and shares
 * the row ring and the lock with the AudioSpectrumReading it returns.
 */
using System.Numerics;
using System.Collections.Concurrent;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal sealed class AudioSpectrumAnalysis
{
    public const int DefaultFftSize = 16_384;
    public const int TargetUpdatesPerSecond = 30;
    public const int WaterfallUpdatesPerSecond = 15;
    public const int HistorySeconds = 60;
    public const int HopSize = 1_600;
    /// <summary>
    /// Rows come from pairs of transforms, so at the default 30 updates per second there are 15
    /// rows per second, and 900 rows hold 60 seconds.
    /// </summary>
    public const int MaximumRows = 900;
    /// <summary>
    /// The nested bass analysis runs at a quarter of the rate, so its bins are four times narrower,
    /// and its first 137 bins are placed before the main bins. At 48000 Hz and 16384 points they
    /// reach about 100 Hz (137 × 48000 / 65536).
    /// </summary>
    internal const int BassBins = 137;
    private readonly int updatesPerSecond;
    private int hopSize = HopSize;
    private readonly bool retainHistory;
    private readonly Action<float[], long>? historyReady;
    private readonly float[] callbackRow;
    private readonly AudioSpectrumAnalysis? bassAnalysis;
    /// <summary>
    /// Ring of 64 filter inputs, each stored twice at i and i + 64, so the newest 63 values can be
    /// read as one contiguous run without wrapping.
    /// </summary>
    private readonly double[] bassInput = new double[128];
    private double[] decimated = [];
    private int bassHead, bassPhase;
    static readonly double[] BassFilter = CreateBassFilter();
    private readonly Lock sync = new();
    private readonly float[] input, windowed, real, imaginary, window;
    private readonly int[] bitReversed;
    private readonly float[] twiddleReal, twiddleImaginary, stageReal, stageImaginary, reconstructionReal, reconstructionImaginary;
    private readonly bool useSimd;
    private readonly float[][] rows;
    private readonly float windowSum;
    /// <summary>
    /// buffered counts valid samples in input. inputWrite is the next slot to write, which is also
    /// the oldest sample once the ring is full. skipped counts incoming samples still to drop when
    /// the hop exceeds FftSize.
    /// </summary>
    private int buffered, inputWrite, skipped, sampleRate, firstChannel=-1, secondChannel=-1, sourceChannels, nextRow, rowCount;
    /// <summary>
    /// Increases on every transform and every reset, while waterfallRevision increases only when a
    /// row is added or on reset.
    /// </summary>
    private long revision;
    private long waterfallRevision;
    private readonly float[] magnitudes, pendingPower, spectrumPower;
    private int pendingTransforms;
    private bool hasSpectrum;
    private AudioSpectrumSignal activeSignal;
    public int FftSize { get; }
    public bool EnhancedBass { get; }
    private int ComplexSize => FftSize / 2;
    public AudioSpectrumAnalysis(bool useSimd = true, int fftSize = DefaultFftSize, bool enhancedBass = false,
        int updatesPerSecond = TargetUpdatesPerSecond, bool retainHistory = true, Action<float[], long>? historyReady = null)
    {
        // The ring index is masked with FftSize - 1 and the FFT is radix-2, so only these powers
        // of two are accepted.
        if (fftSize is not (8192 or 16384 or 32768 or 65536)) throw new ArgumentOutOfRangeException(nameof(fftSize));
        FftSize = fftSize;
        EnhancedBass = enhancedBass;
        this.updatesPerSecond = updatesPerSecond;
        this.retainHistory = retainHistory;
        this.historyReady = historyReady;
        // The nested instance keeps no history and updates 10 times per second. It receives the
        // quarter-rate stream, so the same FftSize covers a quarter of the bandwidth at four times
        // the resolution.
        if (enhancedBass) bassAnalysis = new AudioSpectrumAnalysis(useSimd, fftSize, false, 10, false);
        input = new float[FftSize];
        windowed = new float[FftSize];
        real = new float[ComplexSize];
        imaginary = new float[ComplexSize];
        var plan = AudioSpectrumPlan.ForSize(FftSize);
        window = plan.window;
        bitReversed = plan.bitReversed;
        twiddleReal = plan.twiddleReal; twiddleImaginary = plan.twiddleImaginary;
        stageReal = plan.stageReal; stageImaginary = plan.stageImaginary;
        reconstructionReal = plan.reconstructionReal; reconstructionImaginary = plan.reconstructionImaginary;
        windowSum = plan.windowSum;
        rows = retainHistory ? new float[MaximumRows][] : [];
        // One dB value per real-FFT bin from 0 to FftSize/2, plus the bass prefix. For 16384
        // points with enhanced bass this is 8193 + 137 = 8330 entries.
        magnitudes = new float[ComplexSize + 1 + (enhancedBass ? BassBins : 0)];
        pendingPower = retainHistory || historyReady is not null ? new float[magnitudes.Length] : [];
        callbackRow = historyReady is not null ? new float[magnitudes.Length] : [];
        spectrumPower = new float[magnitudes.Length];
        // Selects the vector paths in FilterBass and Transform, while WindowSegment uses
        // Vector<float> regardless of this setting.
        this.useSimd = useSimd && Vector.IsHardwareAccelerated;
    }

    /// <summary>
    /// Builds a 63-tap low-pass FIR: a sinc with its cutoff at 0.1 of Nyquist, centred on tap 31,
    /// shaped by a Blackman window and divided by the tap sum so the DC gain is 1. The taps are
    /// symmetric, and the vector path of FilterBass relies on that.
    /// </summary>
    static double[] CreateBassFilter()
    {
        var source = new double[63]; double gain = 0;
        for (int n=0;n<source.Length;n++) { double tap=n-31; double ideal=tap==0?.1:Math.Sin(.1*Math.PI*tap)/(Math.PI*tap); double w=.42-.5*Math.Cos(2*Math.PI*n/62)+.08*Math.Cos(4*Math.PI*n/62); source[n]=ideal*w; gain+=source[n]; }
        for (int n=0;n<source.Length;n++) source[n]/=gain;
        return source;
    }
    public void Process(AudioPacket packet, int first, int second, bool transform) => Process(packet.Samples, packet.FrameCount, packet.Channels, packet.SampleRate, first, second, transform);
    internal long Revision => revision;
    public void ProcessChannel(AudioPacket packet, int channel, bool transform) => Process(packet.Samples, packet.FrameCount, packet.Channels, packet.SampleRate, channel, channel, transform, AudioSpectrumSignal.Left);
    public void ProcessAllChannels(AudioPacket packet, bool transform) => Process(packet.Samples, packet.FrameCount, packet.Channels, packet.SampleRate, 0, 0, transform, AudioSpectrumSignal.AllChannels);
    /// <summary>
    /// Bus buffers are read as interleaved stereo with channels 0 and 1 as the pair.
    /// </summary>
    public void Process(AudioBusBuffer buffer, bool transform) => Process(buffer.Samples, buffer.FrameCount, 2, buffer.SampleRate, 0, 1, transform);
    public void Process(AudioBusBuffer buffer, bool transform, AudioSpectrumSignal signal) => Process(buffer.Samples, buffer.FrameCount, 2, buffer.SampleRate, 0, 1, transform, signal);
    /// <summary>
    /// Any change of rate, channel pair, signal choice or source channel count restarts the buffers
    /// through ResetCore, so one transform never mixes two formats. Callers that pass mono use
    /// sourceChannelCount to report the channel count of the stream's origin.
    /// </summary>
    void Process(ReadOnlySpan<double> samples, int frameCount, int channels, int rate, int first, int second,
        bool transform, AudioSpectrumSignal signal = AudioSpectrumSignal.Sum, int sourceChannelCount = 0)
    {
        lock (sync)
        {
            if (sampleRate != rate || firstChannel != first || secondChannel != second ||
                activeSignal != signal || sourceChannels != (sourceChannelCount > 0 ? sourceChannelCount : channels))
                ResetCore(rate, first, second);
            activeSignal = signal;
            sourceChannels = sourceChannelCount > 0 ? sourceChannelCount : channels;
            // Out-of-range channels return after the reset check, so the state stays empty instead
            // of reading outside the frame.
            if (first < 0 || second < 0 || first >= channels || second >= channels) return;
            int decimatedCount = 0;
            // One decimated value comes out per four frames, with bassPhase carried across
            // packets, so a call yields at most (frameCount + 3) / 4 values. For example, phase 3
            // with 5 frames gives outputs at frames 0 and 4.
            if (EnhancedBass && decimated.Length < (frameCount + 3) / 4) decimated = new double[(frameCount + 3) / 4];
            for (int frame = 0; frame < frameCount; frame++)
            {
                double mono;
                if (channels == 1 && signal == AudioSpectrumSignal.Left)
                {
                    mono = samples[frame];
                    if (!double.IsFinite(mono)) mono = 0;
                }
                else
                {
                    double left = samples[frame * channels + first], right = samples[frame * channels + second];
                    left = double.IsFinite(left) ? left : 0; right = double.IsFinite(right) ? right : 0;
                    mono = SelectSignal(left, right, signal);
                }
                // Replaces the selected value with the sum of every finite sample in the frame.
                if (signal == AudioSpectrumSignal.AllChannels)
                {
                    mono = 0;
                    for (int channel = 0; channel < channels; channel++)
                    {
                        double sample = samples[frame * channels + channel];
                        if (double.IsFinite(sample)) mono += sample;
                    }
                }
                if (EnhancedBass)
                {
                    // The bass filter sees every frame, including the frames that skipped drops
                    // below.
                    bassInput[bassHead] = bassInput[bassHead + 64] = mono;
                    bassHead = bassHead + 1 & 63;
                    if (++bassPhase == 4)
                    {
                        bassPhase = 0;
                        decimated[decimatedCount++] = FilterBass();
                    }
                }
                if (skipped > 0) { skipped--; continue; }
                input[inputWrite] = (float)mono;
                inputWrite = inputWrite + 1 & FftSize - 1;
                buffered++;
                if (buffered != FftSize) continue;
                if (transform)
                    Analyze();
                // After a transform, FftSize - hopSize old samples are kept so the next transform
                // fires after hopSize new ones. For example, 48000 Hz at 30 updates gives a hop of
                // 1600 and keeps 14784 of 16384. When transform is false, the buffer still
                // advances by hops and only Analyze is skipped.
                if (hopSize >= FftSize) { buffered = 0; skipped = hopSize - FftSize; }
                else buffered = FftSize - hopSize;
            }
            // The decimated stream goes to the nested instance as a mono Left signal at a quarter
            // of the rate, and that instance resets itself when that rate changes.
            if (EnhancedBass && decimatedCount > 0)
                bassAnalysis!.Process(decimated.AsSpan(0, decimatedCount), decimatedCount, 1,
                    Math.Max(1, rate / 4), 0, 0, transform, AudioSpectrumSignal.Left);
        }
    }
    /// <summary>
    /// Computes one FIR output over the 63 newest inputs. The scalar path pairs tap i with the
    /// sample i steps back from the newest. The vector path reads from bassHead + 1 oldest first,
    /// pairing tap i with the sample 62 - i steps back, which gives the same sum because the taps
    /// are symmetric.
    /// </summary>
    double FilterBass()
    {
        if (!useSimd)
        {
            double total = 0;
            for (int i = 0; i < BassFilter.Length; i++) total += BassFilter[i] * bassInput[bassHead - 1 - i & 63];
            return total;
        }
        Vector<double> accumulator = Vector<double>.Zero;
        int index = 0;
        int lanes = Vector<double>.Count;
        for (; index <= BassFilter.Length - lanes; index += lanes)
            accumulator += new Vector<double>(BassFilter, index) *
                new Vector<double>(bassInput, bassHead + 1 + index);
        double sum = Vector.Sum(accumulator);
        for (; index < BassFilter.Length; index++)
            sum += BassFilter[index] * bassInput[bassHead + 1 + index];
        return sum;
    }
    /// <summary>
    /// Stereo is read as left and MidSide as mid, and every other value falls through to the sum.
    /// </summary>
    internal static double SelectSignal(double left, double right, AudioSpectrumSignal signal) => signal switch
    {
        AudioSpectrumSignal.Left or AudioSpectrumSignal.Stereo => left,
        AudioSpectrumSignal.Right => right,
        AudioSpectrumSignal.Mid or AudioSpectrumSignal.MidSide => (left + right) / 2,
        AudioSpectrumSignal.Side => (left - right) / 2,
        _ => left + right,
    };
    public void Reset() { lock (sync) ResetCore(0, -1, -1); }
    void ResetCore(int newSampleRate, int newFirstChannel, int newSecondChannel)
    {
        buffered = skipped = inputWrite = 0;
        sampleRate = newSampleRate;
        // The hop is the rate divided by the update rate, for example 48000 / 30 = 1600. With no
        // rate, the default HopSize is used.
        hopSize = newSampleRate > 0 ? Math.Max(1, newSampleRate / updatesPerSecond) : HopSize;
        firstChannel = newFirstChannel;
        secondChannel = newSecondChannel;
        nextRow = rowCount = pendingTransforms = 0;
        revision++;
        waterfallRevision++;
        hasSpectrum = false;
        bassHead = bassPhase = 0;
        Array.Clear(bassInput);
        bassAnalysis?.Reset();
        // Clearing pendingPower keeps a half-accumulated pair out of the first row after a reset.
        Array.Clear(pendingPower); Array.Clear(input);
    }
    void Analyze()
    {
        var operation = OperationPerformanceCollector.Shared.IsEnabled ?
            OperationPerformanceCollector.Shared.Begin(new PerformanceWorkload(
                "Audio spectrum FFT", "CPU", FftSize, 1, "Float64", EnhancedBass.ToString(), 0, 0, sampleRate)) :
            default;
        try
        {
            // Once the ring is full, inputWrite marks the oldest sample. These two calls therefore
            // lay the ring out oldest first in windowed: the tail from inputWrite goes to the
            // front, and the part before inputWrite follows.
            WindowSegment(inputWrite, 0, FftSize - inputWrite);
            WindowSegment(0, FftSize - inputWrite, inputWrite);
            // Even samples become real parts and odd samples become imaginary parts of FftSize/2
            // complex values. They are placed at bit-reversed indices so Transform can run in
            // place.
            for (int i = 0; i < ComplexSize; i++)
            {
                int target = bitReversed[i];
                real[target] = windowed[i * 2];
                imaginary[target] = windowed[i * 2 + 1];
            }
            Transform();
            // Splits the half-size complex result into real-spectrum bins from 0 to FftSize/2.
            // Each bin combines Z[k] with the conjugate of Z[N/2 - k] through the e^(-2πik/N)
            // reconstruction tables. The mask wraps both k = 0 and k = ComplexSize onto element 0.
            for (int k = 0; k <= ComplexSize; k++)
            {
                int a = k & ComplexSize - 1, b = ComplexSize - k & ComplexSize - 1;
                float ar = real[a], ai = imaginary[a], br = real[b], bi = -imaginary[b];
                float evenR = ar - br, evenI = ai - bi;
                float oddR = reconstructionReal[k] * evenR - reconstructionImaginary[k] * evenI;
                float oddI = reconstructionReal[k] * evenI + reconstructionImaginary[k] * evenR;
                float spectrumReal = .5f * (ar + br + oddI), spectrumImaginary = .5f * (ai + bi - oddR);
                // Bins other than DC and Nyquist are doubled for the one-sided spectrum, and all
                // bins are divided by the window sum. As a result, a full-scale sine centred on a
                // bin reads about 0 dB.
                float exactScale = k == 0 || k == ComplexSize ? 1 : 2;
                float power = exactScale * exactScale * (spectrumReal * spectrumReal + spectrumImaginary * spectrumImaginary) /
                    (windowSum * windowSum);

                int target = k + (EnhancedBass ? BassBins : 0);
                // Power is held between 1e-12 (−120 dB) and 15.848932 (about +12 dB).
                spectrumPower[target] = Math.Clamp(power, 1e-12f, 15.848932f);
                magnitudes[target] = spectrumPower[target] <= 1e-12f ? -120f :
                    10 * MathF.Log10(spectrumPower[target]);
            }
            // The bass prefix uses the nested instance's bins once it has a spectrum. Until then
            // it interpolates the main spectrum at quarter-bin spacing; for example, target 6 sits
            // at main bin 1.5 and averages bins 1 and 2.
            if (EnhancedBass)
                for (int target = 0; target < BassBins; target++)
                {
                    if (bassAnalysis!.hasSpectrum)
                    {
                        magnitudes[target] = bassAnalysis.magnitudes[target];
                        spectrumPower[target] = bassAnalysis.spectrumPower[target];
                        continue;
                    }
                    double position = target / 4d;
                    int low = (int)position;
                    double fraction = position - low;
                    double interpolated = (1 - fraction) * spectrumPower[BassBins + low] +
                        fraction * spectrumPower[BassBins + low + 1];
                    spectrumPower[target] = (float)Math.Max(1e-12, interpolated);
                    magnitudes[target] = (float)(10 * Math.Log10(Math.Max(1e-12, interpolated)));
                }
            hasSpectrum = true;
            revision++;
            if (!retainHistory && historyReady is null) return;
            // Rows average power rather than dB over two transforms: the first adds into
            // pendingPower, and the second divides the sum by 2.
            if (++pendingTransforms < 2)
            {
                for (int i = 0; i < magnitudes.Length; i++) pendingPower[i] += spectrumPower[i];
                return;
            }
            // With history, the ring slot is allocated on first use and reused afterwards. Without
            // history, the single callbackRow is overwritten each time, so the callback receives
            // the same array for every row.
            var row = retainHistory ? rows[nextRow] ??= new float[magnitudes.Length] : callbackRow;
            for (int i = 0; i < magnitudes.Length; i++)
            {
                float average = (pendingPower[i] + spectrumPower[i]) / pendingTransforms;
                row[i] = 10 * MathF.Log10(Math.Max(1e-12f, average)); pendingPower[i] = 0;
            }
            pendingTransforms = 0;
            // nextRow advances even without retained history, and rowCount stops growing at
            // MaximumRows once the ring wraps.
            nextRow = (nextRow + 1) % MaximumRows;
            if (retainHistory) rowCount = Math.Min(MaximumRows, rowCount + 1);
            waterfallRevision++;
            historyReady?.Invoke(row, waterfallRevision);
        }
        catch
        {
            // On a rethrown exception, the finally block completes this default value instead of
            // the started measurement.
            operation = default;
            throw;
        }
        finally
        {
            operation.Complete();
        }
    }
    /// <summary>
    /// Multiplies count samples by the window, a vector at a time and then element by element for
    /// the remainder. The window is indexed by destination because that is the sample's
    /// chronological position.
    /// </summary>
    void WindowSegment(int source, int destination, int count)
    {
        int index = 0;
        int lanes = Vector<float>.Count;
        for (; index <= count - lanes; index += lanes)
            (new Vector<float>(input, source + index) *
                new Vector<float>(window, destination + index)).CopyTo(windowed, destination + index);
        for (; index < count; index++)
            windowed[destination + index] = input[source + index] * window[destination + index];
    }
    /// <summary>
    /// Predicts whether frames more samples at rate would fill the buffer. A different rate would
    /// reset the buffer, so in that case frames alone must reach FftSize. For example, buffered
    /// 14784, skipped 0 and 1600 frames give 16384, so a transform is due.
    /// </summary>
    internal bool TransformDue(int frames, int rate) => rate == sampleRate ?
        buffered + Math.Max(0, frames - skipped) >= FftSize : frames >= FftSize;
    internal void ProcessMono(ReadOnlySpan<double> samples, int rate, int sourceChannelCount = 1) =>
        Process(samples, samples.Length, 1, rate, 0, 0, true, AudioSpectrumSignal.Left, sourceChannelCount);
    /// <summary>
    /// In-place iterative radix-2 decimation-in-time FFT over the bit-reversed arrays. Each pass
    /// merges blocks of size/2 into blocks of size with butterflies even ± w·odd. The scalar loop
    /// takes w from the shared table at index × step, and the vector loop takes it from the
    /// per-stage table, where the same values sit contiguously from size/2 - 1.
    /// </summary>
    void Transform()
    {
        for (int size = 2; size <= ComplexSize; size <<= 1)
        {
            int step = ComplexSize / size;
            for (int offset = 0; offset < ComplexSize; offset += size)
            {
                int index = 0;
                // Stages whose size/2 is smaller than the vector width skip this loop and run
                // entirely in the scalar loop.
                if (useSimd)
                    for (; index <= size / 2 - Vector<float>.Count; index += Vector<float>.Count)
                    {
                        int evenIndex = offset + index, oddIndex = evenIndex + size / 2;
                        int twiddleIndex = size / 2 - 1 + index;
                        var evenReal = new Vector<float>(real, evenIndex);
                        var evenImaginary = new Vector<float>(imaginary, evenIndex);
                        var oddReal = new Vector<float>(real, oddIndex);
                        var oddImaginary = new Vector<float>(imaginary, oddIndex);
                        var twiddleRealVector = new Vector<float>(stageReal, twiddleIndex);
                        var twiddleImaginaryVector = new Vector<float>(stageImaginary, twiddleIndex);
                        var productReal = oddReal * twiddleRealVector - oddImaginary * twiddleImaginaryVector;
                        var productImaginary = oddReal * twiddleImaginaryVector + oddImaginary * twiddleRealVector;
                        var next = evenReal - productReal;
                        next.CopyTo(real, oddIndex);
                        next = evenImaginary - productImaginary;
                        next.CopyTo(imaginary, oddIndex);
                        next = evenReal + productReal;
                        next.CopyTo(real, evenIndex);
                        next = evenImaginary + productImaginary;
                        next.CopyTo(imaginary, evenIndex);
                    }
                for (; index < size / 2; index++)
                {
                    int evenIndex = offset + index, oddIndex = evenIndex + size / 2, twiddleIndex = index * step;
                    float productReal = real[oddIndex] * twiddleReal[twiddleIndex] - imaginary[oddIndex] * twiddleImaginary[twiddleIndex];
                    float productImaginary = real[oddIndex] * twiddleImaginary[twiddleIndex] + imaginary[oddIndex] * twiddleReal[twiddleIndex];
                    real[oddIndex] = real[evenIndex] - productReal;
                    imaginary[oddIndex] = imaginary[evenIndex] - productImaginary;
                    real[evenIndex] += productReal;
                    imaginary[evenIndex] += productImaginary;
                }
            }
        }
    }
    /// <summary>
    /// Copies the current magnitudes, which are empty until the first transform, but shares the row
    /// ring and the lock. Waterfall reads from the reading therefore see later rows and take the
    /// same lock.
    /// </summary>
    public AudioSpectrumReading Reading() { lock (sync) return new AudioSpectrumReading(sampleRate, FftSize, hasSpectrum ? [.. magnitudes] : [], rows, rowCount, nextRow, revision, sync, waterfallRevision, EnhancedBass); }
}
/// <summary>
/// Snapshot of one analysis: a copy of the spectrum, the revision counters, and a view over the
/// shared row ring located by the nextRow and rowCount captured when it was created.
/// </summary>
internal readonly struct AudioSpectrumReading(int sampleRate, int fftSize, float[] magnitudes, float[][] rows,
    int rowCount, int nextRow, long revision, Lock sync, long waterfallRevision = -1, bool enhancedBass = false)
{
    /// <summary>
    /// Combines another reading's spectrum and Revision with this reading's waterfall, sample rate
    /// and FFT size.
    /// </summary>
    internal AudioSpectrumReading WithSpectrum(AudioSpectrumReading trace) => new(SampleRate, FftSize,
        trace.Magnitudes, rows, WaterfallCount, nextRow, trace.Revision, sync, WaterfallRevision, EnhancedBass);
    public int SampleRate { get; } = sampleRate;
    public int FftSize { get; } = fftSize;
    public float[] Magnitudes { get; } = magnitudes;
    public bool EnhancedBass { get; } = enhancedBass;
    /// <summary>
    /// Maps a frequency to a magnitudes index. With enhanced bass, frequencies below 137 × rate /
    /// (4 × FftSize) use the bass bins, and all others are offset past them. At 48000 Hz and 16384
    /// points, 50 Hz gives round(68.27) = 68 and 1000 Hz gives 137 + round(341.33) = 478.
    /// </summary>
    public int BinForFrequency(double frequency) => EnhancedBass && frequency < AudioSpectrumAnalysis.BassBins * SampleRate /
        (FftSize * 4d) ? Math.Clamp((int)Math.Round(frequency * FftSize * 4d / SampleRate), 0, AudioSpectrumAnalysis.BassBins - 1) :
        (EnhancedBass ? AudioSpectrumAnalysis.BassBins : 0) + Math.Clamp((int)Math.Round(frequency * FftSize / SampleRate), 0, FftSize / 2);
    public int WaterfallCount { get; } = rowCount;
    public long Revision { get; } = revision;
    /// <summary>
    /// A negative value means no separate waterfall counter, so Revision is used instead.
    /// </summary>
    public long WaterfallRevision { get; } = waterfallRevision < 0 ? revision : waterfallRevision;
    internal float WaterfallValue(int offset, int bin)
    {
        if (offset < 0 || offset >= WaterfallCount) throw new ArgumentOutOfRangeException(nameof(offset));
        // Offset 0 is the row just before the captured nextRow, and offset 1 is the one before
        // that. Adding MaximumRows before the modulo keeps the index non-negative.
        lock (sync) return rows[(nextRow + AudioSpectrumAnalysis.MaximumRows - 1 - offset) % AudioSpectrumAnalysis.MaximumRows][bin];
    }
    internal void CopyWaterfallRowTo(int offset, Span<float> destination)
    {
        if (offset < 0 || offset >= WaterfallCount) throw new ArgumentOutOfRangeException(nameof(offset));
        lock (sync) rows[(nextRow + AudioSpectrumAnalysis.MaximumRows - 1 - offset) % AudioSpectrumAnalysis.MaximumRows].AsSpan().CopyTo(destination);
    }
    public float[] WaterfallRowFromNewest(int offset)
    {
        if (offset < 0 || offset >= WaterfallCount) throw new ArgumentOutOfRangeException(nameof(offset));
        lock (sync) return [.. rows[(nextRow + AudioSpectrumAnalysis.MaximumRows - 1 - offset) % AudioSpectrumAnalysis.MaximumRows]];
    }
    public static AudioSpectrumReading Empty { get; } = new(0, AudioSpectrumAnalysis.DefaultFftSize, [], [], 0, 0, 0, new Lock(), -1);
}
/// <summary>
/// Tables for one FFT size, shared by every analysis that uses that size.
/// </summary>
internal sealed class AudioSpectrumPlan
{
    static readonly ConcurrentDictionary<int, Lazy<AudioSpectrumPlan>> Plans = new();
    public readonly float[] window, twiddleReal, twiddleImaginary, stageReal, stageImaginary, reconstructionReal, reconstructionImaginary;
    public readonly int[] bitReversed;
    public readonly float windowSum;
    /// <summary>
    /// Wrapping the plan in Lazy makes concurrent first calls for one size build a single plan,
    /// even if GetOrAdd runs the factory more than once.
    /// </summary>
    public static AudioSpectrumPlan ForSize(int size) => Plans.GetOrAdd(size,
        value => new(() => new AudioSpectrumPlan(value))).Value;
    private AudioSpectrumPlan(int FftSize)
    {
        int complex = FftSize / 2;
        window = new float[FftSize];
        bitReversed = new int[complex];
        twiddleReal = new float[complex / 2];
        twiddleImaginary = new float[complex / 2];
        // Per-stage copy of the twiddles, where stage size uses size/2 entries starting at size/2
        // - 1. Stage sizes 2 to complex together need complex - 1 entries, for example 4095 when
        // complex is 4096.
        stageReal = new float[complex - 1];
        stageImaginary = new float[complex - 1];
        reconstructionReal = new float[complex + 1];
        reconstructionImaginary = new float[complex + 1];

        for (int i = 0; i < FftSize; i++)
        {
            // Hann window over FftSize - 1 intervals, so the first and last samples are zero.
            // Analyze divides power by the square of windowSum.
            window[i] = .5f - .5f * MathF.Cos(2 * MathF.PI * i / (FftSize - 1));
            windowSum += window[i];
        }
        int bits = BitOperations.Log2((uint)complex);
        for (int i = 0; i < complex; i++) bitReversed[i] = Reverse(i, bits);
        for (int i = 0; i < complex / 2; i++)
        {
            float angle = -2 * MathF.PI * i / complex;
            twiddleReal[i] = MathF.Cos(angle);
            twiddleImaginary[i] = MathF.Sin(angle);
        }
        // Holds the factors e^(-2πik/FftSize) for k from 0 to complex, which Analyze uses to
        // rebuild the real spectrum.
        for (int i = 0; i <= complex; i++)
        {
            float angle = -2 * MathF.PI * i / FftSize;
            reconstructionReal[i] = MathF.Cos(angle);
            reconstructionImaginary[i] = MathF.Sin(angle);
        }
        for (int size = 2; size <= complex; size <<= 1)
            for (int index = 0; index < size / 2; index++)
            {
                int destination = size / 2 - 1 + index, twiddle = index * (complex / size);
                stageReal[destination] = twiddleReal[twiddle];
                stageImaginary[destination] = twiddleImaginary[twiddle];
            }
    }
    /// <summary>
    /// Reverses the low bits of value; for example, with 3 bits, 1 (001) becomes 4 (100).
    /// </summary>
    static int Reverse(int value, int bits) { int result = 0; for (int i = 0; i < bits; i++) { result = result << 1 | value & 1; value >>= 1; } return result; }
}

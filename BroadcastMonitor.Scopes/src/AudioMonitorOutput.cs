/*
 * Converts monitored audio into interleaved 32-bit float stereo and plays it on the default output
 * or a selected WASAPI endpoint, and separately computes streaming phase correlation readings for
 * speaker pairs. The process entry points lazily open the output through EnsureOutput, fill a 250
 * ms BufferedWaveProvider through Submit, and the player drains it through ObservedProvider.
 * Device, enable, solo and reset changes only bump a revision and post a pool task that stops the
 * output under the lock, so the next processed packet rebuilds it. A device error disables
 * monitoring and latches a failure flag that TakeFailure reports once. AudioPhaseAnalysis sums
 * each frame through Add, and Complete turns each window into readings with a hysteresis warning
 * over the last 50 windows.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using BroadcastMonitor.Core;
using NAudio;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace BroadcastMonitor.Scopes;

/// <summary>Plays monitored audio independently and isolates output engine failures.</summary>
sealed class AudioMonitorOutput : IDisposable
{
    /// <summary>
    /// Guards output, provider, endpoint, sampleRate, openedDeviceId and processingGeneration; the
    /// process methods and the cleanup worker all take it, and the nested Process calls re-enter
    /// it.
    /// </summary>
    readonly Lock sync = new();
    IWavePlayer? output;
    MMDevice? endpoint;
    string deviceId = "";
    string? openedDeviceId;
    /// <summary>
    /// Set to 1 after a device error, and cleared by TakeFailure, by a device change, or by
    /// enabling.
    /// </summary>
    int failed;
    BufferedWaveProvider? provider;
    int sampleRate;
    int enabled;
    int disposed;
    int cleanupPosted;
    /// <summary>
    /// Incremented by Reset; ProcessProgram callers pass the generation they expect so that packets
    /// produced before a reset are dropped.
    /// </summary>
    long generation;
    /// <summary>
    /// Each cleanup request bumps requestedRevision, and ApplyCleanup stops the output whenever
    /// appliedRevision lags behind it.
    /// </summary>
    long requestedRevision;
    long appliedRevision;
    /// <summary>
    /// The value -1 means no generation check in Submit; ProcessProgram sets it only for the
    /// duration of its call.
    /// </summary>
    long processingGeneration = -1;
    internal long Generation => Volatile.Read(ref generation);
    internal string DeviceId => Volatile.Read(ref deviceId);
    internal const string UnavailableMessage = "The selected audio output is unavailable. Check Audio output in scope settings and try again.";

    internal long RejectedPrograms, MissingBytes, QueueClears, SubmittedBytes, PrimingBytes;
    internal bool TakeFailure() => Interlocked.Exchange(ref failed, 0) != 0;
    /// <summary>
    /// A null id selects the default device (""). Setting the same id again returns early, and a
    /// new id clears the failure and requests a teardown so the next packet opens the new device.
    /// </summary>
    internal void SetDevice(string? id) { id ??= ""; if (Interlocked.Exchange(ref deviceId, id) == id) return; Volatile.Write(ref failed, 0); RequestCleanup(); }
    /// <summary>
    /// Disabling requests cleanup only when no solo channel is set, because a solo channel keeps
    /// the output playing.
    /// </summary>
    public void SetEnabled(bool value) { if (value) Volatile.Write(ref failed, 0); Interlocked.Exchange(ref enabled, value ? 1 : 0); if (!value && Volatile.Read(ref soloChannel) < 0) RequestCleanup(); }
    int soloChannel = -1;
    public void SetSoloChannel(int channel) { if (Interlocked.Exchange(ref soloChannel, channel) != channel) RequestCleanup(); }

    /// <summary>Plays the solo channel when one is set, otherwise the program bus.</summary>
    public bool ProcessProgram(AudioPacket packet, AudioBusBuffer program, bool hasProgram, long expectedGeneration = -1)
    {
        // The return value is false only after a device error; dropped or skipped input still
        // returns true.
        using var guard = sync.EnterScope();
        if (expectedGeneration >= 0 && expectedGeneration != Generation)
        {
            Interlocked.Increment(ref RejectedPrograms);
            return true;
        }
        // Saved and restored because Reset does not take the lock, so Submit re-checks the
        // generation after the copy in case a reset happened since the check above.
        long previous = processingGeneration;
        processingGeneration = expectedGeneration;
        try
        {
            int solo = Volatile.Read(ref soloChannel);
            if (solo >= 0)
                return solo >= packet.Channels || Process(packet, solo, solo);
            return !hasProgram || Process(program);
        }
        finally { processingGeneration = previous; }
    }

    /// <summary>Renders a listening mix of the selected left and right channels.</summary>
    public bool ProcessListening(AudioPacket packet, IReadOnlyCollection<int>? left = null,
        IReadOnlyCollection<int>? right = null)
    {
        using var guard = sync.EnterScope();
        if (Volatile.Read(ref disposed) != 0 ||
            (Volatile.Read(ref enabled) == 0 && Volatile.Read(ref soloChannel) < 0))
            return true;
        // A null mix means there is nothing to play. Otherwise the mix is played as its channels 0
        // and 1.
        var mixed = AudioBusMixer.MixForListening(packet, left, right);
        return mixed is null || Process(mixed, 0, 1);
    }

    public bool Process(AudioPacket packet, int left, int right)
    {
        using var guard = sync.EnterScope();
        if (Volatile.Read(ref disposed) != 0 ||
            (Volatile.Read(ref enabled) == 0 && Volatile.Read(ref soloChannel) < 0)) return true;
        try
        {
            // Applying any pending teardown inline first means a device or solo change takes
            // effect on this packet instead of waiting for the worker.
            ApplyCleanup();
            EnsureOutput(packet.SampleRate);
            // Two float channels per frame, for example 480 frames give 3840 bytes. An
            // OverflowException here is not a device error, so it propagates to the caller.
            int byteCount = checked(packet.FrameCount * 2 * sizeof(float));
            // The rented array can be longer than byteCount, so only its first byteCount bytes are
            // used.
            var bytes = ArrayPool<byte>.Shared.Rent(byteCount);
            try
            {
                CopySelectedChannels(packet, left, right, bytes.AsSpan(0, byteCount));
                Submit(bytes, byteCount);
            }
            finally { ArrayPool<byte>.Shared.Return(bytes); }
            return true;
        }
        catch (Exception exception) when (IsDeviceError(exception))
        {
            // Clearing enabled and solo makes every later call return early until the caller
            // re-enables, and the latched flag lets TakeFailure report the error once.
            Volatile.Write(ref enabled, 0); Volatile.Write(ref soloChannel, -1); Stop(); Volatile.Write(ref failed, 1); return false;
        }
    }

    public bool Process(AudioBusBuffer buffer)
    {
        using var guard = sync.EnterScope();
        if (Volatile.Read(ref disposed) != 0 ||
            (Volatile.Read(ref enabled) == 0 && Volatile.Read(ref soloChannel) < 0)) return true;
        try
        {
            ApplyCleanup();
            EnsureOutput(buffer.SampleRate);
            int byteCount = checked(buffer.FrameCount * 2 * sizeof(float));
            var bytes = ArrayPool<byte>.Shared.Rent(byteCount);
            // CopyStereo treats buffer.Samples as already interleaved stereo and writes every
            // element.
            try { CopyStereo(buffer, bytes.AsSpan(0, byteCount)); Submit(bytes, byteCount); }
            finally { ArrayPool<byte>.Shared.Return(bytes); }
            return true;
        }
        catch (Exception exception) when (IsDeviceError(exception))
        {
            Volatile.Write(ref enabled, 0); Volatile.Write(ref soloChannel, -1); Stop(); Volatile.Write(ref failed, 1); return false;
        }
    }

    public void Reset() { Interlocked.Increment(ref generation); RequestCleanup(); }

    /// <summary>Requests that the output be stopped without waiting for the lock.</summary>
    void RequestCleanup()
    {
        Interlocked.Increment(ref requestedRevision);
        QueueCleanup();
    }

    /// <summary>Starts at most one pool worker at a time.</summary>
    void QueueCleanup()
    {
        // The flag ensures at most one worker is posted; the other requests only bump the revision
        // it will see.
        if (Interlocked.Exchange(ref cleanupPosted, 1) != 0) return;
        _ = Task.Run(() =>
        {
            // Taking the lock makes the teardown wait for any packet being processed.
            try { using var cleanupGuard = sync.EnterScope(); ApplyCleanup(); }
            catch (Exception) { /* The output is rebuilt on the next processed packet. */ }
            finally
            {
                Volatile.Write(ref cleanupPosted, 0);
                // A request made after the worker read the revision leaves the two counters
                // unequal, so another worker is posted.
                if (Volatile.Read(ref appliedRevision) != Volatile.Read(ref requestedRevision)) QueueCleanup();
            }
        });
    }

    void ApplyCleanup()
    {
        // The revision is read before Stop, so a request arriving during Stop stays pending and
        // causes another stop.
        long revision = Volatile.Read(ref requestedRevision);
        if (revision == appliedRevision) return;
        Volatile.Write(ref appliedRevision, revision);
        Stop();
    }

    void EnsureOutput(int requestedSampleRate)
    {
        string requestedDevice = DeviceId;
        // The open output is reused only while both the sample rate and the device still match.
        if (output is not null && sampleRate == requestedSampleRate && openedDeviceId == requestedDevice)
        {
            // A stopped output is reported as a device error so the failure is latched.
            if (output.PlaybackState is PlaybackState.Stopped) throw new InvalidOperationException("The audio output stopped.");
            return;
        }
        Stop();
        sampleRate = requestedSampleRate;
        // Holds 250 ms, for example 96000 bytes at 48 kHz stereo float. ReadFully is false, so
        // reads return only the buffered bytes and ObservedProvider pads the rest.
        provider = new BufferedWaveProvider(WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 2), TimeSpan.FromMilliseconds(250))
        {
            DiscardOnBufferOverflow = true,
            ReadFully = false
        };
        // The default device uses WaveOut with short buffers; a selected endpoint
        // uses shared-mode WASAPI with a 60 ms event latency.
        if (requestedDevice.Length == 0) output = new WaveOut { BufferMilliseconds = 20, NumberOfBuffers = 3 };
        else
        {
            using var enumerator = new MMDeviceEnumerator();
            // A missing or inactive endpoint raises an exception here that the process methods
            // catch as a device error.
            endpoint = enumerator.GetDevice(requestedDevice);
            if (endpoint.State is not DeviceState.Active)
                throw new InvalidOperationException("The selected audio output is unavailable.");
            output = new WasapiPlayerBuilder().WithDevice(endpoint).WithSharedMode().WithEventSync().WithLatency(60).Build();
        }
        openedDeviceId = requestedDevice;
        // The player pulls through ObservedProvider, which adds priming and underrun accounting in
        // front of the buffer.
        output.Init(new ObservedProvider(this, provider));
        output.Play();
    }

    internal sealed class ObservedProvider(AudioMonitorOutput owner, BufferedWaveProvider source) :
        IWaveProvider
    {
        bool primed;
        // 100 ms priming target.
        readonly int primingBytes = source.WaveFormat.ConvertLatencyToByteSize(100);

        public WaveFormat WaveFormat => source.WaveFormat;
        public int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
        public int Read(Span<byte> buffer)
        {
            int requested = buffer.Length;
            if (!primed)
            {
                // Plays silence until the buffer holds at least max(priming, request). With 20000
                // bytes buffered at 48 kHz, a read of 3840 still gets silence, because 20000 is
                // below 38400.
                if (source.BufferedBytes < Math.Max(primingBytes, requested)) { buffer.Clear(); Interlocked.Add(ref owner.PrimingBytes, requested); return requested; }
                primed = true;
            }
            int read = source.Read(buffer);
            // On an underrun the tail is padded with silence and priming starts again, so playback
            // resumes only after 100 ms has built up.
            if (read < requested) { primed = false; buffer[read..].Clear(); Interlocked.Add(ref owner.MissingBytes, requested - read); }
            // Returning the full count instead of 0 keeps the player from treating the stream as
            // ended.
            return requested;
        }
    }

    internal static void CopySelectedChannels(AudioPacket packet, int left, int right, Span<byte> destination)
    {
        // Both channel indexes must exist in the packet.
        if (left < 0 || right < 0 || left >= packet.Channels || right >= packet.Channels) throw new ArgumentOutOfRangeException(nameof(left));
        int byteCount = checked(packet.FrameCount * 2 * sizeof(float));
        if (destination.Length < byteCount) throw new ArgumentException("The destination is too small.", nameof(destination));
        if (packet.IsPcm32)
        {
            var pcm = packet.Pcm32Samples;
            for (int frame = 0; frame < packet.FrameCount; frame++)
            {
                // Dividing by 2^31 maps the 32-bit samples into [-1, 1), with int.MinValue giving
                // exactly -1.
                Write(destination, frame * 2, pcm[frame * packet.Channels + left] / 2147483648d);
                Write(destination, frame * 2 + 1, pcm[frame * packet.Channels + right] / 2147483648d);
            }
        }
        else
        {
            var samples = packet.Samples;
            for (int frame = 0; frame < packet.FrameCount; frame++)
            {
                Write(destination, frame * 2, samples[frame * packet.Channels + left]);
                Write(destination, frame * 2 + 1, samples[frame * packet.Channels + right]);
            }
        }
    }

    static void CopyStereo(AudioBusBuffer buffer, Span<byte> destination)
    {
        var samples = buffer.Samples;
        for (int sample = 0; sample < samples.Length; sample++) Write(destination, sample, samples[sample]);
    }

    void Submit(byte[] bytes, int byteCount)
    {
        // Drops the data if the object was disposed or the generation changed since ProcessProgram
        // checked it.
        if (Volatile.Read(ref disposed) != 0 || (processingGeneration >= 0 && processingGeneration != Generation))
        {
            Interlocked.Increment(ref RejectedPrograms);
            return;
        }
        int offset = 0, count = byteCount;
        // A packet larger than the whole buffer keeps only its newest tail, for example 120000
        // bytes into a 96000-byte buffer start at offset 24000, rounded down to whole stereo
        // frames.
        if (count > provider!.BufferLength)
        {
            offset = count - provider.BufferLength;
            offset -= offset % (2 * sizeof(float));
            count -= offset;
        }
        // When the data does not fit, the whole backlog is cleared so the new samples go in intact
        // and the delay stays bounded.
        if (count > provider.BufferLength - provider.BufferedBytes)
        {
            Interlocked.Increment(ref QueueClears); provider.ClearBuffer();
        }
        provider.AddSamples(bytes, offset, count);
        Interlocked.Add(ref SubmittedBytes, count);
    }

    /// <summary>
    /// Only these exception types count as device errors; any other type propagates to the caller.
    /// </summary>
    internal static bool IsDeviceError(Exception error) =>
        error is MmException or COMException or InvalidOperationException or ArgumentException or NotSupportedException;

    void Stop()
    {
        // The fields are cleared before the player is stopped, so an exception from Stop or
        // Dispose still leaves EnsureOutput to open a fresh output.
        var previous = output;
        output = null;
        provider = null;
        sampleRate = 0;
        try { previous?.Stop(); }
        catch (Exception exception) when (IsDeviceError(exception)) { }
        try { (previous as IDisposable)?.Dispose(); }
        catch (Exception exception) when (IsDeviceError(exception)) { }
        finally { endpoint?.Dispose(); endpoint = null; }
    }

    static void Write(Span<byte> destination, int sample, double value)
    {
        // WaveFormat.CreateIeeeFloatWaveFormat negotiates 32-bit IEEE float.
        float sanitized = double.IsFinite(value) ? (float)Math.Clamp(value, -1, 1) : 0;
        BinaryPrimitives.WriteInt32LittleEndian(destination.Slice(sample * sizeof(float), sizeof(float)),
            BitConverter.SingleToInt32Bits(sanitized));
    }

    /// <summary>
    /// Runs only once. Reset bumps the generation and requests cleanup, so the pool worker stops
    /// the output.
    /// </summary>
    public void Dispose() { if (Interlocked.Exchange(ref disposed, 1) != 0) return; Volatile.Write(ref enabled, 0); Volatile.Write(ref soloChannel, -1); Reset(); }
}

public sealed record AudioPhaseDiagnosticReading(
    int FirstChannel,
    int SecondChannel,
    double Correlation,
    double NegativeFraction,
    double ActiveSeconds,
    bool LikelyOutOfPhase);

/// <summary>Streaming phase/correlation diagnostic for selected speaker pairs.</summary>
sealed class AudioPhaseAnalysis
{
    /// <summary>
    /// Each entry gives two bit positions that become AudioSpeaker flags through 1 &lt;&lt; index.
    /// </summary>
    static readonly (int A, int B)[] SpeakerPairs =
    [
        (0, 1),
        (4, 5),
        (6, 7),
        (9, 10),
        (12, 14),
        (15, 17),
    ];

    readonly Pair[] pairs;

    /// <summary>
    /// Without a channel mask, adjacent channels are paired (0,1), (2,3) and so on, and an odd last
    /// channel is left out. With a mask, the table pairs are used plus front center against front
    /// left and front right.
    /// </summary>
    internal AudioPhaseAnalysis(AudioPacket packet)
    {
        var selected = new List<Pair>();
        if (packet.ChannelMask == 0)
        {
            for (int channel = 0; channel + 1 < packet.Channels; channel += 2)
                Add(channel, channel + 1, ref selected);
        }
        else
        {
            foreach (var (first, second) in SpeakerPairs)
                Add(packet.FindChannel((AudioSpeaker)(1 << first)),
                    packet.FindChannel((AudioSpeaker)(1 << second)), ref selected);
            int center = packet.FindChannel(AudioSpeaker.FrontCenter);
            Add(center, packet.FindChannel(AudioSpeaker.FrontLeft), ref selected);
            Add(center, packet.FindChannel(AudioSpeaker.FrontRight), ref selected);
        }
        pairs = [.. selected];
    }

    internal AudioPhaseDiagnosticReading[] Readings { get; private set; } = [];

    static void Add(int first, int second, ref List<Pair> selected)
    {
        // A missing channel (negative index) or a self-pair is skipped. Pairs are stored in
        // low-high order, so (1,0) and (0,1) are kept only once.
        if (first < 0 || second < 0 || first == second) return;
        if (first > second) (first, second) = (second, first);
        if (!selected.Any(pair => pair.First == first && pair.Second == second)) selected.Add(new(first, second));
    }

    /// <summary>
    /// Takes one frame indexed by channel and adds to every pair's sums.
    /// </summary>
    internal void Add(ReadOnlySpan<double> samples)
    {
        foreach (var pair in pairs)
        {
            double a = samples[pair.First], b = samples[pair.Second];
            // A non-finite sample spoils only this pair's current window.
            if (!double.IsFinite(a) || !double.IsFinite(b)) { pair.Invalid = true; continue; }
            pair.SumA += a; pair.SumB += b;
            pair.PowerA += a * a; pair.PowerB += b * b;
            pair.Cross += a * b;
        }
    }

    internal void Complete(int frames, int sampleRate)
    {
        var readings = new AudioPhaseDiagnosticReading[pairs.Length];
        for (int index = 0; index < pairs.Length; index++)
        {
            var pair = pairs[index];
            // This is n times the variance, from Σx² − (Σx)²/n, clamped at zero against rounding
            // error.
            double varianceA = Math.Max(0, pair.PowerA - pair.SumA * pair.SumA / frames);
            double varianceB = Math.Max(0, pair.PowerB - pair.SumB * pair.SumB / frames);
            // Requires a mean-square deviation of at least 1e-6, an RMS of about 0.001, on both
            // channels.
            bool audible = !pair.Invalid && varianceA / frames >= 1e-6 && varianceB / frames >= 1e-6;
            double correlation = audible
                ? Math.Clamp((pair.Cross - pair.SumA * pair.SumB / frames) / Math.Sqrt(varianceA * varianceB), -1, 1)
                : double.NaN;
            bool negative = audible && correlation < -0.3;
            // Window history codes: −1 for inaudible, 1 for correlation below −0.3, 0 otherwise,
            // keeping the last 50 windows.
            pair.History.Enqueue(!audible ? -1 : negative ? 1 : 0);
            if (pair.History.Count > 50) pair.History.Dequeue();
            int valid = pair.History.Count(value => value >= 0);
            int negatives = pair.History.Count(value => value == 1);
            double negativeFraction = valid > 0 ? (double)negatives / valid : 0;
            // Inaudible windows also count as non-negative here.
            pair.NonNegativeWindows = negative ? 0 : pair.NonNegativeWindows + 1;
            // Hysteresis: the warning turns on only with a full history, at least 40 audible
            // windows, at least 80% negative and the current window negative. It turns off after
            // 10 non-negative windows in a row, or when audible windows drop below 40 or the
            // negative share drops below 65%.
            if (pair.History.Count == 50 && valid >= 40 && negativeFraction >= .8 && negative) pair.Warning = true;
            if (pair.NonNegativeWindows >= 10 || valid < 40 || negativeFraction < .65) pair.Warning = false;
            readings[index] = new(pair.First, pair.Second, correlation, negativeFraction,
                valid * (double)frames / sampleRate, pair.Warning);
            // Only the per-window sums reset; the history and the warning carry over to the next
            // window.
            pair.SumA = pair.SumB = pair.PowerA = pair.PowerB = pair.Cross = 0;
            pair.Invalid = false;
        }
        Readings = readings;
    }

    sealed class Pair(int first, int second)
    {
        public readonly int First = first;
        public readonly int Second = second;
        public double SumA, SumB, PowerA, PowerB, Cross;
        public bool Invalid, Warning;
        public int NonNegativeWindows;
        public readonly Queue<int> History = new();
    }
}

/*
 * Holds three pieces of audio-monitoring machinery. AnnouncementTimers tracks named conditions and
 * times them on a clock that only runs while unpaused; the caller feeds it with Advance and
 * Observe, asks Next for one due announcement, then reports the outcome with Spoken or RetryAfter.
 * AudioPacket validates a block of interleaved frames stored either as doubles or as 32-bit PCM,
 * and converts PCM to doubles lazily, once. AudioFrameHub keeps a bounded, lock-protected queue of
 * numbered packets that readers poll with the last sequence number they saw.
 */
using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace BroadcastMonitor.Core;

public sealed record AnnouncementRule(
    bool Enabled = true,
    double HoldSeconds = 3,
    double CooldownSeconds = 30);

public sealed record DueAnnouncement(string Id, string Text);

public sealed class AnnouncementTimers
{
    private sealed class State
    {
        public string? Text;
        public double Since;
        public double CooldownUntil;
        /// <summary>
        /// Starts at negative infinity so a condition that has never been spoken sorts ahead of all
        /// others in Next.
        /// </summary>
        public double LastSpoken = double.NegativeInfinity;
    }

    private readonly Dictionary<string, State> states = [];
    private double? previous;
    private bool previousPaused = true;
    public double ActiveSeconds { get; private set; }

    public void Advance(double monotonicSeconds, bool paused)
    {
        if (!double.IsFinite(monotonicSeconds)) return;
        // Time accumulates only when both this call and the previous one were unpaused, so the
        // first call after Reset just sets the baseline. A backwards clock adds nothing. For
        // example, 10.0 then 10.5 with both unpaused adds 0.5; if either call is paused, nothing
        // is added.
        if (previous is { } old && !paused && !previousPaused) ActiveSeconds += Math.Max(0, monotonicSeconds - old);
        previous = monotonicSeconds;
        previousPaused = paused;
    }

    public void Observe(IReadOnlyDictionary<string, string> conditions)
    {
        // Clearing Text instead of removing the entry keeps LastSpoken and CooldownUntil. A
        // condition that goes away and returns within its cooldown therefore still waits.
        foreach (var (id, state) in states)
            if (!conditions.ContainsKey(id)) state.Text = null;
        foreach (var (id, text) in conditions)
        {
            if (!states.TryGetValue(id, out var state)) states[id] = state = new();
            // Unchanged text keeps the original Since, so the hold time keeps running; new text
            // restarts it.
            if (state.Text == text) continue;
            state.Text = text;
            state.Since = ActiveSeconds;
        }
    }

    public DueAnnouncement? Next(IReadOnlyDictionary<string, AnnouncementRule> rules)
    {
        // A condition is due when it is active, has an enabled rule, has held for HoldSeconds and
        // is past its cooldown. Among due conditions, the one spoken longest ago wins, with ties
        // going to the earliest Since. For example, with HoldSeconds 3 and Since 10, it is not due
        // at 12.5 but is due at 13. The nullable cast makes FirstOrDefault return null instead of
        // an empty pair.
        var due = states.Where(pair => pair.Value.Text is not null)
            .Where(pair => rules.TryGetValue(pair.Key, out var rule) && rule.Enabled
                && ActiveSeconds - pair.Value.Since >= rule.HoldSeconds
                && ActiveSeconds >= pair.Value.CooldownUntil)
            .OrderBy(pair => pair.Value.LastSpoken)
            .ThenBy(pair => pair.Value.Since)
            .Select(pair => (KeyValuePair<string, State>?)pair)
            .FirstOrDefault();
        return due is null ? null : new DueAnnouncement(due.Value.Key, due.Value.Value.Text!);
    }

    /// <summary>
    /// Is false once the text has changed or cleared since the announcement was taken, so a stale
    /// announcement cannot start a cooldown.
    /// </summary>
    public bool IsCurrent(DueAnnouncement announcement) =>
        states.TryGetValue(announcement.Id, out var state) && state.Text == announcement.Text;

    public void Spoken(DueAnnouncement announcement, AnnouncementRule rule)
    {
        if (!IsCurrent(announcement)) return;
        var state = states[announcement.Id];
        state.LastSpoken = ActiveSeconds;
        state.CooldownUntil = ActiveSeconds + rule.CooldownSeconds;
    }

    /// <summary>
    /// Unlike Spoken, this applies even when the text has since changed. Setting LastSpoken pushes
    /// this condition behind the others in Next's ordering.
    /// </summary>
    public void RetryAfter(DueAnnouncement announcement, double seconds)
    {
        if (states.TryGetValue(announcement.Id, out var state))
        {
            state.LastSpoken = ActiveSeconds;
            state.CooldownUntil = ActiveSeconds + seconds;
        }
    }

    public void Reset()
    {
        states.Clear();
        previous = null;
        previousPaused = true;
        ActiveSeconds = 0;
    }
}

public sealed class AudioPacket
{
    /// <summary>
    /// Each construction path sets exactly one of these two arrays, and sampleCount may be shorter
    /// than the array.
    /// </summary>
    private readonly double[]? samples;
    private readonly int[]? pcm32Samples;
    private readonly int sampleCount;
    private double[]? convertedSamples;

    public long? PlaybackRestartVersion { get; internal set; }
    public long? PlaybackSeekVersion { get; internal set; }

    /// <summary>
    /// Copies the span, so the caller may reuse its buffer afterwards.
    /// </summary>
    public AudioPacket(
        ReadOnlySpan<double> samples,
        int channels,
        int sampleRate,
        uint channelMask = 0,
        TimeSpan? synchronizationTimestamp = null) : this(samples.ToArray(), null, samples.Length, channels, sampleRate, channelMask) =>
        SynchronizationTimestamp = synchronizationTimestamp;
    public double PositiveClipLevel { get; init; } = 1;

    private AudioPacket(double[]? samples, int[]? pcm32Samples, int sampleCount, int channels, int sampleRate, uint channelMask)
    {
        if (channels is < 1 or > 64) throw new ArgumentOutOfRangeException(nameof(channels));
        if (sampleRate is < 8_000 or > 384_000) throw new ArgumentOutOfRangeException(nameof(sampleRate));
        var available = samples?.Length ?? pcm32Samples?.Length ?? 0;
        // Example: 2 channels at 48000 Hz allow at most 96000 samples, and 3 samples with 2
        // channels are rejected as an incomplete frame.
        if (sampleCount == 0 || sampleCount > available || sampleCount % channels != 0 || sampleCount / channels > sampleRate)
            throw new ArgumentException("Audio packets must contain complete frames and at most one second of audio.", nameof(samples));
        this.samples = samples;
        this.pcm32Samples = pcm32Samples;
        this.sampleCount = sampleCount;
        Channels = channels;
        SampleRate = sampleRate;
        ChannelMask = NormalizeChannelMask(channelMask, channels);
    }

    /// <summary>
    /// Takes the array without copying it, so the caller must not write to it afterwards.
    /// </summary>
    internal static AudioPacket FromOwnedSamples(
        double[] samples,
        int channels,
        int sampleRate,
        uint channelMask = 0,
        TimeSpan? synchronizationTimestamp = null,
        double positiveClipLevel = 1) =>
        new(samples, null, samples.Length, channels, sampleRate, channelMask)
        {
            SynchronizationTimestamp = synchronizationTimestamp,
            PositiveClipLevel = positiveClipLevel
        };

    internal static AudioPacket FromPcm32(ReadOnlySpan<int> pcm, int channels, int sampleRate, uint channelMask = 0) =>
        new(null, pcm.ToArray(), pcm.Length, channels, sampleRate, channelMask);
    public uint ChannelMask { get; }
    /// <summary>
    /// A mask is kept only if it uses just the low 18 bits and has one bit per channel; otherwise
    /// it becomes 0. For example, 0x3 with 2 channels is kept, but 0x3 with 6 channels gives 0.
    /// </summary>
    public static uint NormalizeChannelMask(uint mask, int channels) =>
        (mask & ~((1u << 18) - 1)) != 0 || BitOperations.PopCount(mask) != channels ? 0 : mask;
    /// <summary>
    /// The speaker must be a single bit present in the mask, and its channel index is the count of
    /// mask bits below it. For example, mask 0x3F with speaker bit 0x8 gives PopCount(0x7) = 3.
    /// With mask 0 the result is -1.
    /// </summary>
    public int FindChannel(AudioSpeaker speaker)
    {
        var bit = (uint)speaker;
        if (!BitOperations.IsPow2(bit) || (ChannelMask & bit) == 0) return -1;
        return BitOperations.PopCount(ChannelMask & (bit - 1));
    }
    public TimeSpan? SynchronizationTimestamp { get; internal set; }
    public int Channels { get; }
    public int SampleRate { get; }
    internal int SampleCount => sampleCount;
    internal bool IsPcm32 => pcm32Samples is not null;
    internal ReadOnlySpan<int> Pcm32Samples => pcm32Samples.AsSpan(0, sampleCount);
    public int FrameCount => sampleCount / Channels;
    public ReadOnlySpan<double> Samples
    {
        get
        {
            if (samples is not null) return samples.AsSpan(0, sampleCount);
            var converted = Volatile.Read(ref convertedSamples);
            // Concurrent readers may both convert, but CompareExchange publishes only the first
            // array, and every caller returns that one.
            if (converted is null)
            {
                converted = ConvertPcm32();
                converted = Interlocked.CompareExchange(ref convertedSamples, converted, null) ?? converted;
            }
            return converted;
        }
    }

    /// <summary>
    /// Keeps the first count channels of each frame. The new mask is the lowest count bits set in
    /// ChannelMask, or 0 if the mask is 0. For example, with 6 channels and count 2, samples 0 and
    /// 1 of every 6-sample frame are copied.
    /// </summary>
    public AudioPacket SelectChannels(int count)
    {
        if (count is < 0 or > 64) throw new ArgumentOutOfRangeException(nameof(count));
        if (count == 0 || count >= Channels) return this;
        uint selected = 0;
        var remaining = count;
        // The bit != 0 test ends the loop once the bit shifts past bit 31.
        for (var bit = 1u; bit != 0 && remaining > 0; bit <<= 1)
        {
            if ((ChannelMask & bit) == 0) continue;
            selected |= bit;
            remaining--;
        }
        var selectedCount = FrameCount * count;
        var selectedSamples = samples is null ? null : new double[selectedCount];
        var selectedPcm = pcm32Samples is null ? null : new int[selectedCount];
        for (var frame = 0; frame < FrameCount; frame++)
        {
            if (selectedSamples is not null)
                samples.AsSpan(frame * Channels, count).CopyTo(selectedSamples.AsSpan(frame * count));
            else
                pcm32Samples.AsSpan(frame * Channels, count).CopyTo(selectedPcm!.AsSpan(frame * count));
        }
        return new AudioPacket(selectedSamples, selectedPcm, selectedCount, count, SampleRate, selected)
        {
            PositiveClipLevel = PositiveClipLevel,
            SynchronizationTimestamp = SynchronizationTimestamp,
            PlaybackRestartVersion = PlaybackRestartVersion,
            PlaybackSeekVersion = PlaybackSeekVersion
        };
    }

    /// <summary>
    /// Scales by 2^-31, so int.MinValue maps to -1.0 and int.MaxValue to just under 1.0. With AVX,
    /// four ints become four doubles per step. For example, with 10 samples the vector loop handles
    /// indices 0 to 7 and the scalar loop handles 8 and 9.
    /// </summary>
    private double[] ConvertPcm32()
    {
        const double scale = 1.0 / 2147483648d;
        var output = GC.AllocateUninitializedArray<double>(sampleCount);
        var index = 0;
        if (Avx.IsSupported)
        {
            var factor = Vector256.Create(scale);
            ref var input = ref MemoryMarshal.GetArrayDataReference(pcm32Samples!);
            ref var destination = ref MemoryMarshal.GetArrayDataReference(output);
            for (; index <= sampleCount - Vector128<int>.Count; index += Vector128<int>.Count)
                Vector256.StoreUnsafe(Avx.ConvertToVector256Double(Vector128.LoadUnsafe(ref input, (uint)index)) * factor,
                    ref destination, (uint)index);
        }
        for (; index < sampleCount; index++) output[index] = pcm32Samples![index] * scale;
        return output;
    }
}

/// <summary>
/// ReceivedAt is a Stopwatch timestamp in ticks, not a TimeSpan.
/// </summary>
public sealed record AudioRead(long Sequence, AudioPacket Packet, long ReceivedAt);

public sealed class AudioFrameHub : IDisposable
{
    private readonly Lock sync = new();
    private readonly Queue<AudioRead> packets = [];
    private long sequence;
    private int sampleCount;
    private bool disposed;

    public void Publish(AudioPacket packet)
    {
        using var _ = sync.EnterScope();
        if (disposed) return;
        // Sequence numbers start at 1, so a reader whose cursor is 0 receives everything still
        // queued.
        packets.Enqueue(new(++sequence, packet, Stopwatch.GetTimestamp()));
        sampleCount += packet.SampleCount;
        while (packets.Count > 64 || sampleCount > 768_000) sampleCount -= packets.Dequeue().Packet.SampleCount;
    }

    public AudioRead[] ReadAfter(long cursor)
    {
        using var _ = sync.EnterScope();
        // Returns a snapshot array, so callers iterate it without holding the lock.
        return packets.Where(packet => packet.Sequence > cursor).ToArray();
    }

    public void Dispose()
    {
        using var _ = sync.EnterScope();
        // After this, Publish does nothing and ReadAfter returns an empty array.
        disposed = true;
        packets.Clear();
        sampleCount = 0;
    }
}

internal sealed record AvSyncReading(
    double OffsetMs, double MedianMs, double SpreadMs, int Pairs,
    bool SourceClock, double FrameMs, double PacketMs, double LastArrival);

/*
 * Moves fixed-size media packets between a writer process and a reader process through a named
 * shared-memory mapping. The mapping holds a 256-byte header followed by a ring of slots, and each
 * slot is guarded by its own named mutex. The writer side comes from Create, which generates fresh
 * object names and stamps the header. The reader side comes from Open, which checks the supplied
 * names and sizes and then compares the header with its own descriptor before use. Write fills the
 * oldest free slot and signals the Available event; Read scans completed slots newer than its
 * cursor and returns them in sequence order, flagging gaps.
 */
using System.IO.MemoryMappedFiles;
using System.Text;

namespace Zenvarex.Transport;

internal sealed class TrackBuffer : IDisposable
{
    private readonly MemoryMappedFile mapping;
    private readonly MemoryMappedViewAccessor view;
    /// <summary>
    /// One named mutex per slot. Write, Scan and Read each try them with a zero timeout, so a slot
    /// held by the other side is skipped rather than waited on.
    /// </summary>
    private readonly Mutex[] mutexes;
    private readonly EventWaitHandle available;
    private readonly long slotBytes;
    private readonly bool writer;
    /// <summary>
    /// Writer-side record of the sequence last stored in each slot. All entries start at zero, so
    /// never-used slots are picked first by Write.
    /// </summary>
    private readonly ulong[] slotSequences;
    /// <summary>
    /// Serializes Write, Read and Dispose within this process; exclusion across processes comes
    /// only from the slot mutexes.
    /// </summary>
    private readonly Lock gate = new();
    private bool disposed;
    /// <summary>
    /// Highest sequence already returned by Read; only slots with a greater sequence are delivered.
    /// </summary>
    private ulong cursor;
    /// <summary>
    /// Sample index the next audio packet is expected to start at, meaningful only once haveSample
    /// is set.
    /// </summary>
    private ulong nextSample;
    private bool haveSample;
    internal TrackResources Resources { get; }
    internal WaitHandle Available => available;

    internal static long SizeOf(TrackDescriptor descriptor)
    {
        // A 256-byte header followed by the slots; checked makes an oversized descriptor throw
        // OverflowException instead of wrapping.
        return checked(256L + SlotSize(descriptor) * SlotCount(descriptor));
    }

    private static int SlotCount(TrackDescriptor descriptor)
    {
        // Video keeps three slots and Read only takes the newest of them; audio keeps 64, and Read
        // returns every newer one in order.
        return descriptor.Kind == TrackKind.Video ? 3 : 64;
    }

    private static long SlotSize(TrackDescriptor descriptor)
    {
        // A 128-byte slot header plus the payload, rounded up to a multiple of 64. A 1000-byte
        // payload gives 1128, which rounds up to 1152.
        return checked(128 + descriptor.PayloadBytes + 63) & ~63L;
    }

    internal static TrackBuffer Create(Guid instance, Guid subscription, TrackDescriptor descriptor)
    {
        // A fresh generation per buffer makes every object name unique. The same ID is stamped in
        // the header so a reader can confirm it opened the mapping it was given.
        Guid generation = Guid.NewGuid();
        string baseName = $"{WindowsObjects.Prefix}.{instance:N}.{subscription:N}.{descriptor.TrackId:N}.{generation:N}";
        TrackResources resources = new(generation, descriptor.Snapshot(), baseName + ".Mapping",
            SizeOf(descriptor), Enumerable.Range(0, SlotCount(descriptor)).Select(index => baseName + ".Slot" + index).ToArray(), baseName + ".Available");
        return new TrackBuffer(resources, true);
    }

    internal static TrackBuffer Open(TrackResources resources, long maximumBytes)
    {
        resources.Descriptor.Validate();
        // Before any named object is opened, this rejects resources whose size differs from what
        // the descriptor implies or exceeds the caller's limit, and resources whose mutex count or
        // names do not fit.
        if (resources.GenerationId == Guid.Empty || resources.MappingBytes != SizeOf(resources.Descriptor) || resources.MappingBytes > maximumBytes ||
            resources.MutexNames is null || resources.MutexNames.Length != SlotCount(resources.Descriptor) || !ValidName(resources.MappingName) || !ValidName(resources.EventName) || resources.MutexNames.Any(name => !ValidName(name)))
            throw new TransportException("malformedRequest", "Invalid shared-memory resources.");
        return new TrackBuffer(resources, false);
    }

    private static bool ValidName(string? name)
    {
        // Names must carry the transport prefix and stay under 512 characters, so a reader only
        // opens objects in the transport's namespace.
        return name is not null && name.Length < 512 && name.StartsWith(WindowsObjects.Prefix + ".", StringComparison.Ordinal);
    }

    private TrackBuffer(TrackResources resources, bool writer)
    {
        Resources = resources;
        this.writer = writer;
        slotBytes = SlotSize(resources.Descriptor);
        // Allocated before the try block so Dispose can walk the array even when opening fails
        // part way; unfilled entries stay null.
        mutexes = new Mutex[resources.MutexNames.Length];
        slotSequences = new ulong[mutexes.Length];
        try
        {
            mapping = writer ? WindowsObjects.Mapping(resources.MappingName, resources.MappingBytes, true) : WindowsObjects.Mapping(resources.MappingName, resources.MappingBytes, false);
            view = mapping.CreateViewAccessor(0, resources.MappingBytes);
            for (int index = 0; index < mutexes.Length; index++)
                mutexes[index] = writer ? WindowsObjects.Mutex(resources.MutexNames[index], out _) : Mutex.OpenExisting(resources.MutexNames[index]);

            available = writer ? WindowsObjects.Event(resources.EventName) : WindowsObjects.Event(resources.EventName, false);
            if (writer) WriteHeader();
            else { ValidateHeader(); InitializeCursor(); }
        }
        catch
        {
            // Releases whatever was opened before the failure; Dispose tolerates null fields.
            Dispose();
            throw;
        }
    }

    private void WriteHeader()
    {
        TrackDescriptor descriptor = Resources.Descriptor;
        // Header layout: an 8-byte ASCII tag chosen by track kind, version 1, a zero field, header
        // size 256, slot count, slot size, payload capacity and clock frequency. The generation
        // GUID follows at 48 in big-endian byte order.
        view.WriteArray(0, Encoding.ASCII.GetBytes(descriptor.Kind == TrackKind.Video ? "DJPTVID1" : "DJPTAUD1"), 0, 8);
        view.Write(8, 1u); view.Write(12, 0u); view.Write(16, 256u);
        view.Write(20, (uint)mutexes.Length); view.Write(24, slotBytes); view.Write(32, descriptor.PayloadBytes); view.Write(40, TransportClock.Frequency);
        view.WriteArray(48, Resources.GenerationId.ToByteArray(true), 0, 16);
        // Bytes 64 to 87 hold kind-specific format fields that ValidateHeader compares against the
        // reader's descriptor.
        if (descriptor.Kind == TrackKind.Video)
        {
            view.Write(64, descriptor.Video!.PixelFormat); view.Write(68, descriptor.Video.Width); view.Write(72, descriptor.Video.Height);
            view.Write(76, 1u); view.Write(80, (long)descriptor.Video.Stride);
        }
        else
        {
            AudioFormat audio = descriptor.Audio!;
            view.Write(64, audio.SampleFormat); view.Write(68, audio.SampleRate); view.Write(72, audio.Channels);
            view.Write(76, audio.ChannelMask); view.Write(80, audio.MaxFramesPerPacket);
        }
    }

    private void ValidateHeader()
    {
        TrackDescriptor descriptor = Resources.Descriptor;
        byte[] magic = new byte[8];
        byte[] guid = new byte[16];
        view.ReadArray(0, magic, 0, 8);
        view.ReadArray(48, guid, 0, 16);
        string expectedMagic = descriptor.Kind == TrackKind.Video ? "DJPTVID1" : "DJPTAUD1";
        // Any mismatch with the reader's own descriptor makes the mapping unusable, including a
        // different clock frequency or generation.
        if (Encoding.ASCII.GetString(magic) != expectedMagic ||
            view.ReadUInt32(8) != 1u || view.ReadUInt32(12) != 0 || view.ReadUInt32(16) != 256 ||
            view.ReadUInt32(20) != mutexes.Length || view.ReadInt64(24) != slotBytes || view.ReadInt64(32) != descriptor.PayloadBytes ||
            view.ReadInt64(40) != TransportClock.Frequency || new Guid(guid, true) != Resources.GenerationId)
            throw new TransportException("malformedRequest", "Mapping header does not match descriptor.");

        bool layoutValid = descriptor.Kind == TrackKind.Video
            ? view.ReadUInt32(64) == descriptor.Video!.PixelFormat && view.ReadInt32(68) == descriptor.Video.Width &&
                view.ReadInt32(72) == descriptor.Video.Height && view.ReadUInt32(76) == 1u &&
                view.ReadInt64(80) == descriptor.Video.Stride
            : view.ReadUInt32(64) == 1u && view.ReadInt32(68) == descriptor.Audio!.SampleRate &&
                view.ReadInt32(72) == descriptor.Audio.Channels && view.ReadUInt32(76) == descriptor.Audio.ChannelMask &&
                view.ReadInt32(80) == descriptor.Audio.MaxFramesPerPacket;
        if (!layoutValid) throw new TransportException("malformedRequest", "Mapping media layout does not match descriptor.");
    }

    private void InitializeCursor()
    {
        // Video needs no start position because Read only ever takes the newest frame.
        if (Resources.Descriptor.Kind != TrackKind.Audio) return;
        ulong greatestFinished = Scan().Select(pair => pair.Sequence).DefaultIfEmpty().Max();
        // Starts just below the newest completed audio packet, so the first Read returns that
        // packet and anything written after it. If the newest is 10, the cursor becomes 9. With no
        // completed slot the cursor stays 0.
        cursor = greatestFinished == 0 ? 0 : greatestFinished - 1;
    }

    internal bool Write(ReadOnlySpan<byte> payload, ulong sequence, long timestamp, long duration, bool discontinuity, ulong sampleIndex = 0, int frameCount = 0)
    {
        using Lock.Scope scope = gate.EnterScope();
        if (disposed || !writer) return false;
        ulong attempted = 0;
        for (int count = 0; count < mutexes.Length; count++)
        {
            int slot = -1;
            for (int candidate = 0; candidate < mutexes.Length; candidate++)
                if ((attempted & (1UL << candidate)) == 0 && (slot < 0 || slotSequences[candidate] < slotSequences[slot])) slot = candidate;
            attempted |= 1UL << slot;
            // With a zero timeout, a slot the reader holds is passed over for the next-oldest
            // instead of blocking. False is returned only after every slot was tried and found
            // busy.
            if (!WindowsObjects.Enter(mutexes[slot], 0, out _)) continue;
            try
            {
                long header = 256 + slot * slotBytes;
                // State 1 marks the slot as being written. Readers accept only state 2, which is
                // stored after the header and payload are complete.
                view.Write(header, 1u);
                view.Write(header + 4, discontinuity ? 1u : 0u);
                // Slot header: flags at 4 (bit 0 is discontinuity), sequence at 8, timestamp 16,
                // duration 24, byte count 32, sample index 40, frame count 48; the payload starts
                // at 128.
                view.Write(header + 8, sequence); view.Write(header + 16, timestamp); view.Write(header + 24, duration); view.Write(header + 32, (long)payload.Length);
                view.Write(header + 40, sampleIndex); view.Write(header + 48, frameCount);
                unsafe
                {
                    byte* baseAddress = null;
                    view.SafeMemoryMappedViewHandle.AcquirePointer(ref baseAddress);
                    try
                    {
                        // The destination spans the full payload capacity, so a longer payload
                        // makes CopyTo throw. The unused tail is zeroed so bytes from an earlier
                        // packet do not remain.
                        Span<byte> destination = new(baseAddress + view.PointerOffset + header + 128, checked((int)Resources.Descriptor.PayloadBytes));
                        payload.CopyTo(destination); destination[payload.Length..].Clear();
                    }
                    finally { view.SafeMemoryMappedViewHandle.ReleasePointer(); }
                }

                view.Write(header, 2u);
                slotSequences[slot] = sequence;
            }
            finally { mutexes[slot].ReleaseMutex(); }
            // Signalled after the mutex is released, so a woken reader can take the slot at once.
            available.Set();
            return true;
        }
        return false;
    }

    private List<(int Slot, ulong Sequence)> Scan()
    {
        List<(int, ulong)> found = [];
        for (int slot = 0; slot < mutexes.Length; slot++)
        {
            // Busy slots are skipped. An abandoned mutex means the previous owner exited while
            // holding it, so the slot is reset to empty and ignored; the continue still runs the
            // finally that releases the mutex.
            if (!WindowsObjects.Enter(mutexes[slot], 0, out bool abandoned)) continue;
            try
            {
                long offset = 256 + slot * slotBytes;
                if (abandoned) { view.Write(offset, 0u); continue; }
                // Sequence 0 counts as empty, so only packets numbered from 1 are ever found.
                if (view.ReadUInt32(offset) == 2u && view.ReadUInt64(offset + 8) != 0) found.Add((slot, view.ReadUInt64(offset + 8)));
            }
            finally { mutexes[slot].ReleaseMutex(); }
        }

        return found;
    }

    internal IReadOnlyList<ReceivedPacket> Read()
    {
        using Lock.Scope scope = gate.EnterScope();
        if (disposed || writer) return [];
        bool video = Resources.Descriptor.Kind == TrackKind.Video;
        // Sorting ascending lets the cursor advance packet by packet; for video, all but the
        // newest are dropped.
        IEnumerable<(int Slot, ulong Sequence)> found = Scan().Where(pair => pair.Sequence > cursor).OrderBy(pair => pair.Sequence);
        if (video) found = found.TakeLast(1);
        List<ReceivedPacket> packets = [];
        foreach (var (slot, expectedSequence) in found)
        {
            // The slot is locked again and re-read because the writer may have reused it since
            // Scan; a changed sequence or state skips it.
            if (!WindowsObjects.Enter(mutexes[slot], 0, out bool abandoned)) continue;
            try
            {
                long offset = 256 + slot * slotBytes;
                if (abandoned) { view.Write(offset, 0u); continue; }
                ulong sequence = view.ReadUInt64(offset + 8);
                if (view.ReadUInt32(offset) != 2u || sequence != expectedSequence || sequence <= cursor) continue;
                long byteCount = view.ReadInt64(offset + 32), timestamp = view.ReadInt64(offset + 16), duration = view.ReadInt64(offset + 24);
                ulong sampleIndex = view.ReadUInt64(offset + 40);
                int parsedFrames = view.ReadInt32(offset + 48);
                uint flags = view.ReadUInt32(offset + 4);
                // Audio needs a byte count of frames × channels × 4-byte floats, a sample index
                // that leaves room for its frames, and a duration matching the frame count. With a
                // frequency of 10,000,000 and 48,000 Hz, 480 frames need duration 100,000. Video
                // packets must fill the whole payload and carry no frames or sample index.
                if (byteCount <= 0 || byteCount > Resources.Descriptor.PayloadBytes || timestamp < 0 || duration < 0 || (flags & ~1u) != 0 ||
                    (video ? byteCount != Resources.Descriptor.PayloadBytes || parsedFrames != 0 || sampleIndex != 0
                        : parsedFrames < 1 || parsedFrames > Resources.Descriptor.Audio!.MaxFramesPerPacket || byteCount != (long)parsedFrames * Resources.Descriptor.Audio!.Channels * sizeof(float) || sampleIndex > ulong.MaxValue - (uint)parsedFrames ||
                            duration != (long)Math.Round((double)parsedFrames * TransportClock.Frequency / Resources.Descriptor.Audio!.SampleRate)))
                    throw new TransportException("malformedRequest", "Invalid completed packet header.");

                byte[] payload = GC.AllocateUninitializedArray<byte>(checked((int)byteCount), false);
                unsafe
                {
                    byte* baseAddress = null;
                    view.SafeMemoryMappedViewHandle.AcquirePointer(ref baseAddress);
                    try { new ReadOnlySpan<byte>(baseAddress + view.PointerOffset + offset + 128, payload.Length).CopyTo(payload); }
                    finally { view.SafeMemoryMappedViewHandle.ReleasePointer(); }
                }
                // Every PCM sample must be a finite float.
                if (!video)
                    foreach (float sample in System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(payload))
                        if (!float.IsFinite(sample)) throw new TransportException("malformedRequest", "Non-finite PCM sample.");
                // The discontinuity flag is set, alongside the writer's own flag, by a sequence
                // gap, such as cursor 5 and sequence 7. An audio sample index that does not
                // continue the previous packet sets it too.
                bool discontinuity = sequence != cursor + 1 || (!video && haveSample && sampleIndex != nextSample);
                packets.Add(new(Resources.Descriptor.TrackId, Resources.GenerationId, sequence, timestamp, duration, (flags & 1u) != 0 || discontinuity, sampleIndex, parsedFrames, payload));
                cursor = sequence;
                // An audio packet at index 1000 with 480 frames makes the next one expected at
                // 1480.
                nextSample = video ? 0 : sampleIndex + (uint)parsedFrames;
                haveSample = !video;
            }
            finally { mutexes[slot].ReleaseMutex(); }
        }

        return packets;
    }

    public void Dispose()
    {
        using Lock.Scope scope = gate.EnterScope();
        // Repeat calls return at once. Fields are null-checked because a failed constructor calls
        // this before all of them are assigned.
        if (disposed) return;
        disposed = true;
        available?.Dispose();
        foreach (Mutex mutex in mutexes) mutex?.Dispose();
        view?.Dispose();
        mapping?.Dispose();
    }
}

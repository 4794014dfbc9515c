using System.Runtime.InteropServices;
using NAudio.MediaFoundation;
using NAudio.Wave;

namespace BroadcastMonitor.CommonInputs;

internal sealed partial class OwnedMediaFoundationReader
{
    private const int AllStreams = unchecked((int)0xfffffffe), MediaSource = unchecked((int)0xffffffff);
    private const int InvalidStream = unchecked((int)0xc00d36b3), EndOfStream = 2, TypeChanged = 0x20;
    private static readonly Guid Duration = new("6c990d33-bb8e-477a-8598-0d5d96fcd88a");

    /// <summary>
    /// Opens the file (or the stream) and decodes its audio track number <paramref name="track"/> to
    /// 32-bit float. A missing track is an InvalidOperationException, which callers treat as a
    /// decoder failure.
    /// </summary>
    private OwnedMediaFoundationReader(string? path, Stream? input, int track)
    {
        this.input = input!;
        MediaFoundationApi.Startup();
        try
        {
            if (input is not null) OpenStream(input);
            else Check(MFCreateSourceReaderFromURL(path!, 0, out reader));
            IReadOnlyList<int> streams = FindAudioStreams(reader);
            if (track < 0 || track >= streams.Count) throw new InvalidOperationException($"The file has no audio track {track + 1}.");
            audioStream = streams[track];
            Check(Call(reader, SetStreamSelectionSlot, AllStreams, 0));
            Check(Call(reader, SetStreamSelectionSlot, audioStream, 1));
            Check(MFCreateMediaType(out nint type));
            try
            {
                Check(SetGuid(type, MediaFoundationAttributes.MF_MT_MAJOR_TYPE, MediaTypes.MFMediaType_Audio));
                Check(SetGuid(type, MediaFoundationAttributes.MF_MT_SUBTYPE, AudioSubtypes.MFAudioFormat_Float));
                Check(SetType(reader, audioStream, type));
            }
            finally { Marshal.Release(type); }
            RefreshFormat();
            length = DurationTicks() * format.AverageBytesPerSecond / 10_000_000 / format.BlockAlign * format.BlockAlign;
        }
        catch
        {
            Dispose(true);
            throw;
        }
    }

    private void Seek(long value)
    {
        // The reader lands on a sample at or before the target; samples before it are trimmed
        // in Read so the position is exact.
        long aligned = Math.Clamp(value, 0, Math.Max(0, length)) / format.BlockAlign * format.BlockAlign;
        seekTime = aligned * 10_000_000 / format.AverageBytesPerSecond;
        var target = new NativeVariant { Type = 20, Value = (ulong)seekTime };
        Check(SetPosition(reader, target));
        pending = [];
        pendingOffset = 0;
        ended = false;
        position = aligned;
    }

    public override int Read(Span<byte> buffer)
    {
        int copied = 0;
        while (copied < buffer.Length)
        {
            if (pendingOffset < (pending?.Length ?? 0))
            {
                int count = Math.Min(buffer.Length - copied, pending!.Length - pendingOffset);
                pending.AsSpan(pendingOffset, count).CopyTo(buffer[copied..]);
                pendingOffset += count;
                copied += count;
                continue;
            }
            if (ended || !ReadSample()) break;
        }
        position += copied;
        return copied;
    }

    /// <summary>Reads one decoded sample into the pending bytes; false at the end of the stream.</summary>
    private unsafe bool ReadSample()
    {
        int flags;
        long timestamp;
        nint sample;
        Check(((delegate* unmanaged[Stdcall]<nint, int, int, int*, int*, long*, nint*, int>)Method(reader, ReadSampleSlot))(
            reader, audioStream, 0, null, &flags, &timestamp, &sample));
        if ((flags & TypeChanged) != 0) RefreshFormat();
        if ((flags & EndOfStream) != 0) ended = true;
        if (sample == 0) return !ended;
        nint buffer = 0;
        try
        {
            Check(((delegate* unmanaged[Stdcall]<nint, nint*, int>)Method(sample, ConvertToContiguousBufferSlot))(sample, &buffer));
            byte* data;
            int current;
            Check(((delegate* unmanaged[Stdcall]<nint, byte**, int*, int*, int>)Method(buffer, LockBufferSlot))(buffer, &data, null, &current));
            try
            {
                // Audio before the last seek target is dropped, in whole blocks.
                long skip = timestamp < seekTime ? (seekTime - timestamp) * format.AverageBytesPerSecond / 10_000_000 / format.BlockAlign * format.BlockAlign : 0;
                pending = new ReadOnlySpan<byte>(data, current)[(int)Math.Min(skip, current)..].ToArray();
                pendingOffset = 0;
            }
            finally { ((delegate* unmanaged[Stdcall]<nint, int>)Method(buffer, UnlockBufferSlot))(buffer); }
        }
        finally
        {
            if (buffer != 0) Marshal.Release(buffer);
            Marshal.Release(sample);
        }
        return true;
    }

    /// <summary>The indexes of the reader's audio streams, in stream order.</summary>
    internal static IReadOnlyList<int> FindAudioStreams(nint reader)
    {
        List<int> streams = [];
        for (int index = 0; ; index++)
        {
            int result = GetType(reader, index, out nint type);
            if (result == InvalidStream) return streams;
            Check(result);
            try { if (GetGuid(type, MediaFoundationAttributes.MF_MT_MAJOR_TYPE) == MediaTypes.MFMediaType_Audio) streams.Add(index); }
            finally { Marshal.Release(type); }
        }
    }

    private nint CurrentType()
    {
        Check(GetType(reader, audioStream, out nint type));
        return type;
    }

    private static unsafe uint UInt32(nint attributes, Guid key)
    {
        uint value;
        Check(((delegate* unmanaged[Stdcall]<nint, Guid*, uint*, int>)Method(attributes, GetUInt32Slot))(attributes, &key, &value));
        return value;
    }

    private static unsafe Guid GetGuid(nint attributes, Guid key)
    {
        Guid value;
        Check(((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)Method(attributes, GetGuidSlot))(attributes, &key, &value));
        return value;
    }

    private static unsafe int SetGuid(nint attributes, Guid key, Guid value) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)Method(attributes, SetGuidSlot))(attributes, &key, &value);

    private static unsafe int GetType(nint reader, int stream, out nint type)
    {
        nint value;
        int result = ((delegate* unmanaged[Stdcall]<nint, int, nint*, int>)Method(reader, GetCurrentMediaTypeSlot))(reader, stream, &value);
        type = value;
        return result;
    }

    private static unsafe int SetType(nint reader, int stream, nint type) =>
        ((delegate* unmanaged[Stdcall]<nint, int, nint, nint, int>)Method(reader, SetCurrentMediaTypeSlot))(reader, stream, 0, type);

    private static unsafe int Call(nint reader, int slot, int stream, int selected) =>
        ((delegate* unmanaged[Stdcall]<nint, int, int, int>)Method(reader, slot))(reader, stream, selected);

    private static unsafe int SetPosition(nint reader, NativeVariant position)
    {
        Guid format = Guid.Empty;
        return ((delegate* unmanaged[Stdcall]<nint, Guid*, NativeVariant*, int>)Method(reader, SetCurrentPositionSlot))(reader, &format, &position);
    }

    /// <summary>The media source's duration in 100 ns units; 0 when the source does not report one.</summary>
    private unsafe long DurationTicks()
    {
        var value = new NativeVariant();
        Guid key = Duration;
        int result = ((delegate* unmanaged[Stdcall]<nint, int, Guid*, NativeVariant*, int>)Method(reader, GetPresentationAttributeSlot))(reader, MediaSource, &key, &value);
        return result < 0 ? 0 : (long)value.Value;
    }
}

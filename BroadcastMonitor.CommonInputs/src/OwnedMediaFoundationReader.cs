/*
 * Exposes a Media Foundation source reader as an NAudio WaveStream. The reader is built either
 * from a URL or from a .NET Stream bridged to COM. Native calls go through raw COM pointers:
 * Method fetches a function pointer from the object's vtable at a fixed slot index, and Check
 * turns failing HRESULTs into exceptions. RefreshFormat reloads the WaveFormat and the channel
 * mask from the reader's current media type. Position, Read and Dispose forward to the seek,
 * span-read and release logic.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using NAudio.MediaFoundation;
using NAudio.Wave;

namespace BroadcastMonitor.CommonInputs;

// Reads audio through a Media Foundation source reader and reports the decoded stream's channel mask.
internal sealed partial class OwnedMediaFoundationReader : WaveStream
{
private readonly int audioStream;
private nint reader;
private readonly Stream input;
private WaveFormat format;
private byte[] pending;
private int pendingOffset;
private long position;
private readonly long length;
private long seekTime;
private bool ended;
[LibraryImport("mfreadwrite.dll", StringMarshalling = StringMarshalling.Utf16)]
private static partial int MFCreateSourceReaderFromURL(string url, nint attributes, out nint sourceReader);
[LibraryImport("mfplat.dll")]
private static partial int MFCreateMFByteStreamOnStream(nint stream, out nint byteStream);
[LibraryImport("mfreadwrite.dll")]
private static partial int MFCreateSourceReaderFromByteStream(nint byteStream, nint attributes, out nint sourceReader);
[LibraryImport("mfplat.dll")]
private static partial int MFCreateMediaType(out nint mediaType);
[LibraryImport("mfplat.dll")]
private static partial int MFCreateWaveFormatExFromMFMediaType(nint mediaType, out nint waveFormat, out int size, int flags);
/// <summary>
/// Vtable indices are counted from the start of each interface's table. A wrong index calls an
/// unrelated method with mismatched arguments.
/// </summary>
private const int GetUInt32Slot = 7, GetGuidSlot = 10, SetUInt32Slot = 21, SetGuidSlot = 24, SetStreamSelectionSlot = 4, GetCurrentMediaTypeSlot = 6, SetCurrentMediaTypeSlot = 7, SetCurrentPositionSlot = 8, ReadSampleSlot = 9, GetPresentationAttributeSlot = 12, ConvertToContiguousBufferSlot = 41, LockBufferSlot = 3, UnlockBufferSlot = 4;
private static readonly Guid ChannelMaskAttribute = new("55fb5765-644a-4caf-8479-938983bb1588");
/// <summary>
/// Fixed 24-byte block with the type tag at offset 0 and the payload at offset 8, matching the
/// PROPVARIANT layout in 64-bit processes.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 24)]
private struct NativeVariant
{
    [FieldOffset(0)] public ushort Type;
    [FieldOffset(8)] public ulong Value;
}
private static void Check(int result) => Marshal.ThrowExceptionForHR(result);
/// <summary>
/// A COM pointer addresses an object whose first field is its vtable pointer, and slot indexes that
/// table of function pointers.
/// </summary>
private static unsafe nint Method(nint instance, int slot) => ((nint*)Marshal.ReadIntPtr(instance))[slot];

internal static IReadOnlyList<int> FindAudioStreams(string path)
{
    // Media Foundation is started before the temporary reader is created. The finally block
    // releases that reader even when the stream scan throws.
    MediaFoundationApi.Startup();
    Check(MFCreateSourceReaderFromURL(path, 0, out var candidate));
    try { return FindAudioStreams(candidate); }
    finally { Marshal.Release(candidate); }
}
public OwnedMediaFoundationReader(string path, int track = 0) : this(path, null, track) { }
internal OwnedMediaFoundationReader(Stream input) : this(null, input, 0) { }
private void OpenStream(Stream stream)
{
    // The managed stream is exposed as an IStream pointer, wrapped as a Media Foundation byte
    // stream, and the reader is built on top of it. The local references are released in finally,
    // and byteStream is tested because it stays 0 when the first creation fails.
    var com = Marshal.GetComInterfaceForObject(new MediaFoundationStream(stream), typeof(IStream)); nint byteStream = 0;
    try { Check(MFCreateMFByteStreamOnStream(com, out byteStream)); Check(MFCreateSourceReaderFromByteStream(byteStream, 0, out reader)); }
    finally { if (byteStream != 0) Marshal.Release(byteStream); Marshal.Release(com); }
}
private void RefreshFormat()
{
    nint type = CurrentType(), formatPointer = 0;
    try
    {
        // Media Foundation allocates the WAVEFORMATEX; it is copied into a managed WaveFormat
        // before finally frees it with FreeCoTaskMem.
        Check(MFCreateWaveFormatExFromMFMediaType(type, out formatPointer, out _, 0)); format = WaveFormat.MarshalFromPtr(formatPointer);
        // A COMException while reading the channel-mask attribute leaves ChannelMask at 0 instead
        // of failing the refresh.
        try { ChannelMask = BroadcastMonitor.Core.AudioPacket.NormalizeChannelMask(UInt32(type, ChannelMaskAttribute), format.Channels); }
        catch (COMException) { ChannelMask = 0; }
    }
    finally { if (formatPointer != 0) Marshal.FreeCoTaskMem(formatPointer); Marshal.Release(type); }
}

public uint ChannelMask { get; private set; }
public override WaveFormat WaveFormat => format; public override long Length => length;
public override long Position { get => position; set => Seek(value); }
public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
/// <summary>
/// Zeroing reader means repeated disposal releases it only once. The input stream is disposed only
/// on the disposing path, never from a finalizer.
/// </summary>
protected override void Dispose(bool disposing) { if (reader != 0) { Marshal.Release(reader); reader = 0; } if (disposing) input?.Dispose(); base.Dispose(disposing); }
}

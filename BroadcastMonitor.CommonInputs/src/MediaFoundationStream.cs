/*
 * Exposes a .NET Stream as a read-only COM IStream. Reads and seeks pass through to the stream,
 * Stat reports its length, and the remaining members throw NotSupportedException.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace BroadcastMonitor.CommonInputs;

[ComVisible(true),ClassInterface(ClassInterfaceType.None)]
internal sealed class MediaFoundationStream(Stream stream) : IStream
{
    public void Read(byte[] buffer, int count, nint read)
    {
        // With throwing off, ReadAtLeast returns fewer than count bytes at end of stream; that
        // count goes to the optional out pointer.
        int copied = stream.ReadAtLeast(buffer.AsSpan(0, count), count, false);
        if (read != 0) Marshal.WriteInt32(read, copied);
    }
    public void Seek(long offset, int origin, nint position)
    {
        // The COM origin values 0, 1 and 2 match SeekOrigin Begin, Current and End, so the cast
        // maps them directly.
        long moved = stream.Seek(offset, (SeekOrigin)origin);
        if (position != 0) Marshal.WriteInt64(position, moved);
    }
    public void Stat(out STATSTG stat, int flags)
    {
        stat = new STATSTG { type = 2, cbSize = stream.Length };
    }
    public void Write(byte[] buffer, int count, nint written) =>
        throw new NotSupportedException();
    public void SetSize(long size) => throw new NotSupportedException();
    public void CopyTo(IStream target, long count, nint read, nint written) =>
        throw new NotSupportedException();
    public void Commit(int flags) => throw new NotSupportedException();
    public void Revert() => throw new NotSupportedException();
    public void LockRegion(long offset, long count, int type) =>
        throw new NotSupportedException();
    public void UnlockRegion(long offset, long count, int type) =>
        throw new NotSupportedException();
    public void Clone(out IStream clone) => throw new NotSupportedException();
}

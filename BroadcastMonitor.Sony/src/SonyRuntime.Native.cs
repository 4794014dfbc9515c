/*
 * Declares structures and status codes laid out for interop marshalling, so field order and types
 * set the marshalled layout.
 */
using System.Runtime.InteropServices;

namespace BroadcastMonitor.Sony;

internal struct SonyRuntimeState {
    public uint Initialized, Users, InitCount, ReleaseCount, InitThread, ReleaseThread;
}

internal struct SonyControlProperty {
    public uint Key, Type, Writable, Count;
    public ulong Current;
    /// <summary>
    /// ByValArray with SizeConst 1024 marshals Values as an inline block of 1024 ulongs rather than
    /// a pointer.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1024)] public ulong[] Values;
}

internal struct SonyBaseLookState { public ulong Revision; public uint Current, Readable; }
internal struct SonyImage { public uint Length, Required, Frame; }

internal enum SonyLutNameStatus { Pending, Found, Unavailable, Missing, Ambiguous }
internal enum SonyLutImportState { Pending, Imported, InvalidName, Busy, StorageFull, InvalidSlot, InvalidFile, Rejected }

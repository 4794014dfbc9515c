using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Zenvarex.Transport;

/// <summary>
/// The named kernel objects of the transport, all under one prefix: per session on Windows, and
/// off Windows under Global\, because there Local\ names are scoped to one Unix session while the
/// catalog and pipes serve every session of the user. Where the system
/// has no named shared memory or named events (outside Windows), a mapping is a file in shared
/// memory (/dev/shm) named after the object, and an event is local to the process: readers poll.
/// </summary>
internal static class WindowsObjects
{
    internal static readonly string Prefix = (OperatingSystem.IsWindows() ? @"Local\" : @"Global\") + "ZENVAREX.Transport";
    internal const string PipePrefix = "ZENVAREX.Transport";

    internal static Mutex Mutex(string name, out bool created) => new(false, name, out created);

    internal static NamedPipeServerStream PipeServer(string name)
        => new(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

    /// <summary>True when the pipe's client runs in this process's logon session.</summary>
    internal static bool IsSameSession(SafePipeHandle pipe)
    {
        if (!OperatingSystem.IsWindows()) return true;
        using var current = Process.GetCurrentProcess();
        return GetNamedPipeClientSessionId(pipe, out uint session) && session == (uint)current.SessionId;
    }

    /// <summary>Creates a new mapping of exactly bytes, or opens the existing one of that name.</summary>
    internal static MemoryMappedFile Mapping(string name, long bytes, bool create)
    {
        if (OperatingSystem.IsWindows()) return create ? MemoryMappedFile.CreateNew(name, bytes) : MemoryMappedFile.OpenExisting(name);
        var path = Path.Combine(Directory.Exists("/dev/shm") ? "/dev/shm" : Path.GetTempPath(), name.Replace('\\', '_'));
        // The creator's file is deleted when its mapping closes; a reader that opened it keeps
        // the memory until it closes too.
        var file = new FileStream(path, create
            ? new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.ReadWrite, Share = FileShare.ReadWrite | FileShare.Delete, Options = FileOptions.DeleteOnClose, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }
            : new FileStreamOptions { Mode = FileMode.Open, Access = FileAccess.ReadWrite, Share = FileShare.ReadWrite | FileShare.Delete });
        try { return MemoryMappedFile.CreateFromFile(file, null, create ? bytes : 0, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, false); }
        catch { file.Dispose(); throw; }
    }

    /// <summary>Creates the named auto-reset event, or opens the existing one.</summary>
    internal static EventWaitHandle Event(string name, bool create = true)
    {
        if (!OperatingSystem.IsWindows()) return new(false, EventResetMode.AutoReset);
        return create ? new(false, EventResetMode.AutoReset, name) : EventWaitHandle.OpenExisting(name);
    }

    /// <summary>
    /// Waits up to milliseconds for the mutex. A mutex left by a thread or process that died is
    /// taken too, with abandoned set, so the caller can discard what it guarded.
    /// </summary>
    internal static bool Enter(Mutex mutex, int milliseconds, out bool abandoned)
    {
        abandoned = false;
        try { return mutex.WaitOne(milliseconds); }
        catch (AbandonedMutexException) { abandoned = true; return true; }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetNamedPipeClientSessionId(SafePipeHandle pipe, out uint sessionId);
}

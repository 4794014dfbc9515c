using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace BroadcastMonitor.App;

/// <summary>Generic credentials in the Windows Credential Manager, for this user on this computer.</summary>
internal static partial class WindowsCredential
{
    private const int Generic = 1, PersistLocalMachine = 2, NotFound = 1168;

    internal static string? Load(string target)
    {
        if (!CredRead(target, Generic, 0, out var pointer))
            return Marshal.GetLastPInvokeError() == NotFound ? null : throw new Win32Exception();
        try
        {
            var credential = Marshal.PtrToStructure<Credential>(pointer);
            return credential.BlobSize == 0 ? "" : Marshal.PtrToStringUni(credential.Blob, credential.BlobSize / 2);
        }
        finally { CredFree(pointer); }
    }

    internal static void Save(string target, string userName, string secret)
    {
        var blob = Encoding.Unicode.GetBytes(secret);
        var targetName = Marshal.StringToCoTaskMemUni(target);
        var user = Marshal.StringToCoTaskMemUni(userName);
        var data = Marshal.AllocCoTaskMem(Math.Max(blob.Length, 1));
        try
        {
            Marshal.Copy(blob, 0, data, blob.Length);
            var credential = new Credential { Type = Generic, TargetName = targetName, UserName = user, Blob = data, BlobSize = blob.Length, Persist = PersistLocalMachine };
            if (!CredWrite(credential, 0)) throw new Win32Exception();
        }
        finally
        {
            // The secret's copy is wiped before the memory is returned.
            Marshal.Copy(new byte[blob.Length], 0, data, blob.Length);
            Marshal.FreeCoTaskMem(data); Marshal.FreeCoTaskMem(user); Marshal.FreeCoTaskMem(targetName);
        }
    }

    internal static void Delete(string target)
    {
        if (!CredDelete(target, Generic, 0) && Marshal.GetLastPInvokeError() != NotFound) throw new Win32Exception();
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Credential
    {
        public int Flags, Type;
        public IntPtr TargetName, Comment;
        public long LastWritten;
        public int BlobSize;
        public IntPtr Blob;
        public int Persist, AttributeCount;
        public IntPtr Attributes, TargetAlias, UserName;
    }

    [LibraryImport("advapi32.dll", EntryPoint = "CredReadW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CredRead(string target, int type, int flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CredWrite(in Credential credential, int flags);

    [LibraryImport("advapi32.dll", EntryPoint = "CredDeleteW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CredDelete(string target, int type, int flags);

    [LibraryImport("advapi32.dll")]
    private static partial void CredFree(IntPtr buffer);
}

/*
 * Allows one running instance per user and Windows session, and forwards launch URLs to it. Start
 * takes a named mutex. A later process writes its launch URL to a named pipe of the same name and
 * returns false, while the first process runs a listener loop that passes each received URL to the
 * callback. Register and Unregister manage the per-user URL-scheme key, and removal only happens
 * when the key's command points at this executable. Stop cancels the listener, waits for it and
 * releases the mutex.
 */
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace BroadcastMonitor.App;

internal static class AppProtocol
{
    static Mutex? instance;
    static bool ownsInstance;
    static readonly CancellationTokenSource stopping = new();
    static Task listener = Task.CompletedTask;
    /// <summary>
    /// Hashing the user SID together with the session id gives a name unique to each user and
    /// session. Only the first 24 hex characters (12 bytes of the hash) are kept.
    /// </summary>
    static readonly string pipeName = "ZENVAREX.BroadcastMonitor." + Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes(WindowsIdentity.GetCurrent().User!.Value + ":" +
            System.Diagnostics.Process.GetCurrentProcess().SessionId)))[..24];
    /// <summary>
    /// 128 KiB, or 131072 bytes, is the limit for a forwarded URL. The sender enforces it by
    /// throwing, and the receiver by dropping the message.
    /// </summary>
    const int MaxUrlBytes = 128 * 1024;

    internal static bool Start(string[] args, Action<string> receive, string scope = "")
    {
        string connectionName = pipeName + scope;
        string launch = LaunchUrl.FromArguments(args);
        // The Local\ prefix scopes the mutex to the current session. ownsInstance reports whether
        // this process created it and is therefore the first instance.
        instance = new Mutex(true, "Local\\" + connectionName, out ownsInstance);
        if (!ownsInstance)
        {
            using var client = new NamedPipeClientStream(".", connectionName, PipeDirection.Out,
                PipeOptions.Asynchronous);
            // Waits up to 5000 ms for the first instance's pipe; a timeout exception propagates to
            // the caller.
            client.Connect(5000);
            byte[] data = Encoding.UTF8.GetBytes(launch);
            if (data.Length > MaxUrlBytes) throw new InvalidDataException("The launch URL is too long.");
            // The bytes are sent without a length prefix. The receiver reads until this client
            // closes the pipe at the end of the using scope.
            client.Write(data); client.Flush();
            return false;
        }
        listener = Task.Run(async () =>
        {
            while (!stopping.IsCancellationRequested)
            {
                try
                {
                    // Only one server instance exists at a time, limited to the current user, and
                    // a new pipe is created for each connection after the previous one is
                    // disposed.
                    using var pipe = new NamedPipeServerStream(connectionName,
                        PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                    await pipe.WaitForConnectionAsync(stopping.Token);
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token);
                    // Each client gets 5 seconds to finish writing. A timeout cancels only this
                    // read, and the loop continues with a fresh pipe.
                    timeout.CancelAfter(TimeSpan.FromSeconds(5));
                    // The buffer is one byte larger than the limit so an oversized message shows
                    // up as length MaxUrlBytes + 1, which the check below drops.
                    var buffer = new byte[MaxUrlBytes + 1];
                    int length = 0, read;
                    while (length < buffer.Length && (read = await pipe.ReadAsync(
                        buffer.AsMemory(length), timeout.Token)) > 0) length += read;
                    if (length <= MaxUrlBytes) receive(Encoding.UTF8.GetString(buffer, 0, length));
                }
                catch (OperationCanceledException) when (stopping.IsCancellationRequested) { break; }
                catch (OperationCanceledException) { }
                catch (IOException) { await Task.Delay(100, stopping.Token); }
            }
        });
        return true;
    }

    internal static void Register()
    {
        string exe = Path.Combine(AppContext.BaseDirectory, "BroadcastMonitor.exe");
        exe = RegistrationExecutable(exe, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZENVAREX.BroadcastMonitor", "current", "BroadcastMonitor.exe"));
        if (!File.Exists(exe)) throw new FileNotFoundException("BroadcastMonitor.exe is required to register the URL handler.");
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\djpmonitor")!;
        WriteRegistration(key, exe);
    }

    internal static string RegistrationExecutable(string current, string installed)
    {
        static bool IsInstalled(string executable)
        {
            string directory = Path.GetDirectoryName(executable)!;
            return File.Exists(executable) && File.Exists(Path.Combine(directory, "sq.version")) &&
                File.Exists(Path.Combine(directory, "..", "Update.exe"));
        }
        // Never let previews/development builds replace a healthy installed protocol handler.
        return IsInstalled(current) || !IsInstalled(installed) ? current : installed;
    }

    internal static void WriteRegistration(RegistryKey scheme, string executable)
    {
        // The default value names the scheme, and the empty "URL Protocol" value marks the key as
        // a URL handler. The command passes the URL quoted as %1.
        scheme.SetValue("", "URL:Broadcast Monitor");
        scheme.SetValue("URL Protocol", "");
        using var command = scheme.CreateSubKey(@"shell\open\command")!;
        command.SetValue("", "\"" + executable + "\" \"%1\"");
    }

    internal static void Unregister()
    {
        using var classes = Registry.CurrentUser.OpenSubKey(@"Software\Classes", true);
        if (classes is not null)
            RemoveOwnedRegistration(classes, "djpmonitor", Path.Combine(AppContext.BaseDirectory, "BroadcastMonitor.exe"));
    }

    /// <summary>
    /// The scheme is deleted only when its command matches what WriteRegistration writes for this
    /// executable, ignoring case, so a registration pointing at another copy is left alone. A
    /// missing key or command gives null, which never matches.
    /// </summary>
    internal static void RemoveOwnedRegistration(RegistryKey parent, string name, string executable)
    {
        using (var scheme = parent.OpenSubKey(name))
        using (var command = scheme?.OpenSubKey(@"shell\open\command"))
        {
            string owned = "\"" + executable + "\" \"%1\"";
            if (!string.Equals(command?.GetValue("") as string, owned, StringComparison.OrdinalIgnoreCase))
                return;
        }
        // Runs after the using block so the handles opened for the check are closed before the
        // tree is deleted.
        parent.DeleteSubKeyTree(name, false);
    }

    internal static void Stop()
    {
        stopping.Cancel();
        // Blocks until the listener loop exits; the cancellation it surfaces is ignored.
        try { listener.GetAwaiter().GetResult(); } catch (OperationCanceledException) { }
        // A mutex can only be released by the thread that owns it, so this expects Stop on the
        // thread that called Start.
        if (ownsInstance) { instance!.ReleaseMutex(); ownsInstance = false; }
        instance?.Dispose(); instance = null;
    }
}

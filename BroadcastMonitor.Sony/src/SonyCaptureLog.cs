/*
 * Appends one-line status records for a camera input to a log file when an AppContext switch is
 * on. A lock serializes all writers.
 */
using BroadcastMonitor.Core;
using System.Threading;

namespace BroadcastMonitor.Sony;

internal static class SonyCaptureLog
{
    private static readonly Lock sync = new();
    public static readonly string Path = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BroadcastMonitor", "SonyCapture.log");
    private static readonly string FallbackPath = System.IO.Path.Combine(AppContext.BaseDirectory, "SonyCapture.log");

    internal static bool Enabled
        => AppContext.TryGetSwitch("BroadcastMonitor.SonyCaptureLog", out bool enabled) && enabled;

    internal static void Write(string id, VideoInputStatus status, string? destination = null)
    {
        if (!Enabled) return;
        using Lock.Scope _ = sync.EnterScope();
        // Line breaks in the message are flattened so each record stays on one line.
        string text = status.Message.Replace('\r', ' ').Replace('\n', ' ');
        string line = $"{DateTimeOffset.Now:O} {id} {status.State}: {text}{Environment.NewLine}";
        // The copy in the application folder is tried only when the default path fails. A failed
        // explicit destination is dropped.
        if (!TryWrite(destination ?? Path, line) && destination is null) TryWrite(FallbackPath, line);
    }

    private static bool TryWrite(string path, string line)
    {
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            // Above 1 MiB the log is moved to ".previous", replacing any older copy, so at most
            // two files exist.
            if (System.IO.File.Exists(path) && new FileInfo(path).Length > 1048576) System.IO.File.Move(path, path + ".previous", true);
            System.IO.File.AppendAllText(path, line);
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
}

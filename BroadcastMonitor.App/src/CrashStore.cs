using System.IO;

namespace BroadcastMonitor.App;

/// <summary>The program's one crash report store, beside the other local data.</summary>
internal static class CrashStore
{
    private static readonly CrashReportStore Store = new(Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "BroadcastMonitor", "Crashes", "pending-crash.json"));

    internal static ErrorReporting.CrashReport? ReadPending() => Store.ReadPending();
    internal static void Save(ErrorReporting.CrashReport report) => Store.Save(report);
    internal static void Keep(ErrorReporting.CrashReport report) => Store.Keep(report);
    internal static void Delete(ErrorReporting.CrashReport report) => Store.Delete(report);
}

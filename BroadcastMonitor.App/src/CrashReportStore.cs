/*
 * Keeps crash reports on disk beside the pending path: Save writes the pending file, Keep renames
 * it to last-crash.json, and Delete removes any copy holding the given report, with one lock
 * serialising every file step.
 */
using System.IO;
using System.Text.Json;
using System.Threading;
using ErrorReporting;

namespace BroadcastMonitor.App;

/// <summary>Local-only storage for one reviewed report or one unsendable startup capture.</summary>
internal sealed class CrashReportStore
{
    private readonly Lock gate = new();

    public CrashReportStore(string pendingPath)
    {
        PendingPath = pendingPath;
        KeptPath = Path.Combine(Path.GetDirectoryName(pendingPath)!, "last-crash.json");
    }

    internal string PendingPath { get; }
    internal string KeptPath { get; }

    internal CrashReport? ReadPending()
    {
        lock (gate)
        {
            return File.Exists(PendingPath) ? Read(PendingPath) : null;
        }
    }

    internal void Save(CrashReport report)
    {
        lock (gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PendingPath)!);
            // Writing a temporary file and then moving it over the target replaces the pending
            // file whole, never half written.
            File.WriteAllText(PendingPath + ".tmp", JsonSerializer.Serialize(report));
            File.Move(PendingPath + ".tmp", PendingPath, overwrite: true);
        }
    }

    internal void Keep(CrashReport report)
    {
        lock (gate)
        {
            // Moves the file only while it still holds this report, so a newer report saved
            // meanwhile is not filed away.
            if (Matches(PendingPath, report))
                File.Move(PendingPath, KeptPath, overwrite: true);
        }
    }

    internal void Delete(CrashReport report)
    {
        lock (gate)
            foreach (var path in new[] { PendingPath, KeptPath, PendingPath + ".tmp" })
                if (Matches(path, report)) File.Delete(path);
    }

    private static CrashReport Read(string path) => JsonSerializer.Deserialize<CrashReport>(File.ReadAllText(path))!;

    private static bool Matches(string path, CrashReport? report)
    {
        // A null report, missing file or unparsable content counts as no match, so such files are
        // left in place.
        if (report is null || !File.Exists(path)) return false;
        try { return Read(path) == report; }
        catch (JsonException) { return false; }
    }
}

using System.IO;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.App;

/// <summary>The local support log: Core's rolling, redacting DiagnosticLog in the program's data folder.</summary>
internal static class SupportDiagnostics
{
    internal static string Directory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BroadcastMonitor", "Diagnostics");

    internal static void Start()
    {
        DiagnosticLog.Start(Directory);
        DiagnosticLog.Write("Session", $"{AppIdentity.ProductName} {ProductVersion.Current} started on {Environment.OSVersion}, {Environment.ProcessorCount} processors");
    }

    /// <summary>
    /// A report as support reads it: its own text redacted as the log is, then today's log lines whole,
    /// which were redacted when written.
    /// </summary>
    internal static string Report(ErrorReporting.CrashReport report, string? diagnostics)
    {
        var body = new System.Text.StringBuilder(RollingDiagnosticLog.Redact(new System.Text.StringBuilder()
            .AppendLine($"{AppIdentity.ProductName} {report.AppVersion} · report {report.Id} · {report.CapturedAt:u}")
            .AppendLine(report.Summary).AppendLine().AppendLine(report.Details).ToString()));
        if (diagnostics is not null) body.AppendLine().AppendLine("Today's diagnostics:").AppendLine(diagnostics);
        return body.ToString();
    }

    /// <summary>Today's log lines (UTC day, as the log rolls), for a bug report that includes daily diagnostics.</summary>
    internal static string ReadToday()
    {
        if (!System.IO.Directory.Exists(Directory)) return "";
        var today = $"monitor-{DateTime.UtcNow:yyyyMMdd}-";
        var text = new System.Text.StringBuilder();
        foreach (var file in new DirectoryInfo(Directory).GetFiles(today + "*.jsonl").OrderBy(file => file.Name))
        {
            // The log keeps writing while it is read, so the file is opened with shared access.
            using var reader = new StreamReader(new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            text.Append(reader.ReadToEnd());
        }
        return text.ToString();
    }
}

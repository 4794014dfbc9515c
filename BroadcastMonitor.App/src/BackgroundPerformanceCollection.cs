using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.App;

/// <summary>
/// Turns on the shared backend-timing collector for this session, keeps its power context current
/// and saves the aggregates every minute as session-&lt;process id&gt;.json, the files the
/// performance summary window offers as earlier sessions.
/// </summary>
internal sealed partial class BackgroundPerformanceCollection : IDisposable
{
    private static readonly PerformancePowerState UnknownPower = new("Unknown", "Unknown", false);
    private readonly string directory;
    private readonly Timer timer;
    private readonly Lock gate = new();
    private bool disposed;

    internal BackgroundPerformanceCollection(string? directory = null)
    {
        this.directory = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BroadcastMonitor", "Performance");
        OperationPerformanceCollector.Shared.SetPowerState(ReadPower() ?? UnknownPower);
        timer = new Timer(_ => Tick(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    private void Tick()
    {
        lock (gate)
        {
            if (disposed) return;
            OperationPerformanceCollector.Shared.SetPowerState(ReadPower() ?? UnknownPower);
            Save();
        }
    }

    private void Save()
    {
        var summaries = OperationPerformanceCollector.Shared.Snapshot();
        if (summaries.Length == 0) return;
        try
        {
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, $"session-{Environment.ProcessId}.json");
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(new PerformanceSessionFile(2, ProductVersion.Current,
                Environment.ProcessorCount, DateTime.UtcNow, summaries)));
            File.Move(path + ".tmp", path, true);
            // Only the newest sessions are offered, so older files are removed beyond twelve.
            foreach (var old in new DirectoryInfo(directory).GetFiles("session-*.json").OrderByDescending(file => file.LastWriteTimeUtc).Skip(12))
                old.Delete();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Mains or battery, the Windows power mode and energy saver; null where the system can't say.</summary>
    internal static PerformancePowerState? ReadPower()
    {
        try
        {
            if (!GetSystemPowerStatus(out var status)) return null;
            var mode = PowerGetEffectiveOverlayScheme(out var scheme) == 0 ? scheme.ToString() switch
            {
                "961cc777-2547-4f9d-8174-7d86181b8a7a" => "BestEfficiency",
                "3af9b8d9-7c97-431d-ad78-34a8bfea439f" => "BetterPerformance",
                "ded574b5-45a0-4f42-8737-46345c09c238" => "BestPerformance",
                _ => "Balanced"
            } : "Balanced";
            return new(status.AcLineStatus switch { 0 => "Battery", 1 => "AC", _ => "Unknown" }, mode, status.SystemStatusFlag == 1);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return null; }
    }

    public void Dispose()
    {
        timer.Dispose();
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            Save();
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte AcLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
        public int BatteryLifeTime, BatteryFullLifeTime;
    }

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetSystemPowerStatus(out SystemPowerStatus status);

    [LibraryImport("powrprof.dll")]
    private static partial uint PowerGetEffectiveOverlayScheme(out Guid scheme);
}

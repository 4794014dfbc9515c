using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace BroadcastMonitor.App;

/// <summary>
/// --resource-log: appends this process's memory, CPU time, threads and handles to a CSV in the
/// diagnostics folder every five seconds, until disposed.
/// </summary>
internal sealed class ProcessResourceJournal : IDisposable
{
    private readonly StreamWriter writer;
    private readonly Timer timer;
    private readonly Lock gate = new();
    private bool disposed;

    internal ProcessResourceJournal(string path, TimeSpan interval)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        writer = new StreamWriter(path, append: false) { AutoFlush = true };
        writer.WriteLine("utc,workingSetBytes,privateBytes,managedHeapBytes,cpuSeconds,threads,handles");
        timer = new Timer(_ => Record(), null, TimeSpan.Zero, interval);
    }

    internal static ProcessResourceJournal StartDefault() => new(Path.Combine(SupportDiagnostics.Directory,
        $"resources-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Environment.ProcessId}.csv"), TimeSpan.FromSeconds(5));

    private void Record()
    {
        lock (gate)
        {
            if (disposed) return;
            using var process = Process.GetCurrentProcess();
            // A full or removed disk ends the journal rather than the program.
            try
            {
                writer.WriteLine(string.Create(CultureInfo.InvariantCulture,
                    $"{DateTime.UtcNow:O},{process.WorkingSet64},{process.PrivateMemorySize64},{GC.GetTotalMemory(false)},{process.TotalProcessorTime.TotalSeconds:0.###},{process.Threads.Count},{process.HandleCount}"));
            }
            catch (IOException) { disposed = true; }
        }
    }

    public void Dispose()
    {
        timer.Dispose();
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            writer.Dispose();
        }
    }
}

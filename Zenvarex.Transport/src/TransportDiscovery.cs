using System.Diagnostics;
using System.Text.Json;

namespace Zenvarex.Transport;

/// <summary>
/// The publishers' advertisements: one JSON file per live source in a per-user folder, replaced
/// atomically on every change and heartbeat, deleted when the source closes.
/// </summary>
internal sealed class Catalog : IDisposable
{
    internal static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) is { Length: > 0 } local ? local : Path.GetTempPath(),
        "ZENVAREX", "Transport", "Sources");

    public Catalog() => Directory.CreateDirectory(Folder);

    public void Upsert(SourceDescriptor source)
    {
        var path = PathOf(source.SourceId, source.InstanceId);
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(source, Wire.Json));
        File.Move(temporary, path, true);
    }

    public void Remove(Guid sourceId, Guid instanceId) => File.Delete(PathOf(sourceId, instanceId));

    /// <summary>Entries are plain files, so there is nothing to release beyond what Remove deletes.</summary>
    public void Dispose() { }

    private static string PathOf(Guid sourceId, Guid instanceId) => Path.Combine(Folder, $"{sourceId:N}.{instanceId:N}.json");
}

public static class TransportDiscovery
{
    /// <summary>
    /// Lists the sources advertised on this machine for this user. An entry whose publisher
    /// process has exited is deleted; one whose heartbeat is more than five seconds old is listed
    /// as unavailable.
    /// </summary>
    public static IReadOnlyList<SourceDescriptor> GetSources()
    {
        List<SourceDescriptor> sources = [];
        if (!Directory.Exists(Catalog.Folder)) return sources;
        long now = TransportClock.Timestamp;
        foreach (var path in Directory.EnumerateFiles(Catalog.Folder, "*.json"))
        {
            SourceDescriptor? source;
            try
            {
                using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                source = JsonSerializer.Deserialize<SourceDescriptor>(file, Wire.Json);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { continue; }
            if (source is null) continue;
            if (!IsRunning(source.ProcessId)) { try { File.Delete(path); } catch (IOException) { } continue; }
            long age = now - source.HeartbeatQpc;
            sources.Add(source with { IsAvailable = age >= 0 && age <= 5 * TransportClock.Frequency });
        }
        return sources;
    }

    private static bool IsRunning(int processId)
    {
        try { using var process = Process.GetProcessById(processId); return !process.HasExited; }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException) { return false; }
    }
}

/*
 * Keeps a small JSON store of per-device calibration results that decide whether Intel NPU
 * backends are used for face processing and Whisper small transcription. Scan loads the store
 * once, then rebuilds the candidate list from the model files on disk. Each candidate is keyed by
 * a SHA-256 over the workload, a hardware fingerprint and the file digests, and then again with
 * the power state. Find, IsSkipped and UseIntelNpu read the store, while Remember and Skip rewrite
 * it through Save. MeasureAsync runs a calibration in a child process of the same executable and
 * parses its JSON output.
 */
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace BroadcastMonitor.App;

internal sealed class CalibrationProfiles
{
    /// <summary>
    /// Location of the JSON store; Save writes a sibling ".tmp" file first and then moves it over
    /// this path.
    /// </summary>
    private string path;
    /// <summary>
    /// Cache of SHA-256 digests per asset snapshot (path, length, UTC write time). A file whose
    /// length or timestamp changes becomes a different Asset record and is hashed again.
    /// </summary>
    private readonly Dictionary<Asset, string> hashes;
    /// <summary>
    /// Both arrays and the store record are replaced whole and read through Volatile, so other
    /// threads see either the old or the new value, never a mix.
    /// </summary>
    private Candidate[] candidates;
    private Saved saved;
    /// <summary>
    /// The store is read only on the first Scan, and NPU detection is cached until the hardware
    /// identity changes.
    /// </summary>
    private bool loaded, hasNpu;
    private string deviceIdentity;
    public CalibrationProfiles(string path) { this.path = path; hashes = new(); candidates = []; saved = new([], []); }
    internal Candidate[] Candidates => Volatile.Read(ref candidates);

    internal void Scan()
    {
        if (!loaded)
        {
            try
            {
                // The store is ignored if it exceeds 131072 bytes or either list holds more than
                // 48 entries, the same cap that Skip and Remember keep. Profiles with no CPU
                // result or with that NPU failure reason are dropped so they get measured again.
                if (File.Exists(path) && new FileInfo(path).Length <= 131072 &&
                    JsonSerializer.Deserialize<Saved>(File.ReadAllText(path)) is { Profiles: { } profiles, Skipped: { } skipped } value &&
                    profiles.Length <= 48 && skipped.Length <= 48)
                    Volatile.Write(ref saved, value with { Profiles = [.. value.Profiles.Where(profile => profile?.Result?.Cpu is not null && profile.Result.Reason != "Intel NPU could not complete the caption check")] });
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { }
            // Set even when reading failed, so a broken file is not retried; the next Remember or
            // Skip overwrites it.
            loaded = true;
        }

        string identity = HardwareIdentity();
        if (identity != deviceIdentity)
        {
            // NPU detection runs again only when the fingerprint changes, for example after a
            // driver update.
            hasNpu = BackendCalibration.HasIntelNpu();
            deviceIdentity = identity;
        }
        // Prefers the collector's current power state and falls back to reading it directly.
        PerformancePowerState? power = OperationPerformanceCollector.Shared.PowerState ?? BackgroundPerformanceCollection.ReadPower();
        List<Candidate> found = [];
        if (hasNpu)
        {
            string directory = Path.Combine(AppContext.BaseDirectory, "Models");
            Add(CalibrationWorkload.Faces, Path.Combine(directory, "face_detection_yunet_2023mar.onnx"),
                Path.Combine(directory, "face_landmarker_Nx3x256x256.onnx"), Path.Combine(directory, "face_recognition_sface_2021dec.onnx"));
            if (WhisperNpuWorker.RuntimeAvailable)
            {
                string encoder = WhisperModels.NpuEncoderPath(WhisperModels.Small);
                // Model file, NPU encoder and the .bin beside the encoder. Assets[0] is the model,
                // which UseIntelNpu compares against the requested model path.
                Add(CalibrationWorkload.WhisperSmall, WhisperModels.PathFor(WhisperModels.Small), encoder, Path.ChangeExtension(encoder, ".bin"));
            }
        }
        Volatile.Write(ref candidates, found.ToArray());
        HashSet<Asset> active = [.. found.SelectMany(candidate => candidate.Assets)];
        // Drops cached digests for files no longer used by any candidate, so the cache cannot grow
        // across scans.
        foreach (Asset asset in hashes.Keys.Where(asset => !active.Contains(asset)).ToArray()) hashes.Remove(asset);

        void Add(CalibrationWorkload workload, params string[] files)
        {
            try
            {
                Asset?[] assets = files.Select(Asset.Read).ToArray();
                // If any file is missing, no candidate is produced for that workload.
                if (assets.Any(asset => asset is null)) return;
                List<string> parts = [];
                foreach (Asset asset in assets!)
                {
                    if (!hashes.TryGetValue(asset, out string? digest))
                    {
                        using FileStream stream = File.OpenRead(asset.Path);
                        digest = Convert.ToHexString(SHA256.HashData(stream));
                        // The file is checked again after hashing; if it changed meanwhile, the
                        // digest may not match the snapshot, so the candidate is dropped and
                        // nothing is cached.
                        if (Asset.Read(asset.Path) != asset) return;
                        hashes.Add(asset, digest);
                    }
                    parts.Add(digest);
                }
                // Version does not include the power state, while Key does. The same files can
                // therefore hold one result per power state, yet a skip, which is stored by
                // Version, covers every power state.
                string version = Hash(workload + "|" + identity + "|" + string.Join('|', parts));
                found.Add(new(workload, version, Hash(version + "|" + power), power, assets!));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    internal CalibrationResult? Find(Candidate candidate) =>
        Volatile.Read(ref saved).Profiles.FirstOrDefault(profile => profile?.Key == candidate.Key)?.Result;
    internal bool IsSkipped(Candidate candidate) => Volatile.Read(ref saved).Skipped.Contains(candidate.Version);
    /// <summary>
    /// Returns true only if a stored result for the current power state chose the NPU and none of
    /// the candidate's files has changed since Scan.
    /// </summary>
    internal bool UseIntelNpu(CalibrationWorkload workload, string? model)
    {
        PerformancePowerState? power = OperationPerformanceCollector.Shared.PowerState;
        Candidate? candidate = Candidates.FirstOrDefault(item => item.Workload == workload && item.Power == power);
        if (candidate is null || Find(candidate)?.UseNpu != true) return false;
        try
        {
            // A null model skips the path check. Otherwise the full path must equal the first
            // asset's path, ignoring case. Any changed file yields false until a later Scan builds
            // a new candidate.
            return (model is null || string.Equals(Path.GetFullPath(model), candidate.Assets[0].Path, StringComparison.OrdinalIgnoreCase)) && candidate.Assets.All(asset => Asset.Read(asset.Path) == asset);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException) { return false; }
    }
    internal void Skip(IEnumerable<Candidate> items)
    {
        Saved current = Volatile.Read(ref saved);
        // New versions come first, then earlier ones, with duplicates removed; capping at 48
        // discards the oldest.
        Save(current with { Skipped = [.. items.Select(item => item.Version).Concat(current.Skipped).Distinct().Take(48)] });
    }
    internal void Remember(Candidate candidate, CalibrationResult result)
    {
        Saved current = Volatile.Read(ref saved);
        List<Profile> profiles = [new(candidate.Key, result)];
        // The newest result goes first and replaces any entry with the same Key, and up to 47
        // others are kept, making 48 at most. Its Version also leaves Skipped, so a measured
        // candidate no longer counts as skipped.
        profiles.AddRange(current.Profiles.Where(profile => profile?.Key != candidate.Key).Take(47));
        Save(new(profiles.ToArray(), current.Skipped.Where(key => key != candidate.Version).ToArray()));
    }
    private void Save(Saved value)
    {
        // Writing to a temp file and moving it means the store file is never left half written.
        // The in-memory store changes only after the write succeeds, so an exception leaves it as
        // it was.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(value));
        File.Move(path + ".tmp", path, true);
        Volatile.Write(ref saved, value);
    }
    internal sealed record Asset(string Path, long Length, DateTime Modified)
    {
        internal static Asset? Read(string path)
        {
            FileInfo file = new(path);
            // Returns null for a missing file. Record equality over path, length and UTC write
            // time is what callers use to detect changes.
            return file.Exists ? new(path, file.Length, file.LastWriteTimeUtc) : null;
        }
    }
    internal sealed record Candidate(CalibrationWorkload Workload, string Version, string Key, PerformancePowerState? Power, Asset[] Assets);
    internal sealed record Profile(string Key, CalibrationResult Result);
    internal sealed record Saved(Profile[] Profiles, string[] Skipped);

    internal static async Task<CalibrationResult> MeasureAsync(CalibrationWorkload workload,
        IProgress<string> progress, CancellationToken token)
    {
        // Runs the app itself with the calibration switch and workload name. Stdout carries the
        // JSON result, and stderr carries progress lines and diagnostics.
        ProcessStartInfo start = new(Path.Combine(AppContext.BaseDirectory, "BroadcastMonitor.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
            RedirectStandardError = true, WorkingDirectory = AppContext.BaseDirectory
        };
        start.ArgumentList.Add("--backend-calibration");
        start.ArgumentList.Add(workload.ToString());
        using Process process = Process.Start(start) ?? throw new IOException("Could not start calibration.");
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        TimeSpan timeout = BackendCalibration.WorkerTimeout(workload);
        deadline.CancelAfter(timeout);
        using CancellationTokenRegistration registration = deadline.Token.Register(() =>
        { try { if (!process.HasExited) process.Kill(true); } catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception) { } });
        Task<string> output = process.StandardOutput.ReadToEndAsync(deadline.Token);
        Task<string?> diagnostics = ReadProgressAsync();
        try
        {
            // Both pipes are read while the code waits for exit, so a full pipe buffer cannot
            // stall the worker.
            await Task.WhenAll(process.WaitForExitAsync(deadline.Token), output, diagnostics).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested && deadline.IsCancellationRequested)
        { throw new IOException($"Calibration timed out after {timeout.TotalMinutes:0} minutes."); }
        // Covers caller cancellation that arrives after every task has already finished.
        token.ThrowIfCancellationRequested();
        string? error = await diagnostics.ConfigureAwait(false);
        // On a non-zero exit, the message is the last non-blank stderr line that was not a
        // progress line.
        if (process.ExitCode != 0) throw new IOException(string.IsNullOrWhiteSpace(error) ? "Calibration worker failed." : error.Trim());
        return JsonSerializer.Deserialize<CalibrationResult>(await output.ConfigureAwait(false)) ?? throw new IOException("Calibration returned no result.");
        async Task<string?> ReadProgressAsync()
        {
            string? diagnostic = null;
            while (await process.StandardError.ReadLineAsync(deadline.Token).ConfigureAwait(false) is { } line)
            {
                // The prefix is stripped, so "Calibration progress: faces 2/5" reports "faces
                // 2/5".
                if (line.StartsWith("Calibration progress: ", StringComparison.Ordinal))
                    progress.Report(line["Calibration progress: ".Length..]);
                else if (!string.IsNullOrWhiteSpace(line)) diagnostic = line;
            }
            return diagnostic;
        }
    }
    /// <summary>
    /// With stableProfile, app version, available memory and the two app DLLs are left out, and
    /// file versions replace write times. The identity then survives reinstalls that keep the same
    /// versions.
    /// </summary>
    internal static string HardwareIdentity(bool stableProfile = false)
    {
        static RegistryKey? OpenReadable(RegistryKey parent, string name)
        {
            try { return parent.OpenSubKey(name); }
            catch (Exception exception) when (exception is UnauthorizedAccessException or SecurityException) { return null; }
        }
        List<string> values = [Environment.OSVersion.Version.ToString(), Environment.Version.ToString(),
            Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "", Environment.ProcessorCount.ToString()];
        if (!stableProfile)
        {
            values.Add(typeof(CalibrationProfiles).Assembly.GetName().Version?.ToString() ?? "");
            values.Add(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes.ToString());
        }
        foreach (string file in new[] { "BroadcastMonitor.Scopes.dll", "BroadcastMonitor.Segmentation.dll", "onnxruntime.dll",
            "DirectML.dll", "OpenVINO/openvino.dll", "OpenVINO/onnxruntime_providers_openvino_plugin.dll",
            "OpenVINO/openvino_intel_gpu_plugin.dll", "OpenVINO/openvino_intel_npu_plugin.dll",
            "WhisperOpenVino/runtimes/openvino/win-x64/whisper.dll" })
            if (!stableProfile || file is not ("BroadcastMonitor.Scopes.dll" or "BroadcastMonitor.Segmentation.dll"))
            {
                Asset? asset = Asset.Read(Path.Combine(AppContext.BaseDirectory, file));
                // A missing file contributes an empty string, so which files are present still
                // affects the hash.
                values.Add(asset is null ? "" : RuntimeStamp(asset, stableProfile));
            }
        // Every DLL in these directories counts, listed in ordinal order; a missing directory
        // contributes nothing.
        foreach (string directory in new[] { NvidiaRuntimes.TensorRtDirectory, Path.Combine(NvidiaRuntimes.WhisperDirectory, "runtimes", "cuda", "win-x64") })
            foreach (string file in Directory.Exists(directory) ? Directory.GetFiles(directory, "*.dll").Order(StringComparer.Ordinal).ToArray() : [])
            {
                Asset asset = Asset.Read(file)!;
                values.Add(asset.Path + ":" + RuntimeStamp(asset, stableProfile));
            }
        string? amdRuntime = WhisperAmdRuntime.ConfiguredDirectory;
        if (amdRuntime is not null)
            foreach (string file in new[] { "broadcastmonitor-whisper-amd.dll", "flexmlrt.dll" })
            {
                Asset? asset = Asset.Read(Path.Combine(amdRuntime, file));
                values.Add(asset is null ? "" : asset.Path + ":" + RuntimeStamp(asset, stableProfile));
            }
        // Unreadable registry keys come back as null and are skipped rather than failing the
        // fingerprint.
        RegistryKey? classes = OpenReadable(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Class");
        try
        {
            foreach (string classId in classes?.GetSubKeyNames() ?? [])
            {
                using RegistryKey? key = OpenReadable(classes!, classId);
                string? deviceClass = key?.GetValue("Class") as string;
                // A "System" class device counts only when its driver description contains one of
                // these NPU terms.
                if (deviceClass is not ("Display" or "ComputeAccelerator" or "NeuralProcessor" or "System")) continue;
                foreach (string id in key!.GetSubKeyNames())
                {
                    using RegistryKey? device = OpenReadable(key, id);
                    string? description = device?.GetValue("DriverDesc") as string;
                    if (description is null || deviceClass == "System" && !new[] { "AI Boost", "NPU", "IPU", "Neural", "Ryzen AI" }.Any(term =>
                    description.Contains(term, StringComparison.OrdinalIgnoreCase))) continue;
                    values.Add($"{description}|{device!.GetValue("MatchingDeviceId")}|{device.GetValue("DriverVersion")}");
                }
            }
            // Values are sorted before hashing, so registry enumeration order cannot change the
            // identity.
            return Hash(string.Join('|', values.Order(StringComparer.Ordinal)));
        }
        finally { classes?.Dispose(); }
    }
    internal static string RuntimeStamp(Asset asset, bool stableProfile)
    {
        // Without stableProfile, the stamp is length plus write-time ticks; otherwise it is length
        // plus file version, falling back to product version or empty.
        if (!stableProfile) return $"{asset.Length}:{asset.Modified.Ticks}";
        FileVersionInfo version = FileVersionInfo.GetVersionInfo(asset.Path);
        return $"{asset.Length}:{version.FileVersion ?? version.ProductVersion ?? ""}";
    }
    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}

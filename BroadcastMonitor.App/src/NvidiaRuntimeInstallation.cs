/*
 * Downloads a fixed list of archives, checks each against a pinned byte cap and SHA-256 hash, and
 * extracts their DLLs and license files into a uniquely named staging folder beside the
 * destination. A manifest written into the staging folder marks the result as owned. Only a
 * destination that already holds that manifest may be replaced. The swap moves any old install
 * aside, moves staging into place, and moves the old install back if that move fails. A
 * process-wide semaphore lets only one install run at a time, and a finally block removes leftover
 * staging and releases the semaphore.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

internal static class NvidiaRuntimeInstallation
{
    internal sealed record Asset(string Name, string Url, string Hash,
                                 long MaximumBytes, string Folder);

    /// <summary>
    /// The last three assets extract into the same folder. A DLL name repeated across them makes
    /// ExtractToFile throw, because it does not overwrite.
    /// </summary>
    internal static readonly Asset[] Assets =
    {
        new("TensorRT RTX 0.3.0",
            "https://files.pythonhosted.org/packages/ef/b6/edf3ba1551046194f04e65a1ebe7a7d068e26768c2e180d3f7c46972eed6/onnxruntime_ep_nv_tensorrt_rtx_cu12-0.3.0-py3-none-win_amd64.whl",
            "0B22C2BDE776664C1796E0E29D0608B8ACC30593544BBBE01892F4A02EDC2166",
            104_000_000,
            "TensorRtRtx"),
        new("Whisper CUDA 1.9.1",
            "https://api.nuget.org/v3-flatcontainer/whisper.net.runtime.cuda.windows/1.9.1/whisper.net.runtime.cuda.windows.1.9.1.nupkg",
            "3B765C9690C114825AF1E9FD48E8F2E6F8B798C314D29E27E09640DA479DFCEB",
            150_000_000,
            "WhisperCuda/runtimes/cuda/win-x64"),
        new("CUDA runtime 13.0.96",
            "https://files.pythonhosted.org/packages/b7/94/6b867483bec07da24ffa32736c79fabb94ef3a7af4d787a9d4a974868576/nvidia_cuda_runtime-13.0.96-py3-none-win_amd64.whl",
            "F79298C8A098CEC150A597C8EBA58ECDAB96E3BDC4B9BC4F9983635031740492",
            3_000_000,
            "WhisperCuda/runtimes/cuda/win-x64"),
        new("cuBLAS 13.0.2.14",
            "https://files.pythonhosted.org/packages/f3/91/bda39230b7a4c102bb724c21b50823efc63544490a885fea0b604911c0ab/nvidia_cublas-13.0.2.14-py3-none-win_amd64.whl",
            "5F7A90456B1392DB60E28719547BA6E00696BFA81304B6887CF287F9EDF2C1D7",
            402_000_000,
            "WhisperCuda/runtimes/cuda/win-x64")
    };

    /// <summary>
    /// Serializes every install in the process, whatever the destination.
    /// </summary>
    private static readonly SemaphoreSlim Installation = new(1, 1);
    /// <summary>
    /// Used when the caller passes no client; callers may also pass their own asset list.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromMinutes(30) };

    internal static async Task InstallAsync(string destination, IProgress<string> progress,
        CancellationToken token, HttpClient? client = null,
        IReadOnlyList<Asset>? assets = null)
    {
        // For a root such as C:\ the parent is null, and the check below rejects it before the
        // lock is taken.
        string target = Path.GetFullPath(destination);
        string? parent = Path.GetDirectoryName(target);
        // Staging is a sibling of the target so that the final Directory.Move stays on one volume;
        // the GUID keeps concurrent or leftover staging names apart.
        string staging = target + "." + Guid.NewGuid().ToString("N") + ".partial";
        ArgumentException.ThrowIfNullOrWhiteSpace(parent);
        // The wait happens before the try, so a cancelled wait never reaches the finally and never
        // releases a semaphore it did not acquire.
        await Installation.WaitAsync(token);
        client ??= Client;
        assets ??= Assets;
        try
        {
            bool replace = Directory.Exists(target);
            // Without the manifest check, an arbitrary existing folder would be moved aside and
            // deleted.
            if (replace && !File.Exists(Path.Combine(target, "runtime-manifest.json")))
                throw new IOException(
                    "The destination already exists and is not an owned NVIDIA runtime installation.");
            Directory.CreateDirectory(parent);
            Directory.CreateDirectory(staging);

            for (int index = 0; index < assets.Count; index++)
            {
                Asset asset = assets[index];
                // Every asset reuses this path, so it must be deleted after extraction or
                // FileMode.CreateNew fails on the next asset.
                string archive = Path.Combine(staging, "download.zip");
                progress.Report($"Downloading {asset.Name} ({index + 1}/{assets.Count})");
                using (var response = await client.GetAsync(asset.Url,
                    HttpCompletionOption.ResponseHeadersRead, token))
                {
                    response.EnsureSuccessStatusCode();

                    long? length = response.Content.Headers.ContentLength;
                    long ceiling = asset.MaximumBytes;
                    // A missing Content-Length gives null, the comparison is false, and only the
                    // streaming cap below applies.
                    if (length > ceiling)
                        throw new IOException("NVIDIA download exceeds its pinned size limit.");

                    await using (var input = await response.Content.ReadAsStreamAsync(token))
                    {
                        await using var output = new FileStream(archive, FileMode.CreateNew, FileAccess.Write,
                            FileShare.None, 81920, true);
                        byte[] buffer = new byte[81920];

                        long total = 0;
                        long reported = -1;

                        int count;
                        while ((count = await input.ReadAsync(buffer, token)) > 0)
                        {
                            // Subtracting avoids overflow. E.g. cap 3_000_000, total 2_950_000,
                            // count 81_920 exceeds 50_000, so it throws before writing.
                            if (count > asset.MaximumBytes - total)
                                throw new IOException("NVIDIA download exceeds its pinned size limit.");
                            await output.WriteAsync(buffer.AsMemory(0, count), token);
                            total += count;

                            // Because reported starts at -1, the first chunk reports 0 MiB, and
                            // later reports come only when a whole MiB boundary is crossed.
                            long megabytes = total / (1024 * 1024);
                            if (megabytes != reported)
                            {
                                reported = megabytes;
                                progress.Report($"Downloading {asset.Name}: {megabytes} MiB");
                            }
                        }
                    }
                }

                // The output stream was disposed when its block ended, so the hash sees the
                // complete flushed file.
                await using (var stream = File.OpenRead(archive))
                {
                    string hash = Convert.ToHexString(
                        await SHA256.HashDataAsync(stream, token));
                    if (hash != asset.Hash)
                        throw new InvalidDataException("NVIDIA runtime checksum mismatch.");
                }

                progress.Report("Installing " + asset.Name);
                // If extraction throws, the partial staging folder is left for the finally
                // cleanup.
                Extract(archive, staging, asset, token);
                File.Delete(archive);
            }

            NvidiaRuntimes.WriteNotices(staging);
            // The manifest records the compatibility label and the full asset list, and it is
            // written only after every asset succeeded.
            string manifest = JsonSerializer.Serialize(new
            {
                compatibility = "ort1244-trtrtx030-whisper191-cuda130-v1",
                assets
            });
            await File.WriteAllTextAsync(Path.Combine(staging, "runtime-manifest.json"),
                manifest, token);
            // This is the last cancellation point; once the swap starts it runs to completion or
            // failure.
            token.ThrowIfCancellationRequested();

            string previous = target + ".previous-" + Guid.NewGuid().ToString("N");
            if (replace) Directory.Move(target, previous);
            try
            {
                Directory.Move(staging, target);
            }
            catch
            {
                // The old install is restored only if nothing took the target's place.
                if (replace && !Directory.Exists(target)) Directory.Move(previous, target);
                throw;
            }
            // The new install is in place, so the moved-aside folder is no longer needed. A failed
            // delete leaves it behind without failing the completed install.
            if (replace)
            {
                try { Directory.Delete(previous, true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        finally
        {
            try
            {
                // Deletion is limited to paths under the parent; after a successful move staging
                // no longer exists, so nothing is removed.
                string stagingFull = Path.GetFullPath(staging);
                if (stagingFull.StartsWith(parent + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase) && Directory.Exists(stagingFull))
                    Directory.Delete(stagingFull, true);
            }
            finally { Installation.Release(); }
        }
    }

    /// <summary>
    /// Entries are flattened to their file names, so archive subfolders are discarded and
    /// same-named entries collide. Entries that are neither DLLs nor license-like are skipped.
    /// </summary>
    private static void Extract(string archive, string staging, Asset asset, CancellationToken token)
    {
        using var zip = System.IO.Compression.ZipFile.OpenRead(archive);
        string library = Path.Combine(staging, asset.Folder);
        string licenses = Path.Combine(staging, "Licenses", asset.Name.Replace(' ', '-'));
        Directory.CreateDirectory(library);
        Directory.CreateDirectory(licenses);

        long entryBytes = 0;
        foreach (var entry in zip.Entries)
        {
            token.ThrowIfCancellationRequested();
            bool runtimeFile = entry.Name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
            // Matches anywhere in the name, e.g. ThirdPartyLicenses.txt. A DLL matching both goes
            // to the library folder.
            bool noticeFile = entry.Name.Contains("license", StringComparison.OrdinalIgnoreCase)
                || entry.Name.Contains("acknowledgement", StringComparison.OrdinalIgnoreCase);
            if (!runtimeFile && !noticeFile) continue;
            // The cumulative cap of 2_147_483_648 bytes counts only extracted entries, by their
            // declared uncompressed length. Subtracting avoids overflow.
            if (entry.Length < 0 || entry.Length > 2_147_483_648 - entryBytes)
                throw new InvalidDataException("NVIDIA archive exceeds its extraction limit.");
            entryBytes += entry.Length;
            entry.ExtractToFile(Path.Combine(runtimeFile ? library : licenses,
                Path.GetFileName(entry.Name)));
        }
    }
}

/*
 * Installs a fixed pair of model files into a folder named by the profile under a chosen root.
 * Each transfer must match an exact byte count. A verification callback runs next, then notice
 * files are written, and the staging folder is moved into place. An existing profile folder is
 * only verified and returned, with no download. Calls for the same target wait on a per-path
 * semaphore that is compared case-insensitively.
 */
using System.IO;
using System.Net.Http;
using System.Collections.Concurrent;

namespace BroadcastMonitor.App;

internal static class ObjectSelectionModelDownload
{
    /// <summary>
    /// Serves both as the folder name and as the value Verify requires InspectAsync to return.
    /// </summary>
    internal const string Profile = "community-0d3b4033";
    internal const string SourcePage = "https://huggingface.co/Acly/MobileSAM/tree/0d3b403339b4674a82493d5e97964dd78089ddc8";
    internal const string UpstreamPage = "https://github.com/ChaoningZhang/MobileSAM/tree/f706ad9c4eb7f219c00d9050e46328518ffb65d2";

    internal static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BroadcastMonitor", "Models", "ObjectSelection");

    /// <param name="progress">A user-facing progress message.</param>
    /// <param name="cancellation">The UI caller's cancellation token.</param>
    /// <returns>The completed model folder.</returns>
    /// <exception cref="ArgumentException">The destination is not usable.</exception>
    /// <exception cref="InvalidDataException">A download does not match its pinned size.</exception>
    /// <exception cref="IOException">The destination or transfer could not be completed.</exception>
    /// <exception cref="OperationCanceledException">The caller cancellation token was observed.</exception>
    internal static Task<string> DownloadAsync(string root, IProgress<string>? progress, CancellationToken cancellation)
        => InstallAsync(root, Profile, files, client, Verify, Notices, progress, cancellation);

    /// <summary>
    /// Any result other than Profile, including null, rejects the folder.
    /// </summary>
    private static async Task Verify(string folder, CancellationToken cancellation)
    {
        if (await BroadcastMonitor.Segmentation.MobileSamSegmenter
            .InspectAsync(folder, cancellation).ConfigureAwait(false) != Profile)
            throw new InvalidDataException("The downloaded models do not match the supported download profile.");
    }

    /// <summary>
    /// File.Copy does not overwrite, so this expects a folder without these files, as a fresh
    /// staging folder is. The source file is written as UTF-8 without a BOM.
    /// </summary>
    internal static void Notices(string folder)
    {
        foreach (string name in new[] { "MobileSAM-LICENSE.txt", "TinyViT-LICENSE.txt" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Licenses", "Segmentation", name), Path.Combine(folder, name));
        File.WriteAllText(Path.Combine(folder, "MODEL-SOURCE.txt"),
            $"MobileSAM compatible community ONNX profile: {Profile}\n" +
            $"Source: {SourcePage}\n" +
            $"Upstream: {UpstreamPage}\n" +
            "Unmodified encoder and multi-mask decoder downloaded from the pinned community revision. " +
            "The conversion card labels its repository MIT; retain upstream MobileSAM Apache-2.0 and " +
            "TinyViT license/attribution texts separately. Application verification checks its pinned " +
            "SHA-256 model identities. No model code is executed during setup.\n",
            new System.Text.UTF8Encoding(false));
    }

    /// <summary>Transfers, verifies and atomically publishes a complete immutable profile.</summary>
    internal static async Task<string> InstallAsync(
        string root, string profile, IReadOnlyList<ModelFile> manifest,
        HttpClient http, Func<string, CancellationToken, Task> verify, Action<string> notices,
        IProgress<string>? progress, CancellationToken cancellation)
    {
        // Rejects relative and drive-relative roots.
        if (!Path.IsPathFullyQualified(root)) throw new ArgumentException("Choose a full download folder path.");
        // GetFileName passes "." and "..", so those two are rejected explicitly.
        if (Path.GetFileName(profile) != profile || string.IsNullOrWhiteSpace(profile) || profile is "." or "..")
            throw new ArgumentException("Invalid model profile folder.");
        foreach (ModelFile file in manifest)
            if (Path.GetFileName(file.Name) != file.Name || file.Bytes < 1) throw new ArgumentException("Invalid model file manifest.");
        // One semaphore per distinct full target path, created on first use; it is acquired before
        // the try so a cancelled wait skips the release.
        var admission = admissions.GetOrAdd(Path.GetFullPath(Path.Combine(root, profile)), _ => new SemaphoreSlim(1, 1));
        await admission.WaitAsync(cancellation).ConfigureAwait(false);
        string target = Path.Combine(root, profile);
        // A hidden-style name inside the root keeps the final move on the same volume.
        string staging = Path.Combine(root, ".download-" + Guid.NewGuid().ToString("N"));
        try
        {
            if (Directory.Exists(target))
            {
                progress?.Report("Checking existing models…");
                // Cancellation passes through unchanged, while any other verification failure
                // becomes an IOException that names the path.
                try { await verify(target, cancellation).ConfigureAwait(false); }
                catch (OperationCanceledException) { throw; }
                catch (Exception e)
                {
                    throw new IOException($"The existing model folder could not be verified. Choose another download location, or remove that version folder before retrying. {target}", e);
                }
                return target;
            }
            Directory.CreateDirectory(staging);

            foreach (ModelFile file in manifest)
            {
                progress?.Report($"Downloading {file.Name}…");
                using var response = await http.GetAsync(file.Url, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                // When the header is absent, the streaming cap and the final count check enforce
                // the size instead.
                if (response.Content.Headers.ContentLength is { } expectedSize && expectedSize != file.Bytes)
                    throw new InvalidDataException($"Unexpected download size for {file.Name}");
                await using var input = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
                await using var output = new FileStream(Path.Combine(staging, file.Name), FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
                byte[] buffer = new byte[81920];
                long received = 0;
                long reported = -1;
                int read;
                while ((read = await input.ReadAsync(buffer, cancellation).ConfigureAwait(false)) > 0)
                {
                    // E.g. Bytes 16_496_559, received 16_450_000, read 81_920 exceeds 46_559, so
                    // it throws.
                    if (read > file.Bytes - received) throw new InvalidDataException($"Download exceeds expected model size: {file.Name}");
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellation).ConfigureAwait(false);
                    received += read;
                    long megabytes = received / 1_048_576;
                    if (megabytes != reported)
                    {
                        reported = megabytes;
                        // E.g. 28_157_093 bytes is shown as 26.9 MiB.
                        progress?.Report($"{file.Name}: {received / 1_048_576.0:0.0} / {file.Bytes / 1_048_576.0:0.0} MiB");
                    }
                }
                // Catches a stream that ended early.
                if (received != file.Bytes) throw new InvalidDataException($"Incomplete model download: {file.Name}");
            }
            progress?.Report("Verifying model files…");
            // Verification runs before the notices are added, so it sees only the model files.
            await verify(staging, cancellation).ConfigureAwait(false);
            notices(staging);
            cancellation.ThrowIfCancellationRequested();
            // Directory.Move throws if the target now exists, for instance one created outside
            // this process.
            Directory.Move(staging, target);
            progress?.Report("Models verified and ready.");
            return target;
        }
        finally
        {
            // After a successful move staging is gone, so this cleans up only failed or cancelled
            // attempts.
            try { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
            finally { admission.Release(); }
        }
    }

    internal sealed record ModelFile(string Name, string Url, long Bytes);
    private static readonly ModelFile[] files =
    {
        new("mobile_sam_image_encoder.onnx",
            "https://huggingface.co/Acly/MobileSAM/resolve/0d3b403339b4674a82493d5e97964dd78089ddc8/mobile_sam_image_encoder.onnx",
            28_157_093),
        new("sam_mask_decoder_multi.onnx",
            "https://huggingface.co/Acly/MobileSAM/resolve/0d3b403339b4674a82493d5e97964dd78089ddc8/sam_mask_decoder_multi.onnx",
            16_496_559)
    };
    private static readonly HttpClient client = new() { Timeout = TimeSpan.FromMinutes(15) };
    /// <summary>
    /// Entries are never removed, so a semaphore stays for each target path ever requested.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> admissions = new(StringComparer.OrdinalIgnoreCase);
}

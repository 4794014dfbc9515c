/*
 * Installs the single supported segmentation model, downloaded from a pinned revision or copied
 * from a file the user picks. A semaphore admits one install at a time. Bytes are copied into a
 * uniquely named .partial file beside the target, which must match the exact expected length, with
 * progress reported as a fraction and -1 during verification. After verification the notice and
 * license texts are copied beside it and the staged file replaces the target.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

internal static class AutoSelectModelDownload
{
    internal const string SourcePage =
        "https://huggingface.co/senty-au/selfie_multiclass_256x256-ONNX/tree/6db8421a7150ac20558f2c24675078eb3a1a04d0";
    internal const string ModelCard =
        "https://storage.googleapis.com/mediapipe-assets/Model%20Card%20Multiclass%20Segmentation.pdf";
    internal const string DownloadUrl =
        "https://huggingface.co/senty-au/selfie_multiclass_256x256-ONNX/resolve/6db8421a7150ac20558f2c24675078eb3a1a04d0/onnx/model.onnx";
    private const string Repository =
        "https://huggingface.co/senty-au/selfie_multiclass_256x256-ONNX";
    private const string Revision = "6db8421a7150ac20558f2c24675078eb3a1a04d0";
    private const long ModelBytes = 16454560;
    private static readonly HttpClient Client = new();
    private static readonly SemaphoreSlim Admission = new(1);

    /// <summary>
    /// Uses the per-user model path and the shared HttpClient; the other overload takes both as
    /// parameters.
    /// </summary>
    internal static Task InstallAsync(string? importPath,
        IProgress<double>? progress, CancellationToken cancellation)
        => InstallAsync(PictureExposedSkin.UserModelPath, importPath, Client, progress, cancellation);

    internal static async Task InstallAsync(string target, string? importPath,
        HttpClient client, IProgress<double>? progress, CancellationToken cancellation)
    {
        // Awaited before the try block, so Release in the finally runs only after the semaphore
        // was actually acquired.
        await Admission.WaitAsync(cancellation).ConfigureAwait(false);
        string staging = target + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // Caps the whole install at five minutes; the linked source still honours the caller's
            // cancellation.
            timeout.CancelAfter(TimeSpan.FromMinutes(5));
            CancellationToken token = timeout.Token;
            string folder = Path.GetDirectoryName(target)!;
            Directory.CreateDirectory(folder);

            if (importPath is null)
            {
                using HttpResponseMessage response = await client.GetAsync(DownloadUrl,
                    HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                // Content-Length is checked only when the server sends it; CopyModelAsync's byte
                // counts catch a mismatch otherwise.
                if (response.Content.Headers.ContentLength is { } remoteBytes &&
                    remoteBytes != ModelBytes)
                    throw new InvalidDataException("The download was not the expected model file.");
                await using Stream input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
                await CopyModelAsync(input, staging, progress, token).ConfigureAwait(false);
            }
            else
            {
                await using FileStream input = new(importPath, FileMode.Open, FileAccess.Read,
                    FileShare.Read, 81920, true);
                if (input.Length != ModelBytes)
                    throw new InvalidDataException("This file is not the supported ONNX model.");
                await CopyModelAsync(input, staging, progress, token).ConfigureAwait(false);
            }

            // -1 tells the listener that copying is done and verification has begun, not a
            // fraction.
            progress?.Report(-1);
            PictureExposedSkin.VerifyModelFile(staging);
            string apps = Path.Combine(AppContext.BaseDirectory, "Models");
            // The notice and license are taken from the application's Models folder and overwrite
            // any earlier copies beside the model.
            File.Copy(Path.Combine(apps, "ExposedSkin-NOTICE.txt"),
                Path.Combine(folder, "MODEL-SOURCE.txt"), true);
            File.Copy(Path.Combine(apps, "ExposedSkin-LICENSE.txt"),
                Path.Combine(folder, "Apache-2.0-LICENSE.txt"), true);
            token.ThrowIfCancellationRequested();
            // The overwriting move replaces a previously installed model with the verified file.
            File.Move(staging, target, true);
        }
        finally
        {
            // The nested finally releases the semaphore even if deleting the staging file throws.
            try { if (File.Exists(staging)) File.Delete(staging); }
            finally { Admission.Release(); }
        }
    }

    private static async Task CopyModelAsync(Stream input, string staging,
        IProgress<double>? progress, CancellationToken token)
    {
        // CreateNew fails rather than overwrite an existing file; the GUID in the staging name
        // keeps it unique.
        await using FileStream output = new(staging, FileMode.CreateNew, FileAccess.Write,
            FileShare.None, 81920, true);
        byte[] buffer = new byte[81920];
        long total = 0, reported = -1;
        int n;
        while ((n = await input.ReadAsync(buffer, token).ConfigureAwait(false)) != 0)
        {
            total += n;
            // Oversized input is rejected before the extra bytes are written.
            if (total > ModelBytes)
                throw new InvalidDataException("The model file is larger than expected.");
            await output.WriteAsync(buffer.AsMemory(0, n), token).ConfigureAwait(false);
            // Progress is reported once per whole MiB crossed, and the -1 start makes the first
            // chunk report; at 8,227,280 of 16,454,560 bytes it reports 0.5.
            long mb = total / (1024 * 1024);
            if (mb != reported)
            {
                reported = mb;
                progress?.Report(total / (double)ModelBytes);
            }
        }
        // Together with the check inside the loop, this makes the copy succeed only at exactly
        // ModelBytes.
        if (total != ModelBytes)
            throw new InvalidDataException("The model file is incomplete.");
    }
}

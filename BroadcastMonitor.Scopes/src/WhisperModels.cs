/*
 * Locates, downloads and checksum-verifies Whisper model files, plus an optional Intel NPU encoder
 * pair, under the local application data folder. Each download holds a per-path semaphore and
 * streams to a uniquely named .partial file with a byte cap. Only after a hash check is the file
 * moved to its final name, and leftovers are deleted in a finally block. Model files use SHA-1,
 * except Turbo, which uses SHA-256. The encoder zip and its two extracted files are checked
 * against SHA-256 values and expected sizes.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;

namespace BroadcastMonitor.Scopes;

/// <summary>Caches Whisper models below %LOCALAPPDATA% and verifies Whisper's upstream checksum after transfer before publishing.</summary>
internal static class WhisperModels
{
    internal const long MaxDownloadBytes = 512L * 1024 * 1024;
    /// <summary>
    /// ArchiveBytes is an upper bound for the zip, while XmlBytes and WeightsBytes must equal the
    /// zip entry lengths. Name is both the archive base name and the .xml base name.
    /// </summary>
    internal sealed record Encoder(string Name, string Hash, string WeightsHash, string ArchiveHash, long ArchiveBytes, long XmlBytes, long WeightsBytes);
    /// <summary>
    /// DownloadBytes caps the model transfer and defaults to 512 MiB, and ToString returns the
    /// display Name.
    /// </summary>
    internal sealed record Model(string Id, string Name, string Hash, long DownloadBytes = MaxDownloadBytes, Encoder? Npu = null)
    {
        public override string ToString() => Name;
    }
    internal static readonly Model Small = new(
        "small", "Small · 466 MiB", "55356645c2b361a969dfd0ef2c5a50d530afd8d5", MaxDownloadBytes,
        new("ggml-small-encoder", "2FBBC09C3DC8D295DFBAFE202D5EFD889B2D8559FFEEF0E4673945C4660D4CE7", "E7FB6B09B815FF06C3E2C53C60A2CB416819A56891C50BD26F5C8D94B458F710", "0EE82170C5A494061A25606A3BA7A4E5ADEA87A4BC3B5F1CA332ED4BE7C2A91C", 200_372_770, 587_573, 352_616_620));
    internal static readonly Model Turbo = new(
        "large-v3-turbo-q5_0", "Large v3 Turbo · 548 MiB", "394221709CD5AD1F40C46E6031CA61BCE88931E6E088C188294C6D5A55FFA7E2", 574_041_195,
        new("ggml-large-v3-turbo-encoder", "07E558C74C8F237047819D6D45C01B33B8A9E0FC5F7651310E7D19FE7D521BAE", "596A1087C4F9A066EB7CF230C6904A8BC0EE26AED2B2F5473035AAE08841E2CF", "4AAC1BE421C97F7DF8AA7D3E219511FD31820CC962B3D5D4BAEDA8A4964F97EC", 1_417_669_689, 1_534_975, 2_547_876_012));
    /// <summary>
    /// Only Small and Turbo carry an NPU encoder, and NpuEncoderPath dereferences Npu, so it cannot
    /// be used with Base.
    /// </summary>
    internal static readonly Model[] Choices = [Small, new("base", "Base · 142 MiB (faster)", "465707469ff3a37a2b9b8d8f89f2f99de7299dac"), Turbo];
    private static readonly HttpClient client = new() { Timeout = TimeSpan.FromMinutes(30) };
    /// <summary>
    /// One semaphore per destination path, compared case-insensitively; entries are created on
    /// demand and are never removed here.
    /// </summary>
    private static readonly ConcurrentDictionary<string,SemaphoreSlim> downloadLocks = new(StringComparer.OrdinalIgnoreCase);

    internal static string PathFor(Model model) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BroadcastMonitor", "SpeechModels", "ggml-" + model.Id + ".bin");
    /// <summary>
    /// Returns the .xml path; its weights sit beside it with the same name and a .bin extension,
    /// and Turbo uses a separate folder.
    /// </summary>
    internal static string NpuEncoderPath(Model model) => Path.Combine(Path.GetDirectoryName(PathFor(model))!, model == Turbo ? "IntelNpuTurbo" : "IntelNpu", model.Npu!.Name + ".xml");
    internal static bool NpuEncoderInstalled(Model model) => model.Npu is not null && File.Exists(NpuEncoderPath(model)) && File.Exists(Path.ChangeExtension(NpuEncoderPath(model), ".bin"));
    /// <summary>
    /// A marker file beside the Turbo encoder: TurboPrepared needs it as well as both encoder
    /// files, and a new encoder download deletes it.
    /// </summary>
    internal static string TurboReadyPath => NpuEncoderPath(Turbo) + ".prepared";
    internal static bool TurboPrepared => NpuEncoderInstalled(Turbo) && File.Exists(TurboReadyPath);

    /// <summary>
    /// Checks the model file first, without cancellation, then the encoder .xml and its .bin
    /// weights. The first mismatch throws IOException.
    /// </summary>
    internal static async Task VerifyNpuModelAsync(Model profile, string model, string encoder)
    {
        await VerifyModelAsync(profile, model, CancellationToken.None).ConfigureAwait(false);
        await VerifySha256Async(encoder, profile.Npu!.Hash).ConfigureAwait(false);
        await VerifySha256Async(Path.ChangeExtension(encoder, ".bin"), profile.Npu.WeightsHash).ConfigureAwait(false);
    }
    internal static async Task VerifyModelAsync(Model model, string path, CancellationToken token)
    {
        await using var file = File.OpenRead(path);
        // Turbo's Hash is a SHA-256 value and the others are SHA-1, and this comparison ignores
        // case.
        var digest = model == Turbo
            ? await SHA256.HashDataAsync(file, token).ConfigureAwait(false)
            : await SHA1.HashDataAsync(file, token).ConfigureAwait(false);
        if (!Convert.ToHexString(digest).Equals(model.Hash, StringComparison.OrdinalIgnoreCase)) throw new IOException("Whisper model checksum mismatch. Choose the matching model or download it again.");
    }
    private static async Task VerifySha256Async(string path, string expected, CancellationToken token = default)
    {
        await using var file = File.OpenRead(path);
        // This comparison is ordinal and case-sensitive, and ToHexString yields uppercase hex, so
        // expected values must be uppercase.
        if (Convert.ToHexString(await SHA256.HashDataAsync(file, token).ConfigureAwait(false)) != expected)
            throw new IOException("Whisper NPU encoder checksum mismatch. Download the encoder again.");
    }

    internal static async Task DownloadNpuEncoderAsync(Model model, IProgress<string> progress, CancellationToken token)
    {
        var encoder = model.Npu ?? throw new ArgumentException("This model has no Intel NPU encoder.", nameof(model));
        // The semaphore is acquired before the try block, so the finally only releases a lock this
        // call holds.
        var downloadLock = downloadLocks.GetOrAdd(NpuEncoderPath(model), _ => new(1, 1));
        await downloadLock.WaitAsync(token).ConfigureAwait(false);
        // The shared random suffix names the archive and both extracted files, so separate
        // attempts never write to the same temporary files.
        var target = NpuEncoderPath(model); var weights = Path.ChangeExtension(target, ".bin"); var suffix = "." + Guid.NewGuid().ToString("N") + ".partial"; var archivePath = target + ".zip" + suffix;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using var response = await client.GetAsync("https://huggingface.co/sandrohanea/whisper.net/resolve/v5/openvino/" + encoder.Name + ".zip", HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            // A declared Content-Length above the archive limit fails before the body is read. A
            // missing length passes, and CopyDownloadAsync enforces the same limit while
            // streaming.
            response.EnsureSuccessStatusCode(); if (response.Content.Headers.ContentLength > encoder.ArchiveBytes) throw new IOException("Whisper NPU encoder download exceeds the supported size.");
            await using (var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
            await using (var output = new FileStream(archivePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous))
                await CopyDownloadAsync(input, output, model, progress, token, encoder.ArchiveBytes).ConfigureAwait(false);
            progress.Report("Verifying Whisper NPU encoder"); await VerifySha256Async(archivePath, encoder.ArchiveHash, token).ConfigureAwait(false);
            // Both files are extracted only after the whole archive's hash has matched.
            using (var archive = ZipFile.OpenRead(archivePath)) { await Expand(archive, target, encoder.XmlBytes).ConfigureAwait(false); await Expand(archive, weights, encoder.WeightsBytes).ConfigureAwait(false); }
            // The prepared marker is removed before the new files replace the old ones, so
            // TurboPrepared stays false until the marker is recreated. The weights move before the
            // .xml, and both moves overwrite.
            token.ThrowIfCancellationRequested(); if (model == Turbo) File.Delete(TurboReadyPath); File.Move(weights + suffix, weights, true); File.Move(target + suffix, target, true);
        }
        finally { try { File.Delete(archivePath); File.Delete(weights + suffix); File.Delete(target + suffix); } finally { downloadLock.Release(); } }

        // Extracts the zip entry whose name matches the file name of path into path plus the
        // suffix. A missing entry or a length other than bytes throws, and the copy is capped at
        // bytes without progress reports.
        async Task Expand(ZipArchive archive, string path, long bytes)
        { var entry = archive.GetEntry(Path.GetFileName(path)); if (entry?.Length != bytes) throw new IOException("Whisper NPU encoder archive contents changed."); await using var source = entry!.Open(); await using var output = new FileStream(path + suffix, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous); await CopyDownloadAsync(source, output, model, null, token, bytes).ConfigureAwait(false); }
    }

    /// <summary>Verifies the official upstream artifact checksum before atomically publishing it.</summary>
    internal static async Task DownloadAsync(Model model, IProgress<string> progress, CancellationToken cancellation)
    {
        // The lock is taken before the try block, so the finally's Release always pairs with a
        // completed wait.
        var downloadLock = downloadLocks.GetOrAdd(PathFor(model), _ => new(1, 1));
        await downloadLock.WaitAsync(cancellation).ConfigureAwait(false);
        var target = PathFor(model);
        var temporary = target + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            // An existing file counts as done and is not re-verified, and the finally still
            // releases the lock.
            if (File.Exists(target)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using var response = await client.GetAsync("https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-" + model.Id + ".bin", HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // A missing Content-Length passes here, but the streaming cap below still applies.
            if (response.Content.Headers.ContentLength > model.DownloadBytes) throw new IOException("Model download exceeds the supported size.");
            await using var input = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous))
                await CopyDownloadAsync(input, output, model, progress, cancellation, model.DownloadBytes).ConfigureAwait(false);
            progress.Report("Verifying model download");
            await VerifyModelAsync(model, temporary, cancellation).ConfigureAwait(false);
            // Publishes only after verification. With overwrite false, the move throws if the
            // target appeared meanwhile, and the finally then removes the temporary file.
            File.Move(temporary, target, overwrite: false);
        }
        finally { try { if (File.Exists(temporary)) File.Delete(temporary); } finally { downloadLock.Release(); } }
    }
    /// <summary>
    /// Copies in 80 KiB blocks and throws IOException as soon as the total would pass maxBytes.
    /// </summary>
    internal static async Task CopyDownloadAsync(Stream input, Stream output, Model model, IProgress<string>? progress, CancellationToken cancellation, long maxBytes = MaxDownloadBytes)
    {
        var buffer = new byte[81920]; long total = 0, reported = -1; int read;
        while ((read = await input.ReadAsync(buffer, cancellation).ConfigureAwait(false)) > 0)
        {
            // Comparing read with the remaining allowance avoids computing total + read. With
            // maxBytes 100 and total 90, a 20-byte read throws before writing, leaving 90 bytes in
            // the output.
            if (read > maxBytes - total) throw new IOException("Model download exceeds the supported size.");
            await output.WriteAsync(buffer.AsMemory(0, read), cancellation).ConfigureAwait(false); total += read;
            // Reports only when the whole-MiB count changes, and reported starts at -1 so the
            // first block always reports. The denominator shown is the limit, not the actual size.
            var mb = total / 1_048_576; if (mb != reported) { reported = mb; progress?.Report($"Downloading {model.Id}: {total / 1_048_576.0:0.0} / {maxBytes / 1_048_576.0:0.0} MiB"); }
        }
    }
}

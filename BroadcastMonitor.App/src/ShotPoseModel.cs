using System.IO;
using System.IO.Compression;
using System.Net.Http;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

/// <summary>
/// The optional body-framing models: RTMPose Small and the YOLOX Tiny person detector, fetched as
/// OpenMMLab ONNX archives, unpacked under the names the shot evaluator loads and checked against
/// their recorded sizes and hashes before use.
/// </summary>
internal static class ShotPoseModel
{
    private const string ArchiveBase = "https://download.openmmlab.com/mmpose/v1/projects/rtmposev1/onnx_sdk/";
    private static readonly (string Archive, string Model)[] Archives =
    [
        ("rtmpose-s_simcc-body7_pt-body7_420e-256x192-acd4a1ef_20230504.zip", ShotPoseInference.PoseFile),
        ("yolox_tiny_8xb8-300e_humanart-6f3252f9.zip", ShotPoseInference.DetectorFile)
    ];
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromMinutes(10) };

    internal static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BroadcastMonitor", "Models", "ShotPose");
    private static string Preference => Path.Combine(Folder, "enabled.txt");

    internal static bool Installed
    {
        get
        {
            try { ShotPoseInference.VerifyFolder(Folder); return true; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { return false; }
        }
    }

    internal static void Restore()
    {
        if (File.Exists(Preference) && Installed) ShotPoseInference.Configure(Folder);
    }

    internal static void SetEnabled(bool enabled)
    {
        if (enabled && !Installed) throw new IOException("Install RTMPose Small before enabling it.");
        if (enabled) File.WriteAllText(Preference, "RTMPose Small");
        else File.Delete(Preference);
        ShotPoseInference.Configure(enabled ? Folder : null);
    }

    internal static async Task DownloadAsync(IProgress<string>? progress, CancellationToken cancellation)
    {
        Directory.CreateDirectory(Folder);
        foreach (var (archive, model) in Archives)
        {
            var archivePath = Path.Combine(Folder, archive);
            if (!File.Exists(archivePath))
            {
                progress?.Report("Downloading " + archive + "…");
                var partial = archivePath + ".partial";
                using (var response = await Client.GetAsync(ArchiveBase + archive, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    // The archives are about 20 MB each; anything far larger is not the expected file.
                    if (response.Content.Headers.ContentLength > 100_000_000) throw new InvalidDataException("The model archive is unexpectedly large.");
                    await using var file = File.Create(partial);
                    await response.Content.CopyToAsync(file, cancellation).ConfigureAwait(false);
                }
                File.Move(partial, archivePath, true);
            }
            progress?.Report("Unpacking " + model + "…");
            using var zip = ZipFile.OpenRead(archivePath);
            var entry = zip.Entries.SingleOrDefault(item => item.Name == "end2end.onnx")
                ?? throw new InvalidDataException(archive + " holds no ONNX model.");
            entry.ExtractToFile(Path.Combine(Folder, model), true);
        }
        progress?.Report("Checking the models…");
        ShotPoseInference.VerifyFolder(Folder);
        await Task.Run(() => ShotPoseInference.ProbeFolder(Folder), cancellation).ConfigureAwait(false);
    }
}

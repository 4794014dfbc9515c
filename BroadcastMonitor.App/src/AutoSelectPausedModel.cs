/*
 * Manages a downloadable segmentation model for the paused-picture feature. It pins two files to
 * one fixed revision, stores them in a per-user folder under LocalApplicationData, and records
 * preferences as marker files whose mere existence means on: enabled, prefer OpenVINO, and fast.
 * Each setter writes or deletes its marker, then hands the current folder and flags to
 * Scopes.PicturePausedSapiens.Configure. Restore replays the saved state. DownloadAsync passes the
 * file list, a prepare callback and WriteNotices to the shared installer.
 */
using System.IO;
using System.Net.Http;

namespace BroadcastMonitor.App;

internal static class AutoSelectPausedModel
{
    // Immutable Hugging Face revision.
    private const string Revision = "2d6b460e42ddb77c9694ca7787e9ca35e00cb9ce";
    internal const string SourcePage = "https://huggingface.co/WeReCooking/sapiens2-onnx/tree/" +
        Revision;
    internal const string LicensePage = "https://github.com/facebookresearch/sapiens2/blob/main/LICENSE.md";
    private const string FilesUrl = "https://huggingface.co/WeReCooking/sapiens2-onnx/resolve/" +
        Revision + "/seg/";
    private const string Profile = "sapiens2-0.4b-2d6b460e";
    private static string Root => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "BroadcastMonitor", "Models",
        "AutoSelect", "Paused");
    internal static string Folder => Path.Combine(Root, Profile);
    private static string Preference => Path.Combine(Root, "enabled.txt");
    private static string OpenVinoPreference => Path.Combine(Root, "prefer-openvino.txt");
    private static string FastPreference => Path.Combine(Root, "fast.txt");
    /// <summary>
    /// True only when every listed file name exists in Folder. File sizes are not compared here.
    /// </summary>
    internal static bool Installed =>
        Files.All(file => File.Exists(Path.Combine(Folder, file.Name)));
    internal static bool PreferOpenVino => File.Exists(OpenVinoPreference);
    internal static bool Fast => File.Exists(FastPreference);
    /// <summary>
    /// With fast off this is always the normal graph path. With fast on and the model installed,
    /// SapiensFastGraph.Prepare chooses the path. If that throws an IO or access error, the fast
    /// graph's file name in Folder is returned, whether or not that file exists.
    /// </summary>
    internal static string ProfileGraph
    {
        get
        {
            var normal = Path.Combine(Folder, "seg_0.4b_fp16.onnx");
            if (!Fast)
                return normal;
            try
            {
                if (Installed)
                    return Scopes.SapiensFastGraph.Prepare(normal);
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException)
            {
            }
            return Path.Combine(Folder, "broadcast-monitor-sapiens-fast-v1.onnx");
        }
    }

    /// <summary>
    /// The long timeout allows for the weight data file, which is listed at 813,395,582 bytes.
    /// </summary>
    private static readonly HttpClient Client = new()
    {
        Timeout = TimeSpan.FromMinutes(30),
    };

    private static readonly ObjectSelectionModelDownload.ModelFile[] Files =
    [
        new("seg_0.4b_fp16.onnx", FilesUrl + "seg_0.4b_fp16.onnx", 3_765_586),
        new("seg_0.4b_fp16.onnx.data", FilesUrl + "seg_0.4b_fp16.onnx.data",
            813_395_582),
    ];

    internal static Task<string> DownloadAsync(IProgress<string>? progress,
                                               CancellationToken cancellation)
    {
        // The flag is read once, before installing, so the prepare callback uses the value that
        // held when the download began.
        var prefer = PreferOpenVino;
        return ObjectSelectionModelDownload.InstallAsync(Root, Profile, Files, Client,
            (folder, token) => Scopes.PicturePausedSapiens.PrepareInstallAsync(
                folder, prefer, token), WriteNotices, progress, cancellation);
    }

    internal static void WriteNotices(string folder)
    {
        // The embedded license resource must be present in the assembly for the copy below to
        // work.
        using var source = typeof(AutoSelectPausedModel).Assembly.GetManifestResourceStream(
            "Sapiens2-LICENSE.md");
        using var destination = File.Create(Path.Combine(folder, "Sapiens2-LICENSE.md"));
        source!.CopyTo(destination);
        File.WriteAllText(Path.Combine(folder, "MODEL-SOURCE.txt"),
            "Sapiens2 0.4B FP16 community ONNX export.\n"
            + $"Source: {SourcePage}\n"
            + $"Upstream license: {LicensePage}\n"
            + "Broadcast Monitor changes the Reshape allowzero attribute on node_view_101 "
            + "for DirectML compatibility. The weights are unmodified.\n"
            + "Hardware profiling can create a separate "
            + "broadcast-monitor-sapiens-labels-v1.onnx graph with device-side ArgMax "
            + "and nonfinite-score validation. The verified source graph and weights "
            + "remain unchanged.\n"
            + "Fast Sapiens2 creates broadcast-monitor-sapiens-fast-v1.onnx with a "
            + "512x384 token grid and positional constants, retaining the original "
            + "input/output geometry and learned weights. Its compact output uses "
            + "broadcast-monitor-sapiens-fast-labels-v1.onnx. Small regions and "
            + "boundaries can be less accurate.\n");
    }

    internal static void Restore()
    {
        // Both conditions must hold. Otherwise nothing is configured and the current state is left
        // as it is.
        if (Installed && File.Exists(Preference))
            Scopes.PicturePausedSapiens.Configure(Folder, PreferOpenVino, Fast);
    }

    internal static void SetEnabled(bool enabled)
    {
        if (enabled)
        {
            // Root already exists when this passes, because Installed requires files beneath it.
            if (!Installed)
                throw new IOException("Install Sapiens2 before enabling it.");
            // The marker's content is the profile name, but only its existence is checked
            // elsewhere.
            File.WriteAllText(Preference, Profile);
        }
        else
        {
            File.Delete(Preference);
        }
        // Passing a null folder turns the feature off. Otherwise it is turned on with the stored
        // OpenVINO and fast flags.
        Scopes.PicturePausedSapiens.Configure(enabled ? Folder : null, PreferOpenVino, Fast);
    }

    internal static void SetPreferOpenVino(bool prefer)
    {
        if (prefer)
        {
            Directory.CreateDirectory(Root);
            File.WriteAllText(OpenVinoPreference, "OpenVINO");
        }
        else
        {
            File.Delete(OpenVinoPreference);
        }
        // Configure is only called while the feature is enabled, so toggling this preference never
        // enables it.
        if (Scopes.PicturePausedSapiens.Enabled)
            Scopes.PicturePausedSapiens.Configure(Folder, prefer, Fast);
    }

    internal static void SetFast(bool fast)
    {
        // Root is created up front, so both writing and deleting the marker have a directory to
        // work in.
        Directory.CreateDirectory(Root);
        if (fast)
            File.WriteAllText(FastPreference, "512x384");
        else
            File.Delete(FastPreference);
        // As with OpenVINO, a disabled feature only gets its marker updated. The new value applies
        // at the next Configure call.
        if (Scopes.PicturePausedSapiens.Enabled)
            Scopes.PicturePausedSapiens.Configure(Folder, PreferOpenVino, fast);
    }
}

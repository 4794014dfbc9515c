/*
 * Finds the directories for two optional native file sets, the TensorRT RTX provider and CUDA
 * Whisper. A folder next to the app is used when every required file is in it; otherwise a
 * per-user LocalAppData folder keyed by Version is used. The Available properties check the
 * required files in whichever folder was chosen, and WriteNotices copies the embedded license
 * resources out to a folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BroadcastMonitor.Scopes;

/// <summary>Discovers optional NVIDIA runtime directories without falling back to PATH.</summary>
internal static class NvidiaRuntimes
{
    /// <summary>
    /// This value also names the TensorRT engine cache root, so each runtime set gets its own
    /// folders.
    /// </summary>
    internal const string Version = "ort1244-trtrtx030-whisper191-cuda130-v1";
    static readonly string[] TensorFiles = ["onnxruntime_providers_nv_tensorrt_rtx.dll", "cudart64_12.dll",
        "tensorrt_rtx_1_5.dll", "tensorrt_onnxparser_rtx_1_5.dll", "tensorrt_plugins.dll"];
    /// <summary>
    /// These are relative paths, so the required layout inside the Whisper folder includes
    /// runtimes/cuda/win-x64.
    /// </summary>
    static readonly string[] WhisperFiles = new[] { "whisper.dll", "ggml-base-whisper.dll", "ggml-cpu-whisper.dll",
        "ggml-cuda-whisper.dll", "ggml-whisper.dll", "cublas64_13.dll", "cublasLt64_13.dll",
        "cudart64_13.dll" }.Select(file => $"runtimes/cuda/win-x64/{file}").ToArray();
    internal static string UserRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BroadcastMonitor", "Acceleration", Version);
    internal static string TensorRtDirectory => DirectoryFor("TensorRtRtx", TensorFiles);
    internal static string WhisperDirectory => DirectoryFor("WhisperCuda", WhisperFiles);
    /// <summary>
    /// Each read picks the directory again and checks every file on disk.
    /// </summary>
    internal static bool TensorRtAvailable => TensorFiles.All(file => File.Exists(Path.Combine(TensorRtDirectory, file)));
    internal static bool WhisperAvailable => WhisperFiles.All(file => File.Exists(Path.Combine(WhisperDirectory, file)));
    /// <summary>
    /// Each resource under the prefix becomes a file named by the rest of its name, for example
    /// "BroadcastMonitor.Nvidia.Licenses.X.txt" becomes Licenses/X.txt; File.Create overwrites
    /// existing files.
    /// </summary>
    internal static void WriteNotices(string root)
    {
        var assembly = typeof(NvidiaRuntimes).Assembly;
        var destinationRoot = Path.Combine(root, "Licenses");
        Directory.CreateDirectory(destinationRoot);
        foreach (var resource in assembly.GetManifestResourceNames().Where(name =>
            name.StartsWith("BroadcastMonitor.Nvidia.Licenses.", StringComparison.Ordinal)))
        {
            using var source = assembly.GetManifestResourceStream(resource)!;
            using var target = File.Create(Path.Combine(destinationRoot,
                resource["BroadcastMonitor.Nvidia.Licenses.".Length..]));
            source.CopyTo(target);
        }
    }
    static string DirectoryFor(string folder, string[] required)
    {
        var bundled = Path.Combine(AppContext.BaseDirectory, folder);
        // The choice is all or nothing: a partly filled bundled folder falls back to the user
        // root, which is returned even if it does not exist.
        return required.All(file => File.Exists(Path.Combine(bundled, file)))
            ? bundled : Path.Combine(UserRoot, folder);
    }
}

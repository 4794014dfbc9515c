/*
 * Lists the inference backends this machine can use and builds ONNX Runtime session options for a
 * chosen one. Discover starts from CPU and adds DirectML, OpenVINO, TensorRT, CUDA and AMD NPU
 * entries that probe as available. It then derives variants that differ in Id, Name, Method and
 * sometimes Backend. Options reads Backend and Method back to pick the execution provider and
 * flags. Selected passes a full path to the settable Selection hook and returns null when no hook
 * is set.
 */
using BroadcastMonitor.Core;
using Microsoft.ML.OnnxRuntime;
using System.Text.Json;
using System.IO;

namespace BroadcastMonitor.Scopes;

internal sealed record InferenceDevice(string Id, string Name, string Backend,
        string? HardwareId = null) {
    internal static readonly InferenceDevice Cpu = new("cpu", "CPU", "CPU");
    public string? Method { get; init; }

    public override string ToString() => Name;
    /// <summary>
    /// DirectML, TensorRT and CUDA entries map to gpu: plus HardwareId. OpenVINO GPU entries map to
    /// gpu: plus the last of at most four colon-separated parts, so GPU:abc gives gpu:abc. All
    /// other devices use their Id.
    /// </summary>
    internal string ResourceKey => Backend switch {
        "DirectML" or "TensorRT RTX" or "TensorRT RTX + CPU decoder" or "CUDA" => "gpu:" + HardwareId,
        "OpenVINO" or "OpenVINO shared buffer" when HardwareId?.StartsWith("GPU:", StringComparison.Ordinal) == true =>
            "gpu:" + HardwareId.Split(':', 4)[^1],
        _ => Id
    };
}

internal static class InferenceDevices {
    internal static Func<string, InferenceDevice>? Selection { get; set; }
    internal static Func<string, InferenceDevice, HardwareTrial>? MeasuredTrial { get; set; }
    internal static InferenceDevice? Selected(string path) => Selection?.Invoke(Path.GetFullPath(path));

    internal static InferenceDevice[] Discover() {
        var devices = new List<InferenceDevice> { InferenceDevice.Cpu };
        // A failure in any of these three probes is swallowed, leaving that backend out of the
        // list. The first DirectML option returned is skipped.
        try {
            foreach (ScopeGpuOption option in ScopeGpuSelection.InferenceOptions().Skip(1))
                devices.Add(new("dml:" + option.Id, "DirectML · " + option.Name, "DirectML", option.Id));
        } catch (Exception) { }
        try {
            devices.AddRange(IntelOpenVino.Devices());
        } catch (Exception) { }
        try {
            devices.AddRange(NvidiaTensorRt.Discover());
        } catch (Exception) { }
        if (NvidiaRuntimes.WhisperAvailable)
            devices.AddRange(NvidiaCudaDevices.Discover().Select(device => new InferenceDevice(
                "cuda:" + device.HardwareId, "CUDA · " + device.Name, "CUDA", device.HardwareId)));
        string? amdRuntime = WhisperAmdRuntime.ConfiguredDirectory;
        if (amdRuntime != null && WhisperAmdRuntime.IsAvailable(amdRuntime))
            devices.Add(new("amd-npu:" + Path.GetFullPath(amdRuntime), "AMD NPU · configured Whisper runtime",
                "AMD NPU", Path.GetFullPath(amdRuntime)));
        // Selects OpenVINO GPU entries whose last id part IntelGpuShared reports as integrated;
        // only these get responsive and shared-buffer variants.
        InferenceDevice[] profiled = devices.Where(device =>
            device.Backend == "OpenVINO" && device.HardwareId!.StartsWith("GPU:", StringComparison.Ordinal) &&
            IntelGpuShared.IsIntegrated(device.HardwareId.Split(':', 4)[^1])).ToArray();
        // Each selected device yields two shared-buffer variants, or none at all when
        // IntelGpuShared is unavailable.
        InferenceDevice[] shared = !IntelGpuShared.Available ? [] : profiled.SelectMany(device => new[] {
            device with {
                Id = device.Id + ":shared-v1", Name = device.Name + " · shared GPU input",
                Backend = "OpenVINO shared buffer", Method = "intel-shared-sapiens-v1"
            },
            device with {
                Id = device.Id + ":shared-responsive-v1", Name = device.Name + " · shared GPU input · responsive",
                Backend = "OpenVINO shared buffer", Method = "intel-shared-sapiens-responsive-v1"
            }
        }).ToArray();
        // The result lists base devices first, then responsive variants, then device-label
        // variants for DirectML, TensorRT RTX and every base OpenVINO GPU entry, then shared
        // variants. Each with copy keeps HardwareId, so a variant's ResourceKey matches its base
        // device's key.
        return [.. devices, .. profiled.Select(device => device with {
            Id = device.Id + ":responsive-v1", Name = device.Name + " · responsive",
            Method = "intel-gpu-responsive-v1"
        }), .. devices.Where(device => device.Backend is "DirectML" or "TensorRT RTX" ||
            device.Backend == "OpenVINO" && device.HardwareId!.StartsWith("GPU:", StringComparison.Ordinal))
            .Select(device => device with {
                Id = device.Id + ":device-labels-v1", Name = device.Name + " · device labels",
                Method = "sapiens-device-labels-v1"
            }), .. shared];
    }

    internal static SessionOptions Options(InferenceDevice device, bool sapiens = false,
            string? modelPath = null) {
        // Thread counts and sequential execution are the same for every backend. Sapiens models on
        // DirectML run with graph optimization disabled, and everything else runs with basic
        // optimization.
        var options = new SessionOptions {
            IntraOpNumThreads = 4, InterOpNumThreads = 1, EnableMemoryPattern = false,
            ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
            GraphOptimizationLevel = sapiens && device.Backend == "DirectML"
                ? GraphOptimizationLevel.ORT_DISABLE_ALL : GraphOptimizationLevel.ORT_ENABLE_BASIC,
            LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR
        };
        // Any failure below disposes the half-built options before rethrowing, so the caller owns
        // them only after a successful return.
        try {
            options.AddFreeDimensionOverrideByName("batch", 1);
            // Device-label variants outside DirectML and TensorRT RTX, which here means OpenVINO,
            // may not fall back to the CPU provider.
            if (device.Method == "sapiens-device-labels-v1" && device.Backend is not ("TensorRT RTX" or "DirectML"))
                options.AddSessionConfigEntry("session.disable_cpu_ep_fallback", "1");
            // CPU adds no provider. Any backend not named here, such as CUDA, AMD NPU or OpenVINO
            // shared buffer, throws InvalidDataException.
            if (device.Backend == "DirectML") {
                options.AppendExecutionProvider_DML(ScopeGpuSelection.GetDxgiIndex(device.HardwareId));
            } else if (device.Backend == "TensorRT RTX") {
                NvidiaTensorRt.Configure(options, device.HardwareId!, modelPath);
            } else if (device.Backend == "OpenVINO") {
                // Compiled models are cached under local application data. The responsive flag
                // comes from Method, and modelPath must be non-null for Sapiens sessions here.
                string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BroadcastMonitor", "OpenVINO", "Cache");
                if (!IntelOpenVino.TryConfigureDevice(options, device.HardwareId, cache, device.Method == "intel-gpu-responsive-v1",
                        sapiens && SapiensFastGraph.IsFastPath(modelPath!)))
                    throw new InvalidOperationException("The profiled OpenVINO device is unavailable.");
            } else if (device.Backend != "CPU")
                throw new InvalidDataException("Unsupported inference backend.");
            return options;
        } catch { options.Dispose(); throw; }
    }
}

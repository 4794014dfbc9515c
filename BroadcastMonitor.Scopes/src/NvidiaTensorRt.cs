/*
 * Registers the TensorRT RTX execution provider library with the shared ORT environment once,
 * under a lock, and only when every runtime file is present. Discover keeps the NVIDIA GPU EP
 * devices that map to a known GPU option which CUDA can also see, offers two inference choices for
 * each, and publishes a status in Error. Configure attaches the EP for one hardware id with a CUDA
 * ordinal and an engine cache that is specific to that hardware and model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.ML.OnnxRuntime;

namespace BroadcastMonitor.Scopes;

#pragma warning disable CS0618

/// <summary>TensorRT RTX EP registration; no provider DLL or GPU is touched before this is explicitly called.</summary>
internal static class NvidiaTensorRt
{
    /// <summary>
    /// The lock guards the registered flag and the one-time native load and registration.
    /// </summary>
    static readonly Lock Gate = new();
    static bool registered;
    internal static string Error { get; private set; }

    static OrtEnv EnvironmentWithProvider()
    {
        using var _ = Gate.EnterScope();
        // CUDA-only systems and CPU builds intentionally stay on the normal ORT catalog.
        if (!NvidiaRuntimes.TensorRtAvailable) return null;
        var environment = OrtEnv.Instance();
        if (!registered)
        {
            var directory = NvidiaRuntimes.TensorRtDirectory;
            // Windows must find the unpinned companion DLLs while registering the EP module.
            foreach (var file in new[] { "cudart64_12.dll", "tensorrt_rtx_1_5.dll",
                "tensorrt_onnxparser_rtx_1_5.dll", "tensorrt_plugins.dll" })
                NativeLibrary.Load(Path.Combine(directory, file), typeof(NvidiaTensorRt).Assembly,
                    DllImportSearchPath.UseDllDirectoryForDependencies);
            environment.RegisterExecutionProviderLibrary("nv_tensorrt_rtx",
                Path.Combine(directory, "onnxruntime_providers_nv_tensorrt_rtx.dll"));
            // This is set only after both steps succeed, so a throw in Load or Register means the
            // next call tries again.
            registered = true;
        }
        return environment;
    }
    static ScopeGpuOption Graphics(OrtEpDevice device)
    {
        var row = device.HardwareDevice.Metadata.Entries;
        // Prefer the LUID; fall back to the DXGI adapter number.
        return row.TryGetValue("LUID", out var luid) && long.TryParse(luid, out long value)
            ? ScopeGpuSelection.FindByLuid(value)
            : row.TryGetValue("DxgiAdapterNumber", out var adapter) && int.TryParse(adapter, out int index)
                ? ScopeGpuSelection.InferenceOptions().Skip(1)
                    .FirstOrDefault(option => ScopeGpuSelection.GetDxgiIndex(option.Id) == index)
                : null;
    }
    /// <summary>
    /// Accepts either spelling of the EP name, but only GPU hardware with vendor ID 0x10DE.
    /// </summary>
    static OrtEpDevice[] Devices(OrtEnv environment) => environment is null ? [] : [.. environment.GetEpDevices()
        .Where(device => (device.EpName.Equals("NvTensorRTRTXExecutionProvider", StringComparison.OrdinalIgnoreCase) ||
                          device.EpName == "nv_tensorrt_rtx") &&
                         device.HardwareDevice.Type == OrtHardwareDeviceType.GPU &&
                         device.HardwareDevice.VendorId == 0x10DE)];
    internal static InferenceDevice[] Discover()
    {
        try
        {
            var environment = EnvironmentWithProvider();
            var devices = Devices(environment);
            // GPUs that CUDA cannot see are dropped, because Configure has to resolve a CUDA
            // ordinal for the chosen GPU.
            var accessible = NvidiaCudaDevices.Discover().Select(device => device.HardwareId).ToHashSet();
            var options = devices.Select(device => (Device: device, Graphics: Graphics(device)))
                .Where(pair => pair.Graphics is not null && accessible.Contains(pair.Graphics.Id))
                .Select(pair => new InferenceDevice("trtrtx:" + pair.Graphics.Id,
                    "TensorRT RTX · " + pair.Graphics.Name, "TensorRT RTX",
                    pair.Graphics.Id)).ToArray();
            // Error is set only when the provider is loaded but no GPU qualifies; otherwise it is
            // cleared.
            Error = environment is not null && options.Length == 0
                ? "No compatible, CUDA-visible TensorRT RTX GPU is available." : null;
            // Each GPU yields a pair, and the second name reuses the first without its prefix; for
            // example, "TensorRT RTX · GPU A" becomes "TensorRT RTX + CPU decoder · GPU A".
            return [.. options.SelectMany(device => new[] { device, new InferenceDevice(
                "trtrtx-cpu-decoder:" + device.HardwareId,
                "TensorRT RTX + CPU decoder · " + device.Name["TensorRT RTX · ".Length..],
                "TensorRT RTX + CPU decoder", device.HardwareId) })];
        }
        catch (Exception exception) { Error = exception.Message; throw; }
    }
    internal static void Configure(SessionOptions options, string hardwareId, string modelPath)
    {
        var environment = EnvironmentWithProvider();
        // This also throws when the runtime files are missing, since Devices is then empty, or
        // when two EP devices map to the same id.
        var device = Devices(environment).SingleOrDefault(device => Graphics(device)?.Id == hardwareId)
            ?? throw new InvalidOperationException("TensorRT RTX could not find the selected NVIDIA GPU.");
        // An incompatible cached engine must compile again. Exact hardware/model identity is included.
        var model = modelPath is null ? null : new FileInfo(modelPath);
        // File size and last-write ticks are part of the key, so replacing the model changes the
        // hash and starts a new cache folder; a null or missing model leaves that part empty.
        var fingerprint = $"{hardwareId}|{modelPath}|{(model?.Exists == true ? $"{model.Length}:{model.LastWriteTimeUtc.Ticks}" : "")}";
        var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BroadcastMonitor", "TensorRtRtx", NvidiaRuntimes.Version,
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint))));
        Directory.CreateDirectory(cache);
        // Do not silently hide a TensorRT failure behind the desktop CUDA/CPU providers.
        options.AddSessionConfigEntry("session.disable_cpu_ep_fallback", "1");
        options.AppendExecutionProvider(environment, [device], new Dictionary<string, string>
        {
            // The TensorRT DXGI adapter index is display-ordered; CUDA owns this ordinal.
            ["device_id"] = NvidiaCudaDevices.Resolve(hardwareId).Ordinal.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["nv_runtime_cache_path"] = cache,
            ["enable_cuda_graph"] = "0",
        });
    }
}
#pragma warning restore CS0618

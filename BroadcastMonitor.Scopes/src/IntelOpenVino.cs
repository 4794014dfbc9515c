/*
 * Registers the OpenVINO execution-provider plugin with the ONNX Runtime environment and lists its
 * Intel GPU and NPU devices. Each device gets an identity string, and configuration finds a device
 * again by that same identity. Configure turns the latency, priority and cache choices into a
 * per-device-type load_config JSON and disables CPU fallback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Microsoft.ML.OnnxRuntime;

namespace BroadcastMonitor.Scopes;

internal static class IntelOpenVino {
    /// <summary>
    /// Guarded by Registration, so the plugin is registered at most once per process.
    /// </summary>
    private static bool registered;

    private static OrtEnv? EnvironmentWithProvider() {
        var env = OrtEnv.Instance();
        using (Registration.EnterScope()) {
            if (!registered) {
                string path = Path.Combine(AppContext.BaseDirectory, "OpenVINO",
                    "onnxruntime_providers_openvino_plugin.dll");
                // Returns without setting the flag when the plugin is absent, so a later call will
                // try to register again.
                if (!File.Exists(path)) return null;
                env.RegisterExecutionProviderLibrary("BroadcastMonitorOpenVINO", path);
                registered = true;
            }
        }
        return env;
    }

    private static ScopeGpuOption? Graphics(OrtEpDevice device) {
        if (device.HardwareDevice.Type != OrtHardwareDeviceType.GPU) return null;
        // Pads both ids to eight hex digits, so vendor 0xAB and device 0x12 give
        // "000000AB:00000012:".
        string prefix = $"{device.HardwareDevice.VendorId:X8}:{device.HardwareDevice.DeviceId:X8}:";
        var candidates = ScopeGpuSelection.InferenceOptions().Skip(1).Where(option => option.Id.StartsWith(prefix, StringComparison.Ordinal)).ToArray();
        // An adapter number in the metadata picks the candidate with that DXGI index. Without one,
        // a match is made only when exactly one candidate exists.
        if (device.HardwareDevice.Metadata.Entries.TryGetValue("DxgiAdapterNumber", out var raw) && int.TryParse(raw, out int index))
            return candidates.FirstOrDefault(option => ScopeGpuSelection.GetDxgiIndex(option.Id) == index);
        return candidates.Length == 1 ? candidates[0] : null;
    }

    /// <summary>
    /// Drops four keys, sorts the rest ordinally and joins them, so {B=2, LUID=x, A=1} becomes
    /// "A=1|B=2".
    /// </summary>
    internal static string StableMetadata(IReadOnlyDictionary<string, string> metadata) =>
        string.Join("|", metadata.Where(pair => pair.Key is not ("LUID" or "DxgiAdapterNumber" or "DxgiHighPerformanceIndex" or "DxgiVideoMemory"))
            .OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => pair.Key + "=" + pair.Value));

    /// <summary>
    /// Devices and TryConfigureDevice both compute this string and compare it exactly, so any
    /// change alters every stored identity.
    /// </summary>
    private static string Identity(OrtEpDevice device)
        => $"{device.HardwareDevice.Type}:{device.HardwareDevice.VendorId:X}:{device.HardwareDevice.DeviceId:X}:" + (Graphics(device)?.Id ?? StableMetadata(device.HardwareDevice.Metadata.Entries));

    private static OrtEpDevice[] IntelDevices(OrtEnv? environment) => environment is null ? [] : environment.GetEpDevices().Where(device =>
        device.EpName == "OpenVINOExecutionProvider" && device.HardwareDevice.VendorId == 0x8086 &&
        device.HardwareDevice.Type is OrtHardwareDeviceType.GPU or OrtHardwareDeviceType.NPU).ToArray();

    internal static InferenceDevice[] Devices() => IntelDevices(EnvironmentWithProvider()).Select(device =>
        new InferenceDevice("ov:" + Identity(device), "OpenVINO · " + DeviceName(device), "OpenVINO", Identity(device))).ToArray();

    private static string DeviceName(OrtEpDevice device)
        => Graphics(device)?.Name ?? "Intel " + device.HardwareDevice.Type + " · " + device.HardwareDevice.DeviceId.ToString("X");

    /// <summary>
    /// SingleOrDefault throws if two devices produce the same identity. A null environment yields
    /// no devices, so the method returns false before environment is used.
    /// </summary>
    internal static bool TryConfigureDevice(SessionOptions options, string identity, string? cacheDirectory, bool responsive = false, bool prioritize = false) {
        var environment = EnvironmentWithProvider();
        OrtEpDevice? device = IntelDevices(environment).SingleOrDefault(candidate => Identity(candidate) == identity);
        if (device is null) return false;
        Configure(options, environment!, device, cacheDirectory, responsive, prioritize);
        return true;
    }

    internal static bool TryConfigure(SessionOptions options, OrtHardwareDeviceType type, string? cacheDirectory = null, bool prioritize = false) {
        var environment = EnvironmentWithProvider();
        if (environment is null) return false;
        OrtEpDevice? device = environment.GetEpDevices().FirstOrDefault(candidate =>
            candidate.EpName == "OpenVINOExecutionProvider" && candidate.HardwareDevice.Type == type &&
            candidate.HardwareDevice.VendorId == 0x8086);
        if (device is null) return false;
        Configure(options, environment, device, cacheDirectory, prioritize: prioritize);
        return true;
    }

    private static void Configure(SessionOptions options, OrtEnv environment, OrtEpDevice device, string? cacheDirectory,
        bool responsive = false, bool prioritize = false) {
        // Responsive takes precedence over prioritize. Prioritize is silently ignored on an NPU,
        // while responsive on an NPU throws.
        var provider = new Dictionary<string, string> { ["PERFORMANCE_HINT"] = "LATENCY" };
        if (responsive) {
            if (device.HardwareDevice.Type != OrtHardwareDeviceType.GPU) throw new InvalidDataException("Responsive GPU properties cannot be used on an NPU.");
            provider["NUM_STREAMS"] = "1"; provider["GPU_QUEUE_PRIORITY"] = "LOW"; provider["GPU_QUEUE_THROTTLE"] = "LOW";
        } else if (prioritize && device.HardwareDevice.Type == OrtHardwareDeviceType.GPU) {
            provider["NUM_STREAMS"] = "1"; provider["GPU_QUEUE_PRIORITY"] = "HIGH"; provider["GPU_QUEUE_THROTTLE"] = "HIGH";
        }
        if (cacheDirectory is not null) {
            Directory.CreateDirectory(cacheDirectory);
            provider["CACHE_DIR"] = cacheDirectory;
        }
        // With CPU fallback disabled, nodes the device cannot run make session creation fail
        // instead of running on the CPU.
        options.AddSessionConfigEntry("session.disable_cpu_ep_fallback", "1");
        // The JSON is keyed by device type, for example
        // {"GPU":{"PERFORMANCE_HINT":"LATENCY","NUM_STREAMS":"1",...}}.
        options.AppendExecutionProvider(environment, [device], new Dictionary<string, string> {
            ["load_config"] = JsonSerializer.Serialize(new Dictionary<string, Dictionary<string, string>> {
                [device.HardwareDevice.Type.ToString()] = provider }) });
    }

    private static readonly Lock Registration = new();
}

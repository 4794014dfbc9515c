using System.IO;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// The inference backend choice shared by faces and speech: the manual setting, read from both the
/// backend value and the older "prefer Intel NPU" flag, and in Auto whether the calibration
/// profile measured the Intel NPU as the device to use.
/// </summary>
internal static class BackendCalibration
{
    /// <summary>An undefined value reads as Auto; Auto with the old NPU flag reads as Intel NPU.</summary>
    internal static InferenceBackend ResolveManual(InferenceBackend backend, bool preferIntelNpu) =>
        !Enum.IsDefined(backend) ? InferenceBackend.Auto
        : backend == InferenceBackend.Auto && preferIntelNpu ? InferenceBackend.IntelNpu
        : backend;

    /// <summary>The program's calibration verdict for a workload (and model), set once its profiles are prepared.</summary>
    internal static Func<CalibrationWorkload, string?, bool>? Calibrated;

    /// <summary>
    /// True when an Intel NPU is present and calibration favours it for the workload, or the
    /// profiled device for the model is OpenVINO on that NPU.
    /// </summary>
    internal static bool UseIntelNpu(CalibrationWorkload workload, string? modelPath = null)
    {
        if (!HasIntelNpu()) return false;
        if (Calibrated?.Invoke(workload, modelPath) == true) return true;
        var device = modelPath is null ? null : InferenceDevices.Selected(modelPath);
        return device is { Backend: "OpenVINO" } && device.HardwareId?.StartsWith("NPU:", StringComparison.Ordinal) == true;
    }

    internal static bool HasIntelNpu()
    {
        try { return IntelOpenVino.Devices().Any(device => device.HardwareId?.StartsWith("NPU:", StringComparison.Ordinal) == true); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or IOException
            or InvalidOperationException or TypeInitializationException or Microsoft.ML.OnnxRuntime.OnnxRuntimeException) { return false; }
    }

    /// <summary>How long a calibration worker may run: Whisper's first NPU compile is the slow one.</summary>
    internal static TimeSpan WorkerTimeout(CalibrationWorkload workload) => workload == CalibrationWorkload.WhisperSmall
        ? WhisperNpuWorker.SmallSetupTimeout + TimeSpan.FromMinutes(2)
        : TimeSpan.FromMinutes(3);
}

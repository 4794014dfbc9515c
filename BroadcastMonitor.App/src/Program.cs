using System.IO;
using System.Text.Json;
using BroadcastMonitor.Scopes;
using Velopack;

namespace BroadcastMonitor.App;

/// <summary>
/// The program's entry: startup timing from the first managed line, the worker processes the
/// program starts of itself (--backend-calibration, --hardware-profile), the installer's hooks,
/// then the WPF application.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        StartupTiming.Start(args);
        var calibration = Array.IndexOf(args, "--backend-calibration");
        if (calibration >= 0) return BackendCalibrationWorker.Run(calibration + 1 < args.Length ? args[calibration + 1] : "");
        var profile = Array.IndexOf(args, "--hardware-profile");
        if (profile >= 0 && profile + 1 < args.Length) return HardwareProfiles.RunWorker(args[profile + 1]);
        // Uninstalling removes the djpmonitor:// link registration the program made for this user.
        VelopackApp.Build().OnBeforeUninstallFastCallback(_ => AppProtocol.Unregister()).Run();
        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}

/// <summary>
/// The --backend-calibration worker CalibrationProfiles starts: times a workload's models on the
/// CPU and on the Intel NPU and writes the CalibrationResult as JSON; progress lines go to the
/// error stream. Exit code 1 with the reason on the error stream when the workload can't be timed.
/// </summary>
internal static class BackendCalibrationWorker
{
    internal static int Run(string workload)
    {
        try
        {
            if (!Enum.TryParse<CalibrationWorkload>(workload, out var parsed) || !Enum.IsDefined(parsed))
                throw new ArgumentException($"Unknown calibration workload '{workload}'.");
            Console.Out.Write(JsonSerializer.Serialize(Measure(parsed, InferenceDevices.Discover(), HardwareProfiles.Measure,
                message => Console.Error.WriteLine("Calibration progress: " + message))));
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.GetBaseException().Message);
            return 1;
        }
    }

    /// <summary>
    /// Sums each model's timing on the CPU and on the first Intel NPU; the NPU is chosen only when
    /// it ran every model and is not slower than the CPU.
    /// </summary>
    internal static CalibrationResult Measure(CalibrationWorkload workload, IReadOnlyList<InferenceDevice> devices,
        Func<HardwareProfileModel, InferenceDevice, HardwareTrial> measure, Action<string> progress)
    {
        var directory = Path.Combine(AppContext.BaseDirectory, "Models");
        HardwareProfileModel Model(string name, string file, HardwareModelKind kind) => new(name, Path.Combine(directory, file), kind, [Path.Combine(directory, file)]);
        HardwareProfileModel[] models = workload switch
        {
            CalibrationWorkload.Faces =>
            [
                Model("YuNet face detection", "face_detection_yunet_2023mar.onnx", HardwareModelKind.YuNet),
                Model("Face landmarks", "face_landmarker_Nx3x256x256.onnx", HardwareModelKind.Landmarks),
                Model("SFace recognition", "face_recognition_sface_2021dec.onnx", HardwareModelKind.SFace)
            ],
            _ => throw new NotSupportedException("Whisper models are calibrated by the transcription runtime, which is not installed.")
        };
        CalibrationTiming? Time(InferenceDevice device)
        {
            CalibrationTiming total = new(0, 0, 0);
            foreach (var model in models)
            {
                progress($"{model.Name} on {device.Name}");
                HardwareTrial trial;
                try { trial = measure(model, device); }
                catch (Exception ex) when (ex is not OutOfMemoryException) { progress($"{model.Name} failed on {device.Name}: {ex.Message}"); return null; }
                if (trial.Timing is not { } timing) return null;
                total = new(total.SetupMs + timing.SetupMs, total.MedianMs + timing.MedianMs, total.WorstMs + timing.WorstMs);
            }
            return total;
        }
        var cpu = Time(InferenceDevice.Cpu);
        var npuDevice = devices.FirstOrDefault(device => device.Backend == "OpenVINO" && device.HardwareId?.StartsWith("NPU:", StringComparison.Ordinal) == true);
        var npu = npuDevice is null ? null : Time(npuDevice);
        var reason = npuDevice is null ? "No Intel NPU was found"
            : npu is null ? "Intel NPU could not run every model"
            : cpu is not null && npu.MedianMs > cpu.MedianMs ? "The CPU was faster" : null;
        return new(cpu, npu, reason);
    }
}

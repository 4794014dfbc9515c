/*
 * Describes ONNX models that are benchmarked across inference devices. HardwareProfileModel
 * decides which device and backend pairs a model kind may use and gives its input size.
 * ProfiledModelSession.Open checks the model files, may swap in a prepared graph, and builds the
 * session with per-kind handling. HardwareTrial records one device's timing result, and Fastest
 * keeps only reliable trials and picks the one with the lowest median, then the lowest worst time.
 */
using BroadcastMonitor.Core;
using System.Text.Json;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System.IO;

namespace BroadcastMonitor.Scopes;

internal sealed record HardwareProfileModel(
    String Name,
    String Path,
    HardwareModelKind Kind,
    String[] Assets)
{
    internal Boolean Segmentation => Kind is HardwareModelKind.MediaPipe or HardwareModelKind.Sapiens2;

    internal Boolean Whisper => Kind is HardwareModelKind.WhisperSmall or HardwareModelKind.WhisperBase or HardwareModelKind.WhisperTurbo;

    /// <summary>
    /// Kinds not listed default to 768. Because Height falls back to Width, most kinds are square;
    /// YuNet is 640x384, RtmPoseSmall is 192x256 and Sapiens2 is 768x1024.
    /// </summary>
    internal Int32 Width => Kind switch
    {
        HardwareModelKind.YuNet => 640,
        HardwareModelKind.RtmPoseSmall => 192,
        HardwareModelKind.ShotPersonDetector => 416,
        HardwareModelKind.Landmarks or HardwareModelKind.MediaPipe => 256,
        HardwareModelKind.SFace => 112,
        _ => 768,
    };

    internal Int32 Height => Kind switch
    {
        HardwareModelKind.YuNet => 384,
        HardwareModelKind.RtmPoseSmall => 256,
        HardwareModelKind.Sapiens2 => 1024,
        _ => Width,
    };

    internal Boolean Supports(InferenceDevice device)
    {
        // Pose and person-detector models accept only plain devices that have no Method, on the
        // CPU, DirectML or OpenVINO backends.
        if (this.Kind is HardwareModelKind.RtmPoseSmall or HardwareModelKind.ShotPersonDetector)
        {
            return device.Method is null && device.Backend is "CPU" or "DirectML" or "OpenVINO";
        }

        // Arms are tried in order, so the Whisper and MobileSam guards must stay above the general
        // null arm. The Intel responsive method needs an OpenVINO GPU and a kind ordered at or
        // before YuNet in the enum.
        return device.Method switch
        {
            "intel-gpu-responsive-v1" => device.Backend == "OpenVINO"
                && device.HardwareId?.StartsWith("GPU:", StringComparison.Ordinal) == true
                && this.Kind <= HardwareModelKind.YuNet,
            null when this.Whisper => device.Backend is "CPU" or "CUDA"
                || (device.Backend == "OpenVINO"
                    && device.HardwareId.StartsWith("NPU:", StringComparison.Ordinal)
                    && this.Assets.Any(asset => asset.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    && WhisperNpuWorker.RuntimeAvailable) || (this.Kind is HardwareModelKind.WhisperSmall
                    && device.Backend == "AMD NPU"
                    && this.Assets.Any(asset => asset.EndsWith(".rai", StringComparison.OrdinalIgnoreCase))),
            null when this.Kind == HardwareModelKind.MobileSam => device.Backend is "CPU"
                or "DirectML" or "TensorRT RTX + CPU decoder",
            null => device.Backend is not "AMD NPU" and not "CUDA" and not "TensorRT RTX + CPU decoder",
            "sapiens-device-labels-v1" when this.Kind == HardwareModelKind.Sapiens2 =>
                device.Backend is "DirectML" or "TensorRT RTX" or "OpenVINO",
            _ when this.Kind == HardwareModelKind.Sapiens2 => device.Backend == "OpenVINO shared buffer"
                && device.Method is "intel-shared-sapiens-v1" or "intel-shared-sapiens-responsive-v1",
            _ => false,
        };
    }
}

internal static class ProfiledModelSession
{
    internal static InferenceSession Open(HardwareProfileModel model, InferenceDevice device)
    {
        // Starts as the model file, but Sapiens compact labels replace it with the prepared label
        // graph. The options and the Sapiens session are then built from that graph.
        var graph = model.Path;
        if (model.Kind is HardwareModelKind.RtmPoseSmall or HardwareModelKind.ShotPersonDetector)
        {
            ShotPoseInference.VerifyModelFile(graph, model.Kind);
        }

        if (device.Method == "sapiens-device-labels-v1")
        {
            if (!model.Supports(device))
            {
                throw new InvalidDataException("Compact device labels are only supported for Sapiens2.");
            }

            PicturePausedSapiens.VerifyInstalled(Path.GetDirectoryName(model.Path)!, CancellationToken.None);
            graph = SapiensLabelGraph.Prepare(model.Path);
        }

        // The options are disposed when Open returns, after whichever session the switch below
        // creates.
        using var options = InferenceDevices.Options(device, model.Kind == HardwareModelKind.Sapiens2, graph);

        InferenceSession OpenMediaPipe()
        {
            // MediaPipe always loads from the model path, never from the prepared graph.
            PictureExposedSkin.VerifyModelFile(model.Path);
            return new(model.Path, options);
        }

        InferenceSession OpenSapiens()
        {
            PicturePausedSapiens.VerifyInstalled(Path.GetDirectoryName(model.Path)!, CancellationToken.None);
            // Only DirectML with compact labels gets the profiled check below. All other Sapiens
            // devices open the graph directly.
            if (device.Backend != "DirectML" || device.Method != "sapiens-device-labels-v1")
            {
                return new(graph, options);
            }

            // A fresh GUID in the prefix keeps the profile files of different opens from colliding
            // in the temp folder.
            options.ProfileOutputPathPrefix = Path.Combine(
                Path.GetTempPath(),
                "BroadcastMonitor-compact-" + Guid.NewGuid().ToString("N"));
            options.EnableProfiling = true;
            var session = new InferenceSession(graph, options);
            String? profile = null;
            var accepted = false;
            try
            {
                try
                {
                    // Single throws unless the graph has exactly one input. A zero-filled NCHW
                    // tensor is run once, for example 1x3x1024x768 for Sapiens2.
                    var inputName = session.InputMetadata.Keys.Single();
                    var dimensions = new[] { 1, 3, model.Height, model.Width };
                    using var values = session.Run(
                        [NamedOnnxValue.CreateFromTensor(inputName, new DenseTensor<Single>(dimensions))]);
                    SapiensLabelGraph.ReadLabels(values, model.Height, model.Width);
                }
                finally
                {
                    // Profiling is ended in the finally block, so the profile path is captured
                    // even when the run throws, and the file can still be deleted.
                    profile = session.EndProfiling();
                }

                using var document = JsonDocument.Parse(File.ReadAllText(profile));
                // Any exception here leaves accepted false, so the session below is disposed
                // instead of returned.
                SapiensLabelGraph.VerifyDirectMlPlacement(document.RootElement);
                accepted = true;
                return session;
            }
            finally
            {
                // On success the caller owns the returned session. On any failure it is disposed
                // here.
                if (!accepted)
                {
                    session.Dispose();
                }

                if (profile is not null)
                {
                    try
                    {
                        File.Delete(profile);
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
                }
            }
        }

        return model.Kind switch
        {
            HardwareModelKind.YuNet => new(FaceOnnxGraph.ForYuNet(File.ReadAllBytes(model.Path), model.Width, model.Height), options),
            HardwareModelKind.SFace => new(FaceOnnxGraph.ForSFace(File.ReadAllBytes(model.Path)), options),
            HardwareModelKind.MediaPipe => OpenMediaPipe(),
            HardwareModelKind.Sapiens2 => OpenSapiens(),
            _ => new(model.Path, options),
        };
    }
}

internal sealed record HardwareTrial(
    InferenceDevice Device,
    CalibrationTiming? Timing,
    String? Error)
{
    public String TimingBoundary { get; init; } = "Legacy / unspecified";

    public Double? P95Ms { get; init; }

    public Double? MeanMs { get; init; }

    public Int32? Iterations { get; init; }

    public DateTimeOffset? MeasuredUtc { get; init; }

    /// <summary>
    /// Mean time is preferred: a 20 ms mean gives 50 per second. Without a mean, the median is
    /// used, so a 25 ms median gives 40. Either path needs Timing to be present.
    /// </summary>
    internal Double? OutputsPerSecond => Timing is not null && MeanMs is { } milliseconds && milliseconds > 0 && Double.IsFinite(milliseconds)
            ? 1000 / milliseconds
            : Timing is not null && Timing.MedianMs > 0 && Double.IsFinite(Timing.MedianMs) ? 1000 / Timing.MedianMs : null;

    internal Boolean EstimatedThroughput => MeanMs is null;

    /// <summary>
    /// A trial is reliable when it has no error, all timings are finite, and median ≤ p95 ≤ worst.
    /// When P95Ms is missing, worst stands in as p95 and must be at most three times the median. A
    /// measured P95 may reach max(5, 3×median), so a 1 ms median with a 4 ms P95 passes.
    /// </summary>
    internal Boolean Reliable => this is
    {
        Error: null,
        Timing:
        {
            SetupMs: >= 0,
            MedianMs: > 0,
            WorstMs: > 0,
        },
    }
    && Double.IsFinite(Timing.SetupMs)
    && Double.IsFinite(Timing.MedianMs)
    && Double.IsFinite(Timing.WorstMs)
    && Timing.WorstMs >= Timing.MedianMs
    && (P95Ms ?? Timing.WorstMs) is var p95
    && Double.IsFinite(p95) && p95 >= Timing.MedianMs && p95 <= Timing.WorstMs
    && p95 <= (P95Ms is null ? Timing.MedianMs * 3 : Math.Max(5, Timing.MedianMs * 3));

    /// <summary>
    /// Null and unreliable trials are dropped, and ties on median are broken by worst time. Returns
    /// null when no trial qualifies.
    /// </summary>
    internal static HardwareTrial? Fastest(IEnumerable<HardwareTrial> trials)
    {
        return trials.Where(trial => trial?.Reliable == true)
            .OrderBy(trial => trial.Timing!.MedianMs)
            .ThenBy(trial => trial.Timing!.WorstMs)
            .FirstOrDefault();
    }
}

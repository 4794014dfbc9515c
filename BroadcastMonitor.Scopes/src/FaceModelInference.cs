/*
 * Runs an ONNX face model on an input blob through a fixed fallback order. It tries a profiled
 * device session when profiling is on, then an NPU session, then a GPU session when requested, and
 * finally OpenCV's DNN module on the CPU. Each accelerated session is created lazily on first use.
 * Any exception from creating or running it, or from output validation, disposes it, marks it
 * failed so it is not tried again, and records the message in FallbackReason. The CPU path has no
 * fallback, so its exceptions reach the caller.
 */
using BroadcastMonitor.Core;
using OpenCvSharp;
using OpenCvSharp.Dnn;
using System.Runtime.InteropServices;
using System.IO;

namespace BroadcastMonitor.Scopes;

internal sealed class FaceModelInference : IDisposable
{
    internal const string PrototypeEnvironmentVariable = "BROADCASTMONITOR_FACE_GPU";
    private readonly bool requested;
    private readonly string fileName, path;
    private readonly int size;
    /// <summary>
    /// Expected length of each output array, compared without regard to order.
    /// </summary>
    private readonly int[] outputSizes;
    private readonly Func<IFaceModelSession> createGpu;
    private readonly bool useNpu;
    private readonly bool useProfile;
    private IFaceModelSession npu, gpu;
    private Net cpu;
    private IFaceModelSession profiled;
    private InferenceDevice profiledDevice;
    private bool profileChecked, profileFailed;
    private bool npuFailed, gpuFailed, disposed;
    public FaceModelInference(string fileName, int size, int[] outputSizes, bool? useGpu = null,
        Func<IFaceModelSession> createGpu = null, bool useNpu = false, bool useProfile = false)
    {
        this.fileName = fileName; this.size = size; this.outputSizes = outputSizes;
        this.createGpu = createGpu; this.useNpu = useNpu; this.useProfile = useProfile;
        // An explicit useGpu wins; otherwise GPU is requested only when the environment variable
        // equals exactly "1".
        requested = (useGpu ?? Environment.GetEnvironmentVariable(PrototypeEnvironmentVariable) == "1");
        // Model files resolve to the Models folder under the application base directory.
        path = Path.Combine(AppContext.BaseDirectory, "Models", this.fileName);
    }
    /// <summary>
    /// Active sessions are reported before pending ones, and a failure of any kind shows as CPU
    /// fallback once nothing else applies.
    /// </summary>
    public string BackendStatus => profiled != null ? profiledDevice.Name
        : npu != null ? "Intel NPU" : gpu != null ? "DirectML GPU" :
        useNpu && !npuFailed ? "NPU pending" :
        requested && !gpuFailed ? "GPU pending" : npuFailed || gpuFailed || profileFailed ? "CPU fallback" : "CPU";
    public string FallbackReason { get; private set; }

    public float[][] Run(Mat blob)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (useProfile)
        {
            try
            {
                // Device selection runs once; if it returns null, the profiled path is skipped on
                // every call without counting as a failure.
                if (!profileChecked) { profileChecked = true; profiledDevice = InferenceDevices.Selected(path); }
                if (profiledDevice != null)
                {
                    // Session creation is excluded from the timed sample.
                    profiled ??= new OrtFaceModelSession(path, size, size, false, null, null, profiledDevice);
                    var profileSample = OperationPerformanceCollector.Shared.IsEnabled
                        ? OperationPerformanceCollector.Shared.Begin(new(fileName, $"{profiledDevice.Name} inference", size, size, "Float32"))
                        : default;
                    // Validation throws before the sample is completed, so a failed run reaches
                    // the catch block.
                    var profileOutputs = profiled.Run(blob); Validate(profileOutputs); profileSample.Complete(); return profileOutputs;
                }
            }
            catch (Exception exception)
            {
                FallbackReason = exception.Message; profileFailed = true;
                try { profiled?.Dispose(); } catch { }
                // profileChecked stays true, so after a failure the profiled device is never
                // selected again.
                profiled = null; profiledDevice = null;
            }
        }
        if (useNpu && !npuFailed)
        {
            try
            {
                // A graph transform is passed for one specific model file name only; other models
                // get null.
                npu ??= new OrtFaceModelSession(path, size, size, true,
                    fileName == "face_recognition_sface_2021dec.onnx" ? (Func<byte[], byte[]>)FaceOnnxGraph.ForSFace : null);
                var npuSample = OperationPerformanceCollector.Shared.IsEnabled
                    ? OperationPerformanceCollector.Shared.Begin(new(fileName, "Intel NPU inference", size, size, "Float32"))
                    : default;
                var npuOutputs = npu.Run(blob);
                Validate(npuOutputs);
                npuSample.Complete();
                return npuOutputs;
            }
            catch (Exception exception) { npuFailed = true; FallbackReason = exception.Message; try { npu?.Dispose(); } catch { } npu = null; }
        }
        if (requested && !gpuFailed)
        {
            try
            {
                // A supplied createGpu factory takes precedence over the default DirectML session.
                gpu ??= createGpu != null ? createGpu() : new DirectMlFaceModelSession(path, size); var gpuSample = OperationPerformanceCollector.Shared.IsEnabled
                    ? OperationPerformanceCollector.Shared.Begin(new(fileName, "DirectML GPU 0 inference", size, size, "Float32"))
                    : default; var outputs = gpu.Run(blob); Validate(outputs); gpuSample.Complete(); return outputs;
            }
            catch (Exception exception) { gpuFailed = true; FallbackReason = exception.Message; try { gpu?.Dispose(); } catch { } gpu = null; }
        }
        // The CPU network is loaded once and reused on later calls.
        if (cpu == null) { cpu = Net.ReadNetFromONNX(path); cpu.SetPreferableBackend(Backend.OPENCV); cpu.SetPreferableTarget(Target.CPU); }
        // One empty Mat is prepared per unconnected output layer for Forward to fill.
        cpu.SetInput(blob); var names = cpu.GetUnconnectedOutLayersNames();
        var cpuOutputs = names.Select(_ => new Mat()).ToArray();
        try
        {
            var cpuSample = OperationPerformanceCollector.Shared.IsEnabled
                ? OperationPerformanceCollector.Shared.Begin(new(fileName, "OpenCV CPU inference", size, size, "Float32"))
                : default;
            // Read copies each output into a managed array, so the finally block can dispose the
            // Mats even when the outputs are returned.
            cpu.Forward(cpuOutputs, names); var outputs = cpuOutputs.Select(Read).ToArray(); Validate(outputs); cpuSample.Complete(); return outputs;
        }
        finally { foreach (var output in cpuOutputs) output.Dispose(); }
    }
    private void Validate(float[][] outputs)
    {
        // Lengths are compared as sorted lists. With outputSizes [10, 4], outputs of lengths 4 and
        // 10 pass in either order, while any NaN or infinity, or an extra output, fails.
        if (outputs == null || outputs.Any(output => output == null || output.Any(value => !float.IsFinite(value))) ||
            !outputs.Select(output => output.Length).Order().SequenceEqual(outputSizes.Order()))
            throw new InvalidDataException($"Unexpected {fileName} output contract.");
    }
    // Copies a float Mat's data into a managed array.
    internal static float[] Read(Mat mat)
    {
        // checked makes an element count beyond int range throw instead of wrapping.
        var result = new float[checked((int)mat.Total())];
        Marshal.Copy(mat.Data, result, 0, result.Length); return result;
    }
    public void Dispose()
    {
        // A second call returns at once.
        if (disposed) return; disposed = true;
        profiled?.Dispose(); profiled = null;
        // The nested finally blocks dispose the GPU session and the CPU network even if an earlier
        // Dispose throws.
        try { npu?.Dispose(); } finally
        {
            try { gpu?.Dispose(); } finally
            {
                cpu?.Dispose(); npu = gpu = null; cpu = null;
            }
        }
    }
}

/// <summary>DirectML face model session, used only when GPU inference is requested.</summary>
internal sealed class DirectMlFaceModelSession : OrtFaceModelSession
{
    /// <summary>
    /// Passes size as both dimensions, false where the NPU path passes true, and no graph transform
    /// or profiled device.
    /// </summary>
    public DirectMlFaceModelSession(string path, int size, string profilePrefix = null) : base(path, size, size, false, null, profilePrefix, null) { }
}

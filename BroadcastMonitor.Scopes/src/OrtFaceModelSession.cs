/*
 * Wraps one ONNX Runtime session whose single float input of shape [1, 3, height, width] is backed
 * by a reused array. The constructor opens the session directly, or through ProfiledModelSession
 * when a device is given, checks the input contract and builds the input list once. Run copies
 * each OpenCV blob into that array and returns every output as a flat float array.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;
using System.IO;
using System.Runtime.InteropServices;

namespace BroadcastMonitor.Scopes;

/// <summary>Keeps one fixed-shape ONNX model and its execution context ready for reuse.</summary>
internal class OrtFaceModelSession : IFaceModelSession, IDisposable
{
 readonly InferenceSession session;
 readonly float[] input;
 readonly List<NamedOnnxValue> inputs;
 internal string[] OutputNames { get; }

 internal OrtFaceModelSession(string path,int width,int height,
  bool useNpu = false, Func<byte[], byte[]> adapt = null, string profilePrefix = null,
  InferenceDevice device = null)
 {
  // With a device, the model kind comes from width alone: 640 is YuNet, 112 SFace, anything else
  // Landmarks.
  var created = device == null ? CreateSession(path, useNpu, adapt, profilePrefix) :
   ProfiledModelSession.Open(new HardwareProfileModel("", path, width == 640 ? HardwareModelKind.YuNet :
   width == 112 ? HardwareModelKind.SFace : HardwareModelKind.Landmarks, [path]), device);
  try
  {
   var metadata = created.InputMetadata.Single().Value;
   int[] shape = [1, 3, height, width];
   if (metadata.ElementType != typeof(float) || !metadata.Dimensions.AsSpan().SequenceEqual(shape))
    throw new InvalidDataException("Unexpected face model input contract.");
   input = new float[3 * width * height];
   // The tensor wraps the input array, so writes to that array reach every Run.
   inputs = [NamedOnnxValue.CreateFromTensor(created.InputMetadata.Keys.Single(),
    new DenseTensor<float>(input, shape))];
   OutputNames = created.OutputMetadata.Keys.ToArray();
   session = created;
  }
  catch
  {
   // A failing constructor leaves no object whose Dispose could release the session, so it is
   // disposed here.
   created.Dispose();
   throw;
  }
 }

 static InferenceSession CreateSession(string path, bool useNpu,
  Func<byte[], byte[]> adapt, string profilePrefix)
 {
  byte[] adapted = null;
  if (useNpu)
  {
   var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
   // The environment variable takes precedence over the local application data path. With neither,
   // no cached attempt is made.
   string cache = Core.DiagnosticEnvironment.GetVariable("BROADCASTMONITOR_FACE_CACHE_DIR") ??
    (localAppData.Length > 0 ? Path.Combine(
    localAppData, "BroadcastMonitor", "OpenVINO", "Cache") : null);
   if (!string.IsNullOrWhiteSpace(cache))
   {
    // These errors fall back to an uncached session, which still requires the NPU and throws if
    // none is found.
    try { return CreateSession(cache); }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException or OnnxRuntimeException) { }
   }
  }
  return CreateSession(null);

  InferenceSession CreateSession(string cacheDirectory)
  {
   using var options = new SessionOptions
   {
    EnableMemoryPattern = false, ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
    IntraOpNumThreads = 1, InterOpNumThreads = 1, LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR
   };
   options.AddFreeDimensionOverrideByName("batch", 1);
   if (profilePrefix != null) { options.ProfileOutputPathPrefix = profilePrefix; options.EnableProfiling = true; }
   if (useNpu)
   {
    options.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_BASIC;
    if (!IntelOpenVino.TryConfigure(options, OrtHardwareDeviceType.NPU, cacheDirectory, false))
     throw new InvalidOperationException("OpenVINO did not find a compatible Intel NPU.");
   }
   else
    options.AppendExecutionProvider_DML(0);
   if (adapt == null) return new InferenceSession(path, options);
   // ??= reads and adapts the file once, even when a second session is built after the cached
   // attempt failed.
   return new InferenceSession(adapted ??= adapt(File.ReadAllBytes(path)), options);
  }
 }

 public float[][] Run(Mat blob)
 {
  // Marshal.Copy reads raw memory, so the blob must be continuous float data of exactly the input
  // size.
  if (blob.Type() != OpenCvSharp.MatType.CV_32FC1 || blob.Total() != input.Length || !blob.IsContinuous())
   throw new InvalidDataException("Unexpected face model input tensor.");
  Marshal.Copy(blob.Data, input, 0, input.Length);
  using var outputs = session.Run(inputs, OutputNames);
  // Outputs are copied into new arrays, in OutputNames order, before the runtime values are
  // disposed.
  return outputs.Select(output => output.AsTensor<float>().ToArray()).ToArray();
 }

 /// <summary>Writes measured per-operator device placements when profiling a persistent session.</summary>
 internal string EndProfiling() => session.EndProfiling();

 public void Dispose() => session.Dispose();
}
